namespace Circuit.Elements
{
	/// <summary>
	/// Comparator with the op-amp's posts: the output is high while the non-inverting input (post
	/// 1) is above the reference at the inverting input (post 0), and low otherwise.
	/// </summary>
	public class VoltageComparatorElm : OpAmpElm
	{
		public VoltageComparatorElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			_maxOut = st.NextDouble (5);
			_minOut = st.NextDouble (0);
		}

		public override string DescriptionText {
			get { return "Compares two voltages and gives a high or low output according to which is larger."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Comparator"; }
		}

		public override int GetTypeId ()
		{
			return 'C';
		}

		protected override string DumpValues ()
		{
			return DV (_maxOut) + " " + DV (_minOut);
		}

		protected override double Transfer (double x, out double slope)
		{
			slope = 0;
			return x > 0 ? _maxOut : _minOut;
		}

		public override void getInfo (string[] arr)
		{
			base.getInfo (arr);
			arr [0] = "Comparator";
			arr [5] = "out = " + getVoltageText (_minOut) + " or " + getVoltageText (_maxOut);
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("High Output (V)", _maxOut);
			if (n == 1)
				return new EditInfo ("Low Output (V)", _minOut);
			return null;
		}
	}
}
