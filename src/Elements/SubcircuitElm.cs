/*
 * Embeds another circuit, fetched by path from the subcircuit repository, as a chip whose pins are
 * that circuit's port elements. LoadElements reads the stored dump into a temporary child
 * simulator, discards its scopes, takes all of its elements and reattaches them to the parent
 * circuit, then rebuilds the pins from the ports. _portFromPost maps each post index to its port,
 * so info, scope values and GetPostPort can read port voltages. Choosing another path in the
 * editor deletes the old elements and loads again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Circuit.Elements
{
    public class SubcircuitElm : ChipElm
    {
        /// <summary>
        /// This is the largest number of pin slots CreatePins will lay out, and gaps left by
        /// missing numbers count toward it.
        /// </summary>
        public const int MaxNumberOfPins = 32;
        string _circuitPath;
        List<CircuitElm> _elements = new List<CircuitElm>();
        List<PortElm> _portElements = new List<PortElm>();
        string _pathLabel = "";
        string _chipLabel = "";
        /// <summary>
        /// This array runs parallel to pins: entry k is the port behind post k.
        /// </summary>
        private PortElm[] _portFromPost = new PortElm[0];

        public SubcircuitElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
            : base(sim, xa, ya, xb, yb, f, st)
        {
            // dump stores the path URI-escaped so it stays a single token without whitespace, and
            // unescaping here reverses that.
            _circuitPath = Uri.UnescapeDataString(st.NextToken(""));
            LoadElements();
        }
        public override string DescriptionText => "Uses another circuit file as a black box element.";

        public override string WikipediaUrl => "http://en.wikipedia.org/wiki/Black_box";

        public string CircuitPath => _circuitPath;

        public string SubcircuitRepositoryAppId { get; private set; }

        public List<CircuitElm> Elements => _elements;

        public override string dump()
        {
            return base.dump() + " " + Uri.EscapeDataString(_circuitPath);
        }

        public override int GetTypeId() { return 220; }

        public override int getInternalNodeCount()
        {
            return 0;
        }

        public override int getVoltageSourceCount()
        {
            return 0;
        }

        protected override void OnNameChanged()
        {
            base.OnNameChanged();

            SetLabels();
        }

        protected override string ChipLabel => _chipLabel;

        private void SetLabels()
        {
            // The label falls back to "Subcircuit" when the path has no file name. Once the
            // element is named it becomes "Name (file)", so the name U1 with path amp.txt gives
            // "U1 (amp)".
            _pathLabel = System.IO.Path.GetFileNameWithoutExtension(_circuitPath);
            if (string.IsNullOrEmpty(_pathLabel))
                _pathLabel = "Subcircuit";
            if (string.IsNullOrEmpty(Name))
                _chipLabel = _pathLabel;
            else
                _chipLabel = Name + " (" + _pathLabel + ")";
        }

        private void LoadElements()
        {
            SetLabels();

            // The old inner elements each get their delete call before the list is replaced on
            // reload.
            foreach (var elm in _elements)
                elm.delete();
            _elements = new List<CircuitElm>();

            if (Circuit != null && Circuit.SubcircuitRepo != null)
            {
                // Load
                try
                {
                    var subcircuitDump = Circuit.SubcircuitRepo.Find(_circuitPath);
                    // This walks up through ParentCircuit, and if any enclosing circuit's
                    // repository already has the dump's AppId, the load is skipped. A circuit that
                    // includes itself, directly or indirectly, therefore ends up with no elements
                    // instead of nesting without end.
                    bool circuitExistsInRecursionChain = false;
                    for (var c = Circuit; subcircuitDump != null && c != null && !circuitExistsInRecursionChain; c = c.ParentCircuit)
                        circuitExistsInRecursionChain = c.Repository.AppId == subcircuitDump.RepositoryAppId;
                    if (subcircuitDump != null && !circuitExistsInRecursionChain && !string.IsNullOrEmpty(subcircuitDump.Dump))
                    {
                        // The child repository carries the dump's AppId, which any deeper
                        // subcircuit's recursion check compares against, and it resolves further
                        // subcircuits through the same lookup.
                        var repo = new NoCircuitRepo()
                        {
                            AppId = subcircuitDump.RepositoryAppId,
                            GetSubcircuitDumpFunc = Circuit.SubcircuitRepo.Find
                        };
                        CirSim sim = new CirSim(repo) { ParentCircuit = Circuit };
                        {
                            SubcircuitRepositoryAppId = subcircuitDump.RepositoryAppId;
                            sim.ReadDump(subcircuitDump.Dump, false, false);
                            // Scopes read from the dump are removed, and only the elements are
                            // kept.
                            foreach (var scope in sim.GetScopes())
                                sim.RemoveScope(scope);
                            _elements = sim.GetAllElements();

                            // Use the parent circuit as this circuit's circuit, this circuit is just providing the element type
                            foreach (var elm in _elements)
                                elm.Circuit = Circuit;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure leaves the element with an empty list, so it has no ports and no
                    // pins.
                    Log.Error(ex);

                    // Reset
                    _elements = new List<CircuitElm>();
                }
            }
            _portElements = _elements.OfType<PortElm>().ToList();
            SetupPins();
            UpdatePoints();
        }

        protected override void CreatePins()
        {
            // Slots are filled in pin-number order. A number with no port gets a null slot so
            // later pins keep their places, and a duplicate or lower number takes the next slot.
            // For example, ports 1, 2 and 4 give [1, 2, null, 4].
            var portTempList = new List<PortElm>();
            // Get and sort port numbers
            var sortedList = _portElements.OrderBy(p => p.PinNumber).ToList();
            for (var i = 1; i <= MaxNumberOfPins; i++)
            {
                if (sortedList.Count <= 0)
                    break;

                PortElm sortedPinElm = sortedList[0];
                // If there is no pin in the subcircuit with this index      
                if (sortedPinElm.PinNumber > i)
                    portTempList.Add(null);
                else
                {
                    portTempList.Add(sortedPinElm);
                    sortedList.RemoveAt(0);
                }
            }
            // Draw chip elm requires even numbers
            var numberOfPorts = portTempList.Count;
            // An odd count gets a trailing null so both sides have equal height; four slots give
            // sizeY 2, and an empty list still gets height 2.
            if ((numberOfPorts & 1) != 0)
                portTempList.Add(null);

            sizeX = 4;
            sizeY = portTempList.Count < 1 ? 2 : Math.Max(1, portTempList.Count / 2);
            // Only real ports get posts, so k counts the non-null slots while index and pos also
            // advance through gaps.
            pins = new ChipElm.Pin[_portElements.Count];
            _portFromPost = new PortElm[pins.Length];
            var pos = 0;
            var step = 1;
            var side = SIDE_W;
            var k = 0;
            var index = 1;
            foreach (var portElm in portTempList)
            {
                if (portElm != null)
                {
                    // An unnamed port is labelled with its slot number.
                    var pin = new Pin(pos, side, !string.IsNullOrWhiteSpace(portElm.Name) ? portElm.Name : index.ToString())
                    {
                        bubble = portElm.HasBubble,
                        lineOver = portElm.HasLineOver
                    };
                    pins[k] = pin;
                    _portFromPost[k] = portElm;
                    k++;
                }
                index++;
                pos += step;
                // After sizeY slots the walk turns onto the east side and runs back from sizeY-1.
                // Tracing [1, 2, null, 4]: ports 1 and 2 take west positions 0 and 1, the gap
                // skips east 1, and port 4 lands at east 0.
                if (index - 1 == sizeY)
                {
                    pos = sizeY - 1;
                    step = -1;
                    side = SIDE_E;
                }
            }
        }

        public PortElm GetPostPort(int postIndex)
        {
            return _portFromPost[postIndex];
        }

        /// <summary>
        /// Resetting the chip also resets each inner element.
        /// </summary>
        public override void reset()
        {
            base.reset();

            foreach (CircuitElm elm in _elements)
                elm.reset();
        }

        public override void getInfo(string[] arr)
        {
            arr[0] = _pathLabel;
            // Each line shows a pin's label with the voltage of its port.
            for (var i = 0; i < pins.Length; i++)
                arr[i + 1] = pins[i].text + " = " + getVoltageText(_portFromPost[i].Voltage);
        }

        public override bool CanScope(int x) => x > 0;

        public override double getScopeValue(int x)
        {
            // Scope channel n reads the voltage of the port behind post n-1, and channels outside
            // 1 to the post count give 0.
            return 1 <= x && x <= _portFromPost.Length ? _portFromPost[x - 1].Voltage : 0.0;
        }

        public override string getScopeUnits(int x) => "V";

        public override EditInfo getEditInfo(int n)
        {
            // The choices are the AppIds of every repository subcircuit, sorted, with the current
            // path preselected.
            if (n == 2)
            {
                // Circuit names
                var options = Circuit.SubcircuitRepo.Subcircuits.OrderBy(x => x.RepositoryAppId).Select(x => x.RepositoryAppId).ToArray();
                var ei = new EditInfo("Subcircuit")
                {
                    Choice = new Choice(options) { SelectedItem = _circuitPath },
                    IsPhysical = false
                };
                return ei;
            }
            return base.getEditInfo(n);
        }

        public override void setEditValue(int n, EditInfo ei)
        {
            if (n == 2)
            {
                var newPath = ei.Choice.SelectedItem;
                // A reload happens only when a different circuit is chosen or a refresh is
                // requested, because LoadElements deletes and rebuilds every inner element.
                if (_circuitPath != newPath || ei.FilePicker.Refresh)
                {
                    _circuitPath = newPath.Trim();
                    LoadElements();
                }
            }
            else
            {
                base.setEditValue(n, ei);
            }
        }
    }
}
