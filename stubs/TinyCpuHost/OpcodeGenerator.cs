// Stand-in for the EIF host's opcode data handler (torneTec_EIF_Datahandler_Opcode), for a tiny made-up CPU:
// decodes the bytes at an address by the instruction table below into an opcode object, and moves opcodes by
// writing their code at a new address, decoding them there and marking the old ones deleted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using torneTec.EIF.Action;
using TorneTec.Hbc.Data;
using TorneTec.Hbc.Data.Helpers.Generator;
using OpcodeFlags = torneTec.EIF.Dataobject.Definitions.Opcode.Flags;

namespace TinyCpuHost
{
    public class OpcodeGenerator : GeneratorBase<IObjectBase>
    {
        private class Instruction
        {
            public readonly Byte Code;
            public readonly Byte Mask;
            public readonly string Name;
            public readonly Int32 Length;
            public readonly OpcodeFlags Flags;
            public readonly string Prepare;
            public readonly string Execute;
            public readonly ActionBase<ValueTypeUInt64> PrepareAction;
            public readonly ActionBase<ValueTypeUInt64> ExecuteAction;

            public Instruction(Byte Code, Byte Mask, string Name, Int32 Length, OpcodeFlags Flags, string Prepare, string Execute)
            {
                this.Code = Code;
                this.Mask = Mask;
                this.Name = Name;
                this.Length = Length;
                this.Flags = Flags;
                this.Prepare = Prepare ?? "opc.address.next = opc.address + " + Length;
                this.Execute = Execute;
                this.PrepareAction = ActionExpression<ValueTypeUInt64>.GetAction(this.Prepare);
                this.ExecuteAction = ActionExpression<ValueTypeUInt64>.GetAction(Execute);
            }
        }

        private const string Next = "PC = opc.address.next";
        private const string Target = "opc.address.next = (opc >> 8) & 0xFFFF";

        private static readonly Instruction[] Table =
        {
            new Instruction(0x00, 0xFF, "NOP", 1, 0, null, Next),
            new Instruction(0x10, 0xFC, "LDI", 2, 0, null, "R(opc & 3) = (opc >> 8) & 0xFF; " + Next),
            new Instruction(0x20, 0xFC, "LDM", 3, 0, null, "R(opc & 3) = mem((opc >> 8) & 0xFFFF, 8); " + Next),
            new Instruction(0x30, 0xFC, "DEC", 1, 0, null, "R(opc & 3) = (R(opc & 3) - 1) & 0xFF; Z = R(opc & 3) == 0; " + Next),
            new Instruction(0x40, 0xFF, "JMP", 3, 0, Target, Next),
            new Instruction(0x41, 0xFF, "BNZ", 3, OpcodeFlags.BranchConditional, "opc.address.next.positive = (opc >> 8) & 0xFFFF; opc.address.next.negative = opc.address + 3", "PC = (Z == 0) * opc.address.next.positive + Z * opc.address.next.negative"),
            new Instruction(0x42, 0xFF, "CALL", 3, OpcodeFlags.Call, Target + "; opc.address.skip = opc.address + 3", "SP = (SP - 2) & 0xFFFF; mem(SP, 16) = opc.address.skip; " + Next),
            new Instruction(0x43, 0xFF, "RET", 1, OpcodeFlags.Return, null, "PC = mem(SP, 16); SP = (SP + 2) & 0xFFFF"),
            new Instruction(0x44, 0xFF, "SKZ", 1, (OpcodeFlags)0x101, "opc.address.next = opc.address + 1; opc.address.skip = opc.address + 4", "PC = Z * opc.address.skip + (Z == 0) * opc.address.next"),
        };

        private readonly Host Host;

        public OpcodeGenerator(Host Host)
        {
            this.Host = Host;
        }

        /// <summary>
        /// (address): the opcode decoded there, null if none; (address, opcodes): the opcodes moved to the address.
        /// </summary>
        public override IEnumerable<IObjectBase> GenerateMultiple1(int n, IList args)
        {
            UInt64 Address = (UInt64)args[0];
            if (1 == args.Count)
            {
                return new List<IObjectBase> { this.Decode(Address) };
            }
            List<IObjectBase> Moved = new List<IObjectBase>();
            foreach (ObjectBase Opcode in (IEnumerable<IObjectBase>)args[1])
            {
                IList<Byte> Code = (IList<Byte>)Opcode.Attributes["Code"];
                if (!this.Host.Holds(Address, Code.Count))
                {
                    break;
                }
                for (Int32 Index = 0; Index < Code.Count; Index++)
                {
                    this.Host.Content[(Int32)(Address - this.Host.LoadAddress) + Index] = Code[Index];
                }
                Opcode.Attributes["IsDeleted"] = true;
                Moved.Add(this.Decode(Address));
                Address += (UInt64)Code.Count;
            }
            return Moved;
        }

        private IObjectBase Decode(UInt64 Address)
        {
            if (!this.Host.Holds(Address, 1))
            {
                return null;
            }
            Int32 Offset = (Int32)(Address - this.Host.LoadAddress);
            Instruction Found = Table.FirstOrDefault(o => o.Code == (this.Host.Content[Offset] & o.Mask));
            if (null == Found || !this.Host.Holds(Address, Found.Length))
            {
                return null;
            }
            return new ObjectBase
            {
                Attributes =
                {
                    ["Name"] = Found.Name,
                    ["Address"] = Address,
                    ["Code"] = this.Host.Content.GetRange(Offset, Found.Length),
                    ["Length"] = (UInt64)Found.Length,
                    ["Flags"] = (UInt32)Found.Flags,
                    ["ActionPrepare"] = Found.Prepare,
                    ["ActionExecute"] = Found.Execute,
                    ["ActionPrepareAction"] = Found.PrepareAction,
                    ["ActionExecuteAction"] = Found.ExecuteAction,
                },
            };
        }
    }
}
