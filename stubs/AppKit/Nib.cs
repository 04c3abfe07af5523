// Stands in for nib loading (NSBundle.LoadNib) of macOS. A nib here is a plain XML file,
// Resources/NAME.nib.xml: each element is an object, named by its AppKit class or its [Register]
// name. Attributes set properties ("frame" is "x y w h" in the superview's coordinates; "@id"
// refers to another object, "@owner" to the nib's owner; "action" names a selector). "outlet"
// makes the object an outlet of the owner ("Name") or of another object ("id.Name"). Nested
// elements are subviews, a window's content view and toolbar, a scroll view's document view, a
// view controller's view, menu items and submenus.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	static class Nib
	{
		static Dictionary<string, Type> classes;

		/// <summary>Loads the nib and returns its top-level objects.</summary>
		public static List<object> Load (string name, object owner)
		{
			var path = NSBundle.MainBundle.PathForResource (name, "nib.xml");
			if (path == null)
				throw new FileNotFoundException ("No nib named " + name + " in " + NSBundle.MainBundle.ResourcePath);
			var doc = XDocument.Load (path);
			var ids = new Dictionary<string, object> { { "owner", owner } };
			var all = new List<object> ();
			var links = new List<Action> ();
			var top = new List<object> ();
			foreach (var e in doc.Root.Elements ())
				top.Add (Build (e, ids, all, links));
			foreach (var link in links)
				link ();
			foreach (var o in all.OfType<NSWindow> ())
				o.NibOwner = owner;
			if (owner is NSWindowController wc && wc.Window == null)
				wc.Window = top.OfType<NSWindow> ().FirstOrDefault ();
			return top;
		}

		static object Build (XElement e, Dictionary<string, object> ids, List<object> all, List<Action> links)
		{
			var o = Create (e.Name.LocalName);
			all.Add (o);
			var id = (string)e.Attribute ("id");
			if (id != null)
				ids [id] = o;
			foreach (var a in e.Attributes ()) {
				var n = a.Name.LocalName;
				var v = a.Value;
				if (n == "id")
					continue;
				if (n == "outlet") {
					var dot = v.LastIndexOf ('.');
					var ownerId = dot < 0 ? "owner" : v.Substring (0, dot);
					var prop = dot < 0 ? v : v.Substring (dot + 1);
					links.Add (() => SetProperty (ids [ownerId], prop, o));
				} else if (v.StartsWith ("@", StringComparison.Ordinal)) {
					links.Add (() => SetProperty (o, n, ids [v.Substring (1)]));
				} else {
					SetProperty (o, n, Parse (v, PropertyOf (o, n)?.PropertyType));
				}
			}
			foreach (var c in e.Elements ())
				AddChild (o, Build (c, ids, all, links));
			return o;
		}

		static void AddChild (object parent, object child)
		{
			switch (parent) {
			case NSWindow w when child is NSToolbar t:
				w.Toolbar = t;
				break;
			case NSWindow w when child is NSView v:
				w.ContentView = v;
				break;
			case NSToolbar t when child is NSToolbarItem i:
				t.ItemList.Add (i);
				break;
			case NSToolbarItem i when child is NSView v:
				i.View = v;
				break;
			case NSMenu m when child is NSMenuItem i:
				m.AddItem (i);
				break;
			case NSMenuItem i when child is NSMenu m:
				i.Submenu = m;
				break;
			case NSPopUpButton p when child is NSMenu m:
				p.Menu = m;
				break;
			case NSScrollView s when child is NSView v:
				s.DocumentView = v;
				break;
			case NSViewController c when child is NSView v:
				c.View = v;
				break;
			case NSView p when child is NSView v:
				p.AddSubview (v);
				break;
			default:
				throw new InvalidOperationException ("A nib cannot put a " + child.GetType ().Name + " in a " + parent.GetType ().Name);
			}
		}

		static object Create (string className)
		{
			if (classes == null) {
				classes = new Dictionary<string, Type> ();
				foreach (var t in typeof (Nib).Assembly.GetTypes ().Where (t => t.IsPublic && t.Namespace == "AppKit"))
					classes [t.Name] = t;
				foreach (var asm in new [] { typeof (Nib).Assembly, Assembly.GetEntryAssembly () }) {
					foreach (var t in asm.GetTypes ()) {
						var r = t.GetCustomAttribute<RegisterAttribute> (false);
						if (r != null && r.Name != null)
							classes [r.Name] = t;
					}
				}
			}
			if (!classes.TryGetValue (className, out var type))
				throw new InvalidOperationException ("A nib names the unknown class " + className);
			const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			// The program's own classes are made as AppKit makes their managed peers: with the IntPtr
			// constructor where they have one.
			if (type.Assembly != typeof (Nib).Assembly) {
				var c = type.GetConstructor (any, null, new [] { typeof (IntPtr) }, null);
				if (c != null)
					return c.Invoke (new object[] { IntPtr.Zero });
				c = type.GetConstructor (any, null, new [] { typeof (NSCoder) }, null);
				if (c != null)
					return c.Invoke (new object[] { new NSCoder () });
			}
			return Activator.CreateInstance (type, true);
		}

		static PropertyInfo PropertyOf (object o, string name)
		{
			const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
			var t = o.GetType ();
			if (name == "delegate")
				return t.GetProperty ("WeakDelegate", any) ?? t.GetProperty ("Delegate", any);
			for (var tt = t; tt != null; tt = tt.BaseType) {
				var p = tt.GetProperty (name, any | BindingFlags.DeclaredOnly);
				if (p != null)
					return p;
			}
			return null;
		}

		static void SetProperty (object o, string name, object value)
		{
			var p = PropertyOf (o, name);
			if (p == null)
				throw new InvalidOperationException ("A nib sets " + name + " on a " + o.GetType ().Name + ", which has no such property");
			p.SetValue (o, value);
		}

		static object Parse (string v, Type t)
		{
			if (t == null || t == typeof (string))
				return v;
			if (t == typeof (bool))
				return v == "true" || v == "YES" || v == "1";
			if (t == typeof (CGRect)) {
				var n = v.Split (new [] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select (x => double.Parse (x, CultureInfo.InvariantCulture)).ToArray ();
				return new CGRect (n [0], n [1], n [2], n [3]);
			}
			if (t == typeof (Selector))
				return new Selector (v);
			if (t.IsEnum)
				return Enum.ToObject (t, v.Split ('|').Select (x => Convert.ToUInt64 (Enum.Parse (t, x.Trim ()))).Aggregate (0UL, (a, b) => a | b));
			return Convert.ChangeType (v, t, CultureInfo.InvariantCulture);
		}
	}
}
