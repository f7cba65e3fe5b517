/*
 * Evaluates a worksheet function that integrates an ODE system from x1 to x2 and returns a table
 * of the solution at intvls+1 equally spaced points. TryEvaluateExpression turns the argument D
 * into a callable function entry and checks that its output size matches the initial values. It
 * then calls rkadapt once per output interval. rkadapt takes adaptive embedded Runge-Kutta steps
 * and advances the shared x and state array in place. The tolerance defaults to 1e-4 and is
 * replaced by RelTol when the worksheet defines it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace ODESolvers.Functions
{
    public class Rkadapt : IFunction
    {
        /// <summary>
        /// Descriptions are keyed by language code, and GetTermInfo falls back to the ENG entry for
        /// any code not listed here.
        /// </summary>
        private Dictionary<string, string> _description = new Dictionary<string, string>
        {
            { "ENG", "(init, x1, x2, intvls, D) Uses the Runge-Kutta-Fehlberg Method (RKF45)." },
            { "RUS", "(init, x1, x2, intvls, D) Uses the Runge-Kutta-Fehlberg Method (RKF45)." },
            { "UKR", "(init, x1, x2, intvls, D) Uses the Runge-Kutta-Fehlberg Method (RKF45)." },
            { "BEL", "(init, x1, x2, intvls, D) Uses the Runge-Kutta-Fehlberg Method (RKF45)." }
        };

        /// <summary>
        /// Registers the term under the class name as a function with the given child count.
        /// </summary>
        public Rkadapt(int childCount)
        {
            Info = new Term(nameof(Rkadapt), TermType.Function, childCount);
        }

        /// <summary>
        /// Steps from x to xend and leaves x at xend and y holding the state there; the caller
        /// depends on both being updated in place. It throws if a step shrinks to exactly zero or
        /// if maxSteps accepted steps do not reach xend.
        /// </summary>
        private void rkadapt(ref double x, double xend,
            double[] y, double tol, ODEBase.SolveContext solveContext)
        {
            // R2..R6 place the stages at these fractions of h, and the A coefficients build each
            // stage input from earlier slopes. C weights the slopes into the propagated state, and
            // DC holds the difference between the two embedded weight sets. C2 and C5 are absent
            // because their weights are zero, but DC5 is not.
            const double R2 = 0.2, R3 = 0.3, R4 = 0.6, R5 = 1.0, R6 = 0.875,
                A21 = 0.2, A31 = 0.075, A32 = 0.225, A41 = 0.3, A42 = -0.9,
                A43 = 1.2, A51 = -0.2037037037037037,
                A52 = 2.5, A53 = -2.5925925925925926, A54 = 1.2962962962962963;
            const double A61 = 0.029495804398148147,
                A62 = 0.341796875, A63 = 0.041594328703703706,
                A64 = 0.40034541377314814, A65 = 0.061767578125,
                C1 = 0.09788359788359788, C3 = 0.4025764895330113,
                C4 = 0.21043771043771045, C6 = 0.2891022021456804,
                DC5 = -0.019321986607142856,
                DC1 = C1 - 0.10217737268518519,
                DC3 = C3 - 0.38390790343915343,
                DC4 = C4 - 0.24459273726851852,
                DC6 = C6 - 0.25;

            // F is the scratch stage input and F1..F6 are the stage slopes, while Y is the
            // candidate state, Te the per-component error estimate and W the error weights.
            int N = solveContext.N;
            double[] Y = new double[N];
            double[] W = new double[N];
            double[] F1 = new double[N];
            double[] F = new double[N];
            double[] F2 = new double[N];
            double[] F3 = new double[N];
            double[] F4 = new double[N];
            double[] F5 = new double[N];
            double[] F6 = new double[N];
            double[] Te = new double[N];
            double h;
            // minWeight keeps each weight W positive, so the error ratio never divides by zero when
            // y and its derivative are both zero.
            double minWeight = 1.0e-30;
            // Caps the number of accepted steps per call.
            int maxSteps = 10000;
            int k;

            double X0 = x;
            // The first trial step is half the span, for example X0=0 and xend=1 gives h=0.5. h is
            // not reset between outer steps, so each step starts from the last accepted size.
            double h1 = (xend - X0) / 2.0;
            h = h1;
            for (k = 0; k < maxSteps; k++)
            {
                // The product is positive when x+h falls outside the span from X0 to xend, and the
                // step is then clipped to land on xend. For example, with X0=0, xend=1, x=0.8 and
                // h=0.5, the product is 0.3*1.3>0, so h becomes 0.2.
                if ((x + h - xend) * (x + h - X0) > 0.0)
                {
                    h = xend - x;
                }
                // x and y stay fixed until a step is accepted, so F1 is computed once per outer
                // step and reused by every retry.
                F1 = ODEBase.Functions(x, y, solveContext);

                for (int i = 0; i < N; i++)
                {
                    // Weights are taken once per outer step with the untried h, so later retries
                    // with a smaller h still divide by these weights.
                    W[i] = Math.Abs(y[i]) + Math.Abs(F1[i]) * Math.Abs(h) + minWeight;
                }
                bool accepted = false;
                // Each pass tries the current h, and a rejected pass shrinks h and repeats from
                // the same x and y.
                do
                {
                    int i = 0;
                    while (i < N)
                    {
                        F[i] = y[i] + A21 * h * F1[i];
                        i++;
                    }
                    F2 = ODEBase.Functions(x + R2 * h, F, solveContext);
                    i = 0;
                    while (i < N)
                    {
                        F[i] = y[i] + h * (A31 * F1[i] + A32 * F2[i]);
                        i++;
                    }
                    F3 = ODEBase.Functions(x + R3 * h, F, solveContext);
                    i = 0;
                    while (i < N)
                    {
                        F[i] = y[i] + h * (A41 * F1[i] + A42 * F2[i]
                                              + A43 * F3[i]);
                        i++;
                    }
                    F4 = ODEBase.Functions(x + R4 * h, F, solveContext);
                    i = 0;
                    while (i < N)
                    {
                        F[i] = y[i] + h * (A51 * F1[i] + A52 * F2[i]
                                              + A53 * F3[i] + A54 * F4[i]);
                        i++;
                    }
                    F5 = ODEBase.Functions(x + R5 * h, F, solveContext);
                    i = 0;
                    while (i < N)
                    {
                        F[i] = y[i] + h * (A61 * F1[i] + A62 * F2[i]
                                              + A63 * F3[i] + A64 * F4[i]
                                              + A65 * F5[i]);
                        i++;
                    }
                    F6 = ODEBase.Functions(x + R6 * h, F, solveContext);
                    i = 0;
                    while (i < N)
                    {
                        // The candidate goes into Y rather than y, so a rejected try leaves the
                        // starting state intact.
                        Y[i] = y[i] + h * (C1 * F1[i] + C3 * F3[i]
                                              + C4 * F4[i] + C6 * F6[i]);
                        i++;
                    }

                    i = 0;
                    while (i < N)
                    {
                        // Error estimate as the difference between the two embedded solutions,
                        // built from the DC weights.
                        Te[i] = h * (DC1 * F1[i] + DC3 * F3[i]
                                        + DC4 * F4[i] + DC5 * F5[i]
                                        + DC6 * F6[i]);
                        i++;
                    }
                    double Tau = 0.0;
                    for (int l = 0; l < N; l++)
                    {
                        // Tau becomes the worst weighted error over all components.
                        Tau = Math.Max(Tau, Math.Abs(Te[l] / W[l]));
                    }
                    // For example, Te=2e-6 with W=1 and tol=1e-4 gives Tau=0.02, and the step is
                    // accepted.
                    Tau = Tau / tol;
                    if (Tau <= 1.0)
                    {
                        accepted = true;
                        break;
                    }

                    // For example, with h=0.5 and Tau=16 the factor is (0.5/2/16)^0.25≈0.354, so
                    // h≈0.177.
                    h *= Math.Pow(Math.Abs(h) / 2.0 / Tau, 1.0 / 4.0);
                    // Also caps a retried step at half the initial trial size h1.
                    if (Math.Abs(h) > Math.Abs(h1) / 2.0)
                    {
                        h /= 2.0;
                    }

                } while (h != 0.0);
                // accepted stays false only when the loop ended because h reached exactly zero.
                if (!accepted)
                    throw new Exception("Step too small.");
                x = x + h;
                for (int i = 0; i < N; i++)
                {
                    y[i] = Y[i];
                }

                // Stops once x has reached or passed xend in the direction of integration, which
                // works for both increasing and decreasing spans.
                if ((x - xend) * (xend - X0) >= 0.0)
                    return;
            }
            throw new Exception("The maximum number of iterations is exceeded.");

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

            return new TermInfo(Info.Text, Info.Type, description,
                FunctionSections.Real, true, argsInfo);
        }

        /// <summary>
        /// Arguments arrive in the order init, x1, x2, intvls, D. The result is an (intvls+1)×(N+1)
        /// matrix: column 0 holds x and columns 1..N hold the state.
        /// </summary>
        public bool TryEvaluateExpression(Entry value, Store context,
            ref Entry result)
        {
            Entry init = value.Items[0];
            Entry xs = value.Items[1];
            Entry xe = value.Items[2];
            Entry intvls = value.Items[3];
            Entry sysfunc = value.Items[4];

            // An inline definition of the form D(t,x):=… is passed to Computation.Preprocessing as
            // a whole, and only its left side is kept as the function to call.
            if (sysfunc.Type == TermType.Multiple && sysfunc.Text == ":")
            {
                Entry temp = sysfunc.Items[0];
                Computation.Preprocessing(sysfunc, context);
                sysfunc = temp;
            }
            // A bare name is looked up among the context definitions and rebuilt as a function
            // call whose arguments are the definition's variables.
            if (sysfunc.Type == TermType.Variable)
            {
                Definition def = context.FirstOrDefault
                    (d => d.Name.Equals(sysfunc.Text));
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

            // init must evaluate to a matrix, and its row count sets the system size N.
            TMatrix ics = (TMatrix)Computation.NumericCalculation(init, context);
            int N = ics.unit.GetLength(0);

            // Substitutes x1 and init as the first two arguments and evaluates once. A scalar
            // result counts as size 1, and a matrix result counts its rows.
            sysfunc.Items[0] = xs;
            sysfunc.Items[1] = init;
            TNumber ode = Computation.NumericCalculation(sysfunc, context);
            bool isMatrix = ode.obj is TMatrix;
            int size = isMatrix ? ((TMatrix)ode).unit.GetLength(0) : 1;
            if (N != size)
            {
                throw new Exception("ics size not equal the system size.");
            }
            double xs1 = Computation.NumericCalculation(xs, context).obj.ToDouble();
            double xe1 = Computation.NumericCalculation(xe, context).obj.ToDouble();
            // The interval count is truncated to an integer. For example, x1=0, x2=1 and intvls=4
            // give h=0.25 and rows at 0, 0.25, 0.5, 0.75 and 1.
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
            double tol = 1e-4;
            // A worksheet variable named RelTol, when defined, overrides the default tolerance.
            Entry rt = new Entry("RelTol");
            if (context.IsDefined(rt, false))
            {
                tol = Computation.NumericCalculation(rt, context).obj.ToDouble();
            }
            solution.unit.SetValue(new TNumber(xn), 0, 0);
            for (int j = 1; j <= N; j++)
            {
                solution.unit.SetValue(new TNumber(Y[j - 1]), 0, j);
            }
            ODEBase.SolveContext solveContext =
                new ODEBase.SolveContext(isMatrix, N, sysfunc, ref context);
            for (int i = 1; i < nmax; i++)
            {
                // Each call integrates adaptively across one output interval and advances xn and Y
                // for the next row.
                rkadapt(ref xn, xn + h, Y, tol, solveContext);
                solution.unit.SetValue(new TNumber(xn), i, 0);
                for (int j = 1; j <= N; j++)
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
