using System;
using System.Collections;
using System.Linq;

namespace torneTec.EIF.Tools
{
    public static class ArgumentParser
    {
        /// <summary>
        /// Index of the first set of types that the arguments match in number and type, else -1.
        /// </summary>
        public static int CheckArgumentSchema(IList Args, Type[][] Sets)
        {
            for (Int32 Index = 0; Index < Sets.Length; Index++)
            {
                if (Sets[Index].Length == Args.Count && Sets[Index].Select((Type, Position) => Type.IsInstanceOfType(Args[Position])).All(o => o))
                {
                    return Index;
                }
            }
            return -1;
        }
    }
}
