/*
 * Exporter named PNG with the .png extension, which sizes its output from the elements' bounding
 * box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Circuit
{
	internal class PngExporter : Exporter
	{
		public PngExporter ()
		{
			DisplayName = "PNG";
			FileExtension = ".png";
		}

		public async override Task ExportAsync(CirSim circuit, IEnumerable<CircuitElm> elms, Stream stream)
		{
			var bb = elms.GetBoundingBox ();

			int desiredWidth = 320;
			var currHeight = 128;
			// Here 320/128 gives a scale of 2.5, so a 100×40 box becomes 250×100 after the +0.5
			// rounding.
			var scale = desiredWidth / (float)currHeight;
			var width = (int)(bb.Width * scale + 0.5f);
			var height = (int)(bb.Height * scale + 0.5f);

			throw new NotSupportedException ();
		}
	}
}
