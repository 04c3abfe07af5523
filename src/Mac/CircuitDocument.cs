using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using AppKit;
using Circuit;
using Circuit.Touch;
using CrossGraphics;
using CrossGraphics.AppKit;
using System.Drawing;
using System.ComponentModel;

namespace Circuit.Mac
{
	[Register ("CircuitDocument")]
	public class CircuitDocument : NSDocument
	{
		private CirSim _cirsim;
		private LibraryElement mouseLibElem;

		public CircuitDocument (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		bool modeInitd = false;

		string wireItem = "";
		string editItem = "";

		void Initialize ()
		{
			CirSim csim = null;
			try {
				csim = new CirSim (new NoCircuitRepo ()) {
					NewAudioPlayer = (f) => new Circuit.Touch.CoreAudioPlayer (f),
					NewAudioRecorder = (f) => new Circuit.Touch.CoreAudioRecorder (f),
				};
			} catch (Exception ex) {
				Log.Error ("INIT1 " + ex);
			}
			try {
				csim.ReadDump (((AppDelegate)NSApplication.SharedApplication.Delegate).NewCircuitDump, false, false);
			} catch (Exception ex) {
				Log.Error ("INIT2 " + ex);
			}
			_cirsim = csim;

			try {
				var folder = Path.Combine (NSSearchPath.GetDirectories (NSSearchPathDirectory.ApplicationSupportDirectory, NSSearchPathDomain.User, true) [0], "iCircuit");
				if (!Directory.Exists (folder)) {
					Directory.CreateDirectory (folder);
				}
				_cirsim.SubcircuitRepo = new TouchSubcircuitRepo (Path.Combine (folder, "Subcircuits.plist"));
			} catch (Exception ex) {
				Log.Error ("INIT3 " + ex);
			}

			#region repo

			try {
				_cirsim.Repository = new Repo (this);
				_cirsim.Error += new EventHandler<ErrorEventArgs> (HandleStopped);
			} catch (Exception ex) {
				Log.Error ("INIT4 " + ex);
			}
			#endregion
		}

		public CirSim Circuit {
			get {
				return _cirsim;
			}
		}

		private void HandleStopped (object sender, ErrorEventArgs e)
		{
			BeginInvokeOnMainThread(() => {
				UpdateSimulatorItem();
				if (!String.IsNullOrEmpty(e.Message)) {
					ErrorView.StringValue = e.Message;
					ErrorView.Hidden = false;
					((NSView)ErrorView.Animator).AlphaValue = 1;
					NSTimer.CreateScheduledTimer(3.33, delegate(NSTimer a) {
						((NSView)ErrorView.Animator).AlphaValue = 0;
					});
				}
				View.SetNeedsDisplayInRect(View.Bounds);
			});
		}

		public override void WindowControllerDidLoadNib (NSWindowController windowController)
		{
			base.WindowControllerDidLoadNib (windowController);

			try {
				windowController.ShouldCloseDocument = true;
				windowController.ShouldCascadeWindows = true;
				windowController.WindowFrameAutosaveName = DisplayName;
				windowController.Window.InitialFirstResponder = View;
			} catch (Exception ex) {
				Log.Error (ex);
			}
			try {
				View.Circuit = Circuit;
				View.AddElementFromMouse += HandleAddElement;
				View.SelectionChanged += HandleSelectionChanged;
			} catch (Exception ex) {
				Log.Error (ex);
			}
			try {

				BindScope (Circuit.EnsureScope ());
				if (_numPermanentTracks == 0) {
					var splitView = ((NSSplitView)BigScopeView.Superview);
					splitView.SetPositionOfDivider (splitView.Frame.Height, 0);
				}

				Circuit.ScopeListChanged += HandleScopeListChanged;
			} catch (Exception ex) {
				Log.Error (ex);
			}
			try {
				CreateLibrary ();
			} catch (Exception ex) {
				Log.Error (ex);
			}
			try {
				Inspector.SelectionChanged (InspectorController.Mode.Circuit, Circuit, Circuit.ActiveScope, new List<CircuitElm> ());
			} catch (Exception ex) {
				Log.Error (ex);
			}
			try {
				_simPauseImage = new NSImage (NSBundle.MainBundle.PathForImageResource ("av_pause"));
				_simRunImage = new NSImage (NSBundle.MainBundle.PathForImageResource ("av_play"));
				PowerItem.Action = new Selector ("toggleSimulator:");
				UpdateSimulatorItem ();
				ShowMode ();
			} catch (Exception ex) {
				Log.Error (ex);
			}
			try {
				SetPageSize();
			} catch (Exception ex) {
				Log.Error (ex);
			}
		}

        void UnbindDocument ()
		{
			Circuit.ScopeListChanged -= HandleScopeListChanged;
		}

		void CreateLibrary ()
		{
			AppDelegate.CreateLibrary (HandleLibraryElement, true, BasicLibraryMenu, AnalogLibraryMenu, SiliconLibraryMenu, DigitalLibraryMenu, CircuitLibraryMenu);
		}

		void HandleScopeListChanged (object sender, EventArgs e)
		{
			BindScope (Circuit.ActiveScope);
		}

		public void HandleLibraryElement (LibraryElement elem)
		{
			elem.Element.Circuit.Theme = Circuit.Theme;
			var hp = default (CGPoint);
			var img = AppDelegate.MakeDragImage (elem.Element, out hp);
			View.AddElementCursor = new NSCursor (img, hp);
			mouseLibElem = elem;
		}

		static CircuitPoint CircuitPointFrom (CGPoint point)
		{
			return new CircuitPoint ((float)point.X, (float)point.Y);
		}


		void HandleAddElement (CGPoint location)
		{
			var editElem = mouseLibElem;
			mouseLibElem = null;
			View.AddElementCursor = null;
			Circuit.BeginEdit ("Add " + editElem.Name);
			Circuit.InsertElementClone (editElem.Element, CircuitPointFrom (location));
			Circuit.EndEdit ();
		}

		void HandleSelectionChanged (List<CircuitElm> selElements)
		{
			var selElm = selElements.FirstOrDefault ();
			if (selElm != null && selElm.HighlightColor != null && AppDelegate.ShowScopeWhenScopedElementSelected) {
				ShowScope ();
			}
			Inspector.SelectionChanged (selElements.Count != 1 ? InspectorController.Mode.Circuit : InspectorController.Mode.Element, Circuit, Circuit.ActiveScope, selElements);

			View.Window.InvalidateCursorRectsForView (View);
            if (AppDelegate.ShowSelectedElementOnScope) {
                ShowSelectedElementOnScope();
            }

		}

        void ShowSelectedElementOnScope()
        {
            var sels = Circuit.GetSelectedElements();
            var s = Circuit.ActiveScope;
            if (s != null) {
                if (sels != null && sels.Count == 1) {
                    // Show the selected element
                    s.SetSelectedElementTracks(sels [0]);
                } else {
                    s.CleanoutAutoAddedTracks();
                }
            }
        }

		public double EditorZoomScale {
			get {
				return View == null ? 1f : View.ZoomScale;
			}
		}

		[Export ("windowWillClose:")]
		public void WindowWillClose (NSNotification note)
		{
			View.Circuit = null;
		}

		class PrintView : NSView {

			public CirSim _circuit;

			public CGPoint Offset;

			public PrintView ()
			{
			}

			public override bool IsOpaque
			{
				get { return true; }
			}

			public override bool IsFlipped
			{
				get { return true; }
			}

			public override void DrawRect (CoreGraphics.CGRect dirtyRect)
			{
				try {
					var ctx = NSGraphicsContext.CurrentContext;
					if (ctx == null) {
						return;
					}
					var g = ctx.GraphicsPort;
					g.ScaleCTM (CanvasToRealScale, CanvasToRealScale);
					g.TranslateCTM (-Offset.X, -Offset.Y);

					var bgcolor = _circuit.Theme.BackgroundColor.GetNSColor ();
					bgcolor.SetFill ();
					g.FillRect (dirtyRect);

					var grap = new CrossGraphics.CoreGraphics.CoreGraphicsGraphics (g, true);
					_circuit.Draw (grap);
				} catch (Exception e) {
					Log.Error (e);
				}
			}
		}

		CircuitDocument.PrintView _pview;
		NSPrintOperation _op;
		const float CanvasToRealScale = 0.5625f;

		public override void PrintDocument (NSDictionary printSettings, bool showPrintPanel, NSObject delegateObject, Selector didPrintSelector, nint contextInfo)
		{
			try {
				NSError err;
				var op = PrintOperation (new NSMutableDictionary (), out err);
				RunModalPrintOperation (op, this, new Selector ("didRun"), contextInfo);
			} catch (Exception e) {
				Log.Error (e);
			}
		}

		[Export ("didRun")]
		void DidRun ()
		{
		}

        void SetPageSize()
        {
			var size = _cirsim.CanvasSizeInPixels;
			var paperSize = new CGSize(size.Width * CanvasToRealScale, size.Height * CanvasToRealScale);
			PrintInfo.PaperSize = paperSize;
        }

		public override bool ShouldChangePrintInfo(NSPrintInfo newPrintInfo)
		{
			try 
			{
				SetPageSize();
			} catch(Exception e) {
				Log.Error(e);
			}

			return true;
		}

		public override AppKit.NSPrintOperation PrintOperation (NSDictionary printSettings, out NSError outError)
		{
			try {
				var bounds = Circuit.CircuitBoundingBox;

				// Could add an option to print in black and white, but think white is nicer, so just hard coding white theme here.
				var circuit = new CirSim (new NoCircuitRepo  ());

                circuit.ReadDump (_cirsim.DumpCircuit (), false, true);
                circuit.ShowDots = false;
                circuit.Theme = new WhiteTheme();
                circuit.ShowVoltage = false;
                circuit.Update (false);

				_pview = new CircuitDocument.PrintView() { _circuit = circuit };
				_pview.Frame = new CoreGraphics.CGRect(0, 0, (nfloat)(bounds.Width * CanvasToRealScale), (nfloat)(bounds.Height *  CanvasToRealScale));
				_pview.Offset = (CGPoint)bounds.Location;

				_op = NSPrintOperation.FromView (_pview, PrintInfo);
				_op.PrintInfo.HorizontalPagination = NSPrintingPaginationMode.Fit;
				_op.PrintInfo.VerticalPagination = NSPrintingPaginationMode.Fit;

				_op.PrintInfo.HorizontallyCentered = true;
				_op.PrintInfo.VerticallyCentered = true;

				outError = default(NSError);

				return _op;
			} catch (Exception e) {
				Log.Error (e);
				outError = new NSError (new NSString ("iCircuit"), 600);
				return null;
			}
		}

		[Export("setDump:")]
		public void SetDump(NSObject obj)
		{
			try {	
				var dump = obj.ToString();
				var currentDump = Circuit.DumpCircuit();
				UndoManager.RegisterUndoWithTarget(this, new Selector("setDump:"), new NSString(currentDump));
				Circuit.ReadDump (dump, false, true);
			} catch (Exception ex) {
				Log.Error ("Failed to SetDump: " + ex);
			}
		}

		public override void RenameDocument (NSObject sender)
		{
			try {
				base.RenameDocument (sender);
				SetNeedsUpdateSubcircuit ();
			} catch (Exception e) {
				Log.Error (e);
			}
		}

		void ShowMode ()
		{
			try {
				var tb = View.Window.Toolbar;

				if (!modeInitd) {
					modeInitd = true;
					var items = tb.Items;
					editItem = items.FirstOrDefault (x => x.Label == "Edit").Identifier;
					wireItem = items.FirstOrDefault (x => x.Label == "Wire").Identifier;
					tb.SelectableItemIdentifiers = new NSToolbarIdentifiers ((t) => new [] { editItem, wireItem });
				}

				var wiring = View.CurrentMode is WiringMode;
				tb.SelectedItemIdentifier = wiring ? wireItem : editItem;
			} catch (Exception ex) {
				Log.Error (ex);
			}
		}

		[Export ("setEditingMode:")]
		public void SetEditingMode (NSObject sender)
		{
			try {
				View.CurrentMode = new EditingMode (View);
				ShowMode ();
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export ("setWiringMode:")]
		public void SetWiringMode (NSObject sender)
		{
			try {
				View.CurrentMode = new WiringMode (View);
				ShowMode ();
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		NSImage _simRunImage;
		NSImage _simPauseImage;

		[Export ("toggleSimulator:")]
		void ToggleSimulator (NSObject sender)
		{
			try {
				if (Circuit != null) {
					Circuit.IsPaused = !Circuit.IsPaused;
					UpdateSimulatorItem ();
				}
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		void UpdateSimulatorItem ()
		{
			if (Circuit != null) {
				PowerItem.Enabled = true;
				if (Circuit.IsStopped) {
					PowerItem.Image = _simRunImage;
				} else {
					PowerItem.Image = _simPauseImage;
				}
			} else {
				PowerItem.Enabled = false;
			}
		}

		ExportWindowController _exportC;

		void ExportFile (string path, string uti)
		{
			try {
				if (uti == "com.adobe.pdf") {
					var sels = Circuit.GetAllElements ();
					var wholeCircuit = _exportC.WholeCircuitValue;
					var fill = !(Circuit.Theme is WhiteTheme);
					var showVoltage = _exportC.ShowVoltageColorValue;
					var pdfPath = GeneratePdfFile (sels, wholeCircuit, null, fill, showVoltage);
					File.Copy (pdfPath, path, true);
					File.Delete (pdfPath);
				} else if (uti == "public.png") {
					var sels = Circuit.GetAllElements ();
					var wholeCircuit = _exportC.WholeCircuitValue; 
					var fill = !_exportC.PngTransparentValue;
					var showVoltage = _exportC.ShowVoltageColorValue;
					var pngPath = GeneratePngFile (sels, wholeCircuit, _exportC.PngDpiValue, fill, showVoltage);
					File.Copy (pngPath, path, true);
					File.Delete (pngPath);
				} else if (uti == "public.html") {
					using (var file = new FileStream (path, FileMode.Create)) {
						new HtmlExporter ().ExportAsync (Circuit, file).Wait ();
					}
				} else if (uti == "public.svg-image") {
					using (var file = new StreamWriter (path)) {
						var size = Circuit.CircuitBoundingBox;
						var g = new SvgGraphics (file, size);
						g.BeginDrawing ();
						var sels = Circuit.GetAllElements ();
						var fill = !(Circuit.Theme is WhiteTheme);
						DrawCircuit (sels, g, null, fill);
						g.EndDrawing ();
					}
				}
			} catch (Exception e) {
				Log.Error (e);
			}
		}

		void ShowError (Exception ex)
		{
			Log.Error (ex);
		}

		public override void SaveDocumentTo (NSObject sender)
		{
			try {
				_exportC = new ExportWindowController ();
				NSApplication.SharedApplication.BeginSheet (_exportC.Window,
					WindowForSheet, this, new Selector("exportDocument:returnCode:contextInfo:"), IntPtr.Zero);
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export ("exportDocument:returnCode:contextInfo:")]
		void ExportDocument (NSWindow sheet, int returnCode, nint contextInfo)
		{
			try {
				sheet.OrderOut (this);
				if (returnCode == 1) {
					var uti = _exportC.SelectedUti;
					ShowExportSavePanel (uti);
				}
			} catch (Exception e) {
				Log.Error (e);
			}
		}

		void ShowExportSavePanel (string uti)
		{
			var panel = new NSSavePanel {
				AllowedFileTypes = new [] { uti },
				NameFieldLabel = "Export:",
				AllowsOtherFileTypes = false,
				CanCreateDirectories = true,
				CanSelectHiddenExtension = true,
			};
			panel.BeginSheet (View.Window, result => {
				try {
					if (result == 1) {
						ExportFile (panel.Url.Path, uti);
					}
				} catch (Exception ex) {
					ShowError (ex);
				}
			});
		}

		NSTimer updateSubcircuitTimer = null;

		void UpdateSubcircuit(NSTimer timer)
		{
			updateSubcircuitTimer = null;
			BeginInvokeOnMainThread (() => {
				try {
					Circuit.SaveSubcircuit (null);
				} catch (Exception e) {
					Log.Error (e);
				}
			});
		}
		void SetNeedsUpdateSubcircuit()
		{
			try {
				if (updateSubcircuitTimer == null) {
					updateSubcircuitTimer = NSTimer.CreateScheduledTimer (1, UpdateSubcircuit);
				}
			} catch (Exception e) {
				Log.Error (e);
			}
		}

		bool firstRead = true;

		public override NSData GetAsData (string documentType, out NSError outError)
		{
			try {
				var dump = Circuit.DumpCircuit ();
				var data = NSData.FromString (dump);
				#if !IC_TOUCH_FEATURES
				SetNeedsUpdateSubcircuit ();
				#endif
				outError = null;
				return data;
			} catch (Exception e) {
				Log.Error (e);
				outError = NSError.FromDomain (NSError.OsStatusErrorDomain, 0);
				return null;
			}
		}
		
		public override bool ReadFromData (NSData data, string typeName, out NSError outError)
		{
			outError = null;
			if (firstRead) {
				Initialize ();
				firstRead = false;
			}
			try {
				var dump = "";
				var encoding = Encoding.UTF8;
				using (var stream = data.AsStream ()) {
					using (var reader = new StreamReader (stream, encoding)) {
						dump = reader.ReadToEnd ();
					}
				}
				Circuit.ReadDump (dump, false, true);
				#if !IC_TOUCH_FEATURES
				SetNeedsUpdateSubcircuit ();
				#endif
				outError = null;
				return true;
			} catch (Exception e) {
				Log.Error (e);
				outError = NSError.FromDomain (NSError.OsStatusErrorDomain, 0);
				return false;
			}
		}
		
		[Export ("autosavesInPlace")]
		public static bool GetAutosavesInPlace ()
		{
			return true;
		}

		public override string WindowNibName {
			get {
				return "CircuitDocument";
			}
		}

		public override string FileNameExtensionForSaveOperation (string typeName, NSSaveOperationType saveOperation)
		{
			try {
				if (typeName.StartsWith ("MacSpice", StringComparison.Ordinal))
					return "cir";
				else
					return "icircuit";
			} catch (Exception ex) {
				Log.Error (ex);
				return "icircuit";
			}
		}

		[Export("selectAll:")]
		void SelectAll (NSObject sender)
		{
			try {
				_cirsim.SelectAll ();
				HandleSelectionChanged (Circuit.GetSelectedElements ());
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export("deselectAll:")]
		void DeselectAll (NSObject sender)
		{
			try {
				_cirsim.DeselectAll ();
				HandleSelectionChanged (Circuit.GetSelectedElements ());
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export("delete:")]
		void Delete (NSObject sender)
		{
			try {
				if (Circuit.NumSelectedElements > 0) {
					Circuit.BeginEdit ("Delete");
					Circuit.DeleteSelection ();
					Circuit.EndEdit ();
					HandleSelectionChanged (Circuit.GetSelectedElements ());
				}
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export("cut:")]
		void Cut (NSObject sender)
		{
			try {
				if (Circuit.NumSelectedElements > 0) {
					Copy (sender);
					Circuit.BeginEdit ("Cut");
					Circuit.DeleteSelection ();
					Circuit.EndEdit ();
					HandleSelectionChanged (Circuit.GetSelectedElements ());
				}
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export ("copy:")]
		void Copy (NSObject sender)
		{
			try {
				Circuit.CopySelection ();
				var data = Circuit.Clipboard;

				var pb = NSPasteboard.GeneralPasteboard;
				pb.ClearContents ();
				pb.SetStringForType (data, NSPasteboard.NSStringType);
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		Rectangle GetCircuitRect (List<CircuitElm> sels, bool wholeCircuit = false)
		{
			var rect = Rectangle.Empty;
			if (wholeCircuit) {
				rect.Size = Circuit.CanvasSizeInPixels;
			} else {
				for (var i = 0; i < sels.Count; i++) {
					if (i == 0) {
						rect = sels [i].boundingBox;
					} else {
						rect = Rectangle.Union (rect, sels [i].boundingBox);
					}
				}
				rect.Inflate (2 * Circuit.GridSize, Circuit.GridSize);
			}
			return rect;
		}

		void DrawCircuit (List<CircuitElm> sels, IGraphics g, Theme altTheme = null, bool fillBackground = false)
		{
			var theme = Circuit.Theme;
			Circuit.Theme = altTheme == null ? theme : altTheme;

			var oldShowDots = Circuit.ShowDots;
			Circuit.ShowDots = false;

			var oldShowHighlight = Circuit.ShowHighlight;
			Circuit.ShowHighlight = false;
				
			var oldShowBackground = Circuit.ShowWireBackground;
			Circuit.ShowWireBackground = fillBackground;

			foreach (var elm in sels) {
				var sel = elm.Selected;
				elm.Selected = false;
				elm.Draw (g, 0, true, true, true);
				elm.Selected = sel;
			}
			Circuit.Theme = theme;
			Circuit.ShowDots = oldShowDots;
			Circuit.ShowHighlight = oldShowHighlight;
			Circuit.ShowWireBackground = oldShowBackground;
		}

		string GeneratePngFile (List<CircuitElm> sels, bool wholeCircuit = false, float dpi = 72, bool fillBackground = true, bool showVoltage = true)
		{
			var output = Path.GetTempFileName ();
			var baseUrl = NSUrl.FromFilename (output);

			// Set the parameters
			var rect = GetCircuitRect (sels, wholeCircuit);
			var baseDpi = 128.0f;
			var scale = dpi / baseDpi;
			var width = (int)(rect.Width * scale);
			var height = (int)(rect.Height * scale);
			scale = width / (float)rect.Width;

			using (var c = new CGBitmapContext (IntPtr.Zero, width, height, 8, 4 * width,
			                                   CGColorSpace.CreateDeviceRGB (), CGImageAlphaInfo.PremultipliedFirst)) {
				var g = new CrossGraphics.CoreGraphics.CoreGraphicsGraphics (c, true);
				if (fillBackground) {
					g.SetColor (Circuit.Theme.BackgroundColor);
					g.FillRect (new CGRect (CGPoint.Empty, new CGSize(width, height)).ToRectangleF ());
				}
				c.TranslateCTM (0, rect.Height * scale);
				c.ScaleCTM (scale, -scale);
				c.TranslateCTM (-rect.X, -rect.Y);

				var oldShowVoltage = Circuit.ShowVoltage;
				Circuit.ShowVoltage = showVoltage;
				DrawCircuit (sels, g, fillBackground: fillBackground);
				Circuit.ShowVoltage = oldShowVoltage;

				var cgimage = c.ToImage ();
				var destination = ImageIO.CGImageDestination.Create (baseUrl, "public.png", 1);
				var frameProperties = new NSDictionary ();

				destination.AddImage (cgimage, frameProperties);

				destination.Close ();
			}
			return output;
		}

		string GeneratePdfFile (List<CircuitElm> sels, bool wholeCircuit = false, Theme altTheme = null, bool fillBackground = false, bool showVoltage = true)
		{
			var outPath = Path.GetTempFileName ();
			// Set the parameters
			var rect = GetCircuitRect (sels, wholeCircuit);
			var cgrect = new CGRect (0, 0, rect.Width, rect.Height);

			using (CGContextPDF pdf = new CGContextPDF (NSUrl.FromFilename (outPath), cgrect)) {
				var g = new CrossGraphics.CoreGraphics.CoreGraphicsGraphics (pdf, true);
				pdf.BeginPage (null);
				pdf.TranslateCTM (0, rect.Height);
				pdf.ScaleCTM (1, -1);
				pdf.TranslateCTM (-rect.X, -rect.Y);
				if (fillBackground) {
					g.SetColor (Circuit.Theme.BackgroundColor);
					g.FillRect (rect);
				}
				var oldShowVoltage = Circuit.ShowVoltage;
				Circuit.ShowVoltage = showVoltage;
				DrawCircuit (sels, g, altTheme, fillBackground);
				Circuit.ShowVoltage = oldShowVoltage;

				pdf.EndPage();
			}
			return outPath;
		}

		NSData GeneratePdfData (List<CircuitElm> sels, bool wholeCircuit = false, Theme altTheme = null)
		{
			try {
				var path = GeneratePdfFile (sels, wholeCircuit, altTheme);
				var data = NSData.FromFile (path);
				try {
					File.Delete (path);
				} catch (Exception) {
				}
				return data;
			} catch (Exception) {
				return new NSData ();
			}
		}

		[Export ("copyPDF:")]
		void CopyPdf (NSObject sender)
		{
			try {
				var sels = Circuit.GetSelectedElements ();
				if (sels.Count == 0) {
					sels = Circuit.GetAllElements ();
				}
				if (sels.Count == 0) {
					return;
				}
				Circuit.CopySelection ();

				var pb = NSPasteboard.GeneralPasteboard;
				pb.ClearContents ();
				using (var pdfData = GeneratePdfData (sels, altTheme: new WhiteTheme ())) {
					pb.SetDataForType (pdfData, NSPasteboard.NSPdfType);
				}
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export ("paste:")]
		void Paste (NSObject sender)
		{
			try {
				var pb = NSPasteboard.GeneralPasteboard;
				var data = pb.GetStringForType (NSPasteboard.NSStringType).Trim ();
				Circuit.Clipboard = data;

				Circuit.BeginEdit ("Paste");
				Circuit.Paste (View.LastMouseUpCanvasLocation ?? new CircuitPoint(32, 32));
				Circuit.EndEdit ();
				HandleSelectionChanged (Circuit.GetSelectedElements ());
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export ("duplicate:")]
		void Duplicate (NSObject sender)
		{
			try {
				Circuit.BeginEdit ("Duplicate");
				Circuit.DuplicateSelection ();
				Circuit.EndEdit ();
				HandleSelectionChanged (Circuit.GetSelectedElements ());
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export("toggleInspector:")]
		public void ToggleInspector (NSObject sender)
		{
		}
		
		[Export ("copyScope:")]
		void CopyScope (NSObject sender)
		{
			try {
				var s = _cirsim.ActiveScope;
				if (s == null) {
					return;
				}
				using (var w = new StringWriter ()) {
					s.WriteCsv (w, "\t");
					w.Flush ();
					
					var pb = NSPasteboard.GeneralPasteboard;
					pb.ClearContents ();
					pb.SetStringForType (w.ToString (), NSPasteboard.NSStringType);
				}
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export ("saveScopeTo:")]
		void SaveScopeTo (NSObject sender)
		{			
			try {
				var scope = _cirsim.ActiveScope;
				if (scope == null) {
					return;
				}
				var uti = "public.comma-separated-values-text";
				var panel = new NSSavePanel {
					AllowedFileTypes = new [] { uti },
					NameFieldLabel = "Export Scope:",
					AllowsOtherFileTypes = false,
					CanCreateDirectories = true,
					CanSelectHiddenExtension = true,
				};
				panel.BeginSheet (View.Window, result => {
					try {
						if (result == 1) {
							ExportScope (scope, panel.Url.Path, uti);
						}
					} catch (Exception ex) {
						ShowError (ex);
					}
				});
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		void ExportScope (Scope scope, string path, string uti) 
		{
			try {
				using (var w = new StreamWriter (path, false, new UTF8Encoding (false))) {
					scope.WriteCsv (w, ",");
				}
			} catch (Exception e) {
				Log.Error (e);
			}
		}

		[Export("addScope:")]
		public void AddScope (NSObject sender)
		{
			try {
				var splitView = ((NSSplitView)BigScopeView.Superview);
				var pos = splitView.Frame.Height;
				var magicRatio = BigScopeView.Frame.Height / pos;
				if (Inspector.InspectionTool != InspectorController.Mode.Scope) {
					Inspector.SelectionChanged (InspectorController.Mode.Scope, Circuit, BigScopeView.Scope, Circuit.GetSelectedElements ());
					if (magicRatio < 0.25f) {
						splitView.SetPositionOfDivider (0.7f * pos, 0);
					}
				} else {
					if (magicRatio < 0.25f) {
						splitView.SetPositionOfDivider (0.7f * pos, 0);
					} else if (magicRatio < 0.9f) {
						splitView.SetPositionOfDivider (0, 0);
					} else {
						splitView.SetPositionOfDivider (pos, 0);
					}
				}
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		ExpressionWindowController _exprSheet;

		[Export ("addScopeTrack:")]
		public void AddScopeTrack (NSObject sender)
		{
			try {
				_exprSheet = new ExpressionWindowController ();
				NSApplication.SharedApplication.BeginSheet (
					_exprSheet.Window,
					WindowForSheet,
					this,
					new Selector("addScopeTrack:returnCode:contextInfo:"),
					IntPtr.Zero
				);
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export ("addScopeTrack:returnCode:contextInfo:")]
		void AddScopeTrackSel (NSWindow sheet, int returnCode, nint contextInfo)
		{
			try {
				sheet.OrderOut (this);
				if (returnCode == 1 && !string.IsNullOrWhiteSpace (_exprSheet.ExpressionString)) {
					var ex = Expression.Parse (_exprSheet.ExpressionString, _cirsim.GetAllElements (), CultureInfo.InvariantCulture);
					if (ex != null) {
						ShowScope ();
						_cirsim.ActiveScope.AddTrack (ex, ScopeTrackRetentionPolicy.Permanent, pen: null);
					}
				}
			} catch (Exception ex) {
				Log.WriteLine (ex);
			}
		}

		public void ShowScope ()
		{
			var splitView = ((NSSplitView)BigScopeView.Superview);
			var pos = splitView.Frame.Height;
			var magicRatio = BigScopeView.Frame.Height / pos;
			if (magicRatio < 0.25f) {
				splitView.SetPositionOfDivider (0.7f * pos, 0);
			}
		}
		
		Scope _boundScope = null;
		int _numPermanentTracks = 0;

		void BindScope (Scope scope)
		{
			if (_boundScope == scope)
				return;
			if (_boundScope != null) {
				_boundScope.PropertyChanged -= HandleScopePropertyChanged;
			}
			BigScopeView.Scope = scope;
			_boundScope = scope;
			if (_boundScope != null) {
				_numPermanentTracks = scope.GetTracks ().Count(t => t.RetentionPolicy == ScopeTrackRetentionPolicy.Permanent);
				_boundScope.PropertyChanged += HandleScopePropertyChanged;
			}
		}

		void HandleScopePropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Tracks") {
				var s = BigScopeView.Scope;
				var numPerm = s.GetTracks ().Count(t => t.RetentionPolicy == ScopeTrackRetentionPolicy.Permanent);
				if (numPerm != _numPermanentTracks) {
					_numPermanentTracks = numPerm;
					UpdateChangeCount (NSDocumentChangeType.Done);
				}
			}
		}

		[Export ("zoomImageToFit:")]
		public void ZoomImageToFit (NSObject sender)
		{
			try {
				var rect = Circuit.CircuitBoundingBox;
				var els = Circuit.GetAllElements ();
				if (els.Count == 0) {
					rect = new Rectangle (Point.Empty, Circuit.CanvasSizeInPixels);
				}
				var clip = View.Superview;
				if (rect.Width < 1 || rect.Height < 1 || clip == null) {
					return;
				}
				var clipSize = clip.Frame.Size;
				var mag = (nfloat) Math.Min (clipSize.Width / rect.Width, clipSize.Height / rect.Height);
				View.ChangeMagnification (mag - View.ZoomScale);
				View.ScrollRectToVisible ((CGRect)rect);
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export ("zoomImageToActualSize:")]
		public void ZoomImageToActualSize (NSObject sender)
		{
			try {
				View.ForceMagnification (1.0f);
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		static readonly float[] _magSteps = { 0.25f, 0.5f, 0.75f, 1.0f, 1.5f, 2.0f, 3.0f, 4.0f };

		[Export ("zoomIn:")]
		public void ZoomIn (NSObject sender)
		{
			try {
				var mag = View.ZoomScale;
				var newMag = _magSteps.Where (m => m > mag).FirstOrDefault ();
				if (newMag > 0) {
					var r = View.VisibleRect ();
					r.Inflate (r.Width * (mag - newMag) / 4, r.Height * (mag - newMag) / 4);
					View.ChangeMagnification (newMag - mag);
					View.ScrollRectToVisible (r);
				}
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Export ("zoomOut:")]
		public void ZoomOut (NSObject sender)
		{
			try {
				var mag = View.ZoomScale;
				var newMag = _magSteps.OrderByDescending (m => m).Where (m => m < mag).FirstOrDefault ();
				if (newMag > 0) {
					var r = View.VisibleRect ();
					r.Inflate (r.Width * (mag - newMag) / 2, r.Height * (mag - newMag) / 2);
					View.ChangeMagnification (newMag - mag);
					View.ScrollRectToVisible (r);
				}
			} catch (Exception ex) {
				ShowError (ex);
			}
		}

		[Outlet]
		AppKit.NSMenu AnalogLibraryMenu { get; set; }

		[Outlet]
		AppKit.NSMenu BasicLibraryMenu { get; set; }

		[Outlet]
		ScopeView BigScopeView { get; set; }

		[Outlet]
		AppKit.NSMenu CircuitLibraryMenu { get; set; }

		[Outlet]
		AppKit.NSMenu DigitalLibraryMenu { get; set; }

		[Outlet]
		AppKit.NSTextField ErrorView { get; set; }

		[Outlet]
		InspectorController Inspector { get; set; }

		[Outlet]
		AppKit.NSToolbarItem PowerItem { get; set; }

		[Outlet]
		AppKit.NSMenu SiliconLibraryMenu { get; set; }

		[Outlet]
		CircuitView View { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (AnalogLibraryMenu != null) {
				AnalogLibraryMenu.Dispose ();
				AnalogLibraryMenu = null;
			}

			if (BasicLibraryMenu != null) {
				BasicLibraryMenu.Dispose ();
				BasicLibraryMenu = null;
			}

			if (CircuitLibraryMenu != null) {
				CircuitLibraryMenu.Dispose ();
				CircuitLibraryMenu = null;
			}

			if (DigitalLibraryMenu != null) {
				DigitalLibraryMenu.Dispose ();
				DigitalLibraryMenu = null;
			}

			if (ErrorView != null) {
				ErrorView.Dispose ();
				ErrorView = null;
			}

			if (Inspector != null) {
				Inspector.Dispose ();
				Inspector = null;
			}

			if (PowerItem != null) {
				PowerItem.Dispose ();
				PowerItem = null;
			}

			if (SiliconLibraryMenu != null) {
				SiliconLibraryMenu.Dispose ();
				SiliconLibraryMenu = null;
			}

			if (BigScopeView != null) {
				BigScopeView.Dispose ();
				BigScopeView = null;
			}

			if (View != null) {
				View.Dispose ();
				View = null;
			}
		}

		class Repo : ICircuitRepository
		{
			readonly CircuitDocument _doc;
			readonly string appId = Uuid.NewUuid ();

			public Repo (CircuitDocument doc)
			{
				_doc = doc;
				CurrentRevisionDump = doc.Circuit.DumpCircuit();
				Folder = "";
			}

			public string CurrentRevisionDump { get; private set; }

			public string AppId {
				get { return appId; }
			}

			public string Name {
				get {
					var u = _doc.FileUrl;
					return u != null ? Path.GetFileNameWithoutExtension (u.Path) : _doc.DisplayName;
				}
				set {
				}
			}

			public string Folder { get; set; }

			public void Save (string editTitle, string previousState, string currentState)
			{
				if (currentState == previousState) {
					return;
				}

				CurrentRevisionDump = currentState;

				var um = _doc.UndoManager;

				um.RegisterUndoWithTarget(_doc, new ObjCRuntime.Selector("setDump:"), new Foundation.NSString(previousState));
				um.SetActionName(editTitle);
			}

			public IEnumerable<RevisionHistoryItem> GetUndoHistory (int maxItems)
			{
				return Enumerable.Empty<RevisionHistoryItem> ();
			}

			public string Undo ()
			{
				return "";
			}

			public string Redo ()
			{
				return "";
			}

			public string SetCurrentRevision (RevisionHistoryItem item)
			{
				return "";
			}

			public bool CanShare { get { return true; } }
			public bool CanUndo { get { return true; } }
			public bool CanRedo { get { return true; } }

			public IEnumerable<string> Folders { get { return Enumerable.Empty<string> (); } }

			public CircuitDump GetSubcircuitDump (string circuitPath)
			{
				if (string.IsNullOrWhiteSpace (circuitPath)) {
					return null;
				}
				try {
					var data = System.IO.File.ReadAllText (circuitPath);
					var dmp = new CircuitDump {
						RepositoryAppId = circuitPath,
						Dump = data,
					};
					return dmp;
				}
				catch (Exception) {
					return null;
				}
			}
		}
	}
}
