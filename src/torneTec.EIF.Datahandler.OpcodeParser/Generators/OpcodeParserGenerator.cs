/*
 * Generator wrapper that builds a Functions.OpcodeParser from two containers and dispatches parse
 * requests to it. GenerateMultiple1 matches its arguments against GeneratorParameterSets. It then
 * calls ParseMultiple either with an opcode collection or with no argument.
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
    public class OpcodeParserGenerator : TorneTec.Hbc.Data.Helpers.Generator.GeneratorBase<IObjectBase>
    {

        Functions.OpcodeParser OpcodeParser;

        public OpcodeParserGenerator(IList args) 
		{
            InitializeParam(args);
		}

        public void InitializeParam(IList args)
        {
            // A negative result means args match no row of ParameterSets, and construction fails.
            int argSet = Tools.ArgumentParser.CheckArgumentSchema(args, ParameterSets);
            if (0 > argSet)
            {
                throw new NotSupportedException();
            }

            Container Handle = null;
            Container Flags = null;

            switch (argSet)
            {
                case 0:
                    // Unlike in the modification generator, these containers are not cloned.
                    Handle = (Container)args[0];
                    Flags = (Container)args[1];  
                break;

                default:
                return;

            }
            OpcodeParser = new Functions.OpcodeParser(Handle, Flags);
            
        }

        public OpcodeParserGenerator(TorneTec.Hbc.Data.Management.IInitializationInfo initInfo)
        {
            InitAccessors();
        }

        void InitAccessors()
        {
        }

        public override IEnumerable<IObjectBase> GenerateMultiple1(int n, IList args)
        {
            // The matched row index of GeneratorParameterSets decides the case below. Reordering
            // its rows changes which ParseMultiple overload runs.
            int argSet = Tools.ArgumentParser.CheckArgumentSchema(args, GeneratorParameterSets);

            switch (argSet)
            {
                case 0:
                    return OpcodeParser.ParseMultiple((IEnumerable<IObjectBase>)args[0]);

                case 1:
                {
                    // An empty argument list selects the parameterless ParseMultiple.
                    return OpcodeParser.ParseMultiple();
                }
                default:
                {
                    throw new NotSupportedException();
                }
            }
        }

        public override string ToString()
        {
            // This is the same name the Generators provider registers this generator under.
            return "torneTec_EIF_Datahandler_OpcodeParser";
        }

        static Type[][] ParameterSets = {
                                           new Type[] { typeof(Container),typeof(Container)}, 
                                           };

        /// <summary>
        /// Row 0 is one opcode collection, and row 1 is an empty argument list.
        /// </summary>
        static Type[][] GeneratorParameterSets = {
            new Type[] { typeof(IEnumerable<IObjectBase>) },  
		    new Type[] { },      
		};
    
    }


}
