/*
 * Checks the odesolve block: evaluation from the equation regions inside it, error messages,
 * menus, saved properties and clone, painting, and Entry.Recursive. Each test gets a fresh
 * worksheet, store and block. Build sets the block's expression, places the block at the origin
 * and places each equation 30 pixels lower than the last. Evaluate runs OnEvaluation and returns
 * the message it left, or null when there is none. The solution is stored under the name on the
 * left of ":", so it can be read back from the store.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using ODESolvers;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

public class OdesolveTests
{
    /// <summary>
    /// y' = z, z' = -y with y(0) = 0 and z(0) = 1, so y = sin t and z = cos t.
    /// </summary>
    private static readonly string[] Oscillator = { "diff(y(t),t)=z(t)", "diff(z(t),t)=-y(t)", "y(0)=0", "z(0)=1" };
    private readonly Worksheet sheet = new Worksheet();
    private readonly Store store = new Store();
    private readonly Odesolve block = new Odesolve(new SessionProfile());

    private void Place(string text, int y) =>
        sheet.Add(new RegionEval(new SessionProfile()) { Terms = Term.Parse(text) }, new Point(10, y));

    private void Build(string text, string[] equations)
    {
        block.Terms = Term.Parse(text);
        sheet.Add(block, new Point(0, 0));
        for (int i = 0; i < equations.Length; i++)
            Place(equations[i], 20 + 30 * i);
    }

    private string Evaluate()
    {
        block.OnEvaluation(store);
        return block.Error;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BlockDefinesTheSolution(bool adaptive)
    {
        // Both flags are set so that exactly one of them is true.
        block.Fixed = !adaptive;
        block.Adaptive = adaptive;
        // End 1 in 10 steps gives 11 rows, the last one at t = 1.
        Build("Y:odesolve(sys(y(t),z(t),2,1),1,10)", Oscillator);
        Place("y(0)=5", 250); // below the block, so not one of its equations
        Assert.Null(Evaluate());
        // Y is read from the same store that the block's evaluation defined it in.
        TNumber[,] Y = ((TMatrix)Computation.NumericCalculation(new Entry("Y"), store)).unit;
        Assert.Equal(11, Y.GetLength(0));
        Assert.Equal(1, Y[10, 0].obj.ToDouble(), 1e-12);
        Assert.Equal(Math.Sin(1), Y[10, 1].obj.ToDouble(), 1e-5);
        Assert.Equal(Math.Cos(1), Y[10, 2].obj.ToDouble(), 1e-5);
    }

    /// <summary>
    /// Each case breaks one rule of the block's expression or equations and expects the message for
    /// that rule.
    /// </summary>
    [Theory]
    [InlineData("Y:ode(y(t),1)", "odesolve() not found")]
    [InlineData("Y:odesolve(y+1,1)", "y+1 - must be function or a set of functions")]
    [InlineData("Y:odesolve(y,1)", "y must have a function style")]
    [InlineData("Y:odesolve(sys(y(t),a,2,1),1)", "All elements must be functions: y(t),a")]
    [InlineData("Y:odesolve(sys(y(t),z(s),2,1),1)", "All functions must have the same argument")]
    [InlineData("Y:odesolve(sys(y(t),w(t),2,1),1)", "w(t) - derivative or initial value not found")]
    public void BlockShowsErrors(string text, string message)
    {
        block.Fixed = true;
        Build(text, Oscillator);
        Assert.Equal(message, Evaluate());
    }

    [Fact]
    public void MenusInsertTheBlockAndPickOneMethod()
    {
        var plugin = new OdesolveRegion();
        var insert = new MenuButtonArgs { SessionProfile = new SessionProfile() };
        // Single also checks that the Insert menu has exactly one item.
        plugin.GetMenuItems(insert.SessionProfile).Single().Action(insert);
        var inserted = Assert.IsType<Odesolve>(insert.CurrentRegion);
        var context = new MenuContext { CurrentRegions = new RegionBase[] { inserted } };
        // Item 0 is Fixed and item 1 is Adaptive; picking Adaptive first and then Fixed checks
        // each switch from the other state.
        foreach (int pick in new[] { 1, 0 })
        {
            MenuButton button = plugin.GetContextMenuItems(context)[pick];
            button.Action(new MenuButtonArgs { MenuButton = button, CurrentRegion = inserted });
            Assert.Equal(new[] { pick == 0, pick == 1 }, new[] { inserted.Fixed, inserted.Adaptive });
            // The Checked marks are read again from a fresh menu, so they must follow the region's
            // flags.
            Assert.Equal(new[] { pick == 0, pick == 1 }, plugin.GetContextMenuItems(context).Select(b => b.Checked));
        }
    }

    [Fact]
    public void SaveLoadAndCloneKeepSizeAndMethod()
    {
        block.Adaptive = true;
        block.Size = new Size(400, 250);
        var element = new XElement("odesolve");
        block.ToXml(new StorageWriter(element), new FileParsingContext());
        // The loaded block starts as Fixed, so the test shows that the stored method replaces it.
        var loaded = new Odesolve(new SessionProfile()) { Fixed = true };
        loaded.FromXml(new StorageReader(XElement.Parse(element.ToString())), new FileParsingContext());
        var copy = (Odesolve)loaded.Clone();
        Assert.Equal(new[] { false, true, false, true }, new[] { loaded.Fixed, loaded.Adaptive, copy.Fixed, copy.Adaptive });
        Assert.Equal(new Size(400, 250), copy.Size);

        // With no stored properties the size is 300 by 200 and the method stays as it is.
        loaded.FromXml(new StorageReader(new XElement("odesolve")), new FileParsingContext());
        // Without a stored size, the block takes the default canvas of 300 by 200.
        Assert.Equal(new Size(300, 200), loaded.Size);
        Assert.True(loaded.Adaptive);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PaintsTheBracketAndTheNotEvaluableSquare(bool evaluable)
    {
        block.Evaluable = evaluable;
        using (var bitmap = new Bitmap(320, 220))
        {
            using (Graphics graphics = Graphics.FromImage(bitmap))
                block.OnPaint(new PaintEventOptions(graphics, new Rectangle(0, 0, 300, 200)));
            int black = Color.Black.ToArgb();
            // Black at the left edge at the top, middle and bottom shows a bracket drawn down the
            // full 200-pixel height.
            Assert.Equal(new[] { black, black, black }, new[] { 0, 100, 200 }.Select(y => bitmap.GetPixel(0, y).ToArgb()));
            // A new bitmap's pixels are ARGB 0, so this pixel near the top-right corner is black
            // only when the square for a non-evaluable block is painted.
            Assert.Equal(evaluable ? 0 : black, bitmap.GetPixel(298, 3).ToArgb());
        }
    }

    [Fact]
    public void RecursiveReturnsEachValueOnce()
    {
        // a and b each occur twice in the tree, yet each must appear once in the result.
        Entry entry = Entry.Create(Term.Parse("a+f(a,b)*b"));
        Assert.Equal(new[] { "a", "b" },
            entry.Recursive(e => e.Type == TermType.Variable ? new[] { e.Text } : new string[0], e => e.Items));
    }
}
