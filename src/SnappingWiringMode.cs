/*
 * Lets one touch draw a grid-snapped wire path and commits it as wire elements inside a single
 * edit. TouchesBegan opens the edit and a stroke unless the touch lands on a non-wire element
 * body; TouchesMoved feeds snapped points to OnEndPointMoved, which extends or appends to the
 * stroke; TouchesEnded adds one wire per segment and ends the edit, or cancels it. _wiring,
 * _wiringTouch and _strokes hold the gesture and are reset when it ends or is cancelled.
 */
using CrossGraphics;
using Circuit.Elements;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Circuit
{
    public class SnappingWiringMode : InteractionMode
    {
        protected List<Stroke> _strokes = new List<Stroke>();

        /// <summary>
        /// Handle of the touch that started the stroke; IntPtr.Zero while no stroke is active.
        /// </summary>
        private nint _wiringTouch = IntPtr.Zero;

        private bool _wiring = false;

        public SnappingWiringMode(ICircuitView view)
            : base(view)
        {
            // TouchesEnded returns true only when wires were added and this flag is set.
            ContinueAfterTouchEnded = true;
        }

        public override bool TouchesShouldBegin(CirSim circuit, CanvasTouch[] touches)
        {
            return true;
        }
        
        public override bool DelaysContentTouches { get { return false; } }

        
        /// <summary>
        /// Returns true when the stroke changed, so the caller redraws only then.
        /// </summary>
        protected virtual bool OnEndPointMoved (CirSim circuit, CircuitPoint nn)
        {
            var moved = false;

            var s = _strokes[_strokes.Count - 1];
            
            var ls = s.Points.Count - 1;
            
            //
            // Don't double back on ourselves
            //
            var overlap = false;
            // A point already on the stroke, including the current end, is rejected.
            for (var i = 0; i < s.Points.Count && !overlap; i++) {
                var p = s.Points[i];
                if (nn.X == p.X && nn.Y == p.Y) {
                    overlap = true;
                }
            }
            
            if (!overlap && s.Points.Count > 1) {
                var p1 = s.Points[ls];
                var p2 = nn;
                // Tests the proposed segment from the end point to nn against each existing
                // segment.
                for (var i = 0; i < s.Points.Count - 1 && !overlap; i++) {
                    var p3 = s.Points[i];
                    var p4 = s.Points[i+1];
                    overlap = LineSegment.SegmentsOverlap (p3, p4, p1, p2);
                }
            }
            
            //
            // Don't overlap elements
            //
            if (!overlap) {
                overlap = circuit.LineSegmentOverlapsElement (s.Points[ls], nn);
            }
            
            if (!overlap) {                
                //
                // Replace the point if we can expand the line
                //
                var add = true;
                
                // Direction needs a previous point, so the first move always appends.
                if (ls > 0) {
                    var dx = s.Points[ls].X - s.Points[ls-1].X;
                    var dy = s.Points[ls].Y - s.Points[ls-1].Y;
                    var ex = nn.X - s.Points[ls].X;
                    var ey = nn.Y - s.Points[ls].Y;
                                        
                    var d = Math.Atan2 (dy, dx);
                    var e = Math.Atan2 (ey, ex);
                    
                    // Same heading moves the end instead of adding a corner. Example: stroke
                    // (0,0),(10,0) with nn (20,0) gives d = e = 0, so it becomes (0,0),(20,0) and
                    // yields one wire; given no overlap, nn (10,10) gives e = π/2 and is appended.
                    if (Math.Abs (e - d) < 1.0e-4) {
                        moved = true;
                        add = false;
                        s.Points[ls] = nn;
                    }
                }
                
                //
                // Add our new point
                //
                if (add) {
                    s.Points.Add (nn);
                    moved = true;    
                }
            }

            return moved;
        }

        public override void TouchesBegan(CirSim circuit, CanvasTouch[] touches, CanvasKeys keys)
        {
            var t = touches[0];
            var cp = t.CanvasLocation;
            
            var hit = circuit.HitTest (cp, EditingMode.HitTestSize);
            // Touches on an element body start nothing; a wire, or an element's point or post, can
            // start a stroke.
            if (hit.Element != null && !hit.Point.HasValue && !hit.Post.HasValue && !(hit.Element is WireElm)) {
                return;
            }

            // While a stroke is active new begins do nothing; only touches[0] of a begin is used.
            if (!_wiring) {
                circuit.BeginEdit ("Wiring");
                _wiringTouch = t.Handle;

                var s = new Stroke ();
                s.Points.Add (circuit.Snap (t.CanvasLocation));

                _strokes.Add (s);
                _wiring = true;
            }
        }

        public override void TouchesMoved(CirSim circuit, CanvasTouch[] touches, CanvasKeys keys)
        {
            if (!_wiring) return;

            // Only the touch that began the stroke drives it; other touches are ignored.
            var ourt = touches.FirstOrDefault (t => t.Handle == _wiringTouch);
            if (ourt == null) return;

            var nn = circuit.Snap (ourt.CanvasLocation);

            //
            // See if the point has changed
            //
            if (OnEndPointMoved (circuit, nn)) View.RedrawInter ();
        }
        
        public bool ContinueAfterTouchEnded { get; set; }

        public override bool TouchesEnded(CirSim circuit, CanvasTouch[] touches)
        {
            var endedTouch = false;

            if (!_wiring) return endedTouch;
            if (_wiringTouch == IntPtr.Zero) return endedTouch;

            var ourt = touches.FirstOrDefault (t => t.Handle == _wiringTouch);
            if (ourt == null) return endedTouch;

            // At least two points are needed for one segment; a tap leaves one point and the edit
            // is cancelled.
            if (_strokes.Count == 1 && _strokes[0].Points.Count > 1) {
                var s = _strokes[0];
                
                // Both stroke ends go to SplitWiresContainingPoint before any new wire exists.
                circuit.SplitWiresContainingPoint (s.Points.First());
                circuit.SplitWiresContainingPoint (s.Points.Last ());
                
                AddWires (circuit, s.Points);
                
                circuit.CleanupWiring ();
                circuit.SetNeedsAnalysis ();
                
                circuit.EndEdit();
                endedTouch = true;
            }
            else {
                circuit.CancelEdit();
            }

            // Reset on both paths so the next touch can begin a new stroke.
            _wiring = false;
            _strokes.Clear ();
            _wiringTouch = IntPtr.Zero;

            View.RedrawInter ();
            
            return endedTouch && ContinueAfterTouchEnded;
        }

        public override void TouchesCancelled(CirSim circuit, CanvasTouch[] touches)
        {
            base.TouchesCancelled(circuit, touches);
            // BeginEdit only ran if a stroke started, so only then is there an edit to cancel.
            if (_wiring)
                circuit.CancelEdit();

            _wiring = false;
            _strokes.Clear ();
            _wiringTouch = IntPtr.Zero;

            View.RedrawInter ();
        }

        protected virtual void AddWires (CirSim circuit, List<CircuitPoint> ps)
        {
            // One wire per consecutive pair: n points give n − 1 wires.
            for (var i = 0; i < ps.Count - 1; i++) {
                var p1 = ps[i];
                var p2 = ps[i + 1];
                var w = circuit.ConstructWire (p1.X, p1.Y, p2.X, p2.Y);
                circuit.AddElement (w);
            }
        }

        protected virtual Color GetDirectLineColor (CirSim circuit)
        {
            return circuit.Theme.WiringLineColor;
        }

        public override void Draw (CirSim circuit, IGraphics g, float pointsPerInch)
        {
            g.SetColor (GetDirectLineColor(circuit));
            foreach (var s in _strokes) {
                g.BeginLines (true);
                for (var i = 0; i < s.Points.Count - 1; i++) {
                    var p0 = s.Points[i];
                    var p1 = s.Points[i+1];
                    // Each segment is drawn with width 4 in the wiring line color.
                    g.DrawLine (p0.X, p0.Y, p1.X, p1.Y, 4);
                }
                g.EndLines ();
            }
        }

        protected class Stroke
        {
            public readonly List<CircuitPoint> Points = new List<CircuitPoint>();
        }
    }
}
