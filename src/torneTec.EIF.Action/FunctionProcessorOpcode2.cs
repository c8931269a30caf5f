/*
 * Provides the "opc" and "opc.address" read functions, which expose the current opcode node as
 * constant expressions. The node comes from a callback on each call, and "opc" yields its code
 * bytes decoded as one signed integer while "opc.address" yields its address. Endianness comes
 * from BitHandler flags in the Flags container. If those name none, it comes from this class's own
 * Flags enum, defaulting to little-endian.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Action
{
    public class FunctionProcessorOpcode2 : FunctionProcessor
    {
        /// <summary>
        /// Local endianness choice, consulted only when the container's BitHandler flags carry no
        /// endian bit.
        /// </summary>
        public enum Flags
        {
            none = 0x00,
            endian_little = 0x01,
            endian_big = 0x02,
        }

        Func<IObjectBase> OpcodeProvider;
        IDataAccessor<IList<Byte>> iDatOpcode;
        IDataAccessor<UInt64> iDatAddress;
        FunctionProcessorOpcode2.Flags FlagsLocal;
        torneTec.EIF.Tools.Dataaspect.BitHandler.Flags BitHandlerFlags;

        public FunctionProcessorOpcode2(Container Handle, Func<IObjectBase> OpcodeProvider, Container Flags)
        {
            this.OpcodeProvider = OpcodeProvider;

            Access access = Handle.Get<Access>();
            this.iDatOpcode = Handle.Get<IDataAccessor<IList<Byte>>>("Code") ?? access.DataAspect.GetDataAccessor<IList<Byte>>("Code");
            this.iDatAddress = Handle.Get<IDataAccessor<UInt64>>("Address") ?? access.DataAspect.GetDataAccessor<UInt64>("Address");

            this.FlagsLocal = Flags.Get<FunctionProcessorOpcode2.Flags>();
            this.BitHandlerFlags = Flags.Get<torneTec.EIF.Tools.Dataaspect.BitHandler.Flags>();
            // If the container already names an endianness, its flags are kept as given, sign bits
            // included; otherwise signed decoding is used with the chosen byte order. endian_big
            // applies only when set; none or endian_little both give little-endian.
            if (0 == (this.BitHandlerFlags & (torneTec.EIF.Tools.Dataaspect.BitHandler.Flags.endian_big | torneTec.EIF.Tools.Dataaspect.BitHandler.Flags.endian_little)))
            {
                if (0 < (FlagsLocal & FunctionProcessorOpcode2.Flags.endian_big))
                {
                    this.BitHandlerFlags = torneTec.EIF.Tools.Dataaspect.BitHandler.Flags.endian_big | torneTec.EIF.Tools.Dataaspect.BitHandler.Flags.sign_signed;
                }
                else
                {
                    this.BitHandlerFlags = torneTec.EIF.Tools.Dataaspect.BitHandler.Flags.endian_little | torneTec.EIF.Tools.Dataaspect.BitHandler.Flags.sign_signed;
                }
            }
        }

        protected override void RegisterFunctions()
        {
            base.RegisterFunctions();
            this.RegisterReadFunction("opc", this.GetOpcodeContent);
            this.RegisterReadFunction("opc.address", this.GetOpcodeAddress);
        }

        private bool GetOpcodeContent(IFFunctionProcessor iFunctionProcessor, Action action, string[] flags, out Action expression)
        {
            if (action.Slaves.Count != 0)
            {
                expression = null;
                return false;
            }

            // Asked anew on each call, so the value follows whatever node the provider currently
            // returns.
            IObjectBase Node = OpcodeProvider.Invoke();

            IList<Byte> Value = this.iDatOpcode.GetValue(Node);

            // The whole code is read as one value of Count*8 bits, e.g. a 2-byte code as a 16-bit
            // signed number.
            Int64 read = torneTec.EIF.Tools.Dataaspect.BitHandler.ConvertValueS(Value, 0, 0, (UInt32)(Value.Count() * 8), this.BitHandlerFlags);

            expression = new Action(read);
            return true;
        }

        private bool GetOpcodeAddress(IFFunctionProcessor iFunctionProcessor, Action action, string[] flags, out Action expression)
        {
            if (action.Slaves.Count != 0)
            {
                expression = null;
                return false;
            }

            IObjectBase Node = OpcodeProvider.Invoke();

            UInt64 Value = this.iDatAddress.GetValue(Node);

            // Addresses of 2^63 or more wrap to negative in the cast.
            expression = new Action((Int64)Value);
            return true;
        }
    }
}
