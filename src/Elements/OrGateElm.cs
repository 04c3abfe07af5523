using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// OR gate; also the shape of the NOR and XOR gates. The back of the body is a curve bowed
	/// into it and the sides curve in to meet at the tip; the XOR gate gets a second back curve.
	/// </summary>
	public class OrGateElm : GateElm
	{
		CircuitPoint[] linePoints;

		public OrGateElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
		}

		public override string DescriptionText {
			get { return "Logic gate which implements logical disjunction."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Or_gate"; }
		}

		/// <summary>
		/// Fraction of the body length by which the back curve bows in at half-height offset y.
		/// </summary>
		double BackCurve (double y)
		{
			var r = y / hs2;
			return .15 * (1 - r * r);
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// Points 0 to 10 run along one side from the back corner to the tip, 11 to 20 back
			// along the other side, and 21 to 29 up the back curve.
			var ps1 = new CircuitPoint[30];
			int i;
			for (i = 0; i <= 10; i++) {
				var t = i * .1;
				ps1 [i] = interpPoint (lead1, lead2, t, hs2 * (1 - t * t));
			}
			for (i = 9; i >= 0; i--) {
				var t = i * .1;
				ps1 [20 - i] = interpPoint (lead1, lead2, t, -hs2 * (1 - t * t));
			}
			for (i = 1; i <= 9; i++) {
				var y = -hs2 + i * hs2 * .2;
				ps1 [20 + i] = interpPoint (lead1, lead2, BackCurve (y), y);
			}
			// The inputs end on the back curve.
			for (i = 0; i != inputCount; i++)
				inGates [i] = interpPoint (lead1, lead2, BackCurve (inputOffset (i)), inputOffset (i));
			if (this is XorGateElm) {
				linePoints = new CircuitPoint[11];
				for (i = 0; i <= 10; i++) {
					var y = -hs2 + i * hs2 * .2;
					linePoints [i] = interpPoint (lead1, lead2, BackCurve (y) - .15, y);
				}
			} else
				linePoints = null;
			if (isInverting ()) {
				pcircle = interpPoint (point1, point2, .5 + (ww + 6) / dn);
				lead2 = interpPoint (point1, point2, .5 + (ww + 12) / dn);
			}
			gatePoly = createPolygon (ps1);
		}

		protected override void draw (IGraphics g)
		{
			base.draw (g);
			if (linePoints != null) {
				SetElementColor (g);
				for (var i = 0; i != 10; i++)
					drawThickLine (g, linePoints [i], linePoints [i + 1]);
			}
		}

		protected override string getGateName ()
		{
			return "OR Gate";
		}

		protected override bool calcFunction ()
		{
			var f = false;
			for (var i = 0; i != inputCount; i++)
				f |= getInput (i);
			return f;
		}

		public override int GetTypeId ()
		{
			return 152;
		}
	}
}
