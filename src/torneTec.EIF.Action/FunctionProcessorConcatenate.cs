/*
 * Chains processors: the first one whose Read or Write returns true ends the search, so the order
 * of the list decides which processor wins when two handle the same name.
 */
using System.Collections.Generic;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Action
{
    /// <summary>
    /// Hands each read and write to its processors in order, until one of them handles the name.
    /// </summary>
    public class FunctionProcessorConcatenate : IFunctionProcessor
    {
        private readonly List<IFunctionProcessor> FunctionProcessors;

        public FunctionProcessorConcatenate(List<IFunctionProcessor> FunctionProcessors)
        {
            // The list is stored as given, not copied, so later changes to it by the caller change
            // the chain.
            this.FunctionProcessors = FunctionProcessors;
        }

        public bool Read(IFunctionProcessor Caller, string Name, IList<ValueType> Parameter, out ValueType Value, Container Flags)
        {
            foreach (IFunctionProcessor Processor in this.FunctionProcessors)
            {
                if (Processor.Read(Caller, Name, Parameter, out Value, Flags))
                {
                    return true;
                }
            }
            // No processor handled the name, which is also the result for an empty list.
            Value = ValueType.Invalid;
            return false;
        }

        public bool Write(IFunctionProcessor Caller, string Name, IList<ValueType> Parameter, ValueType Value, Container Flags)
        {
            foreach (IFunctionProcessor Processor in this.FunctionProcessors)
            {
                if (Processor.Write(Caller, Name, Parameter, Value, Flags))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
