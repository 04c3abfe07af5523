// Stands in for AppKit.NSSavePanel, NSOpenPanel, NSPrintOperation and NSPrintInfo of Xamarin.Mac.
// A panel takes its file path from the next line of input ("cancel" or the end of input cancels
// it); printing writes the view, fitted to the paper, to that path as a PDF.
using System;
using System.IO;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSSavePanel : NSObject
	{
		public NSSavePanel () { }

		public string[] AllowedFileTypes { get; set; }
		public string NameFieldLabel { get; set; }
		public bool AllowsOtherFileTypes { get; set; }
		public bool CanCreateDirectories { get; set; }
		public bool CanSelectHiddenExtension { get; set; }

		public NSUrl Url { get; private set; }

		public void BeginSheet (NSWindow window, Action<nint> onComplete)
		{
			RunForPath (path => {
				Url = NSUrl.FromFilename (path);
				onComplete (1);
			}, () => onComplete (0));
		}

		/// <summary>Hands the next line of input to the panel.</summary>
		internal static void RunForPath (Action<string> ok, Action cancel = null)
		{
			NSApplication.SharedApplication.TakeNextLine (line => {
				line = line?.Trim ();
				if (string.IsNullOrEmpty (line) || line == "cancel")
					cancel?.Invoke ();
				else
					ok (line);
			});
		}
	}

	public class NSOpenPanel : NSSavePanel
	{
		public NSOpenPanel () { }

		public bool AllowsMultipleSelection { get; set; }
		public bool CanChooseDirectories { get; set; }
		public bool CanChooseFiles { get; set; }
	}

	public class NSPrintInfo : NSObject
	{
		public CGSize PaperSize { get; set; } = new CGSize (612, 792);
		public NSPrintingPaginationMode HorizontalPagination { get; set; }
		public NSPrintingPaginationMode VerticalPagination { get; set; }
		public bool HorizontallyCentered { get; set; }
		public bool VerticallyCentered { get; set; }
		internal nfloat LeftMargin { get; set; } = 72;
		internal nfloat RightMargin { get; set; } = 72;
		internal nfloat TopMargin { get; set; } = 90;
		internal nfloat BottomMargin { get; set; } = 90;
	}

	public class NSPrintOperation : NSObject
	{
		NSView view;

		NSPrintOperation () { }

		public static NSPrintOperation FromView (NSView view, NSPrintInfo printInfo)
		{
			return new NSPrintOperation { view = view, PrintInfo = printInfo };
		}

		public NSPrintInfo PrintInfo { get; set; }

		/// <summary>One page: the view scaled down to the paper's printable area where it is too big.</summary>
		internal bool RunToFile (string path)
		{
			try {
				var info = PrintInfo;
				var paper = info.PaperSize;
				var aw = paper.Width - info.LeftMargin - info.RightMargin;
				var ah = paper.Height - info.TopMargin - info.BottomMargin;
				var f = view.Frame;
				double s = 1;
				if (info.HorizontalPagination == NSPrintingPaginationMode.Fit && f.Width > aw)
					s = Math.Min (s, aw / f.Width);
				if (info.VerticalPagination == NSPrintingPaginationMode.Fit && f.Height > ah)
					s = Math.Min (s, ah / f.Height);
				var x = info.HorizontallyCentered ? (paper.Width - f.Width * s) / 2 : info.LeftMargin;
				var y = info.VerticallyCentered ? (paper.Height - f.Height * s) / 2 : paper.Height - info.TopMargin - f.Height * s;
				using (var pdf = new CGContextPDF (NSUrl.FromFilename (path), new CGRect (CGPoint.Empty, paper))) {
					pdf.BeginPage (null);
					var toPage = CGAffineTransform.Then (CGAffineTransform.Translation (-f.X, -f.Y), CGAffineTransform.Scale (s, s));
					toPage = CGAffineTransform.Then (toPage, CGAffineTransform.Translation (x, y));
					ViewDrawing.DrawTree (view, pdf.Canvas, CGAffineTransform.Then (toPage, pdf.Base), null);
					pdf.EndPage ();
				}
				Console.WriteLine ("printed " + Path.GetFullPath (path));
				return true;
			} catch (Exception ex) {
				Console.Error.WriteLine ("Printing failed: " + ex.Message);
				return false;
			}
		}
	}
}
