/*
 * Asks for the text of a new scope track's expression. OK ends the sheet with return code 1 and
 * Cancel with 0. After that, the caller reads ExpressionString, which is the field's raw, unparsed
 * text.
 */
using System;
using AppKit;
using Foundation;

namespace Circuit.Mac
{
    /// <summary>
    /// The sheet that asks for the expression of a new scope track.
    /// </summary>
    public class ExpressionWindowController : NSWindowController
    {
        public ExpressionWindowController () : base ("ExpressionWindow")
        {
        }

        public string ExpressionString {
            get { return ExpressionField.StringValue; }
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
        NSTextField ExpressionField { get; set; }
    }
}
