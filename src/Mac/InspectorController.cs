/*
 * Shows an inspector panel made of a multimeter strip and an editor of editable values. The mode
 * decides what the editor shows: circuit settings, the chosen scope, or the single selected
 * element. SelectionChanged records the selection and mode, and Refresh rebuilds the editor from
 * that state, creating the meter on first use. LayoutMeterAndEditor places the meter at y 0 with
 * its desired height, at least 40, and gives the editor the remaining height. Layout reruns
 * whenever a meter property changes.
 */
using System;
using AppKit;
using Foundation;
using System.Collections.Generic;
using System.ComponentModel;
using CoreGraphics;

namespace Circuit.Mac
{
    [Register ("InspectorController")]
    public class InspectorController : NSViewController
    {
        /// <summary>
        /// Holds the identifier set and returned through the two exported selectors below.
        /// </summary>
        NSObject ident = null;

        const float pad = 5;
        const float top = 0;

        Editor _lastEditor = null;
        MultimeterView _meter = null;

        public InspectorController (IntPtr handle) : base (handle)
        {
            Initialize ();
        }

        [Export ("initWithCoder:")]
        public InspectorController (NSCoder coder) : base (coder) {
            Initialize ();
        }

        public InspectorController ()
            : base ("Inspector", NSBundle.MainBundle)
        {
            Initialize ();
        }

        void Initialize ()
        {
        }

        [Export ("setUserInterfaceItemIdentifier:")]
        void SetUserInterfaceItemIdentifier_SnowLeopard_Hack (NSObject obj)
        {
            ident = obj;
        }

        [Export ("identifier")]
        NSObject GetIdentifier_Mavericks_Hack ()
        {
            return ident;
        }

        CirSim _selCircuit;
        Scope _selScope;
        List<CircuitElm> _selElements;

        /// <summary>
        /// Numbering starts at 11. Refresh uses the enum name as the meter title in Circuit and
        /// Scope modes.
        /// </summary>
        public enum Mode
        {
            Circuit = 11,
            Element = 12,
            Scope = 13,
        }

        /// <summary>
        /// A null circuit or scope, or a null or empty element list, keeps the earlier selection,
        /// so a later mode switch can still show it. When no scope is known, the circuit's active
        /// scope is used. Refresh runs on every call.
        /// </summary>
        public void SelectionChanged (Mode mode, CirSim circuit, Scope scope, List<CircuitElm> selectedElements)
        {
            _mode = mode;
            _selCircuit = circuit ?? _selCircuit;
            _selScope = scope ?? _selScope;
            if (selectedElements != null && selectedElements.Count > 0) {
                _selElements = selectedElements;
            }
            if (_selScope == null && _selCircuit != null) {
                _selScope = _selCircuit.ActiveScope;
            }
            Refresh ();
        }

        Mode _mode = Mode.Circuit;

        /// <summary>
        /// The setter refreshes only on a real change.
        /// </summary>
        public Mode InspectionTool {
            get {
                return _mode;
            }
            set {
                if (value != _mode) {
                    SetMode (value);
                }
            }
        }

        void SetMode (Mode mode)
        {
            _mode = mode;
            Refresh ();
        }

        /// <summary>
        /// Each call removes the previous editor and may build a new one. In Element mode an editor
        /// appears only when exactly one element is selected; otherwise the meter's element is
        /// cleared and no editor is shown.
        /// </summary>
        public void Refresh ()
        {
            try {
                if (_meter == null) {
                    CreateMeter ();
                }
                if (_lastEditor != null) {
                    _lastEditor.RemoveFromSuperview ();
                    _lastEditor = null;
                }
                if (_mode == Mode.Circuit || _mode == Mode.Scope) {
                    _meter.Element = null;
                    _meter.Title = _mode.ToString ();
                    IEnumerable<EditInfo> infos = null;
                    if (_mode == Mode.Circuit && _selCircuit != null) {
                        infos = _selCircuit.GetEditValues (false);
                    } else if (_mode == Mode.Scope && _selScope != null) {
                        infos = _selScope.EditValues;
                    }
                    if (infos != null) {
                        var e = new Editor (infos, this);
                        _lastEditor = e;
                        View.AddSubview (e);
                    }
                } else if (_mode == Mode.Element) {
                    CircuitElm elm = null;
                    if (_selElements != null && _selElements.Count == 1) {
                        elm = _selElements[0];
                    }
                    _meter.Element = elm;
                    if (elm != null) {
                        var infos = elm.GetEditValues();
                        var e = new Editor (infos, this);
                        _lastEditor = e;
                        View.AddSubview (e);
                    }
                }

                LayoutMeterAndEditor ();
            } catch (Exception ex) {
                Log.Error (ex);
            }
        }

        /// <summary>
        /// The meter's width follows the view. Any meter property change triggers a relayout, so a
        /// new DesiredHeight is applied.
        /// </summary>
        void CreateMeter()
        {
            _meter = new MultimeterView {
                AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.MaxYMargin,
            };
            _meter.Meter.RoundedBackground = false;
            _meter.Meter.PropertyChanged += delegate {
                LayoutMeterAndEditor ();
            };

            View.AddSubview (_meter);
        }

        /// <summary>
        /// Example: a 300×500 view whose meter wants 30 gets a 300×40 meter at y 0 and a 300×460
        /// editor below it. Exceptions during layout are ignored.
        /// </summary>
        void LayoutMeterAndEditor ()
        {
            try {

                var bounds = View.Bounds;

                var mh = Math.Max (40, _meter == null ? 0 : (nfloat)_meter.Meter.DesiredHeight);

                var meterFrame = new CGRect (bounds.Left, 0, bounds.Width, mh);
                var editFrame = new CGRect (bounds.Left, meterFrame.Bottom, bounds.Width, bounds.Height - meterFrame.Bottom);

                if (_lastEditor != null) {
                    _lastEditor.Frame = editFrame;
                    _lastEditor.PerformLayout ();
                }

                _meter.Frame = meterFrame;
            }catch (Exception) {
            }
        }
    }
}
