/*
 * xUnit tests that drive the XCasPlugins1 plug-in directly. Evaluate builds a function term over
 * parsed argument terms, calls ExpressionEvaluation against the test's store, asserts that the
 * call was handled and prints the result back to text. The drawing tests build a MathControl with
 * the plug-in as its drawer and check box layout and painted pixels. The tests run one at a time
 * because they share the cas.txt file beside the plug-in assembly and the static GlobalParams,
 * which one test changes and restores in a finally block.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using SMath.Control;
using SMath.Manager;
using Xunit;

// The tests share the plug-in's folder (cas.txt, Out.txt) and GlobalParams.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    readonly XCasPlugins1.XCasPlugins1 plugin = new XCasPlugins1.XCasPlugins1();
    /// <summary>
    /// The command file the plug-in writes, in the folder of the plug-in's assembly.
    /// </summary>
    readonly string casTxt = Path.Combine(Path.GetDirectoryName(typeof(XCasPlugins1.XCasPlugins1).Assembly.Location), "cas.txt");
    Store store = new Store();

    public PluginTests()
    {
        ((IPlugin)plugin).Initialize();
    }

    string Evaluate(string function, params string[] args)
    {
        Term[] result = null;
        Assert.True(((IPluginLowLevelEvaluation)plugin).ExpressionEvaluation(new Term(function, TermType.Function, args.Length), args.Select(Converter.ToTerms).ToArray(), ref store, ref result));
        return Converter.ToString(result);
    }

    static Bitmap Paint(MathControl mc)
    {
        Bitmap bitmap = new Bitmap(mc.Width, mc.Height);
        mc.DrawToBitmap(bitmap, new Rectangle(Point.Empty, mc.Size));
        return bitmap;
    }

    [Fact]
    public void EvaluatesIntegralEquationAndLimit()
    {
        Assert.Equal("x^3/3", Evaluate("xcint", "x^2", "x"));
        Assert.Equal("mat(-2,2,2,1)", Evaluate("xcsolve", "x^2-4=0", "x"));
        Assert.Equal("1", Evaluate("xclimit", "sin(x)/x", "x", "0"));
    }

    [Fact]
    public void RefusesNumberAsVariableBeforeWritingCommand()
    {
        File.Delete(casTxt);
        Assert.Throws<EvaluationException>(() => Evaluate("xcint", "x^2", "2"));
        // The file was deleted first, so its absence shows the refusal came before anything was
        // written.
        Assert.False(File.Exists(casTxt));
    }

    [Fact]
    public void KeepsVariableSymbolicReplacesOtherNamesAndLimitPointTakesStoredValue()
    {
        store.Add("a", Converter.ToTerms("3"));
        store.Add("x", Converter.ToTerms("5"));
        Assert.Equal("3*x^2/2", Evaluate("xcint", "a*x", "x"));
        // Evaluation must leave the store's two entries as they were.
        Assert.Equal(2, store.Count);
        // The variable x stays symbolic, but the limit point x takes its stored value 5, so a*x
        // gives 3*5 = 15.
        Assert.Equal("15", Evaluate("xclimit", "a*x", "x", "x"));
    }

    [Fact]
    public void UndefinedAnswerIsAnError()
    {
        Assert.Throws<EvaluationException>(() => Evaluate("xclimit", "x/abs(x)", "x", "0"));
    }

    [Fact]
    public void TranslatesWorksheetSymbols()
    {
        GlobalParams.DecimalSymbol = ',';
        GlobalParams.ArgumentsSeparator = ';';
        try
        {
            // Decimals print with ',' and arguments are separated by ';', so 2.5 shows as "2,5".
            Assert.Equal("mat(-2,5;2,5;2;1)", Evaluate("xcsolve", "x^2=6,25", "x"));
            // The command still reaches cas.txt with '.' and ','.
            Assert.Equal("solve(x^2=6.25,x);", File.ReadAllText(casTxt));
        }
        finally
        {
            GlobalParams.DecimalSymbol = '.';
            GlobalParams.ArgumentsSeparator = ',';
        }
    }

    [Fact]
    public void DrawsIntegralSign()
    {
        MathControl mc = new MathControl(Converter.ToTerms("xcint(x^2,x)"), plugin);
        Bitmap bitmap = Paint(mc);
        float d = Graphics.FromImage(bitmap).MeasureString("d", mc.Font).Width;
        // Postfix x,2,^,x,xcint puts the integrand at index 2 and the variable at 3; the expected
        // width is theirs plus 11 plus the measured "d", and the height is 32.
        Assert.Equal(new Size((int)System.Math.Round(mc.mem[2].Size.Width + mc.mem[3].Size.Width + 11 + d), 32), mc.Size);
        // A run of at least 20 dark pixels in column 5 stands for the tall stroke of the integral
        // sign.
        Assert.True(Enumerable.Range(0, mc.Height).Count(y => bitmap.GetPixel(5, y).R < 128) >= 20);
    }

    [Fact]
    public void DrawsLimitArrowAfterVariable()
    {
        MathControl mc = new MathControl(Converter.ToTerms("xclimit(sin(x)/x,x,0)"), plugin);
        // pm[1] of the root is its second argument, the limit variable.
        MathControl.Box variable = mc.mem[mc.mem.Last().pm[1]];
        Bitmap bitmap = Paint(mc);
        int right = variable.Location.X + variable.Size.Width, line = variable.Location.Y + variable.Center;
        // Six dark pixels, starting two past the variable's right edge on its center line.
        Assert.All(Enumerable.Range(right + 2, 6), x => Assert.True(bitmap.GetPixel(x, line).R < 128));
    }

    [Fact]
    public void LaysOutOtherFunctionsByDefault()
    {
        MathControl mc = new MathControl(Converter.ToTerms("f(x,y)"), plugin);
        // For f(x,y) the postfix terms are x, y, f, so the root at index 2 holds arguments 0 and
        // 1.
        Assert.Equal(new[] { 0, 1 }, mc.mem[2].pm);
        Assert.Equal(mc.mem[0].Location.Y, mc.mem[1].Location.Y);
        Assert.True(mc.mem[0].Location.X > 0 && mc.mem[1].Location.X > mc.mem[0].Location.X + mc.mem[0].Size.Width);
    }
}
