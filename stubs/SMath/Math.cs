// Stands in for the host program's libraries (the worksheet program is not rebuilt): the few
// expression helpers that the plug-in calls.
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;

namespace SMath.Math
{
    public static class Function
    {
        /// <summary>The worksheet's matrix function: its elements, then rows, then columns.</summary>
        public const string Mat = "mat";
    }

    public static class MathMethods
    {
        public static bool IsNumber(string text)
        {
            return text.Length > 0 && text.All(c => char.IsDigit(c) || c == GlobalParams.DecimalSymbol);
        }
    }

    public static class Expression
    {
        /// <summary>a with the term at index replaced by the terms of b.</summary>
        public static Term[] Merge(Term[] a, Term[] b, int index)
        {
            return a.Take(index).Concat(b).Concat(a.Skip(index + 1)).ToArray();
        }
    }

    public static class Decision
    {
        /// <summary>
        /// The terms with each defined name replaced by its value; the newest entry of a name decides,
        /// so a terminator keeps the name as it is.
        /// </summary>
        public static Term[] Preprocessing(Term[] terms, ref Store store)
        {
            List<Term> result = new List<Term>();
            foreach (Term t in terms)
            {
                Term[] value = t.Type == TermType.Operand ? store.Entries.LastOrDefault(d => d.Key == t.Text).Value : null;
                if (value != null) result.AddRange(value);
                else result.Add(t);
            }
            return result.ToArray();
        }
    }
}
