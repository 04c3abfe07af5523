// Stands in for AppKit.NSMenu and NSMenuItem of Xamarin.Mac.
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public class NSMenu : NSObject
	{
		readonly List<NSMenuItem> items = new List<NSMenuItem> ();

		NSMenu () { }

		/// <summary>
		/// The title is dropped, where AppKit keeps it as the menu's title.
		/// </summary>
		public NSMenu (string aTitle) { }

		internal NSMenuItem[] Items => items.ToArray ();

		internal nint Count => items.Count;

		public void AddItem (NSMenuItem newItem)
		{
			items.Add (newItem);
		}

		public NSMenuItem ItemAt (nint index) => index >= 0 && index < items.Count ? items [(int)index] : null;

		public NSMenuItem ItemWithTitle (string aString) => items.FirstOrDefault (i => i.Title == aString);
	}

	public class NSMenuItem : NSObject
	{
		NSMenuItem () { }

		public NSMenuItem (string title)
		{
			Title = title;
		}

		public NSMenuItem (string title, EventHandler handler)
		{
			Title = title;
			Activated += handler;
		}

		event EventHandler Activated;

		public string Title { get; set; } = "";
		public NSImage Image { get; set; }
		public string KeyEquivalent { get; set; } = "";
		public NSEventModifierMask KeyEquivalentModifierMask { get; set; }
		public Selector Action { get; set; }
		public NSObject Target { get; set; }
		public nint Tag { get; set; }

		public NSMenu Submenu { get; set; }

		/// <summary>What a click on the item does: its handler, else its action; false when it has neither.</summary>
		internal bool Click ()
		{
			if (Activated != null)
				Activated (this, EventArgs.Empty);
			else if (Action != null)
				NSApplication.SharedApplication.SendAction (Action, Target, this);
			else
				return false;
			return true;
		}
	}
}
