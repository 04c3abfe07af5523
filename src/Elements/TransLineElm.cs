using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Lossless transmission line from end A (posts 0 and 1) to end B (posts 2 and 3), with posts
	/// 0 and 2 on one conductor. Each end is the line impedance in parallel with a source set by
	/// the wave v + Z0·i that left the other end one delay earlier.
	/// </summary>
	public class TransLineElm : CircuitElm
	{
		const int Width = 32;
		const int Segments = 16;

		double _delay, _impedance;
		double[] _waveA, _waveB;
		int _ptr;
		double _inA, _inB, _currentA, _currentB;
		double _curcountA, _curcountB;
		CircuitPoint[] _posts;

		public TransLineElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			_delay = st.NextDouble (1e-2);
			_impedance = st.NextDouble (75);
			noDiagonal = true;
		}

		public override string DescriptionText {
			get { return "Pair of conductors that carries a signal from one end to the other after a delay."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Transmission_line"; }
		}

		public override int GetTypeId ()
		{
			return 171;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_delay) + " " + DV (_impedance);
		}

		public override int getPostCount ()
		{
			return 4;
		}

		public override CircuitPoint getPost (int n)
		{
			return _posts [n];
		}

		public override int GetPostDirection (int n)
		{
			return base.GetPostDirection (n / 2);
		}

		/// <summary>
		/// The two ends are joined only through the delayed sources.
		/// </summary>
		public override bool getConnection (int n1, int n2)
		{
			return n1 / 2 == n2 / 2;
		}

		public override void reset ()
		{
			base.reset ();
			if (_waveA != null) {
				Array.Clear (_waveA, 0, _waveA.Length);
				Array.Clear (_waveB, 0, _waveB.Length);
			}
			_inA = _inB = _currentA = _currentB = 0;
		}

		public override void stamp ()
		{
			// The delay is a whole number of steps, at least one.
			int len = Math.Max (1, (int)Math.Round (_delay / Circuit.SimTimeStep));
			if (_waveA == null || _waveA.Length != len) {
				_waveA = new double[len];
				_waveB = new double[len];
				_ptr = 0;
			}
			Circuit.stampResistor (nodes [0], nodes [1], _impedance);
			Circuit.stampResistor (nodes [2], nodes [3], _impedance);
			for (int i = 0; i < 4; i++)
				Circuit.stampRightSide (nodes [i]);
		}

		/// <summary>
		/// Stores the waves that left both ends in the last step and takes those that arrive now.
		/// </summary>
		public override void startIteration ()
		{
			_waveA [_ptr] = volts [0] - volts [1] + _impedance * _currentA;
			_waveB [_ptr] = volts [2] - volts [3] + _impedance * _currentB;
			_ptr = (_ptr + 1) % _waveA.Length;
			_inA = _waveB [_ptr];
			_inB = _waveA [_ptr];
		}

		public override void doStep ()
		{
			Circuit.stampCurrentSource (nodes [0], nodes [1], -_inA / _impedance);
			Circuit.stampCurrentSource (nodes [2], nodes [3], -_inB / _impedance);
		}

		public override void calculateCurrent ()
		{
			// Currents into the line at posts 0 and 2.
			_currentA = (volts [0] - volts [1] - _inA) / _impedance;
			_currentB = (volts [2] - volts [3] - _inB) / _impedance;
			current = _currentA;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			_posts = new[] {
				point1, interpPoint (point1, point2, 0, -Width),
				point2, interpPoint (point1, point2, 1, -Width),
			};
			setBbox (point1, point2, Width);
		}

		/// <summary>
		/// The voltage between the conductors at fraction f of the way from A: half the wave from A
		/// that left f·delay ago plus half the wave from B that left (1-f)·delay ago.
		/// </summary>
		double VoltageAt (double f)
		{
			if (_waveA == null)
				return f < .5 ? volts [0] - volts [1] : volts [2] - volts [3];
			int len = _waveA.Length;
			// The newest wave is just before _ptr, the oldest at it.
			int ia = (_ptr - 1 - (int)(f * len) + 2 * len) % len;
			int ib = (_ptr - 1 - (int)((1 - f) * len) + 2 * len) % len;
			return (_waveA [ia] + _waveB [ib]) / 2;
		}

		protected override void draw (IGraphics g)
		{
			var top = interpPoint (_posts [0], _posts [1], .25);
			var topEnd = interpPoint (_posts [2], _posts [3], .25);
			var bottom = interpPoint (_posts [0], _posts [1], .75);
			var bottomEnd = interpPoint (_posts [2], _posts [3], .75);
			// Leads from the posts to the conductors.
			setVoltageColor (g, volts [0]);
			drawThickLine (g, _posts [0], top);
			setVoltageColor (g, volts [1]);
			drawThickLine (g, _posts [1], bottom);
			setVoltageColor (g, volts [2]);
			drawThickLine (g, _posts [2], topEnd);
			setVoltageColor (g, volts [3]);
			drawThickLine (g, _posts [3], bottomEnd);
			// The conductors, coloured by the travelling waves.
			for (int i = 0; i < Segments; i++) {
				double f0 = (double)i / Segments, f1 = (double)(i + 1) / Segments;
				double vb = volts [1] + (volts [3] - volts [1]) * (f0 + f1) / 2;
				setVoltageColor (g, vb + VoltageAt ((f0 + f1) / 2));
				drawThickLine (g, interpPoint (top, topEnd, f0), interpPoint (top, topEnd, f1));
				setVoltageColor (g, vb);
				drawThickLine (g, interpPoint (bottom, bottomEnd, f0), interpPoint (bottom, bottomEnd, f1));
			}
			_curcountA = updateDotCount (_currentA, _curcountA);
			_curcountB = updateDotCount (_currentB, _curcountB);
			drawDots (g, _posts [0], top, _curcountA);
			drawDots (g, bottom, _posts [1], _curcountA);
			drawDots (g, _posts [2], topEnd, _curcountB);
			drawDots (g, bottomEnd, _posts [3], _curcountB);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Transmission Line";
			arr [1] = "I = " + getCurrentDText (getCurrent ());
			arr [2] = "Vd = " + getVoltageDText (getVoltageDiff ());
			arr [3] = "Z0 = " + getUnitText (_impedance, "Ω");
			arr [4] = "Delay = " + getUnitText (_delay, "s");
			arr [5] = "I2 = " + getCurrentText (_currentB);
			arr [6] = "Vd2 = " + getVoltageText (volts [2] - volts [3]);
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Delay (s)", _delay) { IsPositive = true };
			if (n == 1)
				return new EditInfo ("Impedance (Ω)", _impedance) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0 && ei.Value > 0)
				_delay = ei.Value;
			if (n == 1 && ei.Value > 0)
				_impedance = ei.Value;
		}
	}
}
