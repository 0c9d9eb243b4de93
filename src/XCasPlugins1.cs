/*
 * Adds three functions to SMath (xcint, xcsolve and xclimit), evaluates them in an external
 * program, and draws two of them with their own layout. For evaluation, the arguments are
 * preprocessed and written as a text command to cas.txt next to the plugin assembly. cas.exe is
 * then started with that folder and "2" as arguments, and Out.txt is polled for up to 30 seconds;
 * the reply is flattened and the text before its first space is parsed back into terms. For
 * drawing, PrepareDrawing sizes the block and places its children, and ProceedDrawing then paints
 * the integral sign, the "d", "lim" and the arrow into that layout. The file paths are fixed once,
 * and Initialize must run before any evaluation because it creates the worker object.
 */
using System;
using SMath.Manager;
using SMath.Control;
using SMath.Math;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;

namespace XCasPlugins1
{
    /// <summary>
    /// Handles the file exchange with the external program; every call reuses the same three paths
    /// set in the constructor.
    /// </summary>
    class PluginImplementation
    {
        string fileIn;
        string fileOut;
        string fileExe;
        string currentDir;

        public PluginImplementation()
        {
            // Full path of the plugin's first module; cutting after the last separator keeps that
            // separator, so the file names can be appended directly.
            currentDir = System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
            currentDir = currentDir.Substring(0, currentDir.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            fileIn = currentDir + "cas.txt";
            fileOut = currentDir + "Out.txt";
            fileExe = currentDir + "cas.exe";
        }

        private void WriteToFile(string line)
        {
            // Overwrites the previous command on each call.
            StreamWriter fw = new StreamWriter(fileIn);
            fw.Write(line);
            fw.Close();
        }

        /// <summary>
        /// Processes the result of calculating target expression
        /// </summary>
        private bool ProcessResult(ref string result)
        {
            // remove first line
            int n = result.IndexOf("\r\n");

            // Drops everything up to and including the first CRLF, and leaves text with no CRLF
            // whole. For example, "x\r\n2*a\r\n+b" becomes "2*a\r\n+b" and then "2*a+b".
            if (n >= 0)
            {
                n = n + 2;
                result = result.Remove(0, n);
            }

            // remove line breaks
            n = result.IndexOf("\r\n");

            while (n >= 0)
            {
                result = result.Remove(n, 2);
                n = result.IndexOf("\r\n");
            }

            // Always true, so the result of TryToRead depends only on the file existing and being
            // read without an exception.
            return true;
        }

        /// <summary>
        /// Reads data from external process results file
        /// </summary>
        private bool TryToRead(string file, out string result)
        {
            bool ret = false;
            result = "";

            try // try to read from result file
            {
                if (File.Exists(file))
                {
                    Thread.Sleep(100);

                    StringBuilder sb = new StringBuilder();
                    byte[] buf = new Byte[10240];
                    int count = 0;
                    // FileShare.Read makes the open fail while another process still has the file
                    // open for writing; the catch turns that into false, so RunXCas polls again.
                    System.IO.FileStream fStream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

                    do
                    {
                        count = fStream.Read(buf, 0, buf.Length);
                        if (count > 0)
                            sb.Append(System.Text.Encoding.UTF8.GetChars(buf, 0, count));
                    }
                    while (count > 0);

                    fStream.Close();

                    // Reversed "\n\r" pairs become "\r\n" because ProcessResult searches only for
                    // "\r\n".
                    sb = sb.Replace("\n\r", "\r\n");

                    result = sb.ToString();

                    ret = ProcessResult(ref result);
                }
            }
            catch // something wrong
            {
                // Any exception during the read makes the method report no result, and the caller
                // keeps waiting.
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Creates XCas process and waits its finish
        /// </summary>
        bool RunXCas(out string result)
        {
            result = "";

            // Without this delete, an Out.txt left from an earlier run would be read at once as
            // this run's answer.
            if (File.Exists(fileOut)) File.Delete(fileOut); // delete previous output file

            Process process = new Process();

            process.StartInfo.FileName = fileExe;
            // The output directory is quoted so a path with spaces reaches cas.exe as one
            // argument; its trailing separator is dropped so it can't escape the closing quote, and
            // "2" follows as a second argument.
            process.StartInfo.Arguments = "\"" + currentDir.TrimEnd(Path.DirectorySeparatorChar) + "\" " + 2;

            // Start returns false when no new process was started.
            if (!process.Start()) return false; // run external xcas process

            DateTime timeBegin = DateTime.Now;
            TimeSpan timeOut = new TimeSpan(0, 0, 30); // max evaluation time
            int interval = 100; // 100 msec checking interval

            // The loop ends as soon as the output file can be read; the program is not waited on
            // to exit, only closed.
            while (!TryToRead(fileOut, out result)) // evaluate while there is no result-file
            {
                // The deadline is checked after each failed read. Each round costs about 100 ms of
                // sleep plus the 100 ms pause inside TryToRead once the file exists.
                if (DateTime.Now - timeBegin > timeOut) // evaluation too long
                {
                    // Kills the process only if it is still running; Close then releases the
                    // handle in both outcomes.
                    if (!process.HasExited) process.Kill();
                    process.Close();
                    return false;
                }

                System.Threading.Thread.Sleep(interval);
            }

            process.Close();
            return true;
        }

        /// <summary>
        /// Converts output string to term structure
        /// </summary>
        private Term[] FormatOutput(string value)
        {
            if (value == null) return null;

            int n = value.IndexOf(' ');

            // A reply with no space gives null, which CommonFunction then returns as the result.
            if (n == -1) return null;

            // Only the text before the first space is parsed. Commas become argument separators
            // before dots become decimal symbols, so new decimal commas are not turned into
            // separators. With ";" and ",": "[1.5,2]" becomes "[1.5;2]", then "[1,5;2]", then
            // "mat(1,5;2)".
            value = value.Substring(0, n);
            value = value.Replace(',', GlobalParams.ArgumentsSeparator);
            value = value.Replace('.', GlobalParams.DecimalSymbol);
            value = value.Replace("[", "mat(");
            value = value.Replace("]", ")");

            Term[] result = Converter.ToTerms(value);

            for (int i = 0; i < result.Length; i++)
            {
                // Each mat with n children is rebuilt by Merge at index i from three terms:
                // operand n, operand 1, and mat with n+2 children. Adding 2 to i, plus the loop's
                // own step, moves past the rebuilt mat so it is not expanded again.
                if (result[i].Type == TermType.Function && result[i].Text == Function.Mat) // for "mat" term need fix
                {
                    result = Expression.Merge(result, new Term[]{ 
                        new Term(result[i].ChildCount.ToString(), TermType.Operand, 0), 
                        new Term("1", TermType.Operand, 0), 
                        new Term(result[i].Text, result[i].Type, result[i].ChildCount + 2)
                    }, i);

                    i = i + 2;
                }
            }

            return result;
        }

        /// <summary>
        /// Converts term structure to input string
        /// </summary>
        string FormatInput(Term[] value)
        {
            // Null stays null.
            if (value == null) return null;

            string result = Converter.ToString(value);

            result = result.Replace('{', '(');
            result = result.Replace('}', ')');
            result = result.Replace("∞", "infinity");
            // The decimal symbol is turned back before the separator. With "," and ";", "1,5;2"
            // becomes "1.5;2" and then "1.5,2"; the reverse order would turn separators into dots.
            result = result.Replace(GlobalParams.DecimalSymbol, '.');
            result = result.Replace(GlobalParams.ArgumentsSeparator, ',');

            return result;
        }

        public Term[] CommonFunction(string name, Term[][] args)
        {   // other function to call
            // Builds "name(a1,a2,...);". For example, "int" with x^2 and x gives "int(x^2,x);".
            // TrimEnd removes the comma after the last argument.
            string command = name + "(";
            for (int i = 0; i < args.Length; i++)
            {
                command = command + FormatInput(args[i]) + ",";
            }
            command = command.TrimEnd(',') + ");";

            WriteToFile(command);

            string answer;
            // A failed start or the 30-second timeout surfaces as an evaluation error.
            if (!RunXCas(out answer)) throw new EvaluationException(Error.Unexpected);

            // A reply that begins with "undef" counts as a failure; anything else is parsed and
            // may still come back null.
            if (answer.IndexOf("undef") == 0) throw new EvaluationException(Error.Unexpected);

            return FormatOutput(answer);
        }
    }

    /// <summary>
    /// Registers the three functions with the host, evaluates them through PluginImplementation,
    /// and lays out and paints the integral and limit forms.
    /// </summary>
    public class XCasPlugins1 : IPluginLowLevelEvaluation, 
                                IPluginHandleEvaluation, 
                                IPluginControlDrawing,
                                IPlugin
    {
        /// <summary>
        /// These names must match in termsHandled, ExpressionEvaluation and both drawing methods.
        /// </summary>
        const string xcInt = "xcint";
        const string xcSolve = "xcsolve";
        const string xcLimit = "xclimit";

        TermInfo[] termsHandled;
        AssemblyInfo[] dependences;
        PluginImplementation impl;

        AssemblyInfo[] IPlugin.Dependences
        {
            get { return dependences; }
        }

        TermInfo[] IPluginHandleEvaluation.TermsHandled
        {
            get { return termsHandled; }
        }

        void IPlugin.Initialize()
        {
            dependences = new AssemblyInfo[] { 
                new AssemblyInfo("SMath Studio", new System.Version(0, 87), new Guid("{a37cba83-b69c-4c71-9992-55ff666763bd}"))
            };


            // XCas functions definitions
            termsHandled = new TermInfo[]{
                new TermInfo(xcInt, TermType.Function, 2, "", FunctionSection.Protected, true),
                new TermInfo(xcSolve, TermType.Function, 2, "", FunctionSection.Protected, true),
                new TermInfo(xcLimit, TermType.Function, 3, "", FunctionSection.Protected, true)
            };

            // plugin implementator
            impl = new PluginImplementation();
        }

        void IPlugin.Dispose()
        {
        }

        bool IPluginLowLevelEvaluation.ExpressionEvaluation(Term root, Term[][] args, ref Store store, ref Term[] result)
        {
            // Returning false leaves terms this plugin does not handle to the host.
            if (root.Type != TermType.Function) return false;

            // integration terms with expressions handling
            if (root.Text == xcInt && root.ChildCount == 2)
            {
                // The last term of the second argument must be an operand that is not a number,
                // that is, a variable: xcint(x^2, x) passes, while xcint(x^2, 2) throws.
                if (!(args[1][args[1].Length - 1].Type == TermType.Operand && !MathMethods.IsNumber(args[1][args[1].Length - 1].Text)))
                    throw new EvaluationException(Error.Unexpected);

                try
                {
                    // The terminator named after the variable stays in the store while both
                    // arguments are preprocessed. The finally removes the last store entry even
                    // when preprocessing throws, so the store returns to its earlier size.
                    store.AddTerminator(args[1][0].Text);   // protection area beginning

                    args[0] = Decision.Preprocessing(args[0], ref store);
                    args[1] = Decision.Preprocessing(args[1], ref store);
                }
                finally
                {
                    store.RemoveAt(store.Count - 1);       // protection area ending
                }

                // The preprocessed arguments are sent as "int(f,x);".
                result = impl.CommonFunction("int", args);
            }
            else if (root.Text == xcSolve && root.ChildCount == 2)  // equations solve terms with expressions handling
            {
                // Same variable check as for xcint.
                if (!(args[1][args[1].Length - 1].Type == TermType.Operand && !MathMethods.IsNumber(args[1][args[1].Length - 1].Text)))
                    throw new EvaluationException(Error.Unexpected);

                try
                {
                    store.AddTerminator(args[1][0].Text);   // protection area beginning

                    args[0] = Decision.Preprocessing(args[0], ref store);
                    args[1] = Decision.Preprocessing(args[1], ref store);
                }
                finally
                {
                    store.RemoveAt(store.Count - 1);       // protection area ending
                }

                // Sent as "solve(equation,variable);".
                result = impl.CommonFunction("solve", args);
            }
            else if (root.Text == xcLimit && root.ChildCount == 3) // function limits terms with expressions handling
            {
                // Same variable check; the limit point, the third argument, is not checked.
                if (!(args[1][args[1].Length - 1].Type == TermType.Operand && !MathMethods.IsNumber(args[1][args[1].Length - 1].Text)))
                    throw new EvaluationException(Error.Unexpected);

                try
                {
                    store.AddTerminator(args[1][0].Text);   // protection area beginning

                    args[0] = Decision.Preprocessing(args[0], ref store);
                    args[1] = Decision.Preprocessing(args[1], ref store);
                }
                finally
                {
                    store.RemoveAt(store.Count - 1);       // protection area ending
                }

                // The limit point is preprocessed after the terminator is removed, so it is
                // evaluated with the store in its earlier state.
                args[2] = Decision.Preprocessing(args[2], ref store);

                result = impl.CommonFunction("limit", args);
            }
            else return false; // not handling

            // True tells the host that result holds the answer.
            return true;
        }

        bool IPluginControlDrawing.PrepareDrawing(CommonControl sender)
        {
            if (!(sender is MathControl)) return false;

            MathControl mc = (MathControl)sender;

            // For xcint, finish[finishNum-2] is the integrand and finish[finishNum-1] the
            // variable; for xclimit, -3, -2 and -1 are the function, the variable and the point.
            if (mc.Terms[mc.Inc].Type == TermType.Function)
            {
                if (mc.Terms[mc.Inc].Text == xcInt && mc.Terms[mc.Inc].ChildCount == 2)
                {
                    Bitmap bmp = new Bitmap(1, 1);
                    Graphics gr = Graphics.FromImage(bmp);
                    // The height is the larger space above the center plus the larger space below
                    // it, with 32 as the minimum. Centers 8 and 10 with heights 16 and 20 give
                    // 10+10=20, which is raised to 32.
                    short height = (short)Math.Max(Math.Max(mc.finish[mc.finishNum - 2].Center, mc.finish[mc.finishNum - 1].Center) + Math.Max(mc.finish[mc.finishNum - 2].Size.Height - mc.finish[mc.finishNum - 2].Center, mc.finish[mc.finishNum - 1].Size.Height - mc.finish[mc.finishNum - 1].Center), 32);

                    //            dt f(t) --- dt
                    short w = Convert.ToInt16(mc.finish[mc.finishNum - 1].Size.Width + mc.finish[mc.finishNum - 2].Size.Width + 11 + gr.MeasureString("d", mc.Font).Width);
                    // The center is at least 16, matching the 32-pixel minimum height. The
                    // integrand starts at x=11 to leave room for the sign, and the variable
                    // follows after the "d".
                    short center = (short)Math.Max(Math.Max(mc.finish[mc.finishNum - 1].Center, mc.finish[mc.finishNum - 2].Center), 16);
                    mc.DrawWizard(w, height, new Point[] { 
                        new Point(11, center - mc.finish[mc.finishNum - 2].Center), 
                        new Point(Convert.ToInt16(mc.finish[mc.finishNum - 2].Size.Width + 11 + gr.MeasureString("d", mc.Font).Width), center - mc.finish[mc.finishNum - 1].Center)
                    }, mc.Inc, center);
                    gr.Dispose();
                    bmp.Dispose();
                }
                else if (mc.Terms[mc.Inc].Text == xcLimit && mc.Terms[mc.Inc].ChildCount == 3)
                {   // a->0  f(a/b)
                    Bitmap bmp = new Bitmap(1, 1);
                    Graphics gr = Graphics.FromImage(bmp);

                    // The arrow drawn in ProceedDrawing spans 9 pixels from the variable's right
                    // edge, inside this gap.
                    short arrowGap = 12; // room for the arrow between the variable and the limit point
                    int limHeight = (int)gr.MeasureString("lim", mc.Font).Height; // 'lim' is for size
                    int limWidth = (int)gr.MeasureString("lim", mc.Font).Width; // 'lim' size

                    // Width of the row under "lim": variable, arrow gap, then point.
                    int lowerWidth = mc.finish[mc.finishNum - 2].Size.Width + arrowGap + mc.finish[mc.finishNum - 1].Size.Width; // variable, arrow and limit point

                    // Above the center: f or half of 'lim'; below it: f, or the rest of 'lim' and the row
                    // under it.
                    short height = (short)(Math.Max(mc.finish[mc.finishNum - 3].Center, limHeight / 2) + Math.Max(mc.finish[mc.finishNum - 3].Size.Height - mc.finish[mc.finishNum - 3].Center, Math.Max(mc.finish[mc.finishNum - 2].Center, mc.finish[mc.finishNum - 1].Center) + Math.Max(mc.finish[mc.finishNum - 2].Size.Height - mc.finish[mc.finishNum - 2].Center, mc.finish[mc.finishNum - 1].Size.Height - mc.finish[mc.finishNum - 1].Center) + limHeight / 2 - 3));

                    // f starts right of the wider of the word "lim" and the row under it.
                    int fX = Math.Max(lowerWidth, limWidth);
                    short w = (short)(fX + mc.finish[mc.finishNum - 3].Size.Width);
                    // The block center is taken from the function alone.
                    short center = (short)mc.finish[mc.finishNum - 3].Center;

                    int fY = 0;
                    // lowerWidth / 2 - lowerWidth / 2 is always 0, so the variable starts at the left
                    // edge.
                    int variableX = lowerWidth / 2 - lowerWidth / 2;
                    // The row sits limHeight/2-3 below the center, and both children are aligned
                    // to the row's common center. With center 10, limHeight 14 and centers 6 and
                    // 8, variableY is 10-3+7+8-6=16 and pointY is 14.
                    int variableY = center - 3 + limHeight / 2 + Math.Max(mc.finish[mc.finishNum - 2].Center, mc.finish[mc.finishNum - 1].Center) - mc.finish[mc.finishNum - 2].Center;
                    int pointX = variableX + mc.finish[mc.finishNum - 2].Size.Width + arrowGap;
                    int pointY = center - 3 + limHeight / 2 + Math.Max(mc.finish[mc.finishNum - 2].Center, mc.finish[mc.finishNum - 1].Center) - mc.finish[mc.finishNum - 1].Center;

                    // Child points are listed in argument order: function, variable, limit point.
                    mc.DrawWizard(w, height, new Point[] { new Point(fX, fY), new Point(variableX, variableY), new Point(pointX, pointY) }, mc.Inc, center);
                    gr.Dispose();
                    bmp.Dispose();
                }
                else return false;
            }
            else return false;
            return true;
        }

        bool IPluginControlDrawing.ProceedDrawing(CommonControl sender, PaintEventArgs e)
        {
            if (!(sender is MathControl)) return false;

            MathControl mc = (MathControl)sender;

            if (mc.Terms[mc.Inc].Type == TermType.Function)
            {
                // Painting uses mem and its pm child indices. Subtracting this block's Location
                // gives coordinates relative to the block.
                if (mc.mem[mc.Inc].Text == xcInt && mc.mem[mc.Inc].pm.Length == 2)
                {
                    int signX = 5;
                    // The sign's top is 12 pixels above the variable's center line, clamped to at
                    // least 0 before being made relative.
                    int signTop = Math.Max(mc.mem[mc.mem[mc.Inc].pm[1]].Location.Y + mc.mem[mc.mem[mc.Inc].pm[1]].Center - 12, 0) - mc.mem[mc.Inc].Location.Y;

                    // Seven segments draw the top hook, a 23-pixel stem at x=5, and the bottom
                    // hook, inside the 11-pixel left margin.
                    mc.CustomLineDrawing(e, mc.curLineClr, signX + 3, signTop, signX + 4, signTop + 2, mc.Inc);
                    mc.CustomLineDrawing(e, mc.curLineClr, signX + 1, signTop, signX + 3, signTop, mc.Inc);
                    mc.CustomLineDrawing(e, mc.curLineClr, signX + 1, signTop, signX, signTop + 1, mc.Inc);
                    mc.CustomLineDrawing(e, mc.curLineClr, signX, signTop + 1, signX, signTop + 24, mc.Inc);
                    mc.CustomLineDrawing(e, mc.curLineClr, signX, signTop + 24, signX - 1, signTop + 25, mc.Inc);
                    mc.CustomLineDrawing(e, mc.curLineClr, signX - 1, signTop + 25, signX - 3, signTop + 25, mc.Inc);
                    mc.CustomLineDrawing(e, mc.curLineClr, signX - 3, signTop + 25, signX - 4, signTop + 23, mc.Inc);

                    // symbol 'd'
                    mc.CustomStringDrawing
                        (e, "d", mc.curFontClr,
                        mc.mem[mc.mem[mc.Inc].pm[1]].Location.X - (int)e.Graphics.MeasureString("d", mc.Font).Width - mc.mem[mc.Inc].Location.X,
                        mc.mem[mc.Inc].Center - (int)e.Graphics.MeasureString("d", mc.Font).Height / 2, mc.Inc);
                }
                else if (mc.mem[mc.Inc].Text == xcLimit && mc.mem[mc.Inc].pm.Length == 3)
                {
                    // display 'lim'
                    mc.CustomStringDrawing
                            (e, "lim", mc.curFontClr, (mc.mem[mc.mem[mc.Inc].pm[2]].Location.X - mc.mem[mc.Inc].Location.X + mc.mem[mc.mem[mc.Inc].pm[2]].Size.Width) / 2 - (int)e.Graphics.MeasureString("lim", mc.Font).Width / 2 - 2,
                            mc.mem[mc.Inc].Center - (int)e.Graphics.MeasureString("lim", mc.Font).Height / 2, mc.Inc);

                    // display '->'
                    int arrowY = mc.mem[mc.mem[mc.Inc].pm[1]].Location.Y + mc.mem[mc.mem[mc.Inc].pm[1]].Center - mc.mem[mc.Inc].Location.Y; // the variable's center line
                    // The arrow starts at the variable's right edge.
                    int arrowX = mc.mem[mc.mem[mc.Inc].pm[1]].Location.X + mc.mem[mc.mem[mc.Inc].pm[1]].Size.Width - mc.mem[mc.Inc].Location.X;

                    mc.CustomLineDrawing(e, mc.curLineClr, arrowX + 1, arrowY, arrowX + 9, arrowY, mc.Inc); // line
                    // The two head strokes run from 3 pixels above and below the shaft to its tip
                    // at +9.
                    mc.CustomLineDrawing(e, mc.curLineClr, arrowX + 6, arrowY + 3, arrowX + 9, arrowY, mc.Inc);
                    mc.CustomLineDrawing(e, mc.curLineClr, arrowX + 6, arrowY - 3, arrowX + 9, arrowY, mc.Inc);
                }
                else return false;
            }
            else return false;
            // False for every other term, so the host draws it as usual.
            return true;
        }

    }
}
