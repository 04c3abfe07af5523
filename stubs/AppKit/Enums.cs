// Stands in for the AppKit enumerations of Xamarin.Mac that the program uses (same values).
using System;

namespace AppKit
{
	/// <summary>
	/// Only some members exist here; AppKit also defines MaxXMargin (4) and MinYMargin (8).
	/// </summary>
	[Flags]
	public enum NSViewResizingMask : ulong
	{
		NotSizable = 0,
		MinXMargin = 1,
		WidthSizable = 2,
		HeightSizable = 16,
		MaxYMargin = 32,
	}

	[Flags]
	public enum NSEventModifierMask : ulong
	{
		AlphaShiftKeyMask = 1 << 16,
		ShiftKeyMask = 1 << 17,
		CommandKeyMask = 1 << 20,
	}

	[Flags]
	public enum NSDragOperation : ulong
	{
		None = 0,
		Copy = 1,
	}

	public enum NSBorderType : ulong
	{
		LineBorder = 1,
		BezelBorder = 2,
	}

	public enum NSBoxType : ulong
	{
		NSBoxCustom = 4,
	}

	public enum NSTextAlignment : ulong
	{
		Left = 0,
		Right = 1,
		Center = 2,
	}

	public enum NSBezelStyle : ulong
	{
		RegularSquare = 2,
		ShadowlessSquare = 6,
	}

	public enum NSButtonType : ulong
	{
		Switch = 3,
	}

	public enum NSCellStateValue : long
	{
		Off = 0,
		On = 1,
	}

	public enum NSControlSize : ulong
	{
		Small = 1,
	}

	public enum NSPrintingPaginationMode : ulong
	{
		Fit = 1,
	}

	public enum NSDocumentChangeType : ulong
	{
		Done = 0,
	}

	public enum NSSaveOperationType : ulong
	{
		SaveAs = 1,
		SaveTo = 2,
	}
}
