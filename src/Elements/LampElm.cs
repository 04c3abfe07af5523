using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Incandescent lamp: a tungsten filament whose resistance rises with its temperature, which
	/// follows the power it takes with separate warm-up and cool-down times.
	/// </summary>
	public class LampElm : CircuitElm
	{
		const double RoomTemp = 300;
		// Filament temperature at the nominal power, in kelvin.
		const double NominalTemp = 2800;
		const int Radius = 16;

		double _nomPow, _nomV, _warmTime, _coolTime;
		double _temp = RoomTemp;
		double _resistance;
		CircuitPoint _center;
		CircuitPoint[] _cross;

		public LampElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			_nomPow = st.NextDouble (100);
			_nomV = st.NextDouble (120);
			_warmTime = st.NextDouble (.4);
			_coolTime = st.NextDouble (.4);
			_resistance = GetResistance ();
		}

		public override string DescriptionText {
			get { return "Electric light that glows when its filament is heated by the current through it."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Incandescent_light_bulb"; }
		}

		public override int GetTypeId ()
		{
			return 181;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_nomPow) + " " + DV (_nomV) + " " + DV (_warmTime) + " " + DV (_coolTime);
		}

		/// <summary>
		/// Tungsten resistivity grows about as T^1.2, so a cold filament has about a fifteenth of
		/// its hot resistance V²/P.
		/// </summary>
		double GetResistance ()
		{
			return _nomV * _nomV / _nomPow * Math.Pow (_temp / NominalTemp, 1.2);
		}

		public override bool nonLinear ()
		{
			return true;
		}

		public override void reset ()
		{
			base.reset ();
			_temp = RoomTemp;
			_resistance = GetResistance ();
		}

		public override void stamp ()
		{
			Circuit.stampNonLinear (nodes [0]);
			Circuit.stampNonLinear (nodes [1]);
		}

		/// <summary>
		/// The filament radiates, so at power P its steady temperature T satisfies T^4 - T0^4
		/// proportional to P; the temperature moves toward it with the warm-up or cool-down time.
		/// </summary>
		public override void startIteration ()
		{
			double p = Math.Abs (getPower ());
			double t0 = RoomTemp * RoomTemp * RoomTemp * RoomTemp;
			double tn = NominalTemp * NominalTemp * NominalTemp * NominalTemp;
			double target = Math.Pow (t0 + (tn - t0) * p / _nomPow, .25);
			double tau = target > _temp ? _warmTime : _coolTime;
			_temp += (target - _temp) * (1 - Math.Exp (-Circuit.SimTimeStep / tau));
			_resistance = GetResistance ();
		}

		public override void doStep ()
		{
			Circuit.stampResistor (nodes [0], nodes [1], _resistance);
		}

		public override void calculateCurrent ()
		{
			current = (volts [0] - volts [1]) / _resistance;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (2 * Radius);
			_center = interpPoint (point1, point2, .5);
			// The cross inside the bulb.
			double f = 11.0 / (2 * Radius);
			_cross = newPointArray (4);
			interpPoint2 (lead1, lead2, _cross [0], _cross [1], .5 - f, 11);
			interpPoint2 (lead1, lead2, _cross [2], _cross [3], .5 + f, 11);
			setBbox (point1, point2, Radius);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			// Glows from the fill colour through red to yellowish white as the filament heats.
			double w = Math.Max (0, Math.Min (1, (_temp - 800) / (NominalTemp - 800)));
			var c = Circuit.Theme.ElementFillColor;
			int r = (int)(c.Red + (255 - c.Red) * Math.Min (1, w * 2));
			int gr = (int)(c.Green + (255 - c.Green) * w);
			int b = (int)(c.Blue + (200 - c.Blue) * Math.Max (0, w * 2 - 1));
			g.SetColor (new Color (r, gr, b));
			FillCircle (g, _center.X, _center.Y, Radius);
			setVoltageColor (g, (volts [0] + volts [1]) / 2);
			setPowerColor (g, true);
			drawThickLine (g, _cross [0], _cross [3]);
			drawThickLine (g, _cross [1], _cross [2]);
			SetElementColor (g);
			drawThickCircle (g, _center.X, _center.Y, Radius);
			doDots (g);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Lamp";
			getBasicInfo (arr);
			arr [3] = "R = " + getUnitText (_resistance, "Ω");
			arr [4] = "P = " + getUnitText (getPower (), "W");
			arr [5] = "T = " + (int)_temp + " K";
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Nominal Power (W)", _nomPow) { IsPositive = true };
			if (n == 1)
				return new EditInfo ("Nominal Voltage (V)", _nomV) { IsPositive = true };
			if (n == 2)
				return new EditInfo ("Warmup Time (s)", _warmTime) { IsPositive = true };
			if (n == 3)
				return new EditInfo ("Cooldown Time (s)", _coolTime) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			// Zero would divide by zero in the model, so it leaves the value unchanged.
			if (ei.Value <= 0)
				return;
			if (n == 0)
				_nomPow = ei.Value;
			if (n == 1)
				_nomV = ei.Value;
			if (n == 2)
				_warmTime = ei.Value;
			if (n == 3)
				_coolTime = ei.Value;
			_resistance = GetResistance ();
		}
	}
}
