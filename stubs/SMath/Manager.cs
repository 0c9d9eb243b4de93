// Stands in for the host program's libraries (the worksheet program is not rebuilt): the plug-in
// interfaces, terms, global settings, the text converter and the store of definitions.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SMath.Control;

namespace SMath.Manager
{
    /// <summary>
    /// Imitates the host's plug-in interfaces and expression types just far enough for the example
    /// and the tests to run. Converter's Parser turns infix text into postfix terms by precedence
    /// climbing. ToString rebuilds text from those terms on a stack, putting braces round an
    /// argument whose binding strength calls for them. Store keeps definitions as an ordered list
    /// of name/value pairs. TermInfo keeps only its text, and EvaluationException carries only a
    /// message built from its Error value.
    /// </summary>
    public interface IPlugin
    {
        AssemblyInfo[] Dependences { get; }
        void Initialize();
        void Dispose();
    }

    public interface IPluginHandleEvaluation
    {
        TermInfo[] TermsHandled { get; }
    }

    public interface IPluginLowLevelEvaluation
    {
        bool ExpressionEvaluation(Term root, Term[][] args, ref Store store, ref Term[] result);
    }

    public interface IPluginControlDrawing
    {
        bool PrepareDrawing(CommonControl sender);
        bool ProceedDrawing(CommonControl sender, PaintEventArgs e);
    }

    public class AssemblyInfo
    {
        public string Title;
        public Version Version;
        public Guid Guid;

        public AssemblyInfo(string title, Version version, Guid guid)
        {
            Title = title;
            Version = version;
            Guid = guid;
        }
    }

    public enum FunctionSection { Protected }

    public class TermInfo
    {
        public string Text;

        public TermInfo(string text, TermType type, int argsCount, string description, FunctionSection section, bool visible)
        {
            Text = text;
        }
    }

    public enum TermType { Operand, Operator, Function }

    /// <summary>
    /// One term of an expression in postfix order: its ChildCount arguments stand before it.
    /// </summary>
    public class Term
    {
        public string Text;
        public TermType Type;
        public int ChildCount;

        public Term(string text, TermType type, int childCount)
        {
            Text = text;
            Type = type;
            ChildCount = childCount;
        }
    }

    public static class GlobalParams
    {
        public static char DecimalSymbol = '.';
        public static char ArgumentsSeparator = ',';
    }

    public enum Error { Unexpected }

    public class EvaluationException : Exception
    {
        public EvaluationException(Error error) : base("Evaluation error: " + error) { }
    }

    /// <summary>
    /// The worksheet's definitions in order; an entry with no value (a terminator) keeps its name symbolic.
    /// </summary>
    public class Store
    {
        internal List<KeyValuePair<string, Term[]>> Entries = new List<KeyValuePair<string, Term[]>>();

        public int Count { get { return Entries.Count; } }

        public void Add(string name, Term[] value) { Entries.Add(new KeyValuePair<string, Term[]>(name, value)); }

        public void AddTerminator(string name) { Add(name, null); }

        public void RemoveAt(int index) { Entries.RemoveAt(index); }
    }

    public static class Converter
    {
        /// <summary>
        /// Binding strength: = 1, + - and unary minus 2, * / 3, ^ 4, operands and functions 9.
        /// </summary>
        internal static int Prec(Term t)
        {
            if (t.Type != TermType.Operator) return 9;
            return t.ChildCount == 1 ? 2 : ("=+-*/^".IndexOf(t.Text, StringComparison.Ordinal) + 1) / 2 + 1;
        }

        /// <summary>
        /// Whether an argument of strength childPrec needs brackets as the left or right argument of an operator.
        /// </summary>
        internal static bool Grouped(Term op, int childPrec, bool right)
        {
            int p = Prec(op);
            return op.Type == TermType.Operator && (childPrec < p || childPrec == p && (right ? op.Text != "+" && op.Text != "*" : op.Text == "^"));
        }

        public static Term[] ToTerms(string text)
        {
            return new Parser(text).Terms.ToArray();
        }

        public static string ToString(Term[] terms)
        {
            Stack<KeyValuePair<string, int>> stack = new Stack<KeyValuePair<string, int>>();
            foreach (Term t in terms)
            {
                string[] args = new string[t.ChildCount];
                for (int k = t.ChildCount - 1; k >= 0; k--)
                {
                    KeyValuePair<string, int> a = stack.Pop();
                    args[k] = Grouped(t, a.Value, k == t.ChildCount - 1) ? "{" + a.Key + "}" : a.Key;
                }

                string s = t.Text;
                if (t.Type == TermType.Function) s += "(" + string.Join(GlobalParams.ArgumentsSeparator.ToString(), args) + ")";
                else if (t.Type == TermType.Operator) s = args.Length == 1 ? s + args[0] : args[0] + s + args[1];
                stack.Push(new KeyValuePair<string, int>(s, Prec(t)));
            }
            return stack.Pop().Key;
        }

        /// <summary>
        /// Recursive descent over infix text that writes the terms in postfix order.
        /// </summary>
        class Parser
        {
            public List<Term> Terms = new List<Term>();
            string s;
            int p;

            public Parser(string text)
            {
                s = text.Replace(" ", "");
                Expr(0);
                if (p < s.Length) throw new EvaluationException(Error.Unexpected);
            }

            char Peek { get { return p < s.Length ? s[p] : '\0'; } }

            bool Take(char c)
            {
                if (Peek != c) return false;
                p++;
                return true;
            }

            void Expect(char c)
            {
                if (!Take(c)) throw new EvaluationException(Error.Unexpected);
            }

            void Expr(int min)
            {
                Unary();
                while ("=+-*/^".IndexOf(Peek) >= 0)
                {
                    Term op = new Term(Peek.ToString(), TermType.Operator, 2);
                    if (Prec(op) < min) return;
                    p++;
                    Expr(op.Text == "^" ? 4 : Prec(op) + 1);
                    Terms.Add(op);
                }
            }

            void Unary()
            {
                char c = Peek;
                if (c == '-' || c == '+')
                {
                    p++;
                    Expr(4);
                    if (c == '-') Terms.Add(new Term("-", TermType.Operator, 1));
                    return;
                }
                if (Take('('))
                {
                    Expr(0);
                    Expect(')');
                    return;
                }

                int start = p;
                bool number = char.IsDigit(c) || c == GlobalParams.DecimalSymbol;
                if (c == '∞') p++;
                else while (number ? char.IsDigit(Peek) || Peek == GlobalParams.DecimalSymbol : char.IsLetterOrDigit(Peek) || Peek == '_') p++;
                if (p == start) throw new EvaluationException(Error.Unexpected);
                string name = s.Substring(start, p - start);

                if (number || !Take('('))
                {
                    Terms.Add(new Term(name, TermType.Operand, 0));
                    return;
                }
                int count = 0;
                if (!Take(')'))
                {
                    do { Expr(0); count++; } while (Take(GlobalParams.ArgumentsSeparator));
                    Expect(')');
                }
                Terms.Add(new Term(name, TermType.Function, count));
            }
        }
    }
}
