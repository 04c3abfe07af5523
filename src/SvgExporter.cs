/*
 * Draws elements as SVG through SvgGraphics, sized to their bounding box. ExportAsync writes a
 * standalone document on a background task, and the HTML exporter reuses ExportSvg for its inline
 * drawing.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CrossGraphics;

namespace Circuit
{
	internal class SvgExporter : Exporter
	{
		public SvgExporter ()
		{
			DisplayName = "SVG";
			FileExtension = ".svg";
		}

		public override Task ExportAsync(CirSim circuit, IEnumerable<CircuitElm> elms, Stream stream)
		{
			return Task.Factory.StartNew (() => {
				var writer = new StreamWriter (stream, Encoding.UTF8);
				ExportSvg (circuit, elms, writer, true);
				// The flush pushes the buffered text into the stream before the task completes.
				writer.Flush ();
			});
		}

		public void ExportSvg (CirSim circuit, IEnumerable<CircuitElm> elms, TextWriter writer, bool includeXmlAndDoctype)
		{
			var gr = new SvgGraphics (writer, elms.GetBoundingBox ().ToRectangleF ());
			// Passing true adds the XML declaration and doctype that a standalone file needs.
			gr.IncludeXmlAndDoctype = includeXmlAndDoctype;
			gr.BeginDrawing ();
			DrawCircuit (circuit, elms, gr);
			gr.EndDrawing ();
		}
	}
}
