/*
 * Exposes the export sheet's controls as plain values for the code that runs the sheet: the chosen
 * format as a type identifier, three checkbox states and the PNG resolution. OK ends the sheet
 * with return code 1 and Cancel with 0, so the caller can tell whether to export.
 */
using System;
using AppKit;
using Foundation;

namespace Circuit.Mac
{
    /// <summary>
    /// The export sheet: the format, whether the whole circuit is exported, PNG transparency and
    /// resolution, and voltage colours.
    /// </summary>
    public class ExportWindowController : NSWindowController
    {
        /// <summary>
        /// The type identifiers of the format pop-up's items, in their order.
        /// </summary>
        static readonly string[] Utis = { "public.png", "com.adobe.pdf", "public.svg-image", "public.html" };

        public ExportWindowController () : base ("ExportWindow")
        {
        }

        public string SelectedUti {
            // The pop-up's selected index indexes Utis directly, so the pop-up's items must keep
            // the same order and count as that array.
            get { return Utis [FormatPopUp.IndexOfSelectedItem]; }
        }

        public bool WholeCircuitValue {
            // Only the On state counts as checked; Off and mixed both read as false.
            get { return WholeCircuitButton.State == NSCellStateValue.On; }
        }

        public bool PngTransparentValue {
            get { return PngTransparentButton.State == NSCellStateValue.On; }
        }

        public bool ShowVoltageColorValue {
            get { return ShowVoltageColorButton.State == NSCellStateValue.On; }
        }

        public float PngDpiValue {
            // The field's double value is narrowed to float.
            get { return (float)PngDpiField.DoubleValue; }
        }

        [Export ("ok:")]
        void Ok (NSObject sender)
        {
            NSApplication.SharedApplication.EndSheet (Window, 1);
        }

        [Export ("cancel:")]
        void Cancel (NSObject sender)
        {
            NSApplication.SharedApplication.EndSheet (Window, 0);
        }

        [Outlet]
        NSPopUpButton FormatPopUp { get; set; }

        [Outlet]
        NSButton WholeCircuitButton { get; set; }

        [Outlet]
        NSButton PngTransparentButton { get; set; }

        [Outlet]
        NSButton ShowVoltageColorButton { get; set; }

        [Outlet]
        NSTextField PngDpiField { get; set; }
    }
}
