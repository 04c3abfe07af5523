// Stands in for AppKit.NSWindow, NSWindowController, NSViewController and NSToolbar of Xamarin.Mac.
// A window has a content view, a first responder, a toolbar and a delegate; controllers load
// their nib the first time their window or view is asked for.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	[Register ("NSWindow")]
	public class NSWindow : NSResponder
	{
		NSView contentView;
		readonly HashSet<NSView> invalidCursorRects = new HashSet<NSView> ();

		public NSWindow () { }

		internal CGRect Frame { get; set; }

		internal NSView ContentView {
			get { return contentView; }
			set {
				if (contentView != null)
					contentView.window = null;
				contentView = value;
				if (value != null) {
					value.window = this;
					value.Frame = new CGRect (0, 0, Frame.Width, Frame.Height);
				}
			}
		}

		public NSToolbar Toolbar { get; set; }

		/// <summary>The window's delegate (windowWillClose: goes to it).</summary>
		internal NSObject WeakDelegate { get; set; }

		internal NSWindowController WindowController { get; set; }

		public NSView InitialFirstResponder { get; set; }

		internal NSResponder FirstResponder { get; private set; }

		internal bool IsVisible { get; set; }

		/// <summary>The owner of the nib the window came from (its outlets name a sheet's controls).</summary>
		internal object NibOwner;

		internal override NSResponder NextResponder {
			get { return base.NextResponder ?? WindowController; }
			set { base.NextResponder = value; }
		}

		/// <summary>A responder that refuses leaves the window without one.</summary>
		public bool MakeFirstResponder (NSResponder aResponder)
		{
			// Unlike AppKit, no responder is asked to resign or to become first responder, and a
			// null or refusing one leaves none instead of making the window itself first
			// responder.
			FirstResponder = aResponder != null && aResponder.AcceptsFirstResponder () ? aResponder : null;
			return FirstResponder == aResponder;
		}

		public void InvalidateCursorRectsForView (NSView aView)
		{
			invalidCursorRects.Add (aView);
		}

		/// <summary>AppKit rebuilds invalid cursor rects of the key window between events.</summary>
		internal void ResetInvalidCursorRects ()
		{
			var views = invalidCursorRects.ToArray ();
			invalidCursorRects.Clear ();
			foreach (var v in views) {
				if (v.Window == this)
					v.ResetCursorRects ();
			}
		}

		public void MakeKeyWindow ()
		{
			NSApplication.SharedApplication.SetKeyWindow (this);
		}

		[Export ("makeKeyAndOrderFront:")]
		internal void MakeKeyAndOrderFront (NSObject sender)
		{
			IsVisible = true;
			MakeKeyWindow ();
		}

		public void OrderOut (NSObject sender)
		{
			IsVisible = false;
			NSApplication.SharedApplication.WindowOrderedOut (this);
		}

		[Export ("performClose:")]
		void PerformClose (NSObject sender)
		{
			Close ();
		}

		internal void Close ()
		{
			// The notification is empty and goes only to the delegate, unlike AppKit's, which
			// carries the closing window as its object.
			Messaging.Send (WeakDelegate, "windowWillClose:", new NSNotification ());
			OrderOut (this);
			NSApplication.SharedApplication.WindowClosed (this);
		}

		[Export ("undo:")]
		void Undo (NSObject sender) => UndoManager?.Undo ();

		[Export ("redo:")]
		void Redo (NSObject sender) => UndoManager?.Redo ();

		/// <summary>The undo manager of the window's document.</summary>
		NSUndoManager UndoManager => (WindowController?.Document as NSDocument)?.UndoManager;
	}

	[Register ("NSWindowController")]
	public class NSWindowController : NSResponder
	{
		NSWindow window;

		internal NSWindowController (NSWindow window)
		{
			Window = window;
		}

		public NSWindowController (string windowNibName)
		{
			NibName = windowNibName;
		}

		string NibName;

		public NSWindow Window {
			get {
				if (window == null && NibName != null) {
					var name = NibName;
					NibName = null;
					Nib.Load (name, this);
				}
				return window;
			}
			set {
				window = value;
				if (value != null)
					value.WindowController = this;
			}
		}

		internal NSObject Document { get; set; }

		public bool ShouldCloseDocument { get; set; }
		public bool ShouldCascadeWindows { get; set; }
		/// <summary>
		/// Only stored: unlike AppKit, no frame is ever saved or restored under this name and no
		/// window is cascaded.
		/// </summary>
		public string WindowFrameAutosaveName { get; set; }

		internal override NSResponder NextResponder {
			get { return base.NextResponder ?? Document as NSResponder; }
			set { base.NextResponder = value; }
		}
	}

	[Register ("NSViewController")]
	public class NSViewController : NSResponder
	{
		NSView view;

		public NSViewController (IntPtr handle) : base (handle) { }
		public NSViewController (NSCoder coder) { }

		public NSViewController (string nibNameOrNull, NSBundle nibBundleOrNull)
		{
			// The bundle is ignored and the nib is always looked up in the main bundle, unlike
			// AppKit, which uses the bundle given.
			NibName = nibNameOrNull;
		}

		string NibName { get; }

		public NSView View {
			get {
				if (view == null && NibName != null)
					Nib.Load (NibName, this);
				return view;
			}
			set { view = value; }
		}
	}

	public delegate string[] NSToolbarIdentifiers (NSToolbar toolbar);

	public class NSToolbar : NSObject
	{
		NSToolbar () { }

		internal readonly List<NSToolbarItem> ItemList = new List<NSToolbarItem> ();

		public NSToolbarItem[] Items => ItemList.ToArray ();

		public NSToolbarIdentifiers SelectableItemIdentifiers { get; set; }

		public string SelectedItemIdentifier { get; set; }
	}

	public class NSToolbarItem : NSObject
	{
		NSToolbarItem () { }

		public string Identifier { get; internal set; }
		public string Label { get; set; }
		public NSImage Image { get; set; }
		public Selector Action { get; set; }
		public bool Enabled { get; set; } = true;
		internal NSView View { get; set; }
	}
}
