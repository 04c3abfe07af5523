namespace Circuit.Elements
{
	/// <summary>
	/// Companion model of an inductor: a resistor in parallel with a current source that carries
	/// the present current, by the trapezoidal rule or by backward Euler.
	/// </summary>
	public class Inductor
	{
		int _node0, _node1;
		double _inductance;
		bool _backEuler;
		double _compResistance;
		double _current;
		double _curSourceValue;

		public double Current { get { return _current; } }

		public void setup (double inductance, double current, bool useBackEuler)
		{
			_inductance = inductance;
			_current = current;
			_backEuler = useBackEuler;
		}

		public void reset ()
		{
			_current = 0;
		}

		public void stamp (CirSim sim, int n0, int n1)
		{
			_node0 = n0;
			_node1 = n1;
			// Trapezoidal: i = i_prev + dt/2L (v + v_prev); backward Euler: i = i_prev + dt/L v.
			if (_backEuler)
				_compResistance = _inductance / sim.SimTimeStep;
			else
				_compResistance = 2 * _inductance / sim.SimTimeStep;
			sim.stampResistor (_node0, _node1, _compResistance);
			sim.stampRightSide (_node0);
			sim.stampRightSide (_node1);
		}

		public void startIteration (double voltdiff)
		{
			if (_backEuler)
				_curSourceValue = _current;
			else
				_curSourceValue = voltdiff / _compResistance + _current;
		}

		public void doStep (CirSim sim, double voltdiff)
		{
			sim.stampCurrentSource (_node0, _node1, _curSourceValue);
		}

		/// <summary>
		/// Current from node 0 to node 1 at the solved voltage.
		/// </summary>
		public double calculateCurrent (double voltdiff)
		{
			// Before the first stamp there is no step size yet.
			if (_compResistance > 0)
				_current = voltdiff / _compResistance + _curSourceValue;
			return _current;
		}
	}
}
