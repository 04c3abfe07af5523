using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Base of the box-shaped elements. The box is anchored at the first point, which is the post
	/// of the top west pin; pins sit one grid step apart along the four sides. Output pins are
	/// voltage sources to ground, and a pin connected to another pin is a 0 V source between them.
	/// </summary>
	public abstract class ChipElm : CircuitElm
	{
		protected const int FLAG_FLIP_X = 1024;
		protected const int FLAG_FLIP_Y = 2048;

		public const int SIDE_N = 0;
		public const int SIDE_S = 1;
		public const int SIDE_W = 2;
		public const int SIDE_E = 3;

		/// <summary>
		/// Pin pitch in pixels, one step of the default grid, so every post lands on the grid.
		/// </summary>
		protected const int cspc = 32;
		/// <summary>
		/// Length of the pin lines from the posts to the box.
		/// </summary>
		const int stubLength = 12;

		protected int bits;
		protected int sizeX;
		protected int sizeY;
		protected Pin[] pins = new Pin[0];

		CircuitPoint[] _rectPoints;
		int _labelY;

		protected ChipElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			// Only the counting and converting chips keep a bit count, written right after the
			// base fields.
			if (needsBits ())
				bits = st.NextInt (4);
			noDiagonal = true;
			SetupPins ();
		}

		public override string dump ()
		{
			if (needsBits ())
				return base.dump () + " " + DV (bits);
			return base.dump ();
		}

		public override bool IsResizable {
			get { return false; }
		}

		public virtual string getChipName ()
		{
			return "chip";
		}

		protected virtual string ChipLabel {
			get { return Name; }
		}

		protected virtual bool needsBits ()
		{
			return false;
		}

		protected abstract void CreatePins ();

		/// <summary>
		/// Builds the pins and the node arrays that follow their count. The caller updates the
		/// points afterwards.
		/// </summary>
		protected void SetupPins ()
		{
			CreatePins ();
			allocNodes ();
		}

		/// <summary>
		/// Voltage of the chip's ground, which the input threshold is measured from.
		/// </summary>
		protected virtual double GroundVoltage {
			get { return 0; }
		}

		protected virtual double MinTrueDifferentialVoltage {
			get { return 2.5; }
		}

		protected virtual double HighOutputVoltage {
			get { return 5; }
		}

		protected bool VoltageIsTrue (double v)
		{
			return v - GroundVoltage >= MinTrueDifferentialVoltage;
		}

		/// <summary>
		/// Computes the output pin values from the input pin values.
		/// </summary>
		protected virtual void execute ()
		{
		}

		public override void reset ()
		{
			base.reset ();
			foreach (var p in pins) {
				if (p == null)
					continue;
				p.value = false;
				p.current = 0;
				p.curcount = 0;
			}
		}

		public override int getPostCount ()
		{
			return pins.Length;
		}

		public override CircuitPoint getPost (int n)
		{
			return pins [n].post;
		}

		public override int GetPostDirection (int n)
		{
			return pins [n].stub.DirectionTo (pins [n].post);
		}

		public override int getVoltageSourceCount ()
		{
			int c = 0;
			foreach (var p in pins)
				if (p != null && (p.output || p.ConnectedTo >= 0))
					c++;
			return c;
		}

		/// <summary>
		/// The j-th pin that needs a source, in pin order, gets source vs.
		/// </summary>
		public override void setVoltageSource (int j, int vs)
		{
			foreach (var p in pins) {
				if (p == null || !(p.output || p.ConnectedTo >= 0))
					continue;
				if (j-- == 0) {
					p.voltSource = vs;
					return;
				}
			}
		}

		public override void setCurrent (int vs, double c)
		{
			foreach (var p in pins) {
				if (p != null && (p.output || p.ConnectedTo >= 0) && p.voltSource == vs)
					p.current = c;
			}
		}

		public override void stamp ()
		{
			for (var i = 0; i != getPostCount (); i++) {
				var p = pins [i];
				if (p == null)
					continue;
				if (p.output)
					Circuit.stampVoltageSource (0, nodes [i], p.voltSource);
				else if (p.ConnectedTo >= 0)
					Circuit.stampVoltageSource (nodes [p.ConnectedTo], nodes [i], p.voltSource, 0);
			}
		}

		public override void doStep ()
		{
			int i;
			for (i = 0; i != getPostCount (); i++) {
				var p = pins [i];
				if (p != null && !p.output) {
					p.Voltage = volts [i];
					p.value = VoltageIsTrue (p.Voltage);
				}
			}
			execute ();
			for (i = 0; i != getPostCount (); i++) {
				var p = pins [i];
				if (p != null && p.output)
					Circuit.updateVoltageSource (0, nodes [i], p.voltSource, GroundVoltage + (p.value ? HighOutputVoltage : 0));
			}
		}

		public override bool getConnection (int n1, int n2)
		{
			// Only a pin switched onto another pin conducts between two posts.
			return pins [n1] != null && pins [n1].ConnectedTo == n2 ||
				pins [n2] != null && pins [n2].ConnectedTo == n1;
		}

		public override bool hasGroundConnection (int n)
		{
			return pins [n] != null && pins [n].output;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			bool flipX = IsFlagSet (FLAG_FLIP_X);
			bool flipY = IsFlagSet (FLAG_FLIP_Y);
			int x0 = point1.X;
			int y0 = point1.Y;
			int left = x0 + stubLength;
			int right = x0 + sizeX * cspc - stubLength;
			int top = y0 - cspc + stubLength;
			int bottom = y0 + sizeY * cspc - stubLength;
			_rectPoints = new [] {
				new CircuitPoint (left, top), new CircuitPoint (right, top),
				new CircuitPoint (right, bottom), new CircuitPoint (left, bottom)
			};
			var minX = left;
			var maxX = right;
			var minY = top;
			var maxY = bottom;
			foreach (var p in pins) {
				if (p == null)
					continue;
				int side = p.side;
				int pos = p.pos;
				// Flipping across the vertical axis swaps west and east and mirrors the north
				// and south columns; flipping across the horizontal axis does the same for rows.
				if (flipX) {
					if (side == SIDE_W || side == SIDE_E)
						side = side == SIDE_W ? SIDE_E : SIDE_W;
					else
						pos = sizeX - 2 - pos;
				}
				if (flipY) {
					if (side == SIDE_N || side == SIDE_S)
						side = side == SIDE_N ? SIDE_S : SIDE_N;
					else
						pos = sizeY - 1 - pos;
				}
				p.drawSide = side;
				int bl = p.bubble ? 8 : 0;
				switch (side) {
				case SIDE_W:
					p.post = new CircuitPoint (x0, y0 + pos * cspc);
					p.stub = new CircuitPoint (left - bl, p.post.Y);
					p.edge = new CircuitPoint (left, p.post.Y);
					break;
				case SIDE_E:
					p.post = new CircuitPoint (x0 + sizeX * cspc, y0 + pos * cspc);
					p.stub = new CircuitPoint (right + bl, p.post.Y);
					p.edge = new CircuitPoint (right, p.post.Y);
					break;
				case SIDE_N:
					p.post = new CircuitPoint (x0 + (pos + 1) * cspc, y0 - cspc);
					p.stub = new CircuitPoint (p.post.X, top - bl);
					p.edge = new CircuitPoint (p.post.X, top);
					break;
				default:
					p.post = new CircuitPoint (x0 + (pos + 1) * cspc, y0 + sizeY * cspc);
					p.stub = new CircuitPoint (p.post.X, bottom + bl);
					p.edge = new CircuitPoint (p.post.X, bottom);
					break;
				}
				minX = Math.Min (minX, p.post.X);
				maxX = Math.Max (maxX, p.post.X);
				minY = Math.Min (minY, p.post.Y);
				maxY = Math.Max (maxY, p.post.Y);
			}
			// The chip label goes below the box and any pins under it.
			_labelY = maxY + 4;
			setBbox (minX, minY, maxX + 1, maxY + 1 + 16);
		}

		protected override void draw (IGraphics g)
		{
			int i;
			for (i = 0; i != getPostCount (); i++) {
				var p = pins [i];
				if (p == null)
					continue;
				setVoltageColor (g, volts [i]);
				drawThickLine (g, p.post, p.stub);
			}
			SetElementColor (g);
			for (i = 0; i != 4; i++)
				drawThickLine (g, _rectPoints [i], _rectPoints [(i + 1) & 3]);
			g.SetFont (unitsFont);
			var fm = g.GetFontMetrics ();
			for (i = 0; i != getPostCount (); i++) {
				var p = pins [i];
				if (p == null)
					continue;
				int dx = 0, dy = 0;
				switch (p.drawSide) {
				case SIDE_W:
					dx = 1;
					break;
				case SIDE_E:
					dx = -1;
					break;
				case SIDE_N:
					dy = 1;
					break;
				default:
					dy = -1;
					break;
				}
				if (p.bubble)
					g.DrawOval (p.edge.X - dx * 4 - 4, p.edge.Y - dy * 4 - 4, 8, 8, 2);
				int inset = 4;
				if (p.clock) {
					// The clock mark is a small wedge pointing into the box.
					var a = new CircuitPoint (p.edge.X + dy * 6, p.edge.Y + dx * 6);
					var b = new CircuitPoint (p.edge.X + dx * 8, p.edge.Y + dy * 8);
					var c = new CircuitPoint (p.edge.X - dy * 6, p.edge.Y - dx * 6);
					drawThickLine (g, a, b);
					drawThickLine (g, b, c);
					inset = 12;
				}
				if (string.IsNullOrEmpty (p.text))
					continue;
				int w = fm.StringWidth (p.text);
				int h = fm.Height;
				int tx, ty;
				switch (p.drawSide) {
				case SIDE_W:
					tx = p.edge.X + inset;
					ty = p.edge.Y - h / 2;
					break;
				case SIDE_E:
					tx = p.edge.X - inset - w;
					ty = p.edge.Y - h / 2;
					break;
				case SIDE_N:
					tx = p.edge.X - w / 2;
					ty = p.edge.Y + inset;
					break;
				default:
					tx = p.edge.X - w / 2;
					ty = p.edge.Y - inset - h;
					break;
				}
				g.DrawString (p.text, tx, ty);
				if (p.lineOver)
					g.DrawLine (tx, ty, tx + w, ty, 1);
			}
			var label = ChipLabel;
			if (!string.IsNullOrEmpty (label)) {
				int w = fm.StringWidth (label);
				g.DrawString (label, (_rectPoints [0].X + _rectPoints [1].X - w) / 2, _labelY);
			}
			// Each pin's dots run on its own current, which drawDots reads from the element's.
			var elementCurrent = current;
			for (i = 0; i != getPostCount (); i++) {
				var p = pins [i];
				if (p == null || p.current == 0)
					continue;
				current = p.current;
				p.curcount = updateDotCount (current, p.curcount);
				drawDots (g, p.post, p.stub, p.curcount);
			}
			current = elementCurrent;
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = getChipName ();
			int a = 1;
			for (var i = 0; i < getPostCount () && a < arr.Length; i++) {
				var p = pins [i];
				if (p == null || string.IsNullOrEmpty (p.text))
					continue;
				arr [a++] = p.text + " = " + getVoltageText (volts [i]);
			}
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0) {
				var ei = new EditInfo ("Flip X", IsFlagSet (FLAG_FLIP_X));
				ei.IsPhysical = false;
				return ei;
			}
			if (n == 1) {
				var ei = new EditInfo ("Flip Y", IsFlagSet (FLAG_FLIP_Y));
				ei.IsPhysical = false;
				return ei;
			}
			if (n == 2 && needsBits ()) {
				var ei = new EditInfo ("# of Bits", bits, 1, 16, 1);
				ei.IsIntegral = true;
				return ei;
			}
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0) {
				SetFlag (FLAG_FLIP_X, ei.checkbox.Checked);
				UpdatePoints ();
			}
			if (n == 1) {
				SetFlag (FLAG_FLIP_Y, ei.checkbox.Checked);
				UpdatePoints ();
			}
			if (n == 2 && needsBits () && ei.Value >= 1) {
				bits = (int)ei.Value;
				SetupPins ();
				UpdatePoints ();
			}
		}

		public class Pin
		{
			public Pin (string text)
			{
				this.text = text;
				ConnectedTo = -1;
			}

			public Pin (int pos, int side, string text) : this (text)
			{
				this.pos = pos;
				this.side = side;
			}

			public ChipElm Element;
			public string text;
			public int pos;
			public int side;
			public bool output;
			public bool value;
			public bool lineOver;
			public bool bubble;
			public bool clock;
			/// <summary>
			/// Node voltage read at the last step, for inputs.
			/// </summary>
			public double Voltage;
			public int voltSource;
			public double current;
			public double curcount;

			/// <summary>
			/// Index of the pin this pin is switched onto, or -1.
			/// </summary>
			public int ConnectedTo { get; set; }

			internal int drawSide;
			internal CircuitPoint post;
			internal CircuitPoint stub;
			internal CircuitPoint edge;
		}
	}
}
