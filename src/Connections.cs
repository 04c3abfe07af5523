/*
 * Describes how element posts connect: PostRef names one post of one element and reads its point
 * and direction once at construction. ConnectionPath is a chain of PostRefs, and Connections
 * groups the paths that leave one start post.
 */
using System.Collections.Generic;

using Circuit.Elements;

namespace Circuit
{
    public class Connections
    {
        public readonly PostRef Start;
        public readonly List<ConnectionPath> Paths;

        public Connections(PostRef start)
        {
            Start = start;
            Paths = new List<ConnectionPath>();
        }

        /// <summary>
        /// True only if every path consists of wires and the start element is a wire; with no paths
        /// only the start element decides.
        /// </summary>
        public bool IsWireNode
        {
            get {
				foreach (var path in Paths)
                {
                    if (!path.IsWirePath)
                    {
                        return false;
                    }
                }
                return Start.Element is WireElm;
            }
        }
    }

    public class PostRef
    {
        public readonly CircuitElm Element;
        public readonly int Post;
        public readonly CircuitPoint Point;
        public readonly int Direction;
        /// <summary>
        /// With a null element, Point stays null and Direction stays 0.
        /// </summary>
        public PostRef(CircuitElm elm, int post)
        {
            Element = elm;
            Post = post;
            if (elm != null)
            {
                Point = elm.getPost(post);
                Direction = elm.GetPostDirection(post);
            }
        }
        /// <summary>
        /// Matches on the same element object and post index; Point and Direction are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as PostRef;
            return other != null && other.Element == Element && other.Post == Post;
        }
        public override int GetHashCode()
        {
            return Element.GetHashCode() + Post.GetHashCode();
        }
        public override string ToString()
        {
            return string.Format("[{0}:{1}]", Element, Post);
        }
    }

    public class ConnectionPath
    {
        public readonly List<PostRef> Nodes;
        public PostRef Stop;

        public ConnectionPath(PostRef n)
        {
            Nodes = new List<PostRef>();
            Nodes.Add(n);
        }

        public PostRef First { get { return Nodes[0]; } }
        public PostRef Last { get { return Nodes[Nodes.Count - 1]; } }

        public bool IsWirePath
        {
            get
            {
                foreach (PostRef pt in Nodes)
                {
                    if (!(pt.Element is WireElm))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public CircuitPoint FirstPoint
        {
            get
            {
                return Nodes[0].Point;
            }
        }

        /// <summary>
        /// For a single-node path on a wire this is the wire's other end, e.g. post 0 gives
        /// getPost(1); for a single non-wire node it equals FirstPoint.
        /// </summary>
        public CircuitPoint SecondPoint
        {
            get
            {
                if (Nodes.Count > 1)
                {
                    return Nodes[1].Point;
                }
                else
                {
                    var w = Nodes[0].Element as WireElm;
                    if (w != null)
                    {
                        return w.getPost(Nodes[0].Post == 0 ? 1 : 0);
                    }
                    return Nodes[0].Point;
                }
            }
        }

        /// <summary>
        /// When the last node is a wire, returns the wire's opposite end rather than the post the
        /// path reached.
        /// </summary>
        public CircuitPoint LastPoint
        {
            get
            {
                var elm = Last.Element;
                if (elm is WireElm)
                {
                    var post = Last.Post;
                    return elm.getPost(post == 0 ? 1 : 0);
                }
                return Nodes[Nodes.Count - 1].Point;
            }
        }
    }

    class SimpleConnection
    {
        public CircuitElm Element;
        public int Post;
        public CircuitElm OtherElement;
        public int OtherPost;
        public CircuitPoint Point;
    }
}
