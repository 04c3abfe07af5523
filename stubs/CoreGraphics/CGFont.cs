// Stands in for CoreGraphics.CGFont of Xamarin.Mac. The Mac's Helvetica and system font are drawn
// with DejaVu Sans (regular, or bold for a name with "Bold").
using System;
using System.IO;
using SkiaSharp;

namespace CoreGraphics
{
	public class CGFont
	{
		internal readonly SKTypeface Typeface;

		CGFont (SKTypeface typeface)
		{
			Typeface = typeface;
		}

		/// <summary>
		/// Any name gives a font in this stub, DejaVu Sans or its bold when the name contains Bold,
		/// while Quartz gives null for a name it cannot find.
		/// </summary>
		public static CGFont CreateWithFontName (string name) => new CGFont (Fonts.Named (name));

		public int UnitsPerEm => Typeface.UnitsPerEm > 0 ? Typeface.UnitsPerEm : 2048;

		SKFontMetrics DesignMetrics {
			get {
				using (var f = new SKFont (Typeface, UnitsPerEm))
					return f.Metrics;
			}
		}

		/// <summary>Design units above the baseline.</summary>
		public int Ascent => (int)Math.Round (-DesignMetrics.Ascent);

		/// <summary>Design units below the baseline, negative.</summary>
		public int Descent => (int)Math.Round (-DesignMetrics.Descent);

		public int Leading => (int)Math.Round (DesignMetrics.Leading);
	}

	static class Fonts
	{
		static SKTypeface regular, bold;

		public static SKTypeface Named (string name) => Get (name != null && name.IndexOf ("Bold", StringComparison.OrdinalIgnoreCase) >= 0);

		public static SKTypeface Get (bool isBold)
		{
			if (isBold)
				return bold ?? (bold = Load (SKFontStyle.Bold, "DejaVuSans-Bold.ttf"));
			return regular ?? (regular = Load (SKFontStyle.Normal, "DejaVuSans.ttf"));
		}

		static SKTypeface Load (SKFontStyle style, string file)
		{
			foreach (var dir in new [] { "/usr/share/fonts/truetype/dejavu", "/usr/share/fonts/dejavu", "/usr/share/fonts/TTF" }) {
				var p = Path.Combine (dir, file);
				if (File.Exists (p))
					return SKTypeface.FromFile (p);
			}
			return SKTypeface.FromFamilyName ("DejaVu Sans", style) ?? SKTypeface.Default;
		}
	}

	public class CGDataProvider
	{
		internal readonly string File;

		public CGDataProvider (string file)
		{
			File = file;
		}
	}

	public enum CGColorRenderingIntent
	{
		Default = 0,
	}

	public enum CGLineCap
	{
		Butt = 0,
		Round = 1,
	}

	public enum CGLineJoin
	{
		Miter = 0,
		Round = 1,
	}

	public enum CGTextDrawingMode
	{
		Fill = 0,
		Invisible = 3,
	}

	public enum CGTextEncoding
	{
		MacRoman = 1,
	}
}
