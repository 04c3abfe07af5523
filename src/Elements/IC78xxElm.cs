using System;

namespace Circuit.Elements
{
	/// <summary>
	/// Three-terminal linear regulator. Its pass element carries current from IN to OUT: what
	/// holds OUT at the set voltage above GND, but never more than the input allows with the
	/// dropout voltage lost across it.
	/// </summary>
	public class IC78xxElm : ChipElm
	{
		const int PinIn = 0;
		const int PinOut = 1;
		const int PinGnd = 2;
		const double DropoutVoltage = 2;
		// Transconductance of the regulating loop: 1 mV of output change per ampere of load.
		const double RegulationConductance = 1000;
		// Conductance of the pass element when the input is too low to regulate.
		const double DropoutConductance = 10;

		enum Mode { Off, Regulating, Dropout }

		double _voltage;
		Mode _mode;

		public IC78xxElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
			_voltage = st.NextDouble (5);
		}

		public override string DescriptionText {
			get { return "Linear voltage regulator that holds its output at a fixed voltage above its ground pin."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/78xx"; }
		}

		public override int GetTypeId ()
		{
			return 178;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_voltage);
		}

		public override string getChipName ()
		{
			return "78xx Regulator";
		}

		protected override void CreatePins ()
		{
			sizeX = 4;
			sizeY = 2;
			pins = new Pin[3];
			pins [PinIn] = new Pin (0, SIDE_W, "IN");
			pins [PinOut] = new Pin (0, SIDE_E, "OUT");
			pins [PinGnd] = new Pin (1, SIDE_S, "GND");
		}

		/// <summary>
		/// The pass element joins IN and OUT.
		/// </summary>
		public override bool getConnection (int n1, int n2)
		{
			return n1 != PinGnd && n2 != PinGnd;
		}

		public override bool nonLinear ()
		{
			return true;
		}

		public override void reset ()
		{
			base.reset ();
			_mode = Mode.Off;
		}

		public override void stamp ()
		{
			Circuit.stampNonLinear (nodes [PinIn]);
			Circuit.stampNonLinear (nodes [PinOut]);
		}

		/// <summary>
		/// The pass current the regulating loop asks for and the one the input allows; the
		/// smaller one flows. Only the input's limit cuts the pass element off, so that the loop
		/// takes over again when the output overshoots.
		/// </summary>
		Mode PassCurrent (out double i)
		{
			double vout = volts [PinOut] - volts [PinGnd];
			double reg = RegulationConductance * (_voltage - vout);
			double drop = DropoutConductance * (volts [PinIn] - volts [PinOut] - DropoutVoltage);
			if (reg <= drop) {
				i = reg;
				return Mode.Regulating;
			}
			i = Math.Max (0, drop);
			return drop > 0 ? Mode.Dropout : Mode.Off;
		}

		public override void doStep ()
		{
			double i;
			var mode = PassCurrent (out i);
			if (mode != _mode)
				Circuit.converged = false;
			_mode = mode;
			int nin = nodes [PinIn], nout = nodes [PinOut], ngnd = nodes [PinGnd];
			if (mode == Mode.Regulating) {
				// i = G (V - vout + vgnd) leaves IN and enters OUT.
				Circuit.stampVCCurrentSource (nin, nout, ngnd, nout, RegulationConductance);
				Circuit.stampCurrentSource (nin, nout, RegulationConductance * _voltage);
			} else if (mode == Mode.Dropout) {
				Circuit.stampConductance (nin, nout, DropoutConductance);
				Circuit.stampCurrentSource (nin, nout, -DropoutConductance * DropoutVoltage);
			}
		}

		public override void calculateCurrent ()
		{
			PassCurrent (out current);
			pins [PinIn].current = current;
			pins [PinOut].current = -current;
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 2)
				return new EditInfo ("Output Voltage (V)", _voltage);
			return base.getEditInfo (n);
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 2)
				_voltage = ei.Value;
			else
				base.setEditValue (n, ei);
		}
	}
}
