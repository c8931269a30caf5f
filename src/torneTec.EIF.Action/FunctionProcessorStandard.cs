/*
 * Registers each binary operator of action texts as a read function working on unsigned 64-bit
 * operands, so arithmetic wraps around. Each of these functions returns true even for bad input,
 * so the operator counts as handled and stops a processor chain, with Invalid as its value.
 */
using System;
using System.Collections.Generic;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Action
{
    /// <summary>
    /// The operators of action texts; the expression tree calls each by its symbol with two operands.
    /// </summary>
    public class FunctionProcessorStandard : FunctionProcessorBase
    {
        public FunctionProcessorStandard()
        {
            this.RegisterOperator("+", (Left, Right) => Left + Right);
            this.RegisterOperator("-", (Left, Right) => Left - Right);
            this.RegisterOperator("*", (Left, Right) => Left * Right);
            // A zero divisor yields null and so an Invalid value instead of a
            // DivideByZeroException; "%" does the same.
            this.RegisterOperator("/", (Left, Right) => 0 == Right ? null : Left / Right);
            this.RegisterOperator("%", (Left, Right) => 0 == Right ? null : Left % Right);
            this.RegisterOperator("&", (Left, Right) => Left & Right);
            this.RegisterOperator("|", (Left, Right) => Left | Right);
            this.RegisterOperator("^", (Left, Right) => Left ^ Right);
            // C# uses only the low six bits of a shift count on a 64-bit value, so "1 << 65" gives
            // 2.
            this.RegisterOperator("<<", (Left, Right) => Left << (Int32)Right);
            this.RegisterOperator(">>", (Left, Right) => Left >> (Int32)Right);
            // Comparisons and the logical operators give 1 for true and 0 for false.
            this.RegisterOperator("==", (Left, Right) => Left == Right ? 1UL : 0UL);
            this.RegisterOperator("!=", (Left, Right) => Left != Right ? 1UL : 0UL);
            this.RegisterOperator("<", (Left, Right) => Left < Right ? 1UL : 0UL);
            this.RegisterOperator("<=", (Left, Right) => Left <= Right ? 1UL : 0UL);
            this.RegisterOperator(">", (Left, Right) => Left > Right ? 1UL : 0UL);
            this.RegisterOperator(">=", (Left, Right) => Left >= Right ? 1UL : 0UL);
            // Both operands have already been evaluated before the call, so "&&" and "||" do not
            // skip the right side.
            this.RegisterOperator("&&", (Left, Right) => 0 != Left && 0 != Right ? 1UL : 0UL);
            this.RegisterOperator("||", (Left, Right) => 0 != Left || 0 != Right ? 1UL : 0UL);
        }

        private void RegisterOperator(string Name, Func<UInt64, UInt64, UInt64?> Operation)
        {
            this.RegisterReadFunction(Name, (IFunctionProcessor Caller, IList<ValueType> Parameter, out ValueType Value, Container Flags) =>
            {
                UInt64? Result = null;
                // A call with other than two parameters, or with an invalid operand, gives
                // Invalid.
                if (2 == Parameter.Count && this.CheckParams(Parameter))
                {
                    Result = Operation((UInt64)Parameter[0], (UInt64)Parameter[1]);
                }
                // The result is created by the left operand's New, so it keeps that operand's
                // type; it is always marked unsigned.
                Value = Result.HasValue ? Parameter[0].New(Result.Value, true, false) : ValueType.Invalid;
                return true;
            });
        }
    }
}
