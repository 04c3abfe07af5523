/*
 * Models a single-pole double-throw switch as a 0 V voltage source from the common post to
 * whichever throw position selects: position 0 joins post 1 and position 1 joins post 2. It reuses
 * SwitchElm's parsing, toggling, touch handling and dump. Because one throw is always joined, the
 * source count, connection test and current stay fixed instead of following the base class's open
 * state. UpdatePoints must run before getPost or draw, since it builds the throw posts and poles.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Double-throw switch: post 0 at point1 is the common, posts 1 and 2 sit one grid step either
	/// side of point2. The position is the index of the throw that is connected.
	/// </summary>
	public class Switch2Elm : SwitchElm
	{
		/// <summary>
		/// Index 0 and 1 of each array serve throws 1 and 2; poles are contact ends beside lead2,
		/// posts the terminals beside point2.
		/// </summary>
		CircuitPoint[] _swposts, _swpoles;

		public Switch2Elm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
		}

		public override string DescriptionText {
			get { return "Connects its common terminal to one of two others; double-click to flip it."; }
		}

		public override int GetTypeId ()
		{
			return 'S';
		}

		public override int getPostCount ()
		{
			return 3;
		}

		public override CircuitPoint getPost (int n)
		{
			return (n == 0) ? point1 : _swposts [n - 1];
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			int hs = Circuit.GridSize;
			_swposts = newPointArray (2);
			_swpoles = newPointArray (2);
			// Each pair sits one GridSize either side of the line's far end, so the base bounding
			// box is replaced below to take in that spread.
			interpPoint2 (lead1, lead2, _swpoles [0], _swpoles [1], 1, hs);
			interpPoint2 (point1, point2, _swposts [0], _swposts [1], 1, hs);
			setBbox (point1, point2, hs);
		}

		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, lead1);
			for (var i = 0; i != 2; i++) {
				setVoltageColor (g, volts [i + 1]);
				drawThickLine (g, _swpoles [i], _swposts [i]);
			}
			updateDotCount ();
			drawDots (g, point1, lead1, curcount);
			// Only the connected throw carries dots; toggle keeps position at 0 or 1, so it
			// indexes these arrays.
			drawDots (g, _swpoles [position], _swposts [position], curcount);
			SetElementColor (g);
			drawThickLine (g, lead1, _swpoles [position]);
			drawPosts (g);
		}

		public override int getVoltageSourceCount ()
		{
			// The base drops its source when open, but here one throw is always connected.
			return 1;
		}

		public override void stamp ()
		{
			Circuit.stampVoltageSource (nodes [0], nodes [position + 1], voltSource, 0);
		}

		/// <summary>
		/// Left empty so the base rule, which zeroes current at position 1, does not clear the
		/// current through throw 2.
		/// </summary>
		public override void calculateCurrent ()
		{
		}

		public override bool getConnection (int n1, int n2)
		{
			return (n1 == 0 && n2 == position + 1) || (n2 == 0 && n1 == position + 1);
		}

		public override bool isWire ()
		{
			return true;
		}

		public override double getVoltageDiff ()
		{
			return volts [0] - volts [position + 1];
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = (momentary ? "Push Switch" : "Switch") + " (SPDT, position " + (position + 1) + ")";
			getBasicInfo (arr);
		}
	}
}
