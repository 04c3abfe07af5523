using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Independent voltage source: post 1 is held waveform volts above post 0.
	/// </summary>
	public class VoltageElm : WaveformElm
	{
		CircuitPoint _plate1a, _plate1b, _plate2a, _plate2b;

		/// <summary>
		/// Values are read in the order dump() writes them. The expression token is present only
		/// for the expression waveform.
		/// </summary>
		public VoltageElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
			waveform = st.NextInt (0);
			frequency = st.NextDouble (40);
			maxValue = st.NextDouble (5);
			bias = st.NextDouble (0);
			phaseShift = st.NextDouble (0);
			dutyCycle = st.NextDouble (.5);
			if (waveform == (int)WaveType.EXPRESSION) {
				// Escaped so that spaces in it do not split it into several tokens.
				_customExpressionText = Uri.UnescapeDataString (st.NextToken (""));
			}
		}

		public override string DescriptionText {
			get { return "Maintains a voltage between its terminals independent of the current it delivers."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Voltage_source"; }
		}

		public override int GetTypeId ()
		{
			return 'v';
		}

		public override string dump ()
		{
			var s = base.dump () + " " + DV (waveform) + " " + DV (frequency) + " " + DV (maxValue) + " " +
				DV (bias) + " " + DV (phaseShift) + " " + DV (dutyCycle);
			if (waveform == (int)WaveType.EXPRESSION)
				s += " " + Uri.EscapeDataString (_customExpressionText);
			return s;
		}

		public override bool IsPolarityReversible {
			get { return true; }
		}

		/// <summary>
		/// The value the source holds now; subclasses with their own signal override it.
		/// </summary>
		protected virtual double getVoltage ()
		{
			return GetWaveformValue ();
		}

		public override int getVoltageSourceCount ()
		{
			return 1;
		}

		/// <summary>
		/// A DC source stamps its value once. Any other waveform leaves the value to doStep, which
		/// updates the right side every step.
		/// </summary>
		public override void stamp ()
		{
			base.stamp ();
			if (waveform == (int)WaveType.DC)
				Circuit.stampVoltageSource (nodes [0], nodes [1], voltSource, getVoltage ());
			else
				Circuit.stampVoltageSource (nodes [0], nodes [1], voltSource);
		}

		public override void doStep ()
		{
			if (waveform != (int)WaveType.DC)
				Circuit.updateVoltageSource (nodes [0], nodes [1], voltSource, getVoltage ());
		}

		public override double getVoltageDiff ()
		{
			return volts [1] - volts [0];
		}

		/// <summary>
		/// A DC source is drawn as a battery with short leads; the others use the circle of the
		/// base.
		/// </summary>
		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			if (waveform == (int)WaveType.DC) {
				calcLeads (8);
				_plate1a = new CircuitPoint ();
				_plate1b = new CircuitPoint ();
				_plate2a = new CircuitPoint ();
				_plate2b = new CircuitPoint ();
				// The long plate is the positive side, post 1.
				interpPoint2 (lead1, lead2, _plate1a, _plate1b, 0, 10);
				interpPoint2 (lead1, lead2, _plate2a, _plate2b, 1, 16);
			}
		}

		protected override void DrawDC (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			setPowerColor (g, false);
			drawThickLine (g, _plate1a, _plate1b);
			setVoltageColor (g, volts [1]);
			setPowerColor (g, false);
			drawThickLine (g, _plate2a, _plate2b);
			if (Circuit.ShowValues && (dx == 0 || dy == 0))
				drawValues (g, getShortUnitText (maxValue, "V"), 16);
		}

		public override void getInfo (string[] arr)
		{
			switch ((WaveType)waveform) {
			case WaveType.DC:
				arr [0] = "DC Voltage Source"; break;
			case WaveType.AC:
				arr [0] = "AC Voltage Source"; break;
			case WaveType.SQUARE:
				arr [0] = "Square Wave Voltage Source"; break;
			case WaveType.PULSE:
				arr [0] = "Pulse Voltage Source"; break;
			case WaveType.SAWTOOTH:
				arr [0] = "Sawtooth Voltage Source"; break;
			case WaveType.TRIANGLE:
				arr [0] = "Triangle Voltage Source"; break;
			case WaveType.EXPRESSION:
				arr [0] = "Dependent Voltage Source"; break;
			}
			getBasicInfo (arr);
			arr [3] = "P = " + getUnitText (getPower (), "W");
			if (waveform != (int)WaveType.DC && waveform != (int)WaveType.EXPRESSION)
				arr [4] = "f = " + getUnitText (frequency, "Hz");
		}

		public override EditInfo getEditInfo (int n)
		{
			// For the expression waveform the first field edits the expression text instead of
			// the voltage.
			if (n == 0) {
				if (waveform == (int)WaveType.EXPRESSION)
					return new EditInfo ("v(t)", _customExpressionText);
				return new EditInfo (waveform == (int)WaveType.DC ? "Voltage (V)" : "Max Voltage (V)", maxValue);
			}
			return base.getEditInfo (n);
		}
	}
}
