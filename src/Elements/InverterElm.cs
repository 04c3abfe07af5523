using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Logic NOT: the input is post 0 and the output, post 1, is a voltage source to ground at
	/// 5 V while the input is low and 0 V while it is high.
	/// </summary>
	public class InverterElm : CircuitElm
	{
		CircuitPoint pcircle;
		Polygon gatePoly;

		public InverterElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			noDiagonal = true;
		}

		public override string DescriptionText {
			get { return "Logic gate which implements logical negation."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Inverter_(logic_gate)"; }
		}

		public override int GetTypeId ()
		{
			return 'I';
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			int hs = Circuit.GridSize * 3 / 4;
			int ww = hs;
			if (ww > dn / 2)
				ww = (int)(dn / 2);
			// The triangle runs from lead1 to its tip at ww past the middle; the bubble fills the
			// next 12 pixels and the output lead starts after it.
			lead1 = interpPoint (point1, point2, .5 - ww / dn);
			var tip = interpPoint (point1, point2, .5 + ww / dn);
			pcircle = interpPoint (point1, point2, .5 + (ww + 6) / dn);
			lead2 = interpPoint (point1, point2, .5 + (ww + 12) / dn);
			var triPoints = newPointArray (3);
			interpPoint2 (lead1, tip, triPoints [0], triPoints [1], 0, hs);
			triPoints [2] = tip;
			gatePoly = createPolygon (triPoints);
			setBbox (point1, point2, hs);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			SetElementColor (g);
			g.DrawPolygon (gatePoly, 3);
			g.DrawOval (pcircle.X - 6, pcircle.Y - 6, 12, 12, 2);
			updateDotCount ();
			drawDots (g, lead2, point2, curcount);
			drawPosts (g);
		}

		public override int getVoltageSourceCount ()
		{
			return 1;
		}

		public override void stamp ()
		{
			Circuit.stampVoltageSource (0, nodes [1], voltSource);
		}

		public override void doStep ()
		{
			Circuit.updateVoltageSource (0, nodes [1], voltSource, volts [0] > 2.5 ? 0 : 5);
		}

		public override bool getConnection (int n1, int n2)
		{
			return false;
		}

		public override bool hasGroundConnection (int n1)
		{
			return n1 == 1;
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Inverter";
			arr [1] = "Vi = " + getVoltageText (volts [0]);
			arr [2] = "Vo = " + getVoltageText (volts [1]);
		}
	}
}
