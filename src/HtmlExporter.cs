/*
 * Writes a circuit as a standalone HTML page: the circuit name as title and heading, a body style
 * using the theme's background and text colors, the SVG drawing inlined, then a parts list.
 * ExportAsync runs this on a background task into a stream, while GetHtml runs it into a string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using CrossGraphics;
using System.IO;

namespace Circuit
{
	internal class HtmlExporter : SvgExporter
	{
		public HtmlExporter ()
		{
			DisplayName = "HTML";
			FileExtension = ".html";
		}

		public override Task ExportAsync(CirSim circuit, IEnumerable<CircuitElm> elms, Stream stream)
		{
			return Task.Factory.StartNew(() => {
				// Export flushes this writer at its end, so no flush is needed here.
				var writer = new StreamWriter (stream, Encoding.UTF8);				
				Export (circuit, elms, writer);
			});
		}

		void Export (CirSim circuit, IEnumerable<CircuitElm> elms, TextWriter writer)
		{
			writer.WriteLine ("<html>");
			writer.WriteLine ("<head>");
			writer.WriteLine ("<title>{0}</title>", HtmlEncode(circuit.Name));
			// The doubled braces are composite-format escapes that emit literal CSS braces.
			writer.WriteLine ("<style>body{{font-family:sans-serif;background-color:rgb({0},{1},{2});color:rgb({3},{4},{5});}}</style>",
				circuit.Theme.BackgroundColor.Red,
				circuit.Theme.BackgroundColor.Green,
				circuit.Theme.BackgroundColor.Blue,
				circuit.Theme.TextColor.Red,
				circuit.Theme.TextColor.Green,
				circuit.Theme.TextColor.Blue);
			writer.WriteLine ("</head>");
			writer.WriteLine ("<body>");
			writer.WriteLine ("<h1>{0}</h1>", HtmlEncode(circuit.Name));

			// Passing false omits the XML declaration and doctype, which do not belong inside an
			// HTML body.
			ExportSvg (circuit, elms, writer, false);

			writer.WriteLine ("<h2>Parts List</h2>");

			// The parts list uses all of the circuit's elements, even when elms is only a subset.
			var partsList = new PartsList (circuit.GetAllElements ());
			writer.WriteLine (partsList.Html);

			writer.WriteLine ("</body></html>");
			writer.Flush ();
		}

		static string HtmlEncode (string s)
		{
			// The ampersand is replaced first, so "a<b" becomes "a&lt;b" and is not encoded again
			// as "a&amp;lt;b".
			return s.Replace ("&", "&amp;").Replace ("<", "&lt;").Replace (">", "&gt;");
		}

		/// <summary>
		/// Gets the HTML for the circuit
		/// </summary>
		public string GetHtml (CirSim circuit)
		{
			var sw = new StringWriter ();
			Export (circuit, circuit.GetAllElements (), sw);
			return sw.GetStringBuilder ().ToString ();
		}
	}
}
