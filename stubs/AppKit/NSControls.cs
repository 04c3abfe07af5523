// Stands in for the AppKit controls of Xamarin.Mac that the program makes (NSControl, NSTextField,
// NSButton, NSPopUpButton, NSStepper, NSTextView, NSBox). They hold their values, send their
// action when used, and draw plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using SkiaSharp;

namespace AppKit
{
	public class NSCell : NSObject
	{
		internal NSCell () { }

		public NSControlSize ControlSize { get; set; }
	}

	public class NSControl : NSView
	{
		string stringValue = "";

		internal NSControl () { }

		public virtual string StringValue {
			get { return stringValue; }
			set { stringValue = value ?? ""; }
		}

		public virtual double DoubleValue {
			get { return double.TryParse (StringValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0; }
			set { StringValue = value.ToString (System.Globalization.CultureInfo.InvariantCulture); }
		}

		public nint IntValue => (nint)Math.Round (DoubleValue);

		public bool Enabled { get; set; } = true;
		public Selector Action { get; set; }
		public NSObject Target { get; set; }
		public NSFont Font { get; set; } = NSFont.SystemFontOfSize (NSFont.SystemFontSize);
		public NSTextAlignment Alignment { get; set; }
		public NSCell Cell { get; } = new NSCell ();

		/// <summary>Sends the action as a click or an edit does.</summary>
		internal void SendAction ()
		{
			if (Action != null)
				NSApplication.SharedApplication.SendAction (Action, Target, this);
		}

		/// <summary>Sets the control as the user would (the stand-in's sheet commands) and sends the action.</summary>
		internal virtual void SetValueFromUser (string value)
		{
			StringValue = value;
			SendAction ();
		}

		internal void DrawTitle (string text, CGRect r, NSTextAlignment align, SKColor color)
		{
			var ctx = NSGraphicsContext.CurrentContext?.GraphicsPort;
			ctx?.DrawText (text, Font, color, r, align);
		}
	}

	public class NSTextField : NSControl
	{
		public NSTextField () { }

		public bool Editable { get; set; } = true;
		public bool Selectable { get; set; } = true;
		public bool Bezeled { get; set; } = true;
		public bool DrawsBackground { get; set; } = true;

		public event EventHandler EditingEnded;

		public override bool AcceptsFirstResponder () => Editable;

		/// <summary>Typing ends with Return: the field ends editing and sends its action.</summary>
		internal override void SetValueFromUser (string value)
		{
			StringValue = value;
			EditingEnded?.Invoke (this, EventArgs.Empty);
			SendAction ();
		}

		public override void DrawRect (CGRect dirtyRect)
		{
			var ctx = NSGraphicsContext.CurrentContext?.GraphicsPort;
			if (ctx == null)
				return;
			var b = Bounds;
			if (DrawsBackground || Bezeled) {
				ctx.SetFillColor (SKColors.White);
				ctx.FillRect (b);
			}
			if (Bezeled) {
				ctx.SetStrokeColor (new SKColor (0xb0, 0xb0, 0xb0));
				ctx.StrokeRectInternal (b);
			}
			var inset = new CGRect (b.X + 3, b.Y, b.Width - 6, b.Height);
			DrawTitle (StringValue, inset, Alignment, Enabled ? SKColors.Black : SKColors.Gray);
		}
	}

	public class NSButton : NSControl
	{
		public NSButton () { }

		public string Title { get; set; } = "";
		public NSBezelStyle BezelStyle { get; set; }
		public NSCellStateValue State { get; set; }

		/// <summary>The button type as a nib sets it.</summary>
		internal NSButtonType ButtonType { get; set; }

		public void SetButtonType (NSButtonType aType)
		{
			ButtonType = aType;
		}

		/// <summary>
		/// Acts as soon as the mouse goes down, where AppKit tracks the mouse and acts only when it
		/// is released inside the button; here only a Switch button changes its state on a click.
		/// </summary>
		public override void MouseDown (NSEvent theEvent)
		{
			if (!Enabled)
				return;
			if (ButtonType == NSButtonType.Switch)
				State = State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			SendAction ();
		}

		internal override void SetValueFromUser (string value)
		{
			if (ButtonType == NSButtonType.Switch) {
				var v = value.Trim ().ToLowerInvariant ();
				State = v == "on" || v == "1" || v == "yes" || v == "true" ? NSCellStateValue.On : NSCellStateValue.Off;
			}
			SendAction ();
		}

		public override void DrawRect (CGRect dirtyRect)
		{
			var ctx = NSGraphicsContext.CurrentContext?.GraphicsPort;
			if (ctx == null)
				return;
			var b = Bounds;
			var color = Enabled ? SKColors.Black : SKColors.Gray;
			if (ButtonType == NSButtonType.Switch) {
				var s = (nfloat)12;
				var box = new CGRect (b.X + 2, b.Y + (b.Height - s) / 2, s, s);
				ctx.SetFillColor (SKColors.White);
				ctx.FillRect (box);
				ctx.SetStrokeColor (new SKColor (0x80, 0x80, 0x80));
				ctx.StrokeRectInternal (box);
				if (State == NSCellStateValue.On) {
					ctx.SetFillColor (new SKColor (0x30, 0x60, 0xd0));
					ctx.FillRect (new CGRect (box.X + 3, box.Y + 3, s - 6, s - 6));
				}
				DrawTitle (Title, new CGRect (b.X + s + 6, b.Y, b.Width - s - 6, b.Height), NSTextAlignment.Left, color);
			} else {
				ctx.SetFillColor (new SKColor (0xf4, 0xf4, 0xf4));
				ctx.FillRect (b);
				ctx.SetStrokeColor (new SKColor (0xa0, 0xa0, 0xa0));
				ctx.StrokeRectInternal (b);
				DrawTitle (Title, b, NSTextAlignment.Center, color);
			}
		}
	}

	public class NSPopUpButton : NSButton
	{
		NSMenu menu = new NSMenu ("");
		nint selected = -1;

		public NSPopUpButton () { }

		internal NSMenu Menu {
			get { return menu; }
			set {
				menu = value;
				selected = menu.Count > 0 ? 0 : -1;
			}
		}

		public void AddItem (string title)
		{
			menu.AddItem (new NSMenuItem (title));
			if (selected < 0)
				selected = 0;
		}

		public NSMenuItem LastItem => menu.ItemAt (menu.Count - 1);

		public NSMenuItem SelectedItem => menu.ItemAt (selected);

		public nint IndexOfSelectedItem => selected;

		public void SelectItem (nint index)
		{
			selected = index;
		}

		/// <summary>Chooses the item with that title (or that index) and sends the action.</summary>
		internal override void SetValueFromUser (string value)
		{
			var items = menu.Items;
			var i = Array.FindIndex (items, m => m.Title == value.Trim ());
			if (i < 0 && int.TryParse (value, out var n))
				i = n;
			if (i >= 0 && i < items.Length) {
				selected = i;
				// An item with its own handler or action sends that instead of the button's.
				if (!items [i].Click ())
					SendAction ();
			}
		}

		/// <summary>A click opens the menu: its items are listed, the next line of input is the one chosen.</summary>
		public override void MouseDown (NSEvent theEvent)
		{
			if (!Enabled)
				return;
			foreach (var item in menu.Items)
				Console.WriteLine (item.Title);
			NSApplication.SharedApplication.TakeNextLine (line => {
				if (line != null)
					SetValueFromUser (line);
			});
		}

		public override string StringValue {
			get { return SelectedItem?.Title ?? ""; }
			set { }
		}

		public override void DrawRect (CGRect dirtyRect)
		{
			var ctx = NSGraphicsContext.CurrentContext?.GraphicsPort;
			if (ctx == null)
				return;
			var b = Bounds;
			ctx.SetFillColor (SKColors.White);
			ctx.FillRect (b);
			ctx.SetStrokeColor (new SKColor (0xa0, 0xa0, 0xa0));
			ctx.StrokeRectInternal (b);
			DrawTitle ((SelectedItem?.Title ?? "") + " ▾", new CGRect (b.X + 4, b.Y, b.Width - 8, b.Height), NSTextAlignment.Left, Enabled ? SKColors.Black : SKColors.Gray);
		}
	}

	public class NSStepper : NSControl
	{
		public NSStepper () { }

		public double MinValue { get; set; }
		public double MaxValue { get; set; } = 59;
		public double Increment { get; set; } = 1;

		double value;

		public override double DoubleValue {
			get { return value; }
			// Stepping clamps the value at MinValue and MaxValue, where an AppKit stepper by
			// default wraps past either end to the other; this stub has no wrapping.
			set { this.value = Math.Max (MinValue, Math.Min (MaxValue, value)); }
		}

		public override string StringValue {
			get { return value.ToString (System.Globalization.CultureInfo.InvariantCulture); }
			set { DoubleValue = double.TryParse (value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0; }
		}

		/// <summary>A click on the upper half steps up, on the lower half down.</summary>
		public override void MouseDown (NSEvent theEvent)
		{
			var p = ConvertPointFromView (theEvent.LocationInWindow, null);
			var b = Bounds;
			var up = IsFlipped ? p.Y < b.Y + b.Height / 2 : p.Y >= b.Y + b.Height / 2;
			DoubleValue = value + (up ? Increment : -Increment);
			SendAction ();
		}

		public override void DrawRect (CGRect dirtyRect)
		{
			var ctx = NSGraphicsContext.CurrentContext?.GraphicsPort;
			if (ctx == null)
				return;
			var b = Bounds;
			ctx.SetFillColor (new SKColor (0xf4, 0xf4, 0xf4));
			ctx.FillRect (b);
			ctx.SetStrokeColor (new SKColor (0xa0, 0xa0, 0xa0));
			ctx.StrokeRectInternal (b);
		}
	}

	public class NSTextContainer : NSObject
	{
		internal NSTextContainer () { }

		public CGSize ContainerSize { get; set; }
		public bool WidthTracksTextView { get; set; } = true;
	}

	public class NSTextView : NSView
	{
		string text = "";

		public NSTextView (CGRect frameRect) : base (frameRect) { }

		public string Value {
			get { return text; }
			set { text = value ?? ""; }
		}

		public NSFont Font { get; set; } = NSFont.SystemFontOfSize (NSFont.SystemFontSize);
		public CGSize MinSize { get; set; }
		public CGSize MaxSize { get; set; }
		public bool VerticallyResizable { get; set; }
		public bool HorizontallyResizable { get; set; }
		public NSTextContainer TextContainer { get; } = new NSTextContainer ();

		public event EventHandler TextDidChange;

		public override bool IsFlipped => true;

		public override bool AcceptsFirstResponder () => true;

		/// <summary>Typed text replaces the text, as the user would edit it.</summary>
		internal void SetValueFromUser (string value)
		{
			Value = value.Replace ("\\n", "\n");
			TextDidChange?.Invoke (this, EventArgs.Empty);
		}

		/// <summary>Edit ▸ Paste: the pasteboard's text goes in at the end of the text.</summary>
		[Export ("paste:")]
		void Paste (NSObject sender)
		{
			// The pasted text always goes at the end, where AppKit puts it in place of the current
			// selection.
			Value = text + NSPasteboard.GeneralPasteboard.GetStringForType (NSPasteboard.NSStringType);
			TextDidChange?.Invoke (this, EventArgs.Empty);
		}

		public override void DrawRect (CGRect dirtyRect)
		{
			var ctx = NSGraphicsContext.CurrentContext?.GraphicsPort;
			if (ctx == null)
				return;
			ctx.SetFillColor (SKColors.White);
			ctx.FillRect (Bounds);
			var lh = Font.LineHeight;
			var y = (nfloat)2;
			foreach (var line in text.Split ('\n')) {
				ctx.DrawText (line, Font, SKColors.Black, new CGRect (3, y, Bounds.Width - 6, lh), NSTextAlignment.Left);
				y += lh;
			}
		}
	}

	public class NSBox : NSView
	{
		public NSBox () { }

		public NSBorderType BorderType { get; set; }
		public NSBoxType BoxType { get; set; }
		public NSColor BorderColor { get; set; } = NSColor.Black;

		/// <summary>
		/// BoxType is ignored here, and the whole bounds are filled with the border colour, where
		/// AppKit draws the box according to its type and uses that colour only for the border.
		/// </summary>
		public override void DrawRect (CGRect dirtyRect)
		{
			var ctx = NSGraphicsContext.CurrentContext?.GraphicsPort;
			if (ctx == null || BorderType == 0)
				return;
			ctx.SetFillColor (BorderColor.Color);
			ctx.FillRect (Bounds);
		}
	}
}
