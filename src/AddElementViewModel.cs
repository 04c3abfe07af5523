/*
 * Builds the catalogue of circuit elements that can be added, and filters it by category and
 * search text. The constructor creates each element once, places it in a shared template circuit
 * at a running x position, and records it in allElements with its category and optional key
 * equivalent. AddElement moves that position past the element's posts. The category toggles and
 * the search text feed FindElements, which rebuilds the published Elements list and raises a
 * change notification for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Circuit.Elements;


namespace Circuit
{
	public class AddElementViewModel : ViewModel
	{
		/// <summary>
		/// Search text is never null because the setter ignores null, so FindElements can Trim it
		/// without a null check.
		/// </summary>
		string searchText = "";
		/// <summary>
		/// Holds None or one category at a time. Each Filter setter either replaces it with a
		/// single category or clears that category's bit, and setting SearchText resets it to None.
		/// </summary>
		LibraryCategory filterCategory = LibraryCategory.None;

		/// <summary>
		/// Every element built by the constructor, in creation order. It is never reassigned, only
		/// filtered.
		/// </summary>
		readonly List<LibraryElement> allElements = new List<LibraryElement> ();
		/// <summary>
		/// Last filtered result exposed through Elements. It starts as allElements itself and is
		/// replaced by a new list on each FindElements call.
		/// </summary>
		List<LibraryElement> elements;

		public AddElementViewModel (Theme theme = null,
			bool supportsSubsystems = true, bool supportsAccelerometer = true,
			bool supportsArduino = false, bool supportsAudioRecording = true,
			bool supportsAudioPlayback = true)
		{
			// Value, voltage, dot, grid and error display are all turned off on the template, and
			// a WhiteTheme is used when no theme is passed.
			var template = new CirSim (new NoCircuitRepo ()) {
				ShowDots = false,
				ShowErrors = false,
				ShowGrid = false,
				ShowValues = false,
				ShowVoltage = false,
				Theme = theme ?? new WhiteTheme (),
			};
			TemplateCircuit = template;

			// Read once here. The element spans below are multiples of it, for example 2 *
			// gridSize for a part two grid cells long.
			int gridSize = TemplateCircuit.GridSize;

			CircuitElm ce;

			// Each element is built at the current _ix and _iy, so its AddElement call, which
			// advances _ix, must run before the next element is constructed. Source elements here
			// pass _iy + 2 * gridSize as the first point and _iy as the second, the reverse of
			// most parts further down.
			ce = new VoltageElm (TemplateCircuit, _ix, _iy + 2 * gridSize, _ix, _iy, 0, new StringTokenizer ("1 1"));
			AddElement (ce, LibraryCategory.Source, "a");
			ce = new VoltageElm (TemplateCircuit, _ix, _iy + 2 * gridSize, _ix, _iy, 0, new StringTokenizer (""));
			AddElement (ce, LibraryCategory.Source, "d");
			ce = new GroundElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Source, "g");
			ce = new VoltageElm (TemplateCircuit, _ix, _iy + 2 * gridSize, _ix, _iy, 0, new StringTokenizer ("2 1 2.5 2.5 0 0.5"));
			AddElement (ce, LibraryCategory.Source, "q");
			ce = new VoltageElm (TemplateCircuit, _ix, _iy + 2 * gridSize, _ix, _iy, 0, new StringTokenizer ("6"));
			// A null key equivalent leaves the entry with no key equivalent.
			AddElement (ce, LibraryCategory.Source, null);
			ce = new RailElm (TemplateCircuit, _ix, _iy + 2 * gridSize, _ix, _iy, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Source, "v");
			ce = new SweepElm (TemplateCircuit, _ix, _iy + 2 * gridSize, _ix, _iy, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Source, null);
			ce = new AntennaElm (TemplateCircuit, _ix, _iy + 2 * gridSize, _ix, _iy, 0, new StringTokenizer ("0 1 5 0 0 0.5 0"));
			AddElement (ce, LibraryCategory.Source, null);
			ce = new AntennaElm (TemplateCircuit, _ix, _iy + 2 * gridSize, _ix, _iy, 0, new StringTokenizer ("0 1 5 0 0 0.5 1"));
			AddElement (ce, LibraryCategory.Source, null);
			ce = new CurrentElm (TemplateCircuit, _ix, _iy + 2 * gridSize, _ix, _iy, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Source, null);
			ce = new CurrentElm (TemplateCircuit, _ix, _iy + 2 * gridSize, _ix, _iy, 0, new StringTokenizer ("0.5 6"));
			AddElement (ce, LibraryCategory.Source, null);
			// analog stuff
			ce = new ResistorElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, "r");
			ce = new CapacitorElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, "c");
			ce = new InductorElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, "l");
			// TextElm spans from one grid cell left of _ix to _ix, unlike the others, which start
			// at _ix. AddElement still advances from _ix or the largest post X, whichever is
			// greater.
			ce = new TextElm (TemplateCircuit, _ix - gridSize, _iy, _ix, _iy, 9, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Circuit, null);

			ce = new GaugeElm (TemplateCircuit, _ix, _iy, _ix + 2 * gridSize, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Circuit, null);
			// Optional parts are created only when their support flag is set. When they are
			// skipped, they are absent from allElements, and every later element sits further left
			// because _ix was not advanced for them.
			if (supportsSubsystems) {
				ce = new PortElm (TemplateCircuit, _ix, _iy, _ix + 2 * gridSize, _iy, 0, new StringTokenizer ());
				AddElement (ce, LibraryCategory.Circuit, null);
				ce = new SubcircuitElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
				AddElement (ce, LibraryCategory.Circuit, null);
			}
			ce = new IC78xxElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, null);
			// power stuff
			ce = new SolarCellElm (TemplateCircuit, _ix, _iy + 2 * gridSize, _ix, _iy, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Source, null);
			if (supportsAudioRecording) {
				ce = new MicrophoneElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
				AddElement (ce, LibraryCategory.Source, null);
			}
			if (supportsAudioPlayback) {
				ce = new SpeakerElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
				AddElement (ce, LibraryCategory.Analog, null);
				ce = new BuzzerElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
				AddElement (ce, LibraryCategory.Analog, null);
			}
			ce = new ThermistorElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, null);
			// misc
			ce = new PhotoresistorElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, null);
			ce = new DCMotorElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, null);
			ce = new LampElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, null);
			ce = new PotElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, null);
			ce = new CrystalOscillatorElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, null);
			if (supportsAccelerometer) {
				ce = new AccelerometerElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
				AddElement (ce, LibraryCategory.Source, null);
			}

			ce = new TransformerElm (TemplateCircuit, _ix, _iy, _ix + 2 * gridSize, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, "t");
			ce = new TappedTransformerElm (TemplateCircuit, _ix, _iy, _ix + 2 * gridSize, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, null);

			ce = new SwitchElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, "s");
			ce = new SwitchElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ("1 true"));
			AddElement (ce, LibraryCategory.Analog, null);
			ce = new Switch2Elm (TemplateCircuit, _ix, _iy + gridSize, _ix + 2 * gridSize, _iy + gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, null);
			ce = new AnalogSwitchElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, null);
			ce = new AnalogSwitch2Elm (TemplateCircuit, _ix, _iy + gridSize, _ix + 2 * gridSize, _iy + gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Analog, null);
			ce = new RelayElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 2 * gridSize, _iy + gridSize, 0, new StringTokenizer ("2"));
			AddElement (ce, LibraryCategory.Analog, null);
			// silicon
			ce = new LedElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Silicon, "e");
			ce = new DiodeElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Silicon, null);
			ce = new ZenerElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Silicon, null);
			ce = new ScrElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Silicon, null);
			ce = new TransistorElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 2 * gridSize, _iy + gridSize, 0, new StringTokenizer ("1"));
			AddElement (ce, LibraryCategory.Silicon, "b");
			ce = new TransistorElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 2 * gridSize, _iy + gridSize, 0, new StringTokenizer ("-1"));
			AddElement (ce, LibraryCategory.Silicon, null);
			ce = new MosfetElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 2 * gridSize, _iy + gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Silicon, "m");
			ce = new MosfetElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 2 * gridSize, _iy + gridSize, 1, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Silicon, null);
			ce = new JfetElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 2 * gridSize, _iy + gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Silicon, null);
			ce = new JfetElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 2 * gridSize, _iy + gridSize, 1, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Silicon, null);
			ce = new OpAmpElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 4 * gridSize, _iy + gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Silicon, "o");
			// digital
			ce = new DFlipFlopElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new JKFlipFlopElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new InverterElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 3 * gridSize, _iy + gridSize, 0, new StringTokenizer ("2"));
			AddElement (ce, LibraryCategory.Digital, "i");
			ce = new AndGateElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 3 * gridSize, _iy + gridSize, 0, new StringTokenizer ("2"));
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new NandGateElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 3 * gridSize, _iy + gridSize, 0, new StringTokenizer ("2"));
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new OrGateElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 3 * gridSize, _iy + gridSize, 0, new StringTokenizer ("2"));
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new NorGateElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 3 * gridSize, _iy + gridSize, 0, new StringTokenizer ("2"));
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new XorGateElm (TemplateCircuit, _ix, _iy + gridSize, _ix + 3 * gridSize, _iy + gridSize, 0, new StringTokenizer ("2"));
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new AdcElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new DacElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new TimerElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 2, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Digital, "5");
			ce = new CounterElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new BcdToSevenSegElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new SevenSegElm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new IC4000Elm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Digital, "4");
			ce = new IC7400Elm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ());
			AddElement (ce, LibraryCategory.Digital, "7");
			ce = new IC7400Elm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ("74166"));
			AddElement (ce, LibraryCategory.Digital, null);
			ce = new IC7400Elm (TemplateCircuit, _ix, _iy, _ix, _iy + 2 * gridSize, 0, new StringTokenizer ("74157"));
			AddElement (ce, LibraryCategory.Digital, null);
			if (supportsArduino) {
			}

			var gl = new CrossGraphics.NullGraphics ();

			// One Draw pass runs on the fully populated template against a NullGraphics target
			// before the list is published.
			TemplateCircuit.Draw (gl);

			// Starts unfiltered. Elements shares the allElements list until the first FindElements
			// call replaces it.
			elements = allElements;
			// _ix now sits two grid cells past the rightmost post of the last element, so it gives
			// the x extent of the whole strip of samples.
			DesiredWidth = _ix;
		}

		public IEnumerable<LibraryElement> Elements { get { return elements; } }

		/// <summary>
		/// Lazy query over every element, not just the current filtered list. An element matches
		/// when it shares any flag bit with cat, so a combined mask returns elements of any of its
		/// categories, and the query is re-evaluated on each enumeration.
		/// </summary>
		public IEnumerable<LibraryElement> GetElements (LibraryCategory cat)
		{
			return allElements.Where (e => (e.Category & cat) != 0);
		}

		public CirSim TemplateCircuit {
			get;
			private set;
		}

		public int DesiredWidth { get; private set; }

		public string SearchText {
			get { return searchText; }
			set {
				// Null and unchanged values are ignored, so they cause no notifications and no
				// refilter.
				if (searchText == value || value == null)
					return;
				searchText = value;
				// A new search clears the category filter so matches come from every category. All
				// four Filter flags are notified because their getters read filterCategory.
				filterCategory = LibraryCategory.None;
				OnPropertyChanged ("SearchText");
				OnPropertyChanged ("FilterBasic");
				OnPropertyChanged ("FilterAnalog");
				OnPropertyChanged ("FilterSilicon");
				OnPropertyChanged ("FilterDigital");
				FindElements ();
			}
		}

		/// <summary>
		/// FilterBasic is backed by the Source category.
		/// </summary>
		public bool FilterBasic {
			get { return (filterCategory & LibraryCategory.Source) != 0; }
			set {
				// Turning a filter on replaces the whole mask, so the categories behave as
				// exclusive choices. Turning it off clears only this bit. All four flags are
				// re-notified because switching one on switches the previously active one off.
				if (value)
					filterCategory = LibraryCategory.Source;
				else
					filterCategory &= ~LibraryCategory.Source;
				OnPropertyChanged ("FilterBasic");
				OnPropertyChanged ("FilterAnalog");
				OnPropertyChanged ("FilterSilicon");
				OnPropertyChanged ("FilterDigital");
				FindElements ();
			}
		}

		public bool FilterAnalog {
			get { return (filterCategory & LibraryCategory.Analog) != 0; }
			set {
				// Same exclusive switching as FilterBasic, applied to the Analog category.
				if (value)
					filterCategory = LibraryCategory.Analog;
				else
					filterCategory &= ~LibraryCategory.Analog;
				OnPropertyChanged ("FilterBasic");
				OnPropertyChanged ("FilterAnalog");
				OnPropertyChanged ("FilterSilicon");
				OnPropertyChanged ("FilterDigital");

				FindElements ();
			}
		}

		public bool FilterSilicon {
			get { return (filterCategory & LibraryCategory.Silicon) != 0; }
			set {
				// Same exclusive switching as FilterBasic, applied to the Silicon category.
				if (value)
					filterCategory = LibraryCategory.Silicon;
				else
					filterCategory &= ~LibraryCategory.Silicon;
				OnPropertyChanged ("FilterBasic");
				OnPropertyChanged ("FilterAnalog");
				OnPropertyChanged ("FilterSilicon");
				OnPropertyChanged ("FilterDigital");

				FindElements ();
			}
		}

		public bool FilterDigital {
			get { return (filterCategory & LibraryCategory.Digital) != 0; }
			set {
				// Same exclusive switching as FilterBasic, applied to the Digital category.
				if (value)
					filterCategory = LibraryCategory.Digital;
				else
					filterCategory &= ~LibraryCategory.Digital;
				OnPropertyChanged ("FilterBasic");
				OnPropertyChanged ("FilterAnalog");
				OnPropertyChanged ("FilterSilicon");
				OnPropertyChanged ("FilterDigital");

				FindElements ();
			}
		}

		void FindElements ()
		{
			IEnumerable<LibraryElement> r = allElements;
			// None and All both mean no category filter. Otherwise the matching elements come
			// first and every Circuit-category element is appended, so those stay listed under any
			// category. For example, with Digital selected, the list is the Digital parts followed
			// by the text, gauge and, when supported, port and subcircuit entries.
			if (filterCategory != LibraryCategory.None && filterCategory != LibraryCategory.All) {
				r = allElements.Where (e => (e.Category & filterCategory) != 0);
				var c = allElements.Where (e => (e.Category & LibraryCategory.Circuit) != 0);
				r = r.Concat (c);
			}
			if (!string.IsNullOrWhiteSpace (searchText)) {
				// Matching is case-insensitive through upper-casing. A search of " led " becomes
				// "LED" and keeps entries whose UpperName contains it. Whitespace-only text skips
				// this step and leaves the category result as is.
				var upper = searchText.Trim ().ToUpperInvariant ();
				r = r.Where (e => e.UpperName.Contains (upper));
			}
			// ToList fixes the result. The lambdas read filterCategory through the instance, so a
			// lazy query would change whenever the filter changes later.
			elements = r.ToList ();
			OnPropertyChanged ("Elements");
		}

		/// <summary>
		/// Field initializers run before the constructor body, so placement starts at 32, 32 even
		/// though these fields are declared after the constructor. _iy never changes, and _ix is
		/// the running x position.
		/// </summary>
		int _ix = 32*1;
		int _iy = 32*1;
		void AddElement (CircuitElm e, LibraryCategory category, string keyEquiv = null)
		{
			e.Name = "";
			allElements.Add (new LibraryElement (e, category) {
				KeyEquivalent = keyEquiv,
			});

			TemplateCircuit.AddElement (e);

			// The next element starts two grid cells right of the furthest post, or of the current
			// _ix if no post reaches past it. With a grid size of 16 and _ix at 32, a resistor
			// whose posts are both at x 32 moves _ix to 64, while an element whose posts reach x
			// 96 moves it to 128.
			var max = _ix;
			for (var i = 0; i < e.getPostCount(); i++) {
				max = Math.Max (max, e.getPost (i).X);
			}

			_ix = max + 2 * TemplateCircuit.GridSize;
		}
	}
}
