/*
 * Finds runs of opcodes that lie back to back in memory, and the opcodes among them that are
 * entered from elsewhere. The constructor takes the opcode relation, the address and length
 * accessors and the modification generator from the handle container. When the container lacks one
 * of them, it gets it from the data aspect of the container's Access. GetMoveableOpcodes walks
 * forward from one opcode, and GetOutsiderOpcodes filters such a list. Both use the same adjacency
 * test: the predecessor's address plus its length equals the opcode's address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Tools.Opcode
{
    public class Tool
    {
        public readonly IRelationAccessor iRelOpcode2Opcode;
        public readonly IDataAccessor<UInt64> iDatLength;
        public readonly IGenerator<IObjectBase> iGenOpcodeModification;
        public readonly Func<IEnumerable<KeyValuePair<UInt64, UInt64>>> FreeCodeAreasFunctor;

        private readonly IDataAccessor<UInt64> iDatAddress;

        public Tool(Container Handle, Container Flags)
        {
            Access Access = Handle.Get<Access>();
            this.iRelOpcode2Opcode = Handle.Get<IRelationAccessor>("torneTec_EIF_Opcode") ?? Access.DataAspect.GetRelationAccessor("torneTec_EIF_Opcode", Handle);
            this.iDatAddress = Handle.Get<IDataAccessor<UInt64>>("Address") ?? Access.DataAspect.GetDataAccessor<UInt64>("Address");
            this.iDatLength = Handle.Get<IDataAccessor<UInt64>>("Length") ?? Access.DataAspect.GetDataAccessor<UInt64>("Length");
            this.iGenOpcodeModification = Handle.Get<IGenerator<IObjectBase>>("torneTec_EIF_Datahandler_Opcode_Modification") ?? Access.DataAspect.GetGenerator<IObjectBase>("torneTec_EIF_Datahandler_Opcode_Modification", Handle, Flags);
            this.FreeCodeAreasFunctor = Handle.Get<Func<IEnumerable<KeyValuePair<UInt64, UInt64>>>>("FreeCodeAreas");
        }

        private bool FollowsInMemory(IObjectBase iObjectOpcode, IObjectBase iObjectPredecessor)
        {
            // Example: a predecessor at address 0x100 with length 4 is followed by an opcode at
            // 0x104, but not by one at 0x105.
            return this.iDatAddress.GetValue(iObjectPredecessor) + this.iDatLength.GetValue(iObjectPredecessor) == this.iDatAddress.GetValue(iObjectOpcode);
        }

        /// <summary>
        /// The opcode, then each opcode that follows the one before in memory and is entered from it.
        /// </summary>
        public List<IObjectBase> GetMoveableOpcodes(IObjectBase iObjectOpcode)
        {
            List<IObjectBase> Opcodes = new List<IObjectBase>();
            while (null != iObjectOpcode)
            {
                Opcodes.Add(iObjectOpcode);
                IObjectBase Previous = iObjectOpcode;
                // Only top nodes of the relation are searched, and the first one that starts where
                // Previous ends and has Previous as a parent is taken. The loop stops when there
                // is no such node.
                iObjectOpcode = this.iRelOpcode2Opcode.TopNodes.FirstOrDefault(o => this.FollowsInMemory(o, Previous) && this.iRelOpcode2Opcode.GetParents(o).Contains(Previous));
            }
            return Opcodes;
        }

        /// <summary>
        /// The opcodes of the list that are entered other than from the opcode just before them in memory.
        /// </summary>
        public List<IObjectBase> GetOutsiderOpcodes(List<IObjectBase> iObjectOpcodes)
        {
            // An opcode is kept if any of its parents does not end exactly at its address. An
            // opcode with no parents is dropped.
            return iObjectOpcodes.Where(o => this.iRelOpcode2Opcode.GetParents(o).Any(p => !this.FollowsInMemory(o, p))).ToList();
        }
    }
}
