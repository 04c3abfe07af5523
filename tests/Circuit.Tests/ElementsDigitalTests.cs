using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Circuit;
using Circuit.Elements;
using Xunit;
using static Circuit.Tests.Circuits;

namespace Circuit.Tests
{
	public class ElementsDigitalTests
	{
		static string Rail (CircuitPoint p, double v)
		{
			return $"R {p.X} {p.Y} {p.X - 32} {p.Y} 0 0 40 {v} 0 0 0.5\n";
		}

		/// <summary>
		/// A square wave between 0 and 5 V that starts low.
		/// </summary>
		static string Clock (CircuitPoint p)
		{
			return $"R {p.X} {p.Y} {p.X - 32} {p.Y} 0 2 125 2.5 2.5 4 0.5\n";
		}

		/// <summary>
		/// A 1 kΩ load from p to a ground, read back by V.
		/// </summary>
		static string Probe (CircuitPoint p)
		{
			return $"r {p.X} {p.Y} {p.X + 32} {p.Y + 32} 0 1000\ng {p.X + 32} {p.Y + 32} {p.X + 32} {p.Y + 64} 0\n";
		}

		static double V (CirSim sim, CircuitPoint p)
		{
			return sim.GetAllElements ().OfType<ResistorElm> ().First (r => r.getPost (0).Equals (p)).getVoltageDiff ();
		}

		static void Run (CirSim sim, int steps)
		{
			for (var i = 0; i < steps; i++)
				sim.Update (true);
			Assert.False (sim.HasError);
		}

		const string Options = "$ 128 32 0.001 0 5 50\n";

		[Fact]
		public void GatesGiveTheirTruthTables ()
		{
			var gates = new Dictionary<string, Func<bool, bool, bool>> {
				{ "150", (a, b) => a && b },
				{ "151", (a, b) => !(a && b) },
				{ "152", (a, b) => a || b },
				{ "153", (a, b) => !(a || b) },
				{ "154", (a, b) => a != b },
				{ "I", (a, b) => !a },
			};
			var dump = new StringBuilder (Options);
			var expected = new List<Tuple<CircuitPoint, bool>> ();
			int y = 96;
			foreach (var gate in gates) {
				for (var k = 0; k < 4; k++, y += 160) {
					bool a = (k & 1) != 0, b = (k & 2) != 0;
					var line = $"{gate.Key} 96 {y} 192 {y} 0 2\n";
					var posts = Posts (line);
					dump.Append (line);
					dump.Append (Rail (posts [0], a ? 5 : 0));
					if (posts.Length == 3)
						dump.Append (Rail (posts [1], b ? 5 : 0));
					dump.Append (Probe (posts.Last ()));
					expected.Add (Tuple.Create (posts.Last (), gate.Value (a, b)));
				}
			}
			var sim = Load (dump.ToString ());
			Run (sim, 3);
			foreach (var e in expected)
				Assert.Equal (e.Item2 ? 5 : 0, V (sim, e.Item1), 6);
		}

		/// <summary>
		/// Toggling flip-flops change once per rising clock edge, so a level-triggered one would
		/// fail; a JK flip-flop with only J high is set on the first edge and stays set; the
		/// counter counts the edges and wraps.
		/// </summary>
		[Fact]
		public void FlipFlopsAndCounterFollowClockEdges ()
		{
			var dff = "155 96 96 96 160 0\n";
			var jkToggle = "156 96 256 96 320 0\n";
			var jkSet = "156 96 448 96 512 0\n";
			var counter = "164 96 640 96 704 0 4\n";
			var d = Posts (dff);
			var jt = Posts (jkToggle);
			var js = Posts (jkSet);
			var c = Posts (counter);
			var dump = Options + dff + Clock (d [3]) + Wire (d [2], d [0]) + Probe (d [1]) +
				jkToggle + Clock (jt [1]) + Rail (jt [0], 5) + Rail (jt [2], 5) + Probe (jt [3]) +
				jkSet + Clock (js [1]) + Rail (js [0], 5) + Rail (js [2], 0) + Probe (js [3]) +
				counter + Clock (c [0]) + Rail (c [1], 0) + string.Concat (c.Skip (2).Select (Probe));
			var sim = Load (dump);
			var clock = sim.GetAllElements ().OfType<RailElm> ().First ();
			int edges = 0, dChanges = 0;
			bool lastClock = false, lastQ = false;
			Run (sim, 1);
			Assert.Equal (0, V (sim, js [3]), 6);
			// Ends well into a low half-period so every edge seen has reached the outputs.
			for (var i = 0; i < 170; i++) {
				Run (sim, 1);
				var high = clock.getVoltageDiff () > 2.5;
				if (high && !lastClock)
					edges++;
				lastClock = high;
				var q = V (sim, d [1]) > 2.5;
				if (q != lastQ)
					dChanges++;
				lastQ = q;
			}
			Assert.Equal (21, edges);
			Assert.Equal (edges, dChanges);
			Assert.Equal (edges % 2 == 1 ? 5 : 0, V (sim, jt [3]), 6);
			Assert.Equal (5, V (sim, js [3]), 6);
			var count = Enumerable.Range (0, 4).Sum (i => V (sim, c [2 + i]) > 2.5 ? 1 << i : 0);
			Assert.Equal (edges % 16, count);
		}

		/// <summary>
		/// A 7400 (quad NAND, TTL) and a 4011 (quad NAND, CMOS at 10 V) from the chip tables; a
		/// 7493 clocked on INB counts up one a clock period on QB, QC and QD.
		/// </summary>
		[Fact]
		public void ChipsFromTheTablesWork ()
		{
			var ttl = "276 96 96 96 160 0 7400\n";
			var cmos = "275 352 96 352 160 0 4011\n";
			var ripple = "276 608 96 608 160 0 7493\n";
			var t = Posts (ttl);
			var m = Posts (cmos);
			var r = Posts (ripple);
			var dump = Options +
				ttl + Rail (t [13], 5) + "g " + t [6].X + " " + t [6].Y + " " + t [6].X + " " + (t [6].Y + 32) + " 0\n" +
				Rail (t [0], 5) + Rail (t [1], 5) + Probe (t [2]) + Rail (t [3], 5) + Rail (t [4], 0) + Probe (t [5]) +
				cmos + Rail (m [13], 10) + Rail (m [6], 0) +
				Rail (m [0], 10) + Rail (m [1], 10) + Probe (m [2]) + Rail (m [4], 10) + Rail (m [5], 4) + Probe (m [3]) +
				ripple + Rail (r [4], 5) + Rail (r [9], 0) + Rail (r [1], 0) + Rail (r [2], 0) + Clock (r [0]) +
				Probe (r [8]) + Probe (r [7]) + Probe (r [10]);
			var sim = Load (dump);
			Run (sim, 3);
			Assert.Equal (0, V (sim, t [2]), 6);
			Assert.Equal (5, V (sim, t [5]), 6);
			Assert.Equal (0, V (sim, m [2]), 6);
			Assert.Equal (10, V (sim, m [3]), 6);
			Func<int> count = () => new[] { 8, 7, 10 }.Select ((pin, bit) => V (sim, r [pin]) > 2.5 ? 1 << bit : 0).Sum ();
			for (var i = 0; i < 10; i++) {
				var before = count ();
				Run (sim, 8);
				Assert.Equal ((before + 1) % 8, count ());
			}
		}

		/// <summary>
		/// 5 on a DAC with an 8 V reference gives 2.5 V, which an ADC with the same reference
		/// reads back as 5; the decoder lights the segments of a 5 on the display.
		/// </summary>
		[Fact]
		public void ConvertersAndDecoderCarryANumber ()
		{
			var dac = "166 96 96 96 160 0 4\n";
			var adc = "167 192 96 192 160 0 4\n";
			var bcd = "197 320 96 320 160 0\n";
			var seg = "157 416 96 416 160 0\n";
			var da = Posts (dac);
			var ad = Posts (adc);
			var b = Posts (bcd);
			var dump = new StringBuilder (Options + dac + adc + bcd + seg);
			for (var i = 0; i < 4; i++) {
				dump.Append (Rail (da [i], (5 & (1 << i)) != 0 ? 5 : 0));
				dump.Append (Wire (ad [i], b [i]));
			}
			dump.Append (Rail (da [5], 8) + Probe (da [4]));
			for (var i = 0; i < 7; i++)
				dump.Append (Probe (b [4 + i]));
			var sim = Load (dump.ToString ());
			Run (sim, 4);
			Assert.Equal (2.5, V (sim, da [4]), 6);
			var lit = new string (Enumerable.Range (0, 7).Where (i => V (sim, b [4 + i]) > 2.5).Select (i => (char)('a' + i)).ToArray ());
			Assert.Equal ("acdfg", lit);
		}

		[Fact]
		public void ElementsReadAndDumpTheirLines ()
		{
			var lines = new [] {
				"150 96 96 192 96 0 4", "152 96 96 192 96 0 3", "154 96 96 96 192 0 2",
				"I 96 96 192 96 0", "155 96 96 96 160 1024", "156 96 96 96 160 2048",
				"164 96 96 96 160 0 6", "166 96 96 96 160 0 3", "167 96 96 96 160 0 5",
				"157 96 96 96 160 0", "197 96 96 96 160 0", "276 96 96 96 160 0 7474",
				"275 96 96 96 160 0 4017",
			};
			foreach (var line in lines)
				Assert.Equal (line, Load (line).GetAllElements ().Single ().dump ());
		}
	}
}
