using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A labelled terminal that stamps nothing. A circuit holding ports can be used as a
	/// subcircuit, whose chip gets one pin per port, ordered by PinNumber and named after the
	/// port.
	/// </summary>
	public class PortElm : CircuitElm
	{
		const int FLAG_BUBBLE = 1;
		const int FLAG_LINE_OVER = 2;
		const int BubbleSize = 8;

		CircuitPoint _bubbleCenter;

		public PortElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			PinNumber = st.NextInt (1);
		}

		public override string DescriptionText {
			get { return "Connection point that becomes a pin when this circuit is used as a subcircuit."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Port_(circuit_theory)"; }
		}

		public override int GetTypeId ()
		{
			return 'O';
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (PinNumber);
		}

		public int PinNumber { get; set; }

		/// <summary>
		/// The chip pin is drawn inverted, with a circle.
		/// </summary>
		public bool HasBubble {
			get { return IsFlagSet (FLAG_BUBBLE); }
		}

		/// <summary>
		/// The chip pin's label is drawn with a bar over it, for an active-low signal.
		/// </summary>
		public bool HasLineOver {
			get { return IsFlagSet (FLAG_LINE_OVER); }
		}

		public double Voltage {
			get { return volts [0]; }
		}

		public override int getPostCount ()
		{
			return 1;
		}

		string Label {
			get { return string.IsNullOrWhiteSpace (Name) ? PinNumber.ToString () : Name; }
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			lead1 = HasBubble ? interpPoint (point1, point2, 1 - BubbleSize / dn) : point2;
			_bubbleCenter = interpPoint (point1, point2, 1 - BubbleSize / (2 * dn));
			setBbox (point1, point2, BubbleSize);
		}

		/// <summary>
		/// The label sits beyond point2: to its side when the port lies horizontally, above or
		/// below it otherwise.
		/// </summary>
		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, lead1);
			if (HasBubble)
				g.DrawOval (_bubbleCenter.X - BubbleSize / 2, _bubbleCenter.Y - BubbleSize / 2, BubbleSize, BubbleSize, 2);
			var s = Label;
			g.SetFont (unitsFont);
			var fm = g.GetFontMetrics ();
			int w = fm.StringWidth (s);
			int h = fm.Height;
			int tx, ty;
			if (dy == 0) {
				tx = dx > 0 ? point2.X + 4 : point2.X - 4 - w;
				ty = point2.Y - h / 2;
			} else {
				tx = point2.X - w / 2;
				ty = dy > 0 ? point2.Y + 4 : point2.Y - 4 - h;
			}
			SetElementColor (g);
			g.DrawString (s, tx, ty);
			if (HasLineOver)
				g.DrawLine (tx, ty, tx + w, ty, 1);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Port " + Label;
			arr [1] = "V = " + getVoltageText (volts [0]);
		}

		public override bool CanScope (int x)
		{
			return x == 1;
		}

		public override double getScopeValue (int x)
		{
			return volts [0];
		}

		public override string getScopeUnits (int x)
		{
			return "V";
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Pin Number", PinNumber, 1, SubcircuitElm.MaxNumberOfPins, 1) { IsIntegral = true };
			if (n == 1)
				return new EditInfo ("Bubble", HasBubble) { IsPhysical = false };
			if (n == 2)
				return new EditInfo ("Line Over", HasLineOver) { IsPhysical = false };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0)
				PinNumber = ei.IntegralValue;
			if (n == 1) {
				SetFlag (FLAG_BUBBLE, ei.checkbox.Checked);
				UpdatePoints ();
			}
			if (n == 2)
				SetFlag (FLAG_LINE_OVER, ei.checkbox.Checked);
		}
	}
}
