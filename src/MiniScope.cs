/*
 * Draws a compact, semi-transparent preview of a Scope's visible tracks, with a caption showing
 * display duration and current time, and raises Tapped on any touch. Setting Scope moves the
 * PropertyChanged subscription from the old scope to the new one and rebuilds the cached array of
 * visible tracks. Every later scope property change rebuilds that array again and reports that
 * IsVisible and HasTracks changed. Theme supplies the background colours that Draw uses.
 */
using System;
using System.Linq;
using CrossGraphics;

namespace Circuit
{
	public class MiniScope : CanvasContent
	{
		private Scope _scope;
		private ScopeTrack[] _tracks;
		readonly Font _font = Font.SystemFontOfSize(16);

		public MiniScope ()
		{
			// The Theme setter derives the two background colours, so setting it here makes them
			// exist before the first Draw.
			Theme = new BlackTheme();
		}

		public Scope Scope
		{
			get{
				return _scope;
			}
			set{
				if(_scope != value){
					if(_scope != null){
						_scope.PropertyChanged -= HandleScopePropertyChanged;
					}
					_scope = value;
					if(_scope != null){
						_scope.PropertyChanged += HandleScopePropertyChanged;
					}
					RefreshTracks();
				}
			}
		}

		void HandleScopePropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			RefreshTracks();
		}

		void RefreshTracks ()
		{
			// Hidden tracks are left out. A null scope gives a null array, which HasTracks reads
			// as no tracks.
			_tracks = _scope == null ? null : _scope.GetTracks().Where(t => !t.Hidden).ToArray();
			OnPropertyChanged("IsVisible");
			OnPropertyChanged("HasTracks");
		}


		Theme _theme;
		public Theme Theme
		{
			get
			{
				return _theme;
			}
			set
			{
				_theme = value;
				// Alpha is out of 255, so the panel background is mostly opaque and the caption
				// backing is about half transparent.
				_backgroundColor = _theme.BackgroundColor.WithAlpha(192);
				_textBackColor = _theme.BackgroundColor.WithAlpha(128);
			}
		}

		Color _backgroundColor;
		Color _textBackColor;

		public event EventHandler Tapped;

		public bool IsVisible
		{
			get
			{
				return HasTracks;
			}
		}

		public bool HasTracks
		{
			get
			{
				return _scope != null && _tracks != null && _tracks.Length > 0;
			}
		}

		public override void Draw(IGraphics g)
		{
			var f = Frame;
			g.SetColor(_backgroundColor);
			g.FillRect(0, 0, f.Width, f.Height);

			// The background is filled even without a scope, but no caption is drawn.
			if (_scope == null) return;

			if(HasTracks){
				_scope.Draw(g, _tracks, f,
					showTimeAxis: false, showMenu: false, crosshairs: false, automatic: false);
			}

			//
			// Show the size of the window
			//
			var pad = 3;
			var ds = Evaluator.PrintString(_scope.DisplayDuration, 1, true) + "s / " + Evaluator.PrintString(_scope.Time, 1, true) + "s";
			g.SetFont(_font);
			var m = g.GetFontMetrics();
			var mw = FontMetricsEx.StringWidth(m, ds);
			g.SetColor(_textBackColor);
			// The box runs from Bottom - Height - 3*pad down to Bottom - pad, so with pad 3 it
			// ends 3 px above the frame bottom. The text sits one pad inside the box.
			g.FillRoundedRect(f.X + pad, f.Bottom - m.Height - 3*pad, mw + 2*pad, m.Height + 2*pad, 3);
			g.SetColor(_theme.TextColor);
			g.DrawString(ds, f.X + 2*pad, f.Bottom - m.Height - 2*pad);
		}

		public override void TouchesBegan(CanvasTouch[] touches, CanvasKeys keys)
		{
			if(Tapped != null){
				Tapped(this, EventArgs.Empty);
			}
		}

	}
}
