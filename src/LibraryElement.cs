namespace Circuit
{
	/// <summary>
	/// A part of the library: a sample element with its category and optional key equivalent.
	/// The name is the first line of the element's info.
	/// </summary>
	public class LibraryElement
	{
		public LibraryElement (CircuitElm element, LibraryCategory category)
		{
			Element = element;
			Category = category;
			var info = new string[100];
			element.getInfo (info);
			Name = info [0] ?? "";
			UpperName = Name.ToUpperInvariant ();
		}

		public CircuitElm Element { get; private set; }
		public LibraryCategory Category { get; private set; }
		public string Name { get; private set; }
		public string UpperName { get; private set; }
		public string KeyEquivalent { get; set; }
	}
}
