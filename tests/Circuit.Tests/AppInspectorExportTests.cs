using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SkiaSharp;
using Xunit;

namespace Circuit.Tests
{
	/// <summary>
	/// The program run as a user runs it: the inspector and its meter, the scope, the export sheet,
	/// printing and the sound devices. The inspector is at x 760 to 1000 of the "display" picture.
	/// </summary>
	// The program runs in real time: one at a time, so the runs do not slow each other down.
	[Collection ("App")]
	public class AppInspectorExportTests
	{
		// 10 V over two 1 kΩ resistors, and a text note.
		const string Divider =
			"$ 128 32 1e-5 0 5 50\n" +
			"v 96 224 96 96 0 0 40 10 0 0 0.5\n" +
			"r 96 96 288 96 0 1000\n" +
			"r 288 96 288 224 0 1000\n" +
			"w 96 224 288 224 0\n" +
			"x 400 100 464 100 0 12 Note\n";

		static string Click (int x, int y) => $"mouse down {x} {y}\nmouse up {x} {y}\n";

		[Fact]
		public void InspectorMeterScopeAndNewCircuitTemplateEditTheirValues ()
		{
			using (var app = new AppRunner ()) {
				app.Write ("a.cir", Divider);
				app.Run (
					// The top resistor: 2 kΩ named R1; the meter's Vd circle puts Vd on the scope,
					// drawn as needed with no display before.
					Click (144, 112) + Click (930, 259) + "type 2k\n" + Click (930, 229) + "type R1\n" +
					Click (772, 106) + "display meter.png\n" +
					// Nothing selected: the circuit's width, Show Values and theme (a pop-up's item).
					Click (400, 400) + Click (930, 180) + "type 800\n" + Click (884, 283) +
					"mouse down 930 440\nBlack\nmouse up 930 440\n" +
					// The scope's time window, a track from an expression, its data saved and copied.
					"addScope:\n" + Click (930, 108) + "type 0.5\n" +
					"addScopeTrack:\nExpressionField R1.I*1k\nok\n# wait 2000\n" +
					"saveScopeTo:\nscope.csv\ncopyScope:\n" +
					// Pasted into the note's text and saved.
					Click (300, 111) + Click (830, 145) + "paste:\n" + Click (950, 208) + "saveDocument:\n" +
					// The new-circuit template's width, then a new document.
					"menu Circuit/Preferences…\n" + Click (230, 100) + "type 640\n" +
					"newDocument:\nsaveDocumentAs:\nnew.cir\n", "a.cir");

				var dump = app.Read ("a.cir");
				Assert.StartsWith ("$ 144 32 1E-05 0 5 50 Black 800 1024", dump);
				Assert.Contains ("r 96 96 288 96 0 2000\n> R1\n", dump);
				Assert.Contains ("\no 0.5 e 1 2 0 x R1.I%2A1k ", dump);
				Assert.Contains (" Notet%09R1.Vd%09R1.I%2A1k%0A", dump);

				var csv = app.Read ("scope.csv").Trim ().Split ('\n');
				Assert.Equal ("t,R1.Vd,R1.I*1k", csv [0]);
				var rows = csv.Skip (1).Select (l => l.Split (',').Select (v => double.Parse (v, System.Globalization.CultureInfo.InvariantCulture)).ToArray ());
				Assert.Contains (rows, r => Math.Abs (r [1] - 20 / 3.0) < 1e-6 && Math.Abs (r [2] - 10 / 3.0) < 1e-6);

				Assert.Contains (" White 640 1024 ", app.Read ("new.cir"));
				Assert.Contains (" White 640 1024 ", app.Read (app.SupportPath ("NewCircuit.cir")));
				using (var meter = SKBitmap.Decode (app.PathOf ("meter.png")))
					Assert.Equal (SKColors.Black, meter.GetPixel (990, 45));
			}
		}

		[Fact]
		public void ExportSheetWritesEachFormatAndPrintingMakesAPage ()
		{
			using (var app = new AppRunner ()) {
				app.Write ("a.cir", Divider);
				app.Run (
					"menu File/Export…\nFormatPopUp PNG\nok\nout.png\n" +
					"saveDocumentTo:\nFormatPopUp 0\nPngTransparentButton 1\nPngDpiField 288\nok\nbig.png\n" +
					"saveDocumentTo:\nFormatPopUp PDF\nWholeCircuitButton 1\nok\nout.pdf\n" +
					"saveDocumentTo:\nFormatPopUp SVG\nok\nout.svg\n" +
					"saveDocumentTo:\nFormatPopUp HTML\nok\nout.html\n" +
					"saveDocumentTo:\nFormatPopUp SVG\ncancel\n" +
					"printDocument:\nprint.pdf\nshowOnlineExampleCircuits:\n", "a.cir");

				using (var png = SKBitmap.Decode (app.PathOf ("out.png")))
				using (var big = SKBitmap.Decode (app.PathOf ("big.png"))) {
					// 144 and 288 dpi of the parts' box; only the second is transparent.
					Assert.InRange (big.Width, 1.9 * png.Width, 2.1 * png.Width);
					Assert.Equal (255, png.GetPixel (1, 1).Alpha);
					Assert.Equal (0, big.GetPixel (1, 1).Alpha);
				}
				var pdf = File.ReadAllText (app.PathOf ("out.pdf"));
				Assert.StartsWith ("%PDF", pdf);
				Assert.Contains ("/MediaBox [0 0 1024 1024]", pdf);
				Assert.Contains ("/MediaBox [0 0 576 576]", File.ReadAllText (app.PathOf ("print.pdf")));

				XNamespace ns = "http://www.w3.org/2000/svg";
				var texts = XDocument.Load (app.PathOf ("out.svg")).Descendants (ns + "text").Select (t => t.Value);
				Assert.Equal (new[] { "10V", "1k", "1k", "Note" }, texts.OrderBy (t => t, StringComparer.Ordinal));
				Assert.Contains ("<svg", app.Read ("out.html"));
				Assert.Contains ("open http", app.Output);
			}
		}

		[Fact]
		public void SpeakerPlaysWhatTheMicrophoneHears ()
		{
			using (var app = new AppRunner ()) {
				// A second of 440 Hz at half scale: the microphone drives the speaker.
				var wav = new MemoryStream ();
				var w = new BinaryWriter (wav);
				w.Write ("RIFF".ToCharArray ()); w.Write (36 + 88200); w.Write ("WAVEfmt ".ToCharArray ());
				w.Write (16); w.Write ((short)1); w.Write ((short)1); w.Write (44100); w.Write (88200);
				w.Write ((short)2); w.Write ((short)16); w.Write ("data".ToCharArray ()); w.Write (88200);
				for (var i = 0; i < 44100; i++)
					w.Write ((short)(16384 * Math.Sin (2 * Math.PI * 440 * i / 44100)));
				File.WriteAllBytes (app.PathOf ("in.wav"), wav.ToArray ());
				app.Write ("mic.cir", "$ 128 32 2.2675736961451248e-05 0 5 50\n" +
					"269 96 224 96 96 0 2.192 1\n69 224 96 224 224 0 75 2.192\n" +
					"w 96 96 224 96 0\nw 96 224 224 224 0\n");
				app.Settings ["CIRCUIT_SOUND_IN"] = app.PathOf ("in.wav");
				app.Settings ["CIRCUIT_SOUND_OUT"] = app.PathOf ("out.wav");
				app.Run ("# wait 3000\n", "mic.cir");

				var b = File.ReadAllBytes (app.PathOf ("out.wav"));
				Assert.Equal (b.Length - 44, BitConverter.ToInt32 (b, 40));
				var s = Enumerable.Range (0, (b.Length - 44) / 2).Select (i => (int)BitConverter.ToInt16 (b, 44 + 2 * i)).ToList ();
				Assert.True (s.Count >= 22050, "samples: " + s.Count);
				Assert.InRange (s.Max (), 16300, 16400);
				// 880 zero crossings a second, less where the simulation ran ahead of the recording
				// and got silence.
				var sound = s.SkipWhile (v => v == 0).Take (22050).ToList ();
				Assert.InRange (sound.Zip (sound.Skip (1), (x, y) => x < 0 != y < 0 ? 1 : 0).Sum (), 330, 444);
			}
		}
	}
}
