/*
 * Starts the Cocoa application and, once launching finishes, loads a stored template circuit into
 * an editor inside a designer view, then fills the Insert menu with one submenu per element
 * category. Each insert item carries a rendered icon and, when chosen, hands its library element
 * to the current circuit document. The template loader and the dump property call each other, and
 * they share the template's path, its loaded simulator and a load-once flag. Static helpers turn
 * modifier flags into canvas keys and render circuit elements into double-resolution icons and
 * drag images.
 */
using System;
using Foundation;
using AppKit;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CrossGraphics;
using CrossGraphics.CoreGraphics;
using CoreGraphics;
using Circuit.Elements;
using System.IO;

namespace Circuit.Mac
{
    class MainClass
    {
        static void Main(string[] args)
        {
            // Init must run before Main so the AppKit bindings are ready when the delegate and
            // main menu are created.
            NSApplication.Init();
            NSApplication.Main(args);
        }
    }

    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        /// <summary>
        /// Holds the top-level Insert submenu items made by BuildInsertMenu, one per category.
        /// </summary>
        readonly List<NSMenuItem> insertMenus = new List<NSMenuItem>();

        public AppDelegate()
        {
        }

        private CirSim _newCircuit;
        /// <summary>
        /// Set at the start of loading, so OpenNewCircuitTemplate does its work at most once even
        /// when the load throws.
        /// </summary>
        private bool _openedNewCircuit = false;
        private string _newCircuitFilePath;

        public static bool ShowSelectedElementOnScope => false;
        public static bool ShowScopeWhenScopedElementSelected => false;

        public override void DidFinishLaunching(NSNotification notification)
        {
            // Each startup step is guarded on its own, so a failed template load still lets the
            // Insert menu be built.
            try
            {
                PopulateNewCircuitPreferences();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            try
            {
                BuildInsertMenu();
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Menu index i maps to category bit 1 &lt;&lt; i, so the order of menus decides the
        /// categories: with five menus, the first gets category 1 and the fifth gets 16.
        /// </summary>
        public static void CreateLibrary(Action<LibraryElement> action, bool setMenuImage, params NSMenu[] menus)
        {
            var vm = new AddElementViewModel(null, true, false, false, true, true);
            vm.TemplateCircuit.ShowPosts = false;
            for (var i = 0; i < menus.Length; i++)
            {
                var menu = menus[i];
                var elements = vm.GetElements((LibraryCategory)(1 << i));
                var j = 0;
                foreach (var e in elements)
                {
                    // Captures a per-iteration copy for the click handler.
                    var el = e;
                    var mi = new NSMenuItem(e.Name, (s, ev) =>
                    {
                        action(el);
                    });
                    
                    // A 25-point icon in a 40 by 30 canvas, pinned 2 points from the left because
                    // halign is negative.
                    mi.Image = MakeIcon(el.Element, 25, 40, 30, -2);

                    if (!string.IsNullOrEmpty(e.KeyEquivalent))
                    {
                        mi.KeyEquivalent = e.KeyEquivalent;
                        // An uppercase key equivalent gets the caps-lock modifier mask; lowercase
                        // keys get no modifier.
                        mi.KeyEquivalentModifierMask = char.IsUpper(e.KeyEquivalent[0]) ? NSEventModifierMask.AlphaShiftKeyMask : 0;
                    }

                    if (j == 0)
                    {
                        // Before the first element's item is added, its 31 by 31 icon replaces the
                        // image of the item already at index 0.
                        if (setMenuImage)
                            menu.ItemAt(0).Image = MakeIcon(el.Element, 31, 31, 28, 0);
                    }

                    menu.AddItem(mi);

                    j++;
                }
            }
        }

        private void BuildInsertMenu()
        {
            var app = NSApplication.SharedApplication;
            var mainMenu = app.Menu;
            var insert = mainMenu.ItemWithTitle("Insert");

            var menus = new List<NSMenu>();

            Action<string> createTopMenu = title =>
            {
                var mi = new NSMenuItem(title);
                insertMenus.Add(mi);
                var miMenu = new NSMenu(title);
                mi.Submenu = miMenu;
                insert.Submenu.AddItem(mi);
                menus.Add(miMenu);
            };

            // The creation order here must match the category bit order used by CreateLibrary.
            createTopMenu("Sources");
            createTopMenu("Analog");
            createTopMenu("Silicon");
            createTopMenu("Digital");
            createTopMenu("Circuit");

            CreateLibrary(HandleAddLibraryElement, false, menus.ToArray());
        }

        void HandleAddLibraryElement(LibraryElement elm)
        {
            try
            {
                // If there is no current CircuitDocument, the chosen element is ignored.
                var dc = NSDocumentController.SharedDocumentController;
                if (dc == null)
                    return;
                if (!(dc.CurrentDocument is CircuitDocument cd))
                    return;
                cd.HandleLibraryElement(elm);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public string NewCircuitDump
        {
            get
            {
                try
                {
                    // Loading sets the file path first. If the path was never set or the file is
                    // missing, this returns an empty dump.
                    OpenNewCircuitTemplate();
                    return File.Exists(_newCircuitFilePath) ? File.ReadAllText(_newCircuitFilePath) : "";
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return "";
                }
            }
        }

        private  void OpenNewCircuitTemplate()
        {
            // The flag is set before the path is known, so when this method reads NewCircuitDump,
            // the nested call returns at once instead of recursing.
            if (_openedNewCircuit)
                return;

            ICircuitRepository newCircuitRepo;
            var initialCircuit = "";
            try
            {
                _openedNewCircuit = true;

                var dirs = NSSearchPath.GetDirectories(NSSearchPathDirectory.ApplicationSupportDirectory, NSSearchPathDomain.User, true);
                var docsDirectory = Path.Combine(dirs[0], "iCircuit");
                if (!Directory.Exists(docsDirectory))
                    Directory.CreateDirectory(docsDirectory);

                _newCircuitFilePath = System.IO.Path.Combine(docsDirectory, "NewCircuit.cir");
                // Reads the saved template through the property. On first run no file exists yet,
                // so the text is empty.
                initialCircuit = NewCircuitDump;

                newCircuitRepo = new FileRepository(_newCircuitFilePath, initialCircuit);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // If setup fails, the simulator gets a repository that does not store to a file,
                // and initialCircuit keeps whatever was read before the failure.
                newCircuitRepo = new NoCircuitRepo();
            }

            _newCircuit = new CirSim(newCircuitRepo);
            _newCircuit.ReadDump(initialCircuit, false, false);
        }

        private void PopulateNewCircuitPreferences()
        {
            // Makes sure _newCircuit exists before its edit values are read.
            OpenNewCircuitTemplate();

            var circuitEdits = _newCircuit.GetEditValues(false);
            var editor = new Editor(circuitEdits, null);
            CGRect newCircuitFrame = NewCircuitView.Bounds;
            // The editor fills the outlet's full width and height from y = 0 and resizes with it.
            editor.Frame = new CGRect(
                newCircuitFrame.Left,
                0,
                newCircuitFrame.Width,
                newCircuitFrame.Height);

            editor.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
            editor.PerformLayout();
            NewCircuitView.AddSubview(editor);
        }

        /// <summary>
        /// Selector exposed to Objective-C so a menu item or button in the interface can trigger
        /// this action.
        /// </summary>
        [Export("showOnlineExampleCircuits:")]
        public void ShowOnlineExampleCircuits(NSObject sender)
        {
            try
            {
                // Opens a fixed web page of example circuits with the system's default handler.
                NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl("http://schematics-site.example/examples"));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        #region Keys

        public static CanvasKeys GetActiveKeys(NSEvent theEvent)
        {
            // Only Command and Shift are mapped. For example, Command+Shift gives Command | Shift,
            // and Option alone gives None.
            var f = theEvent.ModifierFlags;
            var b = CanvasKeys.None;
            if (f.HasFlag(NSEventModifierMask.CommandKeyMask))
            {
                b = CanvasKeys.Command;
            }
            if (f.HasFlag(NSEventModifierMask.ShiftKeyMask))
            {
                b |= CanvasKeys.Shift;
            }
            return b;
        }

        static double FindLastDocumentScale()
        {
            // Falls back to a scale of 1 when the current document is missing or is not a
            // CircuitDocument.
            if (!(NSDocumentController.SharedDocumentController.CurrentDocument is CircuitDocument cd))
                return 1;

            return cd.EditorZoomScale;
        }
        #endregion

        #region Icons
        /// <summary>
        /// The element at its own size, with the hot spot at point1, where InsertElementClone puts
        /// the new element.
        /// </summary>
        public static NSImage MakeDragImage(CircuitElm elm, out CGPoint hotSpot)
        {
            var r = elm.boundingBox;
            // For a box at (100, 50) and point1 at (110, 70), the hot spot is (10, 20).
            hotSpot = new CGPoint(elm.point1.X - r.X, elm.point1.Y - r.Y);
            // maxDim equals the larger side, so the scale is 1 and the image matches the element's
            // own size.
            return MakeIcon(elm, Math.Max(r.Width, r.Height), r.Width, r.Height, 0);
        }

        public static NSImage MakeIcon(CircuitElm elm, int maxDim, int width, int height, int halign)
        {
            var r = elm.boundingBox;
            // Scales the longer side of the bounding box to maxDim. For an 80 by 40 box with
            // maxDim 25, the scale is 0.3125, so sw is 25 and sh is 12.
            var scale = 1f;
            if (r.Width < r.Height)
            {
                scale = (float)maxDim / (float)r.Height;
            }
            else
            {
                scale = (float)maxDim / (float)r.Width;
            }
            var sw = (int)(r.Width * scale);
            var sh = (int)(r.Height * scale);

            // Centres by default. With width 40 and sw 25, lm is 7. A negative halign sets the
            // left margin to |halign|, and a positive one sets the right margin. With height 30,
            // tm is (30 - 12) / 2 = 9.
            var lm = (width - sw) / 2;
            if (halign < 0)
                lm = Math.Abs(halign);
            if (halign > 0)
                lm = width - sw - Math.Abs(halign);
            var tm = (height - sh) / 2;

            // The bitmap is twice the point size in pixels, using 4 bytes per pixel for the row
            // stride, so the icon stays sharp on Retina screens.
            using (var ctx = new CGBitmapContext(IntPtr.Zero, width * 2, height * 2, 8, width * 2 * 4, CGColorSpace.CreateDeviceRGB(), CGBitmapFlags.PremultipliedFirst))
            {
                ctx.SaveState();
                ctx.ScaleCTM(2, 2);

                // Moves to the bottom of the target area and flips y, so the element draws
                // top-down. The box origin (r.X, r.Y) lands at (lm, tm) from the top.
                ctx.TranslateCTM(lm, sh + tm);
                ctx.ScaleCTM(1, -1);

                ctx.ScaleCTM(scale, scale);
                ctx.TranslateCTM(-r.X, -r.Y);

                var g = new CoreGraphicsGraphics(ctx, flipped: true);
                elm.Draw(g, 0, true, true, true);
                ctx.RestoreState();
                using (var im = ctx.ToImage())
                {
                    // The double-size bitmap is wrapped as an image of width by height points.
                    return new NSImage(im, new CGSize(width, height));
                }
            }
        }
        #endregion

        [Outlet]
        NSView NewCircuitView { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (NewCircuitView != null)
            {
                // Disposes the outlet's native view and clears the reference so it is not used
                // afterwards.
                NewCircuitView.Dispose();
                NewCircuitView = null;
            }
        }
    }
}
