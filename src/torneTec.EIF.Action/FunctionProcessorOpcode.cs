using System;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Action
{
    /// <summary>
    /// opc and opc.address of the opcode that the provider gives, for action texts of type T.
    /// </summary>
    public class FunctionProcessorOpcode<T> : FunctionProcessorOpcode2 where T : ValueType
    {
        public FunctionProcessorOpcode(Container Handle, Func<IObjectBase> OpcodeProvider, Container Flags) : base(Handle, OpcodeProvider, Flags)
        {
        }
    }
}
