// A plain stand-in for SMath Studio's API, not the real one: the worksheet's definitions and the
// numeric evaluation of entries over them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SMath.Manager;
using SMath.Math.Numeric;

namespace SMath.Manager
{
    /// <summary>A defined variable (no variables) or function, with its right side.</summary>
    public class Definition
    {
        public Definition(string name, string[] variables, Entry body)
        {
            Name = name;
            Variables = variables;
            Body = body;
        }

        public string Name { get; }
        public string[] Variables { get; }
        public Entry Body { get; }
    }

    /// <summary>The definitions in force; a store made over another one sees its definitions too.</summary>
    public class Store : IEnumerable<Definition>
    {
        private readonly List<Definition> definitions;
        private readonly Store parent;

        public Store()
            : this(new List<Definition>(), null)
        {
        }

        public Store(Store parent)
            : this(new List<Definition>(), parent)
        {
        }

        private Store(List<Definition> definitions, Store parent)
        {
            this.definitions = definitions;
            this.parent = parent;
        }

        /// <summary>A store over the same definitions: what either defines, the other sees.</summary>
        public Store CloneShare() => new Store(definitions, parent);

        /// <summary>Adds the definition in place of one of the same name and number of variables.</summary>
        public void Add(Definition definition)
        {
            definitions.RemoveAll(d => d.Name == definition.Name && d.Variables.Length == definition.Variables.Length);
            definitions.Add(definition);
        }

        public bool IsDefined(Entry entry, bool function) =>
            this.Any(d => d.Name == entry.Text && d.Variables.Length > 0 == function);

        public IEnumerator<Definition> GetEnumerator() =>
            definitions.Concat(parent ?? Enumerable.Empty<Definition>()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace SMath.Math
{
    public static class Computation
    {
        /// <summary>
        /// Evaluates numbers, defined variables, calls of defined functions, the matrix literals
        /// mat and sys, element access, + - * / ^ and unary minus.
        /// </summary>
        public static TNumber NumericCalculation(Entry entry, Store store)
        {
            if (entry.Type == TermType.Operand)
                return new TNumber(double.Parse(entry.Text, CultureInfo.InvariantCulture));
            TNumber[] args = entry.Items.Select(i => NumericCalculation(i, store)).ToArray();
            if (entry.Type == TermType.Operator)
                return new TNumber(Arithmetic(entry, args.Select(a => a.obj.ToDouble()).ToArray()));
            if (entry.Text == Functions.Mat || entry.Text == Functions.Sys)
            {
                int rows = (int)args[args.Length - 2].obj.ToDouble(), cols = (int)args[args.Length - 1].obj.ToDouble();
                var unit = new TNumber[rows, cols];
                for (int k = 0; k < unit.Length; k++)
                    unit[k / cols, k % cols] = args[k];
                return new TNumber(new TMatrix(unit));
            }
            if (entry.Text == Functions.El)
            {
                // Indices start at 1; a single index counts the elements row by row.
                TNumber[,] unit = ((TMatrix)args[0]).unit;
                int i = (int)args[1].obj.ToDouble() - 1, cols = unit.GetLength(1);
                return args.Length == 2 ? unit[i / cols, i % cols] : unit[i, (int)args[2].obj.ToDouble() - 1];
            }
            Definition def = store.FirstOrDefault(d => d.Name == entry.Text && d.Variables.Length == args.Length);
            if (def == null)
                throw new Exception(entry + " not defined.");
            var local = new Store(store);
            for (int i = 0; i < args.Length; i++)
                local.Add(new Definition(def.Variables[i], new string[0], Entry.Create(args[i].obj.ToTerms())));
            return NumericCalculation(def.Body, local);
        }

        private static double Arithmetic(Entry entry, double[] a)
        {
            switch (entry.Text)
            {
                case "+": return a[0] + a[1];
                case "-": return a.Length == 1 ? -a[0] : a[0] - a[1];
                case "*": return a[0] * a[1];
                case "/": return a[0] / a[1];
                case "^": return System.Math.Pow(a[0], a[1]);
            }
            throw new Exception(entry + " can't be evaluated.");
        }

        /// <summary>
        /// Defines the left side of a ":" entry: a variable takes the value of the right side, a
        /// function keeps the right side as its body.
        /// </summary>
        public static void Preprocessing(Entry entry, Store store)
        {
            if (entry.Text != ":")
                return;
            Entry left = entry.Items[0], right = entry.Items[1];
            if (left.Type != TermType.Function)
                right = Entry.Create(NumericCalculation(right, store).obj.ToTerms());
            store.Add(new Definition(left.Text, left.Items.Select(v => v.Text).ToArray(), right));
        }
    }
}
