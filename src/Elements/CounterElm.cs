namespace Circuit.Elements
{
	/// <summary>
	/// Binary counter: each rising clock edge adds one to the outputs, wrapping after all ones,
	/// and a high R holds them at zero. Pins 2 onward are Q0 (the lowest bit) upward; the highest
	/// bit is drawn at the top.
	/// </summary>
	public class CounterElm : ChipElm
	{
		bool lastClock;

		public CounterElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
		}

		public override string DescriptionText {
			get { return "Counts the rising edges of its clock input in binary."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Counter_(digital)"; }
		}

		public override string getChipName ()
		{
			return "Counter";
		}

		public override int GetTypeId ()
		{
			return 164;
		}

		protected override bool needsBits ()
		{
			return true;
		}

		protected override void CreatePins ()
		{
			sizeX = 2;
			sizeY = bits > 2 ? bits : 2;
			pins = new Pin[2 + bits];
			pins [0] = new Pin (0, SIDE_W, "") { clock = true };
			pins [1] = new Pin (sizeY - 1, SIDE_W, "R");
			for (var i = 0; i != bits; i++)
				pins [2 + i] = new Pin (bits - 1 - i, SIDE_E, "Q" + i) { output = true };
		}

		public override void reset ()
		{
			base.reset ();
			lastClock = false;
		}

		protected override void execute ()
		{
			var clock = pins [0].value;
			if (clock && !lastClock) {
				// Adding one flips the bits from the lowest up to and including the first zero.
				for (var i = 0; i != bits; i++) {
					var p = pins [2 + i];
					p.value = !p.value;
					if (p.value)
						break;
				}
			}
			lastClock = clock;
			if (pins [1].value) {
				for (var i = 0; i != bits; i++)
					pins [2 + i].value = false;
			}
		}
	}
}
