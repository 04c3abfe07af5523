using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Circuit.Touch
{
	/// <summary>
	/// SubcircuitRepo kept in a property list file: a dictionary from subcircuit name to its dump.
	/// The file is read again before each change, since every document has its own instance.
	/// </summary>
	public class TouchSubcircuitRepo : SubcircuitRepo
	{
		readonly string _path;

		public TouchSubcircuitRepo (string path)
		{
			_path = path;
		}

		protected override IEnumerable<CircuitDump> LoadSubcircuits ()
		{
			return Read ().Select (x => new CircuitDump { RepositoryAppId = x.Key, Dump = x.Value }).ToList ();
		}

		protected override void OnSave (CircuitDump dump)
		{
			var dumps = Read ();
			dumps [dump.RepositoryAppId] = dump.Dump;
			Write (dumps);
		}

		protected override void OnRemove (string name)
		{
			var dumps = Read ();
			dumps.Remove (name);
			Write (dumps);
		}

		Dictionary<string, string> Read ()
		{
			var dumps = new Dictionary<string, string> ();
			if (File.Exists (_path)) {
				// A plist dict holds alternating <key> and <string> elements.
				var items = XDocument.Load (_path).Root.Element ("dict").Elements ().ToList ();
				for (var i = 0; i + 1 < items.Count; i += 2) {
					dumps [items [i].Value] = items [i + 1].Value;
				}
			}
			return dumps;
		}

		void Write (Dictionary<string, string> dumps)
		{
			var dict = new XElement ("dict");
			foreach (var x in dumps) {
				dict.Add (new XElement ("key", x.Key), new XElement ("string", x.Value));
			}
			new XDocument (new XElement ("plist", new XAttribute ("version", "1.0"), dict)).Save (_path);
		}
	}
}
