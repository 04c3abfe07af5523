using System;
using System.Linq;
using Circuit;
using Circuit.Elements;
using Xunit;
using static Circuit.Tests.Circuits;

namespace Circuit.Tests
{
	public class ElementsActiveTests
	{
		static string Rail (CircuitPoint p, double v)
		{
			return Wave (p, 0, 40, v, 0, .5);
		}

		static string Wave (CircuitPoint p, int waveform, double f, double max, double bias, double duty)
		{
			return $"R {p.X} {p.Y} {p.X - 32} {p.Y} 0 {waveform} {f} {max} {bias} 0 {duty}\n";
		}

		static string Ground (CircuitPoint p)
		{
			return $"g {p.X} {p.Y} {p.X} {p.Y + 32} 0\n";
		}

		/// <summary>
		/// A resistor from p to a new point, returned in q.
		/// </summary>
		static string Res (CircuitPoint p, double r, int dx, int dy, out CircuitPoint q)
		{
			q = new CircuitPoint (p.X + dx, p.Y + dy);
			return $"r {p.X} {p.Y} {q.X} {q.Y} 0 {r}\n";
		}

		[Fact]
		public void EachElementReadsDumpsBackAndDraws ()
		{
			var lines = new [] {
				"t 96 192 160 192 0 1 100",
				"t 96 192 160 192 0 -1 50",
				"f 96 192 160 192 0 1.5 0.02",
				"f 96 192 160 192 1 2 0.05",
				"j 96 192 160 192 1 -3 0.001",
				"a 96 192 224 192 0 12 -12 200000",
				"C 96 192 224 192 0 5 0",
				"177 96 96 96 160 0 0.02 0.004 500",
				"173 96 192 160 192 0 100 0.003",
				"178 96 192 96 256 0 12",
				"165 96 192 96 256 2",
				"159 96 96 96 160 0 10 1000000000",
				"160 96 192 160 192 0 20 10000000000",
			};
			foreach (var line in lines)
				AssertDumpsBackAndDraws (line);
		}

		/// <summary>
		/// Base through rb from a rail at vb, collector through 1 kΩ from 5 V (10 V for the PNP,
		/// whose emitter sits at 10 V).
		/// </summary>
		static TransistorElm Bjt (int pnp, double vb, double rb)
		{
			var line = $"t 96 192 160 192 0 {pnp} 100\n";
			var p = Posts (line);
			CircuitPoint b, c;
			var dump = line +
				Res (p [0], rb, -64, 0, out b) + Rail (b, vb) +
				Res (p [1], 1000, 64, 0, out c) + (pnp == 1 ? Rail (c, 5) + Ground (p [2]) : Ground (c) + Rail (p [2], 10));
			var sim = Load (dump);
			RunTo (sim, .001);
			return Get<TransistorElm> (sim);
		}

		[Fact]
		public void NpnSwitchTurnsOnWithBaseCurrent ()
		{
			// No base current: cut off, the collector stays at 5 V.
			var t = Bjt (1, 0, 10000);
			Assert.Equal (5, t.getVoltageDiff (), 3);
			// 0.43 mA into the base would carry 43 mA: saturated, the load takes nearly all 5 V.
			t = Bjt (1, 5, 10000);
			Assert.InRange (t.getVoltageDiff (), 0, .2);
			Assert.InRange (t.getCurrent (), .0048, .005);
			// In the active region the collector current is beta times the base current.
			t = Bjt (1, 5, 1e6);
			Assert.Equal (100, t.getScopeValue (1) / t.getScopeValue (2), 1);
			Assert.InRange (t.getScopeValue (3), .55, .7);
			// The PNP mirror: base pulled 5 V below its emitter.
			t = Bjt (-1, 5, 1e6);
			Assert.Equal (100, t.getScopeValue (1) / t.getScopeValue (2), 1);
			Assert.InRange (t.getCurrent (), -5e-4, -3e-4);
		}

		/// <summary>
		/// Gate at vg, drain through 10 kΩ from 10 V, source grounded; the p-channel one mirrored
		/// with its source at 10 V and its drain load grounded.
		/// </summary>
		static double DrainCurrent (int flags, double vg)
		{
			var line = $"f 96 192 160 192 {flags} 1.5 0.02\n";
			var p = Posts (line);
			CircuitPoint d;
			var dump = line + Rail (p [0], vg) + Res (p [2], 10000, 64, 0, out d) +
				(flags == 0 ? Rail (d, 10) + Ground (p [1]) : Ground (d) + Rail (p [1], 10));
			var sim = Load (dump);
			RunTo (sim, .001);
			return Get<MosfetElm> (sim).getCurrent ();
		}

		[Fact]
		public void MosfetConductsAboveItsThreshold ()
		{
			Assert.InRange (DrainCurrent (0, 1.4), 0, 1e-6);
			// Saturated: beta / 2 · (1.7 - 1.5)² = 0.4 mA.
			Assert.Equal (4e-4, DrainCurrent (0, 1.7), 6);
			// Triode region: (10 - vds) / 10 kΩ = 0.02 · (2.5 vds - vds² / 2) gives vds = 0.02004.
			Assert.Equal ((10 - .02004) / 10000, DrainCurrent (0, 4), 7);
			Assert.Equal (-4e-4, DrainCurrent (1, 10 - 1.7), 6);
			Assert.InRange (DrainCurrent (1, 10 - 1.4), -1e-6, 0);
		}

		/// <summary>
		/// vin through 1 kΩ into the inverting input, 10 kΩ feedback, non-inverting input
		/// grounded.
		/// </summary>
		static double InvertingAmp (double vin)
		{
			var line = "a 96 192 224 192 0 15 -15 100000\n";
			var p = Posts (line);
			CircuitPoint i, f;
			var dump = line + Res (p [0], 1000, -64, 0, out i) + Rail (i, vin) + Ground (p [1]) +
				Res (p [0], 10000, 0, -64, out f) + Wire (f, new CircuitPoint (p [2].X, f.Y)) +
				Wire (new CircuitPoint (p [2].X, f.Y), p [2]);
			var sim = Load (dump);
			RunTo (sim, .001);
			return Get<OpAmpElm> (sim).getVoltageDiff ();
		}

		[Fact]
		public void InvertingAmplifierGivesItsGainWithinTheRails ()
		{
			Assert.Equal (-10, InvertingAmp (1), 2);
			Assert.Equal (5, InvertingAmp (-.5), 2);
			Assert.Equal (-15, InvertingAmp (2), 3);
		}

		[Fact]
		public void ComparatorSwitchesAtItsReference ()
		{
			var line = "C 96 192 224 192 0 5 0\n";
			var p = Posts (line);
			CircuitPoint o;
			// A ramp from 0 to 5 V over 1 s on the + input, 2 V on the - input.
			var dump = line + Rail (p [0], 2) + Wave (p [1], 4, 1, 2.5, 2.5, .5) +
				Res (p [2], 1000, 64, 0, out o) + Ground (o);
			var sim = Load (dump);
			var c = Get<VoltageComparatorElm> (sim);
			RunTo (sim, .39);
			Assert.Equal (0, c.getVoltageDiff (), 3);
			RunTo (sim, .41);
			Assert.Equal (5, c.getVoltageDiff (), 3);
		}

		/// <summary>
		/// A 5 V regulator fed from vin with a 100 Ω load; returns the output voltage and the
		/// input current.
		/// </summary>
		static double Regulator (double vin, out double iin)
		{
			var line = "178 96 192 96 256 0 5\n";
			var p = Posts (line);
			CircuitPoint o;
			var dump = line + Rail (p [0], vin) + Ground (p [2]) + Res (p [1], 100, 64, 0, out o) + Ground (o);
			var sim = Load (dump);
			RunTo (sim, .001);
			iin = Get<RailElm> (sim).getCurrent ();
			return sim.GetAllElements ().OfType<ResistorElm> ().Single ().getVoltageDiff ();
		}

		[Fact]
		public void RegulatorHoldsItsOutput ()
		{
			double iin;
			Assert.Equal (5, Regulator (12, out iin), 2);
			// The load current is drawn from the input.
			Assert.Equal (.05, Math.Abs (iin), 4);
			Assert.Equal (5, Regulator (7.5, out iin), 2);
			// Below the dropout the output follows the input 2 V down.
			Assert.Equal (4, Regulator (6, out iin), 1);
			Assert.Equal (0, Regulator (1, out iin), 6);
		}

		[Fact]
		public void TimerOscillatesInAstableUse ()
		{
			// RA = 1 kΩ from 5 V to dis, RB = 10 kΩ from dis to th and tr, C = 10 µF.
			var line = "165 192 192 192 256 0\n";
			var p = Posts (line);
			CircuitPoint a, o;
			var dump = line + Rail (p [3], 5) + Ground (p [6]) +
				Res (p [0], 1000, -64, 0, out a) + Rail (a, 5) +
				$"r {p [0].X} {p [0].Y} {p [2].X} {p [2].Y} 0 10000\n" + Wire (p [2], p [1]) +
				$"c {p [1].X} {p [1].Y} {p [1].X} {p [1].Y + 64} 0 1e-5\n" + Ground (new CircuitPoint (p [1].X, p [1].Y + 64)) +
				Res (p [5], 1000, 64, 0, out o) + Ground (o);
			var sim = Load (dump);
			var load = sim.GetAllElements ().OfType<ResistorElm> ().Last ();
			var cap = Get<CapacitorElm> (sim);
			bool high = true;
			var rises = new System.Collections.Generic.List<double> ();
			double vmin = 5, vmax = 0;
			while (sim.SimTime < 1) {
				sim.Update (true);
				bool h = load.getVoltageDiff () > 2.5;
				if (h && !high)
					rises.Add (sim.SimTime);
				high = h;
				if (sim.SimTime > .2) {
					vmin = Math.Min (vmin, cap.getVoltageDiff ());
					vmax = Math.Max (vmax, cap.getVoltageDiff ());
				}
			}
			// Period 0.693 (RA + 2 RB) C = 0.1455 s; the capacitor swings between 1/3 and 2/3 of
			// the supply.
			Assert.InRange (rises.Count, 5, 7);
			Assert.Equal (.1455, (rises.Last () - rises.First ()) / (rises.Count - 1), 2);
			Assert.Equal (5.0 / 3, vmin, 1);
			Assert.Equal (10.0 / 3, vmax, 1);
		}

		[Fact]
		public void ScrLatchesUntilItsCurrentFallsBelowHolding ()
		{
			var line = "177 96 96 96 160 0 0.01 0.005 1000\n";
			var p = Posts (line);
			CircuitPoint a, g;
			// The anode supply is 10 V except over 0.4-0.5 s; the gate gets 43 mA over 0-0.05 s.
			var dump = line + Res (p [0], 1000, 0, -64, out a) + Wave (a, 2, 2, 5, 5, .8) + Ground (p [1]) +
				Res (p [2], 100, 64, 0, out g) + Wave (g, 5, 1, 5, 0, .05);
			var sim = Load (dump);
			var scr = Get<ScrElm> (sim);
			RunTo (sim, .02);
			Assert.InRange (scr.getCurrent (), .009, .0095);
			RunTo (sim, .3);
			Assert.InRange (scr.getCurrent (), .009, .0095);
			RunTo (sim, .7);
			Assert.InRange (scr.getCurrent (), 0, 1e-6);
		}

		[Fact]
		public void JfetAndTriodeFollowTheirLaws ()
		{
			// JFET: drain through 100 Ω from 10 V; at 0 V on the gate beta / 2 · 4² = 10 mA flows.
			var line = "j 96 192 160 192 0 -4 0.00125\n";
			var p = Posts (line);
			CircuitPoint d;
			Func<double, double> jfet = vg => {
				var sim = Load (line + Rail (p [0], vg) + Ground (p [1]) + Res (p [2], 100, 64, 0, out d) + Rail (d, 10));
				RunTo (sim, .001);
				return Get<JfetElm> (sim).getCurrent ();
			};
			Assert.Equal (.01, jfet (0), 6);
			Assert.InRange (jfet (-4.5), 0, 1e-6);
			// Triode: plate through 100 kΩ from 250 V; the grid at -2 V gives vp = 215.06 V.
			line = "173 96 192 160 192 0 93 0.002\n";
			p = Posts (line);
			Func<double, double> triode = vg => {
				var sim = Load (line + Rail (p [1], vg) + Ground (p [2]) + Res (p [0], 100000, 64, 0, out d) + Rail (d, 250));
				RunTo (sim, .001);
				return Get<TriodeElm> (sim).getCurrent ();
			};
			Assert.Equal (3.494e-4, triode (-2), 6);
			Assert.InRange (triode (-3), 0, 1e-6);
		}

		[Fact]
		public void AnalogSwitchesFollowTheirControl ()
		{
			// A single throw from a 5 V rail to a 1 kΩ load, and a double throw whose posts 1 and 2
			// each lead to a 1 kΩ load.
			var spst = "159 96 96 96 160 0 20 10000000000\n";
			var spdt = "160 320 192 384 192 0 20 10000000000\n";
			var p = Posts (spst);
			var q = Posts (spdt);
			CircuitPoint o1, o2, o3;
			Func<double, double[]> run = vc => {
				var sim = Load (spst + Rail (p [0], 5) + Res (p [1], 1000, 0, 64, out o1) + Ground (o1) + Rail (p [2], vc) +
					spdt + Rail (q [0], 5) + Res (q [1], 1000, 64, 0, out o2) + Ground (o2) +
					Res (q [2], 1000, 64, 0, out o3) + Ground (o3) + Rail (q [3], vc));
				RunTo (sim, .001);
				return sim.GetAllElements ().OfType<ResistorElm> ().Select (r => r.getVoltageDiff ()).ToArray ();
			};
			var v = run (0);
			Assert.Equal (0, v [0], 6);
			Assert.Equal (5 * 1000 / 1020.0, v [1], 6);
			Assert.Equal (0, v [2], 6);
			v = run (5);
			Assert.Equal (5 * 1000 / 1020.0, v [0], 6);
			Assert.Equal (0, v [1], 6);
			Assert.Equal (5 * 1000 / 1020.0, v [2], 6);
		}
	}
}
