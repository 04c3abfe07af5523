using System;
using System.ComponentModel;
using System.Drawing;

namespace CrossGraphics
{
    /// <summary>
    /// Something drawn in a canvas (an ICanvas) and fed its touches. The canvas sets Frame, draws
    /// the content and redraws it when NeedsDisplay is raised.
    /// </summary>
    public abstract class CanvasContent : INotifyPropertyChanged
    {
        public RectangleF Frame { get; set; }

        public event EventHandler NeedsDisplay;

        public event PropertyChangedEventHandler PropertyChanged;

        public void SetNeedsDisplay()
        {
            var h = NeedsDisplay;
            if (h != null)
                h(this, EventArgs.Empty);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            var h = PropertyChanged;
            if (h != null)
                h(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void Draw(IGraphics g)
        {
        }

        public virtual void TouchesBegan(CanvasTouch[] touches, CanvasKeys keys)
        {
        }

        /// <summary>
        /// True when the content used the move.
        /// </summary>
        public virtual bool TouchesMoved(CanvasTouch[] touches)
        {
            return false;
        }

        public virtual void TouchesEnded(CanvasTouch[] touches)
        {
        }

        public virtual void TouchesCancelled(CanvasTouch[] touches)
        {
        }
    }

    /// <summary>
    /// One finger or the mouse, as the platform's canvas reports it. Canvas locations are in the
    /// content's (unzoomed) units, super-canvas locations in the scrolling view's, so they stay
    /// steady while the content zooms.
    /// </summary>
    public abstract class CanvasTouch
    {
        /// <summary>
        /// Identifies the same touch across began, moved and ended.
        /// </summary>
        public IntPtr Handle { get; set; }

        public int TapCount { get; set; }

        public PointF CanvasLocation { get; set; }

        public PointF CanvasPreviousLocation { get; set; }

        public PointF SuperCanvasLocation { get; set; }

        public PointF SuperCanvasPreviousLocation { get; set; }
    }
}
