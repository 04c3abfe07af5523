using System;
using System.Collections.Generic;
using System.Linq;
using Circuit;
using Circuit.Elements;
using Xunit;
using static Circuit.Tests.Circuits;

namespace Circuit.Tests
{
	public class ElementsPassiveTests
	{
		// Options line: automatic bandwidth off, 10 µs steps.
		const string Header = "$ 128 32 1e-5 0 5 50\n";

		static void Run (CirSim sim, double t)
		{
			while (sim.SimTime < t)
				sim.Update (true);
		}

		static T Elm<T> (CirSim sim, int i = 0)
		{
			return sim.GetAllElements ().OfType<T> ().ElementAt (i);
		}

		class RecordingPlayer : AudioPlayer
		{
			public readonly List<double> Samples = new List<double> ();
			public RecordingPlayer (int hz) : base (hz) { }
			public override void EmitSample (CirSim circuit, double volts) { Samples.Add (volts); }
			public override void Stop () { }
		}

		[Fact]
		public void LcCircuitRingsAtItsFrequency ()
		{
			// A 10 V step into 10 mH and 10 µF in series: f = 1/(2π√LC) = 503.3 Hz, and the
			// undamped capacitor swings up to twice the step.
			var sim = Load (Header + "v 96 224 96 96 0 0 40 10 0 0 0.5\nl 96 96 288 96 0 0.01\n" +
				"c 288 96 288 224 0 1e-5\nw 96 224 288 224 0\n");
			var ind = Elm<InductorElm> (sim);
			int crossings = 0;
			double last = 0, first = 0, lastCrossing = 0, vmax = 0;
			while (sim.SimTime < 0.02) {
				sim.Update (true);
				double i = ind.getCurrent ();
				if (last > 0 && i <= 0) {
					if (crossings++ == 0)
						first = sim.SimTime;
					lastCrossing = sim.SimTime;
				}
				last = i;
				vmax = Math.Max (vmax, Elm<CapacitorElm> (sim).getVoltageDiff ());
			}
			Assert.InRange ((crossings - 1) / (lastCrossing - first), 498, 508);
			Assert.InRange (vmax, 19.9, 20.05);
		}

		[Fact]
		public void DiodesConductOneWayZenerClampsAndLedLights ()
		{
			// From 12 V through 1 kΩ each: a diode forward, a diode backward, a zener backward and
			// an LED (through 220 Ω) forward.
			var sim = Load (Header + "v 32 224 32 96 0 0 40 12 0 0 0.5\n" +
				"r 32 96 96 96 0 1000\nd 96 96 96 224 0 0.805904783\n" +
				"r 32 96 160 96 0 1000\nd 160 224 160 96 0 0.805904783\n" +
				"r 32 96 224 96 0 1000\nz 224 224 224 96 0 0.805904783 5.6\n" +
				"r 32 96 288 96 0 220\n162 288 96 288 224 0 2.1024259 1 0 0\n" +
				"w 32 224 96 224 0\nw 96 224 160 224 0\nw 160 224 224 224 0\nw 224 224 288 224 0\n");
			sim.Update (true);
			Assert.False (sim.HasError);
			var forward = Elm<DiodeElm> (sim, 0);
			Assert.InRange (forward.getVoltageDiff (), 0.6, 0.8);
			Assert.InRange (forward.getCurrent (), 0.0112, 0.0114);
			var backward = Elm<DiodeElm> (sim, 1);
			Assert.InRange (backward.getVoltageDiff (), -12.0001, -11.9999);
			Assert.InRange (Math.Abs (backward.getCurrent ()), 0, 1e-9);
			var zener = Elm<ZenerElm> (sim);
			Assert.InRange (zener.getVoltageDiff (), -5.7, -5.5);
			Assert.InRange (zener.getCurrent (), -0.0066, -0.0062);
			var led = Elm<LedElm> (sim);
			Assert.InRange (led.getVoltageDiff (), 1.9, 2.2);
			Assert.Equal (1, led.Brightness);
		}

		[Fact]
		public void ZenerBelowBreakdownConverges ()
		{
			// 1 V through 1 kΩ onto a 5.6 V zener, reverse biased.
			var sim = Load (Header + "v 96 224 96 96 0 0 40 1 0 0 0.5\nr 96 96 256 96 0 1000\n" +
				"z 256 224 256 96 0 0.805904783 5.6\nw 96 224 256 224 0\n");
			for (int i = 0; i < 5; i++)
				sim.Update (true);
			var zener = Elm<ZenerElm> (sim);
			Assert.True (zener.IsConverged);
			Assert.InRange (sim.subIterations, 0, 3);
			Assert.InRange (zener.getVoltageDiff (), -1.0001, -0.9999);
		}

		[Fact]
		public void TransformersStepTheVoltageByTheirRatio ()
		{
			// 10 V at 50 Hz on a 1:3 transformer and a 1:2 centre-tapped one, each loaded by
			// 100 kΩ per secondary winding.
			var sim = Load ("$ 128 32 1e-4 0 5 50\nv 96 224 96 96 0 1 50 10 0 0 0.5\n" +
				"T 96 96 160 224 0 4 3 0.999\nr 160 96 160 224 0 100000\nw 96 224 160 224 0\n" +
				"169 96 96 224 224 0 4 2 0.999\nr 224 96 224 160 0 100000\nr 224 160 224 224 0 100000\n");
			var loads = sim.GetAllElements ().OfType<ResistorElm> ().ToList ();
			var peaks = new double[3];
			Run (sim, 0.1);
			while (sim.SimTime < 0.14) {
				sim.Update (true);
				for (int i = 0; i < 3; i++)
					peaks [i] = Math.Max (peaks [i], loads [i].getVoltageDiff ());
			}
			Assert.InRange (peaks [0], 29.7, 30.05);
			Assert.InRange (peaks [1], 9.9, 10.02);
			Assert.InRange (peaks [2], 9.9, 10.02);
		}

		[Fact]
		public void LampFilamentWarmsUpToItsNominalPower ()
		{
			// 100 W at 120 V: the cold filament takes a large inrush current, the hot one 0.833 A.
			var sim = Load ("$ 128 32 1e-3 0 5 50\nv 96 224 96 96 0 0 40 120 0 0 0.5\n" +
				"181 96 96 96 224 0 100 120 0.4 0.4\n");
			var lamp = Elm<LampElm> (sim);
			sim.Update (true);
			Assert.InRange (lamp.getCurrent (), 10, 15);
			Run (sim, 3);
			Assert.InRange (lamp.getCurrent (), 0.83, 0.837);
		}

		[Fact]
		public void PotAndSensorsFollowTheirSettings ()
		{
			// 10 V across: a pot with its wiper a quarter of the way from the top, a photoresistor
			// (1 kΩ lit, 1 MΩ dark) at half light and a 10 kΩ thermistor (B = 3950 K) at 50 °C.
			var sim = Load (Header + "v 32 224 32 96 0 0 40 10 0 0 0.5\n" +
				"174 96 96 96 224 0 1000 0.25\nr 64 160 64 224 0 1e9\n" +
				"190 160 96 160 224 0 1 1000 1000000 0.5\n192 224 96 224 224 0 1 10000 3950 50\n" +
				"w 32 96 96 96 0\nw 96 96 160 96 0\nw 160 96 224 96 0\n" +
				"w 32 224 64 224 0\nw 64 224 96 224 0\nw 96 224 160 224 0\nw 160 224 224 224 0\n");
			sim.Update (true);
			Assert.InRange (Elm<ResistorElm> (sim).getVoltageDiff (), 7.4999, 7.5001);
			Assert.InRange (10 / Elm<PhotoresistorElm> (sim).getCurrent (), 31622, 31624);
			Assert.InRange (10 / Elm<ThermistorElm> (sim).getCurrent (), 3587, 3589);
		}

		[Fact]
		public void TransmissionLineDelaysTheWave ()
		{
			// A 1 V step through 75 Ω into a 75 Ω line of 1 ms, matched at the far end.
			var sim = Load (Header + "v 32 224 32 96 0 0 40 1 0 0 0.5\nr 32 96 96 96 0 75\n" +
				"171 96 96 352 96 0 0.001 75\nr 352 96 352 128 0 75\n" +
				"w 32 224 96 224 0\nw 96 224 96 128 0\nw 352 128 352 224 0\nw 96 224 352 224 0\n");
			var load = Elm<ResistorElm> (sim, 1);
			Run (sim, 0.00095);
			Assert.Equal (0, load.getVoltageDiff (), 6);
			Run (sim, 0.002);
			Assert.Equal (0.5, load.getVoltageDiff (), 6);
		}

		[Fact]
		public void MotorBackEmfLimitsItsCurrent ()
		{
			// 5 V on 1 Ω with K = 0.05 V·s: it spins up to nearly 100 rad/s, where the back EMF
			// leaves only the friction current.
			var sim = Load ("$ 128 32 1e-4 0 5 50\nv 96 224 96 96 0 0 40 5 0 0 0.5\n" +
				"191 96 96 96 224 0 1 0.05 0.05 0.0001 0.00001\n");
			var motor = Elm<DCMotorElm> (sim);
			double peak = 0;
			while (sim.SimTime < 1) {
				sim.Update (true);
				peak = Math.Max (peak, motor.getCurrent ());
			}
			Assert.InRange (peak, 2, 5);
			Assert.InRange (motor.getCurrent (), 0.019, 0.021);
		}

		[Fact]
		public void RelayCoilTakesItsEditedInductance ()
		{
			var relay = "246 96 96 224 96 0 1 0.2 0.05 1000000 5 250";
			var p = Posts (relay);
			var sim = Load (Header + relay + $"\nv {p [3].X} {p [3].Y} {p [2].X} {p [2].Y} 0 0 40 5 0 0 0.5\n");
			var coil = Elm<RelayElm> (sim);
			// 20 H on 250 Ω: after 2 ms, 20 mA × (1 − e^(−2/80)) = 0.49 mA.
			coil.setEditValue (5, new EditInfo ("Coil Inductance (H)", 20));
			Run (sim, 0.002);
			Assert.InRange (Math.Abs (coil.getCurrent ()), 0.00045, 0.00055);
		}

		[Fact]
		public void BuzzerPlaysItsToneWhilePowered ()
		{
			var sim = Load ("$ 128 32 2.2675736961451248e-05 0 5 50\nv 96 224 96 96 0 0 40 5 0 0 0.5\n" +
				"193 96 96 96 224 0 200 2000 5\n");
			RecordingPlayer player = null;
			sim.NewAudioPlayer = hz => player = new RecordingPlayer (hz);
			Run (sim, 0.01);
			Assert.Equal (44100, player.SimFrequency);
			var s = player.Samples.Skip (1).ToList ();
			// 2 kHz at full volume: 40 sign changes in 10 ms.
			Assert.All (s, v => Assert.Equal (1, Math.Abs (v), 6));
			Assert.InRange (s.Zip (s.Skip (1), (a, b) => a != b ? 1 : 0).Sum (), 39, 41);
		}

		[Fact]
		public void ElementsDumpBackTheirOwnLines ()
		{
			var lines = new[] {
				"c 96 96 96 224 2 0.001", "l 96 96 96 224 0 0.01", "d 96 96 96 224 0 0.7",
				"z 96 96 96 224 0 0.805904783 5.6", "162 96 96 96 224 0 2.1 0 1 0",
				"181 96 96 96 224 0 60 230 0.2 0.3", "174 96 96 96 224 0 5000 0.3",
				"190 96 96 96 224 0 2000000 500 2000000 0", "192 96 96 96 224 0 4700 4700 3000 25",
				"T 96 96 160 224 0 2 0.5 0.99", "169 96 96 160 224 0 2 0.5 0.99",
				"171 96 96 352 96 0 0.002 50", "191 96 96 96 224 0 2 0.1 0.02 0.001 0.0001",
				"193 96 96 96 224 0 100 1000 12", "E 96 96 96 224 0 75 1.5",
			};
			foreach (var line in lines) {
				var dump = Load (line).DumpCircuit ().Split ('\n').Select (l => l.TrimEnd ()).ToList ();
				Assert.Contains (line, dump);
			}
		}
	}
}
