using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Ties its single post at point1 to the ground node through a 0 V source, so the current into
	/// ground can be read. The symbol is drawn at point2.
	/// </summary>
	public class GroundElm : CircuitElm
	{
		public GroundElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
		}

		public override string DescriptionText {
			get { return "Reference point from which all voltages are measured."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Ground_(electricity)"; }
		}

		public override int GetTypeId ()
		{
			return 'g';
		}

		public override int getPostCount ()
		{
			return 1;
		}

		public override int getVoltageSourceCount ()
		{
			return 1;
		}

		public override bool hasGroundConnection (int n1)
		{
			return true;
		}

		public override void stamp ()
		{
			Circuit.stampVoltageSource (0, nodes [0], voltSource, 0);
		}

		/// <summary>
		/// The source current flows from ground into the post, so it is negated to give the
		/// current flowing into ground.
		/// </summary>
		public override void setCurrent (int x, double c)
		{
			current = -c;
		}

		public override double getVoltageDiff ()
		{
			return 0;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			setBbox (point1, point2, 11);
		}

		/// <summary>
		/// A line to point2 and three bars below it, 20, 12 and 4 pixels wide, 5 pixels apart.
		/// </summary>
		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, 0);
			drawThickLine (g, point1, point2);
			var ps1 = new CircuitPoint ();
			var ps2 = new CircuitPoint ();
			for (var i = 0; i != 3; i++) {
				int a = 10 - i * 4;
				int b = i * 5;
				interpPoint2 (point1, point2, ps1, ps2, 1 + b / dn, a);
				drawThickLine (g, ps1, ps2);
			}
			doDots (g);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Ground";
			arr [1] = "I = " + getCurrentText (getCurrent ());
		}

		public override bool CanScope (int x)
		{
			return x == 1;
		}
	}
}
