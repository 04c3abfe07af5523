/*
 * Checks the source, switch, port and probe elements: each test loads dump text through the
 * Circuits helpers, advances time with sim.Update(true) or RunTo, and compares voltages, currents,
 * info or dump text with values worked out from the circuit. Asserts read the state at whatever
 * time has been reached, so the order of steps and reads matters. The two subcircuit tests fill a
 * SubcircuitRepo and set it on the CirSim before reading the line that places the subcircuit.
 */
using System;
using System.Linq;
using Circuit;
using Circuit.Elements;
using CrossGraphics;
using Xunit;
using static Circuit.Tests.Circuits;

namespace Circuit.Tests
{
	public class ElementsSourcesTests
	{
		[Fact]
		public void EachElementReadsDumpsBackAndDraws ()
		{
			// Each line is checked on its own, so the set covers many element kinds without wiring
			// them into one circuit.
			var lines = new [] {
				"w 96 96 192 96 3",
				"g 96 96 96 128 0",
				"v 96 224 96 96 0 0 40 5 0 0 0.5",
				"v 96 224 96 96 0 2 1 2.5 2.5 0 0.5",
				"v 96 224 96 96 0 6 40 5 0 0 0.5 R1.Vd",
				"R 96 224 96 96 0 1 60 5 0 0 0.5",
				// An antenna's values follow the rail's.
				"A 96 224 96 96 0 0 1 5 0 0 0.5 1 10 2000 1 100",
				"170 96 224 96 96 1 20 4000 5 0.1",
				"s 96 96 96 160 0 1 true",
				"S 96 96 160 96 0 1 false",
				"O 96 96 160 96 3 2",
				"p 96 96 96 224 0",
				"x 96 96 128 96 9 24 Hello%20world",
			};
			foreach (var line in lines)
				AssertDumpsBackAndDraws (line);
		}

		/// <summary>
		/// The expected values follow from offset 1 and amplitude 2: waveform 1 gives 1 +
		/// 2·sin(2π/8) ≈ 2.41421 and 1 + 2·sin(5π/4) ≈ −0.41421, and waveform 2, high for the first
		/// quarter, gives 1 + 2 = 3 and then 1 − 2 = −1.
		/// </summary>
		[Theory]
		// 1 Hz, amplitude 2, offset 1, duty cycle 25 %; values at 1/8 and 5/8 of the period.
		[InlineData (0, 2, 2)]
		[InlineData (1, 2.41421, -0.41421)]
		[InlineData (2, 3, -1)]
		[InlineData (3, 0, 2)]
		[InlineData (4, -0.5, 1.5)]
		[InlineData (5, 3, 1)]
		public void RailFollowsItsWaveform (int waveform, double at125, double at625)
		{
			var sim = Load (
				"R 96 224 96 96 0 " + waveform + " 1 2 1 0 0.25\n" +
				"r 96 224 96 352 0 1000\n" +
				"g 96 352 96 384 0\n");
			var rail = Get<RailElm> (sim);
			RunTo (sim, 0.125);
			Assert.Equal (at125, rail.getVoltageDiff (), 4);
			RunTo (sim, 0.625);
			Assert.Equal (at625, rail.getVoltageDiff (), 4);
			// Ohm's law on the 1 kΩ load: −0.41421 V gives −0.41421 mA, and the ground, as the
			// loop's return, carries the same current.
			Assert.Equal (at625 / 1000, rail.getCurrent (), 6);
			Assert.Equal (at625 / 1000, Get<GroundElm> (sim).getCurrent (), 6);
		}

		[Fact]
		public void ExpressionSourceFollowsTimeAndNamedElements ()
		{
			// V1 gives 4 t; V2 gives twice the drop across R1.
			var sim = Load (
				"v 96 224 96 96 0 6 40 5 0 0 0.5 4*t\n" +
				"r 96 96 288 96 0 1000\n" +
				"> R1\n" +
				"w 288 96 288 224 0\n" +
				"w 96 224 288 224 0\n" +
				"v 416 224 416 96 0 6 40 5 0 0 0.5 2*R1.Vd\n" +
				"r 416 96 416 224 0 1000\n");
			var v2 = sim.GetAllElements ().OfType<VoltageElm> ().Last ();
			// At t = 0.5, V1 gives 4·0.5 = 2 V, all of it across R1 because the wires join R1's
			// far end back to V1, so V2 should come out near 2·2 = 4 V.
			RunTo (sim, 0.5);
			Assert.Equal (2.0, sim.GetAllElements ().OfType<ResistorElm> ().First ().getVoltageDiff (), 6);
			// V2 reads R1 as it was at the step before.
			Assert.InRange (v2.getVoltageDiff (), 3.9, 4.0);
		}

		[Fact]
		public void SweepRisesInFrequency ()
		{
			// 1 Hz to 100 Hz over 1 s, linear.
			var sim = Load (
				"170 96 224 96 96 0 1 100 5 1\n" +
				"r 96 224 96 352 0 1000\n" +
				"g 96 352 96 384 0\n");
			var sweep = Get<SweepElm> (sim);
			// Counts sign changes of the sweep's voltage, one per half cycle, stepping until
			// SimTime reaches end; a product of exactly zero is not counted.
			Func<double, int> crossings = (end) => {
				int n = 0;
				double last = sweep.getVoltageDiff ();
				while (sim.SimTime < end) {
					sim.Update (true);
					var v = sweep.getVoltageDiff ();
					if (v * last < 0)
						n++;
					last = v;
				}
				return n;
			};
			// With f = 1 + 99 t, the phase gains 0.2 + 99·0.02 ≈ 2.2 cycles by t = 0.2, about 4
			// crossings; from 0.8 to 1.0 it gains 0.2 + 49.5·0.36 ≈ 18 cycles, about 36 crossings.
			int early = crossings (0.2);
			// Only advances time, so the last window starts at 0.8.
			crossings (0.8);
			int late = crossings (1.0);
			Assert.InRange (early, 3, 5);
			Assert.InRange (late, 32, 40);
		}

		[Fact]
		public void SquareWaveAlternatesAndProbeReadsTheDrop ()
		{
			// With amplitude 2.5 and offset 2.5, the source swings between 0 and 5 V, and the two
			// 1 kΩ resistors halve that, so the probe reads 2.5 V in the high half and 0 in the
			// low half.
			var sim = Load (
				"v 96 224 96 96 0 2 1 2.5 2.5 0 0.5\n" +
				"r 96 96 288 96 0 1000\n" +
				"r 288 96 288 224 0 1000\n" +
				"w 96 224 288 224 0\n" +
				"p 288 96 288 224 0\n");
			var probe = Get<ProbeElm> (sim);
			RunTo (sim, 0.25);
			Assert.Equal (2.5, probe.getVoltageDiff (), 6);
			RunTo (sim, 0.75);
			Assert.Equal (0, probe.getVoltageDiff (), 6);
			RunTo (sim, 1.25);
			Assert.Equal (2.5, probe.getVoltageDiff (), 6);
			var info = new string[10];
			probe.getInfo (info);
			Assert.Equal ("Vd = 2.5 V", info [1]);
		}

		[Fact]
		public void SwitchesOpenCloseAndRouteABranch ()
		{
			// 10 V to R1 through an SPST switch, and to R2 or R3 through an SPDT switch.
			var sim = Load (
				"v 96 224 96 96 0 0 40 10 0 0 0.5\n" +
				"s 96 96 224 96 0 0 false\n" +
				"r 224 96 224 224 0 1000\n" +
				"S 96 96 96 32 0 0 false\n" +
				"r 64 32 64 224 0 1000\n" +
				"r 128 32 128 224 0 1000\n" +
				"w 64 224 96 224 0\n" +
				"w 96 224 128 224 0\n" +
				"w 128 224 224 224 0\n");
			var spst = sim.GetAllElements ().OfType<SwitchElm> ().First ();
			var spdt = Get<Switch2Elm> (sim);
			// The resistors come in dump order: R1 on the SPST, then the SPDT's throws at x = 64
			// and x = 128; 10 V over 1 kΩ gives 0.01 A.
			var rs = sim.GetAllElements ().OfType<ResistorElm> ().ToList ();
			// Rounding to 6 places lets exact arrays be compared.
			Func<double[]> currents = () => {
				sim.Update (true);
				Assert.False (sim.HasError);
				return rs.Select (r => Math.Round (r.getCurrent (), 6)).ToArray ();
			};
			Assert.Equal (new [] { 0.01, 0.01, 0 }, currents ());
			sim.DoSwitchDown (spst);
			sim.DoSwitchDown (spdt);
			Assert.Equal (new [] { 0, 0, 0.01 }, currents ());
			// After one press the dump shows position 1, with the last field still false.
			Assert.EndsWith (" 1 false", spst.dump ());
			// Only the SPST toggles back, so R1 conducts again while the SPDT stays on the x = 128
			// resistor.
			sim.DoSwitchDown (spst);
			Assert.Equal (new [] { 0.01, 0, 0.01 }, currents ());
		}

		[Fact]
		public void PushSwitchConductsOnlyWhilePressed ()
		{
			// This line ends in true and starts at position 1, and the asserts below show it
			// conducts only between TouchesBegan and TouchesEnded.
			var sim = Load (
				"v 96 224 96 96 0 0 40 10 0 0 0.5\n" +
				"s 96 96 224 96 0 1 true\n" +
				"r 224 96 224 224 0 1000\n" +
				"w 96 224 224 224 0\n");
			var button = Get<SwitchElm> (sim);
			var r = Get<ResistorElm> (sim);
			Assert.True (button.UserInteractionEnabled);
			sim.Update (true);
			Assert.Equal (0, r.getCurrent (), 9);
			button.TouchesBegan (new CanvasTouch[0]);
			sim.Update (true);
			Assert.Equal (0.01, r.getCurrent (), 9);
			button.TouchesEnded (new CanvasTouch[0]);
			sim.Update (true);
			Assert.Equal (0, r.getCurrent (), 9);
		}

		[Fact]
		public void PortsBecomeThePinsOfASubcircuit ()
		{
			// Pin 1 to pin 2 through 1 kΩ; the ports are listed in reverse pin order.
			var repo = new SubcircuitRepo ();
			var dump = Load (
				"O 288 96 352 96 0 2\n" +
				"O 96 96 32 96 0 1\n" +
				"r 96 96 288 96 0 1000\n").DumpCircuit ();
			Assert.True (CircuitRepositoryEx.DumpContainsPorts (dump));
			repo.Save ("elm5-ports", dump);
			var sim = new CirSim (new NoCircuitRepo ()) { SubcircuitRepo = repo };
			sim.ReadDump ("220 320 96 320 224 0 elm5-ports\n", false);
			var sub = Get<SubcircuitElm> (sim);
			// Posts follow pin numbers rather than the order of the port lines, so post 0 is pin
			// 1.
			Assert.Equal (2, sub.getPostCount ());
			Assert.Equal (1, sub.GetPostPort (0).PinNumber);
			var p0 = sub.getPost (0);
			var p1 = sub.getPost (1);
			// Passing true keeps the subcircuit, which is still used below, and the wires reach
			// the post coordinates read above.
			sim.ReadDump (
				"v 96 224 96 96 0 0 40 10 0 0 0.5\n" +
				$"w 96 96 {p0.X} {p0.Y} 0\n" +
				$"w 96 224 {p1.X} {p1.Y} 0\n", true);
			sim.Update (true);
			Assert.False (sim.HasError);
			Assert.Equal (0.01, Get<VoltageElm> (sim).getCurrent (), 9);
			// 10 V across the inner 1 kΩ gives 0.01 A, and the port voltages differ by the full 10
			// V.
			Assert.Equal (10, sub.GetPostPort (0).Voltage - sub.GetPostPort (1).Voltage, 6);
		}

		/// <summary>
		/// A crystal (three internal nodes) between the ports draws the same current as one placed
		/// directly across the source.
		/// </summary>
		[Fact]
		public void SubcircuitPartWithInternalNodesActsAsOnItsOwn ()
		{
			const string header = "$ 128 32 1e-5 0 5 50\n";
			const string source = "v 96 224 96 96 0 1 40 10 0 0 0.5\n";
			var repo = new SubcircuitRepo ();
			repo.Save ("elm5-crystal", header + "O 288 96 352 96 0 2\nO 96 96 32 96 0 1\n254 96 96 288 96 0 32768 1.6e-12 3.5e-15 90000\n");
			var sim = new CirSim (new NoCircuitRepo ()) { SubcircuitRepo = repo };
			sim.ReadDump (header + "220 320 96 320 224 0 elm5-crystal\n", false);
			var sub = Get<SubcircuitElm> (sim);
			sim.ReadDump (source + Wire (new CircuitPoint (96, 96), sub.getPost (0)) + Wire (new CircuitPoint (96, 224), sub.getPost (1)), true);
			var flat = Load (header + source + "254 96 96 96 224 0 32768 1.6e-12 3.5e-15 90000\n");
			// Ten steps are compared to 15 places, so the subcircuit must match the flat crystal
			// step by step and not only at the end.
			for (var i = 0; i < 10; i++) {
				sim.Update (true);
				flat.Update (true);
				Assert.False (sim.HasError);
				Assert.Equal (Get<VoltageElm> (flat).getCurrent (), Get<VoltageElm> (sim).getCurrent (), 15);
			}
		}
	}
}
