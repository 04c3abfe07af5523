/*
 * Holds one circuit's element list, and both simulates and edits it. AnalyzeCircuit builds a
 * modified-nodal-analysis system: node 0 is ground, voltage sources add extra unknowns, and every
 * element writes into the matrix through the stamp methods. Unknowns that reduce to constants or
 * to copies of other unknowns are then folded out, and the row map in circuitRowInfo sends later
 * stamps into the smaller matrix. Editing methods change elmList under _listLock, including moves,
 * wire splits and merges, and auto-routed wires. Each of them calls SetNeedsAnalysis, so the next
 * Update rebuilds the matrix before running. Dump text is the common format for saving, undo, the
 * clipboard and cloning, and errors are queued and raised only after the lock is released.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Circuit;
using Circuit.Elements;
using CrossGraphics;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using Accelerate;
using Foundation;
using Choice = Circuit.Choice;
using Color = CrossGraphics.Color;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using PointF = System.Drawing.PointF;

namespace Circuit
{
	public partial class CirSim : IEditable, INotifyPropertyChanged
	{
		#region Static Variables
		/// <summary>
		/// Tick count of 1970-01-01, set in the static constructor; GetCurrentTimeMillis subtracts
		/// it from the UTC tick count to get milliseconds since that date.
		/// </summary>
		static readonly long Epoch;
		#endregion

		#region Constants
		/// <summary>
		/// SimBandwidth is defined as 1/SimTimeStep, so the default bandwidth 4096 pairs with the
		/// default step 1/4096 = 0.000244140625 s.
		/// </summary>
		public const double DefaultSimBandwidth = 4096;
		public const double DefaultSimTimeStep = 0.000244140625;
		/// <summary>
		/// The SimBandwidth setter clamps to [MinSimBandwidth, MaxSimBandwidth]. These pair with
		/// the step limits: 256 with MaxSimTimeStep 1/256 = 0.00390625, and 2^48 with
		/// MinSimTimeStep 2^-48.
		/// </summary>
		public const double MinSimBandwidth = 256;
		public const double MaxSimBandwidth = 281474976710656.0;
		/// <summary>
		/// ReadOptions clamps a loaded time step into [MinSimTimeStep, MaxSimTimeStep], and
		/// AdjustTimingToKeepInRealTime never doubles the step past MaxSimTimeStep.
		/// </summary>
		public const double MinSimTimeStep = 3.552713678800501e-15;
		public const double MaxSimTimeStep = 0.00390625;
		const double pi = Math.PI;

		public const string MuString = "u";
		public const string OhmString = "Ω";
		#endregion

		#region Member Variables
		/// <summary>
		/// Raised from AnalyzeCircuit's finally block after the write lock is released. That
		/// happens on every analysis, including the empty-circuit and error exits, unless FinalStop
		/// has run.
		/// </summary>
		public event EventHandler Analyzed;

		Random random;
		ICircuitRepository _repo;

		/// <summary>
		/// Square matrix stored flat in row-major order: entry (row, col) sits at row *
		/// circuitMatrixSize + col. It starts at full size, and AnalyzeCircuit replaces it with the
		/// reduced matrix.
		/// </summary>
		double[] _circuitMatrix;
		double[] _circuitRightSide;
		/// <summary>
		/// After analysis these hold a copy of the reduced system, taken before the linear-case
		/// factorization. They keep their full-size allocation, so only the first circuitMatrixSize
		/// rows and entries are meaningful.
		/// </summary>
		double[] _origRightSide;
		double[] _origMatrix;
		/// <summary>
		/// One entry per full-size unknown. It records whether that unknown is normal, constant or
		/// equal to another, whether its row changes each step, and its row and column in the
		/// reduced matrix.
		/// </summary>
		RowInfo[] circuitRowInfo;
		/// <summary>
		/// Pivot order produced by lu_factor, sized to the full matrix.
		/// </summary>
		int[] _circuitPermute;
		/// <summary>
		/// True when any element reports nonLinear() during the last analysis; only then is
		/// factorization left out of AnalyzeCircuit.
		/// </summary>
		bool circuitNonLinear;
		/// <summary>
		/// circuitMatrixSize is the current dimension and row stride: full size while elements
		/// stamp, reduced size afterwards. circuitMatrixFullSize keeps the size before reduction.
		/// </summary>
		int circuitMatrixSize;
		int circuitMatrixFullSize;
		/// <summary>
		/// When true, stampMatrix and stampRightSide translate full-size indices through
		/// circuitRowInfo into the reduced system. AnalyzeCircuit keeps it false while elements
		/// stamp and sets it once the reduction is finished.
		/// </summary>
		bool circuitNeedsMap;
		#endregion

		/// <summary>
		/// LAPACK LU factorization through its Fortran entry point, so every argument, including
		/// the sizes, is passed by pointer.
		/// </summary>
		[DllImport(VecLibPath, EntryPoint = "dgetrf_")]
		private static extern unsafe int dgetrf(int* m, int* n, double* a, int* lda, int* ipiv, int* info);

		/// <summary>
		/// LAPACK solve that uses the factors and pivots from dgetrf; trans chooses the plain or
		/// transposed system and nrhs is the number of right-hand sides.
		/// </summary>
		[DllImport(VecLibPath, EntryPoint = "dgetrs_")]
		private static extern unsafe int dgetrs(byte* trans, int* n, int* nrhs, double* a, int* lda, int* ipiv, double* b, int* ldb, int* info);

		#region Constructors
		/// <summary>
		/// Builds the dump-type table once per process: each constructor is called with a throwaway
		/// element to learn its type id, and that id indexes dumpTypes.
		/// </summary>
		static CirSim()
		{
			Epoch = new DateTime(1970, 1, 1).Ticks;
			_clipboard = "";
			MaxCanvasSize = 8192;

			var types = new[] {
				new CircuitElmCtor(NewAccelerometerElm),
				new CircuitElmCtor(NewAdcElm),
				new CircuitElmCtor(NewAnalogSwitch2Elm),
				new CircuitElmCtor(NewAnalogSwitchElm),
				new CircuitElmCtor(NewAndGateElm),
				new CircuitElmCtor(NewAntennaElm),
				new CircuitElmCtor(NewBcdToSevenSegElm),
				new CircuitElmCtor(NewBuzzerElm),
				new CircuitElmCtor(NewCapacitorElm),
				new CircuitElmCtor(NewCounterElm),
				new CircuitElmCtor(NewCrystalOscillatorElm),
				new CircuitElmCtor(NewCurrentElm),
				new CircuitElmCtor(NewDacElm),
				new CircuitElmCtor(NewDCMotorElm),
				new CircuitElmCtor(NewDFlipFlopElm),
				new CircuitElmCtor(NewDiodeElm),
				new CircuitElmCtor(NewGroundElm),
				new CircuitElmCtor(NewGaugeElm),
				new CircuitElmCtor(NewIC4000Elm),
				new CircuitElmCtor(NewIC7400Elm),
				new CircuitElmCtor(NewIC78xxElm),
				new CircuitElmCtor(NewInductorElm),
				new CircuitElmCtor(NewInverterElm),
				new CircuitElmCtor(NewJfetElm),
				new CircuitElmCtor(NewJKFlipFlopElm),
				new CircuitElmCtor(NewLampElm),
				new CircuitElmCtor(NewLedElm),
				new CircuitElmCtor(NewMicrophoneElm),
				new CircuitElmCtor(NewMosfetElm),
				new CircuitElmCtor(NewNandGateElm),
				new CircuitElmCtor(NewNorGateElm),
				new CircuitElmCtor(NewOpAmpElm),
				new CircuitElmCtor(NewOrGateElm),
				new CircuitElmCtor(NewPhotoresistorElm),
				new CircuitElmCtor(NewPotElm),
				new CircuitElmCtor(NewPortElm),
				new CircuitElmCtor(NewProbeElm),
				new CircuitElmCtor(NewRailElm),
				new CircuitElmCtor(NewRelayElm),
				new CircuitElmCtor(NewResistorElm),
				new CircuitElmCtor(NewScrElm),
				new CircuitElmCtor(NewSevenSegElm),
				new CircuitElmCtor(NewSolarCellElm),
				new CircuitElmCtor(NewSpeakerElm),
				new CircuitElmCtor(NewSubcircuitElm),
				new CircuitElmCtor(NewSweepElm),
				new CircuitElmCtor(NewSwitch2Elm),
				new CircuitElmCtor(NewSwitchElm),
				new CircuitElmCtor(NewTappedTransformerElm),
				new CircuitElmCtor(NewTextElm),
				new CircuitElmCtor(NewThermistorElm),
				new CircuitElmCtor(NewTimerElm),
				new CircuitElmCtor(NewTransformerElm),
				new CircuitElmCtor(NewTransistorElm),
				new CircuitElmCtor(NewTransLineElm),
				new CircuitElmCtor(NewTriodeElm),
				new CircuitElmCtor(NewVoltageElm),
				new CircuitElmCtor(NewVoltageComparatorElm),
				new CircuitElmCtor(NewWireElm),
				new CircuitElmCtor(NewXorGateElm),
				new CircuitElmCtor(NewZenerElm)
			};

			// 300 slots: a type id of 300 or more would throw in RegElementType. ReadDump indexes
			// the same table with either a parsed number or a character code.
			dumpTypes = new CircuitElmCtor[300];
			foreach (var ce in types)
			{
				RegElementType(ce);
			}
		}

		/// <summary>
		/// Starts with an empty circuit, the white theme and default settings. _needsAnalysis is
		/// set, so the first Update builds the (empty) system.
		/// </summary>
		public CirSim(ICircuitRepository repo)
		{
			random = new Random();
			_repo = repo;
			Theme = new Circuit.WhiteTheme();
			ShowBackgroundImage = true;
			elmList = new List<CircuitElm>();
			NamedElements = new List<CircuitElm>();
			nodeList = new CircuitNodeList();
			_scopeList = new List<Scope>();
			_needsAnalysis = true;
			SetDefaults();
		}

		/// <summary>
		/// Clears the flag before analyzing, so a SetNeedsAnalysis raised during the analysis
		/// survives for the next call. Returns whether an analysis ran.
		/// </summary>
		private bool AnalyzeIfNeeded()
		{
			if (_needsAnalysis)
			{
				_needsAnalysis = false;
				AnalyzeCircuit();
				return true;
			}
			return false;
		}
		#endregion

		#region Timing Methods
		/// <summary>
		/// When true, Draw outlines every element whose IsConverged is false.
		/// </summary>
		bool _failedToConverge = false;

		/// <summary>
		/// Wall-clock milliseconds captured for the current run; SimWallTime and
		/// AdjustTimingToKeepInRealTime measure this value from _wallTimeEpoch.
		/// </summary>
		long _startMillis = 0;
		/// <summary>
		/// Extra seconds of lead that AdjustTimingToKeepInRealTime adds to the lag when sizing a
		/// batch of steps.
		/// </summary>
		double _bsTime = 0.1;
		long _startBsMillis = 0;

		/// <summary>
		/// Returns the current time in milliseconds.
		/// </summary>
		public static long GetCurrentTimeMillis()
		{
			// A tick is 100 ns, so dividing by 10000 turns ticks into milliseconds.
			return (DateTime.UtcNow.Ticks - Epoch) / 10000;
		}
		#endregion


		/// <summary>
		/// Pipeline: choose ground, number nodes and voltage sources, and let each element stamp
		/// into a full matrix. Then tie floating nodes to ground, reject impossible topologies,
		/// fold constant and equal unknowns away, compact the matrix, and factor it once if the
		/// circuit is linear. Every early return still passes through the finally block.
		/// </summary>
		private void AnalyzeCircuit()
		{
			_listLock.EnterWriteLock();
			try
			{
				// A previous error left flags and messages on elements; these are cleared so that
				// a successful rebuild starts clean.
				if (_hasError)
				{
					_hasError = false;
					foreach (var elm in elmList)
					{
						elm.reset();
						elm.CausingError = false;
						elm.ErrorMessage = "";
					}
				}

				int i, j;
				int pos;

				// An empty circuit gets zero-size arrays, so later code sees a consistent 0x0
				// system; the finally block still raises Analyzed.
				if (elmList.Count == 0)
				{
					_circuitMatrix = new double[0];
					_circuitRightSide = new double[0];
					_origMatrix = new double[0];
					_origRightSide = new double[0];

					circuitMatrixSize = circuitMatrixFullSize = 0;
					circuitRowInfo = new RowInfo[0];
					_circuitPermute = new int[0];
					return;
				}

				// Peak tracking restarts after each analysis; MaxCurrent reads 0 until a current
				// has been recorded.
				_maxCurrentSinceAnalysis = null;

				_maxVoltageSinceAnalysis = 1e-6;

				// Grown by one grid cell on every side; SetCanvasSize never makes the canvas
				// smaller than this box's snapped right and bottom edges.
				var bb = CircuitElmEx.GetBoundingBox(elmList);
				bb.Inflate(GridSize, GridSize);
				CircuitBoundingBox = bb;

				bool gotGround = false;
				bool gotRail = false;
				CircuitElm voltageSource = null;

				// look for voltage or ground element
				foreach (CircuitElm ce in elmList)
				{
					// The scan stops at the first ground element, because once ground exists the
					// rail and voltage-source findings no longer change the choice below.
					if (ce is Circuit.Elements.GroundElm)
					{
						gotGround = true;
						break;
					}
					if (ce is Circuit.Elements.RailElm)
						gotRail = true;
					if (voltageSource == null && ce is Circuit.Elements.VoltageElm)
						voltageSource = ce;
				}

				// if no ground, and no rails, then the voltage elm's first terminal
				// is ground
				nodeList = new CircuitNodeList();
				// Example: a battery and a resistor with no ground or rail symbol. The position of
				// the battery's post 0 becomes the ground node, so that terminal reads 0 V.
				if (!gotGround && voltageSource != null && !gotRail)
				{
					CircuitPoint cn = voltageSource.getPost(0);
					CircuitNode n = new CircuitNode(cn.X, cn.Y);
					nodeList.SetGround(n);
				}
				else
				{
					// otherwise allocate extra node for ground
					CircuitNode n = new CircuitNode(-1, -1);
					// The stamp methods skip index 0, and both the closure search and FindPathInfo
					// treat index 0 as ground, so the node set here is expected at index 0.
					nodeList.SetGround(n);
				}
				// allocate nodes and voltage sources
				nodeList.AddElements(elmList, Repository.AppId);
				// Total voltage sources over all elements; vscount is then reused as the running
				// number while each source is assigned.
				int vscount = nodeList.VoltageSourceCount;

				voltageSources = new CircuitElm[vscount];
				vscount = 0;

				// Rebuilt on every analysis from elements with a non-blank Name.
				NamedElements = new List<CircuitElm>(nodeList.Elements.Where(x => !string.IsNullOrWhiteSpace(x.Name)));

				circuitNonLinear = false;
				// determine if circuit is nonlinear
				var nonLinearElements = new List<CircuitElm>();

				foreach (CircuitElm ce in nodeList.Elements)
				{
					if (ce.nonLinear())
					{
						nonLinearElements.Add(ce);
						circuitNonLinear = true;
					}
					// Each element's sources get consecutive global numbers. Source vs is
					// addressed in stamp calls as index nodeList.Count + vs, one-based like the
					// nodes, because ground takes no row.
					int ivs = ce.getVoltageSourceCount();
					for (j = 0; j != ivs; j++)
					{
						voltageSources[vscount] = ce;
						ce.setVoltageSource(j, vscount++);
					}
				}

				// Ground has no row. Example: ground plus two nodes and one voltage source gives 3
				// - 1 + 1 = 3 unknowns: two node voltages and one source current.
				int matrixSize = nodeList.Count - 1 + vscount;
				_circuitMatrix = new double[matrixSize * matrixSize];
				_circuitRightSide = new double[matrixSize];
				_origMatrix = new double[matrixSize * matrixSize];
				_origRightSide = new double[matrixSize];
				circuitMatrixSize = circuitMatrixFullSize = matrixSize;
				circuitRowInfo = new RowInfo[matrixSize];
				_circuitPermute = new int[matrixSize];
				for (int i1 = 0; i1 != matrixSize; i1++)
					circuitRowInfo[i1] = new RowInfo();
				// Elements stamp with full-size indices here; the map is switched on only after
				// the reduction below.
				circuitNeedsMap = false;
				foreach (CircuitElm ce in nodeList.Elements)
					ce.stamp();

				// determine nodes that are unconnected
				bool[] closure = new bool[nodeList.Count];

				// Scratch buffer for one element's node indices; it is replaced by a larger one
				// when an element has more posts than it holds.
				var closure2 = new int[36];

				bool changed = true;
				// The flood starts at ground. Each pass marks nodes that are reachable through an
				// element's internal connections, or through a post that has its own ground
				// connection, and passes repeat until nothing changes.
				closure[0] = true;
				while (changed)
				{
					changed = false;
					foreach (CircuitElm ce in nodeList.Elements)
					{
						int c = ce.getPostCount();
						if (closure2.Length < c)
							closure2 = new int[c];
						for (j = 0; j < c; j++)
							closure2[j] = ce.GetNode(j);

						// loop through all ce's nodes to see if that are connected
						// to other nodes not in closure
						for (j = 0; j < c; j++)
						{
							// look for nonclosure nodes
							if (!closure[ce.GetNode(j)])
							{
								if (ce.hasGroundConnection(j))
									closure[ce.GetNode(j)] = changed = true;
								continue;
							}
							for (int k = 0; k != c; k++)
							{
								if (j == k)
									continue;
								int kn = closure2[k];
								if (ce.getConnection(j, k) && !closure[kn])
								{
									closure[kn] = true;
									changed = true;
								}
							}
						}
					}
					// A floating node is attached only after the flood settles, and only one per
					// round. Marking it lets the next flood reach every node connected to it
					// without adding further resistors.
					if (changed)
						continue;

					// connect unconnected nodes
					for (i = 0; i != nodeList.Count; i++)
						if (!closure[i] && !nodeList[i].IsInternal)
						{
							// A 1e8-ohm resistor (10 nS) gives the isolated node a path to ground
							// with negligible loading; nodes marked internal are left alone.
							stampResistor(0, i, 1e8);
							closure[i] = true;
							changed = true;
							break;
						}
				}

				// look for inductors with no current path
				foreach (CircuitElm ce in nodeList.Elements)
				{
					// Inductor check: a path is searched from node 1 back to node 0 without using
					// the inductor itself. If none exists, the inductor is reset and only a
					// warning is logged.
					if (ce is Circuit.Elements.InductorElm)
					{
						FindPathInfo fpi = new FindPathInfo(FindPathType.INDUCT, ce, ce.GetNode(1), nodeList);
						if (!fpi.findPath(ce.GetNode(0)))
						{
							ReportWarning("No path for the inductor!", ce);
							ce.reset();
						}
					}
					// look for current sources with no current path
					if (ce is Circuit.Elements.CurrentElm)
					{
						// A current source with no return path is fatal: the error is reported and
						// the analysis stops before any reduction.
						FindPathInfo fpi = new FindPathInfo(FindPathType.INDUCT, ce, ce.GetNode(1), nodeList);
						if (!fpi.findPath(ce.GetNode(0)))
						{
							ReportError("No path for the current source!", ce);
							return;
						}
					}
					// look for voltage source loops
					if ((ce is Circuit.Elements.VoltageElm && ce.getPostCount() == 2) ||
						ce is Circuit.Elements.WireElm)
					{
						// A VOLTAGE search follows only wires and voltage sources, so a route
						// between the element's own two nodes means a loop with no resistance.
						FindPathInfo fpi = new FindPathInfo(FindPathType.VOLTAGE, ce, ce.GetNode(1), nodeList);
						if (fpi.findPath(ce.GetNode(0)))
						{
							ReportError("Wire loop with no resistance!", ce);
							return;
						}
					}
					// look for shorted caps
					if (ce is Circuit.Elements.CapacitorElm)
					{
						// A SHORT search follows wires only; a capacitor whose nodes are joined by
						// wire is reset and logged instead of stopping the analysis.
						FindPathInfo fpi = new FindPathInfo(FindPathType.SHORT, ce, ce.GetNode(1), nodeList);
						if (fpi.findPath(ce.GetNode(0)))
						{
							Log.WriteLine(ce + " shorted");
							ce.reset();
						}
					}
				}

				// Reduction pass. Rows marked by stampNonLinear or stampRightSide(i) change every
				// step and are never simplified, and rows already dropped are skipped.
				for (i = 0; i != matrixSize; i++)
				{
					int qm = -1, qp = -1;
					double qv = 0;
					RowInfo re = circuitRowInfo[i];
					if (re.lsChanges || re.dropRow || re.rsChanges)
						continue;
					double rsadd = 0;

					// look for rows that can be removed
					for (j = 0; j != matrixSize; j++)
					{
						// While scanning the row, columns already constant go into rsadd. The
						// first nonzero entry becomes qp with value qv, an exactly opposite second
						// entry becomes qm, and any other nonzero entry breaks out, leaving j
						// below matrixSize so the row is kept.
						var q = _circuitMatrix[i * circuitMatrixSize + j];
						if (circuitRowInfo[j].type == RowInfo.ROW_CONST)
						{
							// keep a running total of const values that have been
							// removed already
							rsadd -= circuitRowInfo[j].value*q;
							continue;
						}
						if (q == 0)
							continue;
						if (qp == -1)
						{
							qp = j;
							qv = q;
							continue;
						}
						if (qm == -1 && q == -qv)
						{
							qm = j;
							continue;
						}
						break;
					}
					// j reaching matrixSize means the row had at most the two qualifying entries
					// once constants were removed.
					if (j == matrixSize)
					{
						// A row whose only entries were constants, or that is all zero, leaves no
						// unknown to solve for.
						if (qp == -1)
						{
							ReportError("Matrix error", null);
							return;
						}
						RowInfo elt = circuitRowInfo[qp];
						// Single entry: qv * x[qp] = rhs + rsadd. Example: a row with 2 in column
						// 1 and right side 10 gives x[1] = 5, so column 1 becomes ROW_CONST with
						// value 5 and this row is dropped.
						if (qm == -1)
						{
							// we found a row with only one nonzero entry, that means this
							// voltage must be a constant already, and we can remove it
							int kk;
							// Follows at most 100 equality links to the unknown the chain ends on.
							for (kk = 0; elt.type == RowInfo.ROW_EQUAL && kk < 100; kk++)
							{
								// ok, we have a => b, and b => x.  use a => x instead.
								qp = elt.nodeEq;
								elt = circuitRowInfo[qp];
							}

							if (elt.type == RowInfo.ROW_EQUAL)
							{
								// break equality chains
								elt.type = RowInfo.ROW_NORMAL;
								continue;
							}
							if (elt.type != RowInfo.ROW_NORMAL)
							{
								continue;
							}
							elt.type = RowInfo.ROW_CONST;
							elt.value = (_circuitRightSide[i] + rsadd) / qv;
							circuitRowInfo[i].dropRow = true;
							// Restarts at row 0, because rows scanned earlier can now fold the new
							// constant into rsadd; the loop's i++ turns -1 into 0.
							i = -1; // start over from scratch
						}
						else if (_circuitRightSide[i] + rsadd == 0)
						{
							// we found a row with only two nonzero entries, and one
							// is the negative of the other; the values are equal
							if (elt.type != RowInfo.ROW_NORMAL)
							{
								// qp is already special, so the roles are swapped and qm is tried
								// instead; if both are special, the row is kept.
								int qq = qm; qm = qp; qp = qq;
								elt = circuitRowInfo[qp];
								if (elt.type != RowInfo.ROW_NORMAL)
								{
									continue;
								}
							}
							// The row says x[qp] - x[qm] = 0 with nothing else, so x[qp] is
							// recorded as equal to x[qm] and the row is dropped. Example: row 1*x2
							// - 1*x3 = 0 makes x2 follow x3.
							elt.type = RowInfo.ROW_EQUAL;
							elt.nodeEq = qm;
							circuitRowInfo[i].dropRow = true;
						}
					}
				}

				// Surviving ROW_NORMAL unknowns get consecutive reduced columns, and pos ends as
				// the reduced size.
				pos = 0;
				for (i = 0; i != matrixSize; i++)
				{
					var rri = circuitRowInfo[i];
					if (rri.type == RowInfo.ROW_NORMAL)
					{
						rri.mapCol = pos++;
						continue;
					}
					if (rri.type == RowInfo.ROW_EQUAL)
					{
						// resolve chains of equality; 100 max steps to avoid loops
						RowInfo re = null;
						for (j = 0; j != 100; j++)
						{
							re = circuitRowInfo[rri.nodeEq];
							if (re.type != RowInfo.ROW_EQUAL)
								break;
							// A chain that loops back to this row stops here, so the row is never
							// pointed at itself.
							if (i == re.nodeEq)
								break;
							rri.nodeEq = re.nodeEq;
						}
					}
					if (rri.type == RowInfo.ROW_CONST)
						rri.mapCol = -1;
				}

				// Second pass, run once every normal unknown has its column: equal unknowns share
				// their target's column, or become constants when the target is constant.
				for (i = 0; i != matrixSize; i++)
				{
					RowInfo rri = circuitRowInfo[i];
					if (rri.type == RowInfo.ROW_EQUAL)
					{
						RowInfo ie = circuitRowInfo[rri.nodeEq];
						if (ie.type == RowInfo.ROW_CONST)
						{
							// if something is equal to a const, it's a const
							rri.type = ie.type;
							rri.value = ie.value;
							rri.mapCol = -1;
						}
						else
						{
							rri.mapCol = ie.mapCol;
						}
					}
				}

				// The reduced system is newsize by newsize: its columns are the ROW_NORMAL
				// unknowns and its rows are the rows without dropRow.
				int newsize = pos;

				double[] newmatx2 = new double[newsize*newsize];
				double[] newrs = new double[newsize];
				int ii = 0;
				// Builds the reduced system. Dropped rows vanish, constant columns move to the
				// right side as -value * coefficient, and the coefficient of an equal unknown is
				// added into its target's column.
				for (i = 0; i != matrixSize; i++)
				{
					RowInfo rri = circuitRowInfo[i];
					if (rri.dropRow)
					{
						rri.mapRow = -1;
						continue;
					}
					newrs[ii] = _circuitRightSide[i];
					rri.mapRow = ii;
					for (j = 0; j != matrixSize; j++)
					{
						var ri = circuitRowInfo[j];
						if (ri.type == RowInfo.ROW_CONST)
							newrs[ii] -= ri.value*_circuitMatrix[i * circuitMatrixSize + j];
						else
							newmatx2[ii*newsize + ri.mapCol] += _circuitMatrix[i * circuitMatrixSize + j];
					}
					ii++;
				}
				// From here on circuitMatrixSize is the reduced size, and stampMatrix uses it as
				// the row stride.
				_circuitMatrix = newmatx2;
				_circuitRightSide = newrs;

				circuitMatrixSize = newsize;
				matrixSize = newsize;
				for (i = 0; i != matrixSize; i++)
				{
					_origRightSide[i] = _circuitRightSide[i];
				}
				for (i = 0; i != matrixSize; i++)
				{
					for (j = 0; j != matrixSize; j++)
					{
						_origMatrix[i*matrixSize + j] = _circuitMatrix[i*circuitMatrixSize + j];
					}
				}
				// Stamps made after analysis, such as updateVoltageSource, now go through mapRow
				// and mapCol.
				circuitNeedsMap = true;

				// if a matrix is linear, we can do the lu_factor here instead of
				// needing to do it every frame
				if (!circuitNonLinear)
				{
					// If factoring fails, the error is reported as a singular matrix and the
					// analysis ends there.
					if (!lu_factor(_circuitMatrix, circuitMatrixSize, _circuitPermute, new double[circuitMatrixSize]))
					{
						ReportError("Singular matrix!", null);
						return;
					}
				}
			}
			finally
			{
				// The lock is released before Analyzed handlers and the pending error event run,
				// so those handlers may call methods that take the lock.
				_listLock.ExitWriteLock();
				var analyzed = Analyzed;
				if (!_finalStopped && analyzed != null)
				{
					analyzed(this, EventArgs.Empty);
				}
				InvokePendingErrorEvent();
			}
		}

		/// <summary>
		/// Uses the node numbers from the last analysis, under the read lock; any exception during
		/// the search yields false.
		/// </summary>
		public bool WirePathBetweenPostsExists(CircuitElm aElm, int aPost, CircuitElm bElm, int bPost)
		{
			try
			{
				_listLock.EnterReadLock();
				var fpi = new FindPathInfo(FindPathType.VOLTAGE, aElm, aElm.GetNode(aPost), nodeList);
				return fpi.findPath(bElm.GetNode(bPost));
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				_listLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Search modes for FindPathInfo; each one limits which elements a path may pass through.
		/// </summary>
		enum FindPathType
		{
			INDUCT = 1,
			VOLTAGE = 2,
			SHORT = 3,
			CAP_V = 4
		}

		/// <summary>
		/// Depth-first search over circuit nodes for a route from a start node to _endNodeIndex
		/// that never passes through _startElm.
		/// </summary>
		class FindPathInfo
		{
			private int _endNodeIndex;
			private CircuitElm _startElm;
			private FindPathType _type;
			private CircuitNodeList _nodeList;
			/// <summary>
			/// _used marks nodes on the current path to stop cycles. _result caches each node's
			/// outcome: 1 means it reaches the end, 2 means it does not.
			/// </summary>
			private bool[] _used;
			private int[] _result;

			public FindPathInfo(FindPathType type, CircuitElm startElm, int endNodeIndex, CircuitNodeList nodeList)
			{
				_nodeList = nodeList;
				_endNodeIndex = endNodeIndex;
				_type = type;
				_startElm = startElm;
				_used = new bool[_nodeList.Count];
				_result = new int[_nodeList.Count];
			}

			public bool findPath(int startNodeIndex)
			{
				// A depth of -1 never counts down to 0, so the search is unbounded.
				return findPath(startNodeIndex, -1);
			}

			public bool findPath(int startNodeIndex, int depth)
			{
				if (_result[startNodeIndex] == 1)
				{
					return true;
				}
				if (_result[startNodeIndex] == 2)
				{
					return false;
				}
				if (startNodeIndex == _endNodeIndex)
				{
					_result[startNodeIndex] = 1;
					return true;
				}
				// Post-decrement: a caller's depth of 0 stops here, and positive depths shrink by
				// one per level.
				if (depth-- == 0)
				{
					_result[startNodeIndex] = 2;
					return false;
				}
				if (_used[startNodeIndex])
				{
					_result[startNodeIndex] = 2;
					return false;
				}
				// The node is marked as on the path, and every return below clears the mark again.
				_used[startNodeIndex] = true;
				int i;
				foreach (CircuitElm ce in _nodeList.Elements)
				{
					// The element under test may not be part of its own path.
					if (ce == _startElm)
						continue;
					// INDUCT searches do not pass through current sources.
					if (_type == FindPathType.INDUCT && ce is Circuit.Elements.CurrentElm)
						continue;
					if (_type == FindPathType.VOLTAGE)
					{
						if (!(ce.isWire() || ce is Circuit.Elements.VoltageElm))
						{
							continue;
						}
					}
					if (_type == FindPathType.SHORT && !ce.isWire())
					{
						continue;
					}
					if (_type == FindPathType.CAP_V)
					{
						if (!(ce.isWire() || ce is Circuit.Elements.CapacitorElm || ce is Circuit.Elements.VoltageElm))
						{
							continue;
						}
					}
					// From ground, any post with its own ground connection counts as a direct
					// neighbour, so the search jumps to that post's node.
					if (startNodeIndex == 0)
					{
						// if this is the first node, check for any posts with a ground connection
						for (i = 0; i != ce.getPostCount(); i++)
						{
							if (ce.hasGroundConnection(i) && findPath(ce.GetNode(i), depth))
							{
								_used[startNodeIndex] = false;
								_result[startNodeIndex] = 1;
								return true;
							}
						}
					}
					int j;
					// Finds which of this element's posts sits on the current node; elements that
					// do not touch it are skipped.
					for (j = 0; j != ce.getPostCount(); j++)
					{
						if (ce.GetNode(j) == startNodeIndex)
							break;
					}
					if (j == ce.getPostCount())
						continue;
					// The reverse jump: a grounded post leads straight to node 0.
					if (ce.hasGroundConnection(j) && findPath(0, depth))
					{
						_used[startNodeIndex] = false;
						_result[startNodeIndex] = 1;
						return true;
					}
					if (_type == FindPathType.INDUCT && ce is Circuit.Elements.InductorElm)
					{
						// In INDUCT mode, another inductor is passable only if it carries the same
						// current, with the sign flipped when the path enters at post 0. Example:
						// the start carries 0.2; a neighbour reporting 0.2 entered at post 0
						// counts as -0.2, so it is skipped.
						double c = ce.getCurrent();
						if (j == 0)
						{
							c = -c;
						}
						if (Math.Abs(c - _startElm.getCurrent()) > 1e-10)
						{
							continue;
						}
					}
					// The search moves through the element to each other post that getConnection
					// links to this one.
					for (int k = 0; k != ce.getPostCount(); k++)
					{
						if (j == k)
							continue;
						if (ce.getConnection(j, k) && findPath(ce.GetNode(k), depth))
						{
							_used[startNodeIndex] = false;
							_result[startNodeIndex] = 1;
							return true;
						}
					}
				}
				_used[startNodeIndex] = false;
				_result[startNodeIndex] = 2;
				return false;
			}
		}

		#region Elm Stamp Methods

		/// <summary>
		/// Adds coef at column n1 and -coef at column n2 in source vs's row, so that source's
		/// equation depends on V(n1) - V(n2).
		/// </summary>
		private void stampVCVS(int n1, int n2, double coef, int vs)
		{
			int vn = nodeList.Count + vs;
			stampMatrix(vn, n1, coef);
			stampMatrix(vn, n2, -coef);
		}

		/// <summary>
		/// Row vn states V(n2) - V(n1) = v. Column vn adds the source current into node n1's
		/// equation and subtracts it from node n2's.
		/// </summary>
		public void stampVoltageSource(int n1, int n2, int vs, double v)
		{
			int vn = nodeList.Count + vs;
			stampMatrix(vn, n1, -1);
			stampMatrix(vn, n2, 1);
			stampRightSide(vn, v);
			stampMatrix(n1, vn, 1);
			stampMatrix(n2, vn, -1);
		}

		/// <summary>
		/// Same matrix stamp without a value: the row is marked as changing every step so reduction
		/// keeps it, and the value arrives later through updateVoltageSource.
		/// </summary>
		public void stampVoltageSource(int n1, int n2, int vs)
		{
			int vn = nodeList.Count + vs;
			stampMatrix(vn, n1, -1);
			stampMatrix(vn, n2, 1);
			stampRightSide(vn);
			stampMatrix(n1, vn, 1);
			stampMatrix(n2, vn, -1);
		}

		/// <summary>
		/// Only row vn of the right side is written; the matrix entries from stampVoltageSource
		/// stay as they are.
		/// </summary>
		public void updateVoltageSource(int n1, int n2, int vs, double v)
		{
			int vn = nodeList.Count + vs;
			stampRightSide(vn, v);
		}

		/// <summary>
		/// Adds conductance 1/r to both diagonal entries and -1/r to both cross entries. Example: r
		/// = 1000 adds 0.001. r = 0 gives an infinite conductance, which is logged and replaced by
		/// 1.
		/// </summary>
		public void stampResistor(int n1, int n2, double r)
		{
			double r0 = 1 / r;
			if (double.IsNaN(r0) || double.IsInfinity(r0))
			{
				Log.WriteLine(
					"Bad resistance " + r + " " + r0);
				r0 = 1;
			}
			stampMatrix(n1, n1, r0);
			stampMatrix(n2, n2, r0);
			stampMatrix(n1, n2, -r0);
			stampMatrix(n2, n1, -r0);
		}

		/// <summary>
		/// Same four-entry pattern as stampResistor, but the conductance is given directly and not
		/// checked.
		/// </summary>
		public void stampConductance(int n1, int n2, double r0)
		{
			stampMatrix(n1, n1, r0);
			stampMatrix(n2, n2, r0);
			stampMatrix(n1, n2, -r0);
			stampMatrix(n2, n1, -r0);
		}

		// current from cn1 to cn2 is equal to voltage from vn1 to 2, divided by g
		public void stampVCCurrentSource(int cn1, int cn2, int vn1, int vn2, double g)
		{
			// The four entries add g * (V(vn1) - V(vn2)) to row cn1 and subtract the same amount
			// from row cn2.
			stampMatrix(cn1, vn1, g);
			stampMatrix(cn2, vn2, g);
			stampMatrix(cn1, vn2, -g);
			stampMatrix(cn2, vn1, -g);
		}

		/// <summary>
		/// A current i leaving n1 and entering n2 goes on the right side as -i at n1 and +i at n2.
		/// </summary>
		public void stampCurrentSource(int n1, int n2, double i)
		{
			stampRightSide(n1, -i);
			stampRightSide(n2, i);
		}

		// stamp a current source from n1 to n2 depending on current through vs
		private void stampCCCS(int n1, int n2, int vs, double gain)
		{
			// Adds gain times source vs's current to node n1's equation and subtracts it from node
			// n2's.
			int vn = nodeList.Count + vs;
			stampMatrix(n1, vn, gain);
			stampMatrix(n2, vn, -gain);
		}
		#endregion

		#region Addition Stamp Methods
		/// <summary>
		/// Indices are one-based, with 0 for ground; entries that touch ground are dropped, which
		/// is how grounded terminals leave the system.
		/// </summary>
		public void stampMatrix(int i, int j, double x)
		{
			if (i > 0 && j > 0)
			{
				if (circuitNeedsMap)
				{
					// After reduction the row goes through mapRow. A constant column adds -x *
					// value to the right side instead of writing into the matrix.
					i = circuitRowInfo[i - 1].mapRow;
					var ri = circuitRowInfo[j - 1];
					if (ri.type == RowInfo.ROW_CONST)
					{
						_circuitRightSide[i] -= x * ri.value;
						return;
					}
					j = ri.mapCol;
				}
				else
				{
					// Before reduction, index k is stored at k - 1.
					i--;
					j--;
				}
				_circuitMatrix[i*circuitMatrixSize + j] += x;
			}
		}

		/// <summary>
		/// Same mapping as stampMatrix, but for the right side only.
		/// </summary>
		public void stampRightSide(int i, double x)
		{
			if (i > 0)
			{
				if (circuitNeedsMap)
				{
					i = circuitRowInfo[i - 1].mapRow;
				}
				else
					i--;
				_circuitRightSide[i] += x;
			}
		}

		/// <summary>
		/// Marks the row as changing every step so that AnalyzeCircuit never folds it away.
		/// </summary>
		public void stampRightSide(int i)
		{
			if (i > 0)
				circuitRowInfo[i - 1].rsChanges = true;
		}

		/// <summary>
		/// Marks a row whose coefficients change every step, which also keeps it out of the
		/// reduction.
		/// </summary>
		public void stampNonLinear(int i)
		{
			if (i > 0)
				circuitRowInfo[i - 1].lsChanges = true;
		}
		#endregion

		#region Member Properties

		/// <summary>
		/// Bandwidth of the whole circuit.
		/// </summary>
		public double SimBandwidth
		{
			get
			{
				// Bandwidth and time step are reciprocals; only SimTimeStep is stored.
				return 1/SimTimeStep;
			}
			set
			{
				// Clamps to [256, 2^48]. If any element needs audio, the value snaps to a standard
				// rate: 10000 becomes 11025, 30000 becomes 44100, and 100000 also becomes 44100.
				var simBandwidth = value;
				if (simBandwidth < MinSimBandwidth)
					simBandwidth = MinSimBandwidth;
				if (simBandwidth > MaxSimBandwidth)
					simBandwidth = MaxSimBandwidth;

				var hasAudio = GetAllElements().Any(e => e.NeedsAudioSimBandwidth);
				if (hasAudio)
				{
					if (simBandwidth <= 8000)
						simBandwidth = 8000;
					else if (simBandwidth <= 11025)
						simBandwidth = 11025;
					else if (simBandwidth <= 22050)
						simBandwidth = 22050;
					else
						simBandwidth = 44100;
				}
				SimTimeStep = 1.0 / simBandwidth;
			}
		}

		/// <summary>
		/// Takes the highest MinSimBandwidth among the elements, never below 256, and applies it
		/// only when it differs from the current value by more than 0.1%. Example: at 4096, a
		/// requirement of 4100 differs by 0.098% and is ignored.
		/// </summary>
		public void AutoSetBandwidth()
		{
			var bandwidth = MinSimBandwidth;
			var elms = GetAllElements();
			foreach (var e in elms)
			{
				bandwidth = Math.Max(bandwidth, e.MinSimBandwidth);
			}
			var simBandwidth = SimBandwidth;
			if (Math.Abs(bandwidth - simBandwidth) / simBandwidth > 0.001) // value changed by more than 0.1%
				SimBandwidth = bandwidth;
		}

		/// <summary>
		/// Aligns simulation time with the seconds elapsed since _wallTimeEpoch.
		/// </summary>
		public void SetSimTimeToNow()
		{
			SimTime = NowWallTime;
		}

		public bool converged { get; set; }
		public int subIterations { get; private set; }
		#endregion

		#region Core Member Methods
		/// <summary>
		/// Pending analysis runs first, even when stopped, so changes made while paused or after an
		/// error get rebuilt. While running, the first call fixes the wall epoch. While stopped,
		/// simulation time and the epoch restart, so resuming begins at 0.
		/// </summary>
		public void Update(bool singleFrame = false)
		{
			AnalyzeIfNeeded();
			if (!IsStopped)
			{
				if (_wallTimeEpoch == 0)
					_wallTimeEpoch = GetCurrentTimeMillis();
				
				try
				{
					RunCircuit(singleFrame);
				}
				catch (Exception ex)
				{
					// ReportError clears _needsAnalysis; the SetNeedsAnalysis that follows is what
					// makes the next Update re-analyze and clear the error.
					ReportError(ex);
					SetNeedsAnalysis();
				}
				InvokePendingErrorEvent();
			}
			else
			{
				SimTime = 0;
				_wallTimeEpoch = GetCurrentTimeMillis(); 
				_startBsMillis = 0;
			}
		}

		/// <summary>
		/// Real seconds one step cost on the last run; 0 means unknown and disables the caps that
		/// depend on it.
		/// </summary>
		double _lastWallTimeStep = 0;

		/// <summary>
		/// Consecutive timing adjustments that had to skip simulation time.
		/// </summary>
		int _overwhelmedCount = 0;

		/// <summary>
		/// Wall milliseconds at which simulation time 0 is anchored; 0 means not started yet.
		/// </summary>
		long _wallTimeEpoch = 0;

		/// <summary>
		/// Returns how many steps to run now so that simulation time keeps up with wall time
		/// measured from _wallTimeEpoch.
		/// </summary>
		private int AdjustTimingToKeepInRealTime()
		{
			var simWallTime = (_startMillis - _wallTimeEpoch) / 1000.0;
			bool chopped = false;
			var delta = simWallTime - SimTime;
			// More than 0.4 s behind: jump forward, leaving 0.1 s of lag. Example: wall 2.0 s and
			// sim 1.5 s give delta 0.5 and chop 0.4, so sim becomes 1.9 s.
			if (delta > 0.4)
			{
				var chop = (delta - 0.1);
				Log.WriteLine("CHOP " + chop);
				chopped = true;
				SimTime += chop;
			}

			// interval is simulated time gained per step minus its real cost; zero or less means a
			// step costs more than it simulates.
			var interval = SimTimeStep - _lastWallTimeStep;
			if (interval <= 0)
			{
				chopped = true;
				interval = SimTimeStep;
			}
			if (chopped)
				_overwhelmedCount++;
			else
				_overwhelmedCount = 0;

			const int maxOverwhelm = 2;
			// Two skipping calls in a row double the step, halving the bandwidth, but never past
			// MaxSimTimeStep. Example: 1/4096 s becomes 1/2048 s.
			if (_overwhelmedCount >= maxOverwhelm)
			{
				if (SimTimeStep*2 < MaxSimTimeStep)
				{
					Log.WriteLine("Decreased bandwidth from {0:0} to {1:0}",1/SimTimeStep, 1/(SimTimeStep*2));
					SimTimeStep *= 2;
				}
				else
					SimTimeStep = MaxSimTimeStep;

				_overwhelmedCount = 0;
				interval = SimTimeStep - _lastWallTimeStep;
			}

			// The number of steps needed to cover the lag plus _bsTime, at least one. Example: lag
			// 0, _bsTime 0.1 and interval 0.001 give k = 100.
			int k = (int)((simWallTime - SimTime + _bsTime) / interval);
			if (k <= 0)
				k = 1;

			var capped = 2.0;
			// After a skip, the batch is capped at about 2 s of real work. Example:
			// _lastWallTimeStep 0.01 and k = 500 (5 s) becomes 200.
			if (chopped && _lastWallTimeStep > 0 && k * _lastWallTimeStep > capped)
			{
				Log.WriteLine("Capped from {0} to {1}",k*_lastWallTimeStep,capped);
				k = (int)(capped/_lastWallTimeStep);
			}
			return k;
		}

		/// <summary>
		/// Simulated time divided by wall time for the current run, or 1 before any wall time has
		/// passed. Example: 0.5 s simulated over 1 s gives 0.5.
		/// </summary>
		public double SimSpeed
		{
			get
			{
				var x = SimWallTime;
				if (x > 0)
				{
					return SimTime / x;
				}
				return 1;
			}
		}

		/// <summary>
		/// NowWallTime reads the clock now, while SimWallTime reads the _startMillis snapshot.
		/// </summary>
		double NowWallTime
		{
			get
			{
				return (GetCurrentTimeMillis() - _wallTimeEpoch) / 1000.0;
			}
		}

		double SimWallTime
		{
			get
			{
				return (_startMillis - _wallTimeEpoch) / 1000.0;
			}
		}

		/// <summary>
		/// Steps needed to bring simulation time up to SimWallTime, rounded to the nearest step and
		/// at least 1. When _lastWallTimeStep is known, it is capped at 1/_lastWallTimeStep, about
		/// one real second of work. Example: a lag of 0.01 s at 1/4096 s per step gives 41.
		/// </summary>
		int ChooseNumIterations()
		{
			var simWallTime = SimWallTime;
			var delta = simWallTime - SimTime;
			int iterCount = 100;
			if (delta <= 0)
			{
				iterCount = 1;
			}
			else
			{
				iterCount = (int)(delta / SimTimeStep + 0.5);
				if (_lastWallTimeStep > 0)
					iterCount = Math.Min((int)(1 / _lastWallTimeStep), iterCount);
				if (iterCount <= 0)
					iterCount = 1;
			}
			return iterCount;
		}

		/// <summary>
		/// For each of numIters steps, every scope starts its iteration before SimTime advances, so
		/// each scope sees the time at the start of the step.
		/// </summary>
		void RunScopes(Scope[] scopes, int numIters)
		{
			var numScopes = scopes.Length;
			for (int i = 1; i <= numIters; i++)
			{
				for (int j = 0; j != numScopes; j++)
				{
					scopes[j].StartIteration(this);
				}
				SimTime += SimTimeStep;
			}
		}

		static int min(int a, int b) { return a >= b ? b : a; }
		static int max(int a, int b) { return a <= b ? b : a; }

		/// <summary>
		/// Formula text for the hint pair read from a dump. It returns null if either index is
		/// beyond the list or the pair is not of the needed types. Example: R = 1 kΩ and C = 1 µF
		/// give RC = 1 ms and f.3db ≈ 159 Hz.
		/// </summary>
		string getHint()
		{
			CircuitElm c1 = getElm(hintItem1);
			CircuitElm c2 = getElm(hintItem2);
			if (c1 == null || c2 == null)
				return null;
			if (hintType == HINT_LC)
			{
				if (!(c1 is Circuit.Elements.InductorElm))
					return null;
				if (!(c2 is Circuit.Elements.CapacitorElm))
					return null;
				Circuit.Elements.InductorElm ie = (Circuit.Elements.InductorElm)c1;
				Circuit.Elements.CapacitorElm ce = (Circuit.Elements.CapacitorElm)c2;
				return "res.f = " + CircuitElm.getUnitText(1 / (2 * pi * Math.Sqrt(ie.inductance * ce.Capacitance)), "Hz");
			}
			if (hintType == HINT_RC)
			{
				if (!(c1 is Circuit.Elements.ResistorElm))
					return null;
				if (!(c2 is Circuit.Elements.CapacitorElm))
					return null;
				Circuit.Elements.ResistorElm re = (Circuit.Elements.ResistorElm)c1;
				Circuit.Elements.CapacitorElm ce = (Circuit.Elements.CapacitorElm)c2;
				return "RC = " + CircuitElm.getUnitText(re.Resistance * ce.Capacitance, "s");
			}
			if (hintType == HINT_3DB_C)
			{
				if (!(c1 is Circuit.Elements.ResistorElm))
					return null;
				if (!(c2 is Circuit.Elements.CapacitorElm))
					return null;
				Circuit.Elements.ResistorElm re = (Circuit.Elements.ResistorElm)c1;
				Circuit.Elements.CapacitorElm ce = (Circuit.Elements.CapacitorElm)c2;
				return "f.3db = " + CircuitElm.getUnitText(1 / (2 * pi * re.Resistance * ce.Capacitance), "Hz");
			}
			if (hintType == HINT_3DB_L)
			{
				if (!(c1 is Circuit.Elements.ResistorElm))
					return null;
				if (!(c2 is Circuit.Elements.InductorElm))
					return null;
				Circuit.Elements.ResistorElm re = (Circuit.Elements.ResistorElm)c1;
				Circuit.Elements.InductorElm ie = (Circuit.Elements.InductorElm)c2;
				return "f.3db = " + CircuitElm.getUnitText(re.Resistance / (2 * pi * ie.inductance), "Hz");
			}
			if (hintType == HINT_TWINT)
			{
				if (!(c1 is Circuit.Elements.ResistorElm))
					return null;
				if (!(c2 is Circuit.Elements.CapacitorElm))
					return null;
				Circuit.Elements.ResistorElm re = (Circuit.Elements.ResistorElm)c1;
				Circuit.Elements.CapacitorElm ce = (Circuit.Elements.CapacitorElm)c2;
				return "fc = " + CircuitElm.getUnitText(1 / (2 * pi * re.Resistance * ce.Capacitance), "Hz");
			}
			return null;
		}

		#region Misc
		/// <summary>
		/// The Preserve attribute stops the linker from removing this method, so the vImage call
		/// keeps the Accelerate library referenced; the default buffers give no useful result.
		/// </summary>
		[Foundation.PreserveAttribute]
		private static vImageError ForceInclusionOfAccelerate()
		{
			vImageBuffer dest = new vImageBuffer();
			vImageBuffer src = new vImageBuffer();
			vImageFlags flags = 0;

			return vImage.MatrixMultiplyARGB8888 (ref dest, ref src, (short[])null, 0, (short[])null, (int[])null, flags);
		}
		#endregion

		/// <summary>
		/// Set through SetNeedsAnalysis after edits; cleared by AnalyzeIfNeeded and by ReportError.
		/// </summary>
		private bool _needsAnalysis;
		public bool NeedsAnalysis
		{
			get
			{
				return _needsAnalysis;
			}
		}
		public void SetNeedsAnalysis()
		{
			_needsAnalysis = true;
		}

		/// <summary>
		/// Returns null past the end of the node list from the last analysis.
		/// </summary>
		public CircuitNode getCircuitNode(int nodeIndex)
		{
			if (nodeIndex >= nodeList.Count)
				return null;
			return nodeList[nodeIndex];
		}

		public SubcircuitRepo SubcircuitRepo
		{
			get ;
			set;
		}

		public CirSim ParentCircuit { get; set; }

		#endregion

		#region Events

		public event EventHandler ScopeListChanged;
		#endregion

		/// <summary>
		/// Set when the scope list or a scope's tracks change; the next Draw recolors the element
		/// highlights.
		/// </summary>
		private bool _needsScopeHighlights;
		#region Member Properties

		public bool ShowDots { get; set; }
		public bool ShowHighlight { get; set; }
		public bool ShowElectronFlow { get; set; }
		/// <summary>
		/// Conventional current display is just the inverse of electron flow.
		/// </summary>
		public bool IsConventional { get { return !ShowElectronFlow; } }
		public bool ShowVoltage { get; set; }
		public bool ShowPosts { get; set; }
		public bool ShowPower { get; set; }
		public bool ShowValues { get; set; }
		public bool ShowErrors { get; set; }
		public bool ShowGrid { get; set; }
		public bool ShowWireBackground { get; set; }
		public bool ShowBackgroundImage { get; set; }
		public bool IsEuroResistor { get; set; }
		public bool ShouldKeepConnected { get; set; }
		public int PowerBarValue { get; set; }
		public bool ShouldAutoSetBandwidth { get; set; }
		/// <summary>
		/// Advanced by RunScopes and the timing methods, and reset to 0 while stopped.
		/// </summary>
		public double SimTime { get; private set; }
		public double SimTimeStep { get; private set; }
		public bool KeepInRealTime { get; set; }

		public long WallTimeEpoch { 
			get { return _wallTimeEpoch; }
		}
		int _gridSize;
		/// <summary>
		/// Precomputes SnapGrid's mask and offset. Example: 32 gives gridMask ~31 and gridRound 15.
		/// </summary>
		public int GridSize { get { return _gridSize; } set 
			{
				_gridSize = value;
				gridMask = ~(_gridSize - 1);
				gridRound = _gridSize / 2 - 1;
			} 
		}
		public event Action ThemeChanged;
		public event Action NameChanged;
		Theme _theme;
		/// <summary>
		/// Clearing _currentArrowColors makes GetCurrentArrowColor rebuild them from the new
		/// theme's text color.
		/// </summary>
		public Theme Theme { get { return _theme; } set { _theme = value; _currentArrowColors = null; var t = ThemeChanged; if (t != null) t(); } }

		public event Action OnCanvasSizeChanged;
		public Size CanvasSizeInPixels { get; private set; }
		public Rectangle CanvasBoundingBox
		{
			get
			{
				var s = CanvasSizeInPixels;
				return new Rectangle(0, 0, s.Width, s.Height);
			}
		}
		public Rectangle CircuitBoundingBox { get; private set; }
		/// <summary>
		/// Hint type codes stored by readHint and written back by DumpCircuit; hintType -1 means no
		/// hint.
		/// </summary>
		const int HINT_LC = 1;
		const int HINT_RC = 2;
		const int HINT_3DB_C = 3;
		const int HINT_TWINT = 4;
		const int HINT_3DB_L = 5;
		int hintType = -1;
		int hintItem1;
		int hintItem2;

		/// <summary>
		/// The node list from the last analysis, returned without taking _listLock.
		/// </summary>
		public CircuitNodeList UnsafeNodeList
		{
			get { return nodeList; }
		}

		/// <summary>
		/// DeleteAutoRouted and MergeElementIntoWires replace this list object rather than editing
		/// it, so readers should hold _listLock or work from GetAllElements' copy.
		/// </summary>
		List<CircuitElm> elmList;
		CircuitNodeList nodeList;
		/// <summary>
		/// Indexed by the global voltage source numbers assigned in AnalyzeCircuit.
		/// </summary>
		CircuitElm[] voltageSources;
		List<Scope> _scopeList;

		/// <summary>
		/// Null until a current has been recorded since the last analysis.
		/// </summary>
		double? _maxCurrentSinceAnalysis;
		public double MaxCurrent { get { return _maxCurrentSinceAnalysis.HasValue ? _maxCurrentSinceAnalysis.Value : 0; } }
		double _maxVoltageSinceAnalysis = 1e-6;
		public double MaxVoltage { get { return _maxVoltageSinceAnalysis; } }

		CrossGraphics.Color[] _currentArrowColors = null;

		/// <summary>
		/// Guards elmList and _scopeList. A default ReaderWriterLockSlim does not allow recursion,
		/// so methods that take it must not be called while it is held; helpers such as
		/// InternalAddElement expect the caller to hold it already.
		/// </summary>
		System.Threading.ReaderWriterLockSlim _listLock = new System.Threading.ReaderWriterLockSlim();

		const int resct = 6;
		#endregion

		/// <summary>
		/// Returns a value in [0, x) for positive x.
		/// </summary>
		public int getrand(int x)
		{
			int q = random.Next();
			if (q < 0)
			{
				q = -q;
			}
			return q % x;
		}

		/// <summary>
		/// Registers a constructor under the type id of a dummy element built without a simulator.
		/// Id 0 means no dump type and is logged. A second constructor for a taken id is logged and
		/// ignored, so the first registration wins.
		/// </summary>
		static void RegElementType(CircuitElmCtor elmType)
		{
			var dummyElm = ConstructElement(elmType);
			int t = dummyElm.GetTypeId();
			if (t == 0)
			{
				Log.WriteLine("No dump type: " + dummyElm.GetType());
				return;
			}

			if (dumpTypes[t] == null)
				dumpTypes[t] = elmType;
			else
				Log.WriteLine("Dupe dump type: " + t + ": " + dummyElm.GetType() + " and " + ConstructElement(dumpTypes[t]).GetType());
		}

		/// <summary>
		/// Settings that ReadDump restores before loading a fresh dump; the dump's '$' header then
		/// overrides them.
		/// </summary>
		private void SetDefaults()
		{
			hintType = -1;
			SimTimeStep = DefaultSimTimeStep;
			KeepInRealTime = false;
			ShouldAutoSetBandwidth = true;
			ShowElectronFlow = false;
			ShowGrid = true;
			ShowDots = true;
			ShowHighlight = true;
			ShowPower = false;
			ShowVoltage = true;
			ShowPosts = true;
			ShowValues = true;
			ShowErrors = true;
			ShowWireBackground = true;
			IsEuroResistor = false;
			ShouldKeepConnected = true;
			GridSize = 32;
			PowerBarValue = 50;
			CanvasSizeInPixels = new Size(1024, 1024);
		}

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Suppressed once FinalStop has run.
		/// </summary>
		void OnPropertyChanged(string propertyName)
		{
			var ev = PropertyChanged;
			if (!_finalStopped && ev != null)
			{
				var args = new PropertyChangedEventArgs(propertyName);
				ev(this, args);
			}
		}

		bool _finalStopped;
		/// <summary>
		/// The flag is set first, so events raised while elements are deleted are dropped.
		/// </summary>
		public void FinalStop()
		{
			_finalStopped = true;
			_listLock.EnterReadLock();
			try
			{
				foreach (var e in elmList)
				{
					e.delete();
				}
			}
			finally
			{
				_listLock.ExitReadLock();
			}
		}

		public Action<double[]> GetCurrentAccel { get; set; }

		public Func<int, AudioPlayer> NewAudioPlayer { get; set; }
		public Func<int, IAudioRecorder> NewAudioRecorder { get; set; }

		public void DisableHardware()
		{
			NewAudioPlayer = null;
			NewAudioRecorder = null;
			GetCurrentAccel = null;
		}

		/// <summary>
		/// Locking wrapper around InternalAddElement.
		/// </summary>
		public void AddElement(CircuitElm element)
		{
			_listLock.EnterWriteLock();
			try
			{
				InternalAddElement(element);
			}
			finally
			{
				_listLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Appends the element, snaps both endpoints to the grid and requests analysis; the caller
		/// must hold the write lock.
		/// </summary>
		private void InternalAddElement(CircuitElm element)
		{
			elmList.Add(element);
			element.SetPoints(
				SnapGrid(element.x), SnapGrid(element.y),
				SnapGrid(element.x2), SnapGrid(element.y2));
			SetNeedsAnalysis();
		}

		/// <summary>
		/// Removes and deletes the element; if it was not in the list, delete() still runs.
		/// </summary>
		public void DeleteElement(CircuitElm element)
		{
			_listLock.EnterWriteLock();
			try
			{
				elmList.Remove(element);
				element.delete();
				SetNeedsAnalysis();
			}
			finally
			{
				_listLock.ExitWriteLock();
			}
		}

		#region List Accessors
		public int NumElements
		{
			get
			{
				_listLock.EnterReadLock();
				try
				{
					return elmList.Count;
				}
				finally
				{
					_listLock.ExitReadLock();
				}
			}
		}

		public bool HasPorts
		{
			get
			{
				_listLock.EnterReadLock();
				try
				{
					return elmList.Any(x => x is Circuit.Elements.PortElm);
				}
				finally
				{
					_listLock.ExitReadLock();
				}
			}
		}

		/// <summary>
		/// Linear search by reference; returns -1 for null or an absent element.
		/// </summary>
		public int GetElementIndex(CircuitElm elm)
		{
			if (elm == null)
				return -1;
			_listLock.EnterReadLock();
			try
			{
				for (int i = 0; i < elmList.Count; i++)
				{
					if (elmList[i] == elm)
						return i;
				}
				return -1;
			}
			finally
			{
				_listLock.ExitReadLock();
			}
		}

		public CircuitElm GetElementAtIndex(int index)
		{
			if (index < 0)
				return null;
			_listLock.EnterReadLock();
			try
			{
				if (index < elmList.Count)
				{
					return elmList[index];
				}
				return null;
			}
			finally
			{
				_listLock.ExitReadLock();
			}
		}

		public int NumSelectedElements
		{
			get
			{
				_listLock.EnterReadLock();
				try
				{
					int c = 0;
					foreach (var e in elmList)
					{
						c += e.Selected ? 1 : 0;
					}
					return c;
				}
				finally
				{
					_listLock.ExitReadLock();
				}
			}
		}

		public List<CircuitElm> GetSelectedElements()
		{
			_listLock.EnterReadLock();
			try
			{
				var list = new List<CircuitElm>();
				foreach (var e in elmList)
				{
					if (e.Selected)
					{
						list.Add(e);
					}
				}
				return list;
			}
			finally
			{
				_listLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Returns a copy, so callers can keep iterating after the lock is released, unaffected by
		/// later adds and removes.
		/// </summary>
		public List<CircuitElm> GetAllElements()
		{
			_listLock.EnterReadLock();
			try
			{
				return new List<CircuitElm>(elmList);
			}
			finally
			{
				_listLock.ExitReadLock();
			}
		}
		public List<CircuitElm> NamedElements { get; private set; }
		#endregion

		#region Canvas Methods
		CrossGraphics.IImage _backImage = null;
		object _background = new object();

		/// <summary>
		/// Fills with the theme texture or color, then draws light grid lines, heavier lines every
		/// eight cells, and a dark border one cell in from each edge. Example: 1024 px canvas with
		/// GridSize 32 gives light verticals at 64..960, heavy ones at 288, 544 and 800, and a
		/// border from 32 to 992.
		/// </summary>
		public void DrawBackground(IGraphics g, bool fillBackground = true, bool drawGrid = true)
		{
			g.BeginEntity(_background);

			var cs = CanvasSizeInPixels;

			if (fillBackground)
			{
				// The image is loaded on first use and kept in _backImage for later frames.
				if (_backImage == null && ShowBackgroundImage && Theme.BackgroundTexture.Length > 0)
				{
					_backImage = g.ImageFromFile(Theme.BackgroundTexture + ".png");
				}
				if (_backImage != null && Theme.BackgroundTexture.Length > 0)
				{
					g.DrawImage(_backImage, 0, 0, cs.Width, cs.Height);
				}
				else
				{
					g.SetColor(Theme.BackgroundColor);
					g.FillRect(0, 0, cs.Width, cs.Height);
				}
			}
			if (ShowGrid)
			{
				if (drawGrid)
				{
					int w = cs.Width;
					int h = cs.Height;
					int gx1 = SnapGrid(0);
					int gy1 = SnapGrid(0);
					int gx2 = SnapGrid(w);
					int gy2 = SnapGrid(h);
					if (gx1 < 0)
						gx1 = 0;
					if (gx1 > w)
						gx1 = w;
					if (gx2 < 0)
						gx2 = 0;
					if (gx2 > w)
						gx2 = w;
					if (gy1 < 0)
						gy1 = 0;
					if (gy1 > h)
						gy1 = h;
					if (gy2 < 0)
						gy2 = 0;
					if (gy2 > h)
						gy2 = h;
					if (gx1 < 2 * GridSize)
						gx1 = 2 * GridSize;
					if (gx2 > w - 2 * GridSize)
						gx2 = w - 2 * GridSize;
					if (gy1 < 2 * GridSize)
						gy1 = 2 * GridSize;
					int x2 = w - GridSize;
					int y2 = h - GridSize;
					int x0 = GridSize;
					int y0 = GridSize;
					g.SetColor(Theme.GridLightLineColor);
					for (int x = gx1; x <= gx2; x += GridSize)
					{
						g.DrawLine(x, y0, x, y2, 1);
					}
					for (int y = gy1; y <= y2; y += GridSize)
					{
						g.DrawLine(x0, y, x2, y, 1);
					}

					// draw thicker lines every eight grid cells
					for (int x = x0 + GridSize * 8; x < x2; x += GridSize * 8)
					{
						g.DrawLine(x, y0, x, y2, 2);
					}
					for (int y = y0 + GridSize * 8; y < y2; y += GridSize * 8)
					{
						g.DrawLine(x0, y, x2, y, 2);
					}

					g.SetColor(Theme.GridDarkLineColor);
					g.BeginLines(false);
					g.DrawLine(x0, y0, x0, y2, 1);
					g.DrawLine(x0, y2, x2, y2, 1);
					g.DrawLine(x2, y2, x2, y0, 1);
					g.DrawLine(x2, y0, x0, y0, 1);
					g.EndLines();
				}
			}
		}

		long _lastDotsUpdatedTime;
		public double TimeElapsedSinceDotsUpdated { get; private set; }

		/// <summary>
		/// Time since the last Draw is exposed as TimeElapsedSinceDotsUpdated. It is not updated
		/// while stopped, and a gap over one second is reported as 0.
		/// </summary>
		public void Draw(IGraphics g)
		{
			long realTime = GetCurrentTimeMillis();

			if (_needsScopeHighlights)
				SetScopeHighlights();

			if (!IsStopped)
			{
				TimeElapsedSinceDotsUpdated = (realTime - _lastDotsUpdatedTime) / 1000.0;
				if (TimeElapsedSinceDotsUpdated > 1)
					TimeElapsedSinceDotsUpdated = 0;
			}
						
			// PowerBarValue maps exponentially to powerMult. Example: the default 50 gives
			// exp(50/4.762 - 7) ≈ exp(3.5) ≈ 33.
			CircuitElm.powerMult = Math.Exp(PowerBarValue / 4.762 - 7);
						
			// The number of selected elements is passed to every element's Draw.
			int selectedCount = 0;
			var elms = GetAllElements();
			foreach (var elm in elms)
			{
				selectedCount += elm.Selected ? 1 : 0;
			}

			foreach (var elm in elms)
			{
				if (ShowPower)
				{
					g.SetColor(CrossGraphics.Colors.Gray);
				}
				elm.Draw(g, selectedCount, true, true, true);
			}

			// Error marks are hidden while an edit is in progress.
			if (ShowErrors && !IsEditing)
			{
				foreach (var elm in elms)
				{
					elm.DrawError(g);
				}
				DrawBadNodes(g);
			}

			if (_failedToConverge)
				DrawUnconverged(g, elms);

			_lastDotsUpdatedTime = realTime;
		}

		object _drawUnconvergedEntity = new object();
		private void DrawUnconverged(IGraphics g, List<CircuitElm> elms)
		{
			g.BeginEntity(_drawUnconvergedEntity);
			g.SetColor(Theme.ErrorColor);
			foreach (var elm in elms)
			{
				if (!elm.IsConverged)
					g.DrawRoundedRect(elm.boundingBox, 5, 3);
			}
		}

		object _badNodes = new object();

		private void DrawBadNodes(IGraphics g)
		{
			g.BeginEntity(_badNodes);
		}

		/// <summary>
		/// Uses 64 alpha levels from 0 to 255 in the theme's text color, built lazily, picked by
		/// |current| as a fraction of MaxCurrent and clamped to the table. Example: MaxCurrent 2 A
		/// and current -0.5 A give index 16, alpha 64.
		/// </summary>
		public Color GetCurrentArrowColor(double current)
		{
			int steps = 64;
			if (_currentArrowColors == null)
			{
				_currentArrowColors = new Color[steps];
				for (int i = 0; i < steps; i++)
				{
					var n = i / (double)(steps - 1);
					var c = (int)(n * 255);
					_currentArrowColors[i] = _theme.ElementTextColor.WithAlpha(c);
				}
			}
			int ii = (int)((Math.Abs(current) / MaxCurrent) * steps);
			if (ii >= steps)
				return _currentArrowColors[steps - 1];
			if (ii < 0)
				return _currentArrowColors[0];
			return _currentArrowColors[ii];
		}
		#endregion

		#region Error Methods
		/// <summary>
		/// Warnings are only logged and do not stop the simulation.
		/// </summary>
		private void ReportWarning(string s, CircuitElm ce)
		{
			Log.WriteLine(ce+" "+s);
		}
		#endregion

		/// <summary>
		/// Resets every element and requests a fresh analysis.
		/// </summary>
		void ResetSim()
		{
			SetNeedsAnalysis();
			_listLock.EnterReadLock();
			try
			{
				foreach (var elm in elmList)
				{
					elm.reset();
				}
			}
			finally
			{
				_listLock.ExitReadLock();
			}
		}

		#region Error and Pause Properties/Methods

		/// <summary>
		/// Stopped either by the user or by an error.
		/// </summary>
		public bool IsStopped
		{
			get
			{
				return _isPaused || _hasError;
			}
		}

		bool _isPaused = false;
		public bool IsPaused
		{
			get
			{
				return _isPaused;
			}
			// Unpausing resets the elements and forces a rebuild, so the simulation resumes from a
			// clean state.
			set
			{
				if (_isPaused != value)
				{
					_isPaused = value;
					if (!_isPaused)
					{
						ResetSim();
					}
					OnPropertyChanged("IsStopped");
				}
			}
		}
		#endregion
		#region Error Handling

		bool _hasError = false;
		public bool HasError
		{
			get
			{
				return _hasError;
			}
		}

		public event EventHandler<ErrorEventArgs> Error;

		public void ReportError(Exception ex)
		{
			ReportError(ex.Message, null);
		}

		/// <summary>
		/// Records the error but does not raise it; the event waits for InvokePendingErrorEvent,
		/// which runs outside the lock. Clearing _needsAnalysis stops AnalyzeIfNeeded from retrying
		/// until SetNeedsAnalysis is called. A second error before the event fires replaces the
		/// first.
		/// </summary>
		public void ReportError(string s, CircuitElm ce)
		{
			_hasError = true;

			if (ce != null)
			{
				ce.CausingError = true;
				ce.ErrorMessage = s;
			}

			_needsAnalysis = false;
			_pendingErrorEvent = new ErrorEventArgs (s, ce);
		}

		ErrorEventArgs _pendingErrorEvent = null;

		/// <summary>
		/// Raises at most one queued error, then always notifies IsStopped and HasError so bound
		/// views refresh.
		/// </summary>
		private void InvokePendingErrorEvent()
		{
			var ev = _pendingErrorEvent;
			if (ev != null)
			{
				_pendingErrorEvent = null;
				var err = Error;
				if (!_finalStopped && err != null)
					err(this, ev);
			}
			OnPropertyChanged("IsStopped");
			OnPropertyChanged("HasError");
		}
		#endregion
		#region Scopes

		/// <summary>
		/// At most one scope can be held; InternalAddScope refuses any more.
		/// </summary>
		const int MaxScopes = 1;
		Scope _activeScope = null;

		/// <summary>
		/// Each element takes the color of its first permanent scope track, or no highlight if it
		/// has none.
		/// </summary>
		private void SetScopeHighlights()
		{
			_listLock.EnterReadLock();
			try
			{
				_needsScopeHighlights = false;
				foreach(var e in elmList) {
					var tracksUsed = GetPermanentScopeTracksUsingElement(e);
					if (tracksUsed.Count > 0) {
						e.HighlightColor = tracksUsed[0].Color;
					}
					else {
						e.HighlightColor = null;
					}
				}
			}
			finally {
				_listLock.ExitReadLock();
			}
		}
		/// <summary>
		/// Marks highlights stale for the next Draw and notifies listeners unless FinalStop has
		/// run.
		/// </summary>
		private void OnScopeListChanged()
		{
			_needsScopeHighlights = true;
			var handler = ScopeListChanged;
			if (!_finalStopped && handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Same as AddScope, but the caller holds the write lock
		/// and also fires the scope list changed event.
		/// </summary>
		/// <param name="scope">Scope.</param>
		private bool InternalAddScope(Scope scope) {
			// Returns false for a duplicate or when MaxScopes are already present. An added scope
			// is subscribed, so changes to its tracks refresh highlights.
			if (_scopeList.Contains(scope))
				return false;
			if (_scopeList.Count >= MaxScopes)
				return false;
			_scopeList.Add(scope);
			scope.PropertyChanged += HandleScopePropertyChanged;
			return true;
		}

		/// <summary>
		/// Undoes the subscription made in InternalAddScope.
		/// </summary>
		private void UnregisterScope(Scope scope) {
			scope.PropertyChanged -= HandleScopePropertyChanged;
		}

		private void InternalRemoveScope(Scope scope)
		{
			if (!_scopeList.Contains(scope))
				return;
			UnregisterScope(scope);
			_scopeList.Remove(scope);
		}

		void HandleScopePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Tracks")
				_needsScopeHighlights = true;
		}

		public List<Scope> GetScopes()
		{
			_listLock.EnterReadLock();
			try
			{
				return new List<Scope>(_scopeList);
			}
			finally
			{
				_listLock.ExitReadLock();
			}
		}

		/// <summary>
		/// The scope becomes active even when it was not added, and listeners are notified either
		/// way.
		/// </summary>
		public bool AddScope(Scope scope)
		{
			bool added = false;
			_listLock.EnterWriteLock();
			try
			{
				added = InternalAddScope(scope);
				_activeScope = scope;
			}
			finally
			{
				_listLock.ExitWriteLock();
			}
			OnScopeListChanged();
			return added;
		}

		/// <summary>
		/// When the active scope is removed, the last remaining scope, or null, takes over.
		/// </summary>
		public void RemoveScope(Scope scope)
		{
			_listLock.EnterWriteLock();
			try
			{
				InternalRemoveScope(scope);
				if (_activeScope == scope)
				{
					_activeScope = _scopeList.LastOrDefault();
				}
			}
			finally
			{
				_listLock.ExitWriteLock();
			}
			OnScopeListChanged();
		}

		public Scope ActiveScope
		{
			get { return _activeScope; }
		}

		/// <summary>
		/// Creates and adds a scope only when none is active.
		/// </summary>
		public Scope EnsureScope()
		{
			var scope = ActiveScope;
			if (scope == null)
			{
				scope = new Circuit.Scope();
				AddScope(scope);
			}
			return scope;
		}
		#endregion

		/// <summary>
		/// Returns null for an index past the end.
		/// </summary>
		public CircuitElm getElm(int n)
		{
			_listLock.EnterReadLock();
			try
			{
				if (n >= elmList.Count)
					return null;
				return elmList[n];
			}
			finally
			{
				_listLock.ExitReadLock();
			}
		}

		#region Dump Methods
		/// <summary>
		/// Writes the '$' header, then one line per element, each followed by a "&gt; name" line
		/// when named, then scopes that have tracks, then the hint. ReadDump parses the same
		/// format.
		/// </summary>
		public string DumpCircuit()
		{
			// Settings that default to on use inverted bits, so defaults contribute 0. Example:
			// with all defaults f = 1, from ShowDots alone.
			int f = ((ShowDots ? 1 : 0) |
								(IsEuroResistor ? 2 : 0) |
								(ShowVoltage ? 0 : 4) |
				 				(ShowPower ? 8 : 0) |
								(ShowValues ? 0 : 16) |
								(ShouldKeepConnected ? 0 : 32) |
								(ShowElectronFlow ? 64 : 0) |
								(ShouldAutoSetBandwidth ? 0 : 128) |
				 				(ShowErrors ? 0 : 256) |
								(ShowGrid ? 0 : 512));
			var b = new System.Text.StringBuilder();
			var invariant = CultureInfo.InvariantCulture;
			// Invariant culture keeps '.' as the decimal separator. Example: with defaults the
			// header reads "$ 1 32 0.000244140625 0 5 50", then the theme name, "1024 1024 false".
			b.AppendLine("$ " + 
				f.ToString(invariant) + /*flags */
				" " + GridSize.ToString(invariant) +
				" " + SimTimeStep.ToString(invariant) +
				" " + /*time step (unused)*/ 0 +
				" " + /*current multiplier (unused)*/ 5 +
				" " + PowerBarValue.ToString(invariant) +
				" " + ThemeName +
				" " + CanvasSizeInPixels.Width.ToString(invariant) +
				" " + CanvasSizeInPixels.Height.ToString(invariant) +
				" " + (KeepInRealTime ? "true" : "false") + "\n");
			_listLock.EnterReadLock();
			try
			{
				foreach (var ce in elmList)
				{
					b.AppendLine(ce.dump());
					if (ce.Name.Length > 0)
					{
						b.AppendLine("> " + ce.Name);
					}
				}
				foreach (var scope in _scopeList)
				{
					if (scope.GetTracks().Count > 0)
					{
						var dump = scope.Dump(elmList);
						if (dump != null)
							b.AppendLine(dump);
					}
				}
			}
			finally
			{
				_listLock.ExitReadLock();
			}
			if (hintType != -1)
				b.AppendLine("h " + hintType + " " + hintItem1 + " " + hintItem2);
			return b.ToString();
		}

		public void ReadDump(string text, bool retain, bool loadScopes = true)
		{
			ReadDump(new StringReader(text), retain, loadScopes);
		}

		/// <summary>
		/// Parses one record per line under the write lock: retain false replaces the circuit,
		/// retain true appends to it. Bandwidth, the analysis request and scope notification follow
		/// after the lock is released.
		/// </summary>
		public void ReadDump(TextReader reader, bool retain, bool loadScopes = true)
		{
			bool scopesChanged = false;

			_listLock.EnterWriteLock();
			try
			{
				// When replacing, old elements are keyed by their dump text. A line identical to
				// one of them reuses that same object, so an unchanged element keeps its identity.
				var oldelmmap = new Dictionary<string,CircuitElm>();
				var oldscopes = new List<Scope>(_scopeList);
				// Old scopes are reused in order; with retain the counter starts past them, so all
				// of them are kept.
				int scopeCount = retain ? oldscopes.Count : 0;
				if (!retain)
				{
					foreach (var ce in elmList) {
						oldelmmap[ce.dump()] = ce;
					}
					elmList.Clear();
					_scopeList.Clear();
					_activeScope = null;
					SetDefaults();
				}

				CircuitElm newelm = null;
				var inv = CultureInfo.InvariantCulture;
				var myCultInfo = CultureInfo.CurrentCulture;
				var newCulture = inv;
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					// Only the first token decides the record, and every branch ends in break, so
					// each line is one record.
					StringTokenizer st = new StringTokenizer(line, newCulture);
					while (st.hasMoreTokens())
					{
						string tint = st.nextToken();
						int tp = tint[0];
						try
						{
							if (tp == 'o' && _scopeList.Count < MaxScopes)
							{
								// Read the scope info from the incoming dump
								if (loadScopes)
								{
									// An existing scope object is reused before a new one is
									// created.
									if (scopeCount < oldscopes.Count) {
										var scope = oldscopes[scopeCount];
										scope.UpdateFromDump(st, elmList);
										_scopeList.Add(scope);
										scopeCount++;
									}
									else {
										var scope = new Scope();
										scope.ReadDump(st, elmList);
										if (InternalAddScope(scope)) {
											scopesChanged = true;
										}
									}
									_activeScope = _scopeList.LastOrDefault();
									break;
								}
							}

							if (tp == 'h')
							{
								readHint(st);
								break;
							}

							if (tp == '$')
							{
								// A header written with a locale whose decimal separator is not
								// '.', detected by that separator appearing in the line, switches
								// the rest of the dump to the current culture. Example:
								// "0,000244140625" under a comma locale.
								if (myCultInfo.NumberFormat.NumberDecimalSeparator != inv.NumberFormat.NumberDecimalSeparator && line.IndexOf(myCultInfo.NumberFormat.NumberDecimalSeparator) > 0)
								{
									// localized format must have leaked onto disk.  switch to new format
									newCulture = myCultInfo;
									st = new StringTokenizer(line, newCulture);
									// Skips the '$' again on the re-tokenized line.
									st.nextToken();
									Log.WriteLine("CIRCUIT FILE IS " + myCultInfo.EnglishName);
								}
								ReadOptions(st);
								break;
							}

							if (tp == '>')
							{
								// A "> name" line names the element created just before it; the
								// name is the text after "> ".
								if (newelm != null)
									newelm.Name = line.Substring(2).Trim();
								break;
							}

							// ignore these dump types
							if (tp == '%' || tp == '?' || tp == 'B')
								break;

							// Numeric type ids are parsed; otherwise the character code itself
							// indexes dumpTypes, so letter codes and numbers share the 300-slot
							// table.
							if (tp >= '0' && tp <= '9')
							{
								tp = int.Parse(tint);
							}
							
							var ctor = dumpTypes[tp];
							if (ctor == null)
							{
								// ignore unknown dump types
								break;
							}

							// create new element
							var x1 = int.Parse(st.nextToken());
							var y1 = int.Parse(st.nextToken());
							var x2 = int.Parse(st.nextToken());
							var y2 = int.Parse(st.nextToken());

							int flags = int.Parse(st.nextToken());

							newelm = null;
							// Exact-line match against the old elements; a reused element is
							// removed from the map so it is not deleted at the end.
							oldelmmap.TryGetValue(line, out newelm);
							if (newelm != null)
							{
								oldelmmap.Remove(line);
							}
							else
							{
								newelm = ConstructElement(ctor, x1, y1, x2, y2, flags, st);
							}
							if (newelm != null)
							{
								InternalAddElement(newelm);
							}
						}
						catch (Exception ee)
						{
							// A malformed line is logged and skipped, and the rest of the dump
							// still loads.
							Log.Error(ee);
							break;
						}

						break;
					}
				}
				if (!retain)
				{
					// Old scopes that were not reused are unsubscribed.
					for (; scopeCount < oldscopes.Count; scopeCount++) {
						UnregisterScope(oldscopes[scopeCount]);
						scopesChanged = true;
					}
				}

				// Old elements that matched no line are deleted.
				foreach (var oldelm in oldelmmap) {
					oldelm.Value.delete();
				}

				// Runs after every load, still under the write lock.
				LockedFixDuplicatePortPinNumbers();
			}
			finally
			{
				_listLock.ExitWriteLock();
			}

			// Placed after the lock is released because AutoSetBandwidth reads through
			// GetAllElements, which takes the read lock.
			if (ShouldAutoSetBandwidth)
				AutoSetBandwidth();
			
			SetNeedsAnalysis();
			if (scopesChanged)
				OnScopeListChanged();
		}

		/// <summary>
		/// Only a named circuit counts, meaning not blank and not starting with "Untitled". With
		/// ports it is saved as a subcircuit; without ports it is removed from the subcircuit
		/// repository. Errors are logged, never thrown.
		/// </summary>
		public void SaveSubcircuit(string dump = null)
		{
			try
			{
				string name = Repository.Name;
				if (!string.IsNullOrWhiteSpace(name) && !name.StartsWith("Untitled", StringComparison.Ordinal))
				{
					if (dump == null)
					{
						dump = DumpCircuit();
					}
					if (HasPorts) {
						SubcircuitRepo.Save(name, dump);
					} else {
						SubcircuitRepo.Remove(Repository.Name);
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteLine(ex);
			}
		}

		/// <summary>
		/// Gives ports distinct pin numbers from 1 to 31: for each i, the first remaining port
		/// whose pin is at most i takes pin i. Example: pins 1, 1, 3 become 1, 2, 3. Ports that
		/// never qualify keep their pin. The caller holds the write lock.
		/// </summary>
		private void LockedFixDuplicatePortPinNumbers()
		{
			List<Circuit.Elements.PortElm> ports = elmList.OfType<Circuit.Elements.PortElm>().ToList();
			if (ports.Count == 0)
				return;
			for (int i = 1; i < 32 && ports.Count > 0; i++)
			{
				var extPort = ports.FirstOrDefault(x => x.PinNumber <= i);
				if (extPort != null)
				{
					extPort.PinNumber = i;
					ports.Remove(extPort);
				}
			}
		}

		/// <summary>
		/// Creates a new element from the dump of the specified element.
		/// </summary>
		public CircuitElm Clone(CircuitElm elm)
		{
			// The copy comes from dump text, so it has the same position and settings and is not
			// added to the list.
			var dump = elm.dump();
			var ce = ReadElm(dump);
			ce.UpdatePoints();
			return ce;
		}

		/// <summary>
		/// Parses one element line the way ReadDump does, but with no reuse, name lines or error
		/// handling; an unknown type gives a null ctor, which ConstructElement rejects.
		/// </summary>
		private CircuitElm ReadElm(string dump)
		{
			var cult = CultureInfo.InvariantCulture;
			var st = new StringTokenizer(dump, cult);
			string tint = st.nextToken();
			int tp = tint[0];
			if (tp >= '0' && tp <= '9')
			{
				tp = int.Parse(tint);
			}
			var x1 = st.nextInt();
			var y1 = st.nextInt();
			var x2 = st.nextInt();
			var y2 = st.nextInt();
			var flags = st.nextInt();
			var ctor = dumpTypes[tp];
			return ConstructElement(ctor, x1, y1, x2, y2, flags, st);
		}

		/// <summary>
		/// Reads the hint type and the two element indices that getHint looks up.
		/// </summary>
		void readHint(StringTokenizer st)
		{
			hintType = st.nextInt();
			hintItem1 = st.nextInt();
			hintItem2 = st.nextInt();
		}

		/// <summary>
		/// Reverses DumpCircuit's flag bits, clamps the time step and skips the two unused numbers.
		/// Later fields are optional: a header that ends early leaves those settings as they were.
		/// </summary>
		void ReadOptions(StringTokenizer st)
		{
			var flags = st.nextInt();
			ShowDots = (flags & 1) == 1;
			IsEuroResistor = (flags & 2) == 2;
			ShowVoltage = (flags & 4) == 0;
			ShowPower = (flags & 8) == 8;
			ShowValues = (flags & 16) == 0;
			ShouldKeepConnected = (flags & 32) == 0;
			ShowElectronFlow = (flags & 64) != 0;
			ShouldAutoSetBandwidth = (flags & 128) == 0;
			ShowErrors = (flags & 256) == 0;
			ShowGrid = (flags & 512) == 0;
			GridSize = st.nextInt();
			SimTimeStep = st.nextDouble();
			if (SimTimeStep < MinSimTimeStep)
				SimTimeStep = MinSimTimeStep;
			if (SimTimeStep > MaxSimTimeStep)
				SimTimeStep = MaxSimTimeStep;
			st.nextDouble(); // unused time step
			st.nextDouble(); // unused current multiplier
			try
			{
				PowerBarValue = int.Parse(st.nextToken());
				ThemeName = st.nextToken();
				// The stored canvas size is rounded up to the grid.
				SetCanvasSize(st.nextDouble(), st.nextDouble(), true);

				KeepInRealTime = st.nextToken() == "true";
			}
			catch (Exception)
			{
			}
		}
		#endregion

		#region Snap Methods
		int gridMask;
		int gridRound;

		/// <summary>
		/// Snap the specified value to a grid point and return that value.
		/// </summary>
		public int SnapGrid(float x)
		{
			// + binds tighter than &, so x rounds to the nearest grid multiple and ties go down.
			// Example with GridSize 32: 47 gives (47+15) & ~31 = 32, 48 gives 32, and 49 gives 64.
			return (int)((x + 0.5f)) + gridRound & gridMask;
		}

		public CircuitPoint Snap(PointF pt)
		{
			return new CircuitPoint(SnapGrid(pt.X), SnapGrid(pt.Y));
		}

		/// <summary>
		/// Changes the given point in place and returns it.
		/// </summary>
		public CircuitPoint Snap(CircuitPoint pt)
		{
			pt.X = SnapGrid(pt.X);
			pt.Y = SnapGrid(pt.Y);
			return pt;
		}
		#endregion

		#region Switch Methods
		/// <summary>
		/// A null switch is ignored; toggling changes connectivity, so analysis is requested.
		/// </summary>
		public void DoSwitchDown(Circuit.Elements.SwitchElm se)
		{
			if (se == null)
				return;
			se.toggle(elmList);
			SetNeedsAnalysis();
		}
		#endregion

		#region HitTest
		/// <summary>
		/// Result of HitTest: the element, plus which drawing point and which post were hit. A null
		/// Element means nothing was hit.
		/// </summary>
		public class Hit
		{
			public CircuitElm Element;
			public int? Point;
			public int? Post;

			public Hit() { }
			/// <summary>
			/// Prefers the hit drawing point, then the hit post, then drawing point 0.
			/// </summary>
			public CircuitPoint CurrentCircuitPoint {
				get {
					if (Element == null)
						return null;
					if (Point != null)
						return Element.GetPoint (Point.Value);
					if (Post != null)
						return Element.getPost (Post.Value);
					return Element.GetPoint (0);
				}
			}

			public override string ToString()
			{
				return string.Format("[Hit: Element={0}, Point={1}, Post={2}]",Element,Point,Post);
			}
		}

		/// <summary>
		/// With findPosts, takes the nearest post within radius that is also closer than minDPoint,
		/// and records a drawing point (0 or 1) at the same spot. Without it, the same test runs on
		/// the two drawing points. minDPoint is passed by reference, so a later pass wins only when
		/// nearer.
		/// </summary>
		private static void HitTestElm(CircuitElm elm, PointF pt, float radius, Hit hit, bool findPosts, ref float minDPoint) {

			if (findPosts)
			{
				int c = elm.getPostCount();
				for (int j = 0; j < c; j++)
				{
					var cp = elm.getPost(j);
					var d = cp.DistanceTo(pt);
					if (d < radius && d < minDPoint)
					{
						hit.Element = elm;
						hit.Point = null;
						hit.Post = j;
						minDPoint = d;

						for (int k = 0; k < 2; k++)
						{
							var hpt = elm.GetPoint(k);
							if (hpt.Equals(cp))
							{
								hit.Point = k;
							}
						}
					}
				}
			}
			else
			{
				for (int j = 0; j < 2; j++)
				{
					var cp = elm.GetPoint(j);
					var d = cp.DistanceTo(pt);
					if (d < radius && d < minDPoint)
					{
						hit.Element = elm;
						hit.Point = j;
						hit.Post = null;
						minDPoint = d;
					}
				}
			}
		}

		private static void HitTestElms(IEnumerable<CircuitElm> elmList, PointF pt, float radius, Hit hit)
		{
			// Candidates are elements whose bounding box, grown by radius, contains pt, ordered by
			// squared distance from the box center; only the nearest one is examined further.
			var elms = elmList
				.Select((elm) => new { elm = elm, bb = elm.boundingBox })
				.Where((a) => 
					   pt.X > a.bb.X - radius && pt.X < a.bb.Right + radius &&
					   pt.Y > a.bb.Y - radius && pt.Y < a.bb.Bottom + radius)
				.Select((a) => new { item = a, cx = a.elm.boundingBox.X + a.elm.boundingBox.Width / 2 })
				.Select((a) => new { center = a, cy = a.item.elm.boundingBox.Y + a.item.elm.boundingBox.Height / 2 })
				.Select((a) => new { pos = a, d = (a.center.cx - pt.X) * (a.center.cx - pt.X) + (a.cy - pt.Y) * (a.cy - pt.Y) })
				.OrderBy((a) => a.d)
				.Select((a) => a.pos.center.item.elm);

			hit.Element = elms.FirstOrDefault();
			if (hit.Element != null)
			{
				var elm = hit.Element;
				float minDPost = float.MaxValue;
				// Posts take priority; drawing points are tried only when no post lies within
				// radius.
				HitTestElm(elm, pt, radius, hit, true, ref minDPost);
				if (hit.Post == null)
				{
					HitTestElm(elm, pt, radius, hit, false, ref minDPost);
				}
			}
		}

		/// <summary>
		/// Selected elements get the first chance, so a selected element is found even where
		/// another element overlaps it.
		/// </summary>
		public Hit HitTest(PointF pt, float radius)
		{
			var hit = new Hit();

			_listLock.EnterReadLock();
			try
			{
				HitTestElms(elmList.Where(x => x.Selected), pt, radius, hit);
				if (hit.Element == null)
				{
					HitTestElms(elmList, pt, radius, hit);
				}
			}
			finally
			{
				_listLock.ExitReadLock();
			}
			
			return hit;
		}

		/// <summary>
		/// Only two-post elements are tested, each as the segment between its posts.
		/// </summary>
		public bool LineSegmentOverlapsElement(CircuitPoint p0, CircuitPoint p1)
		{
			_listLock.EnterReadLock();
			try
			{
				foreach (var elm in elmList)
				{
					int pc = elm.getPostCount();

					// isn't two poster element
					if (pc != 2)
					{
						continue;
					}

					var cp0 = elm.getPost(0);
					var cp1 = elm.getPost(1);
					if (LineSegment.SegmentsOverlap(p0, p1, cp0, cp1))
					{
						return true;
					}
				}
			}
			finally {
				_listLock.ExitReadLock();
			}
			return false;
		}

		/// <summary>
		/// Splits every non-degenerate wire that passes within 1 unit of pt without ending there
		/// into p0–pt and pt–p1. New wires are added after the scan so elmList does not change
		/// while it is enumerated. The method takes the write lock itself.
		/// </summary>
		public void SplitWiresContainingPoint(CircuitPoint pt)
		{
			var newWires = new List<WireElm>();
			_listLock.EnterWriteLock();
			try
			{
				foreach (var x in elmList) { 
					if (!(x is WireElm))
						continue;
					var w = (WireElm)x;
					var p0 = w.getPost(0);
					var p1 = w.getPost(1);
					if (p0.X == p1.X && p0.Y == p1.Y)
						continue;
					if (p0.X == pt.X && p0.Y == pt.Y)
						continue;
					if (p1.X == pt.X && p1.Y == pt.Y)
						continue;
					var c = pt.ClosestPointOnLineSegment(p0, p1);
					var distance = c.DistanceTo(pt);
					if (distance < 1)
					{
						w.SetPoints(p0.X, p0.Y, pt.X, pt.Y);
						var wire = ConstructWire(pt.X, pt.Y, p1.X, p1.Y);
						newWires.Add(wire);
					}
				}
				foreach (var wire in newWires)
				{
					InternalAddElement(wire);
				}
			}
			finally
			{
				_listLock.ExitWriteLock();
			}
		}

		#endregion

		#region Touching Methods
		/// <summary>
		/// Finds the first pair of coincident posts between two elements and returns both post
		/// indices and the shared point, or null.
		/// </summary>
		private SimpleConnection GetTouchingPost(CircuitElm element, CircuitElm other)
		{
			for (int i = 0; i < element.getPostCount(); i++)
			{
				for (int j = 0; j < other.getPostCount(); j++)
				{
					if (element.getPost(i).Equals(other.getPost(j))) {
						var conn = new SimpleConnection ();
						conn.Element = element;
						conn.Post = i;
						conn.OtherElement = other;
						conn.OtherPost = j;
						conn.Point = element.getPost (i);
						return conn;
					}
				}
			}
			
			return null;
		}

		/// <summary>
		/// Returns the post of other that coincides with post ePost of element, or null.
		/// </summary>
		private PostRef GetTouchingPost(CircuitElm element, int ePost, CircuitElm other)
		{
			for (int j = 0; j < other.getPostCount(); j++)
			{
				if (element.getPost(ePost).Equals(other.getPost(j)))
				{
					return new PostRef(other, j);
				}
			}
			return null;
		}
		#endregion

		#region Point Conversion

		public bool PointInBounds(CircuitPoint pt)
		{
			return PointInBounds(pt.X, pt.Y);
		}

		/// <summary>
		/// Example: a 1024-pixel canvas with GridSize 32 allows x from 32 to 992 inclusive, which
		/// is a width of 961.
		/// </summary>
		public Rectangle PointBoundary
		{
			get 
			{
				// The same points as PointInBounds, whose far edges are inclusive.
				return new Rectangle(MarginSize, MarginSize, CanvasSizeInPixels.Width - 2 * MarginSize + 1, CanvasSizeInPixels.Height - 2 * MarginSize + 1);
			}
		}
		public bool PointInBounds(int x, int y)
		{
			return x >= MarginSize
				&& x <= CanvasSizeInPixels.Width - MarginSize
				&& y >= MarginSize
				&& y <= CanvasSizeInPixels.Height - MarginSize;
		}

		#endregion

		#region Moving Methods
		/// <summary>
		/// Pairs a post of the element being dragged with the route that keeps that post's old
		/// connection.
		/// </summary>
		private class PostKeepConnected
		{
			public PostRef Post;
			public AutoRoute AutoRoute;
		}

		/// <summary>
		/// For drag updates after MovePointTo has filled _postsKeepConnected: each route's origin
		/// follows its post to the new position, and the auto-routed wires are redone. The split at
		/// the end takes its own write lock, so it runs after the release.
		/// </summary>
		public void ContinueMovePointTo(CircuitElm element, int point, int newX, int newY)
		{
			element.MovePointTo(point, newX, newY);
			if (_postsKeepConnected != null)
			{
				_listLock.EnterWriteLock();
				try
				{
					var n = element.getPostCount();
					var p = new CircuitPoint[n];
					for (int x = 0; x < n; x++)
					{
						p[x] = element.getPost(x);
					}
					foreach (var item in _postsKeepConnected)
					{
						item.AutoRoute.FromPoint = p[item.Post.Post];
					}
					DeleteAutoRouted();
					PerformAutoRoutes(_postsKeepConnected.Select(x => x.AutoRoute));
				}
				finally
				{
					_listLock.ExitWriteLock();
				}
			}
			SplitWiresContainingPoint(element.GetPoint(point));
		}

		/// <summary>
		/// Starts a point drag. With ShouldKeepConnected, connections are captured before the move,
		/// because they are found by matching post positions that the move changes.
		/// </summary>
		public void MovePointTo(CircuitElm element, int point, int newX, int newY)
		{
			_listLock.EnterWriteLock();
			try
			{
				if (ShouldKeepConnected)
				{
					// Support auto-routing to keep connections. For simplicity purposes, we do this by
					// finding the list of connections before the element is moved. Auto routes are then performed at
					// each end of that list.
					int n = element.getPostCount();
					var oldCon = new Connections[n];
					int i;
					for (i = 0; i < n; i++)
					{
						oldCon[i] = FindConnections(element, i, false, false);
					}
					element.MovePointTo(point, newX, newY);
					_postsKeepConnected = new List<PostKeepConnected>();
					if (element is WireElm)
					{
						// Dragging a wire end reroutes only the connections at the dragged point.
						var con = oldCon[point];
						var np = element.getPost(point);
						foreach (var p in con.Paths)
						{
							var ar = new AutoRoute(p, np);
							var pkc = new PostKeepConnected();
							pkc.Post = new PostRef(element, point);
							pkc.AutoRoute = ar;
							_postsKeepConnected.Add(pkc);

							foreach (var node in p.Nodes)
							{
								if (node.Element is WireElm)
									MarkAsAutoRouted((WireElm)node.Element, pkc.AutoRoute);
							}
						}
					}
					else
					{
						for (i = 0; i < n; i++)
						{
							var p = element.getPost(i);
							var con = oldCon[i];
							if (con.Paths.Count == 0)
								continue;

							foreach (var conpath in con.Paths)
							{
								// Only wire paths are rerouted; a direct post-to-post contact gets
								// no route here.
								if (conpath.IsWirePath)
								{
									var ar = new AutoRoute(conpath, p);
									_postsKeepConnected.Add(
										new PostKeepConnected()
										{
											Post = new PostRef(element, i),
											AutoRoute = ar
										}
									);
									foreach (var node in conpath.Nodes) {
										if (node.Element is WireElm) {
											MarkAsAutoRouted((WireElm)node.Element, ar);
										}
									}
								}
							}
						}
					}

					// Wires on the recorded paths were marked auto-routed, so this deletes them
					// before the new routes are drawn.
					DeleteAutoRouted();
					PerformAutoRoutes(_postsKeepConnected.Select(x => x.AutoRoute));
				}
				else
				{
					element.MovePointTo(point, newX, newY);
				}

				// A move can shrink an element to zero length; such elements are removed.
				RemoveZeroLengthElements();
				SetNeedsAnalysis();
			}
			finally
			{
				_listLock.ExitWriteLock();
			}
			// Called outside the lock because SplitWiresContainingPoint takes the write lock, and
			// the lock does not allow recursion.
			SplitWiresContainingPoint(element.GetPoint(point));
		}

		/// <summary>
		/// Marks a wire for replacement. Its permanent scope tracks are saved on the route, only
		/// from the first such wire, and the wire leaves every scope.
		/// ApplyPreservedAutoRouteWireAttributes later puts the tracks onto a replacement wire.
		/// </summary>
		private void MarkAsAutoRouted(WireElm w, AutoRoute ar)
		{
			if (ar == null)
				throw new ArgumentNullException("ar");
			w.IsAutoRouted = true;
			var prev = GetPermanentScopeTracksUsingElement(w);
			if (prev.Count > 0)
			{
				if (ar.PreserveScopeRefs == null)
					ar.PreserveScopeRefs = prev;
				RemoveFromScopes(w);
			}
		}

		private void RemoveFromScopes(CircuitElm elm)
		{
			elm.HighlightColor = null;
			foreach (var scope in _scopeList)
			{
				scope.RemoveElement(elm);
			}
		}

		private bool IsScoped(CircuitElm elm)
		{
			var tracksUsing = GetPermanentScopeTracksUsingElement(elm);
			return tracksUsing.Count > 0;
		}

		/// <summary>
		/// Collects tracks with Permanent retention, across all scopes, that refer to elm.
		/// </summary>
		private List<ScopeTrack> GetPermanentScopeTracksUsingElement(CircuitElm elm)
		{
			var tracksUsing = new List<ScopeTrack>();
			foreach (var scope in _scopeList)
			{
				var tracks = scope.GetElementRefs(elm);
				if (tracks.Count > 0)
				{
					foreach (var t in tracks)
					{
						if (t.RetentionPolicy == ScopeTrackRetentionPolicy.Permanent)
							tracksUsing.Add(t);
					}
				}
			}
			return tracksUsing;
		}

		/// <summary>
		/// Refuses the move when the shifted bounding box overlaps an unselected, not indirectly
		/// selected, non-wire element, unless one of its posts coincides with one of this element's
		/// shifted posts.
		/// </summary>
		private bool AllowMoveSelected(CircuitElm elm, int dx, int dy)
		{
			var bb = elm.boundingBox;
			bb.Offset(dx, dy);
			var cps = new CircuitPoint[elm.getPostCount()];
			for (int i = 0; i < cps.Length; i++)
			{
				cps[i] = elm.getPost(i).Moved(dx, dy);
			}
			foreach (var x in elmList)
			{
				if (x == elm)
					continue;
				if (x.Selected)
					continue;
				if (x.SelectedIndirectly)
					continue;
				if (x is WireElm) // wires are often connected, you don't need to avoid overlapping them
					continue;
				if (x.boundingBox.IntersectsWith(bb)) {
					// only allow if the element we are overlapping it with shares a drawing point
					bool allow = false;
					for (var j = 0; !allow && j < x.getPostCount(); j++)
					{
						var cpo = x.getPost(j);
						for (var k = 0; !allow && k < cps.Length; k++)
						{
							var cpm = cps[k];
							allow = cpo.Equals(cpm);
						}
					}
					if (allow)
						continue;
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Selected elements shown at GhostElementsOffset when a move was refused.
		/// </summary>
		public List<CircuitElm> GhostElements { get; private set; }
		public PointF GhostElementsOffset { get; private set; }

		/// <summary>
		/// _moveNumber counts MoveSelected calls since BeginEdit, and _moveDx and _moveDy total the
		/// offsets actually applied.
		/// </summary>
		int _moveNumber = 0;
		int _moveDx = 0;
		int _moveDy = 0;
		/// <summary>
		/// Connections captured on the first move of a drag, and the routes built from them.
		/// </summary>
		Dictionary<PostRef, Connections> _selKeepConnected = null;
		List<AutoRoute> _selKeepConnectedAutoRoutes = null;
		List<PostKeepConnected> _postsKeepConnected = null;

		/// <summary>
		/// Adjusts dx and dy so the selection stays inside the margins. The first move of a drag
		/// records connections to keep. Each move then either refuses and shows ghosts, or moves
		/// selected and indirectly selected elements and reroutes.
		/// </summary>
		public void MoveSelected(int dx, int dy)
		{
			_listLock.EnterWriteLock();
			try
			{
				_moveNumber++;
				if (_moveNumber == 1)
				{
					// First move. Nothing to undo because deselections don't
					// need to be undone.
					_moveDx = 0;
					_moveDy = 0;
				}

				// union of bounding rectangles of selected elements
				Rectangle r = new Rectangle(0, 0, 0, 0);
				foreach (var ce in elmList)
				{
					if (ce.Selected)
					{
						// A rectangle narrower than 0.1 counts as empty, so the first selected
						// element's box seeds the union.
						if (r.Width <= .1)
						{
							r = ce.boundingBox;
						}
						else
						{
							r = Rectangle.Union(r, ce.boundingBox);
						}
					}
				}

				r.Offset(dx, dy);
				ForceBoundingBoxInCircuit(r, ref dx, ref dy);

				if (ShouldKeepConnected && _moveNumber == 1)
				{
					FindKeepConnected();
				}

				foreach (var elm in elmList)
				{
					if (elm.Selected && !AllowMoveSelected(elm, dx, dy))
					{
						GhostElements = elmList.Where(e => e.Selected).ToList();
						GhostElementsOffset = new PointF(dx, dy);
						// one of the selected elements can't be moved to the new position.
						// stop moving.
						return;
					}
				}

				GhostElements = null;
				foreach (var elm in elmList)
				{
					if (elm.Selected || elm.SelectedIndirectly)
					{
						elm.Move(dx, dy);
					}
				}

				_moveDx += dx;
				_moveDy += dy;

				if (ShouldKeepConnected)
				{
					DeleteAutoRouted();
					KeepConnectedAfterMove(dx, dy);
				}

				SetNeedsAnalysis();
			}
			finally
			{
				_listLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Shifts every route's origin along with the selection, then routes them in ascending and
		/// in descending length order and keeps the order with the smaller total. Example: totals
		/// of 300 and 260 mean the descending order is run again for good.
		/// </summary>
		private void KeepConnectedAfterMove(int dx, int dy)
		{
			if (_selKeepConnectedAutoRoutes == null || _selKeepConnectedAutoRoutes.Count == 0)
				return;

			var arList = _selKeepConnectedAutoRoutes;
			foreach (var ar in arList)
			{
				ar.MoveFromPoint(dx, dy);
			}

			const int count = 2;
			var avgs = new double[count];
			var perms = new List<AutoRoute>[count];
			int useIndex = -1;
			double useTotalLength = 0;

			// auto route with two attempts; 0 and 1.
			// Choose the results with the shortest sum.
			for (int i = 0; i < count; i++)
			{
				perms[i] = new List<AutoRoute>(arList);
				if (i == 0)
				{
					perms[i].Sort(new AutoRouteComparer());
				}
				else if (i == 1)
				{
					perms[i].Sort(new AutoRouteComparer() { Reverse = true });
				}
				// Each attempt first removes the wires from the previous attempt.
				DeleteAutoRouted();
				var totalLength = PerformAutoRoutes(perms[i]);
				avgs[i] = totalLength;
				if (useIndex < 0 || totalLength < useTotalLength)
				{
					useIndex = i;
					useTotalLength = totalLength;
				}
			}
			DeleteAutoRouted();
			PerformAutoRoutes(perms[useIndex]);
		}

		/// <summary>
		/// Routes in the given order, handing each Astar the current element list, which already
		/// holds wires from earlier routes. A failed search falls back to one straight wire.
		/// Returns the sum of the reported lengths.
		/// </summary>
		private double PerformAutoRoutes(IEnumerable<AutoRoute> autoRoutes)
		{
			double totalLength = 0;
			foreach (var ar in autoRoutes)
			{
				var a = new Astar(this, elmList, ar.InitialDir, ar.FinalDir);
				double routeLength = 0;
				var pts = a.Run(ar.FromPoint, ar.ToPoint, out routeLength);
				totalLength += routeLength;
				if (pts != null)
				{
					EmitAutoRoute(pts, ar);
				}
				else
				{
					EmitAutoRoute(ar.FromPoint, ar.ToPoint, ar);
				}
			}
			return totalLength;
		}

		/// <summary>
		/// Orders routes by Length, ascending unless Reverse is set.
		/// </summary>
		private class AutoRouteComparer : IComparer<AutoRoute>
		{
			public bool Reverse;

			public int Compare(AutoRoute x, AutoRoute y)
			{
				if (Reverse)
				{
					return y.Length.CompareTo(x.Length);
				}
				else
				{
					return x.Length.CompareTo(y.Length);
				}
			}
		}

		/// <summary>
		/// Emits one wire per consecutive pair of points. The longest wire, the first one among
		/// equals, gets the route's preserved name, display flags and scope tracks. Example: points
		/// (0,0), (64,0), (64,32) give the 64-unit wire.
		/// </summary>
		private void EmitAutoRoute(List<CircuitPoint> pts, AutoRoute ar)
		{
			bool triedLongest = false;
			double longestLength = 0;
			WireElm longest = null; // preserve references from resized wire
			for (int i = 0; i < pts.Count - 1; i++)
			{
				var w = EmitAutoRoute(pts[i], pts[i + 1], null);
				// If a wire get's replaced, track the longest one to preserve scope refs
				var len = w.point1.DistanceTo(w.point2);
				if (!triedLongest || len > longestLength)
				{
					longestLength = len;
					longest = w;
					triedLongest = true;
				}
			}
			if (longest != null && ar != null)
			{
				ApplyPreservedAutoRouteWireAttributes(longest, ar);
			}
		}

		/// <summary>
		/// Reapplies attributes saved from replaced wires. Each saved track whose expression is an
		/// element value is added back as permanent on this wire, in its original color.
		/// </summary>
		private void ApplyPreservedAutoRouteWireAttributes(WireElm wire, AutoRoute ar)
		{
			if (!string.IsNullOrEmpty(ar.PreserveName))
				wire.Name = ar.PreserveName;
			wire.ShowsCurrent = ar.PreserveShowsCurrent;
			wire.ShowsVoltage = ar.PreserveShowsVoltage;
			wire.IsPolarityReversed = ar.PreservePolarityReversed;
			if (ar.PreserveScopeRefs != null)
			{
				foreach (var t in ar.PreserveScopeRefs)
				{
					var eve = t.Expression as ElementValueExpression;
					if (eve != null)
					{
						t.Scope.AddTrack(wire, eve.ValueIndex, ScopeTrackRetentionPolicy.Permanent, t.Color);
						wire.HighlightColor = t.Color;
					}
				}
			}
		}

		/// <summary>
		/// Returns the first element post exactly at pt, or null.
		/// </summary>
		private PostRef FindPost(CircuitPoint pt)
		{
			foreach (var elm in elmList)
			{
				for (int i = 0; i < elm.getPostCount(); i++)
				{
					var cp = elm.getPost(i);
					if (cp.Equals(pt))
					{
						return new PostRef(elm, i);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Routes between a path's first and last points. It leaves toward the end point, or along
		/// the start post's direction if that post belongs to a non-wire element. It arrives along
		/// a non-wire end post's direction, otherwise freely (0). select and commit run after the
		/// release, since they take locks themselves.
		/// </summary>
		public void AutoRoutePath(List<CircuitPoint> path, bool commit, bool select = false)
		{
			_listLock.EnterWriteLock();
			try
			{
				DeleteAutoRouted();
				int initDir = path[0].DirectionTo(path[path.Count - 1]);
				int finalDir = 0;

				var pt0 = path[0];
				var pt1 = path[path.Count - 1];
				var refp0 = FindPost(pt0);
				var refp1 = FindPost(pt1);
				if (refp0 != null && !(refp0.Element is WireElm))
					initDir = refp0.Element.GetPostDirection(refp0.Post);
				if (refp1 != null && !(refp1.Element is WireElm))
					finalDir = refp1.Element.GetPostDirection(refp1.Post);

				var astar = new Astar(this, elmList, initDir, finalDir);
				double routeLength = 0;
				var pts = astar.Run(pt0, pt1, out routeLength);
				if (pts != null)
				{
					for (var i = 0; i < pts.Count - 1; i++)
					{
						EmitAutoRoute(pts[i], pts[i + 1], null);
					}
				}
				else
				{
					EmitAutoRoute(path[0], path[path.Count - 1], null);
				}
			}
			finally
			{
				_listLock.ExitWriteLock();
			}

			if (select)
			{
				ClearSelection();
				SelectAutoRouted();
			}

			if (commit)
			{
				CommitAutoRouted();
			}
		}

		/// <summary>
		/// Emitted wires are flagged IsAutoRouted, so the next DeleteAutoRouted removes them unless
		/// CommitAutoRouted clears the flag first.
		/// </summary>
		private WireElm EmitAutoRoute(CircuitPoint fp, CircuitPoint tp, AutoRoute ar)
		{
			var wire = ConstructWire(fp.X, fp.Y, tp.X, tp.Y);

			wire.IsAutoRouted = true;
			if (ar != null)
			{
				ApplyPreservedAutoRouteWireAttributes(wire, ar);
			}
			InternalAddElement(wire);
			return wire;
		}

		public void DeleteAutoRouted(bool pub)
		{
			_listLock.EnterWriteLock();
			try
			{
				DeleteAutoRouted();
			}
			finally
			{
				_listLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// The caller holds the write lock. Auto-routed wires leave every scope and are deleted,
		/// and elmList becomes a new list of the survivors.
		/// </summary>
		private void DeleteAutoRouted()
		{
			var list = new List<CircuitElm>();
			var scopes = _scopeList.ToList();
			foreach (var elm in elmList)
			{
				if (elm is WireElm && ((WireElm)elm).IsAutoRouted)
				{
					foreach (var scope in scopes)
					{
						scope.RemoveElement(elm);
					}
					elm.delete();
				}
				else
				{
					list.Add(elm);
				}
			}
			elmList = list;
		}

		private void SelectAutoRouted()
		{
			_listLock.EnterReadLock();
			try
			{
				foreach (var elm in elmList)
				{
					if (elm is WireElm && ((WireElm)elm).IsAutoRouted)
					{
						elm.Selected = true;
					}
				}
			}
			finally
			{
				_listLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Clears the flag on every wire, which makes the current routes permanent.
		/// </summary>
		private void CommitAutoRouted()
		{
			_listLock.EnterReadLock();
			try
			{
				foreach (var elm in elmList)
				{
					if (elm is WireElm)
						((WireElm)elm).IsAutoRouted = false;
				}
			}
			finally
			{
				_listLock.ExitReadLock();
			}
		}

		/// <summary>
		/// For each post of the selection, collects chains of unselected wires leading away and
		/// turns them into routes. A chain that ends on another selected element will move with the
		/// selection instead: it is dropped, and its wires become SelectedIndirectly.
		/// </summary>
		private void FindKeepConnected()
		{
			foreach (var elm in elmList)
			{
				elm.SelectedIndirectly = false;
			}
			_selKeepConnected = new Dictionary<PostRef, Connections>();
			FindKeepConnectedPass(1);
			// Remove paths which touch any selected non-wire elements. This avoids moving element over connected wires.
			// This also handles the case of reversals where the element would be moved back onto the original post.
			foreach (var con in _selKeepConnected.Values)
			{
				var toRemove = new List<ConnectionPath>();
				foreach (var p in con.Paths)
				{
					if (p.IsWirePath)
					{
						var last = p.LastPoint;
						foreach (var elm in elmList)
						{
							if (elm.Selected)
							{
								if (elm.PostTouchesPoint(last))
								{
									toRemove.Add(p);
								}
							}
						}
					}
				}
				foreach (var r in toRemove)
				{
					con.Paths.Remove(r);
					foreach (var node in r.Nodes)
					{
						node.Element.SelectedIndirectly = true;
					}
				}
			}
			var autoRoutes = new List<AutoRoute>();
			foreach (var c in _selKeepConnected.Values)
			{
				foreach (var p in c.Paths)
				{
					var f = p.FirstPoint.Moved(0,0);
					AutoRoute ar = null;
					if (p.IsWirePath)
					{
						// A wire chain is rerouted and its wires are marked for replacement; a
						// direct contact becomes a route from the post to the path's last point.
						ar = new AutoRoute(p, f);
						foreach (var node in p.Nodes)
						{
							if (node.Element is WireElm)
								MarkAsAutoRouted((WireElm)node.Element, ar);
						}
					}
					else
					{
						ar = new AutoRoute(p, f, p.LastPoint);
					}
					// Routes leave along the post's direction and arrive against the stop post's
					// direction, or freely when the chain ends without a stop.
					ar.InitialDir = c.Start.Direction;
					ar.FinalDir = 0;
					if (p.Stop != null)
					{
						ar.FinalDir = -p.Stop.Direction;
					}
					autoRoutes.Add(ar);
				}
			}
			_selKeepConnectedAutoRoutes = autoRoutes;
		}

		private void FindKeepConnectedPass(int pass)
		{
			foreach (var elm in elmList)
			{
				if (!elm.Selected && !elm.SelectedIndirectly)
					continue;
				for (var i = 0; i < elm.getPostCount(); i++)
				{
					var connections = FindConnections(elm, i, true, true);
					_selKeepConnected[connections.Start] = connections;
				}
			}
		}

		/// <summary>
		/// Each element touching the post starts a path, and while a path ends on a wire it follows
		/// to whatever touches that wire's far end. ignoreElement skips selElem itself;
		/// ignoreSelected skips selected and indirectly selected elements.
		/// </summary>
		private Connections FindConnections(CircuitElm selElem, int post, bool ignoreElement, bool ignoreSelected)
		{
			var th = new PostRef(selElem, post);
			var res = new Connections(th);
			foreach (var elm in elmList)
			{
				if (ignoreElement && elm == selElem)
					continue;
				if (ignoreSelected)
				{
					if (elm.Selected || elm.SelectedIndirectly)
						continue;
				}
				var ce = GetTouchingPost(selElem, post, elm);
				if (ce != null)
				{
					res.Paths.Add(new ConnectionPath(ce));
				}
			}
			foreach (var p in res.Paths)
			{
				int count = 1;
				while (count > 0 && p.Last.Element is WireElm)
				{
					var elm = p.Last.Element;
					var post2 = p.Last.Post;
					count = 0;
					foreach (var elm2 in elmList)
					{
						if (elm2 == elm)
							continue;
						if (ignoreSelected)
						{
							if (elm2.Selected || elm2.SelectedIndirectly)
								continue;
						}
						PostRef ce = GetTouchingPost(elm, post2 == 0 ? 1 : 0, elm2);
						if (ce != null)
						{
							p.Nodes.Add(ce);
							count++;
						}
					}
					if (count > 1)
					{
						// a branch ends the path; remove the nodes found at it
						p.Nodes.RemoveRange(p.Nodes.Count - count, count);
						count = 0;
					} else if (count == 1 && !(p.Last.Element is WireElm))
					{
						// A single non-wire element at the far end stops the path: it becomes Stop
						// and leaves Nodes. Example: post → wire A → wire B → resistor gives Nodes
						// A, B and Stop at the resistor's post.
						p.Stop = p.Last;
						p.Nodes.RemoveAt(p.Nodes.Count - 1);
						count = 0;
					}
				}
			}
			return res;
		}
		#endregion

		#region Clean Up Methods

		/// <summary>
		/// Order matters: zero-length elements are removed, wires are cut where they pass over
		/// posts (which can leave zero-length pieces), those pieces are removed, and straight runs
		/// are merged.
		/// </summary>
		public void CleanupWiring()
		{
			_listLock.EnterWriteLock();
			try
			{
				RemoveZeroLengthElements();
				SplitWiresOverPosts();
				RemoveZeroLengthElements();
				MergeColinearWires();
			}
			finally
			{
				_listLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Walks from the end so RemoveAt does not shift indices still to be visited; an element is
		/// zero-length when both coordinate pairs match.
		/// </summary>
		private void RemoveZeroLengthElements()
		{
			for (int i = elmList.Count - 1; i >= 0; i--)
			{
				var elm = elmList[i];
				if (elm.x == elm.x2 && elm.y == elm.y2)
				{
					elm.delete();
					elmList.RemoveAt(i);
				}
			}
			SetNeedsAnalysis();
		}

		private List<WireElm> GetWires()
		{
			var list = new List<WireElm>();
			foreach (var elm in elmList)
			{
				var w = elm as WireElm;
				if (w != null)
				{
					list.Add(w);
				}
			}
			return list;
		}

		private List<CircuitElm> GetNonWires()
		{
			var list = new List<CircuitElm>();
			foreach (var elm in elmList)
			{
				var w = elm as WireElm;
				if (w == null)
				{
					list.Add(elm);
				}
			}
			return list;
		}

		private void SplitWiresOverPosts()
		{
			var posts = GetNonWires();
			foreach (var post in posts)
			{
				SplitWiresOverPosts(post);
			}
		}

		/// <summary>
		/// Cuts each wire that contains a post of e: the wire's point 0 moves to the post and a new
		/// wire covers the old point 0 to the post. New wires join the scan list too. When the post
		/// is the wire's own point 0, the new wire has zero length. Returns both sides of every
		/// cut.
		/// </summary>
		private List<WireElm> SplitWiresOverPosts(CircuitElm e)
		{
			var split = new List<WireElm>();
			var wires = GetWires();
			for (int i = 0; i < wires.Count; i++)
			{
				var wire = wires[i];
				for (int j = 0; j < e.getPostCount(); j++)
				{
					var cp = e.getPost(j);
					if (wire.ContainsPoint(cp)) {
						split.Add(wire);
						var a1 = wire.GetPoint(0);
						wire.SetPoint(0, cp);
						var w2 = ConstructWire(a1.X, a1.Y, cp.X, cp.Y);
						InternalAddElement(w2);
						wires.Add(w2);
						split.Add(w2);
					}
				}
			}
			return split;
		}

		/// <summary>
		/// For an element dropped onto wires: wires lying exactly on it are deleted, wires are cut
		/// at its posts, and the pieces spanning between its posts are deleted, so the element
		/// takes their place.
		/// </summary>
		public void MergeElementIntoWires(CircuitElm e)
		{
			_listLock.EnterWriteLock();
			try
			{
				foreach (var other in elmList)
				{
					var w = other as WireElm;
					if (w == null)
						continue;
					if (w == e)
					{
						continue;
					}
					// Remove wires that overlay the element
					if (w.point1.Equals(e.point1) && w.point2.Equals(e.point2)
						|| w.point1.Equals(e.point2) && w.point2.Equals(e.point1))
					{
						if (!w.IsDeleted)
							w.delete();
					}
				}
				// Deleted wires are filtered out after the loop, because elmList was being
				// enumerated.
				elmList = elmList.Where(x => !x.IsDeleted).ToList();
				{
					var split = SplitWiresOverPosts(e);
					foreach (var w in split)
					{
						if (e.PostTouchesPoint(w.point1) && e.PostTouchesPoint(w.point2))
						if (!w.IsDeleted)
							w.delete();
					}
					elmList = elmList.Where(x => !x.IsDeleted).ToList();
				}
			}
			finally
			{
				_listLock.ExitWriteLock();
			}
		}

		private class WireSplit
		{
			public WireElm Wire;
		}

		/// <summary>
		/// Returns the first wire that contains pt, or null.
		/// </summary>
		private WireSplit FindWireToSplit(CircuitPoint pt)
		{
			foreach (var elm in elmList)
			{
				var wire = elm as WireElm;
				if (wire != null)
				{
					if (wire.ContainsPoint(pt))
					{
						var split = new WireSplit();
						split.Wire = wire;
						return split;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Repeatedly finds one pair of parallel wires joined at a point with no other post
		/// (valence 2), merges them and rescans, until no pair is left. Example: (0,0)–(32,0) and
		/// (32,0)–(64,0) become (0,0)–(64,0).
		/// </summary>
		private void MergeColinearWires()
		{
			var foundMerge = true;
			while (foundMerge)
			{
				foundMerge = false;
				SimpleConnection mergeOn = null;

				foreach (var x in elmList)
				{
					if (mergeOn != null)
						break;

					var w = x as WireElm;
					if (w == null)
						continue;
					foreach (var y in elmList)
					{
						if (mergeOn != null)
							break;
						
						var w2 = y as WireElm;
						if (w2 == null)
							continue;
						if (w == w2)
						{
							continue;
						}
						var conn = GetTouchingPost(w, w2);
						if (conn != null)
						{
							if (LineSegment.LinesAreParallel(w.getPost(0), w.getPost(1), w2.getPost(0), w2.getPost(1)))
							{
								var valence = GetValence(conn.Point);
								if (valence == 2)
								{
									mergeOn = conn;
								}
							}
						}
					}
				}

				if (mergeOn != null)
				{
					// Merge two wires
					var w = mergeOn.Element;
					var w2 = mergeOn.OtherElement;
					w.Selected = false;
					w2.Selected = false;
					// w's shared end moves to w2's far end, so w spans both wires.
					var post2 = mergeOn.OtherPost == 0 ? 1 : 0;
					w.SetPoint(mergeOn.Post, w2.GetPoint(post2));
					var point1 = w.point1;
					var point2 = w.point2;

					// The scoped wire survives so its scope tracks stay attached; when neither is
					// scoped, w survives.
					if (IsScoped(w))
					{
						RemoveFromScopes(w2);
						w2.delete();
						elmList.Remove(w2);
					}
					else if (IsScoped(w2))
					{
						// Keep the scoped wire and give it the merged extent
						w2.SetPoints(point1, point2);
						RemoveFromScopes(w);

						w.delete();
						elmList.Remove(w);
					}
					else
					{
						RemoveFromScopes(w2);
						w2.delete();
						elmList.Remove(w2);
					}

					foundMerge = true;
				}
			}
		}

		/// <summary>
		/// Counts posts of all elements exactly at pt; two wires meeting end to end give 2.
		/// </summary>
		private int GetValence(CircuitPoint pt)
		{
			int v = 0;

			foreach (var elm in elmList) {
				for (var j = 0; j < elm.getPostCount(); j++) {
					var p = elm.getPost (j);
					if (p.X == pt.X && p.Y == pt.Y)
						v++;
				}
			}
			return v;
		}
		#endregion

		public string ThemeName { get 
			{
				return Theme.Name;
			} 
			set
			{
				// An unknown name leaves the theme unchanged.
				if (value == "White")
					Theme = new Circuit.WhiteTheme();
				else if (value == "Black")
					Theme = new Circuit.BlackTheme();
				else if (value == "Paper")
					Theme = new Circuit.PaperTheme();
			} 
		}

		/// <summary>
		/// Rounds each size to a grid multiple (up when ceiling, down otherwise), caps it at
		/// MaxCanvasSize, then raises it to cover the circuit's box and MinCanvasSize. Sizes of
		/// four margins or less are rejected, and the event fires only on a real change. Example:
		/// 1000 with GridSize 32 gives 1024 with ceiling and 992 without.
		/// </summary>
		public void SetCanvasSize(double width, double height, bool ceiling = true)
		{
			var w = (int)(ceiling ? Math.Ceiling(width / GridSize) : Math.Floor(width / GridSize)) * GridSize;
			var h = (int)(ceiling ? Math.Ceiling(height / GridSize) : Math.Floor(height / GridSize)) * GridSize;
			var bbW = Math.Max(MinCanvasSize, SnapGrid(CircuitBoundingBox.Right));
			var bbH = Math.Max(MinCanvasSize, SnapGrid(CircuitBoundingBox.Bottom));
			w = Math.Min(w, MaxCanvasSize);
			h = Math.Min(h, MaxCanvasSize);

			w = Math.Max(w, bbW);
			h = Math.Max(h, bbH);

			if (w <= 4 * MarginSize || h <= 4 * MarginSize)
				return;
			
			if (w != CanvasSizeInPixels.Width || h != CanvasSizeInPixels.Height)
			{
				CanvasSizeInPixels = new System.Drawing.Size(w, h);
				var onCanvasSizeChanged = OnCanvasSizeChanged;
				if (onCanvasSizeChanged != null)
					onCanvasSizeChanged();
			}
		}

		public const int MinCanvasSize = 128;
		/// <summary>
		/// Set to 8192 in the static constructor.
		/// </summary>
		public static int MaxCanvasSize;

		#region IEditable Methods
		public IEnumerable<EditInfo> EditValues
		{
			get
			{
				return GetEditValues(false);
			}
		}

		/// <summary>
		/// Each item's ValueIndex is the code that SetEditValue switches on. Name and folder come
		/// only on request, and folder only when the repository lists folders.
		/// </summary>
		public IEnumerable<EditInfo> GetEditValues(bool includeNameAndFolder)
		{
			EditInfo e = null;

			if (includeNameAndFolder)
			{
				e = new EditInfo("Name");
				e.textf = new TextField(_repo.Name);
				e.ValueIndex = 8;
				e.Section = "Folder";
				e.Circuit = this;
				yield return e;
				e = new EditInfo("Folder");
				e.Choice = new Circuit.Choice();
				foreach (var folder in _repo.Folders)
				{
					e.Choice.Add(folder);
				}
				if (e.Choice.Items.Count > 0)
				{
					e.Choice.SelectedItem = _repo.Folder;
					e.Choice.CanAdd = true;
					e.Section = "Folder";
					e.ValueIndex = 4;
					e.Circuit = this;
					yield return e;
				}
			}
			e = new EditInfo("Bandwidth (Hz)", SimBandwidth);
			e.ValueIndex = 5;
			e.Section = "Sim";
			e.Circuit = this;
			yield return e;
			e = new EditInfo("Automatic", ShouldAutoSetBandwidth);
			e.ValueIndex = 11;
			e.Section = "Sim";
			e.Circuit = this;
			yield return e;
			e = new EditInfo("Width", CanvasSizeInPixels.Width, MinCanvasSize, MaxCanvasSize, GridSize);
			e.ValueIndex = 2;
			e.Section = "Editing";
			e.IsIntegral = true;
			e.Circuit = this;
			yield return e;
			e = new EditInfo("Height", CanvasSizeInPixels.Height, MinCanvasSize, MaxCanvasSize, GridSize);
			e.ValueIndex = 3;
			e.Section = "Editing";
			e.IsIntegral = true;
			e.Circuit = this;
			yield return e;
			e = new EditInfo("Autowire", ShouldKeepConnected);
			e.ValueIndex = 9;
			e.Section = "Editing";
			e.Circuit = this;
			yield return e;

			e = new EditInfo("Show Values", ShowValues);
			e.Section = "Appearance";
			e.ValueIndex = 12;
			e.Circuit = this;
			yield return e;
			e = new EditInfo("Voltage Color", ShowVoltage);
			e.Section = "Appearance";
			e.ValueIndex = 0;
			e.Circuit = this;
			yield return e;
			e = new EditInfo("IEC Symbols", IsEuroResistor);
			e.Section = "Appearance";
			e.ValueIndex = 10;
			e.Circuit = this;
			yield return e;
			e = new EditInfo("Show Grid", ShowGrid);
			e.Section = "Appearance";
			e.ValueIndex = 13;
			e.Circuit = this;
			yield return e;
			e = new EditInfo("Current Dots");
			e.Section = "Appearance";
			e.ValueIndex = 7;
			e.Circuit = this;
			e.Choice = new Circuit.Choice(new string[] { "None", "Conventional", "Electron" } );
			e.Choice.SelectedIndex = ShowDots ? (ShowElectronFlow ? 2 : 1) : 0;
			yield return e;
			e = new EditInfo("Theme");
			e.Section = "Appearance";
			e.Choice = new Circuit.Choice();
			e.Choice.Add("White");
			e.Choice.Add("Black");
			e.Choice.Add("Paper");
			e.Choice.SelectedItem = ThemeName;
			e.ValueIndex = 1;
			e.Circuit = this;
			yield return e;
		}

		/// <summary>
		/// Looks up by ValueIndex among the element's items, or among the circuit's own items, name
		/// and folder included, when elm is not an element.
		/// </summary>
		public EditInfo GetEditValue(object elm, int index)
		{
			var ce = elm as CircuitElm;
			if (ce != null)
			{
				foreach (var i in ce.GetEditValues())
				{
					if (i.ValueIndex == index)
						return i;
				}
			}
			else
			{
				foreach (var i in GetEditValues(includeNameAndFolder: true)) {
					if (i.ValueIndex == index)
						return i;
				}
			}	    
			return null;
		}

		/// <summary>
		/// Case-insensitive, ignoring ignoreElm. Tries baseName, then baseName1, baseName2 and so
		/// on. Example: with "R" and "r1" taken, "R" gives "R2". After 100000 attempts baseName is
		/// returned unchanged.
		/// </summary>
		private string GenerateUniqueElementName(string baseName, CircuitElm ignoreElm)
		{
			// Ensure unique
			var elms = GetAllElements();
			Func<string, bool> nameInUse = (n) =>
			{
				n = n.ToLowerInvariant();
				return elms.Where(e => e != ignoreElm)
					.Any(e => e.Name.ToLowerInvariant() == n);
			};
			int attempts = 0;
			while (attempts < 100000)
			{
				string gen = baseName;
				if (attempts > 0)
					gen += attempts.ToString();
				if (!nameInUse(gen))
					return gen;
				attempts++;
			}
			return baseName;
		}

		/// <summary>
		/// Opens an edit session if none is open; the caller ends it. Element items go to the
		/// element, where -1 is its name; other items use the codes from GetEditValues. Analysis is
		/// requested after every change.
		/// </summary>
		public void SetEditValue(EditInfo val)
		{
			var elm = val.Element;
			if (!IsEditing)
				BeginEdit(elm == null ? "Edit Settings" : "Edit " + elm.Title);
			if (val.Element != null)
			{
				if (val.ValueIndex == -1)
				{
					var name = val.textf.Text.Trim();
					if (name != val.Element.Name)
					{
						// Ensure unique
						if (!string.IsNullOrEmpty(name))
						{
							name = GenerateUniqueElementName(name, val.Element);
						}
						val.textf.Text = name;
						val.Element.Name = name;
					}
				}
				else
				{
					val.Element.setEditValue(val.ValueIndex, val);
				}
			}
			else if (val.ValueIndex == 0)
			{
				ShowVoltage = val.checkbox.Checked;
			}
			else if (val.ValueIndex == 1)
			{
				ThemeName = val.Choice.SelectedItem;
			}
			else if (val.ValueIndex == 2)
			{
				// Growing rounds up and shrinking rounds down. Example: the current width is 1024
				// and a new value of 1000 floors to 992.
				SetCanvasSize((float)val.Value, CanvasSizeInPixels.Height, val.Value >= CanvasSizeInPixels.Width);
			}
			else if (val.ValueIndex == 3)
			{
				SetCanvasSize(CanvasSizeInPixels.Width, (float)val.Value, val.Value >= CanvasSizeInPixels.Height);
			}
			else if (val.ValueIndex == 4)
			{
				_repo.Folder = val.Choice.SelectedItem;
			}
			else if (val.ValueIndex == 11)
			{
				ShouldAutoSetBandwidth = val.checkbox.Checked;
			}
			else if (val.ValueIndex == 5)
			{
				// A manual bandwidth change of more than 0.1% turns automatic bandwidth off.
				var oldbw = SimBandwidth;
				SimBandwidth = val.Value;
				var changed = Math.Abs(oldbw - SimBandwidth) / SimBandwidth;
				if (changed > 0.001)
				{
					ShouldAutoSetBandwidth = false;
				}
			}
			else if (val.ValueIndex == 6)
			{
				KeepInRealTime = val.checkbox.Checked;
			}
			else if (val.ValueIndex == 7)
			{
				ShowDots = val.Choice.SelectedIndex != 0;
				ShowElectronFlow = val.Choice.SelectedIndex == 2;
			}
			else if (val.ValueIndex == 8)
			{
				var name = val.textf.Text.Trim();
				// NameChanged fires only on an actual rename.
				if (_repo.Name != name) {
					_repo.Name = name;
					var nameChanged = NameChanged;
					if (nameChanged != null)
						nameChanged();
				}
			}
			else if (val.ValueIndex == 9)
			{
				ShouldKeepConnected = val.checkbox.Checked;
			}
			else if (val.ValueIndex == 10)
			{
				IsEuroResistor = val.checkbox.Checked;
			}
			else if (val.ValueIndex == 12)
			{
				ShowValues = val.checkbox.Checked;
			}
			else if (val.ValueIndex == 13)
			{
				ShowGrid = val.checkbox.Checked;
			}
			SetNeedsAnalysis();
		}
		#endregion

		private static int distanceSq(int x1, int y1, int x2, int y2)
		{
			x2 -= x1;
			y2 -= y1;
			return x2 * x2 + y2 * y2;
		}

		/// <summary>
		/// Wires are built with flags 0 and an empty token stream.
		/// </summary>
		public Circuit.Elements.WireElm ConstructWire(int x0, int y0, int x1, int y1)
		{
			return new Circuit.Elements.WireElm(this, x0, y0, x1, y1, 0, new StringTokenizer(""));
		}

		private CircuitElm ConstructElement(CircuitElmCtor ctor, int x0, int y0, int x1, int y1)
		{
			if (ctor == null)
				throw new ArgumentNullException("ctor");
			return ctor(this, x0, y0, x1, y1, 0, new StringTokenizer(""));
		}

		/// <summary>
		/// For type registration only: no simulator, placeholder coordinates and flags of 1.
		/// </summary>
		private static CircuitElm ConstructElement(CircuitElmCtor ctor) {
			if (ctor == null)
				throw new ArgumentNullException("ctor");
			return ctor(null, 1, 1, 1, 1, 1, new StringTokenizer(""));
		}

		private CircuitElm ConstructElement(CircuitElmCtor ctor, int x0, int y0, int x1, int y1, int f, StringTokenizer st)
		{
			if (ctor == null)
				throw new ArgumentNullException("ctor");
			return ctor(this, x0, y0, x1, y1, f, st);
		}

		/// <summary>
		/// Indexed by type id or character code and filled by RegElementType.
		/// </summary>
		static CircuitElmCtor[] dumpTypes;

		/// <summary>
		/// Shared signature of the element constructors, following the dump layout: coordinates,
		/// flags, then the rest of the line.
		/// </summary>
		private delegate CircuitElm CircuitElmCtor(CirSim sim, int x, int y, int x2, int y2, int f, StringTokenizer st);
		#region Element Constructors
		/// <summary>
		/// Each New...Elm wraps one element constructor so it fits the CircuitElmCtor table.
		/// </summary>
		private static CircuitElm NewAccelerometerElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.AccelerometerElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewAdcElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.AdcElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewAnalogSwitch2Elm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.AnalogSwitch2Elm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewAnalogSwitchElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.AnalogSwitchElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewAndGateElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.AndGateElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewAntennaElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.AntennaElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewBcdToSevenSegElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.BcdToSevenSegElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewBuzzerElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.BuzzerElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewCapacitorElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.CapacitorElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewCounterElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.CounterElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewCrystalOscillatorElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.CrystalOscillatorElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewCurrentElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.CurrentElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewDacElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.DacElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewDCMotorElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.DCMotorElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewDFlipFlopElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.DFlipFlopElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewDiodeElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.DiodeElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewGroundElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.GroundElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewGaugeElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new GaugeElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewIC4000Elm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.IC4000Elm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewIC7400Elm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.IC7400Elm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewIC78xxElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.IC78xxElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewInductorElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.InductorElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewInverterElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.InverterElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewJfetElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.JfetElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewJKFlipFlopElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.JKFlipFlopElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewLampElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new LampElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewLedElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.LedElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewMicrophoneElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.MicrophoneElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewMosfetElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.MosfetElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewNandGateElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.NandGateElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewNorGateElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.NorGateElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewOpAmpElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.OpAmpElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewOrGateElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.OrGateElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewPhotoresistorElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.PhotoresistorElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewPotElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.PotElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewPortElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.PortElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewProbeElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.ProbeElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewRailElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.RailElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewRelayElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.RelayElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewResistorElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.ResistorElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewScrElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new ScrElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewSevenSegElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.SevenSegElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewSolarCellElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.SolarCellElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewSpeakerElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.SpeakerElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewSubcircuitElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.SubcircuitElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewSweepElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.SweepElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewSwitch2Elm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.Switch2Elm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewSwitchElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.SwitchElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewTappedTransformerElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.TappedTransformerElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewTextElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.TextElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewThermistorElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.ThermistorElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewTimerElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.TimerElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewTransformerElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.TransformerElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewTransistorElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.TransistorElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewTransLineElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.TransLineElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewTriodeElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new TriodeElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewVoltageElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.VoltageElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewVoltageComparatorElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.VoltageComparatorElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewWireElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.WireElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewXorGateElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.XorGateElm (sim,x0,y0,x1,y1,f,st);
		}
		private static CircuitElm NewZenerElm(CirSim sim, int x0, int y0, int x1, int y1, int f,StringTokenizer st)
		{
			return new Circuit.Elements.ZenerElm (sim,x0,y0,x1,y1,f,st);
		}
		#endregion

		#region Repository
		public ICircuitRepository Repository
		{
			get { return _repo; }
			set
			{
				// Assigning the same repository again does nothing.
				if (value != _repo)
				{
					_repo = value;
				}
			}
		}

		/// <summary>
		/// Falls back to "Circuit" when the repository name is empty.
		/// </summary>
		public string Name
		{
			get 
			{
				var n = _repo.Name;
				if (string.IsNullOrEmpty(n))
					n = "Circuit";
				return n;
			}
		}
		#endregion

		#region Editing
		public bool IsEditing { get; private set; }
		/// <summary>
		/// Nested calls are ignored. The dump taken here is both the undo record's before-state and
		/// what CancelEdit restores. Resetting _moveNumber makes the next MoveSelected a first
		/// move.
		/// </summary>
		public void BeginEdit(string editTitle)
		{
			if (IsEditing)
				return;
			IsEditing = true;
			_editTitle = editTitle;
			_beginEditDump = DumpCircuit();
			_moveNumber = 0;
		}

		string _beginEditDump = "";
		string _editTitle = "";

		/// <summary>
		/// Reloads the snapshot from BeginEdit, then clears all drag state.
		/// </summary>
		public void CancelEdit()
		{
			if (!IsEditing)
				return;
			
			ReadDump(_beginEditDump, false, true);
			_postsKeepConnected = null;
			_selKeepConnected = null;
			_selKeepConnectedAutoRoutes = null;
			GhostElements = null;
			IsEditing = false;
		}

		/// <summary>
		/// Removes zero-length elements, commits routes and updates bandwidth, then saves the
		/// before and after dumps under the edit title. CommitAutoRouted and AutoSetBandwidth take
		/// locks, so they follow the release.
		/// </summary>
		public void EndEdit()
		{
			if (!IsEditing)
				return;
			bool hasPorts = false;

			_listLock.EnterWriteLock();
			try
			{
				RemoveZeroLengthElements();
				hasPorts = elmList.Any(x => x is Circuit.Elements.PortElm);
			}
			finally
			{
				_listLock.ExitWriteLock();
			}

			CommitAutoRouted();

			if (ShouldAutoSetBandwidth)
				AutoSetBandwidth();

			_postsKeepConnected = null;
			_selKeepConnected = null;
			_selKeepConnectedAutoRoutes = null;
			GhostElements = null;
			IsEditing = false;
			string dump = DumpCircuit();
			_repo.Save(_editTitle, _beginEditDump, dump);
		}
		#endregion

		#region Save/Restore Methods
		/// <summary>
		/// Static, so cut and paste work across circuits in the same process.
		/// </summary>
		private static string _clipboard;

		public bool CanUndo
		{
			get
			{
				return _repo.CanUndo;
			}
		}

		public bool CanRedo
		{
			get
			{
				return _repo.CanRedo;
			}
		}

		/// <summary>
		/// Replaces the circuit with the repository's previous dump.
		/// </summary>
		public void Undo()
		{
			if (!_repo.CanUndo)
				return;
			var dump = _repo.Undo();
			ReadDump(dump, false, true);
		}

		public void Redo()
		{
			if (!_repo.CanRedo)
				return;
			var dump = _repo.Redo();
			ReadDump(dump, false, true);
		}

		public bool CanPaste
		{
			get
			{
				return _clipboard.Length > 0;
			}
		}

		public string Clipboard {
			get { return _clipboard; }
			set { _clipboard = value; }
		}

		public void ClearClipboard()
		{
			_clipboard = "";
		}

		/// <summary>
		/// Clears the clipboard first; walking backward puts the selection on the clipboard in
		/// reverse list order, and RemoveAt never shifts indices still to be visited.
		/// </summary>
		public void CutSelection()
		{
			_listLock.EnterWriteLock();
			try
			{
				ClearClipboard();
				for (int i = (elmList.Count - 1); i >= 0; i--)
				{
					var elm = elmList[i];
					if (elm.Selected)
					{
						_clipboard += (elm.dump() + "\n");
						elm.delete();
						elmList.RemoveAt(i);
					}
				}
				SetNeedsAnalysis();
			}
			finally { _listLock.ExitWriteLock (); }
		}

		public void DeleteSelection()
		{
			_listLock.EnterWriteLock();
			try
			{
				for (int i = (elmList.Count - 1); i >= 0; i--)
				{
					var elm = elmList[i];
					if (elm.Selected)
					{
						elm.delete();
						elmList.RemoveAt(i);
					}
				}
				SetNeedsAnalysis();
			}
			finally { _listLock.ExitWriteLock(); }
		}

		public void CopySelection()
		{
			_listLock.EnterReadLock();
			try
			{
				ClearClipboard();
				foreach (var elm in elmList)
				{
					if (elm.Selected)
						_clipboard += (elm.dump() + "\n");
				}
			}
			finally { _listLock.ExitReadLock(); }
		}

		/// <summary>
		/// Copies the selection and inserts it centered near the snapped average of the elements'
		/// first points; InsertDump then shifts it off existing elements. Example: selected
		/// elements at x 32 and 96 average to 64.
		/// </summary>
		public void DuplicateSelection()
		{
			string clip = "";
			int x = 0;
			int y = 0;
			int n = 0;
			_listLock.EnterReadLock();
			try
			{
				foreach (var elm in elmList)
				{
					if (elm.Selected)
					{
						clip += (elm.dump() + "\n");
						x += elm.x;
						y += elm.y;
						n++;
					}
				}
			}
			finally { _listLock.ExitReadLock(); }
			if (n > 0)
				InsertDump(clip, Snap(new PointF(x/n, y/n)));
		}

		public void Paste(CircuitPoint desiredPoint)
		{
			InsertDump(_clipboard, desiredPoint);
		}

		/// <summary>
		/// Appends the template through ReadDump and moves each new element so its point1 lands on
		/// the snapped point. The last new element is then merged into any wires it covers.
		/// </summary>
		public void InsertElementClone(CircuitElm template, CircuitPoint point1)
		{
			ClearSelection();
			int elmCount = 0;
			_listLock.EnterReadLock();
			try
			{
				elmCount = elmList.Count;
			}
			finally { _listLock.ExitReadLock(); }
			ReadDump(template.dump(), true, true);
			var p1 = Snap(new CircuitPoint(point1));
			CircuitElm ce = null;
			_listLock.EnterReadLock();
			try
			{
				for (int i = elmCount; i != elmList.Count; i++)
				{
					var elm = elmList[i];
					ce = elm;
					var tl = elm.point1;
					elm.Move(p1.X - tl.X, p1.Y - tl.Y);
				}
				SetNeedsAnalysis();
			}
			finally { _listLock.ExitReadLock(); }
			if (ce != null)
			{
				MergeElementIntoWires(ce);
			}
		}

		/// <summary>
		/// Appends the dump and selects the new elements, then centers their box on desiredPoint.
		/// It steps the box one grid cell down and right until it overlaps none of the older
		/// elements, then keeps it inside the margins. Example with GridSize 32: an overlap at
		/// (0,0) tries (32,32), then (64,64).
		/// </summary>
		public void InsertDump(string dump, CircuitPoint desiredPoint)
		{
			ClearSelection();
			int lastElm = 0;
			_listLock.EnterReadLock();
			try
			{
				lastElm = elmList.Count;
			}
			finally { _listLock.ExitReadLock(); }
			ReadDump(dump, true, true);

			_listLock.EnterReadLock();
			try
			{
				var r = new Rectangle(0, 0, 0, 0);
				for (int i = lastElm; i != elmList.Count; i++)
				{
					var elm = elmList[i];
					elm.Selected = true;
					var elmr = elm.boundingBox;
					if (r.Width != 0)
					{
						r = Rectangle.Union(r, elmr);
					}
					else
					{
						r = elmr;
					}
				}
				// Get the center of the bounding box
				int dx2 = 0;
				int dy2 = 0;
				if (r.Width > 0)
				{
					var elmCenterPt = r.GetCenter();
					dx2 = SnapGrid(desiredPoint.X - elmCenterPt.X);
					dy2 = SnapGrid(desiredPoint.Y - elmCenterPt.Y);
				}
				// Look for an empty location to put the dump.
				r.Offset(dx2, dy2);
				while (BoundingBoxIntersectsCircuit(r, lastElm))
				{
					dx2 += GridSize;
					dy2 += GridSize;
					r.Offset(GridSize, GridSize);
				}
				r = ForceBoundingBoxInCircuit(r, ref dx2, ref dy2);

				// Resolve final position and snap to the grid
				dx2 = SnapGrid(dx2);
				dy2 = SnapGrid(dy2);

				for (int i = lastElm; i != elmList.Count; i++)
				{
					var elm = elmList[i];
					elm.Move(dx2, dy2);
				}
				SetNeedsAnalysis();
			}
			finally { _listLock.ExitReadLock(); }
		}

		/// <summary>
		/// Shifts the box to within MarginSize of each canvas edge, adding each shift to dx or dy,
		/// then snaps both. Right is checked after left, so a box wider than the area ends against
		/// the right margin. Example: 1024 canvas, Right 1010 gives dx -18.
		/// </summary>
		private Rectangle ForceBoundingBoxInCircuit(Rectangle bb, ref int dx, ref int dy)
		{
			if (bb.Left < MarginSize)
			{
				dx += (MarginSize - bb.Left);
				bb.Offset(MarginSize - bb.Left, 0);
			}
			if (bb.Right > (CanvasSizeInPixels.Width - MarginSize))
			{
				var dpixels = (CanvasSizeInPixels.Width - MarginSize) - bb.Right;
				dx += dpixels;
				bb.Offset(dpixels, 0);
			}
			if (bb.Top < MarginSize)
			{
				dy += (MarginSize - bb.Top);
				bb.Offset(0, MarginSize - bb.Top);
			}
			if (bb.Bottom > (CanvasSizeInPixels.Height - MarginSize))
			{
				var dpixels = (CanvasSizeInPixels.Height - MarginSize) - bb.Bottom;
				dy += dpixels;
				bb.Offset(0, dpixels);
			}
			dx = SnapGrid(dx);
			dy = SnapGrid(dy);
			return bb;
		}

		/// <summary>
		/// The margin is one grid cell.
		/// </summary>
		public int MarginSize
		{
			get
			{
				return GridSize;
			}
		}

		/// <summary>
		/// Only the first numElements elements are checked, the ones present before an insert.
		/// </summary>
		private bool BoundingBoxIntersectsCircuit(Rectangle r, int numElements)
		{
			for (var i = 0; i < elmList.Count && i < numElements; i++) {
				var elm = elmList [i];
				if (elm.boundingBox.IntersectsWith (r))
					return true;
			}
			return false;
		}
		#endregion

		#region Select Methods

		public void ClearSelection()
		{
			_listLock.EnterReadLock();
			try
			{
				foreach (var elm in elmList)
				{
					elm.Selected = false;
				}
			}
			finally { _listLock.ExitReadLock(); }
		}

		public bool CanExpandSelection
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Flood fill over post positions, starting from the anchors' posts. It repeatedly takes a
		/// candidate with a post on a known point, adds all that candidate's posts, and rescans, so
		/// elements reached through other candidates count too. Example: a wire from an anchor post
		/// to X, and an element at X, are both returned.
		/// </summary>
		private static List<CircuitElm> GetAttachedElms(IEnumerable<CircuitElm> source, IEnumerable<CircuitElm> anchors)
		{
			var points = new Dictionary<CircuitPoint, CircuitPoint>();
			foreach (var cp in anchors
					 .SelectMany(s => Enumerable.Range(0, s.getPostCount()),
								 (s, i) => s.getPost(i)))
			{
				points[cp] = cp;
			}
			var candidates = source.ToList();
			var selected = new List<CircuitElm>();

			bool foundAdditional = true;
			while (candidates.Count > 0 && foundAdditional)
			{
				foundAdditional = false;
				for(int i = 0; !foundAdditional && i < candidates.Count; i++)
				{
					var elm = candidates[i];
					for (var j = 0; !foundAdditional && j < elm.getPostCount(); j++)
					{
						var post = elm.getPost(j);
						if (points.ContainsKey(post))
						{
							for (var k = 0; k < elm.getPostCount(); k++)
							{
								post = elm.getPost(k);
								points[post] = post;
							}
							selected.Add(elm);
							candidates.RemoveAt(i);
							foundAdditional = true;
						}
					}
				}
			}
			return selected;
		}

		/// <summary>
		/// Each call grows the selection by one step. A selected column or row of non-wire elements
		/// extends along it, and selected wires extend to attached wires. Otherwise everything
		/// attached is added, and when nothing more is attached, everything is selected.
		/// </summary>
		public void ExpandSelection()
		{
			_listLock.EnterReadLock();
			try
			{
				var sel = elmList.Where(s => s.Selected).ToList();
				var unselected = elmList.Where(s => !s.Selected).ToList();
				if (sel.Count == 0)
					return;

				var selAttached = GetAttachedElms(unselected, sel);
				var mode = ExpandSelectionMode.Attached;

				if (mode == ExpandSelectionMode.Attached)
				{
					// Possibly auto extend to all others in a column if the selected elements are
					// a column themselves.
					if (sel.All(e => (!(e is WireElm)) && e.IsColumn))
					{
						var selColumn = GetAttachedElms(unselected.Where(e => e.IsColumn && e.x == sel[0].x), sel);
						if (selColumn.Count > 0)
						{
							mode = ExpandSelectionMode.Column;
							selAttached = selColumn;
						}
					}
				}

				if (mode == ExpandSelectionMode.Attached)
				{
					// Possibly auto extend to all others in a row if the selected elements are
					// a row themselves.
					if (sel.All(e => (!(e is WireElm)) && e.IsRow))
					{
						var selRow = GetAttachedElms(unselected.Where(e => e.IsRow && e.y == sel[0].y), sel);
						if (selRow.Count > 0)
						{
							selAttached = selRow;
							mode = ExpandSelectionMode.Row;
						}
					}
				}

				if (mode == ExpandSelectionMode.Attached)
				{
					if (sel.All(e => e is WireElm))
					{
						var selWires = GetAttachedElms(unselected.Where(e => e is WireElm), sel);
						if (selWires.Count > 0)
						{
							mode = ExpandSelectionMode.WireNode;
							selAttached = selWires;
						}
					}
				}

				if (mode == ExpandSelectionMode.Attached)
				{
					// selAttached was drawn from unselected elements, so this holds only when it
					// is empty, meaning nothing further is attached.
					if (selAttached.All(e => e.Selected))
					{
						mode = ExpandSelectionMode.All;
						selAttached = elmList;
					}
				}

				foreach (var c in selAttached)
				{
					c.Selected = true;
				}
			}
			finally { _listLock.ExitReadLock(); }
		}

		enum ExpandSelectionMode
		{
			WireNode,
			Column,
			Row,
			Attached,
			All,
			None
		}

		/// <summary>
		/// An element ends up selected only if all its posts lie inside the polygon, or both
		/// drawing points when it has no posts; every other element is deselected.
		/// </summary>
		public void SelectArea(List<PointF> poly)
		{
			_listLock.EnterReadLock();
			try
			{
				foreach (var elm in elmList)
				{
					var postCount = elm.getPostCount();
					bool all = true;
					if (postCount > 0)
					{
						for (int i = 0; all && i < postCount; i++)
						{
							all = PointInArea(elm.getPost(i), poly);
						}
					}
					else
					{
						all = PointInArea(elm.GetPoint(0), poly) && PointInArea(elm.GetPoint(1), poly);
					}
					elm.Selected = all;
				}
			}
			finally { _listLock.ExitReadLock(); }
		}

		/// <summary>
		/// Even–odd ray test: counts polygon edges that cross the horizontal line through pt to its
		/// left. Example: the square (0,0), (10,0), (10,10), (0,10) with pt (5,5) has only the left
		/// edge counted, so the point is inside.
		/// </summary>
		private bool PointInArea(CircuitPoint pt, List<PointF> poly)
		{
			// https://stackoverflow.com/questions/4243042/c-sharp-point-in-polygon
			int i = 0;
			int npol = poly.Count;
			int j = npol - 1;
			var c = false;
			float zx = pt.X;
			float zy = pt.Y;

			for (i = 0; i < npol; j = i++)
			{
				if ((poly[i].Y < zy && poly[j].Y >= zy || poly[j].Y < zy && poly[i].Y >= zy) &&
					(poly[i].X + (zy - poly[i].Y) / (poly[j].Y - poly[i].Y) * (poly[j].X - poly[i].X)) < zx)
				{
					c = !c;
				}
			}
			return c;
		}

		public void SelectAll()
		{
			_listLock.EnterReadLock();
			try
			{
				foreach (var elm in elmList)
				{
					elm.Selected = true;
				}
			}
			finally { _listLock.ExitReadLock(); }
		}

		public void DeselectAll()
		{
			_listLock.EnterReadLock();
			try
			{
				foreach (var elm in elmList)
				{
					elm.Selected = false;
				}
			}
			finally { _listLock.ExitReadLock(); }
		}
		#endregion
	}
}
