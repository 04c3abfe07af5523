/*
 * Shows a Scope in an AppKit view. A repeating 0.1 s timer marks the whole view dirty, so it
 * redraws about ten times a second, and setting Scope marks it dirty at once. DrawRect fills the
 * dirty area with the theme's background, then hands the non-hidden tracks and the bounds to
 * Scope.Draw with time axis, labels and crosshairs on. Dispose stops the timer.
 */
using System;
using System.Linq;
using AppKit;
using CoreGraphics;
using CrossGraphics;
using CrossGraphics.AppKit;
using Foundation;

namespace Circuit.Mac
{
    /// <summary>
    /// The document's big scope: draws the visible tracks of its Scope and redraws while shown.
    /// </summary>
    [Register ("ScopeView")]
    public class ScopeView : NSView
    {
        Scope _scope;
        NSTimer _drawTimer;
        readonly Theme _theme = new BlackTheme ();

        public ScopeView (IntPtr handle) : base (handle)
        {
            _drawTimer = NSTimer.CreateRepeatingScheduledTimer (0.1, delegate {
                SetNeedsDisplayInRect (Bounds);
            });
        }

        public Scope Scope {
            get { return _scope; }
            set {
                _scope = value;
                SetNeedsDisplayInRect (Bounds);
            }
        }

        /// <summary>
        /// True puts the origin at the top left with y growing down, matching the flipped graphics
        /// built in DrawRect.
        /// </summary>
        public override bool IsFlipped {
            get { return true; }
        }

        public override void DrawRect (CGRect dirtyRect)
        {
            try {
                _theme.BackgroundColor.GetNSColor ().SetFill ();
                NSGraphics.RectFill (dirtyRect);
                var context = NSGraphicsContext.CurrentContext;
                if (_scope == null || context == null)
                    return;
                var g = new CrossGraphics.CoreGraphics.CoreGraphicsGraphics (context.GraphicsPort, flipped: true);
                // Hidden tracks are left out, so the shown ones split the whole height between
                // them.
                var tracks = _scope.GetTracks ().Where (t => !t.Hidden).ToArray ();
                _scope.Draw (g, tracks, Bounds.ToRectangleF (), showTimeAxis: true, showMenu: true, crosshairs: true, automatic: false);
            } catch (Exception ex) {
                // A drawing failure is logged and not rethrown, so the timer's next redraw still
                // runs.
                Log.Error (ex);
            }
        }

        protected override void Dispose (bool disposing)
        {
            if (_drawTimer != null) {
                // Invalidate stops the run loop from firing the callback, which would otherwise
                // keep reaching this view.
                _drawTimer.Invalidate ();
                _drawTimer = null;
            }
            base.Dispose (disposing);
        }
    }
}
