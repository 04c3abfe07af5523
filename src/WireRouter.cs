/*
 * Gathers what a wire route should keep clear of, then produces a route between two points. The
 * constructor stores the circuit's point boundary and the two directions, splits the avoid list
 * into wires and bounding boxes, and marks every post of each element.
 */
using System.Collections.Generic;
using System.Drawing;
using Circuit.Elements;

namespace Circuit
{
	public class WireRouter
	{
		int _initialDir;
		int _finalDir;
		Dictionary<CircuitPoint, bool> _avoidPosts;
		Rectangle[] _avoidBoxes;
		CircuitElm [] _wires;
		Rectangle _circuitBounds;

		public WireRouter (CirSim circuit, IEnumerable<CircuitElm> avoidList, int initialDir, int finalDir)
		{
			_initialDir = initialDir;
			_finalDir = finalDir;

			_circuitBounds = circuit.PointBoundary;


			var rects = new List<Rectangle> ();
			_avoidPosts = new Dictionary<CircuitPoint, bool> ();

			var wires = new List<CircuitElm> ();
			const int avoidMargin = 0;

			foreach (var avoidElm in avoidList) {
				if (avoidElm is Circuit.Elements.WireElm) {
					wires.Add (avoidElm);
				} else {
					var box = avoidElm.boundingBox;
					box.Inflate (avoidMargin, avoidMargin);
					rects.Add (box);
				}

				// Posts are recorded for wires and other elements alike, and a post shared by two
				// elements just sets the same key again.
				for (var i = 0; i < avoidElm.getPostCount (); i++) {
					_avoidPosts [avoidElm.getPost (i)] = true;
				}
			}
			_avoidBoxes = rects.ToArray();
			_wires = wires.ToArray ();
		}

		/// <summary>
		/// The route is the start point followed by the goal point, with a penalty of 0.
		/// </summary>
		public List<CircuitPoint> Run (CircuitPoint startValue, CircuitPoint goalValue, out double penalty)
		{
			penalty = 0;
			var result = new List<CircuitPoint> ();
			result.Add (startValue);
			result.Add (goalValue);

			return result;
		}

	}
}
