/*
 * Turns action text into a tree of ActionBase nodes and evaluates it through an
 * IFunctionProcessor. GetAction splits the text into tokens with one anchored regex, then the
 * nested Parser builds sequences, right-associative assignments, ten binary precedence levels,
 * unary operators and primaries. Every operator, name and call becomes an ActionExpression whose
 * name is passed to the processor's Read or Write, so what "+" or "R(3)" means is decided by the
 * processor, not here. Number returns a constant, Assignment writes through its target's SetValue,
 * and Sequence evaluates its parts in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Action
{
    /// <summary>
    /// A call of a function, a value or an operator by its name, and the parser of action texts:
    /// numbers, names with dots, calls f(a, b), assignments to a name or a call, sequences with ';',
    /// parentheses and the operators of C with their precedence.
    /// </summary>
    public class ActionExpression<T> : ActionBase<T> where T : ValueType
    {
        /// <summary>
        /// \G pins each match to the current position, so tokens must follow each other with only
        /// whitespace between them. Two-character operators come before single ones, so "&lt;&lt;"
        /// is not read as two "&lt;". Hex literals come before \d+, so "0x1F" is not cut to "0".
        /// Names may contain dots, e.g. "opc.address".
        /// </summary>
        private static readonly Regex Token = new Regex(@"\G\s*(0[xX][0-9a-fA-F]+|\d+|[A-Za-z_][A-Za-z0-9_.]*|<<|>>|==|!=|<=|>=|&&|\|\||[-+*/%&|^<>!~=();,])\s*");

        /// <summary>
        /// Lowest precedence first: ParseBinary(0) starts at "||", and the last level, "*", "/" and
        /// "%", binds tightest. For "1 + 2 * 3", the "+" level reads 1, then asks the next level,
        /// which reads "2 * 3" as one operand.
        /// </summary>
        private static readonly string[][] Levels =
        {
            new[] { "||" }, new[] { "&&" }, new[] { "|" }, new[] { "^" }, new[] { "&" },
            new[] { "==", "!=" }, new[] { "<", "<=", ">", ">=" }, new[] { "<<", ">>" }, new[] { "+", "-" }, new[] { "*", "/", "%" },
        };

        private readonly string Name;
        private readonly List<ActionBase<T>> Parameter;

        private ActionExpression(string Name, params ActionBase<T>[] Parameter)
        {
            this.Name = Name;
            this.Parameter = Parameter.ToList();
        }

        /// <summary>
        /// Parameters are evaluated again on every call, left to right, before the name is looked
        /// up.
        /// </summary>
        private List<ValueType> GetParameter(IFunctionProcessor iFunctionProcessor, Container Flags)
        {
            return this.Parameter.Select(o => o.GetValue(iFunctionProcessor, Flags)).ToList();
        }

        public override ValueType GetValue(IFunctionProcessor iFunctionProcessor, Container Flags)
        {
            ValueType Value;
            // A name that no processor handles evaluates to ValueType.Invalid instead of throwing.
            return iFunctionProcessor.Read(iFunctionProcessor, this.Name, this.GetParameter(iFunctionProcessor, Flags), out Value, Flags) ? Value : ValueType.Invalid;
        }

        public override bool SetValue(IFunctionProcessor iFunctionProcessor, ValueType Value, Container Flags)
        {
            // For "R(3) = 5", the name R and the evaluated parameter list [3] go to Write together
            // with the value 5.
            return iFunctionProcessor.Write(iFunctionProcessor, this.Name, this.GetParameter(iFunctionProcessor, Flags), Value, Flags);
        }

        public static ValueType GetValue(IFunctionProcessor iFunctionProcessor, string Text, Container Flags)
        {
            return GetAction(Text).GetValue(iFunctionProcessor, Flags);
        }

        public static ActionBase<T> GetAction(string Text)
        {
            List<string> Tokens = new List<string>();
            Int32 Position = 0;
            // The loop stops when a match fails or all text is consumed; trailing whitespace is
            // eaten by the \s* of the last token.
            for (Match Found = Token.Match(Text); Found.Success && Position < Text.Length; Found = Token.Match(Text, Position))
            {
                Tokens.Add(Found.Groups[1].Value);
                Position += Found.Length;
            }
            // Text that is empty or only whitespace yields no tokens and is rejected. For "a $ b",
            // matching stops at position 2, after "a ", and the exception names that position.
            if (Position < Text.Length || 0 == Tokens.Count)
            {
                throw new FormatException("Action text not understood at " + Position + ": " + Text);
            }
            Parser Reader = new Parser(Tokens, Text);
            ActionBase<T> Action = Reader.ParseSequence();
            // Requires every token to be used, so "a b" fails with "expects its end instead of b".
            Reader.Expect(null);
            // Only the root gets the text, so ToString of the result returns the whole action
            // text.
            Action.Text = Text;
            return Action;
        }

        private class Parser
        {
            private readonly List<string> Tokens;
            private readonly string Text;
            private Int32 Position;

            public Parser(List<string> Tokens, string Text)
            {
                this.Tokens = Tokens;
                this.Text = Text;
            }

            private string Peek
            {
                // null marks the end of the tokens; Expect and the parse loops rely on it.
                get { return this.Position < this.Tokens.Count ? this.Tokens[this.Position] : null; }
            }

            private FormatException Fail(string Expected)
            {
                return new FormatException("Action text expects " + Expected + " instead of " + (this.Peek ?? "its end") + ": " + this.Text);
            }

            public void Expect(string Expected)
            {
                if (Expected != this.Peek)
                {
                    throw this.Fail(Expected ?? "its end");
                }
                this.Position++;
            }

            public ActionBase<T> ParseSequence()
            {
                List<ActionBase<T>> Actions = new List<ActionBase<T>> { this.ParseAssignment() };
                // A ';' may close the text or stand before ')', as in "a = 1;", and repeated ';'
                // are skipped without adding an action.
                while (";" == this.Peek)
                {
                    this.Position++;
                    if (null != this.Peek && ")" != this.Peek)
                    {
                        Actions.Add(this.ParseAssignment());
                    }
                }
                // A single action is returned unwrapped, so any Sequence holds at least two
                // actions.
                return 1 == Actions.Count ? Actions[0] : new Sequence(Actions);
            }

            private ActionBase<T> ParseAssignment()
            {
                ActionBase<T> Target = this.ParseBinary(0);
                if ("=" != this.Peek)
                {
                    return Target;
                }
                this.Position++;
                // Parsing the right side as another assignment makes "a = b = 1" mean a = (b = 1).
                // The target may be any expression; a Number or Sequence target keeps the base
                // SetValue, which returns false.
                return new Assignment(Target, this.ParseAssignment());
            }

            private ActionBase<T> ParseBinary(Int32 Level)
            {
                if (Levels.Length == Level)
                {
                    return this.ParseUnary();
                }
                ActionBase<T> Left = this.ParseBinary(Level + 1);
                // The loop builds left to right, so "8 - 2 - 1" becomes (8 - 2) - 1, giving 5.
                while (Levels[Level].Contains(this.Peek))
                {
                    string Operator = this.Tokens[this.Position++];
                    Left = new ActionExpression<T>(Operator, Left, this.ParseBinary(Level + 1));
                }
                return Left;
            }

            private ActionBase<T> ParseUnary()
            {
                switch (this.Peek)
                {
                    case "-":
                        this.Position++;
                        // "-x" is built as "0 - x", so its result depends on the processor's "-".
                        return new ActionExpression<T>("-", new Number(0), this.ParseUnary());
                    case "!":
                        this.Position++;
                        // "!x" is built as "x == 0", giving 1 for 0 and 0 for anything else with
                        // the standard operators.
                        return new ActionExpression<T>("==", this.ParseUnary(), new Number(0));
                    case "~":
                        this.Position++;
                        // "~x" is built as x XOR a mask with all 64 bits set.
                        return new ActionExpression<T>("^", this.ParseUnary(), new Number(UInt64.MaxValue));
                    default:
                        return this.ParsePrimary();
                }
            }

            private ActionBase<T> ParsePrimary()
            {
                string Current = this.Peek ?? "";
                // Only "(", a number or a name can begin a value; an operator, ")" or the end
                // fails with "expects a value".
                if ("(" != Current && !Char.IsLetterOrDigit(Current.FirstOrDefault()) && !Current.StartsWith("_"))
                {
                    throw this.Fail("a value");
                }
                this.Position++;
                // A parenthesised part is a full sequence, so "(a = 1; a + 1)" is allowed.
                if ("(" == Current)
                {
                    ActionBase<T> Inner = this.ParseSequence();
                    this.Expect(")");
                    return Inner;
                }
                if (Char.IsDigit(Current.FirstOrDefault()))
                {
                    // "0x10" gives 16 and "10" gives 10; a number that does not fit in 64 bits
                    // throws an OverflowException.
                    return new Number(Current.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt64(Current.Substring(2), 16) : UInt64.Parse(Current));
                }
                List<ActionBase<T>> Parameter = new List<ActionBase<T>>();
                // A name followed by "(" is a call whose arguments are assignments separated by
                // ','; "f()" and a plain name both get an empty parameter list.
                if ("(" == this.Peek)
                {
                    this.Position++;
                    while (")" != this.Peek)
                    {
                        Parameter.Add(this.ParseAssignment());
                        if (")" != this.Peek)
                        {
                            this.Expect(",");
                        }
                    }
                    this.Position++;
                }
                return new ActionExpression<T>(Current, Parameter.ToArray());
            }
        }

        private class Number : ActionBase<T>
        {
            private readonly ValueType Value;

            public Number(UInt64 Value)
            {
                // The constant is created once, as type T, valid and unsigned, and the same object
                // is returned on every evaluation.
                this.Value = ValueType.New<T>(Value, true, false);
            }

            public override ValueType GetValue(IFunctionProcessor iFunctionProcessor, Container Flags)
            {
                return this.Value;
            }
        }

        private class Assignment : ActionBase<T>
        {
            private readonly ActionBase<T> Target;
            private readonly ActionBase<T> Source;

            public Assignment(ActionBase<T> Target, ActionBase<T> Source)
            {
                this.Target = Target;
                this.Source = Source;
            }

            public override ValueType GetValue(IFunctionProcessor iFunctionProcessor, Container Flags)
            {
                ValueType Value = this.Source.GetValue(iFunctionProcessor, Flags);
                // The source is always evaluated first, but its value is returned only when the
                // target's write is handled; otherwise the result is Invalid.
                return this.Target.SetValue(iFunctionProcessor, Value, Flags) ? Value : ValueType.Invalid;
            }
        }

        private class Sequence : ActionBase<T>
        {
            private readonly List<ActionBase<T>> Actions;

            public Sequence(List<ActionBase<T>> Actions)
            {
                this.Actions = Actions;
            }

            public override ValueType GetValue(IFunctionProcessor iFunctionProcessor, Container Flags)
            {
                // Every action runs in order for its effects, and the result is the value of the
                // last one.
                ValueType Value = ValueType.Invalid;
                foreach (ActionBase<T> Action in this.Actions)
                {
                    Value = Action.GetValue(iFunctionProcessor, Flags);
                }
                return Value;
            }
        }
    }
}
