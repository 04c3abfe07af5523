using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Operational amplifier: inverting input at post 0, non-inverting input at post 1 (point1,
	/// one grid step to either side) and the output at post 2 (point2). The output is the input
	/// difference times the gain, held between the rails; it is driven from ground through a
	/// small output resistance, and Newton steps linearise the transfer around the last inputs.
	/// </summary>
	public class OpAmpElm : CircuitElm
	{
		// Conductance of the output stage (0.01 Ω).
		const double OutputConductance = 100;
		const int PostOffset = 32;
		const int HalfHeight = 48;

		protected double _maxOut;
		protected double _minOut;
		double _gain;
		double _lastOut;

		CircuitPoint _in1, _in2, _in1End, _in2End, _tip;
		CircuitPoint[] _minus, _plus;
		Polygon _triangle;

		public OpAmpElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: this (sim, xa, ya, xb, yb, f)
		{
			_maxOut = st.NextDouble (15);
			_minOut = st.NextDouble (-15);
			_gain = st.NextDouble (100000);
		}

		/// <summary>
		/// For subclasses that read their own values.
		/// </summary>
		protected OpAmpElm (CirSim sim, int xa, int ya, int xb, int yb, int f)
			: base (sim, xa, ya, xb, yb, f)
		{
			noDiagonal = true;
		}

		public override string DescriptionText {
			get { return "High-gain differential amplifier whose output is limited by its supply rails."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Operational_amplifier"; }
		}

		public override int GetTypeId ()
		{
			return 'a';
		}

		public override string dump ()
		{
			return base.dump () + " " + DumpValues ();
		}

		protected virtual string DumpValues ()
		{
			return DV (_maxOut) + " " + DV (_minOut) + " " + DV (_gain);
		}

		public override int getPostCount ()
		{
			return 3;
		}

		public override CircuitPoint getPost (int n)
		{
			return n == 0 ? _in1 : n == 1 ? _in2 : point2;
		}

		public override bool getConnection (int n1, int n2)
		{
			return false;
		}

		public override bool hasGroundConnection (int n)
		{
			return n == 2;
		}

		public override bool nonLinear ()
		{
			return true;
		}

		public override void reset ()
		{
			base.reset ();
			_lastOut = 0;
		}

		/// <summary>
		/// The output for input difference x, and its slope there.
		/// </summary>
		protected virtual double Transfer (double x, out double slope)
		{
			double v = _gain * x;
			if (v > _maxOut) {
				slope = 0;
				return _maxOut;
			}
			if (v < _minOut) {
				slope = 0;
				return _minOut;
			}
			slope = _gain;
			return v;
		}

		public override void stamp ()
		{
			Circuit.stampMatrix (nodes [2], nodes [2], OutputConductance);
			Circuit.stampNonLinear (nodes [2]);
		}

		/// <summary>
		/// The output stage injects G·(out + slope·(x - x0)) into the output node.
		/// </summary>
		public override void doStep ()
		{
			double x = volts [1] - volts [0];
			double slope;
			double v = Transfer (x, out slope);
			if (Math.Abs (v - _lastOut) > 1e-3)
				Circuit.converged = false;
			_lastOut = v;
			double g = OutputConductance * slope;
			Circuit.stampMatrix (nodes [2], nodes [1], -g);
			Circuit.stampMatrix (nodes [2], nodes [0], g);
			Circuit.stampRightSide (nodes [2], OutputConductance * (v - slope * x));
		}

		/// <summary>
		/// The current flows out of the output post.
		/// </summary>
		public override void calculateCurrent ()
		{
			double slope;
			current = OutputConductance * (Transfer (volts [1] - volts [0], out slope) - volts [2]);
		}

		public override double getVoltageDiff ()
		{
			return volts [2];
		}

		public override double getPower ()
		{
			return volts [2] * current;
		}

		public override bool CanScope (int x)
		{
			return x >= 1 && x <= 4;
		}

		public override double getScopeValue (int x)
		{
			switch (x) {
			case 1:
				return volts [1];
			case 2:
				return volts [0];
			case 3:
				return volts [2];
			case 4:
				return current;
			default:
				return 0;
			}
		}

		public override string getScopeUnits (int x)
		{
			return x == 4 ? "A" : "V";
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Op-Amp";
			arr [1] = "V+ = " + getVoltageText (volts [1]);
			arr [2] = "V- = " + getVoltageText (volts [0]);
			arr [3] = "Vout = " + getVoltageText (volts [2]);
			arr [4] = "Iout = " + getCurrentText (current);
			arr [5] = "range = " + getVoltageText (_minOut) + " to " + getVoltageText (_maxOut);
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Max Output (V)", _maxOut);
			if (n == 1)
				return new EditInfo ("Min Output (V)", _minOut);
			if (n == 2)
				return new EditInfo ("Gain", _gain) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0)
				_maxOut = ei.Value;
			if (n == 1)
				_minOut = ei.Value;
			if (n == 2 && ei.Value > 0)
				_gain = ei.Value;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// The triangle spans the middle half of the element; the inputs run in from point1's
			// column, the inverting one on the left of the direction point1 to point2.
			double fb = PostOffset / dn;
			double ft = 1 - PostOffset / dn;
			_in1 = interpPoint (point1, point2, 0, PostOffset);
			_in2 = interpPoint (point1, point2, 0, -PostOffset);
			_in1End = interpPoint (point1, point2, fb, PostOffset);
			_in2End = interpPoint (point1, point2, fb, -PostOffset);
			_tip = interpPoint (point1, point2, ft);
			var b1 = interpPoint (point1, point2, fb, -HalfHeight);
			var b2 = interpPoint (point1, point2, fb, HalfHeight);
			_triangle = createPolygon (b1, b2, _tip);
			// A minus sign and a plus sign just inside the base.
			double fs = (PostOffset + 12) / dn;
			_minus = newPointArray (2);
			interpPoint (point1, point2, _minus [0], fs - 5 / dn, PostOffset);
			interpPoint (point1, point2, _minus [1], fs + 5 / dn, PostOffset);
			_plus = newPointArray (4);
			interpPoint (point1, point2, _plus [0], fs - 5 / dn, -PostOffset);
			interpPoint (point1, point2, _plus [1], fs + 5 / dn, -PostOffset);
			interpPoint (point1, point2, _plus [2], fs, -PostOffset - 5);
			interpPoint (point1, point2, _plus [3], fs, -PostOffset + 5);
			setBbox (point1, point2, HalfHeight);
		}

		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, _in1, _in1End);
			setVoltageColor (g, volts [1]);
			drawThickLine (g, _in2, _in2End);
			setVoltageColor (g, volts [2]);
			drawThickLine (g, _tip, point2);
			SetElementColor (g);
			setPowerColor (g, true);
			g.DrawPolygon (_triangle, 3);
			drawThickLine (g, _minus [0], _minus [1]);
			drawThickLine (g, _plus [0], _plus [1]);
			drawThickLine (g, _plus [2], _plus [3]);
			updateDotCount ();
			drawDots (g, _tip, point2, curcount);
			drawPosts (g);
		}
	}
}
