namespace Circuit.Elements
{
	/// <summary>
	/// Companion model of a capacitor: a resistor in parallel with a current source that carries
	/// the charge history, by the trapezoidal rule or by backward Euler.
	/// </summary>
	public class Capacitor
	{
		double _capacitance;
		bool _backEuler;
		double _compResistance;
		double _voltDiff;
		double _curSourceValue;
		double _current;

		public void Setup (double capacitance, bool useBackEuler)
		{
			_capacitance = capacitance;
			_backEuler = useBackEuler;
		}

		public void Reset ()
		{
			_current = _curSourceValue = _voltDiff = 0;
		}

		public void Stamp (CirSim sim, int n0, int n1)
		{
			// Trapezoidal: i = 2C/dt (v - v_prev) - i_prev; backward Euler: i = C/dt (v - v_prev).
			if (_backEuler)
				_compResistance = sim.SimTimeStep / _capacitance;
			else
				_compResistance = sim.SimTimeStep / (2 * _capacitance);
			sim.stampResistor (n0, n1, _compResistance);
			sim.stampRightSide (n0);
			sim.stampRightSide (n1);
		}

		public void StartIteration ()
		{
			if (_backEuler)
				_curSourceValue = -_voltDiff / _compResistance;
			else
				_curSourceValue = -_voltDiff / _compResistance - _current;
		}

		public void DoStep (CirSim sim, int n0, int n1)
		{
			sim.stampCurrentSource (n0, n1, _curSourceValue);
		}

		public void SetNodeVoltages (double v0, double v1)
		{
			_voltDiff = v0 - v1;
		}

		/// <summary>
		/// Current from node 0 to node 1 at the solved voltages.
		/// </summary>
		public double CalculateCurrent (double v0, double v1)
		{
			_voltDiff = v0 - v1;
			// Before the first stamp there is no step size yet.
			if (_compResistance > 0)
				_current = _voltDiff / _compResistance + _curSourceValue;
			return _current;
		}
	}
}
