/*
 * Adds panning and pinch zoom on top of EditingMode, with elements moving in real time. A single
 * touch that starts on empty space without Shift pans the view, and a second touch then pinches to
 * zoom; other gestures go to EditingMode. activeTouches tracks fingers by handle across calls. The
 * can and is flags record whether a gesture may and did scroll or zoom, so TouchesEnded can replay
 * an unmoved empty-space tap to EditingMode.
 */
using CrossGraphics;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Circuit.Elements;

namespace Circuit
{
	public class MoveMode : EditingMode
	{
		IScrollableCircuitView _moveView;
		IZoomableCircuitView _zoomView;

		bool canScroll = false;
		bool isScrolling = false;
		bool canZoom = false;
		bool isZooming = false;

		Dictionary<IntPtr, CanvasTouch> activeTouches = new Dictionary<IntPtr, CanvasTouch> ();

		double zoomD = 1.0;
		double zoomStart = 1.0;

		public MoveMode (ICircuitView cv) : base (cv)
		{
			_moveView = cv as IScrollableCircuitView;
			_zoomView = cv as IZoomableCircuitView;

			MoveInRealTime = true;
		}

		public override void TouchesBegan (CirSim circuit, CanvasTouch[] touches, CanvasKeys keys)
		{
			foreach (var t in touches) {
				activeTouches [t.Handle] = t;
			}

			if (activeTouches.Count == 1 && (keys & CanvasKeys.Shift) == CanvasKeys.None) {
				var hit = circuit.HitTest (touches [0].CanvasLocation, HitTestSize);
				canScroll = hit.Element == null;
				isScrolling = false;
			} else if (activeTouches.Count == 2) {
				canZoom = canScroll;
				isZooming = false;
			}

			// Touches that may scroll or zoom never reach EditingMode here.
			if (!canScroll && !canZoom) {
				base.TouchesBegan (circuit, touches, keys);
			}
		}

		public override void TouchesMoved (CirSim circuit, CanvasTouch[] touches, CanvasKeys keys)
		{
			if (canZoom && _zoomView != null && activeTouches.Count == 2) {
				var arr = activeTouches.Values.ToArray ();
				var a0p = arr [0].SuperCanvasPreviousLocation;
				var a0 = arr [0].SuperCanvasLocation;
				var a1p = arr [1].SuperCanvasPreviousLocation;
				var a1 = arr [1].SuperCanvasLocation;
				var d = Math.Sqrt ((a1p.X - a0p.X) * (a1p.X - a0p.X) + (a1p.Y - a0p.Y) * (a1p.Y - a0p.Y));
				var nd = Math.Sqrt ((a1.X - a0.X) * (a1.X - a0.X) + (a1.Y - a0.Y) * (a1.Y - a0.Y));
				var center = new PointF ((a1p.X + a0p.X) / 2, (a1p.Y + a0p.Y) / 2);
				var ncenter = new PointF ((a1.X + a0.X) / 2, (a1.Y + a0.Y) / 2);
				// Baseline distance and zoom are taken on the first pinch step, and each later
				// step scales the zoom by the distance ratio: a baseline of 100 at zoom 1.0 and a
				// distance of 150 give 1.5. The view also pans by the midpoint shift and zooms
				// about the new midpoint.
				if (nd > 0 && d > 0) {
					if (!isZooming) {
						zoomD = d;
						zoomStart = _zoomView.CurrentZoom;
					}
					isZooming = true;
					var nz = (float)(nd / zoomD * zoomStart);
					_zoomView.Scroll (new PointF (ncenter.X - center.X, ncenter.Y - center.Y));
					_zoomView.SetZoom (nz, ncenter);
				}
			} else if (canScroll && _moveView != null && touches.Length == 1) {
				isScrolling = true;
				var t = touches [0];
				var dx = t.SuperCanvasLocation.X - t.SuperCanvasPreviousLocation.X;
				var dy = t.SuperCanvasLocation.Y - t.SuperCanvasPreviousLocation.Y;
				_moveView.Scroll (new PointF (dx, dy));
			} else {
				base.TouchesMoved (circuit, touches, keys);
			}
		}
		public override bool TouchesEnded (CirSim circuit, CanvasTouch[] touches)
		{
			foreach (var t in touches) {
				try {
					activeTouches.Remove (t.Handle);
				} catch (Exception) {
				}
			}

			var ret = false;

			if (activeTouches.Count == 0) {
				// We want taps
				if (!canScroll) {
					ret = base.TouchesEnded (circuit, touches);
				} else if (canScroll && !isScrolling && !isZooming) {
					var t1 = touches.Take (1).ToArray ();
					base.TouchesBegan (circuit, t1, CanvasKeys.None);
					ret = base.TouchesEnded (circuit, t1);
				}

				canScroll = false;
				canZoom = false;
				isScrolling = false;
				isZooming = false;
			} else if (activeTouches.Count == 1) {
				canZoom = false;
			}
			return ret;
		}

		public override void TouchesCancelled (CirSim circuit, CanvasTouch[] touches)
		{
			foreach (var t in touches) {
				try {
					activeTouches.Remove (t.Handle);
				} catch (Exception) {
				}
			}
			// Scrolling stays possible only with one finger left, and zooming only with exactly
			// two.
			canScroll = canScroll && activeTouches.Count == 1;
			canZoom = canZoom && activeTouches.Count == 2;
			base.TouchesCancelled (circuit, touches);
		}
	}
}
