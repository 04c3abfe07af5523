/*
 * Builds a bill of materials from circuit elements, skipping wires, grounds and text elements.
 * Each remaining element becomes a PartsListItem. An item equal to an existing one, by type and
 * physical property values, only increments that entry's Count. Otherwise it is appended and the
 * list is re-sorted by type. Html renders the result as a table with one header row per type.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using Circuit;
using Circuit.Elements;

namespace Circuit
{
	public class PartsList
	{
		private List<PartsListItem> _items = new List<PartsListItem> ();

		public PartsList (IEnumerable<CircuitElm> elms)
		{
			// Elements are pre-ordered by ElementTypeName. Items are later sorted by their
			// info-line Type with List.Sort, which is not stable, so order within a type can
			// change.
			var sortedElms =
				from e in elms
				orderby e.ElementTypeName
				select e;

			var relevantElements = sortedElms.ToList ();
			foreach (CircuitElm ce in relevantElements) {
				if (ce is WireElm)
					continue;
				if (ce is GroundElm)
					continue;
				if (ce is TextElm)
					continue;
				Add (ce);
			}
		}

		public IList<PartsListItem> Items {
			get {
				return _items;
			}
		}

		public string Html {
			get {
				var htmlBuilder = new StringBuilder ();
				htmlBuilder.Append ("<table>");
				var currentType = "";
				foreach (var item in this.Items) {
					// A header row is emitted whenever Type differs from the previous item. This
					// relies on the sort keeping equal types adjacent.
					if (item.Type != currentType) {
						htmlBuilder.Append ("<tr>");
						htmlBuilder.AppendFormat ("<th colspan='2' style='text-align:left;'>{0}</th>", HtmlEncode (item.Type));
						htmlBuilder.AppendLine ("</tr>");
						currentType = item.Type;
					}
					htmlBuilder.Append ("<tr>");
					htmlBuilder.AppendFormat ("<td style='padding-right:0.66em'><strong>{0}x</strong></td>", item.Count);
					htmlBuilder.AppendFormat ("<td>{0}</td>", HtmlEncode (item.PropertiesString));
					htmlBuilder.AppendLine ("</tr>");
				}
				htmlBuilder.Append ("</table>");
				return htmlBuilder.ToString ();
			}
		}

		static string HtmlEncode (string s)
		{
			// '&' is replaced first so the entities added for '<' and '>' are not escaped again.
			return s.Replace ("&", "&amp;").Replace ("<", "&lt;").Replace (">", "&gt;");
		}

		public void Add (CircuitElm elm)
		{
			var item = new PartsListItem (elm);
			Add (item);
		}

		private void Add (PartsListItem item)
		{
			// This is a linear search using the overridden Equals, so matching ignores Name.
			var existingItem = _items.FirstOrDefault (a => a.Equals (item));

			if (existingItem != null) {
				existingItem.Count++;
			} else {
				_items.Add (item);

				_items.Sort (new PartsListItemComparer ());
			}
		}

		class PartsListItemComparer : IComparer<PartsListItem>
		{
			public PartsListItemComparer ()
			{
			}

			#region IComparer implementation

			public int Compare (PartsListItem x, PartsListItem y)
			{
				return x.Type.CompareTo (y.Type);
			}

			#endregion
		}
	}

	public class PartsListItem
	{
		public int Count;
		public string Name;
		public string Type;
		public List<KeyValuePair<string, string>> Properties;

		public PartsListItem (CircuitElm e)
		{
			Count = 1;
			var info = new string[100];
			e.getInfo (info);
			var editValues = e.GetEditValues (false);
			// Type is the element's first info line, not its type name.
			Type = info [0];
			Name = e.Name;
			// Only physical edit values count, so two parts with the same physical values merge.
			Properties = (from x in editValues
			              	where x.IsPhysical
			              	select new KeyValuePair<string, string> (x.Name, x.ValueText)).ToList ();
		}

		public override string ToString ()
		{
			return string.Format ("{0}x {1} {2}", Count, Name, PropertiesString);
		}

		public string PropertiesString {
			get {
				// With no physical properties, the description falls back to the type text.
				if (Properties.Count == 0) {
					return Type;
				}

				var builder = new StringBuilder ();
				var separator = "";
				foreach (var kv in Properties) {
					builder.Append (separator);
					builder.AppendFormat ("{0}: {1}", kv.Key, kv.Value);
					separator = ", ";
				}
				return builder.ToString ();
			}
		}

		/// <summary>
		/// Type must match, and property values must match position by position. Property names and
		/// Name are not compared.
		/// </summary>
		public override bool Equals (object obj)
		{
			var item = obj as PartsListItem;
			if (item == null) return false;
			if (this.Type != item.Type) return false;
			if (this.Properties.Count != item.Properties.Count) return false;

			for (var i = 0; i < this.Properties.Count; i++) {
				var kv = this.Properties [i];
				if (kv.Value != item.Properties [i].Value) {
					return false;
				}
			}
			return true;
		}

		public override int GetHashCode ()
		{
			return Name.GetHashCode () + Type.GetHashCode () + Properties.GetHashCode ();
		}
	}
}
