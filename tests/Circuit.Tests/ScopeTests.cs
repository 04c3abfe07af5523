/*
 * Checks the scope and the expression parser against 10 V across R1 = 1 kΩ: tracks record element
 * values or parsed expressions at a rate set by DisplayDuration, are written to CSV and drawn with
 * value labels, and permanent tracks survive the dump and are dropped with their element. Names
 * like R1 resolve only when the simulator's elements are passed to Expression.Parse.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Circuit;
using Circuit.Elements;
using CrossGraphics;
using Xunit;
using static Circuit.Tests.Circuits;

namespace Circuit.Tests
{
	public class ScopeTests
	{
		// 10 V across R1 = 1 kΩ.
		const string Loop =
			"v 96 224 96 96 0 0 40 10 0 0 0.5\n" +
			"r 96 96 288 96 0 1000\n" +
			"> R1\n" +
			"w 288 96 288 224 0\n" +
			"w 96 224 288 224 0\n";

		/// <summary>
		/// Without a simulator the element list is null, so element names cannot resolve; the
		/// invariant culture fixes the decimal point.
		/// </summary>
		static Expression Parse (string text, CirSim sim = null)
		{
			return Expression.Parse (text, sim == null ? null : sim.GetAllElements (), CultureInfo.InvariantCulture);
		}

		[Fact]
		public void RunningScopeRecordsTracksAndWritesThemAsCsv ()
		{
			var sim = Load (Loop);
			var r1 = sim.GetAllElements ().OfType<ResistorElm> ().Single ();
			var scope = sim.EnsureScope ();
			// Records every second step.
			scope.DisplayDuration = Scope.SamplesPerDisplay * 2 * sim.SimTimeStep;
			// Value index 1 is R1's current, named R1.I.
			scope.AddTrack (r1, 1, ScopeTrackRetentionPolicy.Permanent);
			// As the document's "add scope track" sheet does.
			scope.AddTrack (Parse ("R1.I*1k + t", sim), ScopeTrackRetentionPolicy.Permanent, pen: null);
			for (int i = 0; i < 200; i++)
				sim.Update (true);
			var tracks = scope.GetTracks ();
			Assert.Equal (0.01, tracks [0].Value, 9);
			// 0.01 A × 1k = 10, plus the scope's time.
			Assert.Equal (10 + scope.Time, tracks [1].Value, 6);

			var w = new StringWriter ();
			scope.WriteCsv (w, ",");
			// Splitting on both newline characters and dropping empties makes the row count
			// independent of line endings.
			var lines = w.ToString ().Split (new [] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal ("t,R1.I,R1.I*1k + t", lines [0]);
			Assert.Equal (100, lines.Length - 1);
			foreach (var row in lines.Skip (1)) {
				var v = row.Split (',').Select (s => double.Parse (s, CultureInfo.InvariantCulture)).ToArray ();
				Assert.Equal (0.01, v [1], 9);
				Assert.Equal (10 + v [0], v [2], 6);
			}

			// The big scope's drawing labels each track with its value.
			var svg = new StringWriter ();
			var g = new SvgGraphics (svg, new RectangleF (0, 0, 600, 300));
			g.BeginDrawing ();
			scope.Draw (g, tracks.ToArray (), new RectangleF (0, 0, 600, 300), showTimeAxis: true, showMenu: true, crosshairs: true, automatic: false);
			g.EndDrawing ();
			// 10 mA is labelled with the m prefix and three decimals.
			Assert.Contains ("R1.I = 10.000m", svg.ToString ());
		}

		[Fact]
		public void ExpressionsParseOperatorsUnitsAndNamedValues ()
		{
			var sim = Load (Loop);
			sim.Update (true);
			// −4 shows that ^ binds tighter than the unary minus.
			Assert.Equal (-4, Parse ("-2^2").Eval (0));
			Assert.Equal (7, Parse ("1 + 2*3").Eval (0));
			Assert.Equal (1.5, Parse ("(1 + 2)/2").Eval (0));
			Assert.Equal (1e-5, Parse ("10uF").Eval (0));
			Assert.Equal (4700, Parse ("4.7k").Eval (0));
			Assert.Equal (1e6, Parse ("1M").Eval (0));
			Assert.Equal (1, Parse ("sin(pi/2)").Eval (0), 12);
			Assert.Equal (3, Parse ("2*t + 1").Eval (1));
			// Under de-DE the comma is the decimal separator, so 1,5k is 1.5 × 1000.
			Assert.Equal (1500, Expression.Parse ("1,5k", null, new CultureInfo ("de-DE")).Eval (0));
			// A lone value of a named element is that value, with the meter's name for it.
			var vd = Parse ("r1.vd", sim);
			Assert.Equal ("R1.Vd", Assert.IsType<ElementValueExpression> (vd).ToString ());
			Assert.Equal (10, vd.Eval (0), 6);
			// R1.P = 10 V × 0.01 A = 0.1 W, and 0.1 × 2000 = 200.
			Assert.Equal (200, Parse ("R1.P * 2k", sim).Eval (0), 6);
			// Bad text gives no expression, so no track is added.
			foreach (var bad in new [] { "1 +", "2t", "R1.Q", "R2.I", "foo(1)", "(1", "" })
				Assert.Null (Parse (bad, sim));
			Assert.False (new Evaluator ().Eval ("3 *").Success);
		}

		[Fact]
		public void PermanentTracksSurviveTheDumpAndLeaveWithTheirElement ()
		{
			var sim = Load (Loop);
			var r1 = sim.GetAllElements ().OfType<ResistorElm> ().Single ();
			var scope = sim.EnsureScope ();
			scope.DisplayDuration = 0.02;
			scope.AddTrack (r1, 2, ScopeTrackRetentionPolicy.Permanent);
			scope.AddTrack (Parse ("R1.I * 2", sim), ScopeTrackRetentionPolicy.Permanent).UserTrigger = new ScopeTrigger { Level = 1, Event = ScopeTriggerEvent.FallingEdge };
			// The AutoAdded track is left out of the dump, so the copy holds only the two
			// permanent tracks.
			scope.AddTrack (r1, 1, ScopeTrackRetentionPolicy.AutoAdded);

			var copy = Load (sim.DumpCircuit ());
			var s2 = copy.ActiveScope;
			var r1b = copy.GetAllElements ().OfType<ResistorElm> ().Single ();
			Assert.Equal (0.02, s2.DisplayDuration);
			Assert.Equal (new [] { "R1.Vd", "R1.I * 2" }, s2.GetTracks ().Select (t => t.Expression.ToString ()));
			Assert.Equal (ScopeTriggerEvent.FallingEdge, s2.GetTracks () [1].UserTrigger.Event);
			// Both kept tracks refer to R1, one directly and one through its expression.
			Assert.Equal (2, s2.GetElementRefs (r1b).Count);

			s2.RemoveElement (r1b);
			// Removing R1 drops every track that refers to it.
			Assert.Empty (s2.GetTracks ());
		}
	}
}
