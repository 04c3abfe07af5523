using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Junction FET: the MOSFET's square law with a negative threshold (the pinch-off voltage),
	/// so the channel conducts at zero gate voltage, plus the gate-source junction as a diode.
	/// </summary>
	public class JfetElm : MosfetElm
	{
		readonly Diode _diode = new Diode ();
		CircuitPoint _channelCenter;
		CircuitPoint[] _channel, _leads;
		Polygon _gateArrow;

		public JfetElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
			// Forward drop at 1 A of a small-signal junction.
			_diode.setup (.805904783, 0);
		}

		public override string DescriptionText {
			get { return "Field-effect transistor whose channel is narrowed by reverse-biasing its gate junction."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/JFET"; }
		}

		protected override double GetDefaultThreshold ()
		{
			return -4;
		}

		/// <summary>
		/// With the default pinch-off of -4 V, the drain current at zero gate voltage is 10 mA.
		/// </summary>
		protected override double GetDefaultBeta ()
		{
			return .00125;
		}

		public override int GetTypeId ()
		{
			return 'j';
		}

		protected override string GetTitle ()
		{
			return (_pnp == -1 ? "P" : "N") + "-JFET";
		}

		/// <summary>
		/// The gate junction conducts to the source.
		/// </summary>
		public override bool getConnection (int n1, int n2)
		{
			return true;
		}

		public override void reset ()
		{
			base.reset ();
			_diode.reset ();
		}

		/// <summary>
		/// The junction's anode is the gate of an n-channel device and the source of a p-channel
		/// one.
		/// </summary>
		public override void stamp ()
		{
			base.stamp ();
			if (_pnp == 1)
				_diode.stamp (Circuit, nodes [0], nodes [1]);
			else
				_diode.stamp (Circuit, nodes [1], nodes [0]);
		}

		public override void doStep ()
		{
			base.doStep ();
			_diode.doStep (Circuit, _pnp * (volts [0] - volts [1]));
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			double fc = 1 - 10 / dn;
			_channelCenter = interpPoint (point1, point2, fc);
			_channel = newPointArray (2);
			interpPoint2 (point1, point2, _channel [0], _channel [1], fc, HalfChannel + 4);
			_leads = newPointArray (2);
			interpPoint (point1, point2, _leads [0], fc, HalfChannel);
			interpPoint (point1, point2, _leads [1], fc, -HalfChannel);
			// The gate arrow points into an n-channel and out of a p-channel.
			var gp = interpPoint (point1, point2, fc - 12 / dn);
			_gateArrow = _pnp == 1 ? calcArrow (point1, _channelCenter, 8, 4) : calcArrow (_channelCenter, gp, 8, 4);
		}

		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, _channelCenter);
			g.FillPolygon (_gateArrow);
			setVoltageColor (g, volts [2]);
			drawThickLine (g, _drain, _drnInner);
			drawThickLine (g, _drnInner, _leads [0]);
			setVoltageColor (g, volts [1]);
			drawThickLine (g, _source, _srcInner);
			drawThickLine (g, _srcInner, _leads [1]);
			setVoltageColor (g, (volts [1] + volts [2]) / 2);
			setPowerColor (g, true);
			drawThickLine (g, _channel [0], _channel [1]);
			DrawChannelDots (g, _leads [0], _leads [1]);
			drawPosts (g);
		}
	}
}
