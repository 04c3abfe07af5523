// Stands in for the Objective-C message send: a selector goes to the C# method that carries
// [Export] with that name (on the method or on the base method it overrides).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Foundation;

namespace ObjCRuntime
{
	static class Messaging
	{
		static readonly ConcurrentDictionary<Type, Dictionary<string, MethodInfo>> maps = new ConcurrentDictionary<Type, Dictionary<string, MethodInfo>> ();

		static Dictionary<string, MethodInfo> Map (Type type)
		{
			return maps.GetOrAdd (type, t => {
				var map = new Dictionary<string, MethodInfo> ();
				for (var tt = t; tt != null; tt = tt.BaseType) {
					foreach (var m in tt.GetMethods (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
						var ex = m.GetCustomAttribute<ExportAttribute> () ?? m.GetBaseDefinition ().GetCustomAttribute<ExportAttribute> ();
						if (ex != null && ex.Selector != null && !map.ContainsKey (ex.Selector))
							map [ex.Selector] = m;
					}
				}
				return map;
			});
		}

		public static bool RespondsTo (object target, string selector)
		{
			return target != null && selector != null && Map (target.GetType ()).ContainsKey (selector);
		}

		/// <summary>
		/// Calls the method with as many of the arguments as it takes, converted to its parameter
		/// types. False when the target has no such method.
		/// </summary>
		public static bool Send (object target, string selector, params object[] args)
		{
			if (target == null || selector == null || !Map (target.GetType ()).TryGetValue (selector, out var m))
				return false;
			var ps = m.GetParameters ();
			var a = new object[ps.Length];
			for (var i = 0; i < ps.Length; i++) {
				var v = i < args.Length ? args [i] : null;
				a [i] = Convert (v, ps [i].ParameterType);
			}
			try {
				m.Invoke (target, a);
			} catch (TargetInvocationException e) when (e.InnerException != null) {
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture (e.InnerException).Throw ();
			}
			return true;
		}

		static object Convert (object v, Type t)
		{
			if (v == null)
				return t.IsValueType ? Activator.CreateInstance (t) : null;
			if (t.IsInstanceOfType (v))
				return v;
			if (t == typeof (IntPtr))
				return new IntPtr (System.Convert.ToInt64 (v));
			if (t.IsPrimitive || t.IsEnum)
				return t.IsEnum ? Enum.ToObject (t, System.Convert.ToInt64 (v)) : System.Convert.ChangeType (v is IntPtr p ? (long)p : v, t);
			if (t == typeof (string))
				return v.ToString ();
			return null;
		}
	}
}
