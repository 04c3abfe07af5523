using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Seven-segment display: each of the inputs a to g lights its segment while high.
	/// </summary>
	public class SevenSegElm : ChipElm
	{
		public SevenSegElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
		}

		public override string DescriptionText {
			get { return "Display of seven bar segments that shows a digit."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Seven-segment_display"; }
		}

		public override string getChipName ()
		{
			return "7-Segment Display";
		}

		public override int GetTypeId ()
		{
			return 157;
		}

		protected override void CreatePins ()
		{
			sizeX = 4;
			sizeY = 7;
			pins = new Pin[7];
			for (var i = 0; i != 7; i++)
				pins [i] = new Pin (i, SIDE_W, ((char)('a' + i)).ToString ());
		}

		protected override void draw (IGraphics g)
		{
			base.draw (g);
			// The digit sits right of the pin labels, centred on the box's height; segments are
			// shortened at their ends so they do not touch.
			int xl = point1.X + cspc + 16;
			int xr = xl + 40;
			int ym = point1.Y + 3 * cspc;
			int yt = ym - 56;
			int yb = ym + 56;
			int s = 5;
			drawSegment (g, 0, xl + s, yt, xr - s, yt);
			drawSegment (g, 1, xr, yt + s, xr, ym - s);
			drawSegment (g, 2, xr, ym + s, xr, yb - s);
			drawSegment (g, 3, xl + s, yb, xr - s, yb);
			drawSegment (g, 4, xl, ym + s, xl, yb - s);
			drawSegment (g, 5, xl, yt + s, xl, ym - s);
			drawSegment (g, 6, xl + s, ym, xr - s, ym);
		}

		void drawSegment (IGraphics g, int n, int x1, int y1, int x2, int y2)
		{
			g.SetColor (pins [n].value ? Colors.Red : Colors.Gray);
			g.DrawLine (x1, y1, x2, y2, 6);
		}
	}
}
