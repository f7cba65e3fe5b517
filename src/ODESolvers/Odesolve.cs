/*
 * Solves ordinary differential equations written inside this region and assigns the solution to
 * the left operand of the region's input. On evaluation, `ParseOperator` checks that the right
 * operand is an `odesolve` call naming the unknown functions, and `GetEquations` gathers the
 * equations of regions placed inside the frame. From those equations each function's derivative
 * and initial value are taken. The derivatives are rewritten as a column function of a state
 * vector and passed with the initial values to `rkfixed` or `Rkadapt`, chosen by `Fixed` and
 * `Adaptive`. The frame size and both flags are saved to and read from the region's XML
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath;
using SMath.Manager;
using SMath.Controls;
using SMath.Math;
using SMath.Math.Numeric;
using System.Drawing;
using ODESolvers.Functions;

namespace ODESolvers
{
    /// <summary>
    /// A region holding `RegionEval` children, whose `Fixed` and `Adaptive` flags pick the solver;
    /// `Fixed` takes precedence when both are set.
    /// </summary>
    public class Odesolve: RegionHolder<RegionEval>

    {
        public bool Fixed { get; set; }
        /// <summary>
        /// When both flags are false, `ParseOperator` still validates the input but defines
        /// nothing.
        /// </summary>
        public bool Adaptive { get; set; }

        public Odesolve(SessionProfile sessionProfile)
            : base(sessionProfile)
        {
            Initialize();
        }

        /// <summary>
        /// Copies the solver flags and description placement, so a cloned region solves the same
        /// way.
        /// </summary>
        public Odesolve(Odesolve region)
            : base(region)
        {
            Initialize();
            DescriptionLocation = region.DescriptionLocation;
            Fixed = region.Fixed;
            Adaptive = region.Adaptive;
        }

        private void Initialize()
        {
        }

        void ParseExpression(Entry entry, Store context)
        {
        }

        /// <summary>
        /// Returns the input of every region whose top-left corner lies strictly inside this
        /// region's rectangle, in the parent's enumeration order.
        /// </summary>
        List<Entry> GetEquations()
        {
            var enumerator = Parent.GetRegionsEnumerator();
            Rectangle rectangle = new Rectangle(Location, Size);
            // Shrinking by one pixel on each side excludes points on the border; a region at
            // exactly this region's `Location`, for example, is left out.
            rectangle.Inflate(-1, -1);
            Region region = new Region(rectangle);
            List<RegionEvaluable> equations = new List<RegionEvaluable>();
            while (enumerator.MoveNext())
            {
                // Each region of the parent is cast to `RegionEvaluable`, so a region of another
                // kind raises `InvalidCastException` here.
                var r = (RegionEvaluable)enumerator.Current;
                if (region.IsVisible(r.Location))
                    equations.Add(r);

            }
            return equations.Select(r => Entry.Create(r.Terms)).ToList();

        }

        /// <summary>
        /// Validates the `odesolve` call, pairs each unknown function with its derivative and
        /// initial value from the enclosed equations, and runs the chosen solver. Every failure is
        /// thrown as an `Exception` for `OnEvaluation` to show.
        /// </summary>
        void ParseOperator(Entry entry, Store context)
        {
            Entry expr = entry.Items[0];
            Entry func = entry.Items[1];
            // Both the name and the function type must match, so an operand named odesolve is
            // rejected.
            if (!func.Text.Equals("odesolve") || func.Type != TermType.Function)
                throw new Exception($"odesolve() not found");
            Entry varFuncs = func.Items[0];

            // For sys or mat, every item except the last two is taken as a function; for example,
            // three functions give five items and funcCount 3. A lone function counts as 1.
            int funcCount = (varFuncs.Text == SMath.Manager.Functions.Sys || varFuncs.Text == SMath.Manager.Functions.Mat) ? varFuncs.Items.Length - 2 : 1;

            if (funcCount > 1)
            {
                List<Entry> functions = varFuncs.Items.Take(varFuncs.Items.Length - 2).ToList();
                if(functions.Any(x => x.Type != TermType.Function))
                    throw new Exception($"All elements must be functions: "+string.Join(",", functions.Select(x => $"{x}").ToArray()));

                // `Distinct` relies on `Entry` equality of the argument terms: x(t) and y(t) pass,
                // while x(t) and y(s) fail.
                if(functions.Select(x => x.Items[0]).Distinct().Count() != 1)
                    throw new Exception($"All functions must have the same argument");


            }
            else
            {
                // An operator term such as a sum gets its own message, separate from other
                // non-function terms.
                if(varFuncs.Type == TermType.Operator)
                    throw new Exception($"{varFuncs} - must be function or a set of functions");
                else if(varFuncs.Type != TermType.Function)
                    throw new Exception($"{varFuncs.Text} must have a function style");

            }

            List<Entry> funcs;
            if (funcCount != 1)
                funcs = varFuncs.Items.Take(varFuncs.Items.Length - 2).ToList();
            else
            {
                funcs = new List<Entry>();
                funcs.Add(varFuncs);
            }

            
            // After the checks above every function shares this argument, so the first one's is
            // taken as the independent variable.
            Entry arg = funcs[0].Items[0];
            // Argument 1 of odesolve is t1, where the solution ends; argument 2, when present, is the
            // step count and defaults to 1000.
            Entry end = func.Items[1];

            Entry steps = func.Items.Length > 2 ? func.Items[2] : new Entry("1000");


            int N = funcs.Count;

            Term diff = new Term(SMath.Manager.Functions.Diff, TermType.Function, 2);
            // Each equation diff(f(t), t) = expr gives the derivative of f, and f(t0) = v its value at
            // t0, where the solution starts.
            Entry[] rates = new Entry[N], values = new Entry[N];
            Entry start = null;
            // Only two-sided equalities are considered, and a later equation for the same function
            // replaces an earlier one.
            foreach (Entry equation in GetEquations().Where(e => e.Text == "=" && e.ArgsCount == 2))
            {
                Entry left = equation.Items[0];
                // Matches diff(f(t), t) only when the second argument equals `arg` exactly;
                // diff(f(t), s) or an unlisted f gives -1.
                int j = left.Text == diff.Text && left.ArgsCount == diff.ArgsCount && left.Items[1].Equals(arg)
                    ? funcs.IndexOf(left.Items[0]) : -1;
                if (j >= 0)
                    rates[j] = equation.Items[1];
                // Matches a call with the same name and argument count that differs from the
                // listed call, such as x(0) against x(t).
                j = funcs.FindIndex(f => f.Text == left.Text && f.ArgsCount == left.ArgsCount && !f.Equals(left));
                if (j >= 0)
                {
                    values[j] = equation.Items[1];
                    // `start` is overwritten on each match, so with x(0)=1 followed by y(2)=3 the
                    // solver starts at 2.
                    start = left.Items[0];
                }
            }
            // Every function needs both parts; with x(t) and y(t) and no derivative of y, the
            // error names y(t).
            for (int j = 0; j < N; j++)
                if (rates[j] == null || values[j] == null)
                    throw new Exception($"{funcs[j]} - derivative or initial value not found");

            // The system D(t, X) gives the derivatives, each f_j(t) read as the j-th element of X; it
            // has names of its own, so that no definition of the worksheet is replaced.
            Entry X = new Entry("odesolve.X");
            // `Column(a, b)` yields mat(a, b, N, 1), an N×1 column, where N is the function count.
            Entry Column(IEnumerable<Entry> items) => new Entry(SMath.Manager.Functions.Mat, TermType.Function,
                items.Concat(new[] { new Entry(N.ToString()), new Entry("1") }).ToArray());
            // Builds the definition odesolve.D(t, X) := column of rates, with each listed function
            // inside a rate replaced by the matching element of X through `Substitute`.
            Entry derivatives = new Entry(":", TermType.Multiple, new Entry[] {
                new Entry("odesolve.D", TermType.Function, arg, X), Column(rates.Select(r => Substitute(r, funcs, X))) });

            // Y is defined in the context, which shares its definitions with the worksheet's store.
            void Solve(IFunction solver)
            {
                Entry result = null;
                // The call has the form solver(initial column, start, end, steps, definition),
                // named by `solver.Info.Text`, and its value is left in `result`.
                solver.TryEvaluateExpression(new Entry(solver.Info.Text, TermType.Function,
                    Column(values), start, end, steps, derivatives), context, ref result);
                // Assigns the solver's result to `expr` in `context`.
                Computation.Preprocessing(new Entry(":", TermType.Operator, expr, result), context);
            }

            // `Fixed` is checked first and returns, so when a saved file sets both flags,
            // `rkfixed` runs.
            if (Fixed)
            {
                Solve(new rkfixed(5));
                return;
            }

            if (Adaptive)
            {
                Solve(new Rkadapt(5));
            }
        }

        /// <summary>
        /// Rebuilds the tree, replacing each subterm equal to funcs[j] by el(X, j+1); with funcs
        /// x(t), y(t), the rate -y(t) becomes -el(odesolve.X, 2). A replaced subterm is not
        /// searched further.
        /// </summary>
        static Entry Substitute(Entry entry, List<Entry> funcs, Entry X)
        {
            int j = funcs.IndexOf(entry);
            return j >= 0
                ? new Entry(SMath.Manager.Functions.El, TermType.Function, X, new Entry((j + 1).ToString()))
                : new Entry(entry.Text, entry.Type, entry.Items.Select(e => Substitute(e, funcs, X)).ToArray());
        }

        void ParseOperand(Entry entry, Store context)
        {
        }

        void ParseFunction(Entry entry, Store context)
        {
        }

        /// <summary>
        /// Only operator input does work here; the function and operand handlers are empty, and
        /// other term types are ignored.
        /// </summary>
        void ParseInput(Entry entry, Store store)
        {
            switch (entry.Type)
            {
                case TermType.Function:
                    ParseFunction(entry, store);
                    break;
                case TermType.Operand:
                    ParseOperand(entry, store);
                    break;
                case TermType.Operator:
                    ParseOperator(entry, store);
                    break;
            }
        }

        public override RegionBase Clone()
        {
            return new Odesolve(this);
        }

        /// <summary>
        /// Without stored properties the canvas gets 300×200 and the flags keep their current
        /// values. With properties, a missing fixed or adaptive key reads as true.
        /// </summary>
        public override void FromXml(StorageReader storage, FileParsingContext parsingContext)
        {
            int width = 300;
            int height = 200;
            if (storage.Properties.Any())
            {
                width = storage.Properties.GetInt32("width", 300);
                height = storage.Properties.GetInt32("height", 200);
                Fixed = storage.Properties.GetBoolean("fixed", true);
                Adaptive = storage.Properties.GetBoolean("adaptive", true);
            }
            canv.Size = new Size(width, height);
            base.FromXml(storage, parsingContext);
        }

        /// <summary>
        /// Writes the same four keys that `FromXml` reads back.
        /// </summary>
        public override void ToXml(StorageWriter storage, FileParsingContext parsingContext)
        {
            storage.Properties.SetInt32("width", canv.Size.Width);
            storage.Properties.SetInt32("height", canv.Size.Height);
            storage.Properties.SetBoolean("fixed", Fixed);
            storage.Properties.SetBoolean("adaptive", Adaptive);
            base.ToXml(storage, parsingContext);
        }


        /// <summary>
        /// Runs the input against a `CloneShare` copy of the store. Any exception from parsing or
        /// solving is shown on the region rather than propagated, and the region is repainted
        /// either way.
        /// </summary>
        public override void OnEvaluation(Store store)
        {
            base.OnEvaluation(store);
            var context = store.CloneShare();
            try
            {
                ParseInput(Entry.Create(Terms), context);
            }
            catch (Exception e)
            {
                ShowError(e, Term.Empty);
            }
            Invalidate();
        }

        /// <summary>
        /// Draws a bracket along the left edge, a vertical line of canvas height with 5-pixel ticks
        /// at the top and at the canvas bottom, with smoothing off for sharp lines.
        /// </summary>
        public override void OnPaint(PaintEventOptions e)
        {
            DrawBase = false;

            math.BackColor = Color.Transparent;
            canv.Border = Focused;
            canv.BackColor = Color.Transparent;
            Graphics graphic = e.Graphics.Unwrap<Graphics>();
            System.Drawing.Drawing2D.SmoothingMode prev = graphic.SmoothingMode;
            graphic.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            PointF initp = e.ClipRectangle.Location;
            Pen pen = Pens.Black;

            graphic.DrawLine(pen, initp, new PointF(initp.X, initp.Y + canv.Size.Height));
            graphic.DrawLine(pen, initp, new PointF(initp.X + 5, initp.Y));
            graphic.DrawLine(pen, new PointF(initp.X, initp.Y + canv.Bottom), new PointF(initp.X + 5, initp.Y + canv.Bottom));

            base.OnPaint(e);


            // A non-evaluable region gets a 6×6 black square at the top right; for width 300 it
            // starts 296 pixels from the left edge.
            if (!Evaluable)
            {
                float x = e.ClipRectangle.Left + canv.Size.Width - 4f;
                float y = e.ClipRectangle.Top;
                graphic.FillRectangle (Brushes.Black, new RectangleF(new PointF(x, y), new Size(6, 6)));
            }
            // Restores the smoothing mode so later drawing on the same `Graphics` is unaffected.
            graphic.SmoothingMode = prev;
            
        }

    }
}
