/*
 * Reads no values from the tokenizer. Each draw computes the voltage difference again and prints
 * it centred at the midpoint, and the same value is offered as scope quantity 1, in volts.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Voltmeter: draws no current and shows the voltage of post 0 over post 1 between its
	/// leads.
	/// </summary>
	public class ProbeElm : CircuitElm
	{
		CircuitPoint _center;

		public ProbeElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
		}

		public override string DescriptionText {
			get { return "Measures the voltage between its two terminals."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Voltmeter"; }
		}

		public override int GetTypeId ()
		{
			return 'p';
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (32);
			_center = interpPoint (point1, point2, .5);
			setBbox (point1, point2, 8);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			var s = getShortUnitText (getVoltageDiff (), "V");
			g.SetFont (unitsFont);
			var fm = g.GetFontMetrics ();
			SetElementColor (g);
			// Shifting by half the text width and half its height centres the label on the
			// midpoint between the posts.
			g.DrawString (s, _center.X - fm.StringWidth (s) / 2, _center.Y - fm.Height / 2);
			drawPosts (g);
		}

		public override bool getConnection (int n1, int n2)
		{
			// Reports no path between any pair of its posts.
			return false;
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Voltmeter";
			arr [1] = "Vd = " + getVoltageText (getVoltageDiff ());
		}

		public override bool CanScope (int x)
		{
			return x == 1;
		}

		public override double getScopeValue (int x)
		{
			return getVoltageDiff ();
		}

		public override string getScopeUnits (int x)
		{
			return "V";
		}
	}
}
