/*
 * Models a JK flip-flop chip with J, clock and K inputs on pins 0 to 2, and Q and its complement
 * on pins 3 and 4. execute acts only on a rising clock edge, which it finds by comparing the clock
 * pin with lastClock. On that edge it writes Q and its complement together, so the two stay
 * opposite. The constructor and reset both start the complement high, which matches Q low.
 */
namespace Circuit.Elements
{
	/// <summary>
	/// JK flip-flop: on each rising edge of the clock, J alone sets Q, K alone clears it, both
	/// toggle it and neither holds it.
	/// </summary>
	public class JKFlipFlopElm : ChipElm
	{
		bool lastClock;

		public JKFlipFlopElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
			pins [4].value = true;
		}

		public override string DescriptionText {
			get { return "Stores one bit, set, cleared or toggled by its J and K inputs on each rising clock edge."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Flip-flop_(electronics)#JK_flip-flop"; }
		}

		public override string getChipName ()
		{
			return "JK Flip-Flop";
		}

		public override int GetTypeId ()
		{
			return 156;
		}

		protected override void CreatePins ()
		{
			sizeX = 2;
			sizeY = 3;
			pins = new Pin[5];
			pins [0] = new Pin (0, SIDE_W, "J");
			pins [1] = new Pin (1, SIDE_W, "") { clock = true };
			pins [2] = new Pin (2, SIDE_W, "K");
			pins [3] = new Pin (0, SIDE_E, "Q") { output = true };
			pins [4] = new Pin (2, SIDE_E, "Q") { output = true, lineOver = true };
		}

		public override void reset ()
		{
			base.reset ();
			pins [4].value = true;
			lastClock = false;
		}

		protected override void execute ()
		{
			var clock = pins [1].value;
			if (clock && !lastClock) {
				var q = pins [3].value;
				if (pins [0].value && pins [2].value)
					q = !q;
				else if (pins [0].value)
					q = true;
				else if (pins [2].value)
					q = false;
				pins [3].value = q;
				pins [4].value = !q;
			}
			// This is updated on every call, so a clock held high does not trigger again until it
			// falls and rises.
			lastClock = clock;
		}
	}
}
