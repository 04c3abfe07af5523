namespace Circuit.Elements
{
	/// <summary>
	/// Digital-to-analog converter: the output is V+ times the number on D0 (lowest bit) upward,
	/// divided by two to the bit count. The highest bit is drawn at the top.
	/// </summary>
	public class DacElm : ChipElm
	{
		public DacElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
		}

		public override string DescriptionText {
			get { return "Converts the binary number on its inputs to a voltage, as a fraction of its reference."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Digital-to-analog_converter"; }
		}

		public override string getChipName ()
		{
			return "DAC";
		}

		public override int GetTypeId ()
		{
			return 166;
		}

		protected override bool needsBits ()
		{
			return true;
		}

		protected override void CreatePins ()
		{
			sizeX = 3;
			sizeY = bits > 2 ? bits : 2;
			pins = new Pin[bits + 2];
			for (var i = 0; i != bits; i++)
				pins [i] = new Pin (bits - 1 - i, SIDE_W, "D" + i);
			pins [bits] = new Pin (0, SIDE_E, "O") { output = true };
			pins [bits + 1] = new Pin (sizeY - 1, SIDE_E, "V+");
		}

		public override void doStep ()
		{
			int code = 0;
			for (var i = 0; i != bits; i++)
				if (VoltageIsTrue (volts [i]))
					code |= 1 << i;
			var v = code * volts [bits + 1] / (1 << bits);
			Circuit.updateVoltageSource (0, nodes [bits], pins [bits].voltSource, v);
		}
	}
}
