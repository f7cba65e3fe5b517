/*
 * Evaluates a function of t and a state vector for numeric use. Each call writes t and x into the
 * first two arguments of a stored expression, computes it with the stored Store and returns the
 * values as a double array. `SolveContext` carries that expression, the store, the state size N
 * and whether x is passed as a column matrix. Because the expression is changed in place, each
 * call replaces the arguments left by the previous one.
 */
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace ODESolvers.Functions
{
    public class ODEBase
    {
        public static double[] Functions(double t, double[] x, object obj)
        {
            SolveContext solveContext = (SolveContext)obj;
            Store store = solveContext.store;
            Entry system = solveContext.system;
            // `system` must have at least two argument slots, and `Items[0]` receives t.
            system.Items[0] = Entry.Create(new TDouble(t).ToTerms());
            if (solveContext.isMatrix)
            {
                // With `isMatrix` set, x[0..N-1] become the rows of an N×1 column; otherwise only
                // x[0] is passed.
                TMatrix arg = new TMatrix(new TNumber[solveContext.N, 1]);
                for (int i = 0; i < solveContext.N; i++)
                    arg.unit.SetValue(new TNumber(x[i], 1.0), new long[] { i, 0 });
                system.Items[1] = Entry.Create(arg.ToTerms());
            }
            else
            {
                system.Items[1] = Entry.Create(new TDouble(x[0]).ToTerms());
            }

                
                double[] values = new double[solveContext.N];
                // A matrix result gives its first N rows; a number is the one equation's value.
                TNumber result = Computation.NumericCalculation(system, store);
                if (!(result.obj is TMatrix))
                    return new[] { result.obj.ToDouble() };
                TMatrix matrix = (TMatrix)result;
                for (int j = 0; j < solveContext.N; j++)
                    values[j] = matrix.unit[j, 0].obj.ToDouble();
                return values;
            
        }

        public class SolveContext
        {
            public bool isMatrix;
            public int N;
            public Store store;
            public Entry system;
            public SolveContext(bool isMatrix, int N, Entry system, ref Store store)
            {
                this.isMatrix = isMatrix;
                this.N = N;
                this.store = store;
                this.system = system;
            }
        }
    }
}
