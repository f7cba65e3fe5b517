/*
 * Checks rkfixed and Rkadapt through the plug-in's function interface, as the host calls them.
 * Define sets up worksheet functions in the test's store. Call then parses a call, has the plug-in
 * evaluate it, and evaluates the returned entry to the solution table: column 0 holds the time and
 * the later columns hold the components. The tests cover accuracy against known solutions, the
 * effect of RelTol, the function list in each language, inline and scalar systems, and the
 * messages for wrong arguments.
 */
using System;
using System.Linq;
using ODESolvers;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

public class FunctionTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with an empty store.
    /// </summary>
    private readonly IPluginFunctions plugin = new ODEFunctions();
    private readonly Store store = new Store();

    private void Define(string text) => Computation.Preprocessing(Entry.Create(Term.Parse(text)), store);

    private TNumber[,] Call(string text)
    {
        Entry result = null;
        // Fails the test when the plug-in does not recognise the name or the argument count.
        Assert.True(plugin.TryEvaluateExpression(Entry.Create(Term.Parse(text)), store, ref result));
        return ((TMatrix)Computation.NumericCalculation(result, store)).unit;
    }

    [Fact]
    public void RkfixedFollowsExponentialDecay()
    {
        // x' = -x from x(0) = 1, whose solution is e^-t.
        Define("D(t,x):mat(-x[1],1,1)");
        TNumber[,] table = Call("rkfixed(mat(1,1,1),0,1,10,D)");
        // 10 steps from 0 to 1 give 11 rows, at t = 0, 0.1, …, 1.
        Assert.Equal(11, table.GetLength(0));
        for (int i = 0; i <= 10; i++)
        {
            Assert.Equal(i / 10.0, table[i, 0].obj.ToDouble(), 1e-12);
            Assert.Equal(Math.Exp(-i / 10.0), table[i, 1].obj.ToDouble(), 1e-6);
        }
    }

    [Fact]
    public void RkadaptMeetsRelTol()
    {
        Define("D(t,x):mat(x[2],-x[1],2,1)");
        // 5 steps over 0 to 10 give rows at t = 0, 2, …, 10, and x1 should follow sin t; the error
        // is the largest gap from sin(2i).
        double Error()
        {
            TNumber[,] table = Call("Rkadapt(mat(0,1,2,1),0,10,5,D)");
            Assert.Equal(10, table[5, 0].obj.ToDouble(), 1e-12);
            return Enumerable.Range(0, 6).Max(i => Math.Abs(table[i, 1].obj.ToDouble() - Math.Sin(2 * i)));
        }
        double loose = Error();
        // Replaces the default tolerance; the tighter run must be below 1e-6 and at least ten
        // times better than the default run.
        Define("RelTol:0.00000001");
        double tight = Error();
        Assert.True(tight < 1e-6 && tight < loose / 10, $"RelTol 1e-8: {tight}, default: {loose}");
    }

    [Fact]
    public void FunctionListIsInTheUsersLanguage()
    {
        Assert.Equal(new[] { "rkfixed", "Rkadapt" }, plugin.GetTermInfo("ENG").Select(i => i.Text));
        Assert.Contains("Рунге", plugin.GetTermInfo("RUS")[0].Description);
        // A language without its own text, here FRA, gets the English description.
        Assert.Equal(plugin.GetTermInfo("ENG")[0].Description, plugin.GetTermInfo("FRA")[0].Description);
        // Entry 1 is Rkadapt, listed with its five arguments.
        Assert.Equal(5, plugin.GetTermInfo("ENG")[1].Arguments.Length);
    }

    [Theory]
    [InlineData("rkfixed")]
    [InlineData("Rkadapt")]
    public void TakesAnInlineDefinition(string function)
    {
        // The system is defined inside the argument itself; its ":" is read there as a Multiple
        // term.
        TNumber[,] table = Call(function + "(mat(1,1,1),0,1,10,D(t,x):mat(-x[1],1,1))");
        Assert.Equal(Math.Exp(-1), table[10, 1].obj.ToDouble(), 1e-6);
    }

    [Theory]
    [InlineData("rkfixed")]
    [InlineData("Rkadapt")]
    public void TakesASystemThatReturnsANumber(string function)
    {
        // The system returns a number instead of a 1 by 1 matrix: x' = 2t from x(0) = 1 gives x(1)
        // = 2.
        TNumber[,] table = Call(function + "(mat(1,1,1),0,1,10,D(t,x):2*t)");
        Assert.Equal(2, table[10, 1].obj.ToDouble(), 1e-6);
    }

    [Theory]
    [InlineData("rkfixed(mat(1,1,1),0,1,10,F)", "F not defined.")]
    [InlineData("rkfixed(mat(1,1,1),0,1,10,G)", "G(t) - required form is D(t,x[,...]).")]
    [InlineData("rkfixed(mat(1,1,2,1),0,1,10,D)", "ics size not equal the system size.")]
    [InlineData("Rkadapt(mat(1,1,1),0,1,10,F)", "F not defined.")]
    [InlineData("Rkadapt(mat(1,1,1),0,1,10,G)", "G(t) - required form is D(t,x[,...]).")]
    [InlineData("Rkadapt(mat(1,1,2,1),0,1,10,D)", "ics size not equal the system size.")]
    public void RejectsWrongArguments(string call, string message)
    {
        // G takes only t, and D is one equation while mat(1,1,2,1) gives two initial values.
        Define("D(t,x):mat(-x[1],1,1)");
        Define("G(t):mat(t,1,1)");
        Assert.Equal(message, Assert.Throws<Exception>(() => Call(call)).Message);
    }
}
