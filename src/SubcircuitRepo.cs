/*
 * Keeps a map of subcircuit dumps keyed by RepositoryAppId. The map lives in static fields, so all
 * instances share it, and one lock guards it. LoadSubcircuits fills the map on first access. Save
 * and Remove update the map and call the OnSave and OnRemove hooks. In this class the load yields
 * nothing and the hooks do nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace Circuit
{
	public class SubcircuitRepo
	{
		static readonly object subsLock = new object ();
		static Dictionary<string, CircuitDump> subcircuits = null;
		
		public SubcircuitRepo ()
		{
		}
		
		public IEnumerable<CircuitDump> Subcircuits {
			get {
				lock (subsLock) {
					EnsureLoaded ();
					// Returns a copy, so callers can enumerate it without holding the lock.
					return subcircuits.Values.ToList ();
				}
			}
		}
		
		public CircuitDump Find (string name)
		{
			if (string.IsNullOrEmpty (name)) {
				return null;
			}
			lock (subsLock) {
				EnsureLoaded ();
				CircuitDump dump;
				if (subcircuits.TryGetValue (name, out dump)) {
					return dump;
				}
			}
			return null;
		}

		public void Save (string name, string dump)
		{
			if (string.IsNullOrEmpty (name) || string.IsNullOrEmpty (dump)) {
				return;
			}
			lock (subsLock) {
				EnsureLoaded ();
				CircuitDump existing;
				if (subcircuits.TryGetValue (name, out existing)) {
					if (existing.Dump == dump) {
						//Already saved. Nothing to do.
						return;
					}
					// The existing entry is changed in place, so dumps returned earlier by Find
					// see the new text too. An unchanged dump skips OnSave entirely.
					existing.Dump = dump;
				}
				var newDump = existing ?? new CircuitDump {
					RepositoryAppId = name,
					Dump = dump,
				};
				OnSave (newDump);
				subcircuits[name] = newDump;
			}
		}
		
		public void Remove (string name)
		{
			if (string.IsNullOrEmpty (name)) {
				return;
			}
			lock (subsLock) {
				EnsureLoaded ();
				if (subcircuits.ContainsKey (name)) {
					subcircuits.Remove (name);					
					OnRemove (name);
				}
			}
		}

		void EnsureLoaded ()
		{
			if (subcircuits != null) {
				return;
			}
			// Callers hold subsLock. A duplicate or null RepositoryAppId makes ToDictionary throw,
			// which leaves the map null, so the next call tries again.
			subcircuits = LoadSubcircuits ().ToDictionary (x => x.RepositoryAppId);
		}

		protected virtual IEnumerable<CircuitDump> LoadSubcircuits ()
		{
			yield break;
		}

		protected virtual void OnSave (CircuitDump dump)
		{
		}

		protected virtual void OnRemove (string name)
		{
		}
	}
}
