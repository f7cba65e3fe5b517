// A plain stand-in for SMath Studio's API, not the real one: the numeric values that a
// calculation returns.
using System;
using System.Globalization;
using System.Linq;
using SMath.Manager;

namespace SMath.Math.Numeric
{
    public abstract class MathObject
    {
        public abstract double ToDouble();

        /// <summary>The postfix terms that give this value back when evaluated.</summary>
        public abstract Term[] ToTerms();
    }

    public class TDouble : MathObject
    {
        private readonly double value;

        public TDouble(double value)
        {
            this.value = value;
        }

        public override double ToDouble() => value;

        // G17 in the invariant culture reads back as the same double.
        public override Term[] ToTerms() =>
            new[] { new Term(value.ToString("G17", CultureInfo.InvariantCulture), TermType.Operand, 0) };
    }

    public class TMatrix : MathObject
    {
        public TNumber[,] unit;

        public TMatrix(TNumber[,] unit)
        {
            this.unit = unit;
        }

        public override double ToDouble() => throw new InvalidCastException("A matrix is not a number.");

        /// <summary>The literal mat(elements row by row, rows, columns).</summary>
        public override Term[] ToTerms() =>
            unit.Cast<TNumber>().SelectMany(n => n.obj.ToTerms())
                .Concat(new TDouble(unit.GetLength(0)).ToTerms())
                .Concat(new TDouble(unit.GetLength(1)).ToTerms())
                .Concat(new[] { new Term(Functions.Mat, TermType.Function, unit.Length + 2) }).ToArray();
    }

    public class TNumber
    {
        public MathObject obj;

        public TNumber(MathObject obj)
        {
            this.obj = obj;
        }

        public TNumber(double value)
            : this(new TDouble(value))
        {
        }

        /// <param name="units">The factor of the value's units: the stand-in knows no units, only 1.</param>
        public TNumber(double value, double units)
            : this(value)
        {
        }

        public static explicit operator TMatrix(TNumber number) => (TMatrix)number.obj;
    }
}
