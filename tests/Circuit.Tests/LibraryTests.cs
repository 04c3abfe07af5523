/*
 * Checks the library side: the Insert-menu view model lists named parts per category and filters
 * them by search text, a preferences edit to the template reaches a file that seeds the next new
 * circuit, and a saved subcircuit is written to a plist and found again through a second repo on
 * that file. Both file tests use a unique temp path and delete it in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Circuit;
using Circuit.Elements;
using Circuit.Touch;
using Xunit;

namespace Circuit.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void EveryCategoryListsItsPartsWithKeys ()
		{
			// As AppDelegate.CreateLibrary builds the Insert menus.
			var vm = new AddElementViewModel (null, true, false, false, true, true);
			foreach (var cat in new[] { LibraryCategory.Source, LibraryCategory.Analog, LibraryCategory.Silicon, LibraryCategory.Digital }) {
				var parts = vm.GetElements (cat).ToList ();
				Assert.NotEmpty (parts);
				Assert.All (parts, p => Assert.False (string.IsNullOrEmpty (p.Name)));
			}
			var resistor = vm.GetElements (LibraryCategory.Analog).First (p => p.Element is ResistorElm);
			Assert.Equal ("r", resistor.KeyEquivalent);
			Assert.Equal ("Resistor", resistor.Name);
			// The padded lower-case text still finds the resistor and leaves out the capacitor.
			vm.SearchText = " resis ";
			Assert.Contains (vm.Elements, p => p.Element is ResistorElm);
			Assert.DoesNotContain (vm.Elements, p => p.Element is CapacitorElm);
		}

		[Fact]
		public void TemplateEditedOnceStartsTheNextNewCircuit ()
		{
			var path = Path.Combine (Path.GetTempPath (), Guid.NewGuid () + ".cir");
			try {
				// As AppDelegate keeps the new-circuit template.
				var template = new CirSim (new FileRepository (path, ""));
				template.ReadDump ("", false, false);
				// As the preferences editor commits a value.
				var iec = template.GetEditValues (false).First (e => e.Name == "IEC Symbols");
				iec.checkbox.Checked = true;
				// BeginEdit, SetEditValue and EndEdit, in this order, commit the checkbox value to
				// the template.
				template.BeginEdit ("Edit " + iec.Name);
				template.SetEditValue (iec);
				template.EndEdit ();

				var next = new CirSim (new NoCircuitRepo ());
				// Only the file links the two simulators, so IsEuroResistor being true shows the
				// edit was written there.
				next.ReadDump (File.ReadAllText (path), false, false);
				Assert.True (next.IsEuroResistor);
			} finally {
				File.Delete (path);
			}
		}

		[Fact]
		public void SavedSubcircuitIsFoundAgainFromTheFile ()
		{
			var path = Path.Combine (Path.GetTempPath (), Guid.NewGuid () + ".plist");
			try {
				var inner = new CirSim (new NoCircuitRepo { Name = "Divider" }) { SubcircuitRepo = new TouchSubcircuitRepo (path) };
				inner.ReadDump (
					"O 96 96 96 160 0 1\n" +
					"r 96 160 96 224 0 1000\n" +
					"O 96 224 96 288 0 2\n", false, false);
				inner.SaveSubcircuit ();

				// The plist's root dict holds the name, then the dump.
				var saved = XDocument.Load (path).Root.Element ("dict").Elements ().Select (e => e.Value).ToList ();
				Assert.Equal ("Divider", saved [0]);
				Assert.Contains ("r 96 160 96 224 0 1000", saved [1]);

				// A new repo instance on the same path finds Divider, so the lookup reads from the
				// file.
				var outer = new CirSim (new NoCircuitRepo ()) { SubcircuitRepo = new TouchSubcircuitRepo (path) };
				outer.ReadDump ("220 96 96 96 160 0 Divider\n", false, false);
				var sub = outer.GetAllElements ().OfType<SubcircuitElm> ().Single ();
				Assert.Equal (2, sub.getPostCount ());
				Assert.Single (sub.Elements.OfType<ResistorElm> ());
			} finally {
				File.Delete (path);
			}
		}
	}
}
