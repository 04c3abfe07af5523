/*
 * Records a route to be drawn between FromPoint and ToPoint along a ConnectionPath, together with
 * display settings gathered from the path's wires.
 */
using System.Collections.Generic;
using Circuit.Elements;

namespace Circuit
{
    public class AutoRoute
    {
        public ConnectionPath Path;
        public CircuitPoint FromPoint;
        public CircuitPoint ToPoint;
        public int InitialDir;
        public int FinalDir;
        public bool PreserveShowsCurrent;
        public bool PreserveShowsVoltage;
        public bool PreservePolarityReversed;
        public List<ScopeTrack> PreserveScopeRefs = null;
        public string PreserveName = null;

        public AutoRoute(ConnectionPath path, CircuitPoint fromPoint, CircuitPoint toPoint)
        {
            Path = path;
            FromPoint = fromPoint;
            ToPoint = toPoint;
            // A later wire with a name overwrites an earlier one's name and polarity; the current
            // and voltage flags are ORed, so one wire showing them is enough.
            foreach (PostRef pt in Path.Nodes)
            {
                if (pt.Element is WireElm)
                {
                    var wiref = (WireElm) pt.Element;
                    if (wiref.Name.Length > 0)
                    {
                        PreserveName = wiref.Name;
                        PreservePolarityReversed = wiref.IsPolarityReversed;
                    }
                    PreserveShowsCurrent = PreserveShowsCurrent || wiref.ShowsCurrent;
                    PreserveShowsVoltage = PreserveShowsVoltage || wiref.ShowsVoltage;
                }
            }
        }

        /// <summary>
        /// Ends the route at the far end of the path's last wire, or at its last post if that
        /// element is not a wire.
        /// </summary>
        public AutoRoute(ConnectionPath path, CircuitPoint fromPoint) : this(path, fromPoint, path.LastPoint) { }

        /// <summary>
        /// Changes the CircuitPoint object in place, so any other holder of the same object sees
        /// the move.
        /// </summary>
        public void MoveFromPoint(int dx, int dy)
        {
            FromPoint.X += dx;
            FromPoint.Y += dy;
        }

        public double Length
        {
            get
            {
                return FromPoint.DistanceTo(ToPoint);
            }
        }
    }
}
