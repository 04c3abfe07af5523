/*
 * Supplies a catalog of CMOS logic chip models for the generic digital IC element. A static
 * constructor scans the assembly by reflection for every subclass of the nested IC base. Each is
 * keyed by its type name without the first two characters, so IC4017 is chosen under 4017, and the
 * default is 4000. Each model declares its pins in SetupPins and recomputes output values from
 * input values in Execute. Any state kept between steps, such as the IC4017 counter, lives in the
 * model's own fields. IC4051 instead switches which channel pin is connected to Z, and flags when
 * that changes.
 */
namespace Circuit.Elements
{
    using System.Collections.Generic;
    using System;

    public class IC4000Elm : DigitalICElm
    {
        /// <summary>
        /// Shared by all instances and built once in the static constructor.
        /// </summary>
        private static readonly Dictionary<string, Type> _icTypes;

        static IC4000Elm()
        {
            _icTypes = new Dictionary<string, Type>();
            Type parent = typeof(IC);
            Type[] types = parent.Assembly.GetTypes();
            foreach (Type t in types)
            {
                // Only strict subclasses of the nested IC are taken, so the abstract base itself
                // and types that do not derive from it are left out.
                if (parent.IsAssignableFrom(t) && t != parent)
                {
                    // Type.Name of a nested type has no outer-class prefix, so IC4001 becomes key
                    // 4001. Two types with the same key would make Add throw and fail the static
                    // constructor.
                    string id = t.Name.Substring(2);
                    _icTypes.Add(id, t);
                }
            }
        }

        /// <summary>
        /// Construct a new <see cref="IC4000Elm"/>
        /// </summary>
        public IC4000Elm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
            : base(sim, xa, ya, xb, yb, f, st)
        {
        }

        public override string DescriptionText
        {
            get
            {
                return "4000 Series CMOS ICs.";
            }
        }

        public override string WikipediaUrl
        {
            get
            {
                return "http://en.wikipedia.org/wiki/4000_series";
            }
        }

        public override string getChipName()
        {
            // Without a model the chip gets a generic name.
            return _ic != null ? _ic.Name + " " + _ic.Description : "4000 Series IC";
        }

        public override int GetTypeId()
        {
            return 275;
        }

        protected override string DefaultIC
        {
            // Must be a key of _icTypes, and the IC4000 model provides it.
            get { return "4000"; }
        }

        protected override Dictionary<string, Type> ICTypes
        {
            get { return _icTypes; }
        }

        /// <summary>
        /// Deriving from this base is what places a model in the catalog.
        /// </summary>
        private abstract class IC : CmosIC
        {
            protected IC()
            {
            }
        }

        private class IC4000 : IC
        {
            /// <summary>
            /// Construct a new <see cref="IC4000"/>
            /// </summary>
            public IC4000()
            {
            }

            public override string Description
            {
                get
                {
                    return "Dual 3-input NOR gate and inverter";
                }
            }

            public override string DataSheet
            {
                get
                {
                    return "http://www.nxp.com/documents/data_sheet/HEF4000B_CNV.pdf";
                }
            }

            public override int NumPins
            {
                get
                {
                    return 14;
                }
            }

            /// <summary>
            /// Slot indices set here are the indices Execute reads and passes to SetOff.
            /// </summary>
            public override void SetupPins(Pin[] pins)
            {
                // nc slots are ordinary input pins that no gate reads.
                pins[0] = new Pin("nc");
                pins[1] = new Pin("nc");
                pins[2] = new Pin("I1");
                pins[3] = new Pin("I2");
                pins[4] = new Pin("I3");
                pins[5] = new Pin("O1") { output = true };
                pins[6] = new Pin("VSS");
                pins[7] = new Pin("I7");
                pins[8] = new Pin("O3") { output = true };
                pins[9] = new Pin("O2") { output = true };
                pins[10] = new Pin("I4");
                pins[11] = new Pin("I5");
                pins[12] = new Pin("I6");
                pins[13] = new Pin("VDD");
            }

            public override void Execute(Pin[] pins)
            {
                // Indices 13 and 6 are the VDD and VSS slots. When SetOff returns true the gate
                // logic is skipped for this step.
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                // Gate 1 NORs I1 to I3 into O1, gate 2 NORs I4 to I6 into O2, and I7 is inverted
                // into O3.
                pins[5].value = !(pins[2].value || pins[3].value || pins[4].value);
                pins[9].value = !(pins[10].value || pins[11].value || pins[12].value);
                pins[8].value = !pins[7].value;
            }
        }

        private class IC4001 : IC
        {
            /// <summary>
            /// Construct a new <see cref="IC4001"/>
            /// </summary>
            public IC4001()
            {
            }

            public override string Description
            {
                get
                {
                    return "Quad 2-input NOR gate";
                }
            }

            public override string DataSheet
            {
                get
                {
                    return "http://www.nxp.com/documents/data_sheet/HEF4001B.pdf";
                }
            }

            public override int NumPins
            {
                get
                {
                    return 14;
                }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("1B");
                pins[2] = new Pin("1Y") { output = true };
                pins[3] = new Pin("2Y") { output = true };
                pins[4] = new Pin("2A");
                pins[5] = new Pin("2B");
                pins[6] = new Pin("VSS");
                pins[7] = new Pin("3A");
                pins[8] = new Pin("3B");
                pins[9] = new Pin("3Y") { output = true };
                pins[10] = new Pin("4Y") { output = true };
                pins[11] = new Pin("4A");
                pins[12] = new Pin("4B");
                pins[13] = new Pin("VDD");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                // Each output is the NOR of its two inputs, so 1Y is true only when 1A and 1B are
                // both false.
                pins[2].value = !(pins[0].value || pins[1].value);
                pins[3].value = !(pins[4].value || pins[5].value);
                pins[9].value = !(pins[7].value || pins[8].value);
                pins[10].value = !(pins[11].value || pins[12].value);
            }
        }

        private class IC4002 : IC
        {
            /// <summary>
            /// Construct a new <see cref="IC4002"/>
            /// </summary>
            public IC4002()
            {
            }

            public override string Description
            {
                get
                {
                    return "Dual 4-input NOR gate";
                }
            }

            public override string DataSheet
            {
                get
                {
                    return "http://www.nxp.com/documents/data_sheet/HEF4002B_CNV.pdf";
                }
            }

            public override int NumPins
            {
                get
                {
                    return 14;
                }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("O1") { output = true };
                pins[1] = new Pin("I1");
                pins[2] = new Pin("I2");
                pins[3] = new Pin("I3");
                pins[4] = new Pin("I4");
                // Neither nc slot is read by Execute.
                pins[5] = new Pin("nc");
                pins[6] = new Pin("VSS");
                pins[7] = new Pin("nc");
                pins[8] = new Pin("I5");
                pins[9] = new Pin("I6");
                pins[10] = new Pin("I7");
                pins[11] = new Pin("I8");
                pins[12] = new Pin("O2") { output = true };
                pins[13] = new Pin("VDD");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                // Each output is true only when all four of its inputs are false.
                pins[0].value = !(pins[1].value || pins[2].value || pins[3].value || pins[4].value);
                pins[12].value = !(pins[8].value || pins[9].value || pins[10].value || pins[11].value);
            }
        }

        private class IC4011 : IC
        {
            /// <summary>
            /// Construct a new <see cref="IC4011"/>
            /// </summary>
            public IC4011()
            {
            }

            public override string Description
            {
                get
                {
                    return "Quad 2-input NAND gate";
                }
            }

            public override string DataSheet
            {
                get
                {
                    return "http://www.nxp.com/documents/data_sheet/HEF4011B.pdf";
                }
            }

            public override int NumPins
            {
                get
                {
                    return 14;
                }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("1A");
                pins[1] = new Pin("1B");
                pins[2] = new Pin("1Y") { output = true };
                pins[3] = new Pin("2Y") { output = true };
                pins[4] = new Pin("2A");
                pins[5] = new Pin("2B");
                pins[6] = new Pin("VSS");
                pins[7] = new Pin("3A");
                pins[8] = new Pin("3B");
                pins[9] = new Pin("3Y") { output = true };
                pins[10] = new Pin("4Y") { output = true };
                pins[11] = new Pin("4A");
                pins[12] = new Pin("4B");
                pins[13] = new Pin("VDD");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(13, 6, pins))
                {
                    return;
                }
                // NAND: 1Y is false only when 1A and 1B are both true.
                pins[2].value = !(pins[0].value && pins[1].value);
                pins[3].value = !(pins[4].value && pins[5].value);
                pins[9].value = !(pins[7].value && pins[8].value);
                pins[10].value = !(pins[11].value && pins[12].value);
            }
        }

        private class IC4017 : IC
        {
            /// <summary>
            /// Previous CP0 and CP1 levels, kept between steps for edge detection. The count runs
            /// from 0 to 9.
            /// </summary>
            private bool lcp0 = false;
            private bool lcp1 = false;
            private int count = 0;

            /// <summary>
            /// Construct a new <see cref="IC4017"/>
            /// </summary>
            public IC4017()
            {
            }

            public override string Description
            {
                get
                {
                    return "5-stage Johnson decade counter";
                }
            }

            public override string DataSheet
            {
                get
                {
                    return "http://www.nxp.com/documents/data_sheet/HEF4017B.pdf";
                }
            }

            public override int NumPins
            {
                get
                {
                    return 16;
                }
            }

            public override void SetupPins(Pin[] pins)
            {
                // Outputs are spread over the slots out of numeric order, so Execute sets each by
                // slot index: Q0 is pins[2] and Q9 is pins[10].
                pins[0] = new Pin("Q5") { output = true };
                pins[1] = new Pin("Q1") { output = true };
                pins[2] = new Pin("Q0") { output = true };
                pins[3] = new Pin("Q2") { output = true };
                pins[4] = new Pin("Q6") { output = true };
                pins[5] = new Pin("Q7") { output = true };
                pins[6] = new Pin("Q3") { output = true };
                pins[7] = new Pin("VSS");
                pins[8] = new Pin("Q8") { output = true };
                pins[9] = new Pin("Q4") { output = true };
                pins[10] = new Pin("Q9") { output = true };
                // Q5-9 and CP1 are drawn with an overbar.
                pins[11] = new Pin("Q5-9") { output = true, lineOver = true };
                pins[12] = new Pin("CP1") { lineOver = true };
                pins[13] = new Pin("CP0");
                pins[14] = new Pin("MR");
                pins[15] = new Pin("VDD");
            }

            public override void Reset()
            {
                base.Reset();
                // Clearing the remembered clock levels means a CP0 that is already high on the
                // next step counts as a rising edge.
                lcp0 = lcp1 = false;
                count = 0;
            }

            public override void Execute(Pin[] pins)
            {
                // Here VDD and VSS are slots 15 and 7 of the 16 pins.
                if (SetOff(15, 7, pins))
                {
                    return;
                }

                // While MR is true the count is held at 0 and no edge advances it.
                bool mr = pins[14].value;
                if (mr)
                {
                    count = 0;
                }

                // CP0 positive edge
                bool cp0 = pins[13].value;
                bool cp1 = pins[12].value;
                // Rising edge of CP0 and falling edge of CP1, found by comparing with the previous
                // step's levels.
                bool cp0e = !lcp0 && cp0;
                bool cp1e = lcp1 && !cp1;
                // The previous levels are updated even during reset, so an edge seen while MR was
                // high is not counted once MR falls.
                lcp0 = cp0;
                lcp1 = cp1;
                if (!mr)
                {
                    // The counter advances on a CP1 falling edge while CP0 is high, or on a CP0
                    // rising edge while CP1 is low. From 9 it wraps to 0.
                    if ((cp0 && cp1e) || (cp0e && !cp1))
                    {
                        count++;
                        if (count > 9)
                        {
                            count = 0;
                        }
                    }
                }

                // set outputs according to count
                pins[2].value = (count == 0);
                // Together with the line above, exactly one Q output is true, the one matching
                // count: count 3 makes only Q3, pins[6], true.
                pins[1].value = (count == 1);
                pins[3].value = (count == 2);
                pins[6].value = (count == 3);
                pins[9].value = (count == 4);
                pins[0].value = (count == 5);
                pins[4].value = (count == 6);
                pins[5].value = (count == 7);
                pins[8].value = (count == 8);
                pins[10].value = (count == 9);

                // Q5-9 is true for counts 0 to 4 and false for 5 to 9. The wrap from 9 to 0 raises
                // it again.
                pins[11].value = (count < 5);
            }
        }

        private class IC4051 : IC
        {
            /// <summary>
            /// Selected channel from 0 to 7, or -1 when none is selected.
            /// </summary>
            private int state = 0;

            public IC4051()
            {
            }

            public override string Description
            {
                get
                {
                    return "8-channel analog multiplexer/demultiplexer";
                }
            }

            public override string DataSheet
            {
                get
                {
                    return "http://www.nxp.com/documents/data_sheet/HEF4051B.pdf";
                }
            }

            public override int NumPins
            {
                get
                {
                    return 16;
                }
            }

            public override void SetupPins(Pin[] pins)
            {
                pins[0] = new Pin("Y4");
                pins[1] = new Pin("Y6");
                pins[2] = new Pin("Z");
                pins[3] = new Pin("Y7");
                pins[4] = new Pin("Y5");
                pins[5] = new Pin("E") { lineOver = true };
                pins[6] = new Pin("VEE");
                pins[7] = new Pin("VSS");
                pins[8] = new Pin("S3");
                pins[9] = new Pin("S2");
                pins[10] = new Pin("S1");
                pins[11] = new Pin("Y3");
                pins[12] = new Pin("Y0");
                pins[13] = new Pin("Y1");
                pins[14] = new Pin("Y2");
                pins[15] = new Pin("VDD");
            }

            public override void Execute(Pin[] pins)
            {
                if (SetOff(15, 7, pins))
                {
                    return;
                }

                // E carries an overbar, and a true E here selects no channel.
                bool enable = pins[5].value;
                if (enable)
                {
                    state = -1;
                }
                else
                {
                    // The select bits form a binary number with S3 as the high bit: S3 true, S2
                    // false and S1 true give 5, which connects Y5 at slot 4.
                    int s3 = pins[8].value ? 1 : 0;
                    int s2 = pins[9].value ? 1 : 0;
                    int s1 = pins[10].value ? 1 : 0;
                    state = s3 * 4 + s2 * 2 + s1;
                }

                // Channels Y0 to Y7 sit at slots 12, 13, 14, 11, 0, 4, 1 and 3. Each call compares
                // its channel number with state.
                SetConnected(12, 0, pins);
                SetConnected(13, 1, pins);
                SetConnected(14, 2, pins);
                SetConnected(11, 3, pins);
                SetConnected(0, 4, pins);
                SetConnected(4, 5, pins);
                SetConnected(1, 6, pins);
                SetConnected(3, 7, pins);
            }

            private void SetConnected(int pin, int index, Pin[] pins)
            {
                Pin p = pins[pin];
                int oldState = p.ConnectedTo;
                // The selected channel is linked to index 2, the Z slot, and all others to -1.
                // With state -1 none match.
                p.ConnectedTo = state != index ? -1 : 2;
                // The flag stays set once any channel changes during this Execute. The element
                // then recounts its voltage sources and re-analyzes the circuit.
                NeedsAnalysis = NeedsAnalysis || (oldState != p.ConnectedTo);
            }
        }
    }
}
