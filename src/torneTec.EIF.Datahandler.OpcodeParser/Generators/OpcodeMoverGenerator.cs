/*
 * Builds objects through an OpcodeMover made from clones of a handle container and a flags
 * container given at construction. Each request for several objects passes the count, a UInt64 and
 * a node to OpcodeMover.MoveOpcodes. Argument lists that match no known schema raise
 * NotSupportedException, both at construction and at generation.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using TorneTec.Hbc.Data;

using torneTec.EIF.Datahandler.OpcodeParser.Functions;
using torneTec.EIF.Tools;

namespace torneTec.EIF.Datahandler.OpcodeParser.Generators
{
    public class OpcodeMoverGenerator : TorneTec.Hbc.Data.Helpers.Generator.GeneratorBase<IObjectBase>
    {
        private OpcodeMover OpcodeMover;
        private int ParameterSet;

        public OpcodeMoverGenerator(IList args)
        {
            this.InitializeParam(args);
        }

        public void InitializeParam(IList args)
        {
            // Index of the matching entry in ParameterSets, negative when none matches; it also
            // selects the Usages row used later.
            this.ParameterSet = ArgumentParser.CheckArgumentSchema(args, OpcodeMoverGenerator.ParameterSets);

            if (0 > this.ParameterSet)
            {
                throw new NotSupportedException();
            }

            Container Handle = null;
            Container Flags = null;

            switch (this.ParameterSet)
            {
                case 0:
                    Handle = ((Container)args[0]).Clone();
                    Flags = ((Container)args[1]).Clone();
                   
                   OpcodeMover = new OpcodeMover(Handle, Flags);
                   break;
            }
        }

        private void InitAccessors()
        {
        }

        /// <summary>
        /// Checks args against the usages of the chosen parameter set; only (UInt64, IObjectBase)
        /// is accepted and handed with n to MoveOpcodes.
        /// </summary>
        public override IEnumerable<IObjectBase> GenerateMultiple1(int n, IList args)
        {
            int i = ArgumentParser.CheckArgumentSchema(args, OpcodeMoverGenerator.Usages[this.ParameterSet]);

            switch (i)
            {
                case 0:
                    return this.OpcodeMover.MoveOpcodes(n, (UInt64)args[0], (IObjectBase)args[1]);
            }

            throw new NotSupportedException();
        }

        private static Type[][] ParameterSets = new Type[][] 
        {
 	      new Type[] {typeof(Container), typeof(Container)},
        };
        
        /// <summary>
        /// Indexed by ParameterSet, so it needs one row per ParameterSets entry.
        /// </summary>
        private static Type[][][] Usages = new Type[][][]
        {
            new Type[][] 
            {
                new Type[] {typeof(UInt64), typeof(IObjectBase)}
            }
        };

        /// <summary>
        /// Fixed identifier string of this generator.
        /// </summary>
        public override string ToString()
        {
            return "torneTec_EIF_Datahandler_OpcodeParser_OpcodeMover";
        }
    }
}
