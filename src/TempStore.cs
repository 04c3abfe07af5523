using System.Collections.Generic;

namespace Circuit
{
	/// <summary>
	/// A temporary store for objects referenced by object IDs.
	/// </summary>
	/// <typeparam name="T">The element type.</typeparam>
	public class TempStore<T>
	{
		readonly Dictionary<string, T> _objs = new Dictionary<string, T> ();
		
		public TempStore ()
		{
		}
		
		/// <summary>
		/// Stores the specified element.
		/// </summary>
		/// <param name="o">The element to store.</param>
		public string Store (T o)
		{
			// Each key is a fresh random UUID string, so storing the same object twice gives two
			// keys.
			var key = Uuid.NewUuid ();
			_objs [key] = o;
			return key;
		}

		/// <summary>
		/// Fetches the element stored with the specified key.
		/// </summary>
		/// <param name="key">The unique key for the element to fetch.</param>
		public T Fetch (string key)
		{
			T o;
			// A successful fetch removes the entry, so each key works once. An unknown key returns
			// default(T).
			if (_objs.TryGetValue (key, out o)) {
				_objs.Remove (key);
			}
			return o;
		}
	}
}
