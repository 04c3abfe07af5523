/*
 * Finds a grid-aligned wire route between two circuit points with an A* search. The constructor
 * sorts the elements to avoid into blocked posts, blocked bounding boxes and wire segments. Run
 * then expands grid neighbours through GetNeighborNodes and PointIsFree and prices each step with
 * distance_between. ReconstructPath then reduces the chain of CameFrom links to its corner points.
 * Search nodes are created on demand in _nodeCache, which Run resets on each call, so one instance
 * can run several searches that share the same start and end directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Circuit.Elements;

namespace Circuit
{
    public class Astar
    {
        /// <summary>
        /// Direction the route must leave the start in, compared with DirectionTo results; a first
        /// step in another direction costs triple the turn penalty.
        /// </summary>
        private int _initialDir;
        /// <summary>
        /// Direction the route must enter the goal in; a final step that differs also costs triple
        /// the turn penalty.
        /// </summary>
        private int _finalDir;
        /// <summary>
        /// Posts of every avoided element, wires included; only the keys are read, and a listed
        /// point can be a path node only if it is the goal.
        /// </summary>
        private Dictionary<CircuitPoint, bool> _avoidPosts;
        /// <summary>
        /// Bounding boxes of avoided non-wire elements; any grid point inside one is blocked.
        /// </summary>
        private Rectangle[] _avoidBoxes;
        /// <summary>
        /// Wires do not block points; crossing along them is priced in distance_between instead.
        /// </summary>
        private CircuitElm[] _wires;
        private Rectangle _circuitBounds;
        /// <summary>
        /// One node per point, so scores and open/closed flags persist between neighbour lookups;
        /// only the goal and free points are stored.
        /// </summary>
        private Dictionary<CircuitPoint, AstarNode> _nodeCache;
        /// <summary>
        /// Cost of a turn: with grid size 16 it is 16*16*20 = 5120, the price of twenty straight
        /// steps of 256 each.
        /// </summary>
        private readonly double _changeInDirectionPenalty;
        private int _gridSize = 32;

        public Astar(CirSim circuit, IEnumerable<CircuitElm> avoidList, int initialDir, int finalDir)
        {
            _gridSize = circuit.GridSize;
            _initialDir = initialDir;
            _finalDir = finalDir;
            _changeInDirectionPenalty = (_gridSize * _gridSize) * 20;
            _circuitBounds = circuit.PointBoundary;

            var list = new List<Rectangle>();
            _avoidPosts = new Dictionary<CircuitPoint, bool>();

            var wires = new List<CircuitElm>();

            // Margin added around each box; at 0 the boxes are used unchanged.
            int expand = 0;
            foreach (var elm in avoidList)
            {
                if (elm is WireElm)
                {
                    wires.Add(elm);
                }
                else
                {
                    var r = elm.boundingBox;
                    r.Inflate(expand, expand);
                    list.Add(r);
                }
                // Posts of wires are blocked too, so a route cannot pass through an existing wire
                // end.
                for (int i = 0; i != elm.getPostCount(); i++)
                {
                    _avoidPosts[elm.getPost(i)] = true;
                }
            }
            _avoidBoxes = list.ToArray();
            _wires = wires.ToArray();
        }

        #region class AstarNode

        /// <summary>
        /// Equality and hashing use only the point, so two nodes for the same point compare equal
        /// whatever their scores.
        /// </summary>
        private class AstarNode
        {
            public CircuitPoint Value;
            public double GScore;
            public double HScore;
            public double FScore;
            public AstarNode CameFrom;
            public bool IsClosed;
            public bool IsOpen;
            public bool IsGoal;


            public override bool Equals(object obj)
            {
                var other = obj as AstarNode;
                return other != null && other.Value.Equals(Value);
            }
            public override int GetHashCode()
            {
                return Value.GetHashCode();
            }
        }

        #endregion

        #region class Openset

        /// <summary>
        /// Unsorted list; PopMinimum scans every entry, so each pop costs time linear in the set
        /// size.
        /// </summary>
        private class Openset
        {
            private List<AstarNode> _nodes = new List<AstarNode>();

            public void Add(AstarNode node)
            {
                node.IsOpen = true;
                _nodes.Add(node);
            }
            public int Count { get { return _nodes.Count; } }

            /// <summary>
            /// Must only be called when Count &gt; 0, as Run does; on ties the earliest added node
            /// wins because the comparison is strict.
            /// </summary>
            public AstarNode PopMinimum()
            {
                var count = _nodes.Count;
                AstarNode min = null;
                var minIndex = 0;
                double minScore = 0;
                for(int i = 0; i < count; i++)
                {
                    var node = _nodes[i];
                    var score = node.FScore;
                    if (min == null || score < minScore)
                    {
                        min = node;
                        minScore = score;
                        minIndex = i;
                    }
                }
                _nodes.RemoveAt(minIndex);
                return min;
            }
        }

        #endregion

        #region class NodeComparer

        private class NodeComparer : IComparer<AstarNode>
        {
            public int Compare(AstarNode x, AstarNode y)
            {
                var fx = x.FScore;
                var fy = y.FScore;
                if (fx == fy) return 0;
                if (fx > fy) return 1;
                return -1;
            }
        }

        #endregion

        /// <summary>
        /// Squared straight-line distance, the same measure distance_between uses for step length.
        /// </summary>
        private static double heuristic_estimate_of_distance(CircuitPoint start, CircuitPoint goal)
        {
            return start.DistanceSquaredTo(goal);
        }


        /// <summary>
        /// Step cost is the squared step length plus penalties for stepping onto a wire and for
        /// changing direction, or 1e9 if the step overlaps a wire or the route built so far.
        /// </summary>
        private double distance_between(AstarNode nx, AstarNode ny)
        {
            var x = nx.Value;
            var y = ny.Value;
            double d = x.DistanceSquaredTo(y);
            bool overlaps = false;

            int wl = _wires.Length;
            for(int i = 0; i < wl; i++){
				var wire = _wires[i];
                var fortsetzungIsOverlapping = LineSegment.SegmentsOverlap(nx.Value, ny.Value, wire.point1, wire.point2);
                if (fortsetzungIsOverlapping)
                {
                    overlaps = true;
                    break;
                }
            }
            if(!overlaps)
			//eigene Verbindung darf nicht überschneiden
			{
				// Walks the CameFrom chain back to the start, testing the new step against each
				// earlier segment.
				var current = nx;
				var next = current.CameFrom;
				while(next != null){
					var eigeneVerbindungIsOverlapping = LineSegment.SegmentsOverlap(nx.Value, ny.Value, next.Value, current.Value);
					if(eigeneVerbindungIsOverlapping){
						overlaps = true;
						break;
					}
					current = next;
					next = current.CameFrom;
				}
			}
            // An overlapping step is priced so high that it is only taken when no other route
            // reaches the goal.
            if (overlaps) return 1e9; // 1,000,000,000

            // Landing on any point of a wire adds two turn penalties (10240 at grid 16), counted
            // once however many wires contain the point.
            for (int i = 0; i < wl; i++){
				var wire = _wires[i];
                var isInLineSegment = ny.Value.IsInLineSegment(wire.point1, wire.point2);
                if (isInLineSegment)
                {
                    d += _changeInDirectionPenalty * 2;
                    break;
                }
            }
            
            int d1 = nx.Value.DirectionTo(ny.Value);
            int d2 = d1;
            double penalty = _changeInDirectionPenalty;
            // A step into the goal is compared with the required final direction instead of the
            // previous step, so a turn into the goal is priced only by _finalDir.
            if (ny.IsGoal)
            {
                d2 = _finalDir;
                penalty *= 3;
            }
            else if (nx.CameFrom != null)
            {
                d2 = nx.CameFrom.Value.DirectionTo(x);
            }
            else
            {
                // Only the start node has no CameFrom, so this prices the first step against
                // _initialDir.
                d2 = _initialDir;
                penalty *= 3;
            }

            if (d2 != d1)
            {
                d += penalty;
            }

            return d;
        }

        /// <summary>
        /// Fills the shared buffer with up to four neighbours in the order right, up, left, down
        /// and returns how many were written.
        /// </summary>
        private int GetNeighborNodes(CircuitPoint point, AstarNode[] neighbors)
        {
            var x = point.X;
            var y = point.Y;
            
            var candidates = new CircuitPoint[] { 
                new CircuitPoint(x + _gridSize, y), // right
                new CircuitPoint(x, y - _gridSize), // up
                new CircuitPoint(x - _gridSize, y), // left
                new CircuitPoint(x, y + _gridSize)  // down
            };
            int neighborsCount = 0;
            for(int i = 0; i < candidates.Length; i++){
				var candidate = candidates[i];
				// Rectangle.Contains excludes the right and bottom edges, so points on those edges
				// of the circuit bounds are never visited.
				if (_circuitBounds.Contains(candidate.X, candidate.Y))
				{
					AstarNode node = null;
					// Cached nodes (the goal or points already found free) are returned without
					// rechecking; blocked points are not cached and are tested again each time.
					if (!_nodeCache.TryGetValue(candidate, out node))
					{
						if (PointIsFree(candidate))
						{
							node = new AstarNode { Value = candidate };
							_nodeCache[candidate] = node;
							neighbors[neighborsCount++] = node;
						}
					}
					else {
						neighbors[neighborsCount++] = node;
					}
				}
			}

            return neighborsCount;
        }

        private bool PointIsFree(CircuitPoint pt)
        {
			if (_avoidPosts.ContainsKey(pt)){
				return false;
			}
			var boxCount = _avoidBoxes.Length;
            for (int i = 0; i < boxCount; i++)
            {
                if (_avoidBoxes[i].Contains(pt.X, pt.Y))
                {
                    return false;
                }
            }
           
            return true;
        }

        /// <summary>
        /// Walks from the goal back to the start and keeps only the ends and corners, so the list
        /// runs goal first. For G, N1, N2 in a straight line and then a turn to N3, it yields G,
        /// N2, N3.
        /// </summary>
        private List<CircuitPoint> ReconstructPath(AstarNode current_node)
        {
            var path = new List<CircuitPoint>();

            var prevPt = current_node.Value;
			var last = current_node;
            
			CircuitPoint cornerPt = null;
			int lastDir = 999;
            CircuitPoint nextPt = null;
            
            Func<CircuitPoint, bool> isLastPointInPath = (pt) =>
            {
                return path.Count > 0 && path[path.Count - 1].Equals(pt);
            };
			
            for (; last != null; last = last.CameFrom)
            {
                if (nextPt != null)
                {
					var dir = nextPt.DirectionTo(last.Value);
					
					// prevPt is the object already at the end of the list, so moving it slides
					// that entry along the straight run instead of adding a point.
					if(dir == lastDir){
						prevPt.X = last.Value.X;
						prevPt.Y = last.Value.Y;
                    }else{
						// The point where the direction changed is already the last entry, so the
						// check keeps it from being added twice.
						cornerPt = prevPt;
						prevPt = last.Value;
						
						if (cornerPt != null && !isLastPointInPath(cornerPt)){
							path.Add(cornerPt);
						}
						if (!isLastPointInPath(prevPt)){
							path.Add(prevPt);
						}
						lastDir = dir;
					}
                }
                nextPt = last.Value;
            }
            
            

            return path;
        }
        
        /// <summary>
        /// Returns the corner points goal-first, with penalty set to the route's total cost (its
        /// FScore, whose HScore is 0 at the goal), or null with penalty 1e9 when the open set
        /// empties.
        /// </summary>
        public List<CircuitPoint> Run(CircuitPoint startValue, CircuitPoint goalValue, out double penalty)
        {
            _nodeCache = new Dictionary<CircuitPoint, AstarNode>();

            var goal = new AstarNode
            {
                Value = goalValue,
                GScore = 1e9,
                HScore = 0,
                FScore = 1e9,
                IsGoal = true
            };
            // Caching the goal first lets GetNeighborNodes return it even though its post is among
            // _avoidPosts.
            _nodeCache[goalValue] = goal;

            // Start with the start node. Note that this set doesn't need to be ordered
            // according to the f(x) score, which is why we can use simple List<>
            
            var node = new AstarNode {
                Value = startValue,
                GScore = 0,
                HScore = heuristic_estimate_of_distance(startValue, goalValue),
            };
            node.FScore = node.GScore + node.HScore;

            var openSet = new Openset();
            openSet.Add(node);
            
            // Reused for every expansion; GetNeighborNodes fills at most four entries.
            var neighbors = new AstarNode[8];
            while (openSet.Count > 0)
            {
                var current = openSet.PopMinimum();

                // If start equals goal, the first pop ends the search with an empty path and a
                // penalty of 0.
                if (current.Value.Equals(goalValue))
                {
                    penalty = current.FScore;
                    return ReconstructPath(current);
                }

                current.IsClosed = true;
                current.IsOpen = false;

                var neighborCount = GetNeighborNodes(current.Value, neighbors);
                for (var i = 0; i < neighborCount; i++)
                {
                    var neighbor = neighbors[i];
                    // Closed nodes are never reopened, even if a cheaper route to them turns up
                    // later.
                    if (neighbor.IsClosed) continue;

                    // The distance from start to a neighbor
                    var tentative_g_score = current.GScore + distance_between(current, neighbor);

                    var tentative_is_better = false;
                    // A node seen for the first time is opened and scored from this parent
                    // unconditionally.
                    if (!neighbor.IsOpen)
                    {
                        tentative_is_better = true;
                        openSet.Add(neighbor);
                    }
                    else if (tentative_g_score < neighbor.GScore)
                    {
                        tentative_is_better = true;
                    }
                    else {
                        tentative_is_better = false;
                    }

                    if (tentative_is_better)
                    {
                        neighbor.CameFrom = current;
                        neighbor.GScore = tentative_g_score;
                        neighbor.HScore = heuristic_estimate_of_distance(neighbor.Value, goalValue);
                        neighbor.FScore = neighbor.GScore + neighbor.HScore;
                    }
                }
            }

            penalty = 1e9; // 1,000,000,000
            return null;
        }
    }
}
