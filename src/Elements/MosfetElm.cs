using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Enhancement MOSFET with the square law: gate at post 0 (point1), source at post 1 and drain
	/// at post 2, at point2 one grid step to either side. The channel is symmetric, so source and
	/// drain swap roles when the drain falls below the source. A p-channel device is the
	/// n-channel one with every voltage and current negated.
	/// </summary>
	public class MosfetElm : CircuitElm
	{
		protected const int FLAG_PNP = 1;
		// Keeps a channel that is off from leaving its nodes floating in the matrix.
		const double GMin = 1e-8;
		// Largest change of vgs and vds per Newton step.
		const double MaxGateStep = .5;
		const double MaxDrainStep = 2;
		protected const int PostOffset = 32;
		protected const int HalfChannel = 16;

		protected int _pnp;
		protected double _threshold;
		protected double _beta;
		double _lastVgs, _lastVds;
		double _ids;
		double _curcountD, _curcountS;

		protected CircuitPoint _source, _drain, _srcInner, _drnInner, _gateEnd;
		CircuitPoint _bodyEnd, _srcLead, _drnLead;
		CircuitPoint[] _gatePlate, _channel;
		Polygon _arrow;

		public MosfetElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			_pnp = IsFlagSet (FLAG_PNP) ? -1 : 1;
			// The defaults come from virtual methods, so the JFET can change them.
			_threshold = st.NextDouble (GetDefaultThreshold ());
			_beta = st.NextDouble (GetDefaultBeta ());
			noDiagonal = true;
		}

		public override string DescriptionText {
			get { return "Field-effect transistor whose channel conducts when the gate-source voltage passes its threshold."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/MOSFET"; }
		}

		protected virtual double GetDefaultThreshold ()
		{
			return 1.5;
		}

		protected virtual double GetDefaultBeta ()
		{
			return .02;
		}

		public override int GetTypeId ()
		{
			return 'f';
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_threshold) + " " + DV (_beta);
		}

		public override int getPostCount ()
		{
			return 3;
		}

		public override CircuitPoint getPost (int n)
		{
			return n == 0 ? point1 : n == 1 ? _source : _drain;
		}

		/// <summary>
		/// The gate is insulated; only source and drain conduct to each other.
		/// </summary>
		public override bool getConnection (int n1, int n2)
		{
			return n1 != 0 && n2 != 0;
		}

		public override bool nonLinear ()
		{
			return true;
		}

		public override void reset ()
		{
			base.reset ();
			_lastVgs = _lastVds = 0;
			_ids = 0;
			_curcountD = _curcountS = 0;
		}

		public override void stamp ()
		{
			Circuit.stampNonLinear (nodes [1]);
			Circuit.stampNonLinear (nodes [2]);
		}

		/// <summary>
		/// Channel current from drain to source for vds ≥ 0 and its derivatives: none below the
		/// threshold, the triode law below vds = vgs - vt and the square law above it.
		/// </summary>
		double ChannelCurrent (double vgs, double vds, out double gm, out double gds)
		{
			double vov = vgs - _threshold;
			double ids;
			if (vov <= 0) {
				ids = gm = gds = 0;
			} else if (vds < vov) {
				ids = _beta * (vov * vds - vds * vds / 2);
				gm = _beta * vds;
				gds = _beta * (vov - vds);
			} else {
				ids = _beta / 2 * vov * vov;
				gm = _beta * vov;
				gds = 0;
			}
			gds += GMin;
			return ids + GMin * vds;
		}

		public override void doStep ()
		{
			double vgs = _pnp * (volts [0] - volts [1]);
			double vds = _pnp * (volts [2] - volts [1]);
			if (Math.Abs (vgs - _lastVgs) > .01 || Math.Abs (vds - _lastVds) > .01)
				Circuit.converged = false;
			vgs = Math.Clamp (vgs, _lastVgs - MaxGateStep, _lastVgs + MaxGateStep);
			vds = Math.Clamp (vds, _lastVds - MaxDrainStep, _lastVds + MaxDrainStep);
			_lastVgs = vgs;
			_lastVds = vds;

			int d = nodes [2];
			int s = nodes [1];
			if (vds < 0) {
				// The drain is the lower end: it acts as the source.
				d = nodes [1];
				s = nodes [2];
				vgs -= vds;
				vds = -vds;
			}
			double gm, gds;
			double ids = ChannelCurrent (vgs, vds, out gm, out gds);
			double rs = _pnp * (ids - gm * vgs - gds * vds);
			Circuit.stampConductance (d, s, gds);
			Circuit.stampVCCurrentSource (d, s, nodes [0], s, gm);
			Circuit.stampCurrentSource (d, s, rs);
		}

		public override void calculateCurrent ()
		{
			double vgs = _pnp * (volts [0] - volts [1]);
			double vds = _pnp * (volts [2] - volts [1]);
			double gm, gds;
			if (vds < 0)
				_ids = -ChannelCurrent (vgs - vds, -vds, out gm, out gds);
			else
				_ids = ChannelCurrent (vgs, vds, out gm, out gds);
			_ids *= _pnp;
			current = _ids;
		}

		public override double getVoltageDiff ()
		{
			return volts [2] - volts [1];
		}

		public override double getPower ()
		{
			return _ids * (volts [2] - volts [1]);
		}

		public override bool CanScope (int x)
		{
			return x >= 1 && x <= 4;
		}

		public override double getScopeValue (int x)
		{
			switch (x) {
			case 1:
				return _ids;
			case 2:
				return volts [0] - volts [1];
			case 3:
				return volts [2] - volts [1];
			case 4:
				return getPower ();
			default:
				return 0;
			}
		}

		public override string getScopeUnits (int x)
		{
			return x == 1 ? "A" : x == 4 ? "W" : "V";
		}

		protected virtual string GetTitle ()
		{
			return (_pnp == -1 ? "P" : "N") + "-MOSFET";
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = GetTitle ();
			arr [1] = "Ids = " + getCurrentText (_ids);
			arr [2] = "Vgs = " + getVoltageText (volts [0] - volts [1]);
			arr [3] = "Vds = " + getVoltageText (volts [2] - volts [1]);
			arr [4] = "P = " + getUnitText (getPower (), "W");
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Threshold Voltage (V)", _pnp * _threshold);
			if (n == 1)
				return new EditInfo ("Beta (A/V²)", _beta) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0)
				_threshold = _pnp * ei.Value;
			if (n == 1 && ei.Value > 0)
				_beta = ei.Value;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// The drain sits on the left of the direction point1 to point2, the source on the
			// right; their leads run in from point2's column to the channel.
			_drain = interpPoint (point1, point2, 1, PostOffset);
			_source = interpPoint (point1, point2, 1, -PostOffset);
			_drnInner = interpPoint (point1, point2, 1, HalfChannel);
			_srcInner = interpPoint (point1, point2, 1, -HalfChannel);
			double fc = 1 - 14 / dn;
			double fg = 1 - 20 / dn;
			_gateEnd = interpPoint (point1, point2, fg);
			_gatePlate = newPointArray (2);
			interpPoint2 (point1, point2, _gatePlate [0], _gatePlate [1], fg, HalfChannel);
			_drnLead = interpPoint (point1, point2, fc, HalfChannel);
			_srcLead = interpPoint (point1, point2, fc, -HalfChannel);
			// Three channel segments: the channel is off until the gate turns it on.
			_channel = newPointArray (6);
			for (int i = 0; i < 3; i++) {
				interpPoint (point1, point2, _channel [i * 2], fc, -HalfChannel + i * 12);
				interpPoint (point1, point2, _channel [i * 2 + 1], fc, -HalfChannel + i * 12 + 8);
			}
			// The body runs from point2 to the channel; its arrow points into an n-channel device
			// and out of a p-channel one.
			_bodyEnd = interpPoint (point1, point2, fc);
			_arrow = _pnp == 1 ? calcArrow (point2, _bodyEnd, 8, 4) : calcArrow (_bodyEnd, point2, 8, 4);
			setBbox (point1, point2, PostOffset);
		}

		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, _gateEnd);
			drawThickLine (g, _gatePlate [0], _gatePlate [1]);
			setVoltageColor (g, volts [2]);
			drawThickLine (g, _drain, _drnInner);
			drawThickLine (g, _drnInner, _drnLead);
			setVoltageColor (g, volts [1]);
			drawThickLine (g, _source, _srcInner);
			drawThickLine (g, _srcInner, _srcLead);
			drawThickLine (g, _srcInner, point2);
			drawThickLine (g, point2, _bodyEnd);
			g.FillPolygon (_arrow);
			setVoltageColor (g, (volts [1] + volts [2]) / 2);
			setPowerColor (g, true);
			for (int i = 0; i < 3; i++)
				drawThickLine (g, _channel [i * 2], _channel [i * 2 + 1]);

			DrawChannelDots (g, _drnLead, _srcLead);
			drawPosts (g);
		}

		/// <summary>
		/// The channel current enters at the drain post and leaves at the source post.
		/// </summary>
		protected void DrawChannelDots (IGraphics g, CircuitPoint drainEnd, CircuitPoint sourceEnd)
		{
			_curcountD = updateDotCount (_ids, _curcountD);
			_curcountS = updateDotCount (-_ids, _curcountS);
			drawDots (g, _drain, _drnInner, _curcountD);
			drawDots (g, _drnInner, drainEnd, _curcountD);
			drawDots (g, _source, _srcInner, _curcountS);
			drawDots (g, _srcInner, sourceEnd, _curcountS);
		}
	}
}
