using baseTools=torneTec.EIF.Tools.Base;
using TorneTec.Hbc.Data;
using System.Collections.Generic;
using occTools = torneTec.EIF.Tools.Occurrence;
using opcodeTools = torneTec.EIF.Tools.Opcode;
using System;
using torneTec.EIF.Tools;



namespace torneTec.EIF.Datahandler.OpcodeParser.Functions
{

	/// <summary>
	/// Class containing the implementation of OpcodeMover
	/// </summary>
	public class OpcodeMover
	{
		Container Handle;
		Container Flags;


		Access Access;

   
		IRelationAccessor iRelOpcode2Opcode;
      
		IGenerator<IObjectBase>      iGenOpcode;
      
		IDataAccessor<UInt32>     iDatFlags;

      opcodeTools.Tool OpcodeTools;

		/// <summary>
		/// Constructor 
		/// </summary>
		/// <param name="Handle">The container that is passed to the Generator at creation time</param>
		/// <param name="Flags">A container for initialization flags</param>
      public OpcodeMover(Container Handle, Container Flags)
      {
			Initialize(Handle, Flags);
		}
		
		/// <summary>
		/// initializes the instance 
		/// </summary>
		/// <param name="Handle">The container that is passed to the Generator at creation time</param>
		/// <param name="Flags">A container for initialization flags</param>
		public void Initialize(Container Handle, Container Flags)
		{
			// store container part locally 
			this.Handle = Handle.Clone();
			this.Flags = Flags.Clone();
			
			
			Access = Handle.Get<Access>();
            
			// Each accessor and generator is taken from Handle by name when present, otherwise
			// from the data aspect.
			iRelOpcode2Opcode = Handle.Get<IRelationAccessor>("torneTec_EIF_Opcode") ??
					          Access.DataAspect.GetRelationAccessor("torneTec_EIF_Datahandler_Opcode", Handle);
            
			iGenOpcode      = Handle.Get<IGenerator<IObjectBase>>("torneTec_EIF_Opcode") ??
					          Access.DataAspect.GetGenerator<IObjectBase>("torneTec_EIF_Datahandler_Opcode");
            
			iDatFlags       = Handle.Get<IDataAccessor<UInt32>>("Flags") ??
					          Access.DataAspect.GetDataAccessor<UInt32>("Flags");

            OpcodeTools = new opcodeTools.Tool(Handle, Flags);
		}

        /// <summary>
        /// n == 0 moves every movable opcode. n larger than the available count yields an empty
        /// list; otherwise the list is cut to its first n. The list must hold at least one opcode,
        /// since the range below starts at index 1.
        /// </summary>
        public IEnumerable<IObjectBase> MoveOpcodes(int n, UInt64 address, IObjectBase iObjectOpcode)
        {
            List<IObjectBase> iObjectMoveOpcodes = OpcodeTools.GetMoveableOpcodes(iObjectOpcode);

            // Cut if there are more opcodes followed by the parent opcode as required
            if (0 == n)
            {
                // Just take all opcodes
            }
            else
            {
                if (n > iObjectMoveOpcodes.Count)
                {
                    // Just return an empty list
                    return new List<IObjectBase>();
                }
                if (n < iObjectMoveOpcodes.Count)
                {
                    // Cut those opcodes that are too much
                    iObjectMoveOpcodes.RemoveRange(n, iObjectMoveOpcodes.Count - n);
                }
            }

            // Check the destination address for those opcodes if they have an external target

            List<IObjectBase> outsiderOpcodes = OpcodeTools.GetOutsiderOpcodes(iObjectMoveOpcodes.GetRange(1, iObjectMoveOpcodes.Count - 1));

            // The first opcode is excluded from the outsider check. Any outsider among the rest
            // aborts the move with an empty list.
            if (0 < outsiderOpcodes.Count)
            {
                return new List<IObjectBase>();
            }

            // Move the opcodes by generating new ones and deleting the old ones
            return iGenOpcode.GenerateMultiple<IObjectBase>(n, address, iObjectMoveOpcodes);
        }

        /// <summary>
        /// returns a string representation of the current instance
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "torneTec_EIF_Datahandler_OpcodeParser_OpcodeMover";
        }
        
	} // end of class OpcodeMover
}
