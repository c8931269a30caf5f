/*
 * Serves a read-only "mem" function for the expression-based processor. It evaluates an address
 * and a bit size from the call's two argument expressions, finds the single node of the
 * segmentable memory relation that holds the address, and decodes that many bits of the node's
 * content as a little-endian unsigned number. The relation accessor is created on first use and
 * then reused, reading the current address from ReadAddress through a callback. Every failure
 * reports false with a null expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Action
{
    public class FunctionProcessorMemory2 : FunctionProcessor
    {
        Access access;
        Container Handle;
        Container Flags;
        IRelationAccessor iRelMemoryProvider;
        IRelationAccessor iRelSegmentableMemoryProvider;
        IDataAccessor<IList<Byte>> iDatContent;
        IDataAccessor<UInt64> iDatAddress;
        IDataAccessor<UInt64> iDatAddressEnd;
        UInt64 ReadAddress;

        torneTec.EIF.Tools.Dataaspect.BitHandler.Flags BitHandlerFlags;

        /// <summary>
        /// Handle may supply Address, AddressEnd and Content accessors; otherwise the data aspect's
        /// accessors of those names are used.
        /// </summary>
        public FunctionProcessorMemory2(Container Handle, Container Flags)
        {
            this.Handle = Handle.Clone();
            this.Flags = Flags.Clone();

            access = Handle.Get<TorneTec.Hbc.Data.Access>();
            this.iDatAddress = Handle.Get<IDataAccessor<UInt64>>("Address") ?? access.DataAspect.GetDataAccessor<UInt64>("Address");
            this.iDatAddressEnd = Handle.Get<IDataAccessor<UInt64>>("AddressEnd") ?? access.DataAspect.GetDataAccessor<UInt64>("AddressEnd");
            this.iDatContent = Handle.Get<IDataAccessor<IList<Byte>>>("Content") ?? access.DataAspect.GetDataAccessor<IList<Byte>>("Content");
            this.iRelMemoryProvider = Handle.Get<IRelationAccessor>("torneTec_EIF_Memory");
            this.BitHandlerFlags = torneTec.EIF.Tools.Dataaspect.BitHandler.Flags.endian_little | torneTec.EIF.Tools.Dataaspect.BitHandler.Flags.sign_unsigned;
        }

        /// <summary>
        /// Only the read side of "mem" is registered here.
        /// </summary>
        protected override void RegisterFunctions()
        {
            base.RegisterFunctions();
            this.RegisterReadFunction("mem", this.GetMemoryContent);
        }

        /// <summary>
        /// Expects exactly two argument expressions: the address, then the size in bits.
        /// </summary>
        private bool GetMemoryContent(IFFunctionProcessor iFunctionProcessor, Action action, string[] flags, out Action expression)
        {
            if (action.Slaves.Count != 2)
            {
                expression = null;
                return false;
            }

            bool status = true;
            UInt64 Address = 0;
            UInt64 Size = 0;
            UInt64 Offset = 0;

            if (status)
            {
                // Size is evaluated only if the address evaluated successfully; either failure
                // ends the call with false.
                Address = (UInt64)action.Slaves[0].GetValue(iFunctionProcessor, flags, out status);
            }
            if (status)
            {
                Size = (UInt64)action.Slaves[1].GetValue(iFunctionProcessor, flags, out status);
            }
            if (!status)
            {
                expression = null;
                return false;
            }

            // Set before TopNodes is read, because the relation accessor gets its address from the
            // callback that reads this field.
            this.ReadAddress = Address;
            if (this.iRelSegmentableMemoryProvider == null)
            {
                Container Arguments = this.Handle.Clone();
                // The cloned argument container is disposed once the accessor is built, including
                // when building throws.
                try
                {
                    Arguments.Add("torneTec_EIF_Segmentable", typeof(IRelationAccessor), this.iRelMemoryProvider);
                    this.iRelSegmentableMemoryProvider = this.access.DataAspect.GetRelationAccessor("torneTec_EIF_Segmentable", Arguments, () => this.ReadAddress, () => true, this.Flags);
                }
                finally
                {
                    if (null != Arguments)
                    {
                        Arguments.Dispose();
                    }
                }
            }

            var TopNodes = this.iRelSegmentableMemoryProvider.TopNodes;
            // Zero or several covering nodes count as failure.
            if (1 != TopNodes.Count())
            {
                expression = null;
                return false;
            }

            IObjectBase Node = TopNodes.First();

            IList<Byte> Value = this.iDatContent.GetValue(Node);

            if (!torneTec.EIF.Datamanager.Function.Segmentable.GetOffset(Node, this.iDatAddress, this.iDatAddressEnd, Address, out Offset))
            {
                expression = null;
                return false;
            }

            // Offset locates Address within the node's Content bytes. The result becomes a signed
            // 64-bit constant, so unsigned values of 2^63 or more wrap to negative.
            UInt64 read = torneTec.EIF.Tools.Dataaspect.BitHandler.ConvertValueU(Value, (UInt32)Offset, 0, (UInt32)Size, this.BitHandlerFlags);

            expression = new Action((Int64)read);
            return true;
        }

        private bool SetMemoryContent(IFFunctionProcessor iFunctionProcessor, Action action, string[] flags, Action expression)
        {
            if (action.Slaves.Count != 2)
            {
                expression = null;
                return false;
            }

            bool status = true;
            if (status)
            {
                action.Slaves[0].GetValue(iFunctionProcessor, flags, out status);
            }
            if (status)
            {
                action.Slaves[1].GetValue(iFunctionProcessor, flags, out status);
            }
            if (!status)
            {
                expression = null;
                return false;
            }

            return true;
        }
    }
}
