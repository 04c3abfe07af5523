/*
 * Merges the bounding boxes of the given elements into one rectangle; null or empty input gives an
 * empty rectangle at the origin.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Circuit
{
	public static class CircuitElmEx
	{
		public static Rectangle GetBoundingBox (this IEnumerable<CircuitElm> elmList)
		{
			var r = new Rectangle (0, 0, 0, 0);
			if (elmList == null) {
				return r;
			}
			foreach (var elm in elmList) {

				// First one
				if (r.Width == 0 && r.Height == 0) {
					// A zero-sized first box leaves r empty, so the next element replaces it.
					r = elm.boundingBox;
				} else {
					r = Rectangle.Union (r, elm.boundingBox);
				}
			}

			return r;
		}
	}
}
