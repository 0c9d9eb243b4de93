// Plays the host's part: each argument is a worksheet region. "name:=expression" adds a definition;
// a region whose root is a function that the plug-in handles is evaluated and printed. Then every
// region is shown in one window, drawn through the plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SMath.Control;
using SMath.Manager;
using SMath.Math;

static class Program
{
    [STAThread]
    static void Main(string[] regions)
    {
        IPlugin plugin = new XCasPlugins1.XCasPlugins1();
        plugin.Initialize();
        TermInfo[] handled = ((IPluginHandleEvaluation)plugin).TermsHandled;
        Store store = new Store();
        List<Term[]> shown = new List<Term[]>();

        foreach (string region in regions)
        {
            int define = region.IndexOf(":=");
            Term[] terms = null;
            try
            {
                if (define > 0)
                {
                    string name = region.Substring(0, define);
                    Term[] value = Decision.Preprocessing(Converter.ToTerms(region.Substring(define + 2)), ref store);
                    store.Add(name, value);
                    shown.Add(Joined(Converter.ToTerms(name), value, ":="));
                    continue;
                }
                terms = Converter.ToTerms(region);
                Term root = terms[terms.Length - 1];
                Term[] result = null;
                if (root.Type == TermType.Function && handled.Any(t => t.Text == root.Text)
                    && ((IPluginLowLevelEvaluation)plugin).ExpressionEvaluation(root, Arguments(terms), ref store, ref result))
                {
                    Console.WriteLine(region + " = " + Converter.ToString(result));
                    terms = Joined(terms, result, "=");
                }
                shown.Add(terms);
            }
            catch (EvaluationException e)
            {
                Console.WriteLine(region + ": " + e.Message);
                if (terms != null) shown.Add(terms);
            }
        }

        Form form = new Form { Text = "Example", Width = 500 };
        FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        foreach (Term[] terms in shown) panel.Controls.Add(new MathControl(terms, (IPluginControlDrawing)plugin));
        form.Controls.Add(panel);
        Application.Run(form);
    }

    /// <summary>The postfix terms of "left sign right".</summary>
    static Term[] Joined(Term[] left, Term[] right, string sign)
    {
        return left.Concat(right).Concat(new[] { new Term(sign, TermType.Operator, 2) }).ToArray();
    }

    /// <summary>The arguments of the root term, split from the postfix terms before it.</summary>
    static Term[][] Arguments(Term[] terms)
    {
        Term[][] args = new Term[terms[terms.Length - 1].ChildCount][];
        int end = terms.Length - 1;
        for (int k = args.Length - 1; k >= 0; k--)
        {
            int start = end;
            for (int need = 1; need > 0; ) need += terms[--start].ChildCount - 1;
            args[k] = terms.Skip(start).Take(end - start).ToArray();
            end = start;
        }
        return args;
    }
}
