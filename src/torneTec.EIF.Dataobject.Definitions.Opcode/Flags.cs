namespace torneTec.EIF.Dataobject.Definitions.Opcode
{
    /// <summary>
    /// Kinds of opcodes; the bits 0x001, 0x010 and 0x100 are the parser's skip bits.
    /// </summary>
    public enum Flags : uint
    {
        BranchConditional = 0x002,
        Call = 0x004,
        Return = 0x008,
    }
}
