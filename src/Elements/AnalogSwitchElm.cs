/*
 * Models a voltage-controlled switch as a single resistor whose value is picked each iteration
 * from the control post's voltage. stamp only marks the switched nodes nonlinear. doStep then
 * reads the control voltage, flags the solver as unconverged whenever the state flips, and
 * restamps through the virtual StampSwitch, which the double-throw subclass overrides. The control
 * post is taken as the last post and has no connection to the others, so a subclass that adds
 * posts keeps it last.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Switch between posts 0 and 1 that a voltage at its control post closes: above the
	/// threshold it has the on resistance, below it the off resistance. The control post, one
	/// grid step beside the element, draws no current.
	/// </summary>
	public class AnalogSwitchElm : CircuitElm
	{
		protected const double Threshold = 2.5;
		protected const int ControlOffset = 32;
		const int OpenOffset = 12;

		protected double _onResistance;
		protected double _offResistance;
		protected bool _on;

		protected CircuitPoint _control;
		CircuitPoint _blade;

		public AnalogSwitchElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			// Missing fields fall back to 20 Ω closed and 1e10 Ω open.
			_onResistance = st.NextDouble (20);
			_offResistance = st.NextDouble (1e10);
			noDiagonal = true;
		}

		public override string DescriptionText {
			get { return "Electronic switch whose conduction is set by the voltage at its control input."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Analog_switch"; }
		}

		public override int GetTypeId ()
		{
			return 159;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_onResistance) + " " + DV (_offResistance);
		}

		public override int getPostCount ()
		{
			return 3;
		}

		protected int ControlPost {
			get { return getPostCount () - 1; }
		}

		public override CircuitPoint getPost (int n)
		{
			return n == 0 ? point1 : n == 1 ? point2 : _control;
		}

		public override bool getConnection (int n1, int n2)
		{
			return n1 != ControlPost && n2 != ControlPost;
		}

		public override bool nonLinear ()
		{
			return true;
		}

		public override void stamp ()
		{
			for (int i = 0; i != ControlPost; i++)
				Circuit.stampNonLinear (nodes [i]);
		}

		public override void doStep ()
		{
			bool on = volts [ControlPost] > Threshold;
			// A flip changes the stamped resistance, so the step has to be solved again with the
			// new value before it can count as converged.
			if (on != _on)
				Circuit.converged = false;
			_on = on;
			StampSwitch ();
		}

		protected virtual void StampSwitch ()
		{
			Circuit.stampResistor (nodes [0], nodes [1], _on ? _onResistance : _offResistance);
		}

		public override void calculateCurrent ()
		{
			current = (volts [0] - volts [1]) / (_on ? _onResistance : _offResistance);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Analog Switch";
			getBasicInfo (arr);
			arr [3] = "Vc = " + getVoltageText (volts [ControlPost]);
			arr [4] = _on ? "closed" : "open";
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("On Resistance (Ω)", _onResistance) { IsPositive = true };
			if (n == 1)
				return new EditInfo ("Off Resistance (Ω)", _offResistance) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			// Zero or negative entries are ignored, which keeps both resistances positive for the
			// divisions in calculateCurrent.
			if (n == 0 && ei.Value > 0)
				_onResistance = ei.Value;
			if (n == 1 && ei.Value > 0)
				_offResistance = ei.Value;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (ControlOffset);
			// The open blade ends 12 pixels off the line at lead2, and draw uses it while the
			// switch is open.
			_blade = interpPoint (lead1, lead2, 1, OpenOffset);
			// The control post sits beside the grid point nearest the middle of the element.
			double fc = Math.Max (1, Math.Floor (dn / (2 * ControlOffset))) * ControlOffset / dn;
			// With dn = 96, floor(96 / 64) = 1 and fc = 32 / 96, so the post lies 32 pixels along.
			// With dn = 32, the floor is 0 and is raised to 1, so fc = 1 and the post sits beside
			// point2.
			_control = interpPoint (point1, point2, fc, ControlOffset);
			setBbox (point1, point2, ControlOffset);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			SetElementColor (g);
			drawThickLine (g, lead1, _on ? lead2 : _blade);
			setVoltageColor (g, volts [ControlPost]);
			drawThickLine (g, _control, interpPoint (lead1, _on ? lead2 : _blade, .5));
			doDots (g);
			drawPosts (g);
		}
	}
}
