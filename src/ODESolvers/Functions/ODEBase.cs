using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace ODESolvers.Functions
{
    public class ODEBase
    {
        /// <summary>
        /// Right-hand side callback: writes t and the state x into the first two arguments of the
        /// system, evaluates it, and returns N values.
        /// </summary>
        public static double[] Functions(double t, double[] x, object obj)
        {
            SolveContext paramm = ((SolveContext)obj);
            Store store = paramm.store;
            Entry system = paramm.system;
            // Overwrites the shared system entry in place, so calls must not run at the same time.
            system.Items[0] = Entry.Create(new TDouble(t).ToTerms());
            // The state is passed as an N by 1 column when isMatrix is set, otherwise as the
            // scalar x[0].
            if (paramm.isMatrix)
            {
                TMatrix arg = new TMatrix(new TNumber[paramm.N, 1]);
                for (int i = 0; i < paramm.N; i++)
                    arg.unit.SetValue(new TNumber(x[i], 1.0), new long[] { i, 0 });
                system.Items[1] = Entry.Create(arg.ToTerms());
            }
            else
            {
                system.Items[1] = Entry.Create(new TDouble(x[0]).ToTerms());
            }

                
                double[] i_res = new double[paramm.N];
                // A matrix result gives its first N rows; a number is the one equation's value.
                TNumber res = Computation.NumericCalculation(system, store);
                if (!(res.obj is TMatrix))
                    return new[] { res.obj.ToDouble() };
                TMatrix arg1 = (TMatrix)res;
                for (int j = 0; j < paramm.N; j++)
                    i_res[j] = arg1.unit[j, 0].obj.ToDouble();
                return i_res;
            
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
