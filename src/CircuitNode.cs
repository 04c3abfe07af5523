/*
 * Builds the node table for analysis: each element post is matched by grid coordinates to an
 * existing node or given a new one, each internal node gets a fresh unlocated node, and the chosen
 * index is written back with SetNode. Index 0 is the ground slot. A subcircuit is flattened by
 * numbering its elements in a nested list, shifting them past the outer nodes, appending them,
 * then merging each port's inner node into the outer node on the matching post.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Circuit {
    public class CircuitNodeLink {
        /// <summary>
        /// The post index on the element
        /// </summary>
        public readonly int Post;
        public readonly CircuitElm elm;

        public CircuitNodeLink(int postIndex, CircuitElm elm) {
            this.Post = postIndex;
            this.elm = elm;
        }

        public override string ToString() {
            return string.Format("{0}: {1}", elm, Post);
        }
    }

    public class CircuitNode {
        public readonly List<CircuitNodeLink> links;
        /// <summary>
        /// True only for nodes from the parameterless constructor; Unlocate clears a position but
        /// leaves this false.
        /// </summary>
        public readonly bool IsInternal;

        int _x;
        int _y;

        public CircuitNode(int x, int y) {
            _x = x;
            _y = y;
            IsInternal = false;
            links = new List<CircuitNodeLink>();
        }

        public CircuitNode() {
            _x = _y = -1;
            IsInternal = true;
            links = new List<CircuitNodeLink>();
        }

        public override string ToString() {
            return string.Format("({0}, {1}), {2} links", _x, _y, links.Count);
        }

        public bool LocatedAt(CircuitPoint pt) {
                return pt.X == _x && pt.Y == _y;
        }

        public void Unlocate() {
            _x = _y = -1;
        }

        /// <summary>
        /// Removes only the first link to elm, so a subcircuit with several posts on one node loses
        /// one link per call.
        /// </summary>
        public void RemoveLinkToElement(CircuitElm elm) {
            for (var i = 0; i < links.Count; i++) {
                if (links[i].elm == elm) {
                    links.RemoveAt(i);
                    return;
                }
            }

        }
    }

    public class CircuitNodeList {
        readonly List<CircuitNode> _nodes = new List<CircuitNode>();
        readonly List<CircuitElm> _elements = new List<CircuitElm>();

        public CircuitNodeList() {
        }

        public IEnumerable<CircuitElm> Elements { get { return _elements; } }
        public int VoltageSourceCount { get { return _elements.Sum(e => e.getVoltageSourceCount()); } }
        public int Count { get { return _nodes.Count; } }
        public CircuitNode this[int index] { get { return _nodes[index]; } }

        public CircuitNode[] ToArray() {
            return _nodes.ToArray();
        }

        public void SetGround(CircuitNode node) {
            // Replaces whatever node is at index 0 without moving its links; on an empty list the
            // node becomes the first entry.
            if (_nodes.Count == 0)
                _nodes.Add(node);
            else
                _nodes[0] = node;
        }

        int FindNode(CircuitPoint pt) {
            for (var i = 0; i != _nodes.Count; i++) {
                var cn = _nodes[i];
                if (cn.LocatedAt(pt))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Merges node a into b and removes a, renumbering every element's post and internal node
        /// indices above a down by one. Callers must pass b &lt; a, or b becomes stale after the
        /// shift.
        /// </summary>
        void ReplaceNode(int a, int b)
        {
            _nodes[b].links.AddRange(_nodes[a].links);
            _nodes.RemoveAt(a);
            foreach (var elm in _elements) {
                // Indices cover posts first, then internal nodes. Example: a=5, b=2: node 5
                // becomes 2, node 7 becomes 6, node 3 stays.
                for (int j = elm.getPostCount() + elm.getInternalNodeCount(), k = 0; k < j; k++) {
                    var n = elm.GetNode(k);
                    if (n < a)
                        continue;
                    if (n == a) {
                        elm.SetNode(k, b);
                    } else {
                        elm.SetNode(k, n - 1);
                }
            }
        }
        }

        void AddSubcircuitNodes(Circuit.Elements.SubcircuitElm sub) {
            // The subcircuit's posts attach to outer nodes here, but the subcircuit itself never
            // joins _elements.
            AddElementNodes(sub);
            var nl = new CircuitNodeList();
            nl.AddElements(sub.Elements, sub.SubcircuitRepositoryAppId);
            int i, k;
            // Inner elements number nodes from 0; adding off points them at their slots after
            // AddRange, e.g. with 4 outer nodes inner node 0 becomes 4.
            int off = _nodes.Count;
            foreach (var elm in nl._elements)
            {
                for (k = 0; k != elm.getPostCount() + elm.getInternalNodeCount(); k++) {
                    var nn = elm.GetNode(k);
                    elm.SetNode(k, nn + off);
                }
            }

            foreach (var cn in nl._nodes) {
                // Inner coordinates are in the subcircuit's own space, so unlocating keeps later
                // FindNode calls from matching them.
                cn.Unlocate();
            }

            foreach (var elm in nl._elements) {
                elm.Circuit = sub.Circuit;
            }

            _nodes.AddRange(nl._nodes);
            _elements.AddRange(nl._elements);

            for (i = 0; i != sub.getPostCount(); i++) {
                var nn = sub.GetNode(i);
                // The subcircuit is not in the flattened element list, so its link on the outer
                // node is dropped before merging.
                _nodes[nn].RemoveLinkToElement(sub);
                // ReplaceNode needs b < a: nn was assigned before the inner nodes were appended,
                // so it lies below every inner index and no merge shifts it; the port's node is
                // read afresh each pass.
                ReplaceNode(sub.GetPostPort(i).GetNode(0), nn);
            }
        }

        void AddElementNodes(CircuitElm elm) {
            var n = elm.getPostCount();
            for (var j = 0; j != n; j++) {
                var pt = elm.getPost(j);
                // look for node at current location
                var index = FindNode(pt);
                if (index < 0) {
                    // not found
                var cn = new CircuitNode(pt.X, pt.Y);
                    var cnl = new CircuitNodeLink(j, elm);
                    cn.links.Add(cnl);
                    elm.SetNode(j, _nodes.Count);
                    _nodes.Add(cn);
                } else {
                    var cnl = new CircuitNodeLink(j, elm);
                    _nodes[index].links.Add(cnl);
                    elm.SetNode(j, index);
                // if it's the ground node, make sure the node voltage is 0,
                // cause it may not get set later
                if (index == 0)
                        elm.setNodeVoltage(j, 0);
            }
        }
            // Internal nodes are never shared; their link Post continues after the n posts, so
            // with 2 posts the first internal node is post 2.
            var m = elm.getInternalNodeCount();
            for (int i = 0; i != m; i++) {
                var cn = new CircuitNode();
                var cnl = new CircuitNodeLink(i + n, elm);
                cn.links.Add(cnl);
                elm.SetNode(cnl.Post, _nodes.Count);
                _nodes.Add(cn);
            }
        }

        public void AddElements(IEnumerable<CircuitElm> elements, string dependentContext) {
            foreach (var elm in elements) {
                // Set on every element, subcircuits included; a subcircuit's inner elements get
                // its SubcircuitRepositoryAppId through the nested list.
                elm.DependentContext = dependentContext;
                var sub = elm as Circuit.Elements.SubcircuitElm;
                if (sub != null) {
                    AddSubcircuitNodes (sub);
                    continue;
                }
                AddElementNodes(elm);
                _elements.Add(elm);
            }
        }
    }
}
