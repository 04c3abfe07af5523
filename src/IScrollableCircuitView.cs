using System.Drawing;

namespace Circuit
{
    /// <summary>
    /// A circuit view that can scroll.
    /// </summary>
    public interface IScrollableCircuitView : ICircuitView
    {
        /// <summary>
        /// The delta is measured in the coordinates of the parent view.
        /// </summary>
        void Scroll(PointF superViewDelta);
    }
}
