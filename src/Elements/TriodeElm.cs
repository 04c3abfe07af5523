/*
 * Simulates a vacuum triode as a nonlinear element of the circuit solver. On each solver iteration
 * doStep reads the grid-cathode and plate-cathode voltages, limits how far they may move from the
 * previous iteration and stamps linearised plate and grid branches around that point. The _last
 * voltage fields carry this state between iterations, and reset clears them. calculateCurrent
 * applies the same power law to the solved voltages, and those currents feed the power, scope,
 * info and dot animation. getPost and draw use the points that UpdatePoints computes.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Vacuum triode: plate at post 0 and cathode at post 2, one grid step to either side of
	/// point2, and the grid at post 1 (point1). The plate current follows the three-halves power
	/// law of the effective voltage vgk + vpk / μ; a positive grid draws current the same way.
	/// </summary>
	public class TriodeElm : CircuitElm
	{
		// Keeps a tube that is cut off from leaving its nodes floating in the matrix.
		const double GMin = 1e-9;
		// Largest change of the grid and plate voltages per Newton step.
		const double MaxGridStep = 1;
		const double MaxPlateStep = 20;
		const int PostOffset = 32;
		const int Radius = 24;

		double _mu;
		double _kg;
		double _lastVgk, _lastVpk;
		double _ip, _ig;
		double _curcountP, _curcountG, _curcountK;

		CircuitPoint _plate, _cathode, _gridEnd, _plateInner, _cathodeInner;
		CircuitPoint[] _plateBar, _cathodeBar, _gridDashes;

		public TriodeElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			// The parameters are read in the order dump writes them, μ and then perveance; the
			// defaults are used when a token is missing.
			_mu = st.NextDouble (93);
			_kg = st.NextDouble (.002);
			noDiagonal = true;
		}

		public override string DescriptionText {
			get { return "Vacuum tube whose grid voltage controls the electron current from cathode to plate."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Triode"; }
		}

		public override int GetTypeId ()
		{
			return 173;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_mu) + " " + DV (_kg);
		}

		public override int getPostCount ()
		{
			return 3;
		}

		public override CircuitPoint getPost (int n)
		{
			// Post order is plate, grid, cathode, matching nodes 0, 1 and 2 in doStep.
			return n == 0 ? _plate : n == 1 ? point1 : _cathode;
		}

		public override bool nonLinear ()
		{
			return true;
		}

		public override void reset ()
		{
			base.reset ();
			_lastVgk = _lastVpk = 0;
			_ip = _ig = 0;
			_curcountP = _curcountG = _curcountK = 0;
		}

		public override void stamp ()
		{
			Circuit.stampNonLinear (nodes [0]);
			Circuit.stampNonLinear (nodes [1]);
			Circuit.stampNonLinear (nodes [2]);
		}

		/// <summary>
		/// k · v^1.5 for v > 0, else nothing, and its derivative.
		/// </summary>
		static double PowerLaw (double k, double v, out double dv)
		{
			// At or below zero the law gives no current and no slope; the callers add GMin so a
			// cut-off tube still stamps a conductance.
			if (v <= 0) {
				dv = 0;
				return 0;
			}
			double r = Math.Sqrt (v);
			// The square root serves both the current and its derivative: k = 0.002 and v = 100
			// give r = 10, a current of 2 A and a slope of 0.03 A/V.
			dv = 1.5 * k * r;
			return k * v * r;
		}

		public override void doStep ()
		{
			double vgk = volts [1] - volts [2];
			double vpk = volts [0] - volts [2];
			// A move of more than 10 mV from the last iteration means the solver must run another
			// pass.
			if (Math.Abs (vgk - _lastVgk) > .01 || Math.Abs (vpk - _lastVpk) > .01)
				Circuit.converged = false;
			// Each Newton step is clamped: a last vgk of -2 V and a solved 5 V give -1 V. The
			// clamped values are stored, so the next iteration starts from them.
			vgk = Math.Clamp (vgk, _lastVgk - MaxGridStep, _lastVgk + MaxGridStep);
			vpk = Math.Clamp (vpk, _lastVpk - MaxPlateStep, _lastVpk + MaxPlateStep);
			_lastVgk = vgk;
			_lastVpk = vpk;

			int np = nodes [0], ng = nodes [1], nk = nodes [2];
			double de;
			// The effective voltage is vgk + vpk/μ, so de is the slope with respect to vgk and
			// de/μ the slope with respect to vpk.
			double ip = PowerLaw (_kg, vgk + vpk / _mu, out de) + GMin * vpk;
			double gm = de;
			double gp = de / _mu + GMin;
			Circuit.stampConductance (np, nk, gp);
			Circuit.stampVCCurrentSource (np, nk, ng, nk, gm);
			// The offset makes the linear model give exactly ip at the clamped operating point,
			// since gm·vgk + gp·vpk is subtracted here and added back by the stamped branches.
			Circuit.stampCurrentSource (np, nk, ip - gm * vgk - gp * vpk);

			double gg;
			// Grid current follows the same law on vgk alone, so it flows only while the grid is
			// above the cathode.
			double ig = PowerLaw (_kg, vgk, out gg) + GMin * vgk;
			gg += GMin;
			Circuit.stampConductance (ng, nk, gg);
			Circuit.stampCurrentSource (ng, nk, ig - gg * vgk);
		}

		public override void calculateCurrent ()
		{
			double vgk = volts [1] - volts [2];
			double vpk = volts [0] - volts [2];
			double d;
			// No step clamping here; the solved voltages are used as they are.
			_ip = PowerLaw (_kg, vgk + vpk / _mu, out d) + GMin * vpk;
			_ig = PowerLaw (_kg, vgk, out d) + GMin * vgk;
			current = _ip;
		}

		public override double getVoltageDiff ()
		{
			return volts [0] - volts [2];
		}

		public override double getPower ()
		{
			return (volts [0] - volts [2]) * _ip + (volts [1] - volts [2]) * _ig;
		}

		public override bool CanScope (int x)
		{
			return x >= 1 && x <= 4;
		}

		public override double getScopeValue (int x)
		{
			switch (x) {
			case 1:
				return _ip;
			case 2:
				return _ig;
			case 3:
				return volts [0] - volts [2];
			case 4:
				return volts [1] - volts [2];
			default:
				return 0;
			}
		}

		public override string getScopeUnits (int x)
		{
			return x <= 2 ? "A" : "V";
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Triode";
			arr [1] = "Ip = " + getCurrentText (_ip);
			arr [2] = "Ig = " + getCurrentText (_ig);
			arr [3] = "Vpk = " + getVoltageText (volts [0] - volts [2]);
			arr [4] = "Vgk = " + getVoltageText (volts [1] - volts [2]);
			arr [5] = "P = " + getUnitText (getPower (), "W");
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Amplification Factor μ", _mu) { IsPositive = true };
			if (n == 1)
				return new EditInfo ("Perveance (A/V^1.5)", _kg) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			// Zero and negative entries are ignored for both fields.
			if (ei.Value <= 0)
				return;
			if (n == 0)
				_mu = ei.Value;
			if (n == 1)
				_kg = ei.Value;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// The envelope is centred on point2; plate and cathode bars lie across it on either
			// side of the dashed grid, with the plate on the left of the direction point1 to
			// point2.
			double fa = 10 / dn;
			// fa is 10 pixels as a fraction of the element length dn, so the bars and grid dashes
			// span 10 pixels on either side of point2 along the axis.
			_plate = interpPoint (point1, point2, 1, PostOffset);
			_cathode = interpPoint (point1, point2, 1, -PostOffset);
			_plateInner = interpPoint (point1, point2, 1, 12);
			_cathodeInner = interpPoint (point1, point2, 1, -12);
			_plateBar = new [] { interpPoint (point1, point2, 1 - fa, 12), interpPoint (point1, point2, 1 + fa, 12) };
			_cathodeBar = new [] { interpPoint (point1, point2, 1 - fa, -12), interpPoint (point1, point2, 1 + fa, -12) };
			_gridEnd = interpPoint (point1, point2, 1 - fa);
			_gridDashes = new [] {
				interpPoint (point1, point2, 1 - fa / 3), interpPoint (point1, point2, 1 + fa / 3),
				interpPoint (point1, point2, 1 + 2 * fa / 3), interpPoint (point1, point2, 1 + fa)
			};
			// The box reaches Radius beyond point2 so the whole envelope circle is inside it.
			setBbox (point1, interpPoint (point1, point2, 1 + Radius / dn), PostOffset);
		}

		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, _plate, _plateInner);
			drawThickLine (g, _plateBar [0], _plateBar [1]);
			setVoltageColor (g, volts [1]);
			drawThickLine (g, point1, _gridEnd);
			drawThickLine (g, _gridDashes [0], _gridDashes [1]);
			drawThickLine (g, _gridDashes [2], _gridDashes [3]);
			setVoltageColor (g, volts [2]);
			drawThickLine (g, _cathode, _cathodeInner);
			drawThickLine (g, _cathodeBar [0], _cathodeBar [1]);
			SetElementColor (g);
			setPowerColor (g, true);
			drawThickCircle (g, point2.X, point2.Y, Radius);

			_curcountP = updateDotCount (_ip, _curcountP);
			_curcountG = updateDotCount (_ig, _curcountG);
			// The cathode carries the plate and grid currents together, negated because it flows
			// out of the device.
			_curcountK = updateDotCount (-_ip - _ig, _curcountK);
			drawDots (g, _plate, _plateInner, _curcountP);
			drawDots (g, point1, _gridEnd, _curcountG);
			drawDots (g, _cathode, _cathodeInner, _curcountK);
			drawPosts (g);
		}
	}
}
