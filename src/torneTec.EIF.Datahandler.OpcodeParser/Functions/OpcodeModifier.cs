/*
 * Places a code modification into the first free code area that can hold it. ModifyOpcodes walks
 * the areas reported by the opcode tool's free-area functor and aligns each start address up to a
 * multiple of 4. It then asks the modification generator for an opcode at that address and keeps
 * the opcode only if its length fits the rest of the area. On success the result is a one-element
 * list holding that opcode. On failure it is a list holding a single null, and the shared
 * OccurrenceParser.OccErrorType records why.
 */
using baseTools=torneTec.EIF.Tools.Base;
using TorneTec.Hbc.Data;
using System.Collections.Generic;
using System;
using opcodeTools = torneTec.EIF.Tools.Opcode;
using occTools = torneTec.EIF.Tools.Occurrence;

namespace torneTec.EIF.Datahandler.OpcodeParser.Functions
{

    /// <summary>
    /// Class containing the implementation of OpcodeModifier
    /// </summary>
    public class OpcodeModifier
    {
        /// <summary>
        /// Both tools are built from the same Handle and Flags in Initialize; here BaseTools serves
        /// to mark rejected opcodes as deleted.
        /// </summary>
        baseTools.Tool BaseTools;
        opcodeTools.Tool OpcodeTools;

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="Handle">The container that is passed to the Generator at creation time</param>
        /// <param name="Flags">A container for initialization flags</param>
        public OpcodeModifier(Container Handle, Container Flags)
        {
            Initialize(Handle, Flags);
        }

        /// <summary>
        /// Initialize all values
        /// </summary>
        /// <param name="Handle">The structured data object</param>
        /// <param name="Flags">A container for initializaion flags</param>
        public void Initialize(Container Handle, Container Flags)
        {
            BaseTools = new baseTools.Tool(Handle, Flags);
            OpcodeTools = new opcodeTools.Tool(Handle, Flags);
        }

        public IEnumerable<IObjectBase> ModifyOpcodes(Int32 n, IEnumerable<IObjectBase> iObjectOpcodes)
        {
            // Callers get this one-null list, not an empty one, for both kinds of failure.
            List<IObjectBase> FailedResult = new List<IObjectBase>() { null };
            List<IObjectBase> Opcodes = new List<IObjectBase>();

            foreach (KeyValuePair<UInt64, UInt64> free in OpcodeTools.FreeCodeAreasFunctor.Invoke())
            {
                UInt64 baseAdr = free.Key;
                UInt64 length = free.Value;

                if (4 <= length)
                {
                    // Example: an area at 0x1002 of length 10 gets off = 2, so it moves to 0x1004
                    // with 8 bytes left. The earlier 4 <= length check keeps length - off from
                    // underflowing, since off is at most 3.
                    if (0 != (baseAdr % 4))
                    {
                        UInt64 off = 4 - (baseAdr % 4);
                        baseAdr += off;
                        length -= off;
                    }

                    // The test is strictly greater, so an aligned area of exactly 4 bytes is
                    // skipped.
                    if (4 < length)
                    {
                        IObjectBase iObjectOpcode = OpcodeTools.iGenOpcodeModification.Generate<IObjectBase>(iObjectOpcodes, iObjectOpcodes, baseAdr);
                        if (null == iObjectOpcode)
                        {
                            occTools.OccurrenceParser.OccErrorType = occTools.OccurrenceParser.ErrorTypes.EXCEPTION;
                            return FailedResult;
                        }

                        UInt64 len = OpcodeTools.iDatLength.GetValue(iObjectOpcode);

                        // An opcode too long for this area is flagged deleted, and the search
                        // moves on to the next area.
                        if (len > length)
                        {
                            BaseTools.iDatIsDeleted.SetValue(iObjectOpcode, true);
                            iObjectOpcode = null;
                        }
                        else
                        {
                            Opcodes.Add(iObjectOpcode);
                            return Opcodes;
                        }
                    }
                }
            }

            // Reached when no area had room, including when the functor yields no areas.
            occTools.OccurrenceParser.OccErrorType = occTools.OccurrenceParser.ErrorTypes.OUT_OF_MEMORY;
            return FailedResult;
        }

        public override string ToString()
        {
            return "torneTec_EIF_Datahandler_OpcodeParser_OpcodeModifier";
        }
    } // end of class OpcodeModifier
}
