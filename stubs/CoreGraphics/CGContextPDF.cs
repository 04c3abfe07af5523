// Stands in for CoreGraphics.CGContextPDF of Xamarin.Mac: a PDF file written by SkiaSharp's PDF
// back end, one page a BeginPage/EndPage, each of the media box's size.
using System;
using System.IO;
using Foundation;
using SkiaSharp;

namespace CoreGraphics
{
	public class CGPDFPageInfo
	{
		CGPDFPageInfo () { }
	}

	public class CGContextPDF : CGContext
	{
		readonly Stream stream;
		readonly SKDocument document;
		readonly CGRect mediaBox;

		public CGContextPDF (NSUrl url, CGRect mediaBox)
			: base (null, FlipBase (mediaBox.Height))
		{
			this.mediaBox = mediaBox;
			stream = File.Create (url.Path);
			document = SKDocument.CreatePdf (stream);
		}

		public void BeginPage (CGPDFPageInfo info)
		{
			Canvas = document.BeginPage ((float)mediaBox.Width, (float)mediaBox.Height);
			// Quartz's page origin is the media box's.
			Base = CGAffineTransform.Then (CGAffineTransform.Translation (-mediaBox.X, -mediaBox.Y), FlipBase (mediaBox.Height));
		}

		public void EndPage ()
		{
			document.EndPage ();
			Canvas = null;
		}

		protected override void Dispose (bool disposing)
		{
			if (Canvas != null)
				EndPage ();
			document.Close ();
			document.Dispose ();
			stream.Dispose ();
			base.Dispose (disposing);
		}
	}
}
