/*
 * Shows an element's info lines as meter rows of label and value, with markers for values that can
 * be shown on the active scope and an optional reverse-polarity button. Update fills up to 100
 * lines from the element's getInfo, refreshes each line's scope state and colours through
 * UpdateScopeState, and recomputes DesiredHeight. Draw lays out rows top to bottom and rebuilds
 * the hit regions. TouchesBegan finds the first region under the touch. It then either raises
 * ToggleScopeValue with the line index or flips the element's polarity. Taps are therefore matched
 * against the layout from the last Draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CrossGraphics;
using Color = CrossGraphics.Color;

namespace Circuit
{
	public class Multimeter : CanvasContent
	{
		/// <summary>
		/// A tappable rectangle recorded by Draw. InfoIndex is the info line it toggles, or -1 for
		/// the polarity button.
		/// </summary>
		class HitRegion
		{
			public RectangleF Rect;

			public int InfoIndex;

			public bool ContainsPoint (PointF loc)
			{
				return Rect.Contains (loc);
			}
		}

		/// <summary>
		/// These are parallel arrays indexed by info line, and 100 caps how many lines an element
		/// can report. Update counts entries up to the first null.
		/// </summary>
		string[] _infos = new string[100];
		int _infoCount = 0;
		/// <summary>
		/// Null means the line cannot be scoped. Otherwise it holds the track's retention policy,
		/// or Deactivated when the line is scopable but not shown.
		/// </summary>
		ScopeTrackRetentionPolicy?[] _scopeStates = new ScopeTrackRetentionPolicy?[100];
		Color[] _scopeColor = new Color[100];
		Color[] _brightScopeColor = new Color[100];

		public Color BackColor = new Color (128, 128, 128, 0x4C);
		public Color TextColor = new Color (212, 212, 212);
		public Color BrightColor = new Color (255, 255, 255);

		readonly Font ButtonFont;
		readonly Font ValFont;
		readonly Font UnitsFont;

		/// <summary>
		/// Fonts run from largest to smallest, and LabelFont is the largest. Lines without a
		/// name=value split use the first one that fits the width.
		/// </summary>
		readonly Font[] _labelFonts;
		Font LabelFont => _labelFonts [0];

		const float VerticalPadding = 11;

		float _valFontHeight;
		float _labelFontHeight;
		float _lineHeight = 1;
		float _lineSpace = 2;
		float _unitsFontHeight;
		float _unitsWidth = 10;
		float _desiredHeight = 0;
		float _revWidth = 0;

		readonly object _graphicEntity = new object ();

		public float DesiredHeight => _desiredHeight;

		public event Action<CircuitElm, int> ToggleScopeValue;

		public Multimeter (float fontScale = 1)
		{
			// Adding .5 before truncating rounds to the nearest point size. With scale 1.5,
			// 14*1.5+.5 = 21.5, which becomes 21.
			ButtonFont = Font.SystemFontOfSize ((int)(14 * fontScale + .5f));
			ValFont = Font.SystemFontOfSize ((int)(20 * fontScale + .5f));
			UnitsFont = Font.SystemFontOfSize ((int)(14 * fontScale + .5f));
			_labelFonts = new Font[4] {
				Font.SystemFontOfSize ((int)(16 * fontScale + .5f)),            
				Font.SystemFontOfSize ((int)(14 * fontScale + .5f)),            
				Font.SystemFontOfSize ((int)(12 * fontScale + .5f)),            
				Font.SystemFontOfSize ((int)(10 * fontScale + .5f))
			};
			_valFontHeight = FontHeight (ValFont);
			_labelFontHeight = FontHeight (LabelFont);
			// Each row is as tall as the value font's nominal size.
			_lineHeight = _valFontHeight;
			FullRowSelect = true;
			DrawElementTitle = true;
			RoundedBackground = true;
			Update ();
		}

		public bool Sizeable => false;
		public string Title => "Meter";

		CircuitElm _element;
		public CircuitElm Element
		{
			get
			{
				return _element;
			}
			set
			{
				if(_element != value){
					_element = value;
					// Regions of the previous element's lines no longer apply.
					_hitRegions = null;
					// A non-null element gets its title from its first info line in Update.
					if (_element == null) ElementTitle = "";
					Update ();
				}
			}
		}

		public bool FullRowSelect { get; set; }

		public bool RoundedBackground { get; set; }

		public bool DrawBackground { get; set; } = true;

		float FontHeight (Font font)
		{
			// The nominal point size stands in for the measured line height.
			return font.Size;
		}

		SizeF StringSize (string s, IFontMetrics font)
		{
			return new SizeF ((float)FontMetricsEx.StringWidth (font, s), (float)font.Height);
		}

		public override void TouchesBegan (CanvasTouch[] touches, CanvasKeys keys)
		{
			base.TouchesBegan (touches, keys);
			// Only the first touch is used.
			TouchesBegan (touches[0].CanvasLocation);
		}

		void TouchesBegan (PointF loc)
		{
			try {
				var hitRegions = _hitRegions;
				if (hitRegions != null) {
					var hitRegion =
					    _hitRegions.FirstOrDefault (x => x.ContainsPoint (loc));
					if (hitRegion == null)
						return;

					// Only lines with a scope state respond. Track states are re-read afterwards
					// so the markers and colours follow whatever the handler changed.
					if (hitRegion.InfoIndex >= 0 && _scopeStates [hitRegion.InfoIndex] != null) {
						if (ToggleScopeValue != null) {
							ToggleScopeValue (Element, hitRegion.InfoIndex);
							UpdateScopeState ();
							SetNeedsDisplay ();
						}
					} else if (hitRegion.InfoIndex == -1 && Element != null) {
						Element.IsPolarityReversed = !Element.IsPolarityReversed;
						SetNeedsDisplay ();
					}
				}
			} catch (Exception ex) {
				Log.Error (ex);
			}
		}

		public bool UpdateOnDraw { get; set; }

		public bool DrawElementTitle { get; set; }

		string etitle = "";
		public string ElementTitle {
			get { return etitle; }
			set {
				if (etitle != value) {
					etitle = value;
					OnPropertyChanged ("ElementTitle");
				}
			}
		}

		public override void Draw (IGraphics c)
		{
			// When set, data is refreshed before every draw. A failure is logged and drawing
			// continues with the previous data.
			if (UpdateOnDraw) {
				try {
					Update ();
				} catch (Exception ex) {
					Log.Error(ex);
				}
			}

			try {
				c.BeginEntity (_graphicEntity);

				SizeF su;
				// The units column is measured once, on the first Draw, using "kOhm" as a sample
				// plus 10%. That fixed width is then reused for every unit.
				if (_unitsFontHeight < 1) {
					c.SetFont (UnitsFont);
					su = StringSize ("kOhm", c.GetFontMetrics ());
					_unitsFontHeight = su.Height;
					_unitsWidth = su.Width * 1.1f;
				}

				var frame = this.Frame;
				var vpad = VerticalPadding;
				// Labels start 28 px in. Markers, the title line and wide text lines start at hpad
				// - 22, which is 6 px.
				var hpad = 28f;
				var w = frame.Width;
				RectangleF r;

				//
				// Draw background
				//
				if (DrawBackground) {
					c.SetColor (BackColor);
					r = new RectangleF (0, 0, frame.Width, frame.Height);
					if (RoundedBackground) {
						c.FillRoundedRect (r, 10);
					}
					else {
						c.FillRect (r);
					}
				}

				c.SetFont (ValFont);
				var valFontMetrics = c.GetFontMetrics ();

				// With no element only the title is drawn, and the hit regions are left as they
				// are. The Element setter has already cleared them.
				if (Element == null) {
					c.SetColor (BrightColor);
					if (!string.IsNullOrEmpty (ElementTitle)) {
						c.DrawString (ElementTitle, new PointF (hpad - 22, vpad + _lineHeight - _labelFontHeight), LabelFont);
					}
					return;
				}

				var hitRegions = new List<HitRegion> ();

				//
				// Draw each line
				//
				var begin = DrawElementTitle ? 0 : 1;
				for (var i = begin; i < _infoCount; i++) {
					var s = _infos [i];
					c.SetColor (i == 0 ? BrightColor : _scopeColor [i]);
					// The split is at the last '=': "I = 2.5 mA" gives name "I" and value "2.5
					// mA". Both sides must be non-empty, or the line is drawn as plain text below.
					int idx = s.LastIndexOf ('=');
					if (idx > 0 && idx + 1 < s.Length) {
						var name = s.Substring (0, idx).Trim ();
						var val = s.Substring (idx + 1).Trim ();

						var hasState = _scopeStates [i].HasValue;

						if (hasState) {
							var state = _scopeStates [i].Value;
							// The 12 px marker is centred in the row plus its spacing. With a row
							// height of 20, its top is vpad + (20+2-12)/2 = vpad + 5. It is filled
							// for Permanent and outlined otherwise.
							r = new RectangleF (hpad - 22, vpad + (_lineHeight + _lineSpace - 12) / 2, 12, 12);
							if (state == ScopeTrackRetentionPolicy.Permanent) {
								c.FillOval (r);
							}
							else {
								c.DrawOval (r, 1);
							}
						}

						c.DrawString (name, new PointF (hpad, vpad + _lineHeight - _labelFontHeight), LabelFont);
						if (hasState) {
							// The row region covers the full width, or else just the marker and
							// label: name width plus 22 px on each side.
							if (FullRowSelect) {
								hitRegions.Add (new HitRegion {
									InfoIndex = i,
									Rect = new RectangleF (0, vpad, frame.Width, _lineHeight),
								});
							}
							else {
								hitRegions.Add (new HitRegion {
									InfoIndex = i,
									Rect = new RectangleF (hpad - 22, vpad, FontMetricsEx.StringWidth (c.GetFontMetrics (), name) + 44, _lineHeight),
								});
							}
						}

						var unit = "";
						// The value is split at its first space: "2.5 mA" gives "2.5" and unit
						// "mA". Parts past the second are dropped.
						if (val.IndexOf (' ') > 0) {
							var a = val.Split (' ');
							val = a [0].Trim ();
							unit = a [1].Trim ();
						}

						var valw = FontMetricsEx.StringWidth (valFontMetrics, val);
						// The value is right-aligned against the units column with a 2 px gap.
						var valp = new PointF (w - valw - _unitsWidth - 2, vpad + _lineHeight - _valFontHeight);
						if (unit.Length > 0) {
							c.DrawString (unit, new RectangleF (w - _unitsWidth, vpad + _lineHeight - _unitsFontHeight - 5, _unitsWidth, _unitsFontHeight), UnitsFont, LineBreakMode.Clip, TextAlignment.Left);
						}
						c.SetColor (_brightScopeColor [i]);
						c.DrawString (val, valp, ValFont);
						if (hasState) {
							// A second region covers the value from 22 px left of it to the right
							// edge. Both regions of a row toggle the same index.
							hitRegions.Add (new HitRegion {
								InfoIndex = i,
								Rect = new RectangleF (valp.X - 22, vpad, w - (valp.X - 22), _lineHeight),
							});
						}
					}
					else {
						// Fonts are tried from largest down until the text fits w - hpad. If none
						// fits, the smallest is used, and DrawString uses the font last set here.
						var ss = w - hpad;
						var f = _labelFonts [0];
						for (int j = 0; j < _labelFonts.Length; j++) {
							f = _labelFonts [j];
							c.SetFont (f);
							var fw = FontMetricsEx.StringWidth (c.GetFontMetrics(), s);
							if (fw <= ss)
								break;
						}
						c.DrawString (s, new PointF (i == 0 ? hpad - 22 : hpad, vpad + _lineHeight - FontHeight (f)));
					}
					// Rows are spaced by row height plus _lineSpace. Update's height formula
					// assumes this spacing.
					vpad += _lineHeight + _lineSpace;
				}

				//
				// Draw the reverse polarity button
				//
				if (Element.IsPolarityReversible) {
					// The button sits half a row below the last line, which matches the 1.5 rows
					// Update adds for it.
					vpad += _lineHeight / 2;
					c.SetFont (ButtonFont);
					if (_revWidth < 1) {
						_revWidth = StringSize (ReversePolarityTitle, c.GetFontMetrics()).Width;
					}
					// The button is 33 px wider than its text, is capped at the frame width minus
					// 6, and is centred.
					var ww = Math.Min (frame.Width - 6, _revWidth + 33);
					var rr = new RectangleF ((frame.Width - ww) / 2, vpad, ww, _lineHeight);
					c.SetColor (TextColor);
					// When reversed, the button is filled and its text drawn black. Otherwise it
					// is only outlined.
					if (Element.IsPolarityReversed) {
						c.FillRoundedRect (rr, 3);
						c.SetColor (Colors.Black);
					}
					else {
						c.DrawRoundedRect (rr, 3, 2);
					}
					c.DrawString (ReversePolarityTitle, new PointF (rr.X + rr.Width / 2 - _revWidth / 2, vpad + (_lineHeight - c.GetFontMetrics ().Height) / 2), ButtonFont);

					hitRegions.Add (new HitRegion {
						InfoIndex = -1,
						Rect = rr,
					});
				}

				// Regions are published only after a full pass. An exception leaves the previous
				// list in place.
				_hitRegions = hitRegions;
			}
			catch (Exception ex) {
				Log.Error (ex);
			}
		}

		/// <summary>
		/// Each line is reset to plain colours. Scopable lines are marked Deactivated, and with an
		/// active scope any track that is not deactivated supplies its policy and colour. The
		/// element's highlight becomes the colour of the last Permanent track, or null if there is
		/// none.
		/// </summary>
		private void UpdateScopeState ()
		{
			Color selected = null;
			if (Element == null)
				return;
			var ckt = Element.Circuit;
			if (ckt == null)
				return;
			var scope = ckt.ActiveScope;
			for (var i = 0; i < _infoCount; i++) {
				_scopeStates [i] = null;
				_scopeColor [i] = TextColor;
				_brightScopeColor [i] = BrightColor;
				if (!Element.CanScope (i))
					continue;
				_scopeStates [i] = ScopeTrackRetentionPolicy.Deactivated;
				if (scope == null)
					continue;
				var track = scope.GetTrack (Element, i);
				if (track == null || track.RetentionPolicy == ScopeTrackRetentionPolicy.Deactivated)
					continue;
				_scopeStates [i] = track.RetentionPolicy;
				_scopeColor [i] = track.Color;
				_brightScopeColor [i] = track.Color;
				if (track.RetentionPolicy == ScopeTrackRetentionPolicy.Permanent) {
					selected = track.Color;
				}
			}
			Element.HighlightColor = selected;
		}

		const string ReversePolarityTitle = "Reverse Polarity";

		List<HitRegion> _hitRegions;

		public void Update ()
		{
			try {

			var desiredHeight = DesiredHeight;
			if (Element == null) {
				// With no element the meter reserves one row.
				desiredHeight = _lineHeight;
			}
			else {
				// Every slot is cleared so the null-terminated count stops at the new data and not
				// at stale lines.
				for (var i = 0; i < _infos.Length; i++) {
					_infos [i] = null;
				}
				Element.getInfo (_infos);
				int count = 0;
				for (count = 0; count < _infos.Length && _infos [count] != null; count++)
					;
				_infoCount = count;
				UpdateScopeState ();
				var itemCount = DrawElementTitle ? _infoCount : _infoCount - 1;
				if (itemCount < 0) itemCount = 0;
				// With 3 items and row height 20, this gives 60 + 22 + 2*2 = 86. Polarity adds 30,
				// making 116. The rounding below makes (116+4)/8*8 = 120, the nearest multiple of
				// 8.
				desiredHeight = (_lineHeight * itemCount) + (2.0f * VerticalPadding) + ((itemCount - 1) * _lineSpace);
				if (Element.IsPolarityReversible) {
					desiredHeight += _lineHeight / 2 + _lineHeight;
				}
				desiredHeight = ((int)desiredHeight + 4) / 8 * 8;
				ElementTitle = _infoCount <= 0 ? "" : _infos [0];
			}

			// Listeners are notified only when the height changes by more than 0.1.
			if (Math.Abs (desiredHeight - DesiredHeight) > .1) {
				_desiredHeight = desiredHeight;
				OnPropertyChanged ("DesiredHeight");
			}

				SetNeedsDisplay ();
			} catch (Exception ex) {
				Log.Error (ex);
			}
		}
	}
}
