/*
 * Blocking FIFO queue for several producers and consumers: Add links a node at the tail under the
 * lock and signals, and Get takes from the head, waiting for the signal while empty.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace Circuit
{
	public class Queue<T>
	{
		private Node _head;
		private Node _tail;
		private readonly object _lock = new object ();
		private readonly AutoResetEvent _newNodeEvent = new AutoResetEvent (false);

		public Queue ()
		{
			_head = _tail = null;
		}

		public T Get ()
		{
			while (true) {
				Node n = null;

				lock (_lock) {
					if (_head != null) {
						n = _head;
						_head = n.Next;
						// Signals that arrived together collapse into one, so the next waiter
						// is woken while items remain.
						if (_head != null)
							_newNodeEvent.Set ();
					}
				}

				if (n != null) {
					return n.Value;
				}

				_newNodeEvent.WaitOne ();
			}
		}

		public void Add (T value)
		{
			var n = new Node { Next = null, Value = value };
			lock (_lock) {
				// The empty test uses _head, because _tail still points at the last removed node
				// after Get empties the queue.
				if (_head == null) {
					_tail = _head = n;
				} else {
					_tail.Next = n;
					_tail = n;
				}
			}
			_newNodeEvent.Set ();
		}

		private class Node
		{
			public Node Next;
			public T Value;
		}
	}
}
