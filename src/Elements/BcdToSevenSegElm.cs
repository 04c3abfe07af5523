namespace Circuit.Elements
{
	/// <summary>
	/// Decoder from a binary-coded decimal digit on A (lowest bit) to D to the segment outputs a
	/// to g of a seven-segment display; numbers above 9 light no segment.
	/// </summary>
	public class BcdToSevenSegElm : ChipElm
	{
		/// <summary>
		/// Lit segments of the digits 0 to 9, segment a in bit 0 up to g in bit 6.
		/// </summary>
		static readonly int[] segments = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };

		public BcdToSevenSegElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
		}

		public override string DescriptionText {
			get { return "Decodes a binary-coded decimal digit to drive a seven-segment display."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Seven-segment_display"; }
		}

		public override string getChipName ()
		{
			return "BCD to 7-Segment Decoder";
		}

		public override int GetTypeId ()
		{
			return 197;
		}

		protected override void CreatePins ()
		{
			sizeX = 3;
			sizeY = 7;
			pins = new Pin[11];
			for (var i = 0; i != 4; i++)
				pins [i] = new Pin (i, SIDE_W, ((char)('A' + i)).ToString ());
			for (var i = 0; i != 7; i++)
				pins [4 + i] = new Pin (i, SIDE_E, ((char)('a' + i)).ToString ()) { output = true };
		}

		protected override void execute ()
		{
			int n = 0;
			for (var i = 0; i != 4; i++)
				if (pins [i].value)
					n |= 1 << i;
			int s = n < 10 ? segments [n] : 0;
			for (var i = 0; i != 7; i++)
				pins [4 + i].value = (s & (1 << i)) != 0;
		}
	}
}
