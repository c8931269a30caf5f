/*
 * Generator wrapper that builds an OpcodeModifier from two containers and forwards modification
 * requests to it. Construction checks the arguments against ParameterSets and keeps the matched
 * index. GenerateMultiple1 later uses that index to select the allowed call shapes from Usages.
 */
using System;
using System.Collections.Generic;
using TorneTec.Hbc.Data;
using System.Collections;
using torneTec.EIF.Datahandler.OpcodeParser.Functions;
using opcodeTools = torneTec.EIF.Tools.Opcode;
using torneTec.EIF.Tools;

namespace torneTec.EIF.Datahandler.OpcodeParser.Generators
{
	public class OpcodeModificationGenerator : TorneTec.Hbc.Data.Helpers.Generator.GeneratorBase<IObjectBase>
    {
        OpcodeModifier OpcodeModifier;

		int ParameterSet;

		public OpcodeModificationGenerator(IList args) 
		{
            InitializeParam(args);
		}

        public void InitializeParam(IList args)
        {
            // A negative index means args match no row of ParameterSets. The index is kept because
            // GenerateMultiple1 uses it to pick its row of Usages.
            ParameterSet = Tools.ArgumentParser.CheckArgumentSchema(args, ParameterSets);
            if (0 > ParameterSet)
            {
                throw new NotSupportedException();
            }

            Container Handle = null;
            Container Flags = null;

            switch (ParameterSet)
            {
                case 0:
                    // Both containers are cloned before the modifier receives them, unlike in
                    // OpcodeParserGenerator, which passes them on as given.
                    Handle = ((Container)args[0]).Clone();
                    Flags = ((Container)args[1]).Clone();
                break;

                default:
                    return;
            }
            OpcodeModifier = new OpcodeModifier(Handle, Flags);
        }

        void InitAccessors()
        {
        }

        public override IEnumerable<IObjectBase> GenerateMultiple1(int n, IList args)
        {
            int argSet = Tools.ArgumentParser.CheckArgumentSchema(args, Usages[ParameterSet]);

            switch (argSet)
            {
                case 0:
                {
                    // The single argument is the opcode collection to place. The result is the
                    // modifier's one-element list, which holds null on failure.
                    return OpcodeModifier.ModifyOpcodes(n, (IEnumerable<IObjectBase>)args[0]);
                }
                default:
                {
                    throw new NotSupportedException();
                }
            }
        }

        public override string ToString()
        {
            return "torneTec_EIF_Datahandler_OpcodeParser_OpcodeModifier";
        }

        static Type[][] ParameterSets = {
                                           new Type[] { typeof(Container), typeof(Container)}, 
                                           };

		/// <summary>
		/// Indexed first by ParameterSet, then by usage; usage 0 is a single opcode collection.
		/// </summary>
		static Type[][][] Usages = { 
					               new Type[][]{new Type[]{ typeof(IEnumerable<IObjectBase>) } }
		                             };
    
    }


}
