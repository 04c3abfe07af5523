using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A voltage source from ground to its single post at point1. It is drawn as a line ending in
	/// a bar, with its title beyond the bar at point2.
	/// </summary>
	public class RailElm : VoltageElm
	{
		protected CircuitPoint _cap0, _cap1;

		public RailElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
			DrawsSquarePost0 = false;
		}

		public override string DescriptionText {
			get { return "Voltage source with its negative terminal connected to ground."; }
		}

		public override int GetTypeId ()
		{
			return 'R';
		}

		public override bool IsPolarityReversible {
			get { return false; }
		}

		public override int getPostCount ()
		{
			return 1;
		}

		public override bool hasGroundConnection (int n1)
		{
			return true;
		}

		public override double getVoltageDiff ()
		{
			return volts [0];
		}

		public override void stamp ()
		{
			ParseExpression ();
			if (waveform == (int)WaveType.DC)
				Circuit.stampVoltageSource (0, nodes [0], voltSource, getVoltage ());
			else
				Circuit.stampVoltageSource (0, nodes [0], voltSource);
		}

		public override void doStep ()
		{
			if (waveform != (int)WaveType.DC)
				Circuit.updateVoltageSource (0, nodes [0], voltSource, getVoltage ());
		}

		/// <summary>
		/// The line runs from the post to a 20-pixel bar 16 pixels short of point2, where the
		/// title is centred.
		/// </summary>
		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			double f = 1 - 16 / dn;
			lead1 = point1;
			lead2 = interpPoint (point1, point2, f);
			_cap0 = new CircuitPoint ();
			_cap1 = new CircuitPoint ();
			interpPoint2 (point1, point2, _cap0, _cap1, f, 10);
			setBbox (point1, point2, 16);
		}

		/// <summary>
		/// The voltage for a DC rail, else the waveform's name.
		/// </summary>
		protected virtual string GetTitle ()
		{
			switch ((WaveType)waveform) {
			case WaveType.DC:
				return getShortUnitText (maxValue, "V");
			case WaveType.AC:
				return "AC";
			case WaveType.SQUARE:
				return "Square";
			case WaveType.TRIANGLE:
				return "Triangle";
			case WaveType.SAWTOOTH:
				return "Sawtooth";
			case WaveType.PULSE:
				return "Pulse";
			default:
				return "v(t)";
			}
		}

		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, lead2);
			drawThickLine (g, _cap0, _cap1);
			var s = GetTitle ();
			g.SetFont (unitsFont);
			var fm = g.GetFontMetrics ();
			SetElementColor (g);
			g.DrawString (s, point2.X - fm.StringWidth (s) / 2, point2.Y - fm.Height / 2);
			updateDotCount ();
			drawDots (g, point1, lead2, curcount);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			base.getInfo (arr);
			arr [0] = waveform == (int)WaveType.DC ? "Voltage Rail" : "Rail: " + GetTitle ();
		}
	}
}
