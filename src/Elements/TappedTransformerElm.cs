using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A transformer whose secondary has a centre tap: posts 0 and 1 are the primary, post 2 the
	/// top of the secondary, post 3 the tap and post 4 its bottom. Each half of the secondary has
	/// half of Ratio times the primary's turns.
	/// </summary>
	public class TappedTransformerElm : TransformerElm
	{
		public TappedTransformerElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
		}

		public override string DescriptionText {
			get { return "Transformer with a connection at the middle of its secondary winding."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Center_tap"; }
		}

		public override int GetTypeId ()
		{
			return 169;
		}

		protected override int[] GetWindings ()
		{
			return new[] { 0, 1, 2, 3, 3, 4 };
		}

		protected override double[] GetWindingInductances ()
		{
			double half = _ratio / 2;
			return new[] { _inductance, half * half * _inductance, half * half * _inductance };
		}

		public override int getPostCount ()
		{
			return 5;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			_posts = new[] {
				_posts [0], _posts [1], _posts [2],
				new CircuitPoint (point2.X, (point1.Y + point2.Y) / 2), _posts [3],
			};
		}

		public override void getInfo (string[] arr)
		{
			base.getInfo (arr);
			arr [0] = "Tapped Transformer";
		}
	}
}
