/*
 * Exports a fixed six-element circuit through the registered exporters and checks the output: the
 * SVG's view box, groups and labels, and an HTML page that inlines that SVG ahead of a parts list.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Circuit;
using Xunit;
using static Circuit.Tests.Circuits;

namespace Circuit.Tests
{
	public class ExportTests
	{
		// A source, two equal resistors, a capacitor and two wires.
		const string Dump =
			"v 96 224 96 96 0 0 40 10 0 0 0.5\n" +
			"r 96 96 288 96 0 1000\n" +
			"r 288 96 288 224 0 1000\n" +
			"c 288 96 416 96 0 0.000001\n" +
			"w 416 96 416 224 0\n" +
			"w 96 224 416 224 0\n";

		/// <summary>
		/// Picks the one exporter with this display name (Single throws on none or several), blocks
		/// on the async export, then rewinds the stream so the reader starts at the first byte.
		/// </summary>
		static string Export (CirSim sim, string displayName)
		{
			var stream = new MemoryStream ();
			Exporter.GetAll ().Single (e => e.DisplayName == displayName).ExportAsync (sim, stream).Wait ();
			stream.Position = 0;
			return new StreamReader (stream).ReadToEnd ();
		}

		[Fact]
		public void SvgDrawsEachPartInItsOwnGroup ()
		{
			var sim = Load (Dump);
			var svg = XDocument.Parse (Export (sim, "SVG"));
			XNamespace ns = "http://www.w3.org/2000/svg";

			var bb = sim.GetAllElements ().GetBoundingBox ();
			// The viewBox must equal the elements' bounding box, in X Y Width Height order.
			Assert.Equal (string.Format ("{0} {1} {2} {3}", bb.X, bb.Y, bb.Width, bb.Height), (string)svg.Root.Attribute ("viewBox"));
			// The background fills the view box, then one group per element holds its shapes.
			Assert.Equal ("rect", svg.Root.Elements ().First ().Name.LocalName);
			var groups = svg.Root.Elements (ns + "g").ToList ();
			Assert.Equal (sim.GetAllElements ().Count, groups.Count);
			// Every group must draw at least one shape besides its text.
			Assert.All (groups, g => Assert.Contains (g.Elements (), s => s.Name.LocalName != "text"));
			// Value labels are text.
			var texts = svg.Descendants (ns + "text").Select (t => t.Value).ToList ();
			Assert.Contains ("1k", texts);
			// The capacitor's 0.000001 F is labelled 1uF.
			Assert.Contains ("1uF", texts);
		}

		[Fact]
		public void HtmlEmbedsTheSvgAndListsTheParts ()
		{
			var html = Export (Load (Dump), "HTML");

			// The SVG sits inside the page, so no XML declaration may appear.
			Assert.DoesNotContain ("<?xml", html);
			var svgStart = html.IndexOf ("<svg");
			var listStart = html.IndexOf ("<h2>Parts List</h2>");
			// The range 0 to listStart requires the SVG to be present and to come before the parts
			// list.
			Assert.InRange (svgStart, 0, listStart);
			var list = html.Substring (listStart);
			// The two equal resistors share one row; wires are left out.
			Assert.Contains ("<strong>2x</strong>", list);
			Assert.Contains ("<th colspan='2' style='text-align:left;'>Resistor</th>", list);
			Assert.Contains ("Capacitor", list);
			Assert.DoesNotContain ("Wire", list);
		}
	}
}
