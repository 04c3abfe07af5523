/*
 * Hosts a running circuit simulation in a Mac view. Setting Circuit hooks the circuit's Analyzed,
 * Error and ThemeChanged events, starts a CircuitUpdater on it, and keeps a repeating timer that
 * asks for a redraw while the circuit runs. Mouse events become a single AppKitTouch that is
 * handed to the current InteractionMode. On mouse down the mode may hand over to an alternate
 * mode, and after a failed wiring gesture the view falls back to EditingMode. Drawing paints the
 * theme background, then the circuit, then any ghost or dragged elements, then the mode's overlay.
 * Zoom scales Frame while Bounds stays at the canvas size in pixels, so converted mouse points and
 * drawing stay in canvas units.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using CrossGraphics;
using CrossGraphics.AppKit;
using CrossGraphics.CoreGraphics;
using Foundation;

namespace Circuit.Mac
{
    [Register ("CircuitView")]
    public class CircuitView : NSView, ICircuitView
    {
        /// <summary>
        /// Built from the bundle's ResizeBackCursor image with its hot spot at (16,16). It is shown
        /// over the end points of selected elements.
        /// </summary>
        readonly static NSCursor ResizeCursor = new NSCursor (new NSImage(NSBundle.MainBundle.PathForImageResource("ResizeBackCursor")), NSColor.Black, NSColor.Clear, new CGPoint (16, 16));
        /// <summary>
        /// Shown over the posts of unselected elements, and across the whole view while in wiring
        /// mode.
        /// </summary>
        public static readonly NSCursor WiringCursor = NSCursor.CrosshairCursor;

        NSTimer _drawTimer;
        CirSim _circuit;
        CircuitUpdater _updater;
        /// <summary>
        /// When non-null, its elements are drawn fully opaque as a drag preview. A completed drop
        /// resets it to null.
        /// </summary>
        CirSim _draggingCircuit = null;

        /// <summary>
        /// Backing field for CurrentMode. Set it only through that property, so selection handlers
        /// are bound and unbound.
        /// </summary>
        InteractionMode __mode;

        /// <summary>
        /// Ratio of on-screen points to canvas pixels. The default 0.75 shows the canvas at three
        /// quarters size until the user zooms.
        /// </summary>
        nfloat _magnification = (nfloat)0.75;

        /// <summary>
        /// One touch object is reused from mouse down through drags to mouse up. It is null until
        /// the first click.
        /// </summary>
        AppKitTouch _activeTouch = null;

        public CircuitView (IntPtr handle) : base (handle)
        {
            Initialize ();
        }

        [Export ("initWithCoder:")]
        public CircuitView (NSCoder coder) : base (coder) {
            Initialize ();
        }

        public CircuitView ()
        {
            Initialize ();
        }

        /// <summary>
        /// Shared by all three constructors. It accepts string drags, which PerformDragOperation
        /// reads as a circuit dump, and starts the view in EditingMode.
        /// </summary>
        void Initialize ()
        {
            RegisterForDraggedTypes (new string[] {NSPasteboard.NSStringType});

            CurrentMode = new EditingMode (this);
        }

        public CirSim Circuit
        {
            get { return _circuit; }
            // Assigning the same circuit again does nothing. On a real change the old updater is
            // stopped and the old event handlers are removed before the new circuit is hooked up
            // and given its own running CircuitUpdater.
            set {
                if (value != _circuit) {

                    if (_updater != null) {
                        _updater.Stop ();
                        _updater = null;
                    }

                    if (_circuit != null) {
                        _circuit.Analyzed -= HandleAnalyzed;
                        _circuit.Error -= HandleStopped;
                        _circuit.ThemeChanged -= HandleThemeChanged;
                    }

                    _circuit = value;

                    if (_circuit != null) {
                        _circuit.Analyzed += HandleAnalyzed;
                        _circuit.Error += HandleStopped;
                        _circuit.ThemeChanged += HandleThemeChanged;

                        _updater = new CircuitUpdater (_circuit);
                        _updater.Run ();
                    }

                    // One redraw timer repaints every 0.1 s while a circuit is set and running; it
                    // survives later circuit changes and is let go when the circuit is cleared, as
                    // on closing the window.
                    if (_circuit == null) {
                        _drawTimer?.Invalidate ();
                        _drawTimer = null;
                    } else if (_drawTimer == null) {
                        _drawTimer = NSTimer.CreateRepeatingScheduledTimer (0.1, delegate {
                            if (_circuit != null && !_circuit.IsStopped){
                                SetNeedsDisplayInRect (Bounds);
                            }
                        });
                    }
                    // SetTheme and SetCanvasSize both cast up the superview chain. The view must
                    // therefore sit in an NSClipView inside an NSScrollView whenever a non-null
                    // circuit is assigned.
                    SetTheme ();
                    SetCanvasSize ();
                }
            }
        }

        /// <summary>
        /// Every drag over the view is offered as a copy, whatever its content.
        /// </summary>
        public override NSDragOperation DraggingEntered (NSDraggingInfo sender)
        {
            return NSDragOperation.Copy;
        }

        public override void DraggingExited (NSDraggingInfo sender)
        {
        }

        public override NSDragOperation DraggingUpdated (NSDraggingInfo sender)
        {
            return NSDragOperation.Copy;
        }

        /// <summary>
        /// Adds the dropped dump inside one BeginEdit/EndEdit pair named Add. Comparing element
        /// counts before and after ReadDump finds the new elements. Each new element is shifted so
        /// its point 0 lands on the snapped drop location, and the last one is merged into wires.
        /// </summary>
        public override bool PerformDragOperation (NSDraggingInfo sender)
        {
            try {
                _draggingCircuit = null;

                var pb = sender.DraggingPasteboard;

                Circuit.BeginEdit ("Add");
                var allElms = Circuit.GetAllElements ();
                Circuit.ReadDump (pb.GetStringForType (NSPasteboard.NSStringType), true, true);
                var newElms = Circuit.GetAllElements ();
                CircuitElm lastElement = null;
                // The indices from the old count onward are the dropped elements, since ReadDump
                // is expected to append them. Example: if point 0 is at (40,60) and the snapped
                // drop is (100,120), the element moves by (60,60). With nothing added, lastElement
                // stays null.
                for (int i = allElms.Count; i < newElms.Count; i++) {
                    lastElement = newElms[i];
                    var loc = lastElement.GetPoint (0);
                    // The converted drop point is in canvas units because Bounds is kept at canvas
                    // pixel size, and Snap aligns it to the circuit's grid.
                    var canvasLoc = Circuit.Snap (ConvertPointFromBase (sender.DraggingLocation).ToPointF ());
                    lastElement.Move (canvasLoc.X - loc.X, canvasLoc.Y - loc.Y);
                }
                Circuit.MergeElementIntoWires(lastElement);
                Circuit.EndEdit ();

                // A fresh EditingMode clears any armed add cursor and rebinds selection events.
                CurrentMode = new EditingMode (this);

                // Makes this window key again so keyboard input reaches it after the drop.
                Window.MakeKeyWindow ();
            } catch (Exception ex) {
                Log.Error (ex);
                // A failed drop puts the circuit back as it was and is reported as not done.
                Circuit?.CancelEdit ();
                return false;
            }

            return true;
        }

        public override bool AcceptsFirstResponder ()
        {
            return true;
        }

        /// <summary>
        /// Flipped so y grows downward, matching the canvas points taken from mouse events and the
        /// grid used by Snap.
        /// </summary>
        public override bool IsFlipped {
            get {
                return true;
            }
        }

        /// <summary>
        /// Opaque is valid because ReallyDrawRect fills the whole dirty rect before anything else,
        /// even when no circuit is set.
        /// </summary>
        public override bool IsOpaque {
            get {
                return true;
            }
        }

        public InteractionMode CurrentMode {
            get {
                return __mode;
            }
            // Unbinds the old mode, clears any pending add-element cursor, then binds the new
            // mode. That order keeps a replaced EditingMode from forwarding selection events.
            set {
                if (__mode != null) {
                    UnbindMode ();
                }
                __mode = value;
                addCursor = null;
                if (__mode != null) {
                    BindMode ();
                }
            }
        }

        /// <summary>
        /// Editing modes move elements in real time and forward their selection changes. Entering
        /// wiring mode clears the selection. Cursor rects are invalidated so ResetCursorRects picks
        /// cursors for the new mode.
        /// </summary>
        void BindMode ()
        {
            var em = __mode as EditingMode;
            if (em != null) {
                em.MoveInRealTime = true;
                em.SelectionChanged += HandleSelectionChanged;
            }
            if (Circuit != null && __mode is WiringMode) {
                Circuit.ClearSelection ();
            }
            if (Window != null) {
                Window.InvalidateCursorRectsForView (this);
            }
        }

        /// <summary>
        /// Undoes the subscription made in BindMode for the outgoing EditingMode.
        /// </summary>
        void UnbindMode ()
        {
            var em = __mode as EditingMode;
            if (em != null) {
                em.SelectionChanged -= HandleSelectionChanged;
            }
        }

        /// <summary>
        /// The empty default delegate lets HandleSelectionChanged raise the event without a null
        /// check.
        /// </summary>
        public event Action<List<CircuitElm>> SelectionChanged = delegate {};

        void HandleSelectionChanged (List<CircuitElm> sels)
        {
            SelectionChanged (sels);
        }

        public nfloat ZoomScale {
            get { return _magnification; }
        }

        /// <summary>
        /// Pinch gestures add their magnification delta to the zoom before passing the event on.
        /// </summary>
        public override void MagnifyWithEvent (NSEvent theEvent)
        {
            try {
                ChangeMagnification (theEvent.Magnification);
                base.MagnifyWithEvent (theEvent);
            } catch (Exception ex) {
                Log.Error (ex);
            }
        }

        /// <summary>
        /// Sets the zoom directly with no clamping, unlike ChangeMagnification.
        /// </summary>
        public void ForceMagnification (float mag)
        {
            _magnification = mag;
            SetCanvasSize ();
        }

        /// <summary>
        /// Adds dmag, then clamps the result to at most 5 and at least a third of the scale that
        /// fits the canvas in the superview. Example: a 900×600 frame and a 1800×1200 canvas give
        /// fit scales of 0.5, so the minimum is about 0.167, and 0.75 plus 0.3 becomes 1.05. The
        /// lower bound is applied last, so it wins if it exceeds 5.
        /// </summary>
        public void ChangeMagnification (nfloat dmag)
        {
            var viewRect = Superview.Frame;
            var viewSize = _circuit.CanvasSizeInPixels;
            var minScale = Math.Min ((viewRect.Width / viewSize.Width)/3, (viewRect.Height / viewSize.Height)/3);
            var maxMagnification = 5f;
            
            _magnification += dmag;
            _magnification = (nfloat)Math.Min (_magnification, maxMagnification);
            _magnification = (nfloat)Math.Max (_magnification, minScale);
            
            SetCanvasSize ();
        }

        /// <summary>
        /// Scales every component of a canvas rect by the current magnification.
        /// </summary>
        CGRect CircuitRectToViewRect (CGRect r)
        {
            return new CGRect (r.X * _magnification, r.Y * _magnification, r.Width * _magnification, r.Height * _magnification);
        }

        // used to indicate mode for next click
        NSCursor addCursor;

        /// <summary>
        /// A non-null value arms the next mouse down to add an element instead of reaching the
        /// mode. Setting it needs a non-null Window. The CurrentMode setter clears it.
        /// </summary>
        public NSCursor AddElementCursor {
            get {
                return addCursor;
            }
            set {
                addCursor = value;
                Window.InvalidateCursorRectsForView (this);
            }
        }

        /// <summary>
        /// Raised with the unsnapped canvas location of a mouse down made while an add cursor is
        /// armed.
        /// </summary>
        public event Action<CGPoint> AddElementFromMouse = delegate {};

        /// <summary>
        /// Cursors are chosen by priority: an armed add cursor over the whole view, then the
        /// crosshair over the whole view in wiring mode, otherwise per-element hot spots.
        /// </summary>
        public override void ResetCursorRects ()
        {
            try {
                base.ResetCursorRects ();

                if (addCursor != null) {
                    AddCursorRect (Bounds, addCursor);
                } else if (CurrentMode is WiringMode) {
                    AddCursorRect (Bounds, WiringCursor);
                } else {
                    // ep is the half-size of each square hot spot in canvas units, so each spot is
                    // 8×8. A point at (100,50) gives the rect (96,46,8,8).
                    const float ep = 4;
                    var allElms = _circuit.GetAllElements();
                    foreach (var elm in allElms) {
                        if (elm.Selected) {
                            // Selected elements get the resize cursor at point 0, and at point 1
                            // too when they are resizable.
                            var pointCount = elm.IsResizable ? 2 : 1;
                            for (int i = 0; i < pointCount; i++) {
                                var p = elm.GetPoint (i);
                                var rect = new CGRect ((nfloat)(p.X - ep), (nfloat)(p.Y - ep), (nfloat)(ep * 2), (nfloat)(ep * 2));
                                AddCursorRect (rect, ResizeCursor);
                            }
                        } else {
                            // Unselected elements get the wiring cursor over each of their posts.
                            var pointCount = elm.getPostCount ();
                            for (int i = 0; i < pointCount; i++) {
                                var p = elm.getPost (i);
                                var rect = new CGRect ((nfloat)(p.X - ep), (nfloat)(p.Y - ep), (nfloat)(ep * 2), (nfloat)(ep * 2));
                                AddCursorRect (rect, WiringCursor);
                            }
                        }
                    }

                    // When the app option is on, each unselected element with a highlight color
                    // gets a pointing hand over its bounding box. These rects are added after the
                    // post rects.
                    if (AppDelegate.ShowScopeWhenScopedElementSelected) {
                        foreach (var elm in allElms)
                        {            
                            if (elm.HighlightColor == null || elm.Selected) continue;
                            var rect = (CGRect)elm.boundingBox;
                            AddCursorRect (rect, NSCursor.PointingHandCursor);
                        }
                    }
                }
            } catch (Exception ex) {
                Log.Error (ex);
            }
        }

        /// <summary>
        /// Posts the work to the main thread, where AppKit view calls belong. After a circuit error
        /// it refreshes cursor rects and repaints.
        /// </summary>
        void HandleStopped (object sender, EventArgs e)
        {
            BeginInvokeOnMainThread (() => {
                if (Window != null) {
                    Window.InvalidateCursorRectsForView (this);
                }
                SetNeedsDisplayInRect (Bounds);
            });
        }

        /// <summary>
        /// Does the same as HandleStopped, and also resizes the canvas to pick up the current
        /// CanvasSizeInPixels.
        /// </summary>
        void HandleAnalyzed (object sender, EventArgs e)
        {
            BeginInvokeOnMainThread (() => {
                if (Window != null) {
                    Window.InvalidateCursorRectsForView (this);
                }
                SetNeedsDisplayInRect (Bounds);
                SetCanvasSize ();
            });
        }

        void HandleThemeChanged ()
        {
            BeginInvokeOnMainThread (() => {
                SetTheme ();
            });
        }

        /// <summary>
        /// Colors the enclosing scroll view with the theme background. The cast requires the
        /// superview's superview to be an NSScrollView.
        /// </summary>
        void SetTheme ()
        {
            if (_circuit != null) {
                var scrollView = (NSScrollView)((NSView)Superview).Superview;
                scrollView.BackgroundColor = _circuit.Theme.BackgroundColor.GetNSColor ();
            }
        }

        /// <summary>
        /// Frame is the canvas size times magnification while Bounds stays at the unscaled canvas
        /// size, so AppKit scales drawing and point conversion by the zoom. Example: a 1000×800
        /// canvas at 0.75 gives a 750×600 frame with 1000×800 bounds. The rect visible before
        /// resizing is scrolled back into view afterward.
        /// </summary>
        void SetCanvasSize ()
        {
            if (_circuit != null) {
                var vis = ((NSClipView)Superview).DocumentVisibleRect ();
                var pixs = _circuit.CanvasSizeInPixels;
                var size = new CGSize (pixs.Width, pixs.Height);
                size.Width *= _magnification;
                size.Height *= _magnification;
                Frame = new CGRect (0, 0, size.Width, size.Height);
                Bounds = new CGRect (CGPoint.Empty, new CGSize (pixs.Width, pixs.Height));
                ScrollRectToVisible (vis);
            }
        }

        /// <summary>
        /// Converts the window point into this view's bounds, which are in canvas units.
        /// </summary>
        CGPoint GetCanvasLocation (NSEvent theEvent)
        {
            var loc = theEvent.LocationInWindow;
            return ConvertPointFromView (loc, null);
        }

        public event EventHandler DoubleClicked = delegate {};

        CanvasKeys GetActiveKeys (NSEvent theEvent) {
            return AppDelegate.GetActiveKeys (theEvent);
        }

        /// <summary>
        /// True after a press that was spent on adding an element. The drags and mouse up that
        /// follow it are then ignored.
        /// </summary>
        bool mouseAddElement = false;

        /// <summary>
        /// Starts a fresh touch whose previous location equals its current one. An armed add cursor
        /// consumes the click. Otherwise the mode may first hand over to an alternate mode, and a
        /// second click raises DoubleClicked after the mode has seen the touch.
        /// </summary>
        public override void MouseDown (NSEvent theEvent)
        {
            try {
                _activeTouch = new AppKitTouch ();
                _activeTouch.TapCount = (int)theEvent.ClickCount;
                _activeTouch.CanvasLocation = GetCanvasLocation (theEvent).ToPointF();
                _activeTouch.CanvasPreviousLocation = _activeTouch.CanvasLocation;
                var touches = new CanvasTouch[] { _activeTouch };
                mouseAddElement = addCursor != null;
                if (mouseAddElement) {
                    AddElementFromMouse ((CGPoint)_activeTouch.CanvasLocation);
                    return;
                }

                var alt = CurrentMode.GetAlternateBeginMode(this, touches);
                if (alt != null) {
                    CurrentMode = alt;
                }
                CurrentMode.TouchesBegan (Circuit, touches, GetActiveKeys (theEvent));

                if (theEvent.ClickCount == 2) {
                    DoubleClicked (this, EventArgs.Empty);
                }

                base.MouseDown (theEvent);
            } catch (Exception ex) {
                Log.Error (ex);
            }
        }

        public override void MouseDragged(NSEvent theEvent)
        {
            try {
                if (mouseAddElement) return;
                if (_activeTouch != null) {
                    // The current location moves into previous before the new one is read, so the
                    // mode can work from the step between them.
                    _activeTouch.CanvasPreviousLocation = _activeTouch.CanvasLocation;
                    _activeTouch.CanvasLocation = GetCanvasLocation (theEvent).ToPointF();
                    CurrentMode.TouchesMoved (Circuit, new CanvasTouch[] { _activeTouch }, GetActiveKeys (theEvent));
                }
                base.MouseDragged (theEvent);
            } catch (Exception ex) {
                Log.Error (ex);
            }
        }

        /// <summary>
        /// Snapped canvas point of the last mouse up that reached a mode, set before the mode
        /// handles the touch.
        /// </summary>
        public CircuitPoint LastMouseUpCanvasLocation { get; private set; }

        public override void MouseUp (NSEvent theEvent)
        {
            try {
                if (mouseAddElement) return;
                if (_activeTouch != null) {
                    _activeTouch.CanvasPreviousLocation = _activeTouch.CanvasLocation;
                    _activeTouch.CanvasLocation = GetCanvasLocation (theEvent).ToPointF();
                    LastMouseUpCanvasLocation = Circuit.Snap (_activeTouch.CanvasLocation);
                    var touches = new CanvasTouch[] { _activeTouch };
                    var success = CurrentMode.TouchesEnded (Circuit, touches);

                    // If wiring mode reports failure, the view drops back to EditingMode. When no
                    // wire was made, the same touch is replayed as a begin and end in the new
                    // mode, so the click is handled as an editing click.
                    var current = CurrentMode as WiringMode;
                    if (!success && current != null) {
                        CurrentMode = new EditingMode (this);
                        if (!current.Wired) {
                            CurrentMode.TouchesBegan (Circuit, touches, GetActiveKeys (theEvent));
                            CurrentMode.TouchesEnded (Circuit, touches);
                        }
                    }
                }
                base.MouseUp (theEvent);
            } catch (Exception ex) {
                Log.Error (ex);
            }
        }

        /// <summary>
        /// Scrolls a 2×2 rect centered on (x,y) into view.
        /// </summary>
        void ScrollPointToVisible (float x, float y)
        {
            ScrollRectToVisible (new CGRect (x - 1, y - 1, 2, 2));
        }

        /// <summary>
        /// Exceptions are logged so a failing draw does not escape AppKit's drawing pass.
        /// </summary>
        public override void DrawRect (CGRect dirtyRect)
        {
            try {
                ReallyDrawRect (dirtyRect);
            } catch (Exception ex) {
                Log.Error (ex);
            }
        }

        void ReallyDrawRect (CGRect dirtyRect)
        {
            // Without a circuit the view is filled with the background of a new circuit's theme.
            var bgColor = (_circuit != null ? _circuit.Theme : new WhiteTheme ()).BackgroundColor.GetNSColor();
            bgColor.SetFill();
            NSGraphics.RectFill (dirtyRect);
            var currentContext = NSGraphicsContext.CurrentContext;
            // With no current graphics context, only the background fill is drawn.
            if (currentContext == null)
            {
                return;
            }
            var context = currentContext.GraphicsPort;

            var g = new CrossGraphics.CoreGraphics.CoreGraphicsGraphics (context, flipped: true);

            // Draws elements offset by pos at alpha a inside a save/restore pair. Selected is
            // cleared while each element draws and then restored, so previews never show
            // selection.
            Action<IEnumerable<CircuitElm>, CGPoint, float> drawGhostElms = delegate (IEnumerable<CircuitElm> elms, CGPoint pos, float a) {
                context.SaveState ();
                context.TranslateCTM (pos.X, pos.Y);
                context.SetAlpha ((nfloat)a);
                foreach (var elm in elms)
                {
                    var sel = elm.Selected;
                    elm.Selected = false;
                    elm.Draw (g, 0, true, true, true);
                    elm.Selected = sel;
                }
                context.RestoreState ();
            };
            
            if (_circuit != null) {

                _circuit.DrawBackground(g, drawGrid: false);
                
                // Voltage display is turned off while the circuit is stopped and restored right
                // after drawing, so the user's setting is left unchanged.
                var oldShowVoltage = _circuit.ShowVoltage;
                _circuit.ShowVoltage = _circuit.IsStopped ? false : oldShowVoltage;
                _circuit.Draw(g);
                _circuit.ShowVoltage = oldShowVoltage;
                
                if (_circuit.GhostElements != null) {
                    // Ghost elements are drawn half transparent at the circuit's ghost offset.
                    drawGhostElms (_circuit.GhostElements, (CGPoint)_circuit.GhostElementsOffset, 0.5f);
                }
                
                if (_draggingCircuit != null)
                {
                    var draggingElms = _draggingCircuit.GetAllElements ();
                    // The drag preview is shifted so the first element's point1 sits at the view
                    // origin. This indexing needs at least one element.
                    drawGhostElms (draggingElms, new CGPoint (-draggingElms[0].point1.X, -draggingElms[0].point1.Y), 1);
                }
                
                var mode = CurrentMode;
                // The mode overlay is drawn last, on top of everything else.
                mode.Draw (Circuit, g, 100);
            }
        }

        #region ICircuitView

        /// <summary>
        /// This view opens no subcircuits and always reports false.
        /// </summary>
        public bool OpenSubcircuit (string path)
        {
            return false;
        }

        public bool PointInName (CGPoint pt)
        {
            return false;
        }

        public void BeginEditingName()
        {
            
        }

        /// <summary>
        /// Both redraw requests repaint the whole bounds rather than a region.
        /// </summary>
        public void RedrawCircuit ()
        {
            SetNeedsDisplayInRect (Bounds);
        }

        public void RedrawInter ()
        {
            SetNeedsDisplayInRect (Bounds);
        }

        public void PopupElementEditor (CircuitElm circuitElm)
        {
            
        }

        public void OnSelectedElementChanged(CircuitElm selElm)
        {

        }

        public void ShowElementEditor (CircuitElm elm)
        {
            
        }

        public void ShowSelectionEditMenu (CanvasTouch selAreaTouch, bool touchingElement)
        {
            
        }

        public void HideSelectionEditMenu ()
        {
            
        }

        public void UpdateUI ()
        {
        }

        /// <summary>
        /// Reports the desktop idiom to shared code that branches on it.
        /// </summary>
        public UserInterfaceIdiom UserInterfaceIdiom {
            get {
                return global::Circuit.UserInterfaceIdiom.Desktop;
            }
        }
        #endregion
    }
}
