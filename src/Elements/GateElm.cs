using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Base of the logic gates. The inputs are posts 0 to inputCount-1, spread one grid step
	/// apart across the first point; the output is the last post, at the second point, and is a
	/// voltage source to ground that calcFunction drives high or low each step.
	/// </summary>
	public abstract class GateElm : CircuitElm
	{
		protected int inputCount = 2;
		/// <summary>
		/// Half the body length, and half the body height.
		/// </summary>
		protected int ww;
		protected int hs2;
		protected CircuitPoint[] inPosts;
		protected CircuitPoint[] inGates;
		protected CircuitPoint pcircle;
		protected Polygon gatePoly;

		protected GateElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			inputCount = Math.Max (1, st.NextInt (2));
			noDiagonal = true;
			allocNodes ();
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (inputCount);
		}

		protected virtual bool isInverting ()
		{
			return false;
		}

		protected abstract string getGateName ();

		protected abstract bool calcFunction ();

		protected bool getInput (int x)
		{
			return volts [x] > 2.5;
		}

		/// <summary>
		/// Offset of input i from the element's line, in whole grid steps; an even count leaves
		/// the middle (the output's line) free.
		/// </summary>
		protected int inputOffset (int i)
		{
			int i0 = i - inputCount / 2;
			if ((inputCount & 1) == 0 && i0 >= 0)
				i0++;
			return i0 * Circuit.GridSize;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			int gs = Circuit.GridSize;
			ww = gs;
			if (ww > dn / 2)
				ww = (int)(dn / 2);
			hs2 = gs * inputCount / 2 + gs / 4;
			lead1 = interpPoint (point1, point2, .5 - ww / dn);
			lead2 = interpPoint (point1, point2, .5 + ww / dn);
			inPosts = new CircuitPoint[inputCount];
			inGates = new CircuitPoint[inputCount];
			for (var i = 0; i != inputCount; i++) {
				inPosts [i] = interpPoint (point1, point2, 0, inputOffset (i));
				inGates [i] = interpPoint (lead1, lead2, 0, inputOffset (i));
			}
			pcircle = null;
			setBbox (point1, point2, hs2);
		}

		public override int getPostCount ()
		{
			return inputCount + 1;
		}

		public override CircuitPoint getPost (int n)
		{
			if (n == inputCount)
				return point2;
			return inPosts [n];
		}

		public override int GetPostDirection (int n)
		{
			if (n == inputCount)
				return lead2.DirectionTo (point2);
			return inGates [n].DirectionTo (inPosts [n]);
		}

		public override int getVoltageSourceCount ()
		{
			return 1;
		}

		public override void stamp ()
		{
			Circuit.stampVoltageSource (0, nodes [inputCount], voltSource);
		}

		public override void doStep ()
		{
			var f = calcFunction ();
			if (isInverting ())
				f = !f;
			Circuit.updateVoltageSource (0, nodes [inputCount], voltSource, f ? 5 : 0);
		}

		public override bool getConnection (int n1, int n2)
		{
			return false;
		}

		public override bool hasGroundConnection (int n1)
		{
			return n1 == inputCount;
		}

		protected override void draw (IGraphics g)
		{
			for (var i = 0; i != inputCount; i++) {
				setVoltageColor (g, volts [i]);
				drawThickLine (g, inPosts [i], inGates [i]);
			}
			setVoltageColor (g, volts [inputCount]);
			drawThickLine (g, lead2, point2);
			SetElementColor (g);
			g.DrawPolygon (gatePoly, 3);
			if (pcircle != null)
				g.DrawOval (pcircle.X - 6, pcircle.Y - 6, 12, 12, 2);
			updateDotCount ();
			drawDots (g, lead2, point2, curcount);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = getGateName ();
			arr [1] = "Vout = " + getVoltageText (volts [inputCount]);
			arr [2] = "Iout = " + getCurrentText (getCurrent ());
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0) {
				var ei = new EditInfo ("# of Inputs", inputCount, 1, 8, 1);
				ei.IsIntegral = true;
				return ei;
			}
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0 && ei.Value >= 1) {
				inputCount = (int)ei.Value;
				allocNodes ();
				UpdatePoints ();
			}
		}
	}
}
