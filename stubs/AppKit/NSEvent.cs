// Stands in for AppKit.NSEvent of Xamarin.Mac: the mouse events the stand-in makes from its input.
using System;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSEvent : NSObject
	{
		internal NSEvent (CGPoint locationInWindow, NSEventModifierMask modifierFlags, nint clickCount)
		{
			LocationInWindow = locationInWindow;
			ModifierFlags = modifierFlags;
			ClickCount = clickCount;
		}

		public CGPoint LocationInWindow { get; }
		public NSEventModifierMask ModifierFlags { get; }
		public nint ClickCount { get; }
		public nfloat Magnification => 0;
	}
}
