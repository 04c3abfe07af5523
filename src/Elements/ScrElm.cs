using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Silicon controlled rectifier: anode at post 0, cathode at post 1 and gate at post 2, one
	/// grid step beside the cathode. The anode junction (a diode to internal node 3) reaches the
	/// cathode through the device's channel, which blocks until the gate current passes the
	/// trigger current and then stays on while the anode current is above the holding current.
	/// The gate meets the cathode through its own junction and a resistor.
	/// </summary>
	public class ScrElm : CircuitElm
	{
		const double OnResistance = .01;
		const double OffResistance = 1e8;
		const double ForwardDrop = .805904783;
		const int HalfSize = 8;
		const int GateOffset = 32;

		readonly Diode _diode = new Diode ();
		readonly Diode _gateDiode = new Diode ();
		double _triggerCurrent;
		double _holdingCurrent;
		double _gateResistance;
		bool _on;
		double _ia, _ig;
		double _curcountA, _curcountG;

		CircuitPoint _gate, _gateCorner;
		CircuitPoint[] _cathode;
		Polygon _poly;

		public ScrElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			_triggerCurrent = st.NextDouble (.01);
			_holdingCurrent = st.NextDouble (.005);
			_gateResistance = st.NextDouble (1000);
			_diode.setup (ForwardDrop, 0);
			_gateDiode.setup (ForwardDrop, 0);
		}

		public override string DescriptionText {
			get { return "Four-layer semiconductor switch that a gate current turns on and that stays on until its current falls below the holding current."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Silicon-controlled_rectifier"; }
		}

		public override int GetTypeId ()
		{
			return 177;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_triggerCurrent) + " " + DV (_holdingCurrent) + " " + DV (_gateResistance);
		}

		public override int getPostCount ()
		{
			return 3;
		}

		public override int getInternalNodeCount ()
		{
			return 1;
		}

		public override CircuitPoint getPost (int n)
		{
			return n == 0 ? point1 : n == 1 ? point2 : _gate;
		}

		public override bool nonLinear ()
		{
			return true;
		}

		public override void reset ()
		{
			base.reset ();
			_diode.reset ();
			_gateDiode.reset ();
			_on = false;
			_ia = _ig = 0;
			_curcountA = _curcountG = 0;
		}

		public override void stamp ()
		{
			_diode.stamp (Circuit, nodes [0], nodes [3]);
			_gateDiode.stamp (Circuit, nodes [2], nodes [1]);
			Circuit.stampResistor (nodes [2], nodes [1], _gateResistance);
		}

		/// <summary>
		/// The state for this step follows the currents of the last one.
		/// </summary>
		public override void startIteration ()
		{
			if (_ig > _triggerCurrent)
				_on = true;
			else if (_ia < _holdingCurrent)
				_on = false;
		}

		public override void doStep ()
		{
			_diode.doStep (Circuit, volts [0] - volts [3]);
			_gateDiode.doStep (Circuit, volts [2] - volts [1]);
			Circuit.stampResistor (nodes [3], nodes [1], _on ? OnResistance : OffResistance);
		}

		public override void calculateCurrent ()
		{
			_ia = _diode.calculateCurrent (volts [0] - volts [3]);
			double vgk = volts [2] - volts [1];
			_ig = _gateDiode.calculateCurrent (vgk) + vgk / _gateResistance;
			current = _ia;
		}

		public override double getPower ()
		{
			return (volts [0] - volts [1]) * _ia + (volts [2] - volts [1]) * _ig;
		}

		public override bool CanScope (int x)
		{
			return x >= 1 && x <= 4;
		}

		public override double getScopeValue (int x)
		{
			switch (x) {
			case 1:
				return _ia;
			case 2:
				return _ig;
			case 3:
				return volts [0] - volts [1];
			case 4:
				return volts [2] - volts [1];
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
			arr [0] = "SCR";
			arr [1] = "Ia = " + getCurrentText (_ia);
			arr [2] = "Ig = " + getCurrentText (_ig);
			arr [3] = "Vak = " + getVoltageText (volts [0] - volts [1]);
			arr [4] = "Vgk = " + getVoltageText (volts [2] - volts [1]);
			arr [5] = "P = " + getUnitText (getPower (), "W");
			arr [6] = _on ? "on" : "off";
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Trigger Current (A)", _triggerCurrent) { IsPositive = true };
			if (n == 1)
				return new EditInfo ("Holding Current (A)", _holdingCurrent) { IsPositive = true };
			if (n == 2)
				return new EditInfo ("Gate-Cathode Resistance (Ω)", _gateResistance) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (ei.Value <= 0)
				return;
			if (n == 0)
				_triggerCurrent = ei.Value;
			if (n == 1)
				_holdingCurrent = ei.Value;
			if (n == 2)
				_gateResistance = ei.Value;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (2 * HalfSize);
			// A diode symbol from lead1 to the cathode bar at lead2; the gate lead leaves the bar's
			// end square to the element and turns to the gate post beside point2.
			var pa = newPointArray (2);
			interpPoint2 (lead1, lead2, pa [0], pa [1], 0, HalfSize);
			_poly = createPolygon (pa [0], pa [1], lead2);
			_cathode = newPointArray (2);
			interpPoint2 (lead1, lead2, _cathode [0], _cathode [1], 1, HalfSize);
			double fl = (dn + 2 * HalfSize) / (2 * dn);
			_gate = interpPoint (point1, point2, 1, GateOffset);
			_gateCorner = interpPoint (point1, point2, fl, GateOffset);
			setBbox (point1, point2, GateOffset);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			setVoltageColor (g, volts [0]);
			setPowerColor (g, true);
			g.FillPolygon (_poly);
			setVoltageColor (g, volts [1]);
			setPowerColor (g, true);
			drawThickLine (g, _cathode [0], _cathode [1]);
			setVoltageColor (g, volts [2]);
			// _cathode [0] is the end of the bar on the gate's side.
			drawThickLine (g, _cathode [0], _gateCorner);
			drawThickLine (g, _gateCorner, _gate);

			_curcountA = updateDotCount (_ia, _curcountA);
			_curcountG = updateDotCount (_ig, _curcountG);
			drawDots (g, point1, lead2, _curcountA);
			drawDots (g, lead2, point2, _curcountA);
			drawDots (g, _gate, _gateCorner, _curcountG);
			drawDots (g, _gateCorner, _cathode [0], _curcountG);
			drawPosts (g);
		}
	}
}
