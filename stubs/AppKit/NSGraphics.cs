// Stands in for AppKit.NSColor, NSFont, NSImage, NSCursor, NSGraphicsContext and NSGraphics of
// Xamarin.Mac, drawn and measured with SkiaSharp.
using System;
using CoreGraphics;
using Foundation;
using SkiaSharp;

namespace AppKit
{
	public class NSColor : NSObject
	{
		internal readonly SKColor Color;

		internal NSColor (SKColor color)
		{
			Color = color;
		}

		public static NSColor Black { get; } = new NSColor (SKColors.Black);
		internal static NSColor White { get; } = new NSColor (SKColors.White);
		public static NSColor Clear { get; } = new NSColor (SKColors.Transparent);

		public static NSColor FromDeviceRgba (nfloat red, nfloat green, nfloat blue, nfloat alpha)
		{
			return new NSColor (new SKColor (CGContext.Byte (red), CGContext.Byte (green), CGContext.Byte (blue), CGContext.Byte (alpha)));
		}

		public static NSColor FromDeviceWhite (nfloat white, nfloat alpha) => new NSColor (CGContext.Gray (white, alpha));

		/// <summary>Sets the fill colour of the current graphics context.</summary>
		public void SetFill ()
		{
			NSGraphicsContext.CurrentContext?.GraphicsPort.SetFillColor (Color);
		}

		public void SetStroke ()
		{
			NSGraphicsContext.CurrentContext?.GraphicsPort.SetStrokeColor (Color);
		}
	}

	public class NSFont : NSObject
	{
		NSFont (nfloat size)
		{
			PointSize = size;
		}

		public static nfloat SystemFontSize => 13;

		public static NSFont SystemFontOfSize (nfloat fontSize) => new NSFont (fontSize);

		internal nfloat PointSize { get; }

		/// <summary>The system font: DejaVu Sans.</summary>
		internal SKTypeface Typeface => Fonts.Get (false);

		internal SKFont ToSKFont () => new SKFont (Typeface, (float)PointSize);

		internal nfloat LineHeight {
			get {
				using (var f = ToSKFont ())
					return f.Spacing;
			}
		}

		internal float Width (string text)
		{
			using (var p = new SKPaint { Typeface = Typeface, TextSize = (float)PointSize })
				return p.MeasureText (text ?? "");
		}

		internal CGSize Measure (string text) => new CGSize (Width (text), LineHeight);
	}

	public class NSImage : NSObject
	{
		internal readonly SKImage Image;

		public NSImage (string fileName)
		{
			if (fileName == null)
				throw new ArgumentNullException (nameof (fileName));
			Image = SKImage.FromEncodedData (fileName);
			Size = Image == null ? CGSize.Empty : new CGSize (Image.Width, Image.Height);
		}

		public NSImage (CGImage cgImage, CGSize size)
		{
			Image = cgImage.Image;
			Size = size;
		}

		internal CGSize Size { get; }
	}

	/// <summary>The stand-in shows no mouse cursor, so a cursor keeps nothing.</summary>
	public class NSCursor : NSObject
	{
		public NSCursor (NSImage newImage, CGPoint aPoint) { }

		public NSCursor (NSImage newImage, NSColor foregroundColor, NSColor backgroundColor, CGPoint hotSpot) { }

		NSCursor () { }

		public static NSCursor CrosshairCursor { get; } = new NSCursor ();
		public static NSCursor PointingHandCursor { get; } = new NSCursor ();
	}

	public class NSGraphicsContext : NSObject
	{
		[ThreadStatic]
		static NSGraphicsContext current;

		internal NSGraphicsContext (CGContext context)
		{
			GraphicsPort = context;
		}

		public static NSGraphicsContext CurrentContext {
			get { return current; }
			internal set { current = value; }
		}

		public CGContext GraphicsPort { get; }
	}

	public static class NSGraphics
	{
		/// <summary>Fills the rect with the current fill colour.</summary>
		public static void RectFill (CGRect aRect)
		{
			NSGraphicsContext.CurrentContext?.GraphicsPort.FillRect (aRect);
		}
	}
}
