using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TinyCpuHost;
using torneTec.EIF.Tools.Occurrence;
using TorneTec.Hbc.Data;
using Xunit;

namespace Tests
{
    public class GeneratorTests
    {
        private static readonly Byte[] Code =
        {
            0x10, 0x03, 0x42, 0x0F, 0x01, 0x42, 0x0F, 0x01, 0x30, 0x41, 0x02, 0x01, 0x40, 0x00, 0x01,
            0x21, 0x1A, 0x01, 0x31, 0x43,
            0x12, 0x07, 0x13, 0x09, 0x32, 0x43,
            0x05,
        };

        private class RecordingModificationGenerator : ModificationGenerator
        {
            public readonly List<IObjectBase> Made = new List<IObjectBase>();

            public override IEnumerable<IObjectBase> GenerateMultiple1(int n, IList args)
            {
                List<IObjectBase> Result = base.GenerateMultiple1(n, args).ToList();
                this.Made.AddRange(Result);
                return Result;
            }
        }

        private static Host Create(Int32 FreeBytes, params UInt64[] Entries)
        {
            return new Host(0x100, Code.Concat(Enumerable.Repeat((Byte)0xFF, FreeBytes)), Entries);
        }

        private static List<IObjectBase> Run(Host Host, string Name, Int32 n, params object[] Args)
        {
            return Host.Access.DataAspect.GetGenerator<IObjectBase>(Name, Host.Handle, Host.Flags).GenerateMultiple<IObjectBase>(n, Args).ToList();
        }

        private static List<IObjectBase> Parse(Host Host, params object[] Args)
        {
            return Run(Host, "torneTec_EIF_Datahandler_OpcodeParser", 0, Args);
        }

        private static UInt64 Address(IObjectBase Opcode)
        {
            return (UInt64)((ObjectBase)Opcode).Attributes["Address"];
        }

        private static IObjectBase At(Host Host, UInt64 Opcode)
        {
            return Host.Opcodes.TopNodes.Single(o => Opcode == Address(o));
        }

        private static List<UInt64> Predecessors(Host Host, UInt64 Opcode)
        {
            return Host.Opcodes.GetParents(At(Host, Opcode)).Select(Address).OrderBy(o => o).ToList();
        }

        [Fact]
        public void ParserFollowsBranchesAndCallsOfEverySection()
        {
            Host Host = Create(37, 0x100, 0x114);
            TextWriter Console = System.Console.Out;
            StringWriter Output = new StringWriter();
            System.Console.SetOut(Output);
            List<IObjectBase> First;
            try
            {
                First = Parse(Host);
            }
            finally
            {
                System.Console.SetOut(Console);
            }
            Assert.Equal(new UInt64[] { 0x100, 0x114 }, First.Select(Address));
            Assert.Equal(13, Host.Opcodes.TopNodes.Count());
            Assert.Equal(new UInt64[] { 0x10C }, Predecessors(Host, 0x100));
            Assert.Equal(new UInt64[] { 0x100, 0x109 }, Predecessors(Host, 0x102));
            Assert.Equal(new UInt64[] { 0x109 }, Predecessors(Host, 0x10C));
            Assert.Equal(new UInt64[] { 0x102, 0x105 }, Predecessors(Host, 0x10F));
            Assert.Equal(new UInt64[] { 0x105 }, Predecessors(Host, 0x108));
            Assert.Equal(new UInt64[] { 0x116 }, Predecessors(Host, 0x118));
            Assert.Contains("Parsing opcodes from 0x100", Output.ToString());
            Assert.Contains("Imported 13 opcodes in", Output.ToString());

            Host Skipping = new Host(0x100, new Byte[] { 0x10, 0x01, 0x30, 0x41, 0x0B, 0x01, 0x44, 0x40, 0x0B, 0x01, 0x31, 0x43 }, new UInt64[] { 0x100 });
            Parse(Skipping);
            Assert.Equal(new UInt64[] { 0x106 }, Predecessors(Skipping, 0x10A));
        }

        [Fact]
        public void ParserTakesTheGivenSectionsAndEndsAtUndecodableOnes()
        {
            Host Host = Create(37);
            List<IObjectBase> Sections = new UInt64[] { 0x114, 0x11A, 0x5000 }.Select(o => (IObjectBase)new ObjectBase { Attributes = { ["Address"] = o } }).ToList();
            List<IObjectBase> First = Parse(Host, Sections);
            Assert.Equal(0x114UL, Address(First[0]));
            Assert.Null(First[1]);
            Assert.Null(First[2]);
            Assert.Equal(4, Host.Opcodes.TopNodes.Count());
        }

        [Fact]
        public void GeneratorsRefuseArgumentsOfNoSchema()
        {
            Host Host = Create(37, 0x100);
            foreach (string Name in new[] { "torneTec_EIF_Datahandler_OpcodeParser", "torneTec_EIF_Datahandler_OpcodeParser_OpcodeMover", "torneTec_EIF_Datahandler_OpcodeParser_OpcodeModification" })
            {
                Assert.Throws<NotSupportedException>(() => Host.Access.DataAspect.GetGenerator<IObjectBase>(Name, Host.Handle));
                Assert.Throws<NotSupportedException>(() => Run(Host, Name, 0, "text"));
            }
        }

        [Fact]
        public void MoverMovesTheStraightRun()
        {
            Host Host = Create(37, 0x100, 0x114);
            IObjectBase RunStart = Parse(Host)[1];
            List<IObjectBase> Moved = Run(Host, "torneTec_EIF_Datahandler_OpcodeParser_OpcodeMover", 0, 0x11BUL, RunStart);
            Assert.Equal(new UInt64[] { 0x11B, 0x11D, 0x11F, 0x120 }, Moved.Select(Address));
        }

        [Fact]
        public void MoverCutsTheRunToNAndMovesNothingItCannot()
        {
            Host Host = Create(37, 0x100, 0x114);
            List<IObjectBase> First = Parse(Host);
            Assert.Empty(Run(Host, "torneTec_EIF_Datahandler_OpcodeParser_OpcodeMover", 5, 0x11BUL, First[1]));
            Assert.Empty(Run(Host, "torneTec_EIF_Datahandler_OpcodeParser_OpcodeMover", 0, 0x11BUL, First[0]));
            Assert.Equal(new UInt64[] { 0x11B, 0x11D }, Run(Host, "torneTec_EIF_Datahandler_OpcodeParser_OpcodeMover", 2, 0x11BUL, First[1]).Select(Address));
        }

        [Fact]
        public void ModificationGoesToTheFirstAlignedFreeAreaThatHoldsIt()
        {
            Host Host = new Host(0x100, Code.Concat(Enumerable.Repeat((Byte)0xFF, 8)).Concat(new Byte[] { 0x05 }).Concat(Enumerable.Repeat((Byte)0xFF, 40)), new UInt64[] { 0x100, 0x114 });
            RecordingModificationGenerator Generator = new RecordingModificationGenerator();
            Host.Handle.Add("torneTec_EIF_Datahandler_Opcode_Modification", typeof(IGenerator<IObjectBase>), Generator);
            Parse(Host);
            List<IObjectBase> Opcodes = Host.Opcodes.TopNodes.ToList();

            OccurrenceParser.OccErrorType = OccurrenceParser.ErrorTypes.NO_ERROR;
            List<IObjectBase> Placed = Run(Host, "torneTec_EIF_Datahandler_OpcodeParser_OpcodeModification", 0, Opcodes);
            Assert.Equal(0x124UL, Address(Placed.Single()));
            Assert.Equal(OccurrenceParser.ErrorTypes.NO_ERROR, OccurrenceParser.OccErrorType);
            Assert.Equal(0x11CUL, Address(Generator.Made[0]));
            Assert.True((bool)((ObjectBase)Generator.Made[0]).Attributes["IsDeleted"]);

            Assert.Null(Run(Host, "torneTec_EIF_Datahandler_OpcodeParser_OpcodeModification", 0, Opcodes.Concat(Opcodes).ToList()).Single());
            Assert.Equal(OccurrenceParser.ErrorTypes.OUT_OF_MEMORY, OccurrenceParser.OccErrorType);

            Assert.Null(Run(Host, "torneTec_EIF_Datahandler_OpcodeParser_OpcodeModification", 0, new List<IObjectBase>()).Single());
            Assert.Equal(OccurrenceParser.ErrorTypes.EXCEPTION, OccurrenceParser.OccErrorType);
        }
    }
}
