// Stands in for AppKit.NSEvent of Xamarin.Mac: the mouse events the stand-in makes from its input.
using System;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSEvent : NSObject
	{
		internal NSEvent (NSEventType type, CGPoint locationInWindow, NSEventModifierMask modifierFlags, nint clickCount, NSWindow window)
		{
			Type = type;
			LocationInWindow = locationInWindow;
			ModifierFlags = modifierFlags;
			ClickCount = clickCount;
			Window = window;
		}

		internal NSEventType Type { get; }
		public CGPoint LocationInWindow { get; }
		public NSEventModifierMask ModifierFlags { get; }
		public nint ClickCount { get; }
		internal NSWindow Window { get; }
		public nfloat Magnification => 0;
	}
}
