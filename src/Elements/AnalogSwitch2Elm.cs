/*
 * Extends the single analog switch to two throws. The base doStep still reads the last post as the
 * control, decides the state and then calls the StampSwitch override here. That override stamps
 * two resistors from the common post, giving the selected path the on resistance and the other the
 * off resistance. calculateCurrent sums both branch currents, and draw shows the closed branch and
 * moves dots along that branch alone.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Double-throw analog switch: the common post 0 (point1) meets post 1 while the control
	/// voltage is below the threshold and post 2 while it is above. Posts 1 and 2 lie at point2,
	/// one grid step to either side; the control is post 3.
	/// </summary>
	public class AnalogSwitch2Elm : AnalogSwitchElm
	{
		const int ContactInset = 16;

		CircuitPoint _throwA, _throwB, _pivot, _contactA, _contactB;
		double _currentA, _currentB;

		public AnalogSwitch2Elm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
		}

		public override int GetTypeId ()
		{
			return 160;
		}

		public override int getPostCount ()
		{
			return 4;
		}

		public override CircuitPoint getPost (int n)
		{
			// Post 3 is the last post, so the inherited ControlPost resolves to it and the base
			// stamp marks only posts 0 to 2 nonlinear.
			return n == 0 ? point1 : n == 1 ? _throwA : n == 2 ? _throwB : _control;
		}

		protected override void StampSwitch ()
		{
			// While on, the 0–1 branch gets the off resistance and the 0–2 branch the on
			// resistance, and the reverse while off.
			Circuit.stampResistor (nodes [0], nodes [1], _on ? _offResistance : _onResistance);
			Circuit.stampResistor (nodes [0], nodes [2], _on ? _onResistance : _offResistance);
		}

		public override void calculateCurrent ()
		{
			_currentA = (volts [0] - volts [1]) / (_on ? _offResistance : _onResistance);
			_currentB = (volts [0] - volts [2]) / (_on ? _onResistance : _offResistance);
			current = _currentA + _currentB;
		}

		public override void getInfo (string[] arr)
		{
			base.getInfo (arr);
			arr [0] = "SPDT Analog Switch";
			arr [4] = _on ? "to 2" : "to 1";
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			_throwA = interpPoint (point1, point2, 1, -ControlOffset);
			_throwB = interpPoint (point1, point2, 1, ControlOffset);
			// Whatever the length, the pivot sits 16 pixels along from point1, and the two
			// contacts sit 16 pixels short of point2, one grid step to either side.
			_pivot = interpPoint (point1, point2, ContactInset / dn);
			_contactA = interpPoint (point1, point2, 1 - ContactInset / dn, -ControlOffset);
			_contactB = interpPoint (point1, point2, 1 - ContactInset / dn, ControlOffset);
		}

		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, _pivot);
			setVoltageColor (g, volts [1]);
			drawThickLine (g, _contactA, _throwA);
			setVoltageColor (g, volts [2]);
			drawThickLine (g, _contactB, _throwB);
			var contact = _on ? _contactB : _contactA;
			SetElementColor (g);
			drawThickLine (g, _pivot, contact);
			setVoltageColor (g, volts [3]);
			drawThickLine (g, _control, interpPoint (_pivot, contact, .5));

			double i = _on ? _currentB : _currentA;
			curcount = updateDotCount (i, curcount);
			drawDots (g, point1, _pivot, curcount);
			drawDots (g, _pivot, contact, curcount);
			drawDots (g, contact, _on ? _throwB : _throwA, curcount);
			drawPosts (g);
		}
	}
}
