/*
 * Models a DC motor as a resistor, an inductor and a controlled voltage source in series between
 * its posts, tied to a single-state model of shaft speed. startIteration advances the speed from
 * the inductor's current, then primes the inductor. doStep restamps the inductor and sets the
 * back-EMF source to K times that speed. calculateCurrent reads the armature current back from the
 * inductor. Because only startIteration changes the speed, it stays fixed across doStep's repeated
 * calls.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Permanent-magnet DC motor. Electrically post 0, the armature resistance, internal node 2,
	/// the armature inductance, internal node 3 and a back-EMF source K·ω to post 1. The shaft
	/// follows J dω/dt = K·i - b·ω.
	/// </summary>
	public class DCMotorElm : CircuitElm
	{
		const int Radius = 18;

		/// <summary>
		/// Holds the armature inductance's integration state. It is set up in the constructor and
		/// again when the inductance is edited, and it is reset with the element.
		/// </summary>
		readonly Inductor _ind = new Inductor ();
		double _resistance, _inductance, _emfConstant, _inertia, _friction;
		double _speed;
		CircuitPoint _center;

		public DCMotorElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			// Tokens are read in the same order dump writes them, so a saved circuit loads back
			// unchanged; a missing token takes the default shown.
			_resistance = st.NextDouble (1);
			_inductance = st.NextDouble (.05);
			_emfConstant = st.NextDouble (.05);
			_inertia = st.NextDouble (1e-4);
			_friction = st.NextDouble (1e-5);
			_ind.setup (_inductance, 0, false);
		}

		public override string DescriptionText {
			get { return "Rotary machine that converts direct current into mechanical power."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/DC_motor"; }
		}

		public override int GetTypeId ()
		{
			return 191;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_resistance) + " " + DV (_inductance) + " " + DV (_emfConstant) + " " + DV (_inertia) + " " + DV (_friction);
		}

		public override int getInternalNodeCount ()
		{
			return 2;
		}

		public override int getVoltageSourceCount ()
		{
			return 1;
		}

		public override void reset ()
		{
			base.reset ();
			_ind.reset ();
			_speed = 0;
		}

		public override void stamp ()
		{
			// Internal node 2 lies between the resistor and the inductor, and node 3 between the
			// inductor and the back-EMF source.
			Circuit.stampResistor (nodes [0], nodes [2], _resistance);
			_ind.stamp (Circuit, nodes [2], nodes [3]);
			Circuit.stampVoltageSource (nodes [1], nodes [3], voltSource);
		}

		/// <summary>
		/// Advances the shaft by the last step's torque; friction is taken implicitly so a large
		/// friction cannot make the speed oscillate.
		/// </summary>
		public override void startIteration ()
		{
			double dt = Circuit.SimTimeStep;
			// With the defaults K = 0.05, J = 1e-4 and b = 1e-5, a step dt = 1e-5 s, speed 0 and 1
			// A of current, this gives 0.005 / (1 + 1e-6) ≈ 0.005 rad/s. The current used is the
			// inductor's value before its own startIteration below.
			_speed = (_speed + dt * _emfConstant * _ind.Current / _inertia) / (1 + dt * _friction / _inertia);
			_ind.startIteration (volts [2] - volts [3]);
		}

		public override void doStep ()
		{
			_ind.doStep (Circuit, volts [2] - volts [3]);
			// The back-EMF uses the speed fixed in startIteration, so it acts as a constant source
			// for every doStep call within the step.
			Circuit.updateVoltageSource (nodes [1], nodes [3], voltSource, _emfConstant * _speed);
		}

		public override void calculateCurrent ()
		{
			current = _ind.calculateCurrent (volts [2] - volts [3]);
		}

		/// <summary>
		/// The current is the armature's, from calculateCurrent, not the back-EMF source's.
		/// </summary>
		public override void setCurrent (int vs, double c)
		{
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (2 * Radius);
			_center = interpPoint (point1, point2, .5);
			setBbox (point1, point2, Radius);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			g.SetColor (Circuit.Theme.ElementFillColor);
			FillCircle (g, _center.X, _center.Y, Radius);
			setVoltageColor (g, (volts [0] + volts [1]) / 2);
			setPowerColor (g, true);
			drawThickCircle (g, _center.X, _center.Y, Radius);
			SetElementColor (g);
			g.SetFont (unitsFont);
			var fm = g.GetFontMetrics ();
			g.DrawString ("M", _center.X - fm.StringWidth ("M") / 2, _center.Y - fm.Height / 2);
			doDots (g);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "DC Motor";
			getBasicInfo (arr);
			// Converts rad/s to rpm; for example, 100 rad/s shows as 955 rpm.
			arr [3] = "Speed = " + (_speed * 60 / (2 * pi)).ToString ("0") + " rpm";
			arr [4] = "Back EMF = " + getVoltageText (_emfConstant * _speed);
			arr [5] = "P = " + getUnitText (getPower (), "W");
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Armature Resistance (Ω)", _resistance) { IsPositive = true };
			if (n == 1)
				return new EditInfo ("Armature Inductance (H)", _inductance) { IsPositive = true };
			if (n == 2)
				return new EditInfo ("Motor Constant (V·s)", _emfConstant) { IsPositive = true };
			if (n == 3)
				return new EditInfo ("Rotor Inertia (kg·m²)", _inertia) { IsPositive = true };
			if (n == 4)
				return new EditInfo ("Friction (N·m·s)", _friction) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			// Resistance, inductance and inertia divide in the model, so zero leaves them as
			// they are.
			if (n == 0 && ei.Value > 0)
				_resistance = ei.Value;
			if (n == 1 && ei.Value > 0) {
				_inductance = ei.Value;
				// Passing the present current keeps the armature current continuous when only the
				// inductance changes.
				_ind.setup (_inductance, _ind.Current, false);
			}
			if (n == 2)
				_emfConstant = ei.Value;
			if (n == 3 && ei.Value > 0)
				_inertia = ei.Value;
			if (n == 4)
				_friction = ei.Value;
		}
	}
}
