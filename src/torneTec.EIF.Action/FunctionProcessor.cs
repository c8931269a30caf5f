using System;
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Action
{
    /// <summary>
    /// A function processor of the older API.
    /// </summary>
    public interface IFFunctionProcessor
    {
    }

    /// <summary>
    /// An action of the older API: a value with the actions of its parameters as slaves.
    /// </summary>
    public class Action
    {
        public readonly List<Action> Slaves = new List<Action>();

        private readonly Int64 Value;

        public Action(Int64 Value)
        {
            this.Value = Value;
        }

        public Int64 GetValue(IFFunctionProcessor iFunctionProcessor, string[] Flags, out bool Status)
        {
            Status = true;
            return this.Value;
        }
    }

    /// <summary>
    /// Base of the older function processors; each of their read functions is served to action texts as well.
    /// </summary>
    public abstract class FunctionProcessor : FunctionProcessorBase, IFFunctionProcessor
    {
        public delegate bool ActionReadFunction(IFFunctionProcessor iFunctionProcessor, Action Action, string[] Flags, out Action Expression);

        public FunctionProcessor()
        {
            this.RegisterFunctions();
        }

        protected virtual void RegisterFunctions()
        {
        }

        protected void RegisterReadFunction(string Name, ActionReadFunction Function)
        {
            this.RegisterReadFunction(Name, (IFunctionProcessor Caller, IList<ValueType> Parameter, out ValueType Value, Container Flags) =>
            {
                Action Call = new Action(0);
                Call.Slaves.AddRange(Parameter.Select(o => new Action((Int64)(UInt64)o)));
                string[] ActionFlags = new string[0];
                Action Expression;
                bool Status = false;
                Int64 Result = 0;
                if (this.CheckParams(Parameter) && Function(this, Call, ActionFlags, out Expression))
                {
                    Result = Expression.GetValue(this, ActionFlags, out Status);
                }
                Value = ValueType.New<ValueTypeUInt64>((UInt64)Result, Status, true);
                return true;
            });
        }
    }
}
