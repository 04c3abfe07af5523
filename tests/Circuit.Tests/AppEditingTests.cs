using System;
using System.IO;
using System.Linq;
using SkiaSharp;
using Xunit;

namespace Circuit.Tests
{
	/// <summary>
	/// The program run as a user runs it: started on a circuit file (or none), driven by commands
	/// on standard input. The circuit view shows the canvas at 0.75 below a 40 point toolbar, so
	/// canvas (x, y) is at (0.75 x, 40 + 0.75 y) of the "display" picture.
	/// </summary>
	// The program runs in real time: one at a time, so the runs do not slow each other down.
	[Collection ("App")]
	public class AppEditingTests
	{
		// 10 V, 1 kΩ on top, 2 kΩ on the right, a closed switch along the bottom.
		const string Loop =
			"$ 1 16 5e-6 10 5 50\n" +
			"v 96 224 96 96 0 0 40 10 0 0 0.5\n" +
			"r 96 96 288 96 0 1000\n" +
			"r 288 96 288 224 0 2000\n" +
			"s 288 224 96 224 0 0 false\n";

		/// <summary>Counts the pixels of the circuit view (left of the inspector, below the toolbar) that match.</summary>
		static int Count (string png, Func<SKColor, bool> match, Action<int> eachX = null)
		{
			using (var bmp = SKBitmap.Decode (png)) {
				var n = 0;
				for (var y = 40; y < bmp.Height; y++)
					for (var x = 0; x < 760; x++)
						if (match (bmp.GetPixel (x, y))) {
							n++;
							eachX?.Invoke (x);
						}
				return n;
			}
		}

		static bool Dark (SKColor c) => c.Red < 80 && c.Green < 80 && c.Blue < 80;
		static bool Green (SKColor c) => c.Green > 150 && c.Red < 100 && c.Blue < 100;

		static int Width (string png)
		{
			int min = int.MaxValue, max = -1;
			Count (png, Dark, x => { min = Math.Min (min, x); max = Math.Max (max, x); });
			return max - min;
		}

		[Fact]
		public void StartsOnFileRunsAndPausesAndQuits ()
		{
			using (var app = new AppRunner ()) {
				app.Write ("loop.cir", Loop);
				// The toolbar's Simulate item pauses.
				app.Run ("# wait 800\ndisplay run.png\nmouse down 138 25\nmouse up 138 25\ndisplay paused.png\nquit", "loop.cir");
				Assert.Equal (0, app.ExitCode);
				// Running, the wires show their voltage in colour; paused, the circuit is drawn plain.
				Assert.True (Count (app.PathOf ("run.png"), Green) > 200);
				Assert.True (Count (app.PathOf ("paused.png"), Dark) > 500);
				Assert.Equal (0, Count (app.PathOf ("paused.png"), Green));
			}
		}

		[Fact]
		public void NewCircuitFromTemplateInsertSaveAndReopen ()
		{
			using (var app = new AppRunner ()) {
				app.Run ("quit");
				app.Write (app.SupportPath ("NewCircuit.cir"), "$ 1 16 5e-6 10 5 50\nr 96 96 288 96 0 1000\n");
				// Insert/Analog/Capacitor, placed with a click at canvas (533, 347): point 1 snaps to (528, 352);
				// an inductor from the toolbar's Analog pop-up at canvas (666, 347).
				app.Run ("menu Insert/Analog/Capacitor\nmouse down 400 300\nmouse up 400 300\n" +
					"mouse down 261 25\nInductor\nmouse down 500 300\nmouse up 500 300\nsaveDocument:\n" + app.PathOf ("saved.cir") + "\nquit");
				var saved = app.Read ("saved.cir");
				Assert.Contains ("\nr 96 96 288 96 0 1000", saved);
				Assert.Contains ("\nc 528 352 ", saved);
				Assert.Contains ("\nl 672 352 ", saved);

				app.Run ("openDocument:\n" + app.PathOf ("saved.cir") + "\nselectAll:\ncopy:\npasteboard public.utf8-plain-text clip.txt\nquit");
				Assert.StartsWith ("r 96 96 288 96 0 1000\nc 528 352 ", app.Read ("clip.txt"));
			}
		}

		[Fact]
		public void MouseEditsWithUndoAndRedo ()
		{
			using (var app = new AppRunner ()) {
				app.Write ("loop.cir", Loop);
				app.Run (string.Join ("\n",
					// double-click the switch
					"mouse down 144 208", "mouse up 144 208", "mouse down 144 208 2", "mouse up 144 208 2",
					"saveDocumentAs:", "s1.cir",
					// select the 2 kΩ, drag its lower end from (288, 224) down to (288, 288)
					"mouse down 216 160", "mouse up 216 160",
					"mouse down 216 208", "mouse drag 216 230", "mouse drag 216 256", "mouse up 216 256",
					"saveDocumentAs:", "s2.cir",
					"undo:", "saveDocumentAs:", "s3.cir",
					"redo:", "saveDocumentAs:", "s4.cir",
					// sweep an area around the 2 kΩ only, delete it
					"mouse down 245 90", "mouse drag 245 180", "mouse drag 245 270", "mouse drag 195 270",
					"mouse drag 195 180", "mouse drag 195 90", "mouse drag 244 90", "mouse up 244 90",
					"delete:", "saveDocumentAs:", "s5.cir",
					// drag the 1 kΩ up by 32
					"mouse down 144 112", "mouse drag 144 100", "mouse drag 144 88", "mouse up 144 88",
					"saveDocumentAs:", "s6.cir", "quit"), "loop.cir");
				Assert.Contains ("\ns 288 224 96 224 0 1 false", app.Read ("s1.cir"));
				Assert.Contains ("\nr 288 96 288 288 0 2000", app.Read ("s2.cir"));
				Assert.Contains ("\nr 288 96 288 224 0 2000", app.Read ("s3.cir"));
				Assert.Contains ("\nr 288 96 288 288 0 2000", app.Read ("s4.cir"));
				Assert.DoesNotContain ("2000", app.Read ("s5.cir"));
				Assert.Contains ("\nr 96 64 288 64 0 1000", app.Read ("s6.cir"));
			}
		}

		[Fact]
		public void WiringModeSnapsAndRoutesAroundParts ()
		{
			using (var app = new AppRunner ()) {
				app.Write ("loop.cir", Loop + "r 528 352 528 416 0 1000\n");
				// From the 2 kΩ's top (288, 96) to the new resistor's top (528, 352), off the grid.
				app.Run ("setWiringMode:\nmouse down 217 113\nmouse drag 300 112\nmouse drag 397 200\nmouse drag 395 302\nmouse up 395 302\nsaveDocument:\nundo:\nsaveDocumentAs:\nundone.cir\nquit", "loop.cir");
				var wires = app.Read ("loop.cir").Split ('\n').Where (l => l.StartsWith ("w ")).Select (l => l.Split (' ').Skip (1).Take (4).Select (int.Parse).ToArray ()).ToList ();
				Assert.True (wires.Count > 1);
				Assert.All (wires, w => Assert.True ((w [0] == w [2] || w [1] == w [3]) && w.All (v => v % 16 == 0)));
				var ends = wires.SelectMany (w => new [] { w [0] + " " + w [1], w [2] + " " + w [3] }).ToList ();
				Assert.Contains ("288 96", ends);
				Assert.Contains ("528 352", ends);
				// The wiring is one edit: undo takes all its wires away.
				Assert.DoesNotContain ("\nw ", app.Read ("undone.cir"));
			}
		}

		[Fact]
		public void ClipboardAndDrop ()
		{
			using (var app = new AppRunner ()) {
				app.Write ("loop.cir", Loop);
				app.Write ("part.txt", "r 0 0 0 64 0 4700\n");
				app.Run (string.Join ("\n",
					"mouse down 216 160", "mouse up 216 160", "cut:",
					// a click on empty space at canvas (533, 347) is where paste puts it
					"mouse down 400 300", "mouse up 400 300", "paste:", "duplicate:", "copy:",
					"pasteboard public.utf8-plain-text copied.txt",
					"drop 400 500 part.txt",
					"selectAll:", "copy:", "pasteboard public.utf8-plain-text all.txt",
					"copyPDF:", "pasteboard com.adobe.pdf all.pdf",
					"saveDocument:", "quit"), "loop.cir");
				var dump = app.Read ("loop.cir");
				Assert.DoesNotContain ("r 288 96 288 224", dump);
				Assert.Contains ("\nr 528 288 528 416 0 2000", dump);
				Assert.Equal (2, dump.Split ('\n').Count (l => l.EndsWith (" 0 2000")));
				Assert.Matches ("^r [0-9 ]+ 0 2000\n$", app.Read ("copied.txt"));
				Assert.Contains ("\nr 528 608 528 672 0 4700", dump);
				Assert.Equal (dump.Split ('\n').Count (l => l.Length > 0 && l [0] != '$'), app.Read ("all.txt").Split ('\n').Count (l => l.Length > 0));
				Assert.StartsWith ("%PDF", File.ReadAllText (app.PathOf ("all.pdf")));
			}
		}

		[Fact]
		public void Zooms ()
		{
			using (var app = new AppRunner ()) {
				app.Write ("loop.cir", Loop);
				app.Run ("display z0.png\nzoomIn:\ndisplay in.png\nzoomOut:\nzoomOut:\ndisplay out.png\nzoomImageToFit:\ndisplay fit.png\nzoomImageToActualSize:\ndisplay actual.png\nquit", "loop.cir");
				var w0 = Width (app.PathOf ("z0.png"));
				// 0.75 → 1 → 0.5, the fit fills the view, actual size is 1 again.
				Assert.InRange (Width (app.PathOf ("in.png")) * 0.75, w0 * 0.97, w0 * 1.03);
				Assert.InRange (Width (app.PathOf ("out.png")) * 1.5, w0 * 0.97, w0 * 1.03);
				Assert.True (Width (app.PathOf ("fit.png")) > 600);
				Assert.Equal (Width (app.PathOf ("in.png")), Width (app.PathOf ("actual.png")));
			}
		}
	}
}
