using System.Collections.Generic;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Action
{
    /// <summary>
    /// Reads and writes the functions and values named in action texts; false means the name is not handled here.
    /// </summary>
    public interface IFunctionProcessor
    {
        bool Read(IFunctionProcessor Caller, string Name, IList<ValueType> Parameter, out ValueType Value, Container Flags);

        bool Write(IFunctionProcessor Caller, string Name, IList<ValueType> Parameter, ValueType Value, Container Flags);
    }
}
