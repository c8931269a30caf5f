/*
 * Keeps two tables, keyed by name, of read and write delegates that subclasses fill through the
 * Register methods. Read and Write look the name up and return false when it has no entry, which
 * lets a chain of processors go on to the next one.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Action
{
    public abstract class FunctionProcessorBase : IFunctionProcessor
    {
        public delegate bool ReadFunction(IFunctionProcessor Caller, IList<ValueType> Parameter, out ValueType Value, Container Flags);

        public delegate bool WriteFunction(IFunctionProcessor Caller, IList<ValueType> Parameter, ValueType Value, Container Flags);

        private readonly Dictionary<string, ReadFunction> ReadFunctions = new Dictionary<string, ReadFunction>();
        private readonly Dictionary<string, WriteFunction> WriteFunctions = new Dictionary<string, WriteFunction>();

        protected void RegisterReadFunction(string Name, ReadFunction Function)
        {
            // Registering a name again replaces the earlier delegate.
            this.ReadFunctions[Name] = Function;
        }

        protected void RegisterWriteFunction(string Name, WriteFunction Function)
        {
            this.WriteFunctions[Name] = Function;
        }

        protected bool CheckParams(IList<ValueType> Parameter)
        {
            // An empty parameter list passes the check.
            return Parameter.All(o => o.ValueValid);
        }

        public bool Read(IFunctionProcessor Caller, string Name, IList<ValueType> Parameter, out ValueType Value, Container Flags)
        {
            ReadFunction Function;
            if (this.ReadFunctions.TryGetValue(Name, out Function))
            {
                // The function's own return value is passed on, so a function that returns true
                // with an Invalid value still counts as handling the name.
                return Function(Caller, Parameter, out Value, Flags);
            }
            Value = ValueType.Invalid;
            return false;
        }

        public bool Write(IFunctionProcessor Caller, string Name, IList<ValueType> Parameter, ValueType Value, Container Flags)
        {
            WriteFunction Function;
            return this.WriteFunctions.TryGetValue(Name, out Function) && Function(Caller, Parameter, Value, Flags);
        }
    }
}
