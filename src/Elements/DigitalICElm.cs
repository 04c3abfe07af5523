/*
 * Wraps a pluggable digital IC model in a chip element. A subclass supplies a name-to-type table
 * and a default name, MakeIC creates the chosen model, and CreatePins lays its pins out on the
 * chip's two sides. Each simulation step reads input pin voltages into logic values, lets the
 * model compute outputs in execute, and then drives each output's voltage source. Whenever the
 * model reports that pin connections changed, the voltage-source count is recomputed and the
 * circuit is asked to re-analyze. The IC choice is saved after the base fields and can be changed
 * in the edit dialog.
 */
using System.Collections.Generic;
using System;

namespace Circuit.Elements
{
    /// <summary>
    /// Represents a generic digital IC element
    /// </summary>
    public abstract class DigitalICElm : ChipElm
    {
        /// <summary>
        /// Text shown on the chip body, rebuilt by SetLabels from the element name and the IC name.
        /// </summary>
        private string _chipLabel;
        /// <summary>
        /// Current IC model. It is null when a name was not found in ICTypes, and the members below
        /// fall back to fixed defaults in that case.
        /// </summary>
        protected DigitalIC _ic = null;
        /// <summary>
        /// Number of pins that need a voltage source: outputs plus pins whose ConnectedTo is zero
        /// or more. Set in CreatePins and recomputed in execute.
        /// </summary>
        private int _numVoltSources = 0;
        /// <summary>
        /// Pin count reported as posts: the IC's NumPins, or zero without an IC.
        /// </summary>
        private int _postCount = 0;

        /// <summary>
        /// Construct a new <see cref="DigitalICElm"/>
        /// </summary>
        protected DigitalICElm(CirSim sim, int xa, int ya, int xb, int yb, int f,
            StringTokenizer st)
            : base(sim, xa, ya, xb, yb, f, st)
        {
            // Start with the default IC so that a missing or unknown saved name still yields a
            // working chip.
            _ic = MakeIC(DefaultIC);
            try
            {
                // The next saved token is looked up as an ICTypes key. If reading it or the lookup
                // throws, the empty catch keeps the default, and an unknown key returns null and
                // also keeps it.
                var ic = MakeIC(st.nextToken());
                if (ic != null)
                {
                    _ic = ic;
                }
            }
            catch
            {
            }
            // Pins are laid out only after _ic is final, and the labels need the IC's name.
            SetupPins();
            SetLabels();
        }

        /// <summary>
        /// Maps IC names to model types. MakeIC looks names up here and the edit dialog lists every
        /// entry.
        /// </summary>
        protected abstract Dictionary<string, Type> ICTypes { get; }
        protected abstract string DefaultIC { get; }

        /// <summary>
        /// Builds a fresh model through its parameterless constructor, or returns null for an
        /// unknown name. A null name makes TryGetValue throw.
        /// </summary>
        protected DigitalIC MakeIC(string name)
        {
            Type t;
            if (ICTypes.TryGetValue(name, out t))
            {
                return (DigitalIC)Activator.CreateInstance(t);
            }
            return null;
        }
        
        /// <summary>
        /// Dump this element for saving in a file
        /// </summary>
        public override string dump()
        {
            // Appends the IC name after the base fields, or ? when no IC is set. The constructor
            // reads this token back as a key.
            return base.dump() + " " + DV(_ic == null ? "?" : _ic.Name);
        }

        /// <summary>
        /// Get all unique-able links
        /// </summary>
        public override IEnumerable<string> Links
        {
            get
            {
                // The datasheet link comes first, and only when the model has a non-empty one.
                if (_ic != null && !string.IsNullOrEmpty(_ic.DataSheet))
                {
                    yield return _ic.DataSheet;
                }
                yield return WikipediaUrl;
            }
        }

        protected override bool needsBits()
        {
            return false;
        }

        public override void reset()
        {
            // The model's own state, such as a counter value, is cleared after the base reset.
            base.reset();
            if (_ic != null)
            {
                _ic.Reset();
            }
        }
        
        /// <summary>
        /// Creates the <see cref="ChipElm.Pin"/>s
        /// </summary>
        protected override void CreatePins()
        {
            _numVoltSources = 0;
            sizeX = 3;
            if (_ic != null)
            {
                // Half the pins go on each side, rounding up: 14 pins give sizeY 7 and 16 give 8.
                sizeY = (_ic.NumPins + 1) / 2;
                pins = new Pin[_ic.NumPins];
                _postCount = pins.Length;

                // The model fills each slot with a named Pin and marks which ones are outputs.
                _ic.SetupPins(pins);

                int i = 0;
                foreach (Pin p in pins)
                {
                    if (p == null)
                    {
                        // An empty slot stops the layout. It and every later pin get no side,
                        // position or owner, and are not counted as voltage sources.
                        return;
                    }
                    p.Element = this;
                    if (i < sizeY)
                    {
                        // pins on left
                        p.side = SIDE_W;
                        p.pos = i;
                    }
                    else
                    {
                        // pins on right
                        p.side = SIDE_E;
                        // Right-side pins count up from the bottom, so numbering runs around the
                        // chip: with 14 pins, i = 7 gets pos 6 and i = 13 gets pos 0.
                        p.pos = pins.Length - 1 - i;
                    }
                    // output and connected pins need a voltage source
                    if (p.output || p.ConnectedTo >= 0)
                    {
                        _numVoltSources++;
                    }
                    i++;
                }
            }
            else
            {
                // With no IC the chip is an empty body with no posts.
                sizeY = 2;
                pins = new Pin[0];
                _postCount = 0;
            }
        }

        protected override double GroundVoltage
        {
            // Without an IC the ground reference is 0 V and the true threshold below is 2.5 V.
            get { return _ic == null ? 0 : _ic.GroundVoltage; }
        }
        
        protected override double MinTrueDifferentialVoltage
        {
            get { return _ic == null ? 2.5 : _ic.MinTrueDifferentialVoltage; }
        }

        public override void doStep()
        {
            // set outputs
            int i;
            // Inputs come first: each non-output pin takes its node voltage and a logic value from
            // VoltageIsTrue, so execute sees this step's inputs.
            for (i = 0; i != _postCount; i++)
            {
                Pin pin = pins[i];
                if (pin != null && !pin.output)
                {
                    pin.Voltage = volts[i];
                    pin.value = VoltageIsTrue(pin.Voltage);
                }
            }
            execute();
            double high_voltage = _ic == null ? 5 : _ic.HighOutputDifferentialVoltage;
            // Each output's source is set to ground plus the high level when true, else to ground.
            // With ground 0 and the default high of 5, a true output is driven to 5 V.
            for (i = 0; i < pins.Length && i != getPostCount(); i++)
            {
                Pin pin = pins[i];
                if (pin != null && pin.output)
                {
                    Circuit.updateVoltageSource(0, nodes[i], pin.voltSource,
                        _ic.GroundVoltage + (pin.value ? high_voltage : 0));
                }
            }
        }

        protected override void execute()
        {
            if (_ic != null)
            {
                // Cleared before Execute so that only changes made during this call are seen
                // below.
                _ic.NeedsAnalysis = false;
                _ic.Execute(pins);
                // A model that changed which pins are connected alters how many voltage sources
                // the chip needs. The count is rebuilt with the same rule as CreatePins and the
                // circuit is re-analyzed.
                if (_ic.NeedsAnalysis)
                {
                    int c = 0;
                    foreach (Pin pin in pins)
                    {
                        if (pin == null)
                        {
                            continue;
                        }
                        if (pin.output || pin.ConnectedTo >= 0)
                        {
                            c++;
                        }
                    }
                    _numVoltSources = c;
                    Circuit.SetNeedsAnalysis();
                }
            }
        }

        /// <summary>
        /// Get the voltage count
        /// </summary>
        public override int getVoltageSourceCount()
        {
            return _numVoltSources;
        }
        
        /// <summary>
        /// Get the number of posts
        /// </summary>
        public override int getPostCount()
        {
            return _postCount;
        }

        protected override string ChipLabel
        {
            get { return _chipLabel; }
        }

        protected override void OnNameChanged()
        {
            base.OnNameChanged();
            SetLabels();
        }

        private void SetLabels()
        {
            string chip = _ic == null ? "?" : _ic.Name;
            // With element name U1 and IC name 4017 the label reads U1 (4017). With no name it is
            // just the IC name.
            if (string.IsNullOrEmpty(Name))
            {
                _chipLabel = chip;
            }
            else
            {
                _chipLabel = Name + " (" + chip + ")";
            }
        }

        /// <summary>
        /// Gets the editing name for a <see cref="DigitalIC"/>
        /// </summary>
        private static string ICEditName(Type t)
        {
            // A throwaway instance is created only to read its Name and Description.
            var ic = (DigitalIC)Activator.CreateInstance(t);
            return ic.Name + " " + ic.Description;
        }

        /// <summary>
        /// Gets the edit information
        /// </summary>
        public override EditInfo getEditInfo(int n)
        {
            // Index 2 is the IC chooser. Other indices go to the base element.
            if (n == 2)
            {
                var ei = new EditInfo("IC");
                ei.Choice = new Choice();
                foreach (var kv in ICTypes)
                {
                    ei.Choice.Add(ICEditName(kv.Value));
                }
                // Sorting makes the list order independent of the dictionary's order.
                ei.Choice.Sort();
                if (_ic != null)
                {
                    // The current model's entry is preselected. The strings match because both
                    // come from ICEditName.
                    ei.Choice.SelectedItem = ICEditName(_ic.GetType());
                }
                ei.NeedsNewDialog = true;
                return ei;
            }
            return base.getEditInfo(n);
        }

        /// <summary>
        /// Sets the edit information
        /// </summary>
        public override void setEditValue(int n, EditInfo ei)
        {
            if (n == 2)
            {
                ei.NeedsNewDialog = true;
                // The text before the first space is the Name part written by ICEditName, looked
                // up as a key. An unknown name leaves _ic null and gives the empty layout from
                // CreatePins.
                _ic = MakeIC(ei.Choice.SelectedItem.Split(' ')[0]);
                SetLabels();
                // Labels, pins and drawing points are rebuilt in that order for the new model.
                SetupPins();
                UpdatePoints();
            }
            else
            {
                base.setEditValue(n, ei);
            }
        }
    }
}
