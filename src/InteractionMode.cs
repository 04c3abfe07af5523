using CrossGraphics;

namespace Circuit
{
	/// <summary>
	/// Base for canvas tools that receive touch events in the order began, moved, then ended or
	/// cancelled. The defaults do nothing, accept nothing in TouchesShouldBegin, and report ended
	/// as true.
	/// </summary>
	public abstract class InteractionMode
	{
		public InteractionMode(ICircuitView view)
		{
			View = view;
		}

		public ICircuitView View { get; private set; }
		
		public virtual void Draw(CirSim circuit, IGraphics g, float pointsPerInch)
		{
		}
		
		/// <summary>
		/// Gets a value indicating whether this <see cref="T:Circuit.InteractionMode"/> delays content touches.
		/// </summary>
		/// <value><c>true</c> if delays content touches; otherwise, <c>false</c>.</value>
		public virtual bool DelaysContentTouches {
			get {
				return true;
			}
		}

		/// <summary>
		/// Consider the given touches and, if another mode should be used
		/// because the touches don't lie within this mode's tool scope,
		/// return another mode to be used.
		/// </summary>
		/// <returns>The alternate begin mode.</returns>
		public virtual InteractionMode GetAlternateBeginMode(ICircuitView canvas, CanvasTouch[] touches)
		{
			// Null means keep using this mode.
			return null;
		}
		
		public virtual bool TouchesShouldBegin(CirSim circuit, CanvasTouch[] touches)
		{
			return false;
		}
		
		public virtual void TouchesBegan(CirSim circuit, CanvasTouch[] touches, CanvasKeys keys)
		{
		}
		
		public virtual void TouchesMoved(CirSim circuit, CanvasTouch[] touches, CanvasKeys keys)
		{
		}
		
		public virtual bool TouchesEnded(CirSim circuit, CanvasTouch[] touches)
		{
			return true;
		}
		
		public virtual void TouchesCancelled(CirSim circuit, CanvasTouch[] touches)
		{
		}
	}
}
