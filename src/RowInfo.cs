namespace Circuit
{
	/// <summary>
	/// Row data for the solver; type is one of the ROW_ constants below.
	/// </summary>
	public class RowInfo
	{
		public const int ROW_NORMAL = 0; // ordinary value
		public const int ROW_CONST  = 1; // value is constant
		public const int ROW_EQUAL  = 2; // value is equal to another value

		public int nodeEq;
		public int type;
		/// <summary>
		/// mapCol and mapRow are used to find unique rows; the column map is one-way.
		/// </summary>
		public int mapCol; // used to find unique rows; not invertible
		public int mapRow; // used to find unique rows
		public double value;
		public bool rsChanges, lsChanges, dropRow;

		public RowInfo()
		{
			// Every row starts as normal; the other fields keep their default zero or false.
			type  = ROW_NORMAL;
		}
	}
}
