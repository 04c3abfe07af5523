/*
 * Paints the inspector panel background in a flipped coordinate system: a light gray fill over the
 * dirty area and a darker gray line down the left edge.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using System;

namespace Circuit.Mac
{
    [Register ("InspectorView")]
    public class InspectorView : NSView
    {
        public InspectorView (IntPtr handle) : base (handle)
        {
        }

        public override bool IsFlipped {
            get {
                return true;
            }
        }

        public override void DrawRect (CGRect dirtyRect)
        {
            try {
                var context = NSGraphicsContext.CurrentContext.GraphicsPort;

                context.SetFillColor (247/255f, 1f);
                context.FillRect (dirtyRect);

                // The 2-point line is centered on x 0, so only half of its width falls inside the
                // view.
                context.MoveTo (0, 0);
                context.AddLineToPoint (0, Frame.Height);
                NSColor.FromDeviceWhite (199 / 255f, 1f).SetStroke ();
                context.SetLineWidth (2);
                context.StrokePath ();
            } catch (Exception ex) {
                Log.Error (ex);
            }
        }
    }
}
