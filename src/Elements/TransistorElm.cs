using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Bipolar junction transistor: base at post 0 (point1), collector at post 1 and emitter at
	/// post 2, both at point2 one grid step to either side. Ebers-Moll transport model; a PNP
	/// transistor is the NPN one with every voltage and current negated.
	/// </summary>
	public class TransistorElm : CircuitElm
	{
		const double VThermal = 0.025865;
		const double LeakageCurrent = 1e-13;
		const double ReverseBeta = 1;
		// Keeps a junction that is off from leaving its nodes floating in the matrix.
		const double GMin = 1e-12;
		const int PostOffset = 32;
		const int HalfBar = 16;
		static readonly double VCrit = VThermal * Math.Log (VThermal / (Math.Sqrt (2) * LeakageCurrent));

		int _pnp;
		double _beta;
		double _lastVbe, _lastVbc;
		// The collector and base currents of the last linearisation and their derivatives.
		double _ic0, _icBe, _icBc, _ib0, _ibBe, _ibBc;
		double _ic, _ib, _ie;
		double _curcountB, _curcountC, _curcountE;

		CircuitPoint _collector, _emitter, _barCenter, _colInner, _emInner, _colBar, _emBar;
		CircuitPoint[] _bar;
		Polygon _arrow;

		public TransistorElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			// 1 for NPN, -1 for PNP, then the current gain.
			_pnp = st.NextInt (1) < 0 ? -1 : 1;
			_beta = Math.Max (1, st.NextDouble (100));
			noDiagonal = true;
		}

		public override string DescriptionText {
			get { return "Three-terminal semiconductor device whose collector current is controlled by the current into its base."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Bipolar_junction_transistor"; }
		}

		public override int GetTypeId ()
		{
			return 't';
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_pnp) + " " + DV (_beta);
		}

		public override int getPostCount ()
		{
			return 3;
		}

		public override CircuitPoint getPost (int n)
		{
			return n == 0 ? point1 : n == 1 ? _collector : _emitter;
		}

		public override bool nonLinear ()
		{
			return true;
		}

		public override void reset ()
		{
			base.reset ();
			_lastVbe = _lastVbc = 0;
			_ic0 = _icBe = _icBc = _ib0 = _ibBe = _ibBc = 0;
			_ic = _ib = _ie = 0;
			_curcountB = _curcountC = _curcountE = 0;
		}

		public override void stamp ()
		{
			Circuit.stampNonLinear (nodes [0]);
			Circuit.stampNonLinear (nodes [1]);
			Circuit.stampNonLinear (nodes [2]);
		}

		public override void doStep ()
		{
			double vbe = _pnp * (volts [0] - volts [2]);
			double vbc = _pnp * (volts [0] - volts [1]);
			if (Math.Abs (vbe - _lastVbe) > .01 || Math.Abs (vbc - _lastVbc) > .01)
				Circuit.converged = false;
			double lbe = Diode.LimitJunction (vbe, _lastVbe, VCrit);
			double lbc = Diode.LimitJunction (vbc, _lastVbc, VCrit);
			if (lbe != vbe || lbc != vbc)
				Circuit.converged = false;
			_lastVbe = vbe = lbe;
			_lastVbc = vbc = lbc;

			double ebe = Math.Exp (vbe / VThermal);
			double ebc = Math.Exp (vbc / VThermal);
			double gbe = LeakageCurrent / VThermal * ebe;
			double gbc = LeakageCurrent / VThermal * ebc;
			double it = LeakageCurrent * (ebe - ebc);
			double ibe = LeakageCurrent / _beta * (ebe - 1) + GMin * vbe;
			double ibc = LeakageCurrent / ReverseBeta * (ebc - 1) + GMin * vbc;

			// Currents into the collector, base and emitter of an NPN transistor and their
			// derivatives with respect to vbe and vbc.
			_ic0 = it - ibc;
			_icBe = gbe;
			_icBc = -gbc - gbc / ReverseBeta - GMin;
			_ib0 = ibe + ibc;
			_ibBe = gbe / _beta + GMin;
			_ibBc = gbc / ReverseBeta + GMin;
			StampTerminal (nodes [1], _ic0, _icBe, _icBc, vbe, vbc);
			StampTerminal (nodes [0], _ib0, _ibBe, _ibBc, vbe, vbc);
			StampTerminal (nodes [2], -_ic0 - _ib0, -_icBe - _ibBe, -_icBc - _ibBc, vbe, vbc);
		}

		/// <summary>
		/// Linearises the current i0 into one terminal around (vbe, vbc): the row gets the
		/// derivatives on the base, emitter and collector columns and the rest on the right side.
		/// </summary>
		void StampTerminal (int n, double i0, double dbe, double dbc, double vbe, double vbc)
		{
			Circuit.stampMatrix (n, nodes [0], dbe + dbc);
			Circuit.stampMatrix (n, nodes [2], -dbe);
			Circuit.stampMatrix (n, nodes [1], -dbc);
			Circuit.stampRightSide (n, _pnp * (dbe * vbe + dbc * vbc - i0));
		}

		/// <summary>
		/// The currents of the linearised model, which the solved voltages satisfy exactly; the
		/// exponentials themselves are steep enough that the last small voltage change would
		/// still show.
		/// </summary>
		public override void calculateCurrent ()
		{
			double dbe = _pnp * (volts [0] - volts [2]) - _lastVbe;
			double dbc = _pnp * (volts [0] - volts [1]) - _lastVbc;
			_ic = _pnp * (_ic0 + _icBe * dbe + _icBc * dbc);
			_ib = _pnp * (_ib0 + _ibBe * dbe + _ibBc * dbc);
			_ie = -_ic - _ib;
			current = _ic;
		}

		public override double getPower ()
		{
			return volts [0] * _ib + volts [1] * _ic + volts [2] * _ie;
		}

		public override double getVoltageDiff ()
		{
			return volts [1] - volts [2];
		}

		public override bool CanScope (int x)
		{
			return x >= 1 && x <= 5;
		}

		public override double getScopeValue (int x)
		{
			switch (x) {
			case 1:
				return _ic;
			case 2:
				return _ib;
			case 3:
				return volts [0] - volts [2];
			case 4:
				return volts [1] - volts [2];
			case 5:
				return getPower ();
			default:
				return 0;
			}
		}

		public override string getScopeUnits (int x)
		{
			return x <= 2 ? "A" : x == 5 ? "W" : "V";
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = (_pnp == -1 ? "PNP" : "NPN") + " Transistor";
			arr [1] = "Ic = " + getCurrentText (_ic);
			arr [2] = "Ib = " + getCurrentText (_ib);
			arr [3] = "Vbe = " + getVoltageText (volts [0] - volts [2]);
			arr [4] = "Vce = " + getVoltageText (volts [1] - volts [2]);
			arr [5] = "P = " + getUnitText (getPower (), "W");
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Beta/hFE", _beta, 10, 1000, 10) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0 && ei.Value >= 1)
				_beta = ei.Value;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// The bar stands HalfBar before point2; the collector and emitter leads leave it
			// slanting out to point2's column and then run to their posts.
			double f = 1 - HalfBar / dn;
			_collector = interpPoint (point1, point2, 1, PostOffset);
			_emitter = interpPoint (point1, point2, 1, -PostOffset);
			_colInner = interpPoint (point1, point2, 1, HalfBar);
			_emInner = interpPoint (point1, point2, 1, -HalfBar);
			_barCenter = interpPoint (point1, point2, f);
			_bar = newPointArray (2);
			interpPoint2 (point1, point2, _bar [0], _bar [1], f, HalfBar);
			_colBar = interpPoint (point1, point2, f, HalfBar / 2);
			_emBar = interpPoint (point1, point2, f, -HalfBar / 2);
			// The arrow on the emitter points out of an NPN transistor and into a PNP one.
			_arrow = _pnp == 1 ? calcArrow (_emBar, _emInner, 8, 4) : calcArrow (_emInner, _emBar, 8, 4);
			setBbox (point1, point2, PostOffset);
		}

		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, _barCenter);
			setVoltageColor (g, volts [1]);
			drawThickLine (g, _collector, _colInner);
			drawThickLine (g, _colInner, _colBar);
			setVoltageColor (g, volts [2]);
			drawThickLine (g, _emitter, _emInner);
			drawThickLine (g, _emInner, _emBar);
			g.FillPolygon (_arrow);
			setVoltageColor (g, volts [0]);
			setPowerColor (g, true);
			drawThickLine (g, _bar [0], _bar [1]);

			// Each current runs from its post into the device.
			_curcountB = updateDotCount (_ib, _curcountB);
			_curcountC = updateDotCount (_ic, _curcountC);
			_curcountE = updateDotCount (_ie, _curcountE);
			drawDots (g, point1, _barCenter, _curcountB);
			drawDots (g, _collector, _colInner, _curcountC);
			drawDots (g, _colInner, _colBar, _curcountC);
			drawDots (g, _emitter, _emInner, _curcountE);
			drawDots (g, _emInner, _emBar, _curcountE);
			drawPosts (g);
		}
	}
}
