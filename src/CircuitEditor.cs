/*
 * Hosts an interactive circuit editor on a canvas. It forwards touches to the current interaction
 * mode, draws the circuit with that mode's overlay, and wraps selection commands in named edits on
 * the view's circuit. Modes are swapped through the Inter setter, which keeps the SelectionChanged
 * and WiringModeEnded events tied to the active mode. Each touch stores the snapped position of
 * its first touch in LastCircuitPoint, which adds and pastes later use as their insertion point.
 * The constructor starts in move mode, so _inter is set before any draw or touch call reaches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrossGraphics;

namespace Circuit
{
	public class ErrorEventArgs :EventArgs
	{
		public ErrorEventArgs (string message, CircuitElm elm)
		{
			Message = message;
			Element = elm;
		}

		public string Message {get;private set;}
		public CircuitElm Element {get;private set;}
	}

	public class CircuitEditor : CanvasContent
	{


		ICircuitView _view;

		/// <summary>
		/// A null view is rejected because every drawing, touch and command reaches the circuit
		/// through it.
		/// </summary>
		public CircuitEditor (ICircuitView view)
		{
			if (view == null) {
				throw new ArgumentNullException ("view");
			}
			_view = view;

			LastCircuitPoint = new CircuitPoint(0,0);
			FillBackground = true;

			SetMoveMode();
		}

		public bool IsMoveMode {
			get { return _inter is MoveMode; }
		}

		public event EventHandler WiringModeEnded;
		public event EventHandler SelectionChanged;


		#region Modes

		/// <summary>
		/// These objects serve only as entity keys for the graphics: one for the mode overlay, and
		/// one for the background and circuit.
		/// </summary>
		readonly object _interEnt = new object();
		readonly object _bgEnt = new object();


		InteractionMode _inter;
		InteractionMode Inter {
			get { return _inter; }
			set {
				if (_inter != value) {
					// A new mode of the same type as the current one is discarded, so the existing
					// mode object and its state stay in place.
					if (_inter != null && value != null && _inter.GetType () == value.GetType ()) {
						// Repeat mode set
						return;
					}
					// Before the old mode is replaced, it is unsubscribed if it is an editing
					// mode, or WiringModeEnded is raised if it was wiring.
					if (_inter != null) {
						if (_inter is EditingMode) {
							((EditingMode)_inter).SelectionChanged -= HandleSelectionChanged;
						} else if (_inter is WiringMode) {
							if (WiringModeEnded != null) {
								WiringModeEnded (this, EventArgs.Empty);
							}
						}
					}
					_inter = value;
					if (_inter is EditingMode) {
						((EditingMode)_inter).SelectionChanged += HandleSelectionChanged;
					}
				}
			}
		}

		void HandleSelectionChanged (List<CircuitElm> sels)
		{
			OnSelectionChanged ();
		}

		void OnSelectionChanged ()
		{
			if (SelectionChanged != null) {
				SelectionChanged (this, EventArgs.Empty);
			}
		}

		public void SetMoveMode ()
		{
			Inter = new MoveMode (_view);
		}
		public void SetWiringMode ()
		{
			Inter = new WiringMode (_view);
		}


		#endregion

		#region Adding/removing/editing elements

		public void AddElement (CircuitElm elm)
		{
			// The element is inserted as a serialized copy made from its dump string, not as the
			// object itself.
			AddElement (elm.ElementTypeName, elm.dump ());
			Circuit.EndEdit ();

			OnSelectionChanged ();
		}

		public void AddElement (string typeName, string dump)
		{
			Circuit.BeginEdit ("Add " + typeName);
			// The dump is placed at LastCircuitPoint, the snapped point of the latest touch.
			Circuit.InsertDump (dump, LastCircuitPoint);
			Circuit.EndEdit ();
		}

		#endregion

		#region Drawing

		CirSim Circuit {
			get { return _view.Circuit; }
		}
		public bool FillBackground { get; set; }


		public override void Draw (IGraphics g)
		{
			base.Draw (g);

			var circ = _view.Circuit;
			if (circ == null)
				return;

			// Background and circuit are drawn under one entity, and the mode overlay is drawn
			// under another afterwards, so it appears on top.
			g.BeginEntity (_bgEnt);

			circ.DrawBackground (g, FillBackground, true);
			circ.Draw (g);

			g.BeginEntity (_interEnt);
			_inter.Draw (circ, g, 160f);
		}

		#endregion

		#region Responding to user input

		public CircuitPoint LastCircuitPoint { get; set; }

		public override void TouchesBegan (CanvasTouch[] touches, CanvasKeys keys)
		{
			base.TouchesBegan (touches, keys);
			// The mode sees the touch before LastCircuitPoint moves to it.
			_inter.TouchesBegan (_view.Circuit, touches, keys);

			var t0 = touches.First();
			LastCircuitPoint = _view.Circuit.Snap(t0.CanvasLocation);
		}

		public override bool TouchesMoved (CanvasTouch[] touches)
		{
			base.TouchesMoved (touches);
			_inter.TouchesMoved (_view.Circuit, touches, CanvasKeys.None);

			var t0 = touches.First();
			LastCircuitPoint = _view.Circuit.Snap(t0.CanvasLocation);

			return true;
		}

		public override void TouchesEnded (CanvasTouch[] touches)
		{
			base.TouchesEnded (touches);

			bool rem = _inter.TouchesEnded (_view.Circuit, touches);

			var t0 = touches.First();
			LastCircuitPoint = _view.Circuit.Snap(t0.CanvasLocation);

			// If a wiring mode reports false when the touch ends, control returns to move mode.
			// That switch raises WiringModeEnded through the Inter setter.
			if (!rem && _inter is WiringMode) {
				SetMoveMode ();
			}
		}

		public override void TouchesCancelled (CanvasTouch[] touches)
		{
			base.TouchesCancelled (touches);
			_inter.TouchesCancelled (_view.Circuit, touches);
		}

		#endregion


		#region Commands

		#region Editing

		public void Cut ()
		{
			int numElements = Circuit.NumSelectedElements;
			// With nothing selected, no edit is opened. Otherwise the label follows the count: 3
			// selected gives "Cut Elements" and 1 gives "Cut Element".
			if (numElements == 0) {
				return;
			}

			Circuit.BeginEdit (numElements <= 1 ? "Cut Element" : "Cut Elements");
			Circuit.CutSelection ();
			Circuit.EndEdit ();

			OnSelectionChanged ();
		}

		public void Copy ()
		{
			// Copy changes neither the circuit nor the selection, so it opens no edit and raises
			// no event.
			Circuit.CopySelection ();
		}

		public void Duplicate ()
		{
			int numElements = Circuit.NumSelectedElements;
			if (numElements == 0) {
				return;
			}

			Circuit.BeginEdit (numElements <= 1 ? "Duplicate Element" : "Duplicate Elements");
			Circuit.DuplicateSelection ();
			Circuit.EndEdit ();

			OnSelectionChanged ();
		}

		public void Paste ()
		{
			Circuit.BeginEdit ("Paste");
			// Pasted elements go to LastCircuitPoint, the snapped point of the latest touch.
			Circuit.Paste (LastCircuitPoint);
			Circuit.EndEdit ();

			OnSelectionChanged ();
		}

		public void Delete ()
		{
			int numElements = Circuit.NumSelectedElements;
			if (numElements == 0) {
				return;
			}

			Circuit.BeginEdit (numElements <= 1 ? "Delete Element" : "Delete Elements");
			Circuit.DeleteSelection ();
			Circuit.EndEdit ();

			OnSelectionChanged ();
		}

		#endregion

		#region Select

		public void Select ()
		{
			Circuit.ExpandSelection ();
			OnSelectionChanged ();
		}

		public void SelectAll ()
		{
			Circuit.SelectAll ();
			OnSelectionChanged ();
		}

		public void ClearSelection ()
		{
			Circuit.ClearSelection ();
			OnSelectionChanged ();
		}

		#endregion

		#endregion
	}

}
