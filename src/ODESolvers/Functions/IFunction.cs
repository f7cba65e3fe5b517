using SMath.Manager;

namespace ODESolvers.Functions
{
    /// <summary>
    /// A worksheet function of the plug-in: its term, its entry in the function list and its
    /// evaluation.
    /// </summary>
    public interface IFunction
    {
        Term Info { get; }
        TermInfo GetTermInfo(string lang);
        bool TryEvaluateExpression(Entry value, Store context, ref Entry result);
    }
}
