using System;
using System.Threading;
using CrossGraphics;

namespace Circuit.Mac
{
    /// <summary>
    /// The mouse as a CanvasTouch: the view that takes the mouse sets its locations and tap
    /// count from each event.
    /// </summary>
    public class AppKitTouch : CanvasTouch
    {
        static int lastHandle;

        // Each mouse gesture gets its own non-zero handle; the modes use zero for "no touch".
        public AppKitTouch ()
        {
            Handle = (IntPtr)Interlocked.Increment (ref lastHandle);
        }
    }
}
