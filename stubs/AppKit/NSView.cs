// Stands in for AppKit.NSResponder and NSView of Xamarin.Mac: the view tree, its geometry (frame,
// bounds, flipping, autoresizing), conversions to and from window coordinates, and the hooks that
// AppKit calls (DrawRect, mouse events, cursor rects).
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSResponder : NSObject
	{
		internal NSResponder () { }
		internal NSResponder (IntPtr handle) : base (handle) { }

		internal virtual NSResponder NextResponder { get; set; }

		public virtual bool AcceptsFirstResponder () => false;
		public virtual bool BecomeFirstResponder () => true;

		public virtual void MouseDown (NSEvent theEvent) => NextResponder?.MouseDown (theEvent);
		public virtual void MouseDragged (NSEvent theEvent) => NextResponder?.MouseDragged (theEvent);
		public virtual void MouseUp (NSEvent theEvent) => NextResponder?.MouseUp (theEvent);
		public virtual void MagnifyWithEvent (NSEvent theEvent) => NextResponder?.MagnifyWithEvent (theEvent);
	}

	[Register ("NSView")]
	public class NSView : NSResponder
	{
		readonly List<NSView> subviews = new List<NSView> ();
		CGRect frame, bounds;
		NSView superview;
		internal NSWindow window;

		public NSView () { }
		public NSView (IntPtr handle) : base (handle) { }
		/// <summary>
		/// The coder is ignored, so nothing is decoded from it, unlike AppKit, whose initWithCoder:
		/// reads the view's state from the archive.
		/// </summary>
		public NSView (NSCoder coder) { }
		public NSView (CGRect frameRect) { Frame = frameRect; }

		public virtual CGRect Frame {
			get { return frame; }
			set {
				var old = frame.Size;
				var oldBounds = bounds.Size;
				frame = value;
				// Bounds keep their scale to the frame.
				bounds.Width = old.Width != 0 ? bounds.Width * value.Width / old.Width : value.Width;
				bounds.Height = old.Height != 0 ? bounds.Height * value.Height / old.Height : value.Height;
				if (AutoresizesSubviews && (bounds.Width != oldBounds.Width || bounds.Height != oldBounds.Height))
					ResizeSubviewsWithOldSize (oldBounds);
			}
		}

		public virtual CGRect Bounds {
			get { return bounds; }
			set { bounds = value; }
		}

		public NSView Superview => superview;

		public NSView[] Subviews => subviews.ToArray ();

		public NSWindow Window => window ?? superview?.Window;

		internal override NSResponder NextResponder {
			get { return base.NextResponder ?? (NSResponder)superview ?? window; }
			set { base.NextResponder = value; }
		}

		public virtual bool IsFlipped => false;
		public virtual bool IsOpaque => false;

		public bool Hidden { get; set; }

		public nfloat AlphaValue { get; set; } = 1;

		/// <summary>AppKit's animation proxy; the stand-in applies changes at once.</summary>
		public NSObject Animator => this;

		public NSViewResizingMask AutoresizingMask { get; set; }

		internal bool AutoresizesSubviews { get; set; } = true;

		public virtual void AddSubview (NSView aView)
		{
			aView.RemoveFromSuperview ();
			subviews.Add (aView);
			aView.superview = this;
		}

		public void RemoveFromSuperview ()
		{
			if (superview != null) {
				var w = Window;
				superview.subviews.Remove (this);
				superview = null;
				if (w != null && w.FirstResponder is NSView fr && (fr == this || fr.IsDescendantOf (this)))
					w.MakeFirstResponder (null);
			}
		}

		internal bool IsDescendantOf (NSView view)
		{
			for (var v = this; v != null; v = v.superview)
				if (v == view)
					return true;
			return false;
		}

		public virtual void DrawRect (CGRect dirtyRect)
		{
		}

		/// <summary>The part of the bounds marked as needing display (empty when none is).</summary>
		internal CGRect NeedsDisplayRect;

		/// <summary>Marks the rect to be drawn before the next event (see ViewDrawing.DisplayMarked).</summary>
		public void SetNeedsDisplayInRect (CGRect invalidRect)
		{
			lock (ViewDrawing.Marked)
				NeedsDisplayRect = ViewDrawing.Marked.Add (this) ? invalidRect : CGRect.Union (NeedsDisplayRect, invalidRect);
		}

		internal string[] DraggedTypes { get; private set; } = new string[0];

		public void RegisterForDraggedTypes (string[] newTypes)
		{
			DraggedTypes = newTypes;
		}

		public virtual NSDragOperation DraggingEntered (NSDraggingInfo sender) => NSDragOperation.None;
		public virtual void DraggingExited (NSDraggingInfo sender) { }
		public virtual NSDragOperation DraggingUpdated (NSDraggingInfo sender) => NSDragOperation.None;
		public virtual bool PerformDragOperation (NSDraggingInfo sender) => false;

		public virtual void ResetCursorRects ()
		{
		}

		/// <summary>The stand-in shows no mouse cursor, so the rect is not kept.</summary>
		public void AddCursorRect (CGRect aRect, NSCursor aCursor)
		{
		}

		#region Geometry

		/// <summary>Maps this view's bounds coordinates to its superview's (or the window's).</summary>
		internal CGAffineTransform ToSuperview ()
		{
			var sx = bounds.Width != 0 ? frame.Width / bounds.Width : (nfloat)1;
			var sy = bounds.Height != 0 ? frame.Height / bounds.Height : (nfloat)1;
			var superFlipped = superview != null && superview.IsFlipped;
			// A flipped view's y runs down from its top edge; the superview's y may run either way.
			var down = IsFlipped != superFlipped;
			var top = superFlipped ? frame.Y : frame.Y + frame.Height;
			var bottom = superFlipped ? frame.Y + frame.Height : frame.Y;
			nfloat ty, ys;
			if (!down) {
				ys = sy;
				ty = (IsFlipped ? top : bottom) - bounds.Y * sy;
			} else {
				ys = -sy;
				ty = (IsFlipped ? top : bottom) + bounds.Y * sy;
			}
			return new CGAffineTransform (sx, 0, 0, ys, frame.X - bounds.X * sx, ty);
		}

		/// <summary>Maps this view's bounds coordinates to window coordinates (origin bottom left).</summary>
		internal CGAffineTransform ToWindow ()
		{
			var t = ToSuperview ();
			for (var v = superview; v != null; v = v.superview)
				t = CGAffineTransform.Then (t, v.ToSuperview ());
			return t;
		}

		public CGPoint ConvertPointFromView (CGPoint aPoint, NSView aView)
		{
			var p = aView == null ? aPoint : aView.ToWindow ().Apply (aPoint);
			return ToWindow ().Inverted ().Apply (p);
		}

		public CGPoint ConvertPointFromBase (CGPoint aPoint) => ConvertPointFromView (aPoint, null);

		internal CGRect ConvertRectToView (CGRect aRect, NSView aView)
		{
			var r = ToWindow ().Apply (aRect);
			return aView == null ? r : aView.ToWindow ().Inverted ().Apply (r);
		}

		/// <summary>The part of the bounds that the superviews do not clip away.</summary>
		public CGRect VisibleRect ()
		{
			var r = ToWindow ().Apply (bounds);
			for (var v = superview; v != null; v = v.superview)
				r = CGRect.Intersect (r, v.ToWindow ().Apply (v.bounds));
			return r.Width <= 0 || r.Height <= 0 ? CGRect.Empty : ToWindow ().Inverted ().Apply (r);
		}

		public bool ScrollRectToVisible (CGRect aRect)
		{
			for (var v = superview; v != null; v = v.superview) {
				if (v is NSClipView clip)
					return clip.ScrollToShow (ConvertRectToView (aRect, clip));
			}
			return false;
		}

		/// <summary>AppKit's autoresizing: the flexible parts share the change of the superview's size.</summary>
		void ResizeSubviewsWithOldSize (CGSize oldSize)
		{
			var dw = bounds.Width - oldSize.Width;
			var dh = bounds.Height - oldSize.Height;
			foreach (var v in subviews.ToArray ()) {
				var m = v.AutoresizingMask;
				var f = v.frame;
				var nx = Count (m, NSViewResizingMask.MinXMargin, NSViewResizingMask.WidthSizable);
				if (nx > 0) {
					var share = dw / nx;
					if (m.HasFlag (NSViewResizingMask.MinXMargin)) f.X += share;
					if (m.HasFlag (NSViewResizingMask.WidthSizable)) f.Width += share;
				}
				// The origin's Y never moves here: MinYMargin is not counted and a MaxYMargin only
				// shrinks the height's share, whereas AppKit also moves a view whose bottom margin
				// is flexible.
				var ny = Count (m, NSViewResizingMask.HeightSizable, NSViewResizingMask.MaxYMargin);
				if (ny > 0 && m.HasFlag (NSViewResizingMask.HeightSizable))
					f.Height += dh / ny;
				if (f != v.frame)
					v.Frame = f;
			}
		}

		static int Count (NSViewResizingMask m, params NSViewResizingMask[] flags)
		{
			var n = 0;
			foreach (var f in flags)
				if (m.HasFlag (f))
					n++;
			return n;
		}

		/// <summary>The deepest visible view under a point given in the superview's coordinates.</summary>
		internal virtual NSView HitTest (CGPoint pointInSuperview)
		{
			if (Hidden)
				return null;
			var p = ToSuperview ().Inverted ().Apply (pointInSuperview);
			var b = bounds;
			if (!(p.X >= b.X && p.X < b.X + b.Width && p.Y >= b.Y && p.Y < b.Y + b.Height))
				return null;
			for (var i = subviews.Count - 1; i >= 0; i--) {
				var hit = subviews [i].HitTest (p);
				if (hit != null)
					return hit;
			}
			return this;
		}

		#endregion
	}

	public class NSClipView : NSView
	{
		public NSClipView () { AutoresizesSubviews = false; }

		internal NSView DocumentView {
			get { return Subviews.Length > 0 ? Subviews [0] : null; }
			set {
				DocumentView?.RemoveFromSuperview ();
				if (value != null)
					AddSubview (value);
			}
		}

		public override bool IsFlipped => DocumentView != null && DocumentView.IsFlipped;

		internal NSColor BackgroundColor { get; set; } = NSColor.White;

		public CGRect DocumentVisibleRect ()
		{
			var doc = DocumentView;
			if (doc == null)
				return Bounds;
			return CGRect.Intersect (ConvertRectToView (Bounds, doc), doc.Bounds);
		}

		/// <summary>Scrolls the least that shows the rect (given in this view's coordinates), within the document.</summary>
		internal bool ScrollToShow (CGRect r)
		{
			var b = Bounds;
			var o = b.Location;
			if (r.Right > b.Right) o.X = r.Right - b.Width;
			if (r.X < o.X) o.X = r.X;
			if (r.Bottom > b.Bottom) o.Y = r.Bottom - b.Height;
			if (r.Y < o.Y) o.Y = r.Y;
			var doc = DocumentView;
			if (doc != null) {
				var d = doc.Frame;
				o.X = (nfloat)Math.Max (d.X, Math.Min (o.X, d.Right - b.Width));
				o.Y = (nfloat)Math.Max (d.Y, Math.Min (o.Y, d.Bottom - b.Height));
			}
			var moved = o != b.Location;
			Bounds = new CGRect (o, b.Size);
			return moved;
		}
	}

	public class NSScrollView : NSView
	{
		readonly NSClipView clip = new NSClipView { AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable };

		public NSScrollView () { AddSubview (clip); }
		public NSScrollView (CGRect frameRect) { AddSubview (clip); Frame = frameRect; }

		public override CGRect Frame {
			get { return base.Frame; }
			set {
				base.Frame = value;
				clip.Frame = new CGRect (CGPoint.Empty, ContentSize);
			}
		}

		public NSView DocumentView {
			get { return clip.DocumentView; }
			set { clip.DocumentView = value; }
		}

		public NSColor BackgroundColor {
			get { return clip.BackgroundColor; }
			set { clip.BackgroundColor = value; }
		}

		/// <summary>
		/// Unlike AppKit, neither the border nor any scroller takes room, so the content size is
		/// the whole bounds size and the scroller and border properties below are only stored.
		/// </summary>
		public CGSize ContentSize => Bounds.Size;

		public NSBorderType BorderType { get; set; }
		public bool HasVerticalScroller { get; set; }
		public bool HasHorizontalScroller { get; set; }
		public bool AutohidesScrollers { get; set; }
	}

	public class NSSplitView : NSView
	{
		public NSSplitView () { }

		public override bool IsFlipped => true;

		const int DividerThickness = 1;

		/// <summary>
		/// Subviews are stacked top to bottom; the divider after subview dividerIndex moves to the
		/// position, within the room that subview and the next one share.
		/// </summary>
		public void SetPositionOfDivider (nfloat position, nint dividerIndex)
		{
			// Unlike AppKit, this lays subviews out only top to bottom with a one-point divider,
			// never side by side, and asks no delegate to constrain the position; e.g. a at Y 0
			// with height 100, b with height 50, position 120 gives a height 120 and b at Y 121
			// with height 30.
			var views = Subviews;
			var i = (int)dividerIndex;
			if (i < 0 || i + 1 >= views.Length)
				return;
			var a = views [i].Frame;
			var b = views [i + 1].Frame;
			var room = a.Height + b.Height;
			var h = (nfloat)Math.Max (0, Math.Min (position - a.Y, room));
			views [i].Frame = new CGRect (a.X, a.Y, a.Width, h);
			views [i + 1].Frame = new CGRect (b.X, a.Y + h + DividerThickness, b.Width, room - h);
		}
	}
}
