/*
 * Edge-triggered D flip-flop built on ChipElm's pin model. execute compares the clock pin with the
 * level remembered from its last call. Only a low-to-high change copies D to Q and its complement
 * to Q-bar.
 */
namespace Circuit.Elements
{
	/// <summary>
	/// D flip-flop: on each rising edge of the clock, Q takes the level of D and Q-bar its
	/// opposite.
	/// </summary>
	public class DFlipFlopElm : ChipElm
	{
		bool lastClock;

		public DFlipFlopElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
			// Q-bar starts high so the outputs begin complementary, with Q low; reset restores
			// this same state.
			pins [2].value = true;
		}

		public override string DescriptionText {
			get { return "Stores one bit, taken from its D input on each rising clock edge."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Flip-flop_(electronics)"; }
		}

		public override string getChipName ()
		{
			return "D Flip-Flop";
		}

		public override int GetTypeId ()
		{
			return 155;
		}

		protected override void CreatePins ()
		{
			sizeX = 2;
			sizeY = 2;
			pins = new Pin[4];
			pins [0] = new Pin (0, SIDE_W, "D");
			pins [1] = new Pin (0, SIDE_E, "Q") { output = true };
			pins [2] = new Pin (1, SIDE_E, "Q") { output = true, lineOver = true };
			pins [3] = new Pin (1, SIDE_W, "") { clock = true };
		}

		public override void reset ()
		{
			base.reset ();
			pins [2].value = true;
			lastClock = false;
		}

		protected override void execute ()
		{
			var clock = pins [3].value;
			if (clock && !lastClock) {
				pins [1].value = pins [0].value;
				pins [2].value = !pins [0].value;
			}
			// Stored on every call, so a clock held high triggers only once.
			lastClock = clock;
		}
	}
}
