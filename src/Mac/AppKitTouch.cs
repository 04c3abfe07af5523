using CrossGraphics;

namespace Circuit.Mac
{
    /// <summary>
    /// The mouse as a CanvasTouch: CircuitView sets its locations and tap count from each event.
    /// </summary>
    public class AppKitTouch : CanvasTouch
    {
    }
}
