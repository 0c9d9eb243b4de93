// Stands in for the host program's libraries (the worksheet program is not rebuilt): a math region
// that lays out and paints its terms plainly, asking the drawing plug-ins first.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SMath.Manager;

namespace SMath.Control
{
    /// <summary>One worksheet region.</summary>
    public class CommonControl : System.Windows.Forms.Control { }

    public class MathControl : CommonControl
    {
        /// <summary>The box of one term: pm holds its arguments' term indices.</summary>
        public class Box
        {
            public string Text;
            public int[] pm = new int[0];
            public Point Location;
            public Size Size;
            public int Center;
        }

        public Term[] Terms;
        public int Inc;
        public Box[] mem;
        public Box[] finish;
        public int finishNum;
        public Color curLineClr = Color.Black;
        public Color curFontClr = Color.Black;

        IPluginControlDrawing[] plugins;
        Graphics measure = Graphics.FromImage(new Bitmap(1, 1));

        public MathControl(Term[] terms, params IPluginControlDrawing[] plugins)
        {
            Terms = terms;
            this.plugins = plugins;
            mem = new Box[terms.Length];
            finish = new Box[terms.Length];

            for (Inc = 0; Inc < terms.Length; Inc++)
            {
                mem[Inc] = new Box { Text = terms[Inc].Text };
                if (plugins.Any(p => p.PrepareDrawing(this))) continue;

                int[] args = new int[terms[Inc].ChildCount];
                for (int k = 0; k < args.Length; k++) args[k] = System.Array.IndexOf(mem, finish[finishNum - args.Length + k]);

                List<object> row = Row(terms[Inc], args);
                int center = row.Max(o => o is int ? mem[(int)o].Center : Measure(o).Height / 2);
                int below = row.Max(o => o is int ? mem[(int)o].Size.Height - mem[(int)o].Center : Measure(o).Height - Measure(o).Height / 2);
                List<Point> points = new List<Point>();
                int x = 0;
                foreach (object o in row)
                {
                    if (o is int) points.Add(new Point(x, center - mem[(int)o].Center));
                    x += Measure(o).Width;
                }
                DrawWizard(x, center + below, points.ToArray(), Inc, center);
            }

            // Argument boxes were placed inside their function's box; the root comes last.
            for (int i = mem.Length - 1; i >= 0; i--)
                foreach (int k in mem[i].pm) mem[k].Location.Offset(mem[i].Location);
            Size = mem[mem.Length - 1].Size;
        }

        /// <summary>
        /// A term's row: texts and argument indices, with the name and brackets of a function, or the
        /// sign of an operator between its arguments and brackets where they are needed.
        /// </summary>
        List<object> Row(Term t, int[] args)
        {
            List<object> row = new List<object>();
            if (t.Type == TermType.Function) row.Add(t.Text + "(");
            else if (args.Length < 2) row.Add(t.Text);

            for (int k = 0; k < args.Length; k++)
            {
                if (k > 0) row.Add(t.Type == TermType.Function ? GlobalParams.ArgumentsSeparator.ToString() : t.Text);
                bool grouped = Converter.Grouped(t, Converter.Prec(Terms[args[k]]), k == args.Length - 1);
                if (grouped) row.Add("(");
                row.Add(args[k]);
                if (grouped) row.Add(")");
            }
            if (t.Type == TermType.Function) row.Add(")");
            return row;
        }

        Size Measure(object item)
        {
            return item is int ? mem[(int)item].Size : Size.Ceiling(measure.MeasureString((string)item, Font));
        }

        /// <summary>
        /// Takes the last points.Length boxes off finish, puts them at those points inside the box of the
        /// term at index, and pushes that box.
        /// </summary>
        public void DrawWizard(int width, int height, Point[] points, int index, int center)
        {
            Box box = mem[index];
            box.Size = new Size(width, height);
            box.Center = center;
            box.pm = new int[points.Length];
            for (int k = 0; k < points.Length; k++)
            {
                Box arg = finish[finishNum - points.Length + k];
                arg.Location = points[k];
                box.pm[k] = System.Array.IndexOf(mem, arg);
            }
            finishNum -= points.Length;
            finish[finishNum++] = box;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            for (Inc = 0; Inc < Terms.Length; Inc++)
            {
                if (plugins.Any(p => p.ProceedDrawing(this, e))) continue;

                int x = 0;
                foreach (object o in Row(Terms[Inc], mem[Inc].pm))
                {
                    if (o is string) CustomStringDrawing(e, (string)o, curFontClr, x, mem[Inc].Center - Measure(o).Height / 2, Inc);
                    x += Measure(o).Width;
                }
            }
        }

        public void CustomLineDrawing(PaintEventArgs e, Color color, int x1, int y1, int x2, int y2, int index)
        {
            Point at = mem[index].Location;
            using (Pen pen = new Pen(color)) e.Graphics.DrawLine(pen, at.X + x1, at.Y + y1, at.X + x2, at.Y + y2);
        }

        public void CustomStringDrawing(PaintEventArgs e, string text, Color color, int x, int y, int index)
        {
            Point at = mem[index].Location;
            using (Brush brush = new SolidBrush(color)) e.Graphics.DrawString(text, Font, brush, at.X + x, at.Y + y);
        }
    }
}
