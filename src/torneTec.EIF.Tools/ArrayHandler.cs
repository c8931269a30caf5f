/*
 * Formats each item with the given function and joins the results with the separator. No items
 * gives an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace torneTec.EIF.Tools
{
    public static class ArrayHandler
    {
        public static string ArrayToString<T>(IEnumerable<T> Items, string Separator, Func<T, string> Format)
        {
            return String.Join(Separator, Items.Select(Format));
        }
    }
}
