/*
 * Evaluates a worksheet function that integrates an ODE system with the classical fourth-order
 * Runge-Kutta method at a fixed step. It returns a table of x and the state at intvls+1 equally
 * spaced points. TryEvaluateExpression resolves D, checks its output size against the initial
 * values and fills one row per step. No error control or tolerance is involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace ODESolvers.Functions
{
    public class rkfixed : IFunction
    {
        private Dictionary<string, string> _description = new Dictionary<string, string>
        {
            { "ENG", "(init, x1, x2, intvls, D) Uses the fourth-order Runge-Kutta fixed-step method." },
            { "RUS", "(init, x1, x2, intvls, D) Метод Рунге-Кутта 4-го порядка с фиксированным шагом." },
            { "UKR", "(init, x1, x2, intvls, D) Метод Рунге-Кутта 4-го порядка с фиксированным шагом." },
            { "BEL", "(init, x1, x2, intvls, D) Метод Рунге-Кутта 4-го порядка с фиксированным шагом." }
        };

        /// <summary>
        /// Registers the term under the class name as a function with the given child count.
        /// </summary>
        public rkfixed(int childCount)
        {
            Info = new Term(nameof(rkfixed), TermType.Function, childCount);
        }

        public TermInfo GetTermInfo(string lang)
        {
            // Unknown language codes fall back to the English description.
            var description = _description.Any(p => p.Key.Equals(lang)) ? _description[lang] : _description["ENG"];

            ArgumentInfo[] argsInfo =

            {
                new ArgumentInfo(ArgumentSections.Unknown),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Matrix, true)
            };

            return new TermInfo(Info.Text, Info.Type, description, FunctionSections.Real, true, argsInfo);
        }

        /// <summary>
        /// The arguments and result layout match the adaptive solver: column 0 holds x and columns
        /// 1..N hold the state. Each row comes from exactly one step of size (x2-x1)/intvls.
        /// </summary>
        public bool TryEvaluateExpression(Entry value, Store context, ref Entry result)
        {
            Entry init = value.Items[0];
            Entry xs = value.Items[1];
            Entry xe = value.Items[2];
            Entry intvls = value.Items[3];
            Entry sysfunc = value.Items[4];

            // An inline D(t,x):=… definition is preprocessed as a whole, and its left side becomes
            // the function to call.
            if (sysfunc.Type == TermType.Multiple && sysfunc.Text == ":")
            {
                Entry temp = sysfunc.Items[0];
                Computation.Preprocessing(sysfunc, context);
                sysfunc = temp;
            }
            // A bare name is rebuilt as a call using the variables of its context definition, and
            // an undefined name throws.
            if (sysfunc.Type == TermType.Variable)
            {
                Definition def = context.FirstOrDefault(d => d.Name.Equals(sysfunc.Text));
                if (def == null)
                {
                    throw new Exception(sysfunc + " not defined.");
                }
                var variables = def.Variables.Select(v => new Entry(v));
                sysfunc = new Entry(sysfunc.Text, TermType.Function, variables.ToArray());
            }
            if (sysfunc.ArgsCount < 2)
            {
                throw new Exception(sysfunc + " - required form is D(t,x[,...]).");
            }

            TMatrix ics = (TMatrix)Computation.NumericCalculation(init, context);
            int N = ics.unit.GetLength(0);

            sysfunc.Items[0] = xs;
            sysfunc.Items[1] = init;
            // A single probe evaluation at x1 and init gives the system size, which must equal the
            // number of rows of init.
            TNumber ode = Computation.NumericCalculation(sysfunc, context);
            bool isMatrix = ode.obj is TMatrix;
            int size = isMatrix ? ((TMatrix)ode).unit.GetLength(0) : 1;
            if (N != size)
            {
                throw new Exception("ics size not equal the system size.");
            }
            double xs1 = Computation.NumericCalculation(xs, context).obj.ToDouble();
            double xe1 = Computation.NumericCalculation(xe, context).obj.ToDouble();
            // A fractional intvls is truncated, so 4.7 gives 4 steps and 5 rows.
            int imax = (int)Computation.NumericCalculation(intvls, context).obj.ToDouble();
            int nmax = imax + 1;
            double h = (xe1 - xs1) / imax;
            TMatrix solution = new TMatrix(new TNumber[nmax, N + 1]);
            double[] Y = new double[N];
            double xn = xs1;
            for (int j = 0; j < N; j++)
            {
                Y[j] = ics.unit[j, 0].obj.ToDouble();
            }
            solution.unit.SetValue(new TNumber(xn), 0, 0);
            for (int j = 1; j <= N; j++)
            {
                solution.unit.SetValue(new TNumber(Y[j - 1]), 0, j);
            }
            double[] F = new double[N];
            ODEBase.SolveContext solveContext =
                new ODEBase.SolveContext(isMatrix, N, sysfunc, ref context);
            for (int i = 1; i < nmax; i++)
            {
                // xn is advanced first, so the stages sample at xn-h (start), at xn-h/2 twice
                // (midpoint) and at xn (end).
                xn += h;
                F = ODEBase.Functions(xn - h, Y, solveContext);
                // Each coefficient is h times a slope.
                double[] coeff1 = F.Select(f => h * f).ToArray();
                // Second and third stages use half-steps along the previous slope, and the fourth
                // uses a full step along the third.
                double[] temp1 = Y.Select((x, k) => x + coeff1[k] / 2).ToArray();
                F = ODEBase.Functions(xn - h / 2, temp1, solveContext);
                double[] coeff2 = F.Select(f => h * f).ToArray();
                double[] temp2 = Y.Select((x, k) => x + coeff2[k] / 2).ToArray();
                F = ODEBase.Functions(xn - h / 2, temp2, solveContext);
                double[] coeff3 = F.Select(f => h * f).ToArray();
                double[] temp3 = Y.Select((x, k) => x + coeff3[k]).ToArray();
                F = ODEBase.Functions(xn, temp3, solveContext);
                double[] coeff4 = F.Select(f => h * f).ToArray();
                // For y'=y, y=1 and h=0.1, the coefficients are 0.1, 0.105, 0.10525 and 0.110525.
                // This gives Y=1+0.631025/6≈1.1051708.
                Y = Y.Select((x, k) => x +
                (1.0 / 6) * (coeff1[k] + 2 * (coeff2[k] + coeff3[k]) + coeff4[k])).ToArray();
                solution.unit.SetValue(new TNumber(xn), i, 0);
                // Row i stores xn and the new state in columns 1..N.
                for (long j = 1; j <= N; j++)
                {
                    solution.unit.SetValue(new TNumber(Y[j - 1]), i, j);
                }
            }

            result = Entry.Create(solution.ToTerms());
            return true;
        }

        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            return true;
        }

        public static int[] Arguments = { 5 };
        public Term Info { get; }
    }
}
