using System;
using System.Collections.Generic;
using System.Globalization;
using CrossGraphics;
using Color = CrossGraphics.Color;
using Rectangle = System.Drawing.Rectangle;

namespace Circuit
{
	/// <summary>
	/// Base of every circuit element. An element lies from (x, y) to (x2, y2); its posts attach it
	/// to circuit nodes, nodes[] holds the node index of each post and then of each internal node,
	/// and volts[] their voltages. Elements stamp themselves into CirSim's matrix; a nonlinear one
	/// restamps in doStep until the solution converges.
	/// </summary>
	public abstract class CircuitElm
	{
		protected const double pi = Math.PI;
		/// <summary>
		/// The lowest bandwidth at which sound is sampled well enough to be heard.
		/// </summary>
		protected const double MinAudioSimBandwidth = 22050;
		const float ThickLineWidth = 3;
		const int PostRadius = 3;
		const int DotSpacing = 16;
		/// <summary>
		/// Pixels per second that dots travel at the largest current in the circuit.
		/// </summary>
		const double DotSpeed = 100;

		/// <summary>
		/// Scales power to the colour scale; CirSim sets it from the power bar before drawing.
		/// </summary>
		public static double powerMult = 1;

		static Font _unitsFont;
		protected static Font unitsFont {
			get { return _unitsFont ?? (_unitsFont = Font.SystemFontOfSize (12)); }
		}

		public int x, y, x2, y2;
		protected int flags;
		public CircuitPoint point1, point2, lead1, lead2;
		protected int dx, dy;
		protected double dn;
		protected int[] nodes;
		protected double[] volts;
		public int voltSource;
		protected double current;
		protected double curcount;
		/// <summary>
		/// Dragging an end point keeps such an element horizontal or vertical.
		/// </summary>
		protected bool noDiagonal;
		protected bool DrawsSquarePost0 { get; set; }

		bool _drawSelection = true;
		bool _drawDots = true;
		string _name = "";

		protected CircuitElm (CirSim sim, int xa, int ya, int xb, int yb, int f)
		{
			Circuit = sim;
			x = xa;
			y = ya;
			x2 = xb;
			y2 = yb;
			flags = f;
			IsConverged = true;
			allocNodes ();
		}

		#region Properties
		public CirSim Circuit { get; set; }

		public Rectangle boundingBox { get; protected set; }

		public bool Selected { get; set; }
		public bool SelectedIndirectly { get; set; }
		public bool IsDeleted { get; private set; }
		public bool IsConverged { get; set; }
		public bool CausingError { get; set; }
		public string ErrorMessage { get; set; }
		/// <summary>
		/// Colour of the scope track that shows this element, or null.
		/// </summary>
		public Color HighlightColor { get; set; }
		public string DependentContext { get; set; }
		public bool IsPolarityReversed { get; set; }

		public string Name {
			get { return _name; }
			set {
				var n = value ?? "";
				if (n != _name) {
					_name = n;
					OnNameChanged ();
				}
			}
		}

		protected virtual void OnNameChanged ()
		{
		}

		/// <summary>
		/// The class name without its Elm suffix, e.g. Resistor.
		/// </summary>
		public string ElementTypeName {
			get {
				var n = GetType ().Name;
				return n.EndsWith ("Elm", StringComparison.Ordinal) ? n.Substring (0, n.Length - 3) : n;
			}
		}

		public string Title {
			get { return string.IsNullOrEmpty (Name) ? ElementTypeName : Name; }
		}

		public virtual string DescriptionText {
			get { return ""; }
		}

		public virtual string WikipediaUrl {
			get { return ""; }
		}

		public virtual IEnumerable<string> Links {
			get { yield return WikipediaUrl; }
		}

		public virtual bool IsPolarityReversible {
			get { return false; }
		}

		public virtual double MinSimBandwidth {
			get { return 0; }
		}

		public virtual bool NeedsAudioSimBandwidth {
			get { return false; }
		}

		public virtual bool IsResizable {
			get { return true; }
		}

		/// <summary>
		/// An element that takes touches itself while selected, e.g. to operate it.
		/// </summary>
		public virtual bool UserInteractionEnabled {
			get { return false; }
		}

		public bool IsColumn {
			get { return x == x2; }
		}

		public bool IsRow {
			get { return y == y2; }
		}
		#endregion

		#region Dump
		/// <summary>
		/// The dump type id: the character code of a letter or a number below 300; 0 for an element
		/// that is not saved.
		/// </summary>
		public virtual int GetTypeId ()
		{
			return 0;
		}

		/// <summary>
		/// Type, end points and flags; subclasses append their values in the order their
		/// constructors read them. A letter id is written as the letter, except letters that
		/// start other kinds of dump lines.
		/// </summary>
		public virtual string dump ()
		{
			int t = GetTypeId ();
			string ts = t < 128 && char.IsLetter ((char)t) && t != 'o' && t != 'h' && t != 'B'
				? ((char)t).ToString () : DV (t);
			return ts + " " + DV (x) + " " + DV (y) + " " + DV (x2) + " " + DV (y2) + " " + DV (flags);
		}

		protected static string DV (double v)
		{
			return v.ToString (CultureInfo.InvariantCulture);
		}

		protected static string DV (int v)
		{
			return v.ToString (CultureInfo.InvariantCulture);
		}

		protected static string DV (bool v)
		{
			return v ? "1" : "0";
		}

		protected static string DV (string v)
		{
			return v;
		}

		protected bool IsFlagSet (int flag)
		{
			return (flags & flag) != 0;
		}

		protected void SetFlag (int flag, bool value)
		{
			if (value)
				flags |= flag;
			else
				flags &= ~flag;
		}
		#endregion

		#region Nodes and simulation
		protected void allocNodes ()
		{
			int n = getPostCount () + getInternalNodeCount ();
			nodes = new int[n];
			volts = new double[n];
		}

		public virtual int getPostCount ()
		{
			return 2;
		}

		public virtual int getInternalNodeCount ()
		{
			return 0;
		}

		public virtual int getVoltageSourceCount ()
		{
			return 0;
		}

		public virtual CircuitPoint getPost (int n)
		{
			return n == 0 ? point1 : n == 1 ? point2 : null;
		}

		/// <summary>
		/// The direction in which a wire leaves post n (see CircuitPoint.DirectionTo).
		/// </summary>
		public virtual int GetPostDirection (int n)
		{
			if (n == 0)
				return point2.DirectionTo (point1);
			if (n == 1)
				return point1.DirectionTo (point2);
			return 0;
		}

		public bool PostTouchesPoint (CircuitPoint p)
		{
			for (int i = 0; i < getPostCount (); i++) {
				if (getPost (i).Equals (p))
					return true;
			}
			return false;
		}

		public int GetNode (int n)
		{
			return nodes [n];
		}

		public void SetNode (int p, int n)
		{
			nodes [p] = n;
		}

		/// <summary>
		/// Whether posts n1 and n2 are joined through the element, for the connectivity checks.
		/// </summary>
		public virtual bool getConnection (int n1, int n2)
		{
			return true;
		}

		public virtual bool hasGroundConnection (int n)
		{
			return false;
		}

		public virtual bool isWire ()
		{
			return false;
		}

		public virtual bool nonLinear ()
		{
			return false;
		}

		public virtual void setVoltageSource (int n, int v)
		{
			voltSource = v;
		}

		/// <summary>
		/// Called with the solved current of the element's voltage source vs.
		/// </summary>
		public virtual void setCurrent (int vs, double c)
		{
			current = c;
		}

		public virtual void setNodeVoltage (int n, double c)
		{
			volts [n] = c;
			calculateCurrent ();
		}

		public virtual void stamp ()
		{
		}

		public virtual void startIteration ()
		{
		}

		public virtual void doStep ()
		{
		}

		public virtual void calculateCurrent ()
		{
		}

		public virtual void reset ()
		{
			for (int i = 0; i < volts.Length; i++)
				volts [i] = 0;
			curcount = 0;
		}

		public virtual void delete ()
		{
			IsDeleted = true;
		}

		public virtual double getCurrent ()
		{
			return current;
		}

		public virtual double getVoltageDiff ()
		{
			return volts [0] - volts [1];
		}

		public virtual double getPower ()
		{
			return getVoltageDiff () * current;
		}

		/// <summary>
		/// The D forms give values as displayed, with the sign flipped while the polarity is
		/// reversed.
		/// </summary>
		protected double getCurrentD ()
		{
			return IsPolarityReversed ? -getCurrent () : getCurrent ();
		}

		protected double getVoltageDiffD ()
		{
			return IsPolarityReversed ? -getVoltageDiff () : getVoltageDiff ();
		}

		protected string getCurrentDText (double i)
		{
			return getCurrentText (IsPolarityReversed ? -i : i);
		}

		protected string getVoltageDText (double v)
		{
			return getVoltageText (IsPolarityReversed ? -v : v);
		}
		#endregion

		#region Info, edit and scope values
		/// <summary>
		/// Fills the info lines: arr[0] the title, then one quantity per line. A scope value index
		/// is the index of the info line showing that quantity.
		/// </summary>
		public virtual void getInfo (string[] arr)
		{
			arr [0] = ElementTypeName;
			getBasicInfo (arr);
		}

		protected int getBasicInfo (string[] arr)
		{
			arr [1] = "I = " + getCurrentDText (getCurrent ());
			arr [2] = "Vd = " + getVoltageDText (getVoltageDiff ());
			return 3;
		}

		public virtual bool CanScope (int x)
		{
			return x == 1 || x == 2;
		}

		public virtual double getScopeValue (int x)
		{
			switch (x) {
			case 1:
				return getCurrentD ();
			case 2:
				return getVoltageDiffD ();
			default:
				return 0;
			}
		}

		public virtual string getScopeUnits (int x)
		{
			switch (x) {
			case 1:
				return "A";
			case 2:
				return "V";
			default:
				return "";
			}
		}

		/// <summary>
		/// Edit value n, or null past the last one.
		/// </summary>
		public virtual EditInfo getEditInfo (int n)
		{
			return null;
		}

		public virtual void setEditValue (int n, EditInfo ei)
		{
		}

		/// <summary>
		/// The edit value that stands for the element, e.g. a resistor's resistance.
		/// </summary>
		protected virtual int GetDefaultEditInfoIndex ()
		{
			return 0;
		}

		/// <summary>
		/// The edit values in order; with includeName, the name (value index -1) comes first and
		/// the element's links last. An edit value keeps a value index it set itself.
		/// </summary>
		public IEnumerable<EditInfo> GetEditValues (bool includeName = true)
		{
			var list = new List<EditInfo> ();
			if (includeName) {
				list.Add (new EditInfo ("Name", Name) {
					ValueIndex = -1,
					IsPhysical = false,
					Element = this,
					Circuit = Circuit,
				});
			}
			for (int i = 0; ; i++) {
				var ei = getEditInfo (i);
				if (ei == null)
					break;
				if (ei.ValueIndex == 0)
					ei.ValueIndex = i;
				ei.Element = this;
				ei.Circuit = Circuit;
				list.Add (ei);
			}
			if (includeName) {
				foreach (var link in Links) {
					if (string.IsNullOrEmpty (link))
						continue;
					list.Add (new EditInfo (new Uri (link).Host) {
						Link = link,
						IsPhysical = false,
						Element = this,
						Circuit = Circuit,
					});
				}
			}
			return list;
		}
		#endregion

		#region Position
		/// <summary>
		/// Sets point1, point2 and the derived geometry from the end coordinates; subclasses add
		/// their own points and bounding box.
		/// </summary>
		public virtual void UpdatePoints ()
		{
			point1 = new CircuitPoint (x, y);
			point2 = new CircuitPoint (x2, y2);
			dx = x2 - x;
			dy = y2 - y;
			dn = Math.Sqrt (dx * dx + dy * dy);
			lead1 = point1;
			lead2 = point2;
			setBbox (point1, point2, 0);
		}

		public void SetPoints (int xa, int ya, int xb, int yb)
		{
			x = xa;
			y = ya;
			x2 = xb;
			y2 = yb;
			UpdatePoints ();
		}

		public void SetPoints (CircuitPoint a, CircuitPoint b)
		{
			SetPoints (a.X, a.Y, b.X, b.Y);
		}

		public CircuitPoint GetPoint (int n)
		{
			return n == 0 ? point1 : point2;
		}

		public void SetPoint (int n, CircuitPoint p)
		{
			if (n == 0)
				SetPoints (p.X, p.Y, x2, y2);
			else
				SetPoints (x, y, p.X, p.Y);
		}

		public void Move (int ddx, int ddy)
		{
			SetPoints (x + ddx, y + ddy, x2 + ddx, y2 + ddy);
		}

		/// <summary>
		/// Moves end point n; an element without diagonals stays on the other point's row or
		/// column, whichever is nearer.
		/// </summary>
		public void MovePointTo (int n, int newX, int newY)
		{
			if (noDiagonal) {
				int ox = n == 0 ? x2 : x;
				int oy = n == 0 ? y2 : y;
				if (Math.Abs (newX - ox) < Math.Abs (newY - oy))
					newX = ox;
				else
					newY = oy;
			}
			if (n == 0)
				SetPoints (newX, newY, x2, y2);
			else
				SetPoints (x, y, newX, newY);
		}

		protected static CircuitPoint[] newPointArray (int n)
		{
			var a = new CircuitPoint[n];
			for (int i = 0; i < n; i++)
				a [i] = new CircuitPoint ();
			return a;
		}

		/// <summary>
		/// Puts the leads len apart around the middle of the element, or at the ends when it is
		/// shorter than that.
		/// </summary>
		protected void calcLeads (int len)
		{
			if (dn < len || len == 0) {
				lead1 = point1;
				lead2 = point2;
				return;
			}
			lead1 = interpPoint (point1, point2, (dn - len) / (2 * dn));
			lead2 = interpPoint (point1, point2, (dn + len) / (2 * dn));
		}

		/// <summary>
		/// The box around the line from a to b widened by w on both sides.
		/// </summary>
		protected void setBbox (CircuitPoint a, CircuitPoint b, double w)
		{
			double ddx = b.X - a.X;
			double ddy = b.Y - a.Y;
			double len = Math.Sqrt (ddx * ddx + ddy * ddy);
			int px = len == 0 ? (int)w : (int)Math.Ceiling (Math.Abs (ddy * w / len));
			int py = len == 0 ? (int)w : (int)Math.Ceiling (Math.Abs (ddx * w / len));
			int xmin = Math.Min (a.X, b.X) - px;
			int ymin = Math.Min (a.Y, b.Y) - py;
			int xmax = Math.Max (a.X, b.X) + px;
			int ymax = Math.Max (a.Y, b.Y) + py;
			boundingBox = new Rectangle (xmin, ymin, xmax - xmin, ymax - ymin);
		}

		protected void setBbox (int xa, int ya, int xb, int yb)
		{
			int xmin = Math.Min (xa, xb);
			int ymin = Math.Min (ya, yb);
			boundingBox = new Rectangle (xmin, ymin, Math.Max (xa, xb) - xmin, Math.Max (ya, yb) - ymin);
		}

		static int Round (double v)
		{
			return (int)Math.Floor (v + .48);
		}

		/// <summary>
		/// The point f of the way from a to b, moved g to the side: positive g is to the right of
		/// the direction a to b on the screen (y grows downward).
		/// </summary>
		protected static CircuitPoint interpPoint (CircuitPoint a, CircuitPoint b, double f, double g = 0)
		{
			var c = new CircuitPoint ();
			interpPoint (a, b, c, f, g);
			return c;
		}

		protected static void interpPoint (CircuitPoint a, CircuitPoint b, CircuitPoint c, double f, double g = 0)
		{
			var pa = new CircuitPointD (a);
			var pb = new CircuitPointD (b);
			CircuitPointD.InterpPoint (ref pa, ref pb, out var p, f, g);
			c.X = Round (p.X);
			c.Y = Round (p.Y);
		}

		/// <summary>
		/// The two points f of the way from a to b, g to either side.
		/// </summary>
		protected static void interpPoint2 (CircuitPoint a, CircuitPoint b, CircuitPoint c, CircuitPoint d, double f, double g)
		{
			interpPoint (a, b, c, f, g);
			interpPoint (a, b, d, f, -g);
		}

		/// <summary>
		/// An arrow head with its tip at b, al long and 2 aw wide, pointing from a.
		/// </summary>
		protected static Polygon calcArrow (CircuitPoint a, CircuitPoint b, double al, double aw)
		{
			double ddx = b.X - a.X;
			double ddy = b.Y - a.Y;
			double len = Math.Sqrt (ddx * ddx + ddy * ddy);
			var p1 = new CircuitPoint ();
			var p2 = new CircuitPoint ();
			interpPoint2 (a, b, p1, p2, len == 0 ? 1 : 1 - al / len, aw);
			return createPolygon (b, p1, p2);
		}

		protected static Polygon createPolygon (params CircuitPoint[] a)
		{
			var p = new Polygon ();
			foreach (var pt in a)
				p.AddPoint (pt.X, pt.Y);
			return p;
		}

		/// <summary>
		/// A line arrow from a to b: the shaft, then the two ends of its head, which starts
		/// headPos of the way along and is headWidth to either side.
		/// </summary>
		protected static CircuitPoint[] MakeArrow (CircuitPoint a, CircuitPoint b, double headPos, double headWidth)
		{
			var p = newPointArray (4);
			p [0].SetLocation (a);
			p [1].SetLocation (b);
			interpPoint2 (a, b, p [2], p [3], headPos, headWidth);
			return p;
		}
		#endregion

		#region Drawing
		/// <summary>
		/// Draws the element with its scope highlight, and in the selection colour while selected
		/// when drawSelection is set; dots move only when drawDots is set.
		/// </summary>
		public void Draw (IGraphics g, int numSelected, bool drawSelection, bool drawHighlight, bool drawDots)
		{
			g.BeginEntity (this);
			_drawSelection = drawSelection;
			_drawDots = drawDots;
			var hc = HighlightColor;
			if (drawHighlight && hc != null && Circuit.ShowHighlight) {
				var r = boundingBox;
				r.Inflate (4, 4);
				g.SetColor (hc.WithAlpha (96));
				g.FillRoundedRect (r.X, r.Y, r.Width, r.Height, 6);
			}
			draw (g);
			// A single selected element shows handles on the end points that resize it.
			if (drawSelection && Selected && numSelected == 1 && IsResizable) {
				g.SetColor (Circuit.Theme.SelectColor);
				for (int i = 0; i < 2; i++) {
					var p = GetPoint (i);
					g.FillRect (p.X - PostRadius - 1, p.Y - PostRadius - 1, 2 * PostRadius + 2, 2 * PostRadius + 2);
				}
			}
		}

		protected virtual void draw (IGraphics g)
		{
		}

		/// <summary>
		/// Outlines an element that caused an error, with the message below it.
		/// </summary>
		public void DrawError (IGraphics g)
		{
			if (!CausingError)
				return;
			g.BeginEntity (this);
			var r = boundingBox;
			r.Inflate (4, 4);
			g.SetColor (Circuit.Theme.ErrorColor);
			g.DrawRoundedRect (r, 5, 3);
			if (!string.IsNullOrEmpty (ErrorMessage)) {
				g.SetFont (unitsFont);
				var fm = g.GetFontMetrics ();
				int w = fm.StringWidth (ErrorMessage);
				int tx = r.X + r.Width / 2 - w / 2;
				int ty = r.Bottom + 4;
				g.FillRoundedRect (tx - 4, ty - 2, w + 8, fm.Height + 4, 4);
				g.SetColor (Circuit.Theme.ErrorTextColor);
				g.DrawString (ErrorMessage, tx, ty);
			}
		}

		bool SetSelectColor (IGraphics g)
		{
			if (!_drawSelection)
				return false;
			if (Selected) {
				g.SetColor (Circuit.Theme.SelectColor);
				return true;
			}
			if (SelectedIndirectly) {
				g.SetColor (Circuit.Theme.SelectIndirectColor);
				return true;
			}
			return false;
		}

		protected void SetElementColor (IGraphics g)
		{
			if (!SetSelectColor (g))
				g.SetColor (Circuit.Theme.ElementColor);
		}

		/// <summary>
		/// Colours by voltage when voltages are shown; while power is shown the power colour
		/// stays.
		/// </summary>
		protected void setVoltageColor (IGraphics g, double v)
		{
			if (SetSelectColor (g) || Circuit.ShowPower)
				return;
			g.SetColor (Circuit.ShowVoltage ? getVoltageColor (v) : Circuit.Theme.ElementColor);
		}

		/// <summary>
		/// Runs from the element colour at 0 V to green at the highest positive and red at the
		/// highest negative voltage in the circuit.
		/// </summary>
		protected Color getVoltageColor (double v)
		{
			double f = v / Circuit.MaxVoltage;
			if (f > 1)
				f = 1;
			if (f < -1)
				f = -1;
			return f >= 0 ? Mix (Circuit.Theme.ElementColor, new Color (0, 200, 0), f)
				: Mix (Circuit.Theme.ElementColor, new Color (230, 0, 0), -f);
		}

		/// <summary>
		/// While power is shown, colours from gray toward yellow (red for an element that does not
		/// use yellow) for power taken, and toward green for power delivered.
		/// </summary>
		protected void setPowerColor (IGraphics g, bool yellow)
		{
			if (!Circuit.ShowPower || SetSelectColor (g))
				return;
			double w = getPower () * powerMult;
			double f = Math.Min (1, Math.Abs (w));
			var to = w < 0 ? new Color (0, 200, 0) : yellow ? new Color (255, 255, 0) : new Color (255, 0, 0);
			g.SetColor (Mix (new Color (128, 128, 128), to, f));
		}

		static Color Mix (Color a, Color b, double f)
		{
			return new Color (
				(int)(a.Red + (b.Red - a.Red) * f),
				(int)(a.Green + (b.Green - a.Green) * f),
				(int)(a.Blue + (b.Blue - a.Blue) * f));
		}

		protected static void BeginLines (IGraphics g)
		{
			g.BeginLines (true);
		}

		protected static void EndLines (IGraphics g)
		{
			g.EndLines ();
		}

		protected static void drawThickLine (IGraphics g, CircuitPoint a, CircuitPoint b)
		{
			g.DrawLine (a.X, a.Y, b.X, b.Y, ThickLineWidth);
		}

		protected static void drawThickLine (IGraphics g, int xa, int ya, int xb, int yb)
		{
			g.DrawLine (xa, ya, xb, yb, ThickLineWidth);
		}

		protected static void drawThickLine (IGraphics g, ref CircuitPointD a, ref CircuitPointD b)
		{
			g.DrawLine ((float)a.X, (float)a.Y, (float)b.X, (float)b.Y, ThickLineWidth);
		}

		protected static void drawThickCircle (IGraphics g, int cx, int cy, int r)
		{
			g.DrawOval (cx - r, cy - r, 2 * r, 2 * r, ThickLineWidth);
		}

		protected static void FillCircle (IGraphics g, int cx, int cy, int r)
		{
			g.FillOval (cx - r, cy - r, 2 * r, 2 * r);
		}

		protected static void DrawArrow (IGraphics g, CircuitPoint[] arrow)
		{
			drawThickLine (g, arrow [0], arrow [1]);
			drawThickLine (g, arrow [1], arrow [2]);
			drawThickLine (g, arrow [1], arrow [3]);
		}

		/// <summary>
		/// The two lead lines, each in its post's voltage colour.
		/// </summary>
		protected void draw2Leads (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, lead1);
			setVoltageColor (g, volts [1]);
			drawThickLine (g, lead2, point2);
		}

		/// <summary>
		/// A coil of four loops from a to b bulging hs to the side, coloured from v1 to v2.
		/// </summary>
		protected void drawCoil (IGraphics g, int hs, CircuitPoint a, CircuitPoint b, double v1, double v2)
		{
			const int loops = 4;
			const int segments = 40;
			var pa = new CircuitPointD (a);
			var pb = new CircuitPointD (b);
			CircuitPointD.InterpPoint (ref pa, ref pb, out var last, 0, 0);
			for (int i = 1; i <= segments; i++) {
				double f = (double)i / segments;
				setVoltageColor (g, v1 + (v2 - v1) * f);
				CircuitPointD.InterpPoint (ref pa, ref pb, out var p, f, hs * Math.Abs (Math.Sin (f * loops * pi)));
				drawThickLine (g, ref last, ref p);
				last = p;
			}
		}

		/// <summary>
		/// Draws s beside the middle of the element, hs away from its line: above a horizontal
		/// element, otherwise to its right.
		/// </summary>
		protected void drawValues (IGraphics g, string s, double hs)
		{
			if (string.IsNullOrEmpty (s))
				return;
			g.SetFont (unitsFont);
			var fm = g.GetFontMetrics ();
			int w = fm.StringWidth (s);
			int h = fm.Height;
			if (!SetSelectColor (g))
				g.SetColor (Circuit.Theme.ElementTextColor);
			int xc = (x2 + x) / 2;
			int yc = (y2 + y) / 2;
			int dpx = dn == 0 ? 0 : (int)(dy / dn * hs);
			int dpy = dn == 0 ? 0 : (int)(-dx / dn * hs);
			if (dpx == 0)
				g.DrawString (s, xc - w / 2, yc - Math.Abs (dpy) - h - 2);
			else
				g.DrawString (s, xc + Math.Abs (dpx) + 4, yc - h / 2);
		}

		protected void drawPosts (IGraphics g)
		{
			if (!Circuit.ShowPosts)
				return;
			int n = getPostCount ();
			for (int i = 0; i < n; i++) {
				var p = getPost (i);
				if (!SetSelectColor (g))
					g.SetColor (Circuit.ShowVoltage ? getVoltageColor (volts [i]) : Circuit.Theme.ElementColor);
				if (i == 0 && DrawsSquarePost0)
					g.FillRect (p.X - PostRadius, p.Y - PostRadius, 2 * PostRadius, 2 * PostRadius);
				else
					g.FillOval (p.X - PostRadius, p.Y - PostRadius, 2 * PostRadius, 2 * PostRadius);
			}
		}

		/// <summary>
		/// Advances the dots by the current and the time since they last moved.
		/// </summary>
		protected void updateDotCount ()
		{
			curcount = updateDotCount (current, curcount);
		}

		/// <summary>
		/// The same for another current of a multi-path element: returns count cc advanced by cur.
		/// </summary>
		protected double updateDotCount (double cur, double cc)
		{
			double max = Circuit.MaxCurrent;
			if (Circuit.IsStopped || max <= 0)
				return cc;
			return (cc + cur / max * DotSpeed * Circuit.TimeElapsedSinceDotsUpdated) % DotSpacing;
		}

		protected void doDots (IGraphics g)
		{
			updateDotCount ();
			drawDots (g, point1, point2, curcount);
		}

		/// <summary>
		/// Dots every DotSpacing pixels from a to b, shifted by pos; with electron flow they move
		/// the other way.
		/// </summary>
		protected void drawDots (IGraphics g, CircuitPoint a, CircuitPoint b, double pos)
		{
			if (!_drawDots || !Circuit.ShowDots || current == 0 || Circuit.MaxCurrent <= 0)
				return;
			double ddx = b.X - a.X;
			double ddy = b.Y - a.Y;
			double len = Math.Sqrt (ddx * ddx + ddy * ddy);
			if (len == 0)
				return;
			if (!Circuit.IsConventional)
				pos = -pos;
			pos %= DotSpacing;
			if (pos < 0)
				pos += DotSpacing;
			g.SetColor (Circuit.GetCurrentArrowColor (current));
			for (double d = pos; d < len; d += DotSpacing) {
				double px = a.X + d * ddx / len;
				double py = a.Y + d * ddy / len;
				g.FillOval ((float)px - 2, (float)py - 2, 4, 4);
			}
		}
		#endregion

		#region Touches
		public virtual void TouchesBegan (CanvasTouch[] touches)
		{
		}

		public virtual void TouchesMoved (CanvasTouch[] touches)
		{
		}

		public virtual void TouchesEnded (CanvasTouch[] touches)
		{
		}

		public virtual void TouchesCancelled (CanvasTouch[] touches)
		{
		}
		#endregion

		#region Unit text
		static string Scaled (double v, string u, string format, string space)
		{
			double va = Math.Abs (v);
			if (va < 1e-14)
				return "0" + space + u;
			if (va < 1e-9)
				return (v * 1e12).ToString (format) + space + "p" + u;
			if (va < 1e-6)
				return (v * 1e9).ToString (format) + space + "n" + u;
			if (va < 1e-3)
				return (v * 1e6).ToString (format) + space + CirSim.MuString + u;
			if (va < 1)
				return (v * 1e3).ToString (format) + space + "m" + u;
			if (va < 1e3)
				return v.ToString (format) + space + u;
			if (va < 1e6)
				return (v * 1e-3).ToString (format) + space + "k" + u;
			if (va < 1e9)
				return (v * 1e-6).ToString (format) + space + "M" + u;
			return (v * 1e-9).ToString (format) + space + "G" + u;
		}

		/// <summary>
		/// The value with a metric prefix, e.g. 1500 and "Ω" give "1.5 kΩ".
		/// </summary>
		public static string getUnitText (double v, string u)
		{
			return Scaled (v, u, "0.##", " ");
		}

		/// <summary>
		/// The short form for labels, e.g. 4700 and "" give "4.7k".
		/// </summary>
		public static string getShortUnitText (double v, string u)
		{
			return Scaled (v, u, "0.#", "");
		}

		public static string getVoltageText (double v)
		{
			return getUnitText (v, "V");
		}

		public static string getCurrentText (double i)
		{
			return getUnitText (i, "A");
		}
		#endregion
	}
}
