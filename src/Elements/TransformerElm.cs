using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Coupled windings on one core. The element spans a box from point1 to point2: the primary
	/// runs down its left side from post 0 to post 1, the secondary down its right side from
	/// post 2 to post 3, and the top ends are the dotted ones. The secondary has Ratio times the
	/// primary's turns.
	/// </summary>
	public class TransformerElm : CircuitElm
	{
		const int FLAG_BACK_EULER = 2;

		protected double _inductance, _ratio, _couplingCoef;
		protected CircuitPoint[] _posts;

		// Winding w runs from post _windings[2w] to post _windings[2w+1].
		int[] _windings;
		double[,] _g;
		double[] _currents, _curSources, _curcounts;

		public TransformerElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			_inductance = st.NextDouble (4);
			_ratio = st.NextDouble (1);
			_couplingCoef = st.NextDouble (.999);
			_windings = GetWindings ();
			int n = _windings.Length / 2;
			_currents = new double[n];
			_curSources = new double[n];
			_curcounts = new double[n];
		}

		public override string DescriptionText {
			get { return "Transfers energy between circuits by inductive coupling, stepping the voltage by its turns ratio."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Transformer"; }
		}

		public override int GetTypeId ()
		{
			return 84;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_inductance) + " " + DV (_ratio) + " " + DV (_couplingCoef);
		}

		protected virtual int[] GetWindings ()
		{
			return new[] { 0, 1, 2, 3 };
		}

		protected virtual double[] GetWindingInductances ()
		{
			return new[] { _inductance, _ratio * _ratio * _inductance };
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
			// Primary posts lead out to the left, secondary posts to the right.
			var p = _posts [n];
			var q = new CircuitPoint (n < 2 ? p.X + 1 : p.X - 1, p.Y);
			return q.DirectionTo (p);
		}

		/// <summary>
		/// The primary and the secondary are not joined.
		/// </summary>
		public override bool getConnection (int n1, int n2)
		{
			return (n1 < 2) == (n2 < 2);
		}

		public override void reset ()
		{
			base.reset ();
			for (int i = 0; i < _currents.Length; i++)
				_currents [i] = _curSources [i] = _curcounts [i] = 0;
		}

		double WindingVoltage (int w)
		{
			return volts [_windings [2 * w]] - volts [_windings [2 * w + 1]];
		}

		/// <summary>
		/// With the inductance matrix L (mutual terms k·sqrt(Li·Lj)), the winding currents are
		/// i = G v + source, where G is dt/2 L⁻¹ by the trapezoidal rule or dt L⁻¹ by backward
		/// Euler.
		/// </summary>
		public override void stamp ()
		{
			var ind = GetWindingInductances ();
			int n = ind.Length;
			var l = new double[n, n];
			for (int i = 0; i < n; i++)
				for (int j = 0; j < n; j++)
					l [i, j] = i == j ? ind [i] : _couplingCoef * Math.Sqrt (ind [i] * ind [j]);
			_g = Invert (l);
			double dt = IsFlagSet (FLAG_BACK_EULER) ? Circuit.SimTimeStep : Circuit.SimTimeStep / 2;
			for (int i = 0; i < n; i++) {
				for (int j = 0; j < n; j++) {
					_g [i, j] *= dt;
					Circuit.stampVCCurrentSource (nodes [_windings [2 * i]], nodes [_windings [2 * i + 1]],
						nodes [_windings [2 * j]], nodes [_windings [2 * j + 1]], _g [i, j]);
				}
			}
			for (int i = 0; i < getPostCount (); i++)
				Circuit.stampRightSide (nodes [i]);
		}

		/// <summary>
		/// Gauss-Jordan inverse of a small matrix.
		/// </summary>
		static double[,] Invert (double[,] a)
		{
			int n = a.GetLength (0);
			var m = (double[,])a.Clone ();
			var inv = new double[n, n];
			for (int i = 0; i < n; i++)
				inv [i, i] = 1;
			for (int c = 0; c < n; c++) {
				int p = c;
				for (int r = c + 1; r < n; r++)
					if (Math.Abs (m [r, c]) > Math.Abs (m [p, c]))
						p = r;
				for (int k = 0; k < n; k++) {
					double t = m [c, k];
					m [c, k] = m [p, k];
					m [p, k] = t;
					t = inv [c, k];
					inv [c, k] = inv [p, k];
					inv [p, k] = t;
				}
				double d = m [c, c];
				for (int k = 0; k < n; k++) {
					m [c, k] /= d;
					inv [c, k] /= d;
				}
				for (int r = 0; r < n; r++) {
					if (r == c)
						continue;
					double f = m [r, c];
					for (int k = 0; k < n; k++) {
						m [r, k] -= f * m [c, k];
						inv [r, k] -= f * inv [c, k];
					}
				}
			}
			return inv;
		}

		public override void startIteration ()
		{
			bool backEuler = IsFlagSet (FLAG_BACK_EULER);
			for (int i = 0; i < _currents.Length; i++) {
				double s = _currents [i];
				if (!backEuler)
					for (int j = 0; j < _currents.Length; j++)
						s += _g [i, j] * WindingVoltage (j);
				_curSources [i] = s;
			}
		}

		public override void doStep ()
		{
			for (int i = 0; i < _currents.Length; i++)
				Circuit.stampCurrentSource (nodes [_windings [2 * i]], nodes [_windings [2 * i + 1]], _curSources [i]);
		}

		public override void calculateCurrent ()
		{
			// Before the first stamp there is no conductance yet.
			if (_g == null)
				return;
			for (int i = 0; i < _currents.Length; i++) {
				double s = _curSources [i];
				for (int j = 0; j < _currents.Length; j++)
					s += _g [i, j] * WindingVoltage (j);
				_currents [i] = s;
			}
			current = _currents [0];
		}

		public override double getVoltageDiff ()
		{
			return WindingVoltage (0);
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			_posts = new[] {
				point1, new CircuitPoint (point1.X, point2.Y),
				new CircuitPoint (point2.X, point1.Y), point2,
			};
			setBbox (point1, point2, 0);
		}

		/// <summary>
		/// The coils bulge toward the middle of the box; the core is two lines between them.
		/// </summary>
		protected int CoilBulge (CircuitPoint a, CircuitPoint b, bool left)
		{
			// interpPoint puts a positive offset to the right of a→b.
			int s = Math.Sign (b.Y - a.Y) * Math.Sign (point2.X - point1.X);
			return (left ? 8 : -8) * (s == 0 ? 1 : s);
		}

		protected override void draw (IGraphics g)
		{
			for (int w = 0; w < _currents.Length; w++) {
				var a = _posts [_windings [2 * w]];
				var b = _posts [_windings [2 * w + 1]];
				drawCoil (g, CoilBulge (a, b, w == 0), a, b, volts [_windings [2 * w]], volts [_windings [2 * w + 1]]);
			}
			// Core
			SetElementColor (g);
			int cx = (point1.X + point2.X) / 2;
			int top = Math.Min (point1.Y, point2.Y) + 4;
			int bottom = Math.Max (point1.Y, point2.Y) - 4;
			g.DrawLine (cx - 2, top, cx - 2, bottom, 2);
			g.DrawLine (cx + 2, top, cx + 2, bottom, 2);
			// Polarity dots at the top ends.
			int ds = Math.Sign (point2.X - point1.X);
			int dys = Math.Sign (point2.Y - point1.Y);
			FillCircle (g, _posts [0].X + ds * 14, _posts [0].Y + dys * 6, 2);
			FillCircle (g, _posts [2].X - ds * 14, _posts [2].Y + dys * 6, 2);
			for (int w = 0; w < _currents.Length; w++) {
				_curcounts [w] = updateDotCount (_currents [w], _curcounts [w]);
				drawDots (g, _posts [_windings [2 * w]], _posts [_windings [2 * w + 1]], _curcounts [w]);
			}
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Transformer";
			arr [1] = "I = " + getCurrentDText (getCurrent ());
			arr [2] = "Vd = " + getVoltageDText (getVoltageDiff ());
			arr [3] = "L = " + getUnitText (_inductance, "H");
			arr [4] = "Ratio = 1:" + _ratio.ToString ("0.##");
			arr [5] = "I2 = " + getCurrentText (_currents [1]);
			arr [6] = "Vd2 = " + getVoltageText (volts [_windings [2]] - volts [_windings [_windings.Length - 1]]);
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Primary Inductance (H)", _inductance) { IsPositive = true };
			if (n == 1)
				return new EditInfo ("Ratio", _ratio) { IsPositive = true };
			if (n == 2)
				return new EditInfo ("Coupling Coefficient", _couplingCoef, 0, 1, .001);
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0 && ei.Value > 0)
				_inductance = ei.Value;
			if (n == 1 && ei.Value > 0)
				_ratio = ei.Value;
			// A coupling of 1 leaves the inductance matrix singular.
			if (n == 2 && ei.Value > 0 && ei.Value < 1)
				_couplingCoef = ei.Value;
		}
	}
}
