/*
 * Defines a catalog of 7400-series logic chips for the circuit simulator, one nested class per
 * part, all derived from a private abstract IC base. Each part class declares its pin count, fills
 * a pin array with named pins in SetupPins, and computes its output pin values from input pin
 * values in Execute. The static constructor finds every part class by reflection and maps it under
 * a key cut from its class name. The element then hands that map, a default key and a display name
 * to DigitalICElm through overrides. Sequential parts such as flip-flops, counters and shift
 * registers keep clock history and register bits in instance fields, so each chip object carries
 * its own state from one Execute call to the next.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;

namespace Circuit.Elements
{
	/// <summary>
	/// 7400 series series TTL ICs, based on Wikipedia: https://en.wikipedia.org/wiki/7400_series#List_of_7400-series_integrated_circuits
	/// </summary>
	public class IC7400Elm : DigitalICElm
	{
		/// <summary>
		/// Maps a part key such as "7432" to the nested class that models it. It is filled once by
		/// the static constructor, shared by every instance, and handed to the base class through
		/// ICTypes.
		/// </summary>
		private static readonly Dictionary<string, Type> _icTypes;


		/// <summary>
		/// Construct static data - mostly a map from IC Number (e.g. "7400") to IC element type,
		/// but using reflection to discover the dynamic element types.
		/// </summary>
		static IC7400Elm ()
		{
			_icTypes = new Dictionary<string, Type>();

			// IC is private to this class, so only the nested part classes below can derive from
			// it, and only they can pass the test that follows.
			Type icBaseType = typeof (IC);
			// GetTypes also returns nested types, which is how the private part classes are
			// reached.
			var allTypes = icBaseType.Assembly.GetTypes();

			foreach (var t in allTypes)
			{
				// IsAssignableFrom matches indirect subclasses too, so IC7416 (derived from
				// IC7404) and IC7437 (derived from IC7438) are registered as well. IC itself is
				// skipped, and JK is never matched because it does not derive from IC.
				if (icBaseType.IsAssignableFrom(t) && t != icBaseType)
				{
					// The key drops the first two characters of the class name, so "IC74393" gives
					// "74393" and "IC741G32" gives "741G32". Renaming a class therefore changes
					// its key.
					string name = t.Name.Substring(2);
					// Dictionary.Add throws on a duplicate key. Nested class names within one
					// class are unique, so each stripped name is distinct.
					_icTypes.Add(name, t);
				}
			}
		}

		/// <summary>
		/// Passes every argument straight to the base constructor; nothing chip-specific is read
		/// from the tokenizer here.
		/// </summary>
		public IC7400Elm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st) : base(sim, xa, ya, xb, yb, f, st) {}
		public override string DescriptionText => "7400 Series TTL ICs.";
        public override string WikipediaUrl => "http://en.wikipedia.org/wiki/7400_series";

		public override string getChipName ()
		{
			// While no part is selected, a generic label is shown. Otherwise the label is the
			// selected part's Name and its Description, joined by one space.
			return (_ic != null) ? (_ic.Name + " " + _ic.Description) : "7400 Series IC";
		}

		public override int GetTypeId ()
		{
			return (int)ElementTypeID.IC7400;
		}

		/// <summary>
		/// The key used when no other part is chosen. It has to match a registered key, and "7400"
		/// comes from IC7400.
		/// </summary>
		protected override string DefaultIC => "7400";

        /// <summary>
        /// Gives the base class the reflection-built map, so the base looks parts up by key without
        /// knowing these private types.
        /// </summary>
        protected override Dictionary<string, Type> ICTypes => _icTypes;

		#region Individual IC implementations

		/// <summary>
		/// Marker base for the catalog. It adds nothing to TtlIC, but deriving from it is what gets
		/// a class registered by the static constructor.
		/// </summary>
		private abstract class IC : TtlIC
		{
			#region Construction

			protected IC ()
			{
			}

			#endregion
		}

        /// <summary>
        /// Four independent 2-input OR gates in the standard 14-pin layout: gates 1 and 2 list
        /// inputs before their output, and gates 3 and 4 list the output first.
        /// </summary>
        private class IC7432 : IC
        {
		    #region Properties
		    public override string Description => "Quadruple 2-input OR Gate";
		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT32.pdf";
		    public override int NumPins => 14;
		    #endregion

		    #region Methods

		    /// <summary>
		    /// Slot indices assigned here are the same indices Execute reads and writes, so
		    /// changing a slot in one method means changing it in the other. The output flag marks
		    /// the pins the chip drives.
		    /// </summary>
		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("1A");
		        pins[1] = new ChipElm.Pin("1B");
		        pins[2] = new ChipElm.Pin("1Y") { output = true };
		        pins[3] = new ChipElm.Pin("2A");
		        pins[4] = new ChipElm.Pin("2B");
		        pins[5] = new ChipElm.Pin("2Y") { output = true };
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("3Y") { output = true };
		        pins[8] = new ChipElm.Pin("3A");
		        pins[9] = new ChipElm.Pin("3B");
		        pins[10] = new ChipElm.Pin("4Y") { output = true };
		        pins[11] = new ChipElm.Pin("4A");
		        pins[12] = new ChipElm.Pin("4B");
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        // SetOff receives the VCC and GND slot indices (13 and 6 here). When it returns
		        // true, Execute returns without touching any output value.
		        if (SetOff(13, 6, pins))
		            return;

		        // Four OR gates
		        pins[2].value = pins[0].value || pins[1].value;
		        pins[5].value = pins[3].value || pins[4].value;
		        // Gates 3 and 4 sit on the other side of the package, so their outputs (7 and 10)
		        // come at lower indices than their inputs (8, 9 and 11, 12).
		        pins[7].value = pins[8].value || pins[9].value;
		        pins[10].value = pins[11].value || pins[12].value;
		    }

            #endregion
        }

        /// <summary>
        /// Four 2-input NAND gates, with the same slot layout as IC7432 and IC7408.
        /// </summary>
        private class IC7400 : IC
        {
		    #region Properties
		    public override string Description => "Quadruple 2-input NAND Gate";
		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT00.pdf";
		    public override int NumPins => 14;
		    #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("1A");
		        pins[1] = new ChipElm.Pin("1B");
		        pins[2] = new ChipElm.Pin("1Y") { output = true };
		        pins[3] = new ChipElm.Pin("2A");
		        pins[4] = new ChipElm.Pin("2B");
		        pins[5] = new ChipElm.Pin("2Y") { output = true };
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("3Y") { output = true };
		        pins[8] = new ChipElm.Pin("3A");
		        pins[9] = new ChipElm.Pin("3B");
		        pins[10] = new ChipElm.Pin("4Y") { output = true };
		        pins[11] = new ChipElm.Pin("4A");
		        pins[12] = new ChipElm.Pin("4B");
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;

		        // Four NAND gates
		        pins[2].value = !(pins[0].value && pins[1].value);
		        // Each output is low only when both of its inputs are high. For example, 2A=true
		        // and 2B=true drive 2Y false, and any low input drives 2Y true.
		        pins[5].value = !(pins[3].value && pins[4].value);
		        pins[7].value = !(pins[8].value && pins[9].value);
		        pins[10].value = !(pins[11].value && pins[12].value);
		    }

            #endregion
        }


        /// <summary>
        /// Three 3-input NAND gates. Gate 1's inputs are split: 1A and 1B at slots 0 and 1, and 1C
        /// at slot 12 beside its output at slot 11.
        /// </summary>
        private class IC7410 : IC
        {
		    #region Properties
		    public override string Description => "Triple 3-input NAND Gate";
		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT10_CNV.pdf";
		    public override int NumPins => 14;

		    #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("1A");
		        pins[1] = new ChipElm.Pin("1B");
		        pins[2] = new ChipElm.Pin("2A");
		        pins[3] = new ChipElm.Pin("2B");
		        pins[4] = new ChipElm.Pin("2C");
		        pins[5] = new ChipElm.Pin("2Y") { output = true };
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("3Y") { output = true };
		        pins[8] = new ChipElm.Pin("3A");
		        pins[9] = new ChipElm.Pin("3B");
		        pins[10] = new ChipElm.Pin("3C");
		        pins[11] = new ChipElm.Pin("1Y") { output = true };
		        pins[12] = new ChipElm.Pin("1C");
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;

		        // Three 3-input NAND gates
		        pins[11].value = !(pins[0].value && pins[1].value && pins[12].value);
		        // Gate 2 has all three inputs on one side (slots 2 to 4), with its output at slot
		        // 5.
		        pins[5].value = !(pins[2].value && pins[3].value && pins[4].value);
		        pins[7].value = !(pins[8].value && pins[9].value && pins[10].value);
		    }
            #endregion
        }

        /// <summary>
        /// Triple 3-input OR gates; this class is registered under the key "744075". Gate 2 is
        /// split around the first gate, with 2A and 2B at slots 0 and 1, 2C at slot 7 and 2Y at
        /// slot 8.
        /// </summary>
        private class IC744075 : IC
        {
		    #region Properties
		    public override string Description => "Triple 3-input OR Gate";
		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT4075_CNV.pdf";
		    public override int NumPins => 14;

		    #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("2A");
		        pins[1] = new ChipElm.Pin("2B");
		        pins[2] = new ChipElm.Pin("1A");
		        pins[3] = new ChipElm.Pin("1B");
		        pins[4] = new ChipElm.Pin("1C");
		        pins[5] = new ChipElm.Pin("1Y") { output = true };
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("2C");
		        pins[8] = new ChipElm.Pin("2Y") { output = true };
		        pins[9] = new ChipElm.Pin("3Y") { output = true };
		        pins[10] = new ChipElm.Pin("3A");
		        pins[11] = new ChipElm.Pin("3B");
		        pins[12] = new ChipElm.Pin("3C");
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins)) return;

		        // Three 3-input OR gates
		        pins[5].value = pins[2].value || pins[3].value || pins[4].value;
		        // Gate 2 combines slots 0, 1 and 7, which are not next to each other because of
		        // the split layout.
		        pins[8].value = pins[0].value || pins[1].value || pins[7].value;
		        pins[9].value = pins[10].value || pins[11].value || pins[12].value;
		    }
            #endregion
        }

        /// <summary>
        /// Single 2-input OR in a 5-pin package, so the power indices differ from the 14-pin parts.
        /// </summary>
        private class IC741G32 : IC
        {
		    public override string Description => "Single 2-input OR Gate";
		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT1G32.pdf";
		    public override int NumPins => 5;

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("A");
		        pins[1] = new ChipElm.Pin("B");
		        pins[2] = new ChipElm.Pin("GND");
		        pins[3] = new ChipElm.Pin("Y") { output = true };
		        pins[4] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        // In this package VCC is slot 4 and GND is slot 2.
		        if (SetOff(4, 2, pins))
		            return;

		        pins[3].value = pins[0].value || pins[1].value;
		    }
        }

        /// <summary>
        /// Six 2-input OR gates in a 20-pin package. No DataSheet override is given, so whatever
        /// TtlIC supplies is used.
        /// </summary>
        private class IC74832 : IC
        {
		    #region Properties
		    public override string Description => "Hex 2-input OR Gate";
		    public override int NumPins => 20;

		    #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("1A");
		        pins[1] = new ChipElm.Pin("1B");
		        pins[2] = new ChipElm.Pin("1Y") { output = true };
		        pins[3] = new ChipElm.Pin("2A");
		        pins[4] = new ChipElm.Pin("2B");
		        pins[5] = new ChipElm.Pin("2Y") { output = true };
		        pins[6] = new ChipElm.Pin("3A");
		        pins[7] = new ChipElm.Pin("3B");
		        pins[8] = new ChipElm.Pin("3Y") { output = true };
		        pins[9] = new ChipElm.Pin("GND");
		        pins[10] = new ChipElm.Pin("4Y") { output = true };
		        pins[11] = new ChipElm.Pin("4A");
		        pins[12] = new ChipElm.Pin("4B");
		        pins[13] = new ChipElm.Pin("5Y") { output = true };
		        pins[14] = new ChipElm.Pin("5A");
		        pins[15] = new ChipElm.Pin("5B");
		        pins[16] = new ChipElm.Pin("6Y") { output = true };
		        pins[17] = new ChipElm.Pin("6A");
		        pins[18] = new ChipElm.Pin("6B");
		        pins[19] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        // For the 20-pin layout, VCC is slot 19 and GND is slot 9.
		        if (SetOff(19, 9, pins)) return;
		        
		        pins[2].value = pins[0].value || pins[1].value;
		        pins[5].value = pins[3].value || pins[4].value;
		        pins[8].value = pins[6].value || pins[7].value;
		        pins[10].value = pins[11].value || pins[12].value;
		        pins[13].value = pins[14].value || pins[15].value;
		        pins[16].value = pins[17].value || pins[18].value;
		    }
            #endregion
        }
        
        
        /// <summary>
        /// Two AND-OR-INVERT gates. Gate 1 has two extra expander inputs, 1X and its complement,
        /// and gate 2 has none.
        /// </summary>
        private class IC7450 : IC
        {
		    #region Properties
		    public override string Description => "Dual 2-wide 2-input AND-OR Inverter Gate";
		    public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn7450.pdf";
		    public override int NumPins => 14;

		    #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("1A");
		        pins[1] = new ChipElm.Pin("2A");
		        pins[2] = new ChipElm.Pin("2B");
		        pins[3] = new ChipElm.Pin("2C");
		        pins[4] = new ChipElm.Pin("2D");
		        pins[5] = new ChipElm.Pin("2Y") { output = true };
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("1Y") { output = true };
		        pins[8] = new ChipElm.Pin("1C");
		        pins[9] = new ChipElm.Pin("1D");
		        pins[10] = new ChipElm.Pin("1X");
		        // Same name as slot 10; lineOver draws it as the complement input, and only the
		        // slot index tells the two apart in Execute.
		        pins[11] = new ChipElm.Pin("1X") { lineOver = true };
		        pins[12] = new ChipElm.Pin("1B");
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;

		        // AND OR INVERT gates. 2 AND gates connected to OR gate connected to inverter
		        bool and1 = pins[0].value && pins[12].value;
		        bool and2 = pins[8].value && pins[9].value;
		        bool x1 = pins[10].value;
		        bool x2 = pins[11].value;

		        // The two expander levels choose the formula. Example: with x1 true and x2 false,
		        // 1Y = !(and1 || and2 || true), which is false whatever the AND pairs are. With x1
		        // false and x2 true, x1 adds nothing, so 1Y = !(and1 || and2).
		        if (x1 && x2) // open circuit but connected high through pullup
		            pins[7].value = true;
		        else if (!x1 && !x2)
		            pins[7].value = !(and1 || and2);
		        else // x1 low and x2 high, or both unconnected but pulled low, or unconnected but pulled high
		            pins[7].value = !(and1 || and2 || x1);

		        // Gate 2 has no expander, so it is always the plain AOI of its two pairs.
		        bool and3 = pins[1].value && pins[2].value;
		        bool and4 = pins[3].value && pins[4].value;
		        pins[5].value = !(and3 || and4);
		    }
            #endregion
        }


        /// <summary>
        /// Two D flip-flops, each with active-low preset and clear (drawn with a bubble) and a
        /// clock that is edge-triggered against the level seen on the previous call.
        /// </summary>
        private class IC7474 : IC
        {
		    #region Fields

		    /// <summary>
		    /// Clock levels from the previous Execute call, used to detect a low-to-high change on
		    /// each flip-flop's clock.
		    /// </summary>
		    private bool _lastClk1 = false;
		    private bool _lastClk2 = false;

		    #endregion

		    #region Properties

		    public override string Description => "Dual D Flip-flops w/Preset";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT74.pdf";

		    public override int NumPins => 14;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("CLR1") {bubble = true};
		        pins[1] = new ChipElm.Pin("D1");
		        pins[2] = new ChipElm.Pin("CLK1");
		        pins[3] = new ChipElm.Pin("PR1") {bubble = true};
		        pins[4] = new ChipElm.Pin("Q1") {output = true};
		        pins[5] = new ChipElm.Pin("Q1") {output = true, lineOver = true};
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("Q2") {output = true, lineOver = true};
		        pins[8] = new ChipElm.Pin("Q2") {output = true};
		        pins[9] = new ChipElm.Pin("PR2") {bubble = true};
		        pins[10] = new ChipElm.Pin("CLK2");
		        pins[11] = new ChipElm.Pin("D2");
		        pins[12] = new ChipElm.Pin("CLR2") {bubble = true};
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    /// <summary>
		    /// Preset and clear are checked before the clock, so they act at once and override any
		    /// clock edge. Only when both are high does a rising edge (last clock low, current
		    /// clock high) copy D to Q. With no edge, Q and Q-bar keep whatever values the pins
		    /// already hold.
		    /// </summary>
		    private static void ExecuteDFlipFlop(int pr, int clr, int d, int q, int qn, bool lclk, bool clk, ChipElm.Pin[] pins)
		    {
		        bool prv = pins[pr].value;
		        bool clrv = pins[clr].value;

		        if (!prv && clrv)
		        {
		            // preset, outputs 1,0
		            pins[q].value = true; pins[qn].value = false;
		        }
		        else if (prv && !clrv)
		        {
		            // clear, outputs 0,1
		            pins[q].value = false; pins[qn].value = true;
		        }
		        else if (!prv && !clrv)
		        {
		            // illegal state, outputs 1,1
		            pins[q].value = true; pins[qn].value = true;
		        }
		        else if (!lclk)
		        {
		            // clock or no clock
		            if (clk)
		            {
		                // Captures D on the rising edge.
		                pins[q].value = pins[d].value;
		                // Q-bar is derived from the Q value just written, so the two always come
		                // out complementary on a clocked update.
		                pins[qn].value = !pins[q].value;
		            }
		        }
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;

                // Flip-flop 1 gets PR at slot 3, CLR at 0, D at 1, Q at 4, Q-bar at 5, its stored
                // previous clock, and the current CLK1 level from slot 2.
                ExecuteDFlipFlop(3, 0, 1, 4, 5, _lastClk1, pins[2].value, pins);
                // Flip-flop 2's pins mirror flip-flop 1's on the other side: PR 9, CLR 12, D 11, Q
                // 8, Q-bar 7, clock 10.
                ExecuteDFlipFlop(9, 12, 11, 8, 7, _lastClk2, pins[10].value, pins);

		        // Both clock levels are stored only after both flip-flops have run, so each call
		        // compares against the level from the previous call. Storing them before the calls
		        // would hide every edge.
		        _lastClk1 = pins[2].value;
		        _lastClk2 = pins[10].value;
		    }

            #endregion
        }
        
        /// <summary>
        /// Six inverters. IC7416 and IC7406 reuse its pins and logic, and IC7407 reuses its pins.
        /// </summary>
        private class IC7404 : IC
        {
		    #region Properties

		    public override string Description => "Hex Inverter";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT04.pdf";

		    public override int NumPins => 14;

        #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("1A");
		        pins[1] = new ChipElm.Pin("1Y") {output = true};
		        pins[2] = new ChipElm.Pin("2A");
		        pins[3] = new ChipElm.Pin("2Y") {output = true};
		        pins[4] = new ChipElm.Pin("3A");
		        pins[5] = new ChipElm.Pin("3Y") {output = true};
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("4Y") {output = true};
		        pins[8] = new ChipElm.Pin("4A");
		        pins[9] = new ChipElm.Pin("5Y") {output = true};
		        pins[10] = new ChipElm.Pin("5A");
		        pins[11] = new ChipElm.Pin("6Y") {output = true};
		        pins[12] = new ChipElm.Pin("6A");
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;
		        
		        //  Invert
		        pins[1].value = !pins[0].value;
		        pins[3].value = !pins[2].value;
		        pins[5].value = !pins[4].value;
		        // Inverters 4 to 6 have their output at the slot just below their input, for
		        // example 4Y at 7 from 4A at 8.
		        pins[7].value = !pins[8].value;
		        pins[9].value = !pins[10].value;
		        pins[11].value = !pins[12].value;
		    }
            #endregion
        }
        
        /// <summary>
        /// Six inverters with hysteresis, driven by input voltages instead of logic values. The pin
        /// layout matches IC7404.
        /// </summary>
        private class IC7414 : IC
        {
		    #region Properties

		    /// <summary>
		    /// Upper and lower switching thresholds, compared directly against the input pin's
		    /// Voltage; between them the output holds its previous level.
		    /// </summary>
		    private const double VTP = 1.7;
		    private const double VTM = 0.9;

		    public override string Description => "Hex Schmitt-trigger Inverter";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT14.pdf";

		    public override int NumPins => 14;

        #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("1A");
		        pins[1] = new ChipElm.Pin("1Y") {output = true};
		        pins[2] = new ChipElm.Pin("2A");
		        pins[3] = new ChipElm.Pin("2Y") {output = true};
		        pins[4] = new ChipElm.Pin("3A");
		        pins[5] = new ChipElm.Pin("3Y") {output = true};
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("4Y") {output = true};
		        pins[8] = new ChipElm.Pin("4A");
		        pins[9] = new ChipElm.Pin("5Y") {output = true};
		        pins[10] = new ChipElm.Pin("5A");
		        pins[11] = new ChipElm.Pin("6Y") {output = true};
		        pins[12] = new ChipElm.Pin("6A");
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    /// <summary>
		    /// The output changes only when the input crosses the threshold on the side opposite to
		    /// the current output, which gives the hysteresis. The result depends on the output
		    /// pin's previous value, so the pin value itself acts as the state.
		    /// </summary>
		    private static void ExecuteScmittInverter(int a, int y, ChipElm.Pin[] pins)
		    {
		        double voltage = pins[a].Voltage;
		        bool v = pins[y].value;

		        // Example: the output is high and the input rises to 1.2 V, so nothing changes; at
		        // 1.8 V (above 1.7) the output goes low. If the input then falls back to 1.2 V it
		        // stays low, and only below 0.9 V does it go high again.
		        if (v && (voltage > VTP))
		        {
		            // out is high but input is too high, flip it low
		            pins[y].value = false;
		        }
		        else if (!v && (voltage < VTM))
		        {
		            // out is low but input is too low, flip it high
		            pins[y].value = true;
		        }
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;

		        ExecuteScmittInverter(0, 1, pins);
		        ExecuteScmittInverter(2, 3, pins);
		        ExecuteScmittInverter(4, 5, pins);
		        // From gate 4 onward the argument order is (input, output) with the output at the
		        // lower index, for example input 8 and output 7.
		        ExecuteScmittInverter(8, 7, pins);
		        ExecuteScmittInverter(10, 9, pins);
		        ExecuteScmittInverter(12, 11, pins);
		    }
            #endregion
        }
        
        
        /// <summary>
        /// Same pins and inverting logic as IC7404; only the part text and the high-output voltage
        /// value differ.
        /// </summary>
        private class IC7416 : IC7404
        {
		    public override string Description => "Hex Inverter with High Voltage Output";
		    public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn74ls16.pdf";
		    /// <summary>
		    /// Overrides the TtlIC value for this part; it is read elsewhere and has no effect on
		    /// Execute.
		    /// </summary>
		    public override double HighOutputDifferentialVoltage => 15.0;
        }

        /// <summary>
        /// Identical to IC7416 apart from the part text and a higher voltage value.
        /// </summary>
        private class IC7406 : IC7404
        {
		    public override string Description => "Hex Inverter with High Voltage Output";
		    public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn74ls06.pdf";
		    public override double HighOutputDifferentialVoltage => 30.0;
        }

        /// <summary>
        /// Reuses IC7404's pin layout but replaces the inversion with a straight copy, making six
        /// buffers.
        /// </summary>
        private class IC7407 : IC7404
        {
		    public override string Description => "Hex Buffer with High Voltage Output";
		    public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn74ls07.pdf";
		    public override double HighOutputDifferentialVoltage => 30.0;

		    /// <summary>
		    /// Same power check and slot pairing as IC7404, but each output copies its input
		    /// instead of inverting it.
		    /// </summary>
		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;
		        
		        //  Recopy input to output
		        pins[1].value = pins[0].value;
		        pins[3].value = pins[2].value;
		        pins[5].value = pins[4].value;
		        pins[7].value = pins[8].value;
		        pins[9].value = pins[10].value;
		        pins[11].value = pins[12].value;
		    }
        }

        /// <summary>
        /// Inherits IC7407's buffer logic and pins, changing only the part text and voltage value.
        /// </summary>
        private class IC7417 : IC7407
        {
		    public override string Description => "Hex Buffer with High Voltage Output";
		    public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn74ls17.pdf";
		    public override double HighOutputDifferentialVoltage => 15.0;
        }

        /// <summary>
        /// Single XOR in a 5-pin package. Slot 0 is B and slot 1 is A, the reverse of IC741G32.
        /// </summary>
        private class IC741G86 : IC
        {
		    public override string Description => "Single 2-input XOR Gate";
		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT1G86.pdf";
		    public override int NumPins => 5;

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("B");
		        pins[1] = new ChipElm.Pin("A");
		        pins[2] = new ChipElm.Pin("GND");
		        pins[3] = new ChipElm.Pin("Y") { output = true };
		        pins[4] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(4, 2, pins))
		            return;

		        // XOR is symmetric, so the swapped A and B slots do not change the result.
		        pins[3].value = pins[1].value ^ pins[0].value;
		    }
        }

        /// <summary>
        /// Two 4-input NAND gates. Each side has one no-connect pin (slots 2 and 10), which Execute
        /// never reads.
        /// </summary>
        private class IC7440 : IC
        {
		    #region Properties

		    public override string Description => "Dual 4-input NAND Buffer";

		    public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn74ls40.pdf";

		    public override int NumPins => 14;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("1A");
		        pins[1] = new ChipElm.Pin("1B");
		        pins[2] = new ChipElm.Pin("NC");
		        pins[3] = new ChipElm.Pin("1C");
		        pins[4] = new ChipElm.Pin("1D");
		        pins[5] = new ChipElm.Pin("1Y") { output = true };
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("2Y") { output = true };
		        pins[8] = new ChipElm.Pin("2A");
		        pins[9] = new ChipElm.Pin("2B");
		        pins[10] = new ChipElm.Pin("NC");
		        pins[11] = new ChipElm.Pin("2C");
		        pins[12] = new ChipElm.Pin("2D");
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;

		        // Two 4-input NAND gates
		        pins[5].value = !(pins[0].value && pins[1].value && pins[3].value && pins[4].value);
		        pins[7].value = !(pins[8].value && pins[9].value && pins[11].value && pins[12].value);
		    }
            #endregion
        }

        /// <summary>
        /// 4-bit magnitude comparator with cascade inputs; when both words are equal, the cascade
        /// inputs decide the outputs.
        /// </summary>
        private class IC7485 : IC
        {
		    #region Properties

		    public override string Description => "4-bit Magnitude Comparator";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT85_CNV.pdf";

		    public override int NumPins => 16;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("B3");
		        pins[1] = new ChipElm.Pin("I A<B");
		        pins[2] = new ChipElm.Pin("I A=B");
		        pins[3] = new ChipElm.Pin("I A>B");
		        pins[4] = new ChipElm.Pin("A>B") { output = true };
		        pins[5] = new ChipElm.Pin("A=B") { output = true };
		        pins[6] = new ChipElm.Pin("A<B") { output = true };
		        pins[7] = new ChipElm.Pin("GND");
		        pins[8] = new ChipElm.Pin("B0");
		        pins[9] = new ChipElm.Pin("A0");
		        pins[10] = new ChipElm.Pin("B1");
		        pins[11] = new ChipElm.Pin("A1");
		        pins[12] = new ChipElm.Pin("A2");
		        pins[13] = new ChipElm.Pin("B2");
		        pins[14] = new ChipElm.Pin("A3");
		        pins[15] = new ChipElm.Pin("VCC");
		    }

		    /// <summary>
		    /// Writes the three results to the A&gt;B, A=B and A&lt;B output slots (4, 5 and 6).
		    /// </summary>
		    private static void SetOutputs(bool greater, bool equal, bool less, ChipElm.Pin[] pins)
		    {
		        pins[4].value = greater;
		        pins[5].value = equal;
		        pins[6].value = less;
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(15, 7, pins))
		            return;

		        // Each word is built from its pins with weights 8, 4, 2 and 1. Example: A3..A0 =
		        // 1,0,1,0 gives a = 10, and B3..B0 = 0,1,1,1 gives b = 7, so only A>B goes high.
		        int a = (pins[14].value ? 8 : 0) + (pins[12].value ? 4 : 0) +
		                (pins[11].value ? 2 : 0) + (pins[9].value ? 1 : 0);
		        // B's bits are spread over non-adjacent slots: B3 at 0, B2 at 13, B1 at 10 and B0
		        // at 8.
		        int b = (pins[0].value ? 8 : 0) + (pins[13].value ? 4 : 0) +
		                (pins[10].value ? 2 : 0) + (pins[8].value ? 1 : 0);

		        // A difference in the words decides the result by itself; the cascade inputs
		        // matter only when a == b.
		        if (a > b)
		        {
		            SetOutputs(true, false, false, pins);
		        }
		        else if (a < b)
		        {
		            SetOutputs(false, false, true, pins);
		        }
		        else
		        {
		            // equal words, outputs follow the cascade inputs
		            bool gtIn = pins[3].value;
		            bool eqIn = pins[2].value;
		            bool ltIn = pins[1].value;

		            // Cascade precedence: I A=B high gives equal regardless of the others. Then
		            // exactly one of greater or less copies through. Both high gives all outputs
		            // low, and both low gives both A>B and A<B high.
		            if (eqIn)
		                SetOutputs(false, true, false, pins);
		            else if (gtIn && !ltIn)
		                SetOutputs(true, false, false, pins);
		            else if (!gtIn && ltIn)
		                SetOutputs(false, false, true, pins);
		            else if (gtIn && ltIn)
		                SetOutputs(false, false, false, pins);
		            else
		                SetOutputs(true, false, true, pins);
		        }
		    }
            #endregion
        }

        /// <summary>
        /// Uses IC7408's pin layout through inheritance, but its own Execute computes NAND instead
        /// of AND.
        /// </summary>
        private class IC7438 : IC7408
        {
		    #region Properties

		    public override string Description => "Quad 2-input NAND Gate";

		    public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn74ls38.pdf";

		    public override int NumPins => 14;

            #endregion

		    #region Methods

		    /// <summary>
		    /// Fully replaces IC7408's Execute, so the inherited AND logic never runs for this
		    /// part.
		    /// </summary>
		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;


		        pins[2].value = !(pins[0].value && pins[1].value);
		        pins[5].value = !(pins[3].value && pins[4].value);
		        pins[7].value = !(pins[8].value && pins[9].value);
		        pins[10].value = !(pins[11].value && pins[12].value);
		    }
            #endregion
        }

        /// <summary>
        /// Inherits IC7438's NAND logic and pins unchanged; only the part text and data sheet
        /// differ.
        /// </summary>
        private class IC7437 : IC7438
        {
            #region Properties
            public override string Description => "Quad 2-input NAND Buffer";

            public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn74ls37.pdf";
            #endregion
        }


        /// <summary>
        /// Four 2-input NOR gates. In this layout gates 1, 2 and 4 place the output slot before
        /// their inputs, the reverse of IC7432.
        /// </summary>
        private class IC7402 : IC
        {
		    #region Properties

		    public override string Description => "Quad 2-input NOR Gate";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT02.pdf";

		    public override int NumPins => 14;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("1Y") { output = true };
		        // Gate 1's inputs follow its output at slot 0.
		        pins[1] = new ChipElm.Pin("1A");
		        pins[2] = new ChipElm.Pin("1B");
		        pins[3] = new ChipElm.Pin("2Y") { output = true };
		        pins[4] = new ChipElm.Pin("2A");
		        pins[5] = new ChipElm.Pin("2B");
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("3A");
		        pins[8] = new ChipElm.Pin("3B");
		        pins[9] = new ChipElm.Pin("3Y") { output = true };
		        pins[10] = new ChipElm.Pin("4A");
		        pins[11] = new ChipElm.Pin("4B");
		        pins[12] = new ChipElm.Pin("4Y") { output = true };
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;

		        //  Four nor gates
		        pins[0].value = !(pins[1].value || pins[2].value);
		        // The output is high only when both inputs are low. For example, 2A=false and
		        // 2B=false drive 2Y at slot 3 true.
		        pins[3].value = !(pins[4].value || pins[5].value);
		        // Gate 3 is the exception: its inputs at 7 and 8 come before its output at 9.
		        pins[9].value = !(pins[7].value || pins[8].value);
		        pins[12].value = !(pins[10].value || pins[11].value);
		    }
            #endregion
        }
        
        /// <summary>
        /// Four 2-input AND gates. IC7438 and IC7437 take this pin layout by inheritance.
        /// </summary>
        private class IC7408 : IC
        {
		    #region Properties

		    public override string Description => "Quad 2-input AND Gate";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT08.pdf";

		    public override int NumPins => 14;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("1A");
		        pins[1] = new ChipElm.Pin("1B");
		        pins[2] = new ChipElm.Pin("1Y") { output = true };
		        pins[3] = new ChipElm.Pin("2A");
		        pins[4] = new ChipElm.Pin("2B");
		        pins[5] = new ChipElm.Pin("2Y") { output = true };
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("3Y") { output = true };
		        pins[8] = new ChipElm.Pin("3A");
		        pins[9] = new ChipElm.Pin("3B");
		        pins[10] = new ChipElm.Pin("4Y") { output = true };
		        pins[11] = new ChipElm.Pin("4A");
		        pins[12] = new ChipElm.Pin("4B");
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;

		        //  Four and gates
		        pins[2].value = pins[0].value && pins[1].value;
		        pins[5].value = pins[3].value && pins[4].value;
		        // Gate 3 reads slots 8 and 9 and writes slot 7, mirroring the layout of gates 1
		        // and 2.
		        pins[7].value = pins[8].value && pins[9].value;
		        pins[10].value = pins[11].value && pins[12].value;
		    }
            #endregion
        }
        
        /// <summary>
        /// Four 2-input XOR gates in the same slot layout as IC7432.
        /// </summary>
        private class IC7486 : IC
        {
		    #region Properties

		    public override string Description => "Quad 2-input XOR Gate";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT86.pdf";

		    public override int NumPins => 14;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("1A");
		        pins[1] = new ChipElm.Pin("1B");
		        pins[2] = new ChipElm.Pin("1Y") { output = true };
		        pins[3] = new ChipElm.Pin("2A");
		        pins[4] = new ChipElm.Pin("2B");
		        pins[5] = new ChipElm.Pin("2Y") { output = true };
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("3Y") { output = true };
		        pins[8] = new ChipElm.Pin("3A");
		        pins[9] = new ChipElm.Pin("3B");
		        pins[10] = new ChipElm.Pin("4Y") { output = true };
		        pins[11] = new ChipElm.Pin("4A");
		        pins[12] = new ChipElm.Pin("4B");
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;
		        //  Four XOR gates
		        pins[2].value = ((pins[0].value && !pins[1].value) ||
		                         (!pins[0].value && pins[1].value));
		        // Written as (a AND NOT b) OR (NOT a AND b), which is true exactly when the two
		        // inputs differ; for example 2A=true and 2B=false drive 2Y true.
		        pins[5].value = ((pins[3].value && !pins[4].value) ||
		                         (!pins[3].value && pins[4].value));
		        pins[7].value = ((pins[8].value && !pins[9].value) ||
		                         (!pins[8].value && pins[9].value));
		        pins[10].value = ((pins[11].value && !pins[12].value) ||
		                          (!pins[11].value && pins[12].value));
		    }
            #endregion
        }

        /// <summary>
        /// 8-to-3 priority encoder with active-low inputs and outputs, plus EI enable, GS
        /// group-select and EO enable-out pins.
        /// </summary>
        private class IC74148 : IC
        {
		    #region Fields

		    /// <summary>
		    /// Scratch buffer that reorders the input pins by input number. It is fully overwritten
		    /// on every enabled call, so it carries nothing between calls.
		    /// </summary>
		    private readonly bool[] _inputs = new bool[8];

		    #endregion

		    #region Properties
		    public override string Description => "8-line to 3-line Priority Encoder";

		    public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn74ls148.pdf";

		    public override int NumPins => 16;

		    #endregion

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("4");
		        pins[1] = new ChipElm.Pin("5");
		        pins[2] = new ChipElm.Pin("6");
		        pins[3] = new ChipElm.Pin("7");
		        pins[4] = new ChipElm.Pin("EI");
		        pins[5] = new ChipElm.Pin("A2") {output = true};
		        pins[6] = new ChipElm.Pin("A1") {output = true};
		        pins[7] = new ChipElm.Pin("GND");
		        pins[8] = new ChipElm.Pin("A0") {output = true};
		        pins[9] = new ChipElm.Pin("0");
		        pins[10] = new ChipElm.Pin("1");
		        pins[11] = new ChipElm.Pin("2");
		        pins[12] = new ChipElm.Pin("3");
		        pins[13] = new ChipElm.Pin("GS") {output = true};
		        pins[14] = new ChipElm.Pin("EO") {output = true};
		        pins[15] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(15, 7, pins))
		            return;

		        // EI high disables the encoder: the address outputs are given 7, and GS and EO are
		        // both held high.
		        if (pins[4].value)
		        {
		            // Arguments are the value followed by the A0, A1 and A2 slots (8, 6 and 5).
		            DigitalIC.Write3BitBinary(7, 8, 6, 5, pins);
		            pins[13].value = true;
		            pins[14].value = true;
		        }
		        else
		        {
		            // Input numbers 0 to 3 sit at slots 9 to 12 and inputs 4 to 7 at slots 0 to 3,
		            // so indexing _inputs by input number hides that split.
		            _inputs[0] = pins[9].value;
		            _inputs[1] = pins[10].value;
		            _inputs[2] = pins[11].value;
		            _inputs[3] = pins[12].value;
		            _inputs[4] = pins[0].value;
		            _inputs[5] = pins[1].value;
		            _inputs[6] = pins[2].value;
		            _inputs[7] = pins[3].value;

		            // skip past inactive (high) inputs
		            int pos = 0;
		            // Walks from input 7 downward and counts the high (inactive) inputs until the
		            // first low one. pos is then 7 minus the highest active input's number, which
		            // is that number's 3-bit complement. Example: inputs 7 and 6 high and 5 low
		            // gives pos = 2.
		            for (int ii = 7; ii >= 0; ii--)
		            {
		                if (!_inputs[ii])
		                    break;
		                pos++;
		            }

		            // pos reaches 8 only when all eight inputs are high, meaning none is active;
		            // GS then stays high and EO goes low.
		            if (pos == 8)
		            {
		                DigitalIC.Write3BitBinary(7, 8, 6, 5, pins);
		                pins[13].value = true;
		                pins[14].value = false;
		            }
		            else
		            {
		                // Writes the complemented code for the highest active input; GS goes low
		                // to show that an input is active, and EO goes high.
		                DigitalIC.Write3BitBinary(pos, 8, 6, 5, pins);
		                pins[13].value = false;
		                pins[14].value = true;
		            }
		        }
		    }
        }
                
        /// <summary>
        /// Two 4-to-1 multiplexers sharing the select lines SA and SB, each with its own active-low
        /// enable.
        /// </summary>
        private class IC74153 : IC
        {
		    #region Properties
		    public override string Description => "Dual 4-input Multiplexer";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT153.pdf";

		    public override int NumPins => 16;
            #endregion
		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        // lineOver only draws the enable as active low; the active-low behaviour itself
		        // comes from ExecuteMultiplexer4 treating a high enable as off.
		        pins[0] = new ChipElm.Pin("E1") {lineOver = true};
		        pins[1] = new ChipElm.Pin("SB");
		        pins[2] = new ChipElm.Pin("1C3");
		        pins[3] = new ChipElm.Pin("1C2");
		        pins[4] = new ChipElm.Pin("1C1");
		        pins[5] = new ChipElm.Pin("1C0");
		        pins[6] = new ChipElm.Pin("Y1") {output = true};
		        pins[7] = new ChipElm.Pin("GND");
		        pins[8] = new ChipElm.Pin("Y2") {output = true};
		        pins[9] = new ChipElm.Pin("2C0");
		        pins[10] = new ChipElm.Pin("2C1");
		        pins[11] = new ChipElm.Pin("2C2");
		        pins[12] = new ChipElm.Pin("2C3");
		        pins[13] = new ChipElm.Pin("SA");
		        pins[14] = new ChipElm.Pin("E2") {lineOver = true};
		        pins[15] = new ChipElm.Pin("VCC");
		    }

		    /// <summary>
		    /// s0 is the low select bit and s1 the high one, so the pair picks i0 to i3. Example:
		    /// s0 high and s1 low selects i1. The four select branches cover every combination, so
		    /// the output is always written.
		    /// </summary>
		    private static void ExecuteMultiplexer4(int s0, int s1, int e, int i0, int i1, int i2, int i3, int z, ChipElm.Pin[] pins)
		    {
		        bool s0v = pins[s0].value;
		        bool s1v = pins[s1].value;

		        // A high enable forces the output low before the select lines are looked at.
		        if (pins[e].value)
		        {
		            // enable high, output is 0
		            pins[z].value = false;
		        }
		        else if (!s0v && !s1v)
		        {
		            pins[z].value = pins[i0].value;
		        }
		        else if (s0v && !s1v)
		        {
		            // s0 high with s1 low selects input 1.
		            pins[z].value = pins[i1].value;
		        }
		        else if (!s0v && s1v)
		        {
		            pins[z].value = pins[i2].value;
		        }
		        else if (s0v && s1v)
		        {
		            pins[z].value = pins[i3].value;
		        }
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(15, 7, pins))
		            return;
		        // split into 2 4-muxes
		        ExecuteMultiplexer4(13, 1, 0, 5, 4, 3, 2, 6, pins);
		        // The second multiplexer shares SA (slot 13) and SB (slot 1) but uses enable E2 at
		        // slot 14, inputs 2C0 to 2C3 at slots 9 to 12, and output Y2 at slot 8.
		        ExecuteMultiplexer4(13, 1, 14, 9, 10, 11, 12, 8, pins);
		    }
            #endregion
        }

        /// <summary>
        /// 4-to-16 line decoder with active-low outputs, gated by two active-low enables G1 and G2.
        /// The GND pin sits between outputs 10 and 11.
        /// </summary>
        private class IC74154 : IC
        {
		    #region Properties
		    public override string Description => "4-line to 16-line Decoder";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT154.pdf";

		    public override int NumPins => 24;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("0") {output = true};
		        pins[1] = new ChipElm.Pin("1") {output = true};
		        pins[2] = new ChipElm.Pin("2") {output = true};
		        pins[3] = new ChipElm.Pin("3") {output = true};
		        pins[4] = new ChipElm.Pin("4") {output = true};
		        pins[5] = new ChipElm.Pin("5") {output = true};
		        pins[6] = new ChipElm.Pin("6") {output = true};
		        pins[7] = new ChipElm.Pin("7") {output = true};
		        pins[8] = new ChipElm.Pin("8") {output = true};
		        pins[9] = new ChipElm.Pin("9") {output = true};
		        pins[10] = new ChipElm.Pin("10") {output = true};
		        pins[11] = new ChipElm.Pin("GND");
		        pins[12] = new ChipElm.Pin("11") {output = true};
		        pins[13] = new ChipElm.Pin("12") {output = true};
		        pins[14] = new ChipElm.Pin("13") {output = true};
		        pins[15] = new ChipElm.Pin("14") {output = true};
		        pins[16] = new ChipElm.Pin("15") {output = true};
		        pins[17] = new ChipElm.Pin("G1");
		        pins[18] = new ChipElm.Pin("G2");
		        pins[19] = new ChipElm.Pin("D");
		        pins[20] = new ChipElm.Pin("C");
		        pins[21] = new ChipElm.Pin("B");
		        pins[22] = new ChipElm.Pin("A");
		        pins[23] = new ChipElm.Pin("VCC");
		    }

		    /// <summary>
		    /// Converts an output number into its slot, stepping over GND at slot 11. Numbers 0 to
		    /// 10 map to themselves and 11 to 15 map one higher; for example, 12 goes to slot 13.
		    /// </summary>
		    private static int BitToPin(int bit)
		    {
		        // Covers outputs 0 through 10, which sit before GND.
		        if (bit <= 10) return bit;
		        if (bit <= 15) return bit + 1;
		        return 0;
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(23, 11, pins)) return;
		        // Every output is first set high (inactive). This clears the output selected on
		        // the previous call before a new one is driven low.
		        for (int ii = 0; ii <= 10; ii++)
		            pins[ii].value = true;
		        for (int ii = 12; ii <= 16; ii++)
		            pins[ii].value = true;
		        // If either enable is high, the decoder returns with all sixteen outputs left
		        // high.
		        if (pins[17].value || pins[18].value) return;
		        // Builds the address with D as the high bit and A as the low bit. Example: D=1,
		        // C=0, B=1, A=1 gives 11, which BitToPin sends to slot 12.
		        int i = ((pins[19].value ? 1 : 0) << 3) |
		                       ((pins[20].value ? 1 : 0) << 2) |
		                       ((pins[21].value ? 1 : 0) << 1) |
		                       ((pins[22].value ? 1 : 0));
		        // Only the addressed output is driven low; all other outputs stay high from the
		        // loops above.
		        pins[BitToPin(i)].value = false;
		    }
            #endregion
        }
        
        /// <summary>
        /// Four 2-to-1 multiplexers sharing one select S and one active-low enable E.
        /// </summary>
        private class IC74157 : IC
        {
		    #region Properties

		    public override string Description => "Quad 2-input Multiplexer";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT157.pdf";

		    public override int NumPins => 16;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("S");
		        pins[1] = new ChipElm.Pin("A1");
		        pins[2] = new ChipElm.Pin("B1");
		        pins[3] = new ChipElm.Pin("Y1") { output = true };
		        pins[4] = new ChipElm.Pin("A2");
		        pins[5] = new ChipElm.Pin("B2");
		        pins[6] = new ChipElm.Pin("Y2") { output = true };
		        pins[7] = new ChipElm.Pin("GND");
		        pins[8] = new ChipElm.Pin("Y3") { output = true };
		        pins[9] = new ChipElm.Pin("B3");
		        pins[10] = new ChipElm.Pin("A3");
		        pins[11] = new ChipElm.Pin("Y4") { output = true };
		        pins[12] = new ChipElm.Pin("B4");
		        pins[13] = new ChipElm.Pin("A4");
		        pins[14] = new ChipElm.Pin("E") {lineOver = true};
		        pins[15] = new ChipElm.Pin("VCC");
		    }

		    /// <summary>
		    /// When enabled, select low passes input a and select high passes input b; a high
		    /// enable forces the output low. Every combination writes y.
		    /// </summary>
		    private static void ExecuteMultiplexer2(int s, int e, int a, int b, int y, ChipElm.Pin[] pins)
		    {
		        bool sv = pins[s].value;

		        // The enable is checked first, so it overrides the select line.
		        if (pins[e].value)
		        {
		            // enable high, output is 0
		            pins[y].value = false;
		        }
		        else if (!sv)
		        {
		            pins[y].value = pins[a].value;
		        }
		        else if (sv)
		        {
		            pins[y].value = pins[b].value;
		        }
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(15, 7, pins))
		            return;

		        // All four calls share select slot 0 and enable slot 14. For sections 3 and 4 the
		        // A input comes at the higher slot (10 and 13) and the B input at the lower one.
		        ExecuteMultiplexer2(0, 14, 1, 2, 3, pins);
		        ExecuteMultiplexer2(0, 14, 4, 5, 6, pins);
		        ExecuteMultiplexer2(0, 14, 10, 9, 8, pins);
		        ExecuteMultiplexer2(0, 14, 13, 12, 11, pins);
		    }
            #endregion
        }

        /// <summary>
        /// Synchronous 4-bit counter. Clear, load and count all happen only on a rising clock edge,
        /// with clear taking priority over load and load over counting.
        /// </summary>
        private class IC74163 : IC
        {
		    #region Fields

		    /// <summary>
		    /// Clock level from the previous call, used for rising-edge detection.
		    /// </summary>
		    private bool _lastCp = false;
		    /// <summary>
		    /// The current count. It lives in this field rather than the pins and is written to the
		    /// Q outputs on every call.
		    /// </summary>
		    private int _count = 0;

		    #endregion

		    #region Properties

		    public override string Description => "Synchronous 4-bit Counter";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT163.pdf";

		    public override int NumPins => 16;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("CLR") {lineOver = true};
		        // The clock slot has an empty name and is drawn with the clock marker instead of a
		        // label.
		        pins[1] = new ChipElm.Pin("") {clock = true}; // CP is clock
		        pins[2] = new ChipElm.Pin("A");
		        pins[3] = new ChipElm.Pin("B");
		        pins[4] = new ChipElm.Pin("C");
		        pins[5] = new ChipElm.Pin("D");
		        pins[6] = new ChipElm.Pin("ENP");
		        pins[7] = new ChipElm.Pin("GND");
		        pins[8] = new ChipElm.Pin("LOAD") {lineOver = true};
		        pins[9] = new ChipElm.Pin("ENT");
		        pins[10] = new ChipElm.Pin("QD") {output = true};
		        pins[11] = new ChipElm.Pin("QC") {output = true};
		        pins[12] = new ChipElm.Pin("QB") {output = true};
		        pins[13] = new ChipElm.Pin("QA") {output = true};
		        pins[14] = new ChipElm.Pin("RCO") {output = true};
		        pins[15] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(15, 7, pins))
		            return;
		        
		        // rising edge of clock
		        bool clk = pins[1].value;
		        // Only the low-to-high change of the clock acts, so CLR and LOAD are synchronous:
		        // holding them low between edges changes nothing.
		        if (!_lastCp && clk)
		        {
		            // Clear is tested first, so it wins over a load asserted on the same edge.
		            if (!pins[0].value)
		            {
		                // active low counter clear
		                _count = 0;
		            }
		            else
		            {
		                // LOAD low on an edge takes the parallel inputs A to D (slots 2 to 5) as
		                // the new count.
		                if (!pins[8].value)
		                {
		                    // active low load counter
		                    _count = DigitalIC.Read4BitBinary(2, 3, 4, 5, pins);
		                }
		                else
		                {
		                    // counting mode
		                    if (pins[6].value && pins[9].value)
		                    {
		                        // counter enabled
		                        _count = (_count + 1) & 31;
		                    }
		                }
		            }
		        }

		        // Outputs are refreshed on every call, not only on edges, so they always reflect
		        // _count; the slots are QA at 13 through QD at 10.
		        DigitalIC.Write4BitBinary(_count, 13, 12, 11, 10, pins);

		        // Ripple carry is computed from the output pins just written, together with ENT.
		        // Example: a count of 15 with ENT high drives RCO high, and RCO drops as soon as
		        // ENT goes low, even between clock edges.
		        pins[14].value = pins[10].value && pins[11].value && pins[12].value && pins[13].value && pins[9].value;

		        // Saved last, so the next call sees this call's level as the previous clock.
		        _lastCp = clk;
		    }
            #endregion
        }

        /// <summary>
        /// 8-bit serial-in, parallel-out shift register with an active-low master reset and a gated
        /// serial input.
        /// </summary>
        private class IC74164 : IC
        {
		    #region Fields

		    private bool _lastCp = false;
		    /// <summary>
		    /// Register bits Q0 to Q7. They are the chip's state and are copied to the output pins
		    /// at the end of each call.
		    /// </summary>
		    private readonly bool[] _q = new bool[8];

		    #endregion

		    #region Properties

		    public override string Description => "8-bit Serial-in Shift Register";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT164.pdf";

		    public override int NumPins => 14;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("DSA");
		        pins[1] = new ChipElm.Pin("DSB");
		        pins[2] = new ChipElm.Pin("Q0") {output = true};
		        pins[3] = new ChipElm.Pin("Q1") {output = true};
		        pins[4] = new ChipElm.Pin("Q2") {output = true};
		        pins[5] = new ChipElm.Pin("Q3") {output = true};
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("") {clock = true};
		        pins[8] = new ChipElm.Pin("MR") {lineOver = true};
		        pins[9] = new ChipElm.Pin("Q4") {output = true};
		        pins[10] = new ChipElm.Pin("Q5") {output = true};
		        pins[11] = new ChipElm.Pin("Q6") {output = true};
		        pins[12] = new ChipElm.Pin("Q7") {output = true};
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins)) return;
		        bool c = pins[7].value;
		        // Edge flag: true only on the call where the clock goes from low to high.
		        bool cp = !_lastCp && c;
		        // Master reset is checked on every call, whatever the clock is doing, so it clears
		        // the register asynchronously and blocks shifting while held low.
		        if (!pins[8].value)
		        {
		            // active low master reset
		            for (int ii = 0; ii < 8; ii++)
		                _q[ii] = false;
		        }
		        else
		        {
		            // AND together dsa and dsb
		            bool v = pins[0].value && pins[1].value;
		            // The serial bit is DSA AND DSB, so holding either input low shifts zeros in.
		            // Shifting copies from the top bit down so that no bit is overwritten before
		            // it has been moved.
		            if (cp)
		            {
		                // shift
		                _q[7] = _q[6];
		                _q[6] = _q[5];
		                _q[5] = _q[4];
		                _q[4] = _q[3];
		                _q[3] = _q[2];
		                _q[2] = _q[1];
		                _q[1] = _q[0];
		                _q[0] = v;
		            }
		        }
		        // Outputs are rewritten on every call. Q0 to Q3 use slots 2 to 5 and Q4 to Q7 use
		        // slots 9 to 12, skipping GND and the clock.
		        pins[2].value = _q[0];
		        pins[3].value = _q[1];
		        pins[4].value = _q[2];
		        pins[5].value = _q[3];
		        pins[9].value = _q[4];
		        pins[10].value = _q[5];
		        pins[11].value = _q[6];
		        pins[12].value = _q[7];
		        // Clock history is updated even during reset, so releasing MR while the clock is
		        // already high does not count as an edge.
		        _lastCp = c;
		    }
            #endregion
        }

        /// <summary>
        /// 8-bit shift register with parallel load, serial input and only the last stage, Q7,
        /// brought out. It has two clock inputs, and a rising edge on either one counts.
        /// </summary>
        private class IC74166 : IC
        {
		    #region Fields

		    private bool _lastCp1 = false;
		    private bool _lastCp2 = false;
		    /// <summary>
		    /// Register bits P0 to P7 once loaded; only _q[7] reaches a pin.
		    /// </summary>
		    private bool[] _q = new bool[8];

		    #endregion

		    #region Properties

		    public override string Description => "8-bit Shift Register";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT166.pdf";

		    public override int NumPins => 16;

		    #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("DS");
		        pins[1] = new ChipElm.Pin("P0");
		        pins[2] = new ChipElm.Pin("P1");
		        pins[3] = new ChipElm.Pin("P2");
		        pins[4] = new ChipElm.Pin("P3");
		        pins[5] = new ChipElm.Pin("CP2");
		        pins[6] = new ChipElm.Pin("CP1");
		        pins[7] = new ChipElm.Pin("GND");
		        pins[8] = new ChipElm.Pin("MR") {lineOver = true};
		        pins[9] = new ChipElm.Pin("P4");
		        pins[10] = new ChipElm.Pin("P5");
		        pins[11] = new ChipElm.Pin("P6");
		        pins[12] = new ChipElm.Pin("Q7") {output = true};
		        pins[13] = new ChipElm.Pin("P7") ;
		        pins[14] = new ChipElm.Pin("PE") {lineOver = true};
		        pins[15] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(15, 7, pins))
		            return;

		        bool cp1 = pins[6].value;
		        bool cp2 = pins[5].value;
		        // A rising edge on CP1 or on CP2 is enough to act.
		        bool cp = ((!_lastCp1 && cp1) || (!_lastCp2 && cp2));
		        // Branch order sets priority: master reset low clears the register on any call;
		        // then PE low with an edge loads in parallel; then PE high with an edge shifts.
		        if (!pins[8].value)
		        {
		            // active low master reset
		            for (int ii = 0; ii < 8; ii++)
		                _q[ii] = false;
		        }
		        else if (!pins[14].value && cp)
		        {
		            // load
		            _q[0] = pins[1].value;
		            _q[1] = pins[2].value;
		            _q[2] = pins[3].value;
		            _q[3] = pins[4].value;
		            _q[4] = pins[9].value;
		            _q[5] = pins[10].value;
		            _q[6] = pins[11].value;
		            _q[7] = pins[13].value;
		        }
		        else if (pins[14].value)
		        {
		            // shift
		            if (cp)
		            {
		                _q[7] = _q[6];
		                _q[6] = _q[5];
		                _q[5] = _q[4];
		                _q[4] = _q[3];
		                _q[3] = _q[2];
		                _q[2] = _q[1];
		                _q[1] = _q[0];
		                // DS enters at the bottom after the other bits have moved up by one, top
		                // first.
		                _q[0] = pins[0].value;
		            }
		        }
		        // Only the top stage is visible, so a bit takes eight clock edges to travel from
		        // DS to Q7.
		        pins[12].value = _q[7];
		        _lastCp1 = cp1;
		        _lastCp2 = cp2;
		    }
            #endregion
        }

        /// <summary>
        /// Four D flip-flops sharing one rising-edge clock and one active-low master reset, each
        /// with Q and Q-bar outputs.
        /// </summary>
        private class IC74175 : IC
        {
		    #region Fields

		    private bool _lastCp = false;

		    #endregion

		    #region Properties

		    public override string Description => "Quad D Flip-flops";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT175.pdf";

		    public override int NumPins => 16;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("MR") {lineOver = true};
		        pins[1] = new ChipElm.Pin("Q0") {output = true};
		        pins[2] = new ChipElm.Pin("Q0") {output = true, lineOver = true};
		        pins[3] = new ChipElm.Pin("D0");
		        pins[4] = new ChipElm.Pin("D1");
		        pins[5] = new ChipElm.Pin("Q1") {output = true, lineOver = true};
		        pins[6] = new ChipElm.Pin("Q1") {output = true};
		        pins[7] = new ChipElm.Pin("GND");
		        pins[8] = new ChipElm.Pin("CP");
		        pins[9] = new ChipElm.Pin("Q2") {output = true};
		        pins[10] = new ChipElm.Pin("Q2") {output = true, lineOver = true};
		        pins[11] = new ChipElm.Pin("D2");
		        pins[12] = new ChipElm.Pin("D3");
		        pins[13] = new ChipElm.Pin("Q3") {output = true, lineOver = true};
		        pins[14] = new ChipElm.Pin("Q3") {output = true};
		        pins[15] = new ChipElm.Pin("VCC");
		    }

		    /// <summary>
		    /// Unlike IC7474's version, this helper has no preset, clear or edge check; the caller
		    /// calls it only on a rising edge.
		    /// </summary>
		    private static void ExecuteDFlipFlop(int d, int q, int qn, ChipElm.Pin[] pins)
		    {
		        pins[q].value = pins[d].value;
		        pins[qn].value = !pins[q].value;
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(15, 7, pins))
		            return;
		        
		        bool c = pins[8].value;
		        
		        // Reset takes priority over the clock and applies on every call while MR is low.
		        if (!pins[0].value)
		        {
		            //  Active low master reset
		            for (int ii = 0; ii < pins.Length; ii++)
		            {
		                // The null check lets the loop run over every slot without depending on
		                // how SetupPins filled the array.
		                if (pins[ii] != null && pins[ii].output)
		                {
		                    // Each output is set to its own lineOver flag, so the Q pins go low
		                    // and the Q-bar pins (drawn with a line over) go high.
		                    pins[ii].value = pins[ii].lineOver;
		                }
		            }
		        }
		        else if (!_lastCp)
		        {
		            // rising edge clock
		            if (c)
		            {
		                //  Clock four D flip-flops
		                ExecuteDFlipFlop(3, 1, 2, pins);
		                ExecuteDFlipFlop(4, 6, 5, pins);
		                ExecuteDFlipFlop(11, 9, 10, pins);
		                ExecuteDFlipFlop(12, 14, 13, pins);
		            }
		        }

		        // Clock level is saved on every path, including reset, so an edge needs a low
		        // level seen by a previous call.
		        _lastCp = c;
		    }
            #endregion
        }
        
        
        /// <summary>
        /// Binary counter built from four toggle stages. Stages A and B are clocked by the INA and
        /// INB pins, and stages C and D are clocked by the inverted levels of the QB and QC pins.
        /// </summary>
        private class IC7493 : IC
        {
		    #region Fields

		    /// <summary>
		    /// One JK stage per output bit, each holding its own Q and previous clock.
		    /// </summary>
		    private readonly JK _a;
		    private readonly JK _b;
		    private readonly JK _c;
		    private readonly JK _d;

		    #endregion

		    #region Properties

		    public override string Description => "Binary Counter";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT93_CNV.pdf";


		    public override int NumPins => 14;

            #endregion

		    #region Methods

            /// <summary>
            /// Stages are created once per chip, so their states persist across Execute calls.
            /// </summary>
            public IC7493()
		    {
		        _a = new JK();
		        _b = new JK();
		        _c = new JK();
		        _d = new JK();
		    }

		    public override void SetupPins(ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("INB");
		        pins[1] = new ChipElm.Pin("R01");
		        pins[2] = new ChipElm.Pin("R02");
		        pins[3] = new ChipElm.Pin("NC");
		        pins[4] = new ChipElm.Pin("VCC");
		        pins[5] = new ChipElm.Pin("NC") {};
		        pins[6] = new ChipElm.Pin("NC");
		        pins[7] = new ChipElm.Pin("QC") { output = true };
		        pins[8] = new ChipElm.Pin("QB") { output = true };
		        pins[9] = new ChipElm.Pin("GND");
		        pins[10] = new ChipElm.Pin("QD") { output = true };
		        pins[11] = new ChipElm.Pin("QA") { output = true };
		        pins[12] = new ChipElm.Pin("NC");
		        pins[13] = new ChipElm.Pin("INA");
            }

            public override void Execute(ChipElm.Pin[] pins)
		    {
		        // In this package VCC is slot 4 and GND is slot 9, unlike most 14-pin parts here.
		        if (SetOff(4, 9, pins) )
		            return;
		        // Both reset inputs must be high to clear the counter; either one low allows
		        // counting.
		        bool reset = pins[1].value && pins[2].value;

		        // J and K are both true, so stage A toggles on each low-to-high change seen on
		        // INA.
		        _a.Execute(true, true, pins[13].value, reset);
		        // Stage B is clocked only by INB and not by QA, so the A stage and the B-C-D chain
		        // count independently unless QA is wired to INB.
		        _b.Execute(true, true, pins[0].value, reset);
		        // Stage C toggles when QB falls and stage D when QC falls, so the chain counts up.
		        // Those pins still hold the values from the previous call, because they are
		        // rewritten only below.
		        _c.Execute(true, true, !pins[8].value, reset);
		        _d.Execute(true, true, !pins[7].value, reset);

                // Stage outputs go back to the pins, where the next call reads QB and QC as the
                // clocks for stages C and D.
                pins[11].value = _a.Q;  // out QA
                pins[8].value = _b.Q;   // out QB
                pins[7].value = _c.Q;   // out QC
                pins[10].value = _d.Q;  // out QD
            }
            #endregion
        }
        
        /// <summary>
        /// Two 4-input NOR gates. The no-connect slots 5 and 7 are never read.
        /// </summary>
        private class IC744002 : IC
        {
		    #region Properties

		    public override string Description => "Dual 4-input NOR Gate";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT02.pdf";

		    public override int NumPins => 14;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        //  Aliases
		        pins[0] = new ChipElm.Pin("1Y") { output = true };
		        pins[1] = new ChipElm.Pin("1A");
		        pins[2] = new ChipElm.Pin("1B");
		        pins[3] = new ChipElm.Pin("1C");
		        pins[4] = new ChipElm.Pin("1D");
		        pins[5] = new ChipElm.Pin("NC");
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("NC");
		        pins[8] = new ChipElm.Pin("2A");
		        pins[9] = new ChipElm.Pin("2B");
		        pins[10] = new ChipElm.Pin("2C");
		        pins[11] = new ChipElm.Pin("2D");
		        pins[12] = new ChipElm.Pin("2Y") { output = true };
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;

		        // The output is high only when all four inputs are low.
		        pins[0].value = !(pins[1].value || pins[2].value || pins[3].value || pins[4].value);
		        pins[12].value = !(pins[8].value || pins[9].value || pins[10].value || pins[11].value);
		    }
		    #endregion
		}   

        /// <summary>
        /// Reuses IC74393's pins, counting logic and part text, replacing only the data sheet.
        /// </summary>
        private class IC7468 : IC74393
        {
		    #region Properties

		    public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn74ls68.pdf";
            #endregion
        }

        /// <summary>
        /// Same as IC7468: IC74393 behaviour with a different data sheet.
        /// </summary>
        private class IC7469 : IC74393
        {
		    #region Properties

		    public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn74ls69.pdf";
            #endregion
        }

        /// <summary>
        /// Two independent 4-bit counters, each advancing on the falling edge of its clock and each
        /// cleared by a high level on its CLR pin.
        /// </summary>
        private class IC74393 : IC
        {
		    #region Fields

		    /// <summary>
		    /// Per-counter counts, kept in the range 0 to 15 by the mask on increment.
		    /// </summary>
		    private int _count1 = 0;
		    private int _count2 = 0;

		    /// <summary>
		    /// Clock levels from the previous call, used to detect high-to-low changes.
		    /// </summary>
		    private bool _lastCp1 = false;
		    private bool _lastCp2 = false;

		    #endregion

		    #region Properties

		    public override string Description => "Dual 4-bit Binary Counter";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT393.pdf";

		    public override int NumPins => 14;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("CP1") {lineOver = true};
		        pins[1] = new ChipElm.Pin("CLR1");
		        pins[2] = new ChipElm.Pin("1QA") {output = true};
		        pins[3] = new ChipElm.Pin("1QB") {output = true};
		        pins[4] = new ChipElm.Pin("1QC") {output = true};
		        pins[5] = new ChipElm.Pin("1QD") {output = true};
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("2QD") {output = true};
		        pins[8] = new ChipElm.Pin("2QC") {output = true};
		        pins[9] = new ChipElm.Pin("2QB") {output = true};
		        pins[10] = new ChipElm.Pin("2QA") {output = true};
		        pins[11] = new ChipElm.Pin("CLR2");
		        pins[12] = new ChipElm.Pin("CP2") {lineOver = true};
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins)) return;

		        // implement 2 binary counters

		        // counter 1 counts on the falling edge of CP1
		        bool clk1 = _lastCp1 && !pins[0].value;
		        // CLR is active high here, and it holds the counter at zero for as long as it
		        // stays high.
		        bool clr1 = pins[1].value;
		        if (clr1)
		        {
		            // clear
		            if (_count1 != 0)
		            {
		                // Pins are written only when the count actually changes, so a held clear
		                // does not rewrite the outputs on every call.
		                _count1 = 0;
		                DigitalIC.Write4BitBinary(_count1, 2, 3, 4, 5, pins);
		            }
		        }
		        else
		        {
		            // clock
		            if (clk1)
		            {
		                // falling edge
		                _count1 = (_count1 + 1) & 15;
		                // Masking with 15 wraps 15 back to 0, for example (15 + 1) & 15 = 0.
		                DigitalIC.Write4BitBinary(_count1, 2, 3, 4, 5, pins);
		            }
		        }

		        // counter 2 counts on the falling edge of CP2
		        bool clk2 = _lastCp2 && !pins[12].value;
		        // Counter 2 mirrors counter 1, with CLR2 at slot 11 and outputs QA to QD at slots
		        // 10, 9, 8 and 7.
		        bool clr2 = pins[11].value;
		        if (clr2)
		        {
		            // clear
		            if (_count2 != 0)
		            {
		                _count2 = 0;
		                DigitalIC.Write4BitBinary(_count2, 10, 9, 8, 7, pins);
		            }
		        }
		        else
		        {
		            // clock
		            if (clk2)
		            {
		                // falling edge
		                _count2 = (_count2 + 1) & 15;
		                DigitalIC.Write4BitBinary(_count2, 10, 9, 8, 7, pins);
		            }
		        }

		        // Both clock levels are saved after use, so a falling edge is seen exactly once.
		        _lastCp1 = pins[0].value;
		        _lastCp2 = pins[12].value;
		    }
            #endregion
        }

        /// <summary>
        /// 8-bit shift register feeding an 8-bit storage latch. SHCP shifts DS in, STCP copies the
        /// shift stage into the latch, and the latch drives Q0 to Q7 while Q7S shows the last shift
        /// bit.
        /// </summary>
        private class IC74595 : IC
        {
		    #region Fields

		    /// <summary>
		    /// The storage latch; its bits appear on Q0 (slot 14) and Q1 to Q7 (slots 0 to 6).
		    /// </summary>
		    private readonly bool[] _q = new bool[8];
		    /// <summary>
		    /// The shift stage; _qs[7] appears on Q7S at slot 8.
		    /// </summary>
		    private readonly bool[] _qs = new bool[8];
            private bool _lastShcp = false;
		    private bool _lastStcp = false;
            #endregion

		    #region Properties

		    public override string Description => "Serial-in Shift Register with Output Latches";

		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT595.pdf";

		    public override int NumPins => 16;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("Q1") {output = true};
		        pins[1] = new ChipElm.Pin("Q2") {output = true};
		        pins[2] = new ChipElm.Pin("Q3") {output = true};
		        pins[3] = new ChipElm.Pin("Q4") {output = true};
		        pins[4] = new ChipElm.Pin("Q5") {output = true};
		        pins[5] = new ChipElm.Pin("Q6") {output = true};
		        pins[6] = new ChipElm.Pin("Q7") {output = true};
		        pins[7] = new ChipElm.Pin("GND");
		        pins[8] = new ChipElm.Pin("Q7S") {output = true};
		        pins[9] = new ChipElm.Pin("MR") {lineOver = true};
		        pins[10] = new ChipElm.Pin("SHCP");
		        pins[11] = new ChipElm.Pin("STCP");
		        pins[12] = new ChipElm.Pin("OE") {lineOver = true};
		        pins[13] = new ChipElm.Pin("DS");
		        pins[14] = new ChipElm.Pin("Q0") {output = true};
		        pins[15] = new ChipElm.Pin("VCC");
		    }

		    /// <summary>
		    /// Runs the base reset first, then clears both registers and the edge history, so the
		    /// first clock seen afterwards starting high counts as a rising edge.
		    /// </summary>
		    public override void Reset()
		    {
		        base.Reset();
		        for (int ii = 0; ii < 8; ii++)
		        {
		            _q[ii] = _qs[ii] = false;
		        }
		        _lastShcp = false;
		        _lastStcp = false;
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(15, 7, pins)) return;

		        bool shcp = pins[10].value;
		        // cp1 marks a rising edge on the shift clock, and cp2 (below) marks one on the
		        // storage clock.
		        bool cp1 = !_lastShcp && shcp;
		        bool scp = pins[11].value;
		        bool cp2 = !_lastStcp && scp;
		        // OE and MR are used at the levels read from their pins; the blocks that follow
		        // branch on combinations of the two.
		        bool oe = pins[12].value;
		        bool mr = pins[9].value;
		        bool ds = pins[13].value;
		        // With OE and MR both low, the shift stage and Q7S are cleared on every call.
		        if( !oe && !mr)
		        {
		            pins[8].value = false;
		            for (int ii = 0; ii < 8; ii++)
		                _qs[ii] = false;
		        }
		        // A storage edge with OE and MR low also clears the latch and drives all eight
		        // parallel outputs low.
		        if (cp2 && !oe && !mr)
		        {
		            pins[8].value = false;
		            for (int ii = 0; ii < 8; ii++)
		                _qs[ii] = _q[ii] = false;
		            for (int ii = 0; ii <= 6; ii++)
		                pins[ii].value = false;
		            pins[14].value = false;
		        }
		        // OE high with MR low clears the shift stage and Q7S, and switches each parallel
		        // output pin's output flag off, setting it low.
		        if (oe && !mr)
		        {
		            for (int ii = 0; ii <8; ii++)
                        _qs[ii]=false;
		            pins[8].value = false;
		            for (int ii = 0; ii <= 6; ii++)
		            {
		                // NeedsAnalysis is raised if any of these pins was still an output, so the
		                // pin role change is flagged; once it has been raised it stays raised.
		                NeedsAnalysis = NeedsAnalysis || pins[ii].output;
		                pins[ii].output = false;
		                pins[ii].value = false;
		            }
		            NeedsAnalysis = NeedsAnalysis || pins[14].output;
		            pins[14].output = false;
		            pins[14].value = false;
		        }
             
		        // Shifting needs a shift-clock edge, OE low and MR high.
		        if (cp1 && !oe)
		        {
		            if (mr)
		            {
		                if (cp2)
		                {
		                    // When both clocks rise on the same call, the latch takes the shift
		                    // stage before it moves. Example: if _qs[0] was false and DS is true,
		                    // the latch gets false, and the true bit reaches only the shift stage.
		                    for (int ii = 0; ii < 8; ii++)
		                        _q[ii] = _qs[ii];	// copy shift register to latch on rising cp2
		                    // Latch bit n+1 goes to slot n, because Q1 to Q7 occupy slots 0 to 6
		                    // while Q0 sits at slot 14.
		                    for (int ii = 0; ii <= 6; ii++)
		                        pins[ii].value = _q[ii + 1];	// output latch contents
		                    pins[14].value = _q[0];
		                }
		                // Q7S takes the top bit before the shift, so it shows the bit being pushed
		                // out.
		                pins[8].value = _qs[7];
		                //  shift shift register

		                for (int ii = 7; ii >= 1; ii--)
		                    _qs[ii] = _qs[ii - 1];
		                // DS enters at the bottom after the other bits have moved up by one, top
		                // first.
		                _qs[0] = ds;
           		    }
		        }
		        // Covers a storage-clock edge without a shift edge: the latch is copied and the
		        // outputs are refreshed with no shift.
		        if (!cp1)
		        {
		            if (cp2 && !oe)
		            {
		                if (mr)
		                {
		                    for (int ii = 0; ii < 8; ii++)
		                        _q[ii] = _qs[ii];	// copy shift register to latch on rising cp2
		                    for (int ii = 0; ii <= 6; ii++)
		                        pins[ii].value = _q[ii + 1];	// output latch contents
		                    pins[14].value = _q[0];
		                }
		            }
		        }
		        // Both clock levels are stored at the end, so the edge flags on the next call
		        // compare against this call.
		        _lastShcp = shcp;
		        _lastStcp = scp;
		    }
		    #endregion
		}      

        /// <summary>
        /// Single 2-input NOR in a 5-pin package, with the same B-before-A slot order as IC741G86.
        /// </summary>
        private class IC741G02 : IC
        {
		    public override string Description => "Single 2-input NOR Gate";
		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT1G02.pdf";
		    public override int NumPins => 5;

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("B");
		        pins[1] = new ChipElm.Pin("A");
		        pins[2] = new ChipElm.Pin("GND");
		        pins[3] = new ChipElm.Pin("Y") {output = true};
		        pins[4] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(4, 2, pins))
		            return;

		        pins[3].value = !(pins[1].value || pins[0].value);
		    }
        }
        
        /// <summary>
        /// One 8-input NAND gate. Slots 8, 9 and 12 are no-connects and never read.
        /// </summary>
        private class IC7430 : IC
        {
		    #region Properties
		    public override string Description => "8-input NAND Gate";
		    public override string DataSheet => "http://www.nxp.com/documents/data_sheet/74HC_HCT30.pdf";
		    public override int NumPins => 14;

            #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("A");
		        pins[1] = new ChipElm.Pin("B");
		        pins[2] = new ChipElm.Pin("C");
		        pins[3] = new ChipElm.Pin("D");
		        pins[4] = new ChipElm.Pin("E");
		        pins[5] = new ChipElm.Pin("F");
		        pins[6] = new ChipElm.Pin("GND");
		        pins[7] = new ChipElm.Pin("Y") {output = true};
		        pins[8] = new ChipElm.Pin("NC");
		        pins[9] = new ChipElm.Pin("NC");
		        pins[10] = new ChipElm.Pin("G");
		        pins[11] = new ChipElm.Pin("H");
		        pins[12] = new ChipElm.Pin("NC");
		        pins[13] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(13, 6, pins))
		            return;

		        // The output is low only when all eight inputs A to H are high; any single low
		        // input drives Y high.
		        pins[7].value = !(pins[0].value && pins[1].value &&
		                        pins[2].value && pins[3].value &&
		                        pins[4].value && pins[5].value &&
		                        pins[10].value && pins[11].value);
		    }
            #endregion
        }

        /// <summary>
        /// 4-bit binary full adder with carry in (C0) and carry out (C4).
        /// </summary>
        private class IC74283 : IC
        {
		    #region Properties
		    public override string Description => "4-bit Binary Adder";
		    public override string DataSheet => "http://www.ti.com/lit/ds/symlink/sn74ls283.pdf";
		    public override int NumPins => 16;

		    #endregion

		    #region Methods

		    public override void SetupPins (ChipElm.Pin[] pins)
		    {
		        pins[0] = new ChipElm.Pin("S2") {output = true};
		        pins[1] = new ChipElm.Pin("B2");
		        pins[2] = new ChipElm.Pin("A2");
		        pins[3] = new ChipElm.Pin("S1") {output = true};
		        pins[4] = new ChipElm.Pin("A1");
		        pins[5] = new ChipElm.Pin("B1");
		        pins[6] = new ChipElm.Pin("C0");
		        pins[7] = new ChipElm.Pin("GND");
		        pins[8] = new ChipElm.Pin("C4") {output = true};
		        pins[9] = new ChipElm.Pin("S4") {output = true};
		        pins[10] = new ChipElm.Pin("B4");
		        pins[11] = new ChipElm.Pin("A4");
		        pins[12] = new ChipElm.Pin("S3") {output = true};
		        pins[13] = new ChipElm.Pin("A3");
		        pins[14] = new ChipElm.Pin("B3");
		        pins[15] = new ChipElm.Pin("VCC");
		    }

		    public override void Execute(ChipElm.Pin[] pins)
		    {
		        if (SetOff(15, 7, pins))
		            return;
		        // Each operand's four bits come from scattered slots: A1, A2, A3 and A4 at 4, 2,
		        // 13 and 11, and B at 5, 1, 14 and 10.
		        int a = DigitalIC.Read4BitBinary(4, 2, 13, 11, pins);
		        int b = DigitalIC.Read4BitBinary(5, 1, 14, 10, pins);
		        // With two 4-bit operands and a carry bit, x runs from 0 to 31 (15 + 15 + 1).
		        int x = a + b + (pins[6].value ? 1 : 0);
		        DigitalIC.Write4BitBinary(x, 3, 0, 12, 9, pins);
		        // Bit 4 (value 16) is the carry out. Example: 9 + 8 + 1 = 18 = 16 + 2, so C4 goes
		        // high and 2 is what is left for the sum.
		        pins[8].value = (x & 16) != 0;
		    }
            #endregion
        }

        /// <summary>
        /// Minimal JK flip-flop used by IC7493. It is not derived from IC, so it is never
        /// registered as a part.
        /// </summary>
        private class JK
        {
		    #region Fields

		    /// <summary>
		    /// Clock level from the previous call, for detecting a rising edge.
		    /// </summary>
		    private bool _lastClock = false;
		    /// <summary>
		    /// Current output, read directly by IC7493 after each Execute.
		    /// </summary>
		    public bool Q = false;

		    #endregion

		    #region Methods

		    /// <summary>
		    /// Reset clears Q at any time and overrides the clock. Otherwise only a rising clock
		    /// acts: J and K both high toggles, K alone clears, J alone sets, and neither high
		    /// holds Q.
		    /// </summary>
		    public bool Execute(bool j, bool k, bool clock, bool reset)
		    {
		        // Even during reset the clock history is still updated below, so releasing reset
		        // while the clock is high does not produce an edge.
		        if (reset) Q = false;
		        else if (clock && !_lastClock)
		        {
		            // Toggle example: Q false, and a rising clock with J=K=true makes Q true; the
		            // next rising edge makes it false again.
		            if (j && k) Q = !Q;
		            else if (!j && k) Q = false;
		            else if (j && !k) Q = true;
		        }
		        // Stored on every call, so an edge needs a low level to have been seen on some
		        // earlier call.
		        _lastClock = clock;
		        return Q;
		    }

            #endregion
        }

		#endregion
	}
}
