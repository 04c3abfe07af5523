/*
 * Handles touch editing of the circuit: taps select elements or open editors, drags move the
 * selection or a single element point, drags on empty space sweep a selection polygon, and a tap
 * on a post of a selected element marks a wire start that a later tap on another element's post
 * turns into a wire. TouchesBegan uses a hit test to decide what a gesture is and records handles
 * and offsets in fields. TouchesMoved acts on those fields and opens an edit on the first step
 * that really moves something. TouchesEnded commits the gesture and closes that edit, and
 * TouchesCancelled abandons it. Draw renders the wire start, the point-move crosshair and the
 * sweep from the same fields.
 */
using CrossGraphics;
using Circuit.Elements;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Circuit
{
	public class EditingMode : InteractionMode
	{
		public const float HitTestSize = 20f;

		public EditingMode (ICircuitView view) : base (view)
		{
			// When false, a drag shows a container preview through ShowContainer and
			// ContainerMoved, and the elements only move when the touch ends.
			MoveInRealTime = false;
		}

		public event Action<List<CircuitElm>> SelectionChanged;

		public bool MoveInRealTime {
			get;
			set;
		}

		/// <summary>
		/// Post picked as the first end of a tap-to-tap wire; it lasts across gestures until a real
		/// drag, Reset, a finished wire, or its element being deselected or deleted clears it.
		/// </summary>
		CirSim.Hit _wireStartHit;
		/// <summary>
		/// True only when the current tap set a wire start where none was pending; this keeps
		/// TouchesEnded from showing the selection menu for that tap.
		/// </summary>
		bool _wireStartHitChanged;

		CirSim.Hit _hit;
		CircuitPoint _lastGridPoint;

		ElementsContainer _moveContainer;

		/// <summary>
		/// Elements is a new list built from the given sequence; Translation is the unsnapped
		/// offset from the dragged element's post 0 to where the finger would put it.
		/// </summary>
		public class ElementsContainer
		{
			public ElementsContainer (IEnumerable<CircuitElm> elms)
			{
				Elements = new List<CircuitElm> (elms);
			}
			public PointF Translation { get; set; }
			public List<CircuitElm> Elements { get; set; }
		}

		/// <summary>
		/// Hands a touch on a post of an unselected element to a WiringMode that ends with the
		/// touch. conns counts every post at that spot, including the hit one, so conns == 1 on a
		/// WireElm means a free wire end; with ShouldKeepConnected that end stays in this mode so
		/// it can be dragged. Returns null while a wire start is pending.
		/// </summary>
		public override InteractionMode GetAlternateBeginMode (ICircuitView canvas, CanvasTouch[] touches)
		{
			if (_wireStartHit != null)
				return null;

			var t = touches [0];
			var cp = t.CanvasLocation;
			var c = canvas.Circuit;
			var hit = c.HitTest (cp, HitTestSize);
			if (hit.Element != null && !hit.Element.Selected && hit.Post.HasValue) {
				var p = hit.Element.getPost (hit.Post.Value);
				var conns = 0;
				foreach (var elm in c.GetAllElements ()) {
					for (var i = 0; i < elm.getPostCount (); i++) {
						var tp = elm.getPost (i);
						if (tp.Equals (p)) {
							conns++;
						}
					}
				}
				var isWireStart = c.ShouldKeepConnected && hit.Element is WireElm && conns == 1;
				if (!isWireStart)
					return new WiringMode (canvas) { ContinueAfterTouchEnded = false };
			}
			return null;
		}

		public override bool TouchesShouldBegin (CirSim circuit, CanvasTouch[] touches)
		{
			var t = touches [0];
			var cp = t.CanvasLocation;
			var hit = circuit.HitTest (cp, HitTestSize);

			return hit.Element != null;
		}

		IntPtr _selElmTouchHandle = IntPtr.Zero;
		/// <summary>
		/// Touch position minus post 0 at touch start, so the element keeps the same spot under the
		/// finger while dragged.
		/// </summary>
		PointF _selElmOffsetFromPost0;
		bool _performedMove = false;
		int _numSel = 0;

		CircuitElm _selElm = null;
		bool _selCaptured = false;

		IntPtr _selAreaTouchHandle = IntPtr.Zero;
		Polygon _selAreaPoints = new Polygon ();

		public override void TouchesBegan (CirSim circuit, CanvasTouch[] touches, CanvasKeys keys)
		{
			var firstTouch = touches [0];
			var cp = firstTouch.CanvasLocation;

			_lastGridPoint = circuit.Snap (cp);

			// First check for element's editing functionality
			_hit = circuit.HitTest (cp, HitTestSize);
			_selCaptured = false;

			if (firstTouch.TapCount == 2) {
				// Double tap
				if (_hit.Element is SwitchElm) {
					if (!_hit.Element.UserInteractionEnabled) {
						// Let the running CirSim handle this
						circuit.BeginEdit ("Toggle Switch");
						circuit.DoSwitchDown ((SwitchElm)_hit.Element);
						circuit.EndEdit ();
					}
				} else if (_hit.Element is SubcircuitElm) {
					var opened = View.OpenSubcircuit (((SubcircuitElm)_hit.Element).CircuitPath);
					if (!opened) {
						View.ShowElementEditor (_hit.Element);
					}
				} else if (_hit.Element != null) {
					View.ShowElementEditor (_hit.Element);
				}
			} else if (_hit.Element != null) {

				//
				// Either drag it around or select it
				//
				_selElm = _hit.Element;
				// Set below when this tap changes the selection; TouchesEnded uses it to choose
				// between hiding and showing the edit menu.
				_selChanged = false;

				if ((keys & CanvasKeys.Command) == CanvasKeys.None) {
					if (_selElm.Selected) {
						// Take a pass at letting the already selected element figure this out
						if (_selElm.UserInteractionEnabled) {
							_selElm.TouchesBegan (touches);
							_selCaptured = true;
						} else if (_hit.Post.HasValue) {

							// Tapping the post that is already the wire start clears it; tapping
							// another post replaces it and counts as new only when no start was
							// pending.
							var same = _wireStartHit != null && _wireStartHit.CurrentCircuitPoint.Equals (_hit.CurrentCircuitPoint);

							if (same) {
								_wireStartHitChanged = false;
								_wireStartHit = null;
							} else {
								_wireStartHitChanged = _wireStartHit == null;
								_wireStartHit = _hit;
							}
						}
					} else {
						// Touching an unselected element without Command replaces the whole
						// selection with it.
						circuit.ClearSelection ();
						_selChanged = true;
					}

					_selElm.Selected = true;
				} else {
					// With command we toggle the element's selection
					_selElm.Selected = !_selElm.Selected;
					_selChanged = true;
				}

				_numSel = circuit.NumSelectedElements;

				_performedMove = false;
				_selElmTouchHandle = firstTouch.Handle;

				// Example: a touch at (101,51) with post 0 at (96,48) stores (5,3).
				_selElmOffsetFromPost0.X = cp.X - _selElm.getPost (0).X;
				_selElmOffsetFromPost0.Y = cp.Y - _selElm.getPost (0).Y;
				if (_selChanged) {
					OnSelectionChanged (circuit.GetSelectedElements ());
					View.RedrawCircuit ();
				}

				// Reset drops every touch handle, so later moves reach this element only through
				// the _selCaptured branch.
				if (_selCaptured) {
					var x = _selElm;
					Reset ();
					_selElm = x;
					_selCaptured = true;
				}

			} else {

				//
				// Started drag on empty space, so start select sweep
				//
				if (_selAreaTouchHandle == IntPtr.Zero) {
					_selAreaTouchHandle = firstTouch.Handle;
				}
			}
		}

		bool IsMovingPoint {
			get {
				// A point, not a post, was hit on a resizable element and at most one element is
				// selected, so drags move that point instead of the selection.
				return _hit != null && _hit.Point.HasValue && _numSel < 2 && _hit.Element.IsResizable;
			}
		}

		bool _movedPoint = false;

		CircuitPoint _lastDragPoint;
		public override void TouchesMoved (CirSim circuit, CanvasTouch[] touches, CanvasKeys keys)
		{
			//
			// Check if we're dragging an element that has captured the touch
			//
			var seltouch = touches.FirstOrDefault (t => t.Handle == _selElmTouchHandle);
			var selAreaTouch = touches.FirstOrDefault (t => t.Handle == _selAreaTouchHandle);

			if (_selCaptured && _selElm != null) {
				_selElm.TouchesMoved (touches);
				return;
			}

			//
			// Check if we're dragging an element
			//
			if (seltouch != null && _hit != null) {
				var cp = seltouch.CanvasLocation;

				// Reset all to 0 move as default
				var dx = 0;
				var dy = 0;
				// Snap to grid
				var snapped = circuit.Snap (cp);

				// Track where the drag is at for ux drawing
				_lastDragPoint = new CircuitPoint (cp.X, cp.Y);
				View.RedrawInter ();

				// Moving a point: dx and dy are the change in snapped position since the last
				// step, and _lastGridPoint advances, so motion within one grid cell gives zero.
				if (IsMovingPoint) {

					// Easy, custom point on an element
					dx = snapped.X - _lastGridPoint.X;
					dy = snapped.Y - _lastGridPoint.Y;
					_lastGridPoint = snapped;
				} else {

					// Move an element me thinks
					// Since we're updating the post from the offset, snap that
					var csnap = new PointF (cp.X - _selElmOffsetFromPost0.X, cp.Y - _selElmOffsetFromPost0.Y);
					// Snapping where post 0 should go, rather than the touch itself, keeps the
					// element on the grid. Example: offset (5,3) and touch (125,60) give csnap
					// (120,57); dx and dy are its snapped value minus the current post 0.
					var snap = circuit.Snap (csnap);

					// If same -- don't drag
					dx = snap.X - _selElm.getPost (0).X;
					dy = snap.Y - _selElm.getPost (0).Y;

					if (_moveContainer == null && !MoveInRealTime) {
						_moveContainer = new ElementsContainer (circuit.GetSelectedElements ());
						var s = ShowContainer;
						if (s != null) {
							s (_moveContainer);
						}
					}

					if (_moveContainer != null && !MoveInRealTime) {
						// Unsnapped so the preview tracks the finger: post 0 at (96,48) and csnap
						// (120,57) give (24,9).
						_moveContainer.Translation = new PointF (csnap.X - _selElm.getPost (0).X, csnap.Y - _selElm.getPost (0).Y);
						var s = ContainerMoved;
						if (s != null) {
							s (_moveContainer);
						}
					}
				}

				// Man now do it
				if (dx != 0 || dy != 0) {

					_wireStartHit = null;

					// The edit opens once per drag, on the first step that moves anything, and is
					// closed in TouchesEnded or cancelled in TouchesCancelled.
					if (!_performedMove) {
						// NOTE: one may glance at the top selected one and label if 1 else Move Selected
						var sels = circuit.GetSelectedElements ();

						if (sels.Count == 1) {
							circuit.BeginEdit ("Move " + sels[0].Title);
						} else {
							circuit.BeginEdit ("Move Selected");
						}
						_performedMove = true;
					}

					// See if we should start moving a point instead
					if (!_movedPoint && _hit.Point.HasValue && _numSel < 2 && _hit.Element is WireElm) {
						var hitPoint = _hit.CurrentCircuitPoint;
						var foundSomething = false;
						foreach (var e in circuit.GetAllElements()) {
							if (foundSomething)
								break;
							if (e == _hit.Element)
								continue;
							if (!e.IsResizable)
								continue;
							if (e is WireElm)
								continue;
							for (var i = 0; i < 2; i++) {
								var epoint = e.GetPoint (i);
								if (epoint.Equals (hitPoint)) {
									// Use this element instead
									_hit.Element = e;
									_hit.Point = i;
									_hit.Post = null;
									foundSomething = true;
								}
							}
						}
					}

					// The first step uses MovePointTo and later steps ContinueMovePointTo; if the
					// hit no longer has a point, point moving stops.
					if (_movedPoint) {
						if (_hit.Point.HasValue) {
							circuit.ContinueMovePointTo (_hit.Element, _hit.Point.Value, snapped.X, snapped.Y);
						}
						else
						{
							_movedPoint = false;
						}
					} else if (_hit.Point.HasValue && _numSel < 2 && _hit.Element.IsResizable) {
						circuit.MovePointTo (_hit.Element, _hit.Point.Value, snapped.X, snapped.Y);
						_movedPoint = true;
					} else if (MoveInRealTime) {
						circuit.MoveSelected (dx, dy);
					}

					View.RedrawCircuit ();
				}
			} else if(selAreaTouch != null) {

				//
				// Selection area drag
				//
				if (_selAreaPoints.Count == 0) {

					var p0 = selAreaTouch.CanvasLocation;

					_selAreaPoints.AddPoint (p0);
				}
				
				var pp = selAreaTouch.CanvasLocation;

				var last = _selAreaPoints.Points [_selAreaPoints.Count - 1];

				// Points closer than half a grid to the last one are skipped; with a grid of 16, a
				// new point needs more than 8 units of travel.
				if (last.DistanceTo (pp) > circuit.GridSize / 2) {
					_selAreaPoints.AddPoint (pp);
				}

				View.RedrawInter ();
			}
		}

		public override bool TouchesEnded (CirSim circuit, CanvasTouch[] touches)
		{
			var seltouch = touches.FirstOrDefault (t => t.Handle == _selElmTouchHandle);
			var selAreaTouch = touches.FirstOrDefault (t => t.Handle == _selAreaTouchHandle);

			CloseMoveContainer ();

			if (_selCaptured && _selElm != null) {
				_selElm.TouchesEnded (touches);
				Reset ();
			} else if (seltouch != null) {
				if (_performedMove) {
					if (_moveContainer != null && !MoveInRealTime) {
						// The unsnapped preview translation is snapped to the grid once and
						// applied as one move.
						circuit.MoveSelected (circuit.SnapGrid (_moveContainer.Translation.X), circuit.SnapGrid (_moveContainer.Translation.Y));
						_moveContainer = null;
					}

					// We finished a drag.

					var sel = circuit.GetSelectedElements ();
					// Each selected element goes through MergeElementIntoWires, then CleanupWiring
					// runs, all inside the edit the drag opened.
					foreach (var e in sel) {
						circuit.MergeElementIntoWires (e);
					}

					circuit.CleanupWiring ();
					circuit.EndEdit ();

					_performedMove = false;
				} else {

					var t = touches [0];
					var cp = t.CanvasLocation;
					var hit = circuit.HitTest (cp, HitTestSize);

					// A tap that ends on a post of a different element, at another point than the
					// wire start and with no wire path already between them, routes a two-point
					// wire in its own edit.
					if (hit != null && hit.Element != null && hit.Post.HasValue) {
						var endPoint = hit.CurrentCircuitPoint;

						if (_wireStartHit != null
							&& !_wireStartHit.CurrentCircuitPoint.Equals (endPoint)
							&& _wireStartHit.Element != hit.Element
							&& !circuit.WirePathBetweenPostsExists (_wireStartHit.Element, _wireStartHit.Post.Value, hit.Element, hit.Post.Value)) {
							
							// Make a 2 node wire
							circuit.BeginEdit ("Wire");
							circuit.AutoRoutePath(new List<CircuitPoint>(new [] { _wireStartHit.CurrentCircuitPoint, endPoint}), true, true);
							circuit.EndEdit ();
							_wireStartHit = null;
						}
					}

					// Skipped for the tap that just set the wire start, so marking a post doesn't
					// pop up the menu.
					if (!_wireStartHitChanged) {
						// This was 1 simple tap

						OnSelectionChanged (circuit.GetSelectedElements ());

						// A tap that changed the selection hides the menu; tapping an already
						// selected element without Command shows it.
						if (_selChanged) {
							View.HideSelectionEditMenu ();
						} else {
							View.ShowSelectionEditMenu (t, true);
						}
					}
				}

				_movedPoint = false;
				_moveContainer = null;
				_selElmTouchHandle = IntPtr.Zero;
				_hit = null;
			} else if (selAreaTouch != null) {
				// Finished a selection box or a drag
				if (_selAreaPoints.Count == 0) {
					// This was just a touch on empty space
					var num = circuit.NumSelectedElements;
					// A plain tap on empty space deselects everything, or shows the selection edit
					// menu when nothing was selected.
					if (num > 0) {
						// Deselect everything
						circuit.ClearSelection ();
						View.HideSelectionEditMenu ();
						OnSelectionChanged (circuit.GetSelectedElements ());
					} else {
						View.ShowSelectionEditMenu (touches [0], false);
					}
				} else {
					// Select everything within the boundary
					circuit.SelectArea (_selAreaPoints.Points);
					_selAreaPoints.Clear ();
					OnSelectionChanged (circuit.GetSelectedElements ());
					View.RedrawInter ();
					View.RedrawCircuit ();
				}

				_selAreaTouchHandle = IntPtr.Zero;
			}

			if (_wireStartHit != null && !_wireStartHit.Element.Selected) {
				_wireStartHit = null;
			}

			_wireStartHitChanged = false;

			_lastDragPoint = null;

			View.RedrawInter ();

			return true;
		}

		bool _selChanged = false;

		void Reset ()
		{
			_selElmTouchHandle = IntPtr.Zero;
			_selAreaTouchHandle = IntPtr.Zero;
			_lastDragPoint = null;
			_moveContainer = null;
			_selAreaPoints.Clear ();
			_selElm = null;
			_selCaptured = false;
			_wireStartHit = null;
			_wireStartHitChanged = false;
			_performedMove = false;
			_movedPoint = false;
			_hit = null;
		}

		public override void TouchesCancelled (CirSim circuit, CanvasTouch[] touches)
		{
			base.TouchesCancelled (circuit, touches);
			if (_selCaptured && _selElm != null) {
				_selElm.TouchesCancelled (touches);
			}
			// A drag that had begun its edit is undone.
			if (_performedMove)
				circuit.CancelEdit ();
			CloseMoveContainer ();
			Reset ();
			View.RedrawInter ();
		}

		/// <summary>
		/// Leaves _moveContainer set, so TouchesEnded can still apply its translation after hiding
		/// the preview.
		/// </summary>
		void CloseMoveContainer ()
		{
			if (_moveContainer != null) {
				var s = HideContainer;
				if (s != null) {
					s (_moveContainer);
				}
			}
		}

		void OnSelectionChanged (List<CircuitElm> selElements)
		{
			var s = SelectionChanged;
			if (s != null) {
				s (selElements);
			}
		}

		CrossGraphics.Color _selectColorLight = null;

		public override void Draw (CirSim circuit, IGraphics g, float pointsPerInch)
		{
			if (_wireStartHit != null) {
				if (_wireStartHit.Element.IsDeleted) {
					_wireStartHit = null;
				} else {
					var width = 4;
					g.SetColor (circuit.Theme.WiringLineColor);
					var r = 12;
					var p = _wireStartHit.CurrentCircuitPoint;
					g.DrawOval (p.X - r, p.Y - r, 2 * r, 2 * r, width);
				}
			}

			// Show point moving
			if (_lastDragPoint != null && IsMovingPoint) {
				if (_selectColorLight == null) {
					_selectColorLight = circuit.Theme.SelectColor.WithAlpha (64);
				}
				
				g.SetColor (_selectColorLight);
				var bx = 10000f;
				var by = 10000f;
				g.DrawLine (_lastDragPoint.X - bx, _lastDragPoint.Y, _lastDragPoint.X + bx, _lastDragPoint.Y, 10f);
				g.DrawLine (_lastDragPoint.X, _lastDragPoint.Y - by, _lastDragPoint.X, _lastDragPoint.Y + by, 10f);
			}

			if (_selAreaPoints.Count > 0) {
				g.SetColor (circuit.Theme.SelectColor.WithAlpha (64));

				g.FillPolygon (_selAreaPoints);
				g.SetColor (circuit.Theme.SelectColor);
				g.DrawPolygon (_selAreaPoints, 2);
			}
		}

		/// <summary>
		/// ShowContainer fires on the first deferred move, ContainerMoved on each non-point drag
		/// step, and HideContainer when the touch ends or is cancelled.
		/// </summary>
		public event Action<ElementsContainer> ShowContainer;
		public event Action<ElementsContainer> ContainerMoved;
		public event Action<ElementsContainer> HideContainer;
	}
}
