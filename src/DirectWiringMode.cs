/*
 * Updates the newest stroke as the end point moves: a one-point stroke gains the end point, a
 * longer one has its last point replaced, and false means the end point was unchanged.
 */
namespace Circuit
{
	public class DirectWiringMode : SnappingWiringMode
	{
		public DirectWiringMode (ICircuitView view) : base (view)
		{
		}

		protected override bool OnEndPointMoved (CirSim circuit, CircuitPoint endPoint)
		{
			var stroke = _strokes [_strokes.Count - 1];
			var lastIndex = stroke.Points.Count - 1;
			var last = stroke.Points [lastIndex];

			if (last.X != endPoint.X || last.Y != endPoint.Y) {
				if (lastIndex == 0) {
					stroke.Points.Add (endPoint);
				} else {
					stroke.Points [lastIndex] = endPoint;
				}
				return true;
			}

			return false;
		}
	}
}
