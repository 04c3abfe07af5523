using System;

namespace Circuit.Elements
{
	/// <summary>
	/// Junction diode model shared by the diode elements and the parts that contain one. The
	/// current follows the exponential law, plus a mirrored breakdown junction when a zener
	/// voltage is set. Each Newton step linearises it into a conductance and a current source.
	/// </summary>
	public class Diode
	{
		// Thermal voltage kT/q at 27 °C.
		const double VThermal = 0.025865;
		const double VdCoef = 1 / VThermal;
		// Reverse current at the zener voltage.
		const double ZenerCurrent = 5e-3;
		// Keeps a reverse-biased diode from leaving its nodes floating in the matrix.
		const double GMin = 1e-12;

		int _node0, _node1;
		double _leakage;
		double _vcrit;
		double _zvoltage;
		double _zoffset;
		double _lastVoltDiff;

		/// <summary>
		/// The leakage current is chosen so that 1 A flows at the forward drop. A zener voltage of
		/// 0 means no breakdown.
		/// </summary>
		public void setup (double fwdrop, double zvoltage)
		{
			_leakage = 1 / (Math.Exp (fwdrop * VdCoef) - 1);
			_vcrit = VThermal * Math.Log (VThermal / (Math.Sqrt (2) * _leakage));
			_zvoltage = zvoltage;
			if (_zvoltage > 0)
				_zoffset = _zvoltage - VThermal * Math.Log (1 + ZenerCurrent / _leakage);
			reset ();
		}

		public void reset ()
		{
			_lastVoltDiff = 0;
		}

		public void stamp (CirSim sim, int n0, int n1)
		{
			_node0 = n0;
			_node1 = n1;
			sim.stampNonLinear (_node0);
			sim.stampNonLinear (_node1);
		}

		/// <summary>
		/// Limits a junction voltage step the way SPICE does: above the critical voltage the new
		/// value moves only logarithmically from the old one, so exp() cannot overflow.
		/// </summary>
		internal static double LimitJunction (double vnew, double vold, double vcrit)
		{
			if (vnew > vcrit && Math.Abs (vnew - vold) > 2 * VThermal) {
				if (vold > 0) {
					double arg = 1 + (vnew - vold) / VThermal;
					vnew = arg > 0 ? vold + VThermal * Math.Log (arg) : vcrit;
				} else {
					vnew = VThermal * Math.Log (vnew / VThermal);
				}
			}
			return vnew;
		}

		double LimitStep (CirSim sim, double vnew, double vold)
		{
			double v = LimitJunction (vnew, vold, _vcrit);
			// The breakdown junction sees -(v + zoffset); only a step it limits changes v.
			if (v == vnew && _zvoltage > 0) {
				double vz = -(vnew + _zoffset);
				double limited = LimitJunction (vz, -(vold + _zoffset), _vcrit);
				if (limited != vz)
					v = -(limited + _zoffset);
			}
			if (v != vnew)
				sim.converged = false;
			return v;
		}

		public void doStep (CirSim sim, double voltdiff)
		{
			if (Math.Abs (voltdiff - _lastVoltDiff) > .01)
				sim.converged = false;
			voltdiff = LimitStep (sim, voltdiff, _lastVoltDiff);
			_lastVoltDiff = voltdiff;

			double eval = Math.Exp (voltdiff * VdCoef);
			double geq = _leakage * VdCoef * eval + GMin;
			double i = _leakage * (eval - 1) + GMin * voltdiff;
			if (_zvoltage > 0) {
				double zval = Math.Exp (-(voltdiff + _zoffset) * VdCoef);
				geq += _leakage * VdCoef * zval;
				i -= _leakage * (zval - 1);
			}
			// i ≈ geq * v + (i - geq * v0) near v0.
			sim.stampConductance (_node0, _node1, geq);
			sim.stampCurrentSource (_node0, _node1, i - geq * voltdiff);
		}

		/// <summary>
		/// Current from node 0 to node 1 at the given voltage.
		/// </summary>
		public double calculateCurrent (double voltdiff)
		{
			double i = _leakage * (Math.Exp (voltdiff * VdCoef) - 1) + GMin * voltdiff;
			if (_zvoltage > 0)
				i -= _leakage * (Math.Exp (-(voltdiff + _zoffset) * VdCoef) - 1);
			return i;
		}
	}
}
