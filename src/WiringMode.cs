/*
 * Previews a wire while the finger draws: whenever the first stroke's path changes, the previous
 * preview is deleted and the path is auto-routed again. The end point is hit tested to colour the
 * line and the reticle. AddWires routes the final path and clears the preview state.
 */
using CrossGraphics;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Circuit
{
	public class WiringMode : DirectWiringMode
	{
		List<CircuitPoint> _lastAutoRoute = null;
		CircuitPoint _lastPoint = null;
		bool _goodHit = false;

		public WiringMode (ICircuitView view) : base (view)
		{
			Wired = false;
		}

		public bool Wired { get; private set; }
		
		protected override bool OnEndPointMoved (CirSim circuit, CircuitPoint endPoint)
		{
			var moved = base.OnEndPointMoved (circuit, endPoint);

			// Reroutes only once the first stroke has two points and differs from the last routed
			// path, so repeated moves to the same snapped point do nothing.
			if (_strokes.Count > 0 && _strokes [0].Points.Count > 1) {
				var path = _strokes [0].Points;

				if (DifferentThenLastAutoRoute (path)) {
					_lastAutoRoute = new List<CircuitPoint> (path);
					_lastPoint = _lastAutoRoute.LastOrDefault ();
					circuit.DeleteAutoRouted (true);
					// A good hit is within a quarter grid of any wire, or of a post on a non-wire
					// element.
					var hit = circuit.HitTest (new global::System.Drawing.PointF (_lastPoint.X, _lastPoint.Y), circuit.GridSize / 4);
					_goodHit = hit != null && hit.Element != null;
					if (_goodHit && !(hit.Element is Circuit.Elements.WireElm)) {
						_goodHit = hit.Post.HasValue;
					}
					circuit.AutoRoutePath (_lastAutoRoute, false, false);
					Wired = true;
				}
			}

			return moved;
		}

		protected bool DifferentThenLastAutoRoute (List<CircuitPoint> path)
		{
			if (_lastAutoRoute == null)
				return true;
			if (_lastAutoRoute.Count != path.Count)
				return true;
			for (var i = 0; i < path.Count; i++) {
				if (!path [i].Equals (_lastAutoRoute [i])) {
					return true;
				}
			}
			return false;
		}

		protected override void AddWires (CirSim circuit, List<CircuitPoint> ps)
		{
			_lastAutoRoute = null;
			_lastPoint = null;
			_goodHit = false;
			circuit.AutoRoutePath (ps, true, false);
		}

		public bool GoodHit { get { return _goodHit; } }

		protected override CrossGraphics.Color GetDirectLineColor (CirSim circuit)
		{
			return (!_goodHit) ? circuit.Theme.WiringLineColor : circuit.Theme.WiringOnNodeColor;
		}

		public override void Draw (CirSim circuit, IGraphics g, float pointsPerInch)
		{
			base.Draw (circuit, g, pointsPerInch);

			if ( _lastPoint != null) {
				CrossGraphics.Color color = (!_goodHit) ? circuit.Theme.ReticleBadColor : circuit.Theme.ReticleOnNodeColor;

				var twoThirdsInch = 0.666f * pointsPerInch;
				// Reticle half-size in whole grid cells, at least one: at 160 points per inch and
				// grid 8, 106.56 / 8 / 2 + 0.5 = 7.16 gives 7, so r = 56.
				var gs = (int)(twoThirdsInch / circuit.GridSize / 2f + 0.5f); // Half + 0.5 to round
				if (gs < 1)
					gs = 1;
				var r = gs * circuit.GridSize;
				g.SetColor (color);

				// Draw reticle
				var big = r * 1000.2f;
				var width = 10f;
				g.DrawLine (_lastPoint.X - big, _lastPoint.Y, _lastPoint.X + big, _lastPoint.Y, width);
				g.DrawLine (_lastPoint.X, _lastPoint.Y - big, _lastPoint.X, _lastPoint.Y + big, width);

			}
		}

		public override void TouchesCancelled (CirSim circuit, CanvasTouch[] touches)
		{
			base.TouchesCancelled (circuit, touches);
			// Clearing the point hides the reticle.
			_lastPoint = null;
		}
	}
}
