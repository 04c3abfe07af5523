using System;
using CrossGraphics;
using Font = CrossGraphics.Font;

namespace Circuit.Elements
{
	/// <summary>
	/// A note on the canvas, one or more lines of text with the first line centred vertically on
	/// point1. It has no posts and takes no part in the simulation.
	/// </summary>
	public class TextElm : CircuitElm
	{
		const int FLAG_CENTER = 1;

		string _text;
		int _size;
		Font _font;

		/// <summary>
		/// Reads the font size, then the text, stored escaped so that spaces and line breaks stay
		/// in one token.
		/// </summary>
		public TextElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			_size = st.NextInt (24);
			_text = Uri.UnescapeDataString (st.NextToken ("Text"));
		}

		public override string DescriptionText {
			get { return "Text label for notes on the circuit."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Annotation"; }
		}

		public override int GetTypeId ()
		{
			return 'x';
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_size) + " " + Uri.EscapeDataString (_text);
		}

		public override int getPostCount ()
		{
			return 0;
		}

		string[] Lines {
			get { return _text.Split ('\n'); }
		}

		/// <summary>
		/// Until the first draw measures the text, the box is estimated from the longest line.
		/// </summary>
		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			var lines = Lines;
			int maxLen = 0;
			foreach (var l in lines)
				maxLen = Math.Max (maxLen, l.Length);
			SetTextBox (maxLen * _size / 2, _size, lines.Length);
		}

		void SetTextBox (int w, int lineHeight, int lineCount)
		{
			int bx = IsFlagSet (FLAG_CENTER) ? x - w / 2 : x;
			int by = y - lineHeight / 2;
			setBbox (bx, by, bx + w, by + lineHeight * lineCount);
		}

		protected override void draw (IGraphics g)
		{
			if (_font == null || _font.Size != _size)
				_font = Font.SystemFontOfSize (_size);
			g.SetFont (_font);
			var fm = g.GetFontMetrics ();
			var lines = Lines;
			int maxw = 0;
			foreach (var l in lines)
				maxw = Math.Max (maxw, fm.StringWidth (l));
			SetElementColor (g);
			int y0 = y - fm.Height / 2;
			foreach (var l in lines) {
				int w = fm.StringWidth (l);
				int x0 = IsFlagSet (FLAG_CENTER) ? x - w / 2 : x;
				g.DrawString (l, x0, y0);
				y0 += fm.Height;
			}
			SetTextBox (maxw, fm.Height, lines.Length);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = _text;
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0) {
				var ei = new EditInfo ("Text", _text);
				ei.textf.IsMultiline = true;
				return ei;
			}
			if (n == 1)
				return new EditInfo ("Size", _size) { IsIntegral = true, IsPositive = true };
			if (n == 2)
				return new EditInfo ("Center", IsFlagSet (FLAG_CENTER));
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0)
				_text = ei.textf.Text;
			if (n == 1 && ei.IntegralValue > 0)
				_size = ei.IntegralValue;
			if (n == 2)
				SetFlag (FLAG_CENTER, ei.checkbox.Checked);
			UpdatePoints ();
		}
	}
}
