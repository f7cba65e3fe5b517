// Plays SMath Studio's part (through the stand-in in stubs/): loads the plug-in's classes,
// evaluates rkfixed and Rkadapt, then inserts, evaluates, saves and loads an odesolve block.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ODESolvers;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

static class Program
{
    /// <summary>
    /// One store serves every step: D and RelTol are defined in it, the functions read them from
    /// it, and Print later reads Y from it after the block's evaluation.
    /// </summary>
    static readonly Store store = new Store();

    /// <summary>
    /// Creates the one type in the plug-in that implements T, using its parameterless constructor;
    /// Single throws if no type or more than one type matches.
    /// </summary>
    static T Load<T>(Assembly plugin) =>
        (T)Activator.CreateInstance(plugin.GetTypes().Single(t => typeof(T).IsAssignableFrom(t)));

    /// <summary>
    /// Only an entry with ":" at the top defines anything; Preprocessing ignores any other entry.
    /// </summary>
    static void Define(string text) => Computation.Preprocessing(Entry.Create(Term.Parse(text)), store);

    static void Print(string title, Entry table)
    {
        Console.WriteLine(title);
        // The returned entry is evaluated against the store to a matrix; each row holds a time
        // followed by the solution's components.
        TNumber[,] unit = ((TMatrix)Computation.NumericCalculation(table, store)).unit;
        // Prints every fifth row: 15 steps from 0 to 3 give 16 rows, so rows 0, 5, 10 and 15 show
        // t = 0, 1, 2 and 3, each with x1 and x2 to six decimals.
        for (int i = 0; i < unit.GetLength(0); i += 5)
            Console.WriteLine(string.Join("\t", Enumerable.Range(0, unit.GetLength(1)).Select(j => unit[i, j].obj.ToDouble().ToString("F6"))));
    }

    static void Main()
    {
        // The plug-in is loaded from the program's own directory, so the DLL must sit next to the
        // executable.
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ODESolvers.dll"));
        var functions = Load<IPluginFunctions>(assembly);
        foreach (TermInfo info in functions.GetTermInfo("ENG"))
            Console.WriteLine($"{info.Text}: {info.Description}");

        // The oscillator x1' = x2, x2' = -x1 from x = (0, 1): x1 = sin(t), x2 = cos(t).
        Define("D(t,x):mat(x[2],-x[1],2,1)");
        // Defined before the calls so that Rkadapt can take it as its relative tolerance.
        Define("RelTol:0.000001");
        // Each call takes the initial values, the start, the end, the number of steps and the
        // system D.
        foreach (string call in new[] { "rkfixed(mat(0,1,2,1),0,3,15,D)", "Rkadapt(mat(0,1,2,1),0,3,15,D)" })
        {
            Entry result = null;
            // The function's result is an entry, not a number; Print evaluates it.
            functions.TryEvaluateExpression(Entry.Create(Term.Parse(call)), store, ref result);
            Print(call, result);
        }

        // The odesolve block: registered by its tag, inserted from the Insert menu, set to Adaptive.
        using (var plugin = Load<IPluginCustomRegion>(assembly))
        {
            plugin.Initialize();
            var profile = new SessionProfile();
            var insert = new MenuButtonArgs { SessionProfile = profile };
            // Running the first Insert-menu item places the new region in insert.CurrentRegion.
            plugin.GetMenuItems(profile)[0].Action(insert);
            var block = (Odesolve)insert.CurrentRegion;
            // The button is picked by its text; Single throws if there is no "Adaptive" button.
            MenuButton adaptive = plugin.GetContextMenuItems(new MenuContext { CurrentRegions = new RegionBase[] { block } })
                .Single(b => b.Text == "Adaptive");
            adaptive.Action(new MenuButtonArgs { MenuButton = adaptive, CurrentRegion = block, SessionProfile = profile });

            var sheet = new Worksheet();
            // Solves for y(t) and z(t) up to t = 3 in 15 steps, and the result is stored as Y.
            block.Terms = Term.Parse("Y:odesolve(sys(y(t),z(t),2,1),3,15)");
            // The equation regions are placed inside the block's area, below its top, because only
            // these count as its equations.
            sheet.Add(block, new Point(0, 0));
            string[] equations = { "diff(y(t),t)=z(t)", "diff(z(t),t)=-y(t)", "y(0)=0", "z(0)=1" };
            for (int i = 0; i < equations.Length; i++)
                sheet.Add(new RegionEval(profile) { Terms = Term.Parse(equations[i]) }, new Point(20, 30 + 30 * i));
            // Failures are reported through Error rather than thrown.
            block.OnEvaluation(store);
            if (block.Error != null)
                Console.WriteLine("error: " + block.Error);
            Print("odesolve (Adaptive): Y", new Entry("Y"));

            var element = new XElement(plugin.TagName);
            block.ToXml(new StorageWriter(element), new FileParsingContext());
            Console.WriteLine("saved: " + element);
            var loaded = (Odesolve)plugin.CreateNew(profile);
            // The block is parsed back from the saved text, so the loaded block sees only what the
            // XML holds.
            loaded.FromXml(new StorageReader(XElement.Parse(element.ToString())), new FileParsingContext());
            Console.WriteLine($"loaded: {loaded.Size.Width} x {loaded.Size.Height}, " + (loaded.Adaptive ? "Adaptive" : "Fixed"));
        }
    }
}
