/*
 * Provides the child region type for `Odesolve`: an evaluable region that defaults to 300×200,
 * copies the size of the region it is built from, and neither evaluates nor paints anything
 * itself.
 */
using SMath;
using SMath.Math;
using SMath.Manager;
using SMath.Math.Numeric;
using SMath.Controls;
using System.Drawing;

namespace ODESolvers
{
    public class RegionEval : RegionEvaluable
    {
        public RegionEval(SessionProfile sessionProfile)
            : base(sessionProfile)
        {
            Size = new Size(300, 200);
        }


        public RegionEval(RegionEvaluable region)
            : base(region)
        {
            Size = new Size(region.Size.Width, region.Size.Height);
        }

        public override RegionBase Clone()
        {
            return new RegionEval(this);
        }

        public override void OnEvaluation(Store store) { }
        

        public override void OnPaint(PaintEventOptions e)
        {
        }
    }
}
