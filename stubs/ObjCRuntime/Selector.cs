// Stands in for ObjCRuntime.Selector of the Xamarin.Mac bindings: an Objective-C method name, sent
// by the stand-in to the [Export]ed C# method of that name.
namespace ObjCRuntime
{
	public class Selector
	{
		public Selector (string name)
		{
			Name = name;
		}

		public string Name { get; }

		public override string ToString () => Name;
	}
}
