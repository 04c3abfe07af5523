using System;
using AppKit;
using CoreGraphics;
using CrossGraphics;
using CrossGraphics.AppKit;
using Foundation;

namespace Circuit.Mac
{
    /// <summary>
    /// The inspector's meter: shows the Multimeter of the selected element, or a title when none is.
    /// </summary>
    public class MultimeterView : NSView
    {
        NSTimer _drawTimer;

        public MultimeterView ()
        {
            Meter = new Multimeter ();
            // The meter's light text and track colours need a dark ground.
            Meter.BackColor = new BlackTheme ().BackgroundColor;
            Meter.NeedsDisplay += delegate {
                SetNeedsDisplayInRect (Bounds);
            };
            // A click on a line's circle shows that value on the scope, or takes it off again.
            Meter.ToggleScopeValue += (elm, i) => {
                var scope = elm.Circuit.EnsureScope ();
                var track = scope.GetTrack (elm, i);
                var on = track != null && track.RetentionPolicy == ScopeTrackRetentionPolicy.Permanent;
                scope.AddTrack (elm, i, on ? ScopeTrackRetentionPolicy.Deactivated : ScopeTrackRetentionPolicy.Permanent);
            };
            _drawTimer = NSTimer.CreateRepeatingScheduledTimer (0.25, delegate {
                // Reads the element's values again; the meter then asks for a redraw.
                if (Meter.Element != null)
                    Meter.Update ();
            });
        }

        public Multimeter Meter { get; private set; }

        public CircuitElm Element {
            get { return Meter.Element; }
            set { Meter.Element = value; }
        }

        public string Title {
            get { return Meter.ElementTitle; }
            set { Meter.ElementTitle = value; }
        }

        public override bool IsFlipped {
            get { return true; }
        }

        public override void MouseDown (NSEvent theEvent)
        {
            var touch = new AppKitTouch ();
            touch.TapCount = (int)theEvent.ClickCount;
            touch.CanvasLocation = ConvertPointFromView (theEvent.LocationInWindow, null).ToPointF ();
            touch.CanvasPreviousLocation = touch.CanvasLocation;
            Meter.TouchesBegan (new CanvasTouch[] { touch }, AppDelegate.GetActiveKeys (theEvent));
        }

        public override void DrawRect (CGRect dirtyRect)
        {
            try {
                var context = NSGraphicsContext.CurrentContext;
                if (context == null)
                    return;
                var g = new CrossGraphics.CoreGraphics.CoreGraphicsGraphics (context.GraphicsPort, flipped: true);
                Meter.Frame = Bounds.ToRectangleF ();
                Meter.Draw (g);
            } catch (Exception ex) {
                Log.Error (ex);
            }
        }
    }
}
