/*
 * Checks the core solver on small circuits read from dump text: a resistor network against Ohm's
 * law, a capacitor's charge curve, a diode loop that needs sub-iterations, a dump that reads back
 * unchanged, and unsolvable circuits that must report a single error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Circuit;
using Circuit.Elements;
using Xunit;
using static Circuit.Tests.Circuits;

namespace Circuit.Tests
{
	public class EngineTests
	{
		// 10 V across R1 = 1 kΩ in series with R2 = 2 kΩ parallel to R3 = 2 kΩ; the source's
		// post 0 is ground.
		const string Divider =
			"v 96 224 96 96 0 0 40 10 0 0 0.5\n" +
			"r 96 96 288 96 0 1000\n" +
			"r 288 96 288 224 0 2000\n" +
			"w 288 96 416 96 0\n" +
			"r 416 96 416 224 0 2000\n" +
			"w 96 224 288 224 0\n" +
			"w 288 224 416 224 0\n";

		[Fact]
		public void ResistorNetworkFollowsOhmsLaw ()
		{
			var sim = Load (Divider);
			sim.Update (true);
			var rs = sim.GetAllElements ().OfType<ResistorElm> ().ToList ();
			Assert.False (sim.HasError);
			// R2 ∥ R3 = 1 kΩ, so 10 V over 2 kΩ gives 5 mA and 5 V across R1, split as 2.5 mA into
			// each 2 kΩ branch.
			Assert.Equal (5e-3, rs [0].getCurrent (), 9);
			Assert.Equal (5.0, rs [0].getVoltageDiff (), 6);
			Assert.Equal (2.5e-3, rs [1].getCurrent (), 9);
			Assert.Equal (2.5e-3, rs [2].getCurrent (), 9);
		}

		[Fact]
		public void CapacitorChargesWithTimeConstant ()
		{
			// RC = 1 kΩ × 1 mF = 1 s.
			var sim = Load (
				"v 96 224 96 96 0 0 40 10 0 0 0.5\n" +
				"r 96 96 288 96 0 1000\n" +
				"c 288 96 288 224 0 0.001\n" +
				"w 96 224 288 224 0\n");
			var cap = sim.GetAllElements ().OfType<CapacitorElm> ().Single ();
			while (sim.SimTime < 1)
				sim.Update (true);
			// The loop stops at the first step past 1 s, so the expected 10·(1 − e^−t) uses the
			// actual SimTime.
			double expected = 10 * (1 - Math.Exp (-sim.SimTime));
			Assert.InRange (cap.getVoltageDiff (), expected - 0.05, expected + 0.05);
			while (sim.SimTime < 5)
				sim.Update (true);
			// After five time constants, 10·(1 − e^−5) ≈ 9.93 V.
			Assert.InRange (cap.getVoltageDiff (), 9.9, 10.0);
		}

		[Fact]
		public void NonlinearCircuitIteratesToAConsistentSolution ()
		{
			var sim = Load (
				"v 96 224 96 96 0 0 40 5 0 0 0.5\n" +
				"r 96 96 288 96 0 1000\n" +
				"d 288 96 288 224 0\n" +
				"w 96 224 288 224 0\n");
			sim.Update (true);
			var r = sim.GetAllElements ().OfType<ResistorElm> ().Single ();
			var d = sim.GetAllElements ().OfType<DiodeElm> ().Single ();
			Assert.True (sim.subIterations > 0);
			Assert.InRange (d.getVoltageDiff (), 0.4, 0.9);
			// Both carry the same current, to within the diode's convergence tolerance.
			Assert.InRange (d.getCurrent (), r.getCurrent () * 0.98, r.getCurrent () * 1.02);
			// The resistor and diode drops add up to the 5 V source.
			Assert.Equal (5.0, r.getVoltageDiff () + d.getVoltageDiff (), 6);
		}

		[Fact]
		public void DumpReadsBackToTheSameCircuit ()
		{
			var sim = Load (Divider);
			var dump = sim.DumpCircuit ();
			foreach (var line in Divider.Split ('\n').Where (l => l.Length > 0))
				Assert.Contains (line, dump.Split ('\n').Select (l => l.TrimEnd ()));
			Assert.Equal (dump, Load (dump).DumpCircuit ());
		}

		[Theory]
		// Two ideal sources in parallel.
		[InlineData ("v 96 224 96 96 0 0 40 10 0 0 0.5\nv 96 224 96 96 0 0 40 5 0 0 0.5\n", "Wire loop with no resistance!")]
		// A current source whose far end floats.
		[InlineData ("g 96 224 96 256 0\ni 96 224 96 96 0 0.01 0 1 0 0 0.5\nr 96 96 288 96 0 1000\n", "No path for the current source!")]
		public void UnsolvableCircuitReportsAnError (string dump, string message)
		{
			var errors = new List<string> ();
			var sim = Load (dump, errors);
			// There are two steps, yet the list must hold the message only once.
			sim.Update (true);
			sim.Update (true);
			Assert.True (sim.HasError);
			Assert.Equal (new[] { message }, errors);
		}
	}
}
