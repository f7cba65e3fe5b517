using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using ODESolvers.Functions;

namespace ODESolvers
{
    /// <summary>
    /// Offers rkfixed and Rkadapt to the host, one function for each argument count in their
    /// Arguments, and routes a call of either to it.
    /// </summary>
    public class ODEFunctions : IPluginFunctions
    {
        private readonly List<IFunction> functions = new List<IFunction>();

        public ODEFunctions()
        {
            functions.AddRange(rkfixed.Arguments.Select(n => new rkfixed(n)));
            functions.AddRange(Rkadapt.Arguments.Select(n => new Rkadapt(n)));
        }

        public TermInfo[] GetTermInfo(string lang) => functions.Select(f => f.GetTermInfo(lang)).ToArray();

        public bool TryEvaluateExpression(Entry value, Store context, ref Entry result)
        {
            IFunction function = functions.FirstOrDefault(f => f.Info.Text == value.Text && f.Info.ArgsCount == value.ArgsCount);
            return function != null && function.TryEvaluateExpression(value, context, ref result);
        }
    }
}
