namespace Circuit
{
	/// <summary>
	/// Dump type ids of elements that name theirs here instead of as a literal.
	/// </summary>
	public enum ElementTypeID
	{
		IC7400 = 276
	}
}
