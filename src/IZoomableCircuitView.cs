using System.Drawing;

namespace Circuit
{
    /// <summary>
    /// A circuit view that can scroll and zoom.
    /// </summary>
    public interface IZoomableCircuitView : IScrollableCircuitView, ICircuitView
    {
        double CurrentZoom { get; }

        /// <summary>
        /// The delta lets the zoom and the scroll be applied together.
        /// </summary>
        void SetZoom(float scale, PointF superViewDelta);
    }
}
