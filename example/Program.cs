// The host's part: reads a firmware image (hex bytes, ';' starts a comment), builds the tiny-CPU host around it,
// gets the plug-in's three generators by name, parses, moves a run of opcodes and asks for a modification.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TinyCpuHost;
using torneTec.EIF.Tools.Occurrence;
using TorneTec.Hbc.Data;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] Args)
        {
            // At least an image path, a load address and one entry address are needed.
            if (Args.Length < 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <image.hex> <load address> <entry address>...");
                return 1;
            }
            // Only the text before the first ';' of each line is used; a null separator splits it
            // on whitespace, and each token is read as a hex byte, so "3E 0A ; x" gives 0x3E and
            // 0x0A. A token that is not a hex byte makes Convert throw.
            List<Byte> Image = File.ReadAllLines(Args[0])
                .SelectMany(o => o.Split(';')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Select(o => Convert.ToByte(o, 16)).ToList();
            // The load address and every entry address, from the third argument on, are read as
            // hex.
            Host Host = new Host(Convert.ToUInt64(Args[1], 16), Image, Args.Skip(2).Select(o => Convert.ToUInt64(o, 16)));
            DataAspect DataAspect = Host.Access.DataAspect;
            IDataAccessor<UInt64> iDatAddress = DataAspect.GetDataAccessor<UInt64>("Address");
            IDataAccessor<string> iDatName = DataAspect.GetDataAccessor<string>("Name");
            IDataAccessor<IList<Byte>> iDatCode = DataAspect.GetDataAccessor<IList<Byte>>("Code");
            // Prints the address as four hex digits, the name in a four-wide column and the code
            // bytes in a nine-wide column, e.g. "0x0010 ab   3E 0A    ".
            Func<IObjectBase, string> Describe = o => String.Format("0x{0:X4} {1,-4} {2,-9}", iDatAddress.GetValue(o), iDatName.GetValue(o), String.Join(" ", iDatCode.GetValue(o).Select(b => b.ToString("X2"))));

            IGenerator<IObjectBase> Parser = DataAspect.GetGenerator<IObjectBase>("torneTec_EIF_Datahandler_OpcodeParser", Host.Handle, Host.Flags);
            // Entries may be null; these are printed as "none" below.
            List<IObjectBase> Sections = Parser.GenerateMultiple<IObjectBase>(0).ToList();
            Console.WriteLine("Opcodes (address, name, code, predecessors):");
            foreach (IObjectBase Opcode in Host.Opcodes.TopNodes.OrderBy(o => iDatAddress.GetValue(o)))
            {
                Console.WriteLine("  {0} <- {1}", Describe(Opcode), String.Join(", ", Host.Opcodes.GetParents(Opcode).Select(o => "0x" + iDatAddress.GetValue(o).ToString("X4"))));
            }
            Console.WriteLine("First opcode of each section: {0}", String.Join(", ", Sections.Select(o => null == o ? "none" : Describe(o).Trim())));

            IObjectBase RunStart = Sections.Last();
            // An empty sequence yields the default pair with Value 0, which is treated as "no free
            // area".
            KeyValuePair<UInt64, UInt64> FreeArea = Host.FreeCodeAreas().FirstOrDefault();
            if (null == RunStart || 0 == FreeArea.Value)
            {
                Console.WriteLine("Nothing to move: no opcode at the last entry or no free area");
                return 0;
            }
            IGenerator<IObjectBase> Mover = DataAspect.GetGenerator<IObjectBase>("torneTec_EIF_Datahandler_OpcodeParser_OpcodeMover", Host.Handle, Host.Flags);
            List<IObjectBase> Moved = Mover.GenerateMultiple<IObjectBase>(0, FreeArea.Key, RunStart).ToList();
            Console.WriteLine(0 == Moved.Count ? "Nothing could be moved" : "Moved the run at the last entry to 0x" + FreeArea.Key.ToString("X4") + ":");
            foreach (IObjectBase Opcode in Moved)
            {
                Console.WriteLine("  " + Describe(Opcode));
            }

            // The error type is reset first, so the one printed below comes from this
            // modification.
            OccurrenceParser.OccErrorType = OccurrenceParser.ErrorTypes.NO_ERROR;
            IGenerator<IObjectBase> Modifier = DataAspect.GetGenerator<IObjectBase>("torneTec_EIF_Datahandler_OpcodeParser_OpcodeModification", Host.Handle, Host.Flags);
            // A null result is reported with the error type stored by OccurrenceParser.
            IObjectBase Placed = Modifier.GenerateMultiple<IObjectBase>(0, (IEnumerable<IObjectBase>)Moved).First();
            Console.WriteLine(null == Placed ? "Modification not placed: " + OccurrenceParser.OccErrorType : "Modification placed: " + Describe(Placed));
            return 0;
        }
    }
}
