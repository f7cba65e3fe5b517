// A plain stand-in for SMath Studio's API, not the real one: terms, entry trees, and the host's
// reading of typed worksheet input into terms.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SMath.Manager
{
    public enum TermType { Operand, Variable, Function, Operator, Multiple }

    /// <summary>One token of a worksheet expression; expressions are held in postfix order.</summary>
    public class Term
    {
        public static readonly Term Empty = new Term("", TermType.Operand, 0);

        public Term(string text, TermType type, int argsCount)
        {
            Text = text;
            Type = type;
            ArgsCount = argsCount;
        }

        public string Text { get; }
        public TermType Type { get; }
        public int ArgsCount { get; }

        /// <summary>
        /// Reads typed input such as "D(t,x):mat(x[2],-x[1],2,1)" into postfix terms. A matrix is
        /// written mat(elements row by row, rows, columns), x[i] is the element access el(x,i), and
        /// ":" is an operator at the top of a line and Multiple inside an argument.
        /// </summary>
        public static Term[] Parse(string text)
        {
            var parser = new Parser { text = text.Replace(" ", "") };
            parser.Expression(TermType.Operator);
            if (parser.pos < parser.text.Length)
                throw new FormatException("Unexpected '" + parser.text.Substring(parser.pos) + "'.");
            return parser.terms.ToArray();
        }

        private class Parser
        {
            private static readonly string[] Levels = { "=", "+-", "*/" };
            public string text;
            public int pos;
            public readonly List<Term> terms = new List<Term>();

            public void Expression(TermType define)
            {
                Binary(0);
                if (Skip(':'))
                {
                    Expression(define);
                    terms.Add(new Term(":", define, 2));
                }
            }

            private void Binary(int level)
            {
                if (level == Levels.Length)
                {
                    Unary();
                    return;
                }
                Binary(level + 1);
                while (pos < text.Length && Levels[level].IndexOf(text[pos]) >= 0)
                {
                    string op = text[pos++].ToString();
                    Binary(level + 1);
                    terms.Add(new Term(op, TermType.Operator, 2));
                }
            }

            private void Unary()
            {
                if (Skip('-'))
                {
                    Unary();
                    terms.Add(new Term("-", TermType.Operator, 1));
                    return;
                }
                Primary();
                while (Skip('['))
                    terms.Add(new Term(Functions.El, TermType.Function, Arguments(']') + 1));
                if (Skip('^'))
                {
                    Unary();
                    terms.Add(new Term("^", TermType.Operator, 2));
                }
            }

            private void Primary()
            {
                if (Skip('('))
                {
                    Expression(TermType.Multiple);
                    Expect(')');
                    return;
                }
                int start = pos;
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '.'))
                    pos++;
                string name = text.Substring(start, pos - start);
                if (name.Length == 0)
                    throw new FormatException("An operand is missing at " + start + " in " + text + ".");
                if (Skip('('))
                    terms.Add(new Term(name, TermType.Function, Arguments(')')));
                else
                    terms.Add(new Term(name, char.IsDigit(name[0]) ? TermType.Operand : TermType.Variable, 0));
            }

            private int Arguments(char close)
            {
                int count = 0;
                do
                {
                    Expression(TermType.Multiple);
                    count++;
                } while (Skip(','));
                Expect(close);
                return count;
            }

            private bool Skip(char c)
            {
                if (pos == text.Length || text[pos] != c)
                    return false;
                pos++;
                return true;
            }

            private void Expect(char c)
            {
                if (!Skip(c))
                    throw new FormatException("'" + c + "' expected at " + pos + " in " + text + ".");
            }
        }
    }

    /// <summary>Names of the host's built-in functions.</summary>
    public static class Functions
    {
        public const string Sys = "sys", Mat = "mat", Diff = "diff", El = "el";
    }

    /// <summary>An expression tree: a term with its argument entries. Entries compare by value.</summary>
    public class Entry
    {
        /// <summary>A number, or else a variable, of the given name.</summary>
        public Entry(string text)
            : this(text, double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                ? TermType.Operand : TermType.Variable)
        {
        }

        public Entry(string text, TermType type, params Entry[] items)
        {
            Text = text;
            Type = type;
            Items = items;
        }

        public string Text { get; }
        public TermType Type { get; }
        public Entry[] Items { get; }
        public int ArgsCount => Items.Length;

        /// <summary>Builds the tree from postfix terms: each term takes its argument count of the entries before it.</summary>
        public static Entry Create(Term[] terms)
        {
            var stack = new Stack<Entry>();
            foreach (Term term in terms)
            {
                var items = new Entry[term.ArgsCount];
                for (int i = items.Length - 1; i >= 0; i--)
                    items[i] = stack.Pop();
                stack.Push(new Entry(term.Text, term.Type, items));
            }
            return stack.Pop();
        }

        public override string ToString()
        {
            if (Type == TermType.Function)
                return Text + "(" + string.Join(",", Items.Select(i => i.ToString())) + ")";
            return Items.Length == 2 ? Items[0] + Text + Items[1] : Text + string.Concat(Items.Select(i => i.ToString()));
        }

        public override bool Equals(object obj) =>
            obj is Entry other && other.Text == Text && other.Type == Type && other.Items.SequenceEqual(Items);

        public override int GetHashCode() => Text.GetHashCode();
    }
}
