/*
 * Extends the diode element by drawing a circle around its symbol. The circle is filled with a
 * colour blended from the theme's fill colour toward the LED's own colour in proportion to
 * Brightness. The three colour channels are fractions from 0 to 1, read from the saved text after
 * the diode's own values and written by dump in the same order. Edit indices 1 to 3 set the
 * colour, and any other index goes to the diode.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A diode drawn as a lamp whose brightness follows its forward current.
	/// </summary>
	public class LedElm : DiodeElm
	{
		const int Radius = 12;
		// Current at full brightness.
		const double FullCurrent = .01;

		double _colorR, _colorG, _colorB;
		CircuitPoint _ledLead1, _ledLead2, _ledCenter;

		public LedElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
			_colorR = st.NextDouble (1);
			_colorG = st.NextDouble (0);
			_colorB = st.NextDouble (0);
		}

		public override string DescriptionText {
			get { return "Diode that emits light when current flows through it."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Light-emitting_diode"; }
		}

		protected override double GetDefaultForwardDrop ()
		{
			return 2.1024259;
		}

		public override int GetTypeId ()
		{
			return 162;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_colorR) + " " + DV (_colorG) + " " + DV (_colorB);
		}

		/// <summary>
		/// 0 when dark, 1 at full brightness.
		/// </summary>
		public double Brightness {
			// This is the forward current over FullCurrent, clamped: 5 mA gives 0.5, 20 mA gives
			// 1, and any reverse current gives 0.
			get { return Math.Max (0, Math.Min (1, getCurrent () / FullCurrent)); }
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// The diode symbol sits inside the circle; the leads stop at its edge.
			double cr = .5 - Radius / dn;
			// With dn = 64, cr = 0.5 - 12/64 = 0.3125, so each outer lead ends 20 pixels from its
			// post, at the circle's edge.
			_ledLead1 = interpPoint (point1, point2, cr);
			_ledLead2 = interpPoint (point1, point2, 1 - cr);
			_ledCenter = interpPoint (point1, point2, .5);
			setBbox (point1, point2, Radius);
		}

		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, _ledLead1);
			setVoltageColor (g, volts [1]);
			drawThickLine (g, _ledLead2, point2);

			double w = Brightness;
			var c = Circuit.Theme.ElementFillColor;
			// Each channel is fill + (colour·255 - fill)·w, so w = 0 leaves the fill colour and w
			// = 1 gives the LED colour; a fill red of 40 with red 1 at w = 0.5 gives 147.
			g.SetColor (new Color (
				(int)(c.Red + (_colorR * 255 - c.Red) * w),
				(int)(c.Green + (_colorG * 255 - c.Green) * w),
				(int)(c.Blue + (_colorB * 255 - c.Blue) * w)));
			FillCircle (g, _ledCenter.X, _ledCenter.Y, Radius);
			setVoltageColor (g, volts [0]);
			drawThickLine (g, _ledLead1, lead1);
			setVoltageColor (g, volts [1]);
			drawThickLine (g, lead2, _ledLead2);
			DrawDiode (g);
			SetElementColor (g);
			drawThickCircle (g, _ledCenter.X, _ledCenter.Y, Radius);
			doDots (g);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			base.getInfo (arr);
			arr [0] = "LED";
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 1)
				return new EditInfo ("Red Value (0-1)", _colorR, 0, 1, .1);
			if (n == 2)
				return new EditInfo ("Green Value (0-1)", _colorG, 0, 1, .1);
			if (n == 3)
				return new EditInfo ("Blue Value (0-1)", _colorB, 0, 1, .1);
			return base.getEditInfo (n);
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 1)
				_colorR = ei.Value;
			else if (n == 2)
				_colorG = ei.Value;
			else if (n == 3)
				_colorB = ei.Value;
			else
				base.setEditValue (n, ei);
		}
	}
}
