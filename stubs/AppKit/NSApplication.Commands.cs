// Stands in for the user at the keyboard and mouse of macOS: NSApplication's main loop runs the
// actions handed to the main thread and the due timers, and reads one command a line from
// standard input:
//   SELECTOR:                      an action (toggleSimulator:, zoomIn:, copy:, undo:, ...) sent
//                                  along the responder chain
//   menu TITLE/TITLE/...           clicks a main menu item (a menu: lists its items)
//   mouse down|drag|up X Y [CLICKS] [shift] [command]
//                                  a mouse event at (X, Y) of the "display" picture (on the
//                                  toolbar: a click on the item drawn there)
//   type TEXT                      types TEXT and Return into the focused text field
//   drop X Y FILE                  drags the text of FILE in from another program and drops it
//                                  at (X, Y) of the "display" picture
//   pasteboard TYPE FILE           another program pastes the general pasteboard's data of that
//                                  type (public.utf8-plain-text, com.adobe.pdf) into FILE
//   OUTLET VALUE                   while a sheet is up: sets the sheet's control of that outlet
//   ok | cancel                    the sheet's OK or Cancel button (ends it with that return code)
//   display FILE.png               draws the key window to a PNG file
//   quit                           (or the end of input) ends the program
// A panel (save, open, print) takes its file path from the next line, a clicked pop-up button
// the title of the item chosen.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public partial class NSApplication
	{
		readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string> ();
		volatile bool inputEnded;
		Action<string> nextLineHandler;
		NSView mouseView;

		/// <summary>The next line of input goes to the handler (null at the end of input).</summary>
		internal void TakeNextLine (Action<string> handler)
		{
			nextLineHandler = handler;
		}

		void Run ()
		{
			var reader = new Thread (() => {
				string line;
				while ((line = Console.In.ReadLine ()) != null) {
					lines.Enqueue (line);
					MainLoop.Wake.Set ();
				}
				inputEnded = true;
				MainLoop.Wake.Set ();
			}) { IsBackground = true, Name = "stdin" };
			reader.Start ();

			while (true) {
				MainLoop.RunPending ();
				KeyWindow?.ResetInvalidCursorRects ();
				ViewDrawing.DisplayMarked ();
				if (lines.TryDequeue (out var line)) {
					MainLoop.EventNumber++;
					var h = nextLineHandler;
					nextLineHandler = null;
					try {
						if (h != null)
							h (line);
						else
							Command (line.Trim ());
					} catch (Exception ex) {
						Console.Error.WriteLine (ex);
					}
					continue;
				}
				if (inputEnded && lines.IsEmpty) {
					MainLoop.RunPending ();
					nextLineHandler?.Invoke (null);
					Terminate (this);
				}
				MainLoop.Wake.WaitOne (TimeSpan.FromSeconds (MainLoop.WaitTime (0.1)));
			}
		}

		void Command (string line)
		{
			if (line.Length == 0 || line.StartsWith ("#", StringComparison.Ordinal))
				return;
			var sp = line.IndexOf (' ');
			var word = sp < 0 ? line : line.Substring (0, sp);
			var rest = sp < 0 ? "" : line.Substring (sp + 1).Trim ();
			var key = KeyWindow;
			var sheet = key != null && SheetParent (key) != null ? key : null;

			if (sheet != null && (word == "ok" || word == "cancel") && rest == "") {
				// As the sheet's OK or Cancel button: its owner's ok: or cancel: action, else the
				// sheet ends with that return code.
				if (!Messaging.Send (sheet.NibOwner, word + ":", (NSObject)null))
					EndSheet (sheet, word == "ok" ? 1 : 0);
				return;
			}
			if (sheet != null && SetSheetControl (sheet, word, rest))
				return;
			switch (word) {
			case "quit":
				Terminate (this);
				return;
			case "display":
				if (key == null)
					Console.Error.WriteLine ("display: no window is open");
				else
					ViewDrawing.WritePng (key, rest);
				return;
			case "menu":
				MenuCommand (rest);
				return;
			case "mouse":
				MouseCommand (rest.Split (new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
				return;
			case "type":
				TypeCommand (rest);
				return;
			case "drop":
				DropCommand (rest.Split (new [] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries));
				return;
			case "pasteboard":
				PasteboardCommand (rest.Split (new [] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries));
				return;
			}
			if (sp < 0 && word.EndsWith (":", StringComparison.Ordinal)) {
				if (!SendAction (new Selector (word), null, null))
					Console.Error.WriteLine ("No responder handles " + word);
				return;
			}
			Console.Error.WriteLine ("Unknown command: " + line);
		}

		/// <summary>AppKit's responder chain for actions without a target.</summary>
		internal object[] ResponderChain ()
		{
			var chain = new System.Collections.Generic.List<object> ();
			var key = KeyWindow;
			if (key != null) {
				for (NSResponder r = key.FirstResponder ?? key; r != null; r = r.NextResponder)
					if (!chain.Contains (r))
						chain.Add (r);
				foreach (var o in new object[] { key, key.WeakDelegate, key.WindowController, key.WindowController?.Document })
					if (o != null && !chain.Contains (o))
						chain.Add (o);
			}
			chain.Add (this);
			if (Delegate != null)
				chain.Add (Delegate);
			chain.Add (NSDocumentController.SharedDocumentController);
			return chain.ToArray ();
		}

		internal bool SendAction (Selector theAction, NSObject theTarget, NSObject sender)
		{
			if (theTarget != null)
				return Messaging.Send (theTarget, theAction.Name, sender);
			foreach (var r in ResponderChain ())
				if (Messaging.RespondsTo (r, theAction.Name))
					return Messaging.Send (r, theAction.Name, sender);
			return false;
		}

		void MenuCommand (string path)
		{
			var titles = path.Split ('/');
			var menu = Menu;
			NSMenuItem item = null;
			foreach (var t in titles) {
				item = menu?.Items.FirstOrDefault (i => Same (i.Title, t));
				if (item == null) {
					Console.Error.WriteLine ("No menu item " + path);
					return;
				}
				menu = item.Submenu;
			}
			// Opening a menu shows its items.
			if (item.Submenu != null) {
				foreach (var i in item.Submenu.Items)
					Console.WriteLine (path + "/" + i.Title);
				return;
			}
			item.Click ();
		}

		static bool Same (string title, string typed)
		{
			string Plain (string s) => s.Trim ().TrimEnd ('…', '.').Trim ();
			return string.Equals (Plain (title), Plain (typed), StringComparison.OrdinalIgnoreCase);
		}

		void MouseCommand (string[] a)
		{
			var w = KeyWindow;
			if (w == null || a.Length < 3) {
				Console.Error.WriteLine ("mouse down|drag|up X Y [CLICKS] [shift] [command]");
				return;
			}
			var x = double.Parse (a [1], CultureInfo.InvariantCulture);
			var y = double.Parse (a [2], CultureInfo.InvariantCulture);
			nint clicks = 1;
			NSEventModifierMask mods = 0;
			foreach (var s in a.Skip (3)) {
				if (int.TryParse (s, out var n))
					clicks = n;
				else if (s == "shift")
					mods |= NSEventModifierMask.ShiftKeyMask;
				else if (s == "command")
					mods |= NSEventModifierMask.CommandKeyMask;
			}
			// The picture of "display" has the toolbar above the content view, whose window
			// coordinates grow upward from its bottom; a sheet is drawn centred on its window.
			var size = ViewDrawing.WindowSize (w);
			var parent = SheetParent (w);
			if (parent != null)
				x -= Math.Max (0, (ViewDrawing.WindowSize (parent).Width - size.Width) / 2.0);
			var loc = new CGPoint (x, size.Height - y);
			switch (a [0]) {
			case "down":
				// A toolbar item: a pop-up opens its menu, another item sends its action.
				var item = parent == null ? ViewDrawing.ToolbarItemAt (w, x, y) : null;
				if (item != null) {
					if (item.Enabled && item.View is NSPopUpButton p)
						p.MouseDown (new NSEvent (loc, mods, clicks));
					else if (item.Enabled && item.Action != null)
						SendAction (item.Action, null, item);
					return;
				}
				mouseView = w.ContentView.HitTest (loc);
				if (mouseView == null)
					return;
				if (mouseView.AcceptsFirstResponder ())
					w.MakeFirstResponder (mouseView);
				mouseView.MouseDown (new NSEvent (loc, mods, clicks));
				break;
			case "drag":
				mouseView?.MouseDragged (new NSEvent (loc, mods, clicks));
				break;
			case "up":
				mouseView?.MouseUp (new NSEvent (loc, mods, clicks));
				mouseView = null;
				break;
			}
		}

		void DropCommand (string[] a)
		{
			var w = KeyWindow;
			if (w == null || a.Length < 3) {
				Console.Error.WriteLine ("drop X Y FILE");
				return;
			}
			var loc = new CGPoint (double.Parse (a [0], CultureInfo.InvariantCulture),
				ViewDrawing.WindowSize (w).Height - double.Parse (a [1], CultureInfo.InvariantCulture));
			// The drag pasteboard holds the text; the drop goes to the view under the point that
			// registered for text, as AppKit's drag session does.
			var pb = new NSPasteboard ();
			pb.SetStringForType (System.IO.File.ReadAllText (a [2]), NSPasteboard.NSStringType);
			var info = new NSDraggingInfo { DraggingPasteboard = pb, DraggingLocation = loc };
			for (var v = w.ContentView.HitTest (loc); v != null; v = v.Superview) {
				if (!v.DraggedTypes.Contains (NSPasteboard.NSStringType))
					continue;
				if (v.DraggingEntered (info) != NSDragOperation.None && v.DraggingUpdated (info) != NSDragOperation.None)
					v.PerformDragOperation (info);
				else
					v.DraggingExited (info);
				return;
			}
			Console.Error.WriteLine ("drop: no view there takes text");
		}

		void PasteboardCommand (string[] a)
		{
			var data = a.Length == 2 ? NSPasteboard.GeneralPasteboard.GetDataForType (a [0]) : null;
			if (data == null)
				Console.Error.WriteLine ("pasteboard: nothing of that type");
			else
				System.IO.File.WriteAllBytes (a [1], data.Bytes);
		}

		void TypeCommand (string text)
		{
			var fr = KeyWindow?.FirstResponder;
			if (fr is NSControl c)
				c.SetValueFromUser (text);
			else if (fr is NSTextView tv)
				tv.SetValueFromUser (text);
			else
				Console.Error.WriteLine ("type: no text field has the focus");
		}

		/// <summary>Sets the control that the sheet's nib owner has as an outlet of that name.</summary>
		bool SetSheetControl (NSWindow sheet, string outlet, string value)
		{
			var owner = sheet.NibOwner;
			if (owner == null)
				return false;
			var p = owner.GetType ().GetProperty (outlet, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
			if (p == null)
				return false;
			switch (p.GetValue (owner)) {
			case NSControl c:
				c.SetValueFromUser (value);
				return true;
			case NSTextView tv:
				tv.SetValueFromUser (value);
				return true;
			}
			return false;
		}
	}
}
