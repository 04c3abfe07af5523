using System;

namespace Circuit.Elements
{
	/// <summary>
	/// Analog-to-digital converter: the outputs D0 (lowest bit) upward give In / V+ scaled to
	/// the bit count, floored and kept within range. The highest bit is drawn at the top.
	/// </summary>
	public class AdcElm : ChipElm
	{
		public AdcElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
		}

		public override string DescriptionText {
			get { return "Converts the voltage at its input, as a fraction of its reference, to a binary number."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Analog-to-digital_converter"; }
		}

		public override string getChipName ()
		{
			return "ADC";
		}

		public override int GetTypeId ()
		{
			return 167;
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
				pins [i] = new Pin (bits - 1 - i, SIDE_E, "D" + i) { output = true };
			pins [bits] = new Pin (0, SIDE_W, "In");
			pins [bits + 1] = new Pin (sizeY - 1, SIDE_W, "V+");
		}

		protected override void execute ()
		{
			int imax = (1 << bits) - 1;
			var v = Math.Floor (volts [bits] * (imax + 1) / volts [bits + 1]);
			int code = v > imax ? imax : v > 0 ? (int)v : 0;
			for (var i = 0; i != bits; i++)
				pins [i].value = (code & (1 << i)) != 0;
		}
	}
}
