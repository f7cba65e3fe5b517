// A plain stand-in for SMath Studio's API, not the real one: regions, the worksheet that places
// them, and painting. It draws nothing of its own; the plug-in paints through OnPaint.
using System;
using System.Collections.Generic;
using System.Drawing;
using SMath.Manager;

namespace SMath.Controls
{
    public abstract class RegionBase
    {
        protected RegionBase(SessionProfile sessionProfile)
        {
        }

        protected RegionBase(RegionBase region)
        {
            Size = region.Size;
        }

        public Worksheet Parent { get; set; }
        public Point Location { get; set; }
        public virtual Size Size { get; set; }

        public abstract RegionBase Clone();

        public virtual void OnPaint(PaintEventOptions e)
        {
        }

        public virtual void FromXml(StorageReader storage, FileParsingContext parsingContext)
        {
        }

        public virtual void ToXml(StorageWriter storage, FileParsingContext parsingContext)
        {
        }
    }

    /// <summary>A region with an expression, held as postfix terms.</summary>
    public abstract class RegionEvaluable : RegionBase
    {
        protected RegionEvaluable(SessionProfile sessionProfile)
            : base(sessionProfile)
        {
        }

        protected RegionEvaluable(RegionEvaluable region)
            : base(region)
        {
            Terms = region.Terms;
        }

        public Term[] Terms { get; set; } = new Term[0];
        public bool Evaluable { get; set; } = true;
        public bool Focused { get; set; }

        /// <summary>The message shown on the region by its last evaluation, or null.</summary>
        public string Error { get; private set; }

        public virtual void OnEvaluation(Store store)
        {
            Error = null;
        }

        public void ShowError(Exception e, Term term)
        {
            Error = e.Message;
        }

        /// <summary>Asks for a repaint; the host's window calls OnPaint, the stand-in has none.</summary>
        public void Invalidate()
        {
        }
    }

    /// <summary>A region with its expression (math) above a canvas (canv) that may hold other regions.</summary>
    public abstract class RegionHolder<T> : RegionEvaluable where T : RegionBase
    {
        protected readonly Canvas math = new Canvas(), canv = new Canvas();

        protected RegionHolder(SessionProfile sessionProfile)
            : base(sessionProfile)
        {
        }

        protected RegionHolder(RegionHolder<T> region)
            : base(region)
        {
        }

        public Point DescriptionLocation { get; set; }
        public bool DrawBase { get; set; } = true;

        public override Size Size
        {
            get => canv.Size;
            set => canv.Size = value;
        }
    }

    public class Canvas
    {
        public Size Size { get; set; } = new Size(300, 200);
        public int Bottom => Size.Height;
        public bool Border { get; set; }
        public Color BackColor { get; set; }
    }

    public class PaintEventOptions
    {
        public PaintEventOptions(Graphics graphics, Rectangle clipRectangle)
        {
            Graphics = new GraphicsHolder(graphics);
            ClipRectangle = clipRectangle;
        }

        public GraphicsHolder Graphics { get; }
        public Rectangle ClipRectangle { get; }
    }

    public class GraphicsHolder
    {
        private readonly object graphics;

        public GraphicsHolder(object graphics)
        {
            this.graphics = graphics;
        }

        public T Unwrap<T>() => (T)graphics;
    }

    /// <summary>The worksheet: its regions at their locations; it is their Parent.</summary>
    public class Worksheet
    {
        private readonly List<RegionBase> regions = new List<RegionBase>();

        public void Add(RegionBase region, Point location)
        {
            region.Parent = this;
            region.Location = location;
            regions.Add(region);
        }

        public IEnumerator<RegionBase> GetRegionsEnumerator() => regions.GetEnumerator();
    }
}
