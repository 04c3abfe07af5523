// Stands in for AppKit.NSDocument and NSDocumentController of Xamarin.Mac. The document class is
// the program's NSDocument subclass, made with its IntPtr constructor; opening reads the file
// with ReadFromData, then the window nib is loaded and WindowControllerDidLoadNib runs; saving
// writes GetAsData to the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	[Register ("NSDocument")]
	public class NSDocument : NSObject
	{
		internal const string DocumentType = "Circuit";
		readonly List<NSWindowController> windowControllers = new List<NSWindowController> ();
		NSUndoManager undoManager;
		static int untitledCount;
		string untitledName;

		public NSDocument (IntPtr handle) : base (handle) { }

		public NSUrl FileUrl { get; set; }

		public string DisplayName {
			get {
				if (FileUrl != null)
					return Path.GetFileNameWithoutExtension (FileUrl.Path);
				if (untitledName == null) {
					untitledCount++;
					untitledName = untitledCount == 1 ? "Untitled" : "Untitled " + untitledCount;
				}
				return untitledName;
			}
		}

		public NSUndoManager UndoManager => undoManager ?? (undoManager = new NSUndoManager ());

		public NSPrintInfo PrintInfo { get; set; } = new NSPrintInfo ();

		public NSWindow WindowForSheet => windowControllers.Select (c => c.Window).FirstOrDefault (w => w != null);

		public virtual string WindowNibName => null;

		public virtual void WindowControllerDidLoadNib (NSWindowController windowController)
		{
		}

		/// <summary>
		/// With no override this returns false and no error, where AppKit's default raises an
		/// exception, since a subclass must override a reading method.
		/// </summary>
		public virtual bool ReadFromData (NSData data, string typeName, out NSError outError)
		{
			outError = null;
			return false;
		}

		/// <summary>
		/// With no override this returns null and no error, where AppKit's default raises an
		/// exception, since a subclass must override a writing method.
		/// </summary>
		public virtual NSData GetAsData (string documentType, out NSError outError)
		{
			outError = null;
			return null;
		}

		/// <summary>
		/// Always gives an empty string unless a subclass overrides it, so SavePath adds no
		/// extension; AppKit gives the extension declared for the document type.
		/// </summary>
		public virtual string FileNameExtensionForSaveOperation (string typeName, NSSaveOperationType saveOperation)
		{
			return "";
		}

		/// <summary>The stand-in shows no edited state and asks nothing on closing, so the change is not kept.</summary>
		public void UpdateChangeCount (NSDocumentChangeType change)
		{
		}

		/// <summary>Loads the window nib with the document as its owner and shows the window.</summary>
		internal void MakeWindowControllers ()
		{
			var objects = Nib.Load (WindowNibName, this);
			var window = objects.OfType<NSWindow> ().FirstOrDefault ();
			var wc = new NSWindowController (window) { Document = this };
			windowControllers.Add (wc);
			WindowControllerDidLoadNib (wc);
			if (window != null) {
				window.MakeKeyAndOrderFront (this);
				if (window.InitialFirstResponder != null)
					window.MakeFirstResponder (window.InitialFirstResponder);
			}
		}

		internal void Close ()
		{
			foreach (var wc in windowControllers.ToArray ())
				if (wc.Window != null && wc.Window.IsVisible)
					wc.Window.OrderOut (this);
			windowControllers.Clear ();
			NSDocumentController.SharedDocumentController.RemoveDocument (this);
		}

		#region Saving

		internal bool WriteTo (string path)
		{
			var data = GetAsData (DocumentType, out var err);
			if (data == null) {
				Console.Error.WriteLine ("The document could not be saved: " + err);
				return false;
			}
			File.WriteAllBytes (path, data.Bytes);
			return true;
		}

		/// <summary>The save panel's path, with the type's extension added when it has none.</summary>
		string SavePath (string path, NSSaveOperationType op)
		{
			if (Path.GetExtension (path) == "") {
				var ext = FileNameExtensionForSaveOperation (DocumentType, op);
				if (!string.IsNullOrEmpty (ext))
					path += "." + ext;
			}
			return Path.GetFullPath (path);
		}

		[Export ("saveDocument:")]
		void SaveDocument (NSObject sender)
		{
			if (FileUrl == null) {
				SaveDocumentAs (sender);
				return;
			}
			WriteTo (FileUrl.Path);
		}

		[Export ("saveDocumentAs:")]
		void SaveDocumentAs (NSObject sender)
		{
			NSSavePanel.RunForPath (path => {
				path = SavePath (path, NSSaveOperationType.SaveAs);
				if (WriteTo (path))
					FileUrl = NSUrl.FromFilename (path);
			});
		}

		[Export ("saveDocumentTo:")]
		public virtual void SaveDocumentTo (NSObject sender)
		{
			NSSavePanel.RunForPath (path => WriteTo (SavePath (path, NSSaveOperationType.SaveTo)));
		}

		[Export ("renameDocument:")]
		public virtual void RenameDocument (NSObject sender)
		{
			NSSavePanel.RunForPath (path => {
				path = SavePath (path, NSSaveOperationType.SaveAs);
				var old = FileUrl?.Path;
				if (WriteTo (path)) {
					if (old != null && old != path)
						File.Delete (old);
					FileUrl = NSUrl.FromFilename (path);
				}
			});
		}

		#endregion

		#region Printing

		[Export ("printDocument:")]
		void PrintDocument (NSObject sender)
		{
			PrintDocument (new NSDictionary (), true, null, null, IntPtr.Zero);
		}

		public virtual void PrintDocument (NSDictionary printSettings, bool showPrintPanel, NSObject delegateObject, Selector didPrintSelector, IntPtr contextInfo)
		{
			// showPrintPanel is ignored: the panel step in RunModalPrintOperation, which takes a
			// file path from input, runs every time.
			var op = PrintOperation (printSettings, out var err);
			if (op != null)
				RunModalPrintOperation (op, delegateObject, didPrintSelector, contextInfo);
		}

		public virtual NSPrintOperation PrintOperation (NSDictionary printSettings, out NSError outError)
		{
			outError = null;
			return null;
		}

		public virtual bool ShouldChangePrintInfo (NSPrintInfo newPrintInfo)
		{
			return true;
		}

		/// <summary>The print panel prints to the PDF file whose path is on the next line.</summary>
		public void RunModalPrintOperation (NSPrintOperation printOperation, NSObject delegateObject, Selector didRunSelector, IntPtr contextInfo)
		{
			NSSavePanel.RunForPath (path => {
				var ok = printOperation.RunToFile (path);
				if (didRunSelector != null)
					Messaging.Send (delegateObject, didRunSelector.Name, printOperation, ok, contextInfo);
			}, () => {
				if (didRunSelector != null)
					Messaging.Send (delegateObject, didRunSelector.Name, printOperation, false, contextInfo);
			});
		}

		#endregion
	}

	[Register ("NSDocumentController")]
	public class NSDocumentController : NSObject
	{
		static NSDocumentController shared;
		readonly List<NSDocument> documents = new List<NSDocument> ();

		NSDocumentController () { }

		public static NSDocumentController SharedDocumentController => shared ?? (shared = new NSDocumentController ());

		/// <summary>The document of the key window (or of the window its sheet is on).</summary>
		public NSDocument CurrentDocument {
			get {
				var w = NSApplication.SharedApplication.KeyWindow;
				if (w == null)
					return null;
				w = NSApplication.SharedApplication.SheetParent (w) ?? w;
				return w.WindowController?.Document as NSDocument;
			}
		}

		/// <summary>The program's NSDocument subclass: the stand-in's Info.plist document class.</summary>
		static Type DocumentClass {
			get {
				var asm = Assembly.GetEntryAssembly ();
				return asm.GetTypes ().FirstOrDefault (t => t.IsSubclassOf (typeof (NSDocument)) && !t.IsAbstract);
			}
		}

		static NSDocument MakeDocument ()
		{
			return (NSDocument)Activator.CreateInstance (DocumentClass, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero }, null);
		}

		internal NSDocument OpenUntitledDocument ()
		{
			var doc = MakeDocument ();
			documents.Add (doc);
			doc.MakeWindowControllers ();
			return doc;
		}

		internal NSDocument OpenDocument (string path)
		{
			var full = Path.GetFullPath (path);
			var open = documents.FirstOrDefault (d => d.FileUrl != null && d.FileUrl.Path == full);
			if (open != null) {
				open.WindowForSheet?.MakeKeyAndOrderFront (this);
				return open;
			}
			if (!File.Exists (full)) {
				Console.Error.WriteLine ("The file \"" + path + "\" couldn't be opened because there is no such file.");
				return null;
			}
			var doc = MakeDocument ();
			doc.FileUrl = NSUrl.FromFilename (full);
			if (!doc.ReadFromData (NSData.FromFile (full), NSDocument.DocumentType, out var err)) {
				Console.Error.WriteLine ("The document \"" + Path.GetFileName (full) + "\" could not be opened. " + err);
				return null;
			}
			documents.Add (doc);
			doc.MakeWindowControllers ();
			return doc;
		}

		internal void RemoveDocument (NSDocument doc)
		{
			documents.Remove (doc);
		}

		[Export ("newDocument:")]
		void NewDocument (NSObject sender)
		{
			OpenUntitledDocument ();
		}

		[Export ("openDocument:")]
		void OpenDocument (NSObject sender)
		{
			NSSavePanel.RunForPath (path => OpenDocument (path));
		}
	}
}
