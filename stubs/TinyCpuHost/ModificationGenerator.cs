// Stand-in for the EIF host's opcode modification generator: one opcode at the given base address that holds
// the code of the given opcodes; null when it is given no opcodes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Helpers.Generator;

namespace TinyCpuHost
{
    public class ModificationGenerator : GeneratorBase<IObjectBase>
    {
        public override IEnumerable<IObjectBase> GenerateMultiple1(int n, IList args)
        {
            List<Byte> Code = ((IEnumerable<IObjectBase>)args[0]).SelectMany(o => (IList<Byte>)((ObjectBase)o).Attributes["Code"]).ToList();
            if (0 == Code.Count)
            {
                return new List<IObjectBase> { null };
            }
            return new List<IObjectBase>
            {
                new ObjectBase { Attributes = { ["Name"] = "MOD", ["Address"] = (UInt64)args[2], ["Code"] = Code, ["Length"] = (UInt64)Code.Count } },
            };
        }
    }
}
