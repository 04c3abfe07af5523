// Stands in for AppKit.NSApplication and NSApplicationDelegate of Xamarin.Mac. Main loads the
// main menu nib, starts the delegate, opens the documents named on the command line (or a new
// one) and runs the main loop; see NSApplication.Commands.cs for the commands it reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching (NSNotification notification)
		{
		}
	}

	[Register ("NSApplication")]
	public partial class NSApplication : NSResponder
	{
		static NSApplication shared;
		readonly List<NSWindow> windows = new List<NSWindow> ();

		NSApplication () { }

		public static NSApplication SharedApplication => shared ?? (shared = new NSApplication ());

		/// <summary>
		/// Empty in this stub, whereas Xamarin.Mac's Init sets up the runtime before any AppKit
		/// use.
		/// </summary>
		public static void Init ()
		{
		}

		public static void Main (string[] args)
		{
			var app = SharedApplication;
			Nib.Load ("MainMenu", app);
			try {
				app.Delegate?.DidFinishLaunching (new NSNotification ());
			} catch (Exception ex) {
				Console.Error.WriteLine (ex);
			}
			var dc = NSDocumentController.SharedDocumentController;
			var files = args.Where (a => !a.StartsWith ("-", StringComparison.Ordinal)).ToList ();
			foreach (var f in files)
				dc.OpenDocument (f);
			if (files.Count == 0)
				dc.OpenUntitledDocument ();
			app.Run ();
		}

		public NSMenu Menu { get; set; }

		public NSApplicationDelegate Delegate { get; set; }

		/// <summary>The frontmost visible window: the one that takes the commands.</summary>
		internal NSWindow KeyWindow => windows.LastOrDefault (w => w.IsVisible);

		internal void SetKeyWindow (NSWindow w)
		{
			windows.Remove (w);
			windows.Add (w);
		}

		internal void WindowOrderedOut (NSWindow w)
		{
			windows.Remove (w);
			windows.Insert (0, w);
		}

		internal void WindowClosed (NSWindow w)
		{
			windows.Remove (w);
			var doc = w.WindowController?.Document as NSDocument;
			if (doc != null && w.WindowController.ShouldCloseDocument)
				doc.Close ();
		}

		#region Sheets

		class Sheet
		{
			public NSWindow Window, Parent;
			public NSObject Delegate;
			public Selector DidEnd;
			public IntPtr ContextInfo;
		}

		readonly List<Sheet> sheets = new List<Sheet> ();

		public void BeginSheet (NSWindow sheet, NSWindow docWindow, NSObject modalDelegate, Selector didEndSelector, IntPtr contextInfo)
		{
			sheets.Add (new Sheet { Window = sheet, Parent = docWindow, Delegate = modalDelegate, DidEnd = didEndSelector, ContextInfo = contextInfo });
			sheet.MakeKeyAndOrderFront (this);
		}

		public void EndSheet (NSWindow sheet, nint returnCode)
		{
			var s = sheets.LastOrDefault (x => x.Window == sheet);
			if (s == null)
				return;
			sheets.Remove (s);
			if (s.DidEnd != null)
				Messaging.Send (s.Delegate, s.DidEnd.Name, sheet, returnCode, s.ContextInfo);
			if (sheet.IsVisible)
				sheet.OrderOut (this);
			if (s.Parent != null && s.Parent.IsVisible)
				s.Parent.MakeKeyWindow ();
		}

		/// <summary>The window a sheet is attached to.</summary>
		internal NSWindow SheetParent (NSWindow sheet) => sheets.LastOrDefault (x => x.Window == sheet)?.Parent;

		#endregion

		/// <summary>
		/// Flushes standard output and exits with code 0 at once, whereas AppKit's terminate: first
		/// asks the delegate through applicationShouldTerminate:.
		/// </summary>
		[Export ("terminate:")]
		void Terminate (NSObject sender)
		{
			Console.Out.Flush ();
			Environment.Exit (0);
		}
	}
}
