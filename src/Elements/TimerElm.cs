namespace Circuit.Elements
{
	/// <summary>
	/// 555-style timer. A divider of three equal resistors sets CTL at 2/3 of the supply and the
	/// trigger level at half of CTL. The output latch is set while TRG is below the trigger level,
	/// cleared when THR rises above CTL, and cleared by a low RST; while the output is low, DIS
	/// is shorted to GND.
	/// </summary>
	public class TimerElm : ChipElm
	{
		/// <summary>
		/// Adds the reset pin.
		/// </summary>
		const int FLAG_RESET = 2;

		const int N_DIS = 0;
		const int N_TRIG = 1;
		const int N_THRES = 2;
		const int N_VIN = 3;
		const int N_CTL = 4;
		const int N_OUT = 5;
		const int N_GND = 6;
		const int N_RST = 7;

		const double DividerResistance = 5000;
		const double DischargeOnResistance = 10;
		const double DischargeOffResistance = 1e9;
		const double ResetThreshold = .7;

		bool _lastOut;

		public TimerElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
		}

		public override string DescriptionText {
			get { return "Integrated circuit used in timer, pulse and oscillator applications."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/555_timer_IC"; }
		}

		public override int GetTypeId ()
		{
			return 165;
		}

		public override string getChipName ()
		{
			return "555 Timer";
		}

		bool HasReset {
			get { return IsFlagSet (FLAG_RESET); }
		}

		protected override void CreatePins ()
		{
			sizeX = 4;
			sizeY = 3;
			pins = new Pin[HasReset ? 8 : 7];
			pins [N_DIS] = new Pin (0, SIDE_W, "dis");
			pins [N_TRIG] = new Pin (2, SIDE_W, "tr");
			pins [N_THRES] = new Pin (1, SIDE_W, "th");
			pins [N_VIN] = new Pin (1, SIDE_N, "Vin");
			pins [N_CTL] = new Pin (2, SIDE_E, "ctl");
			pins [N_OUT] = new Pin (0, SIDE_E, "out") { output = true };
			pins [N_GND] = new Pin (1, SIDE_S, "gnd");
			if (HasReset)
				pins [N_RST] = new Pin (1, SIDE_E, "rst") { lineOver = true };
		}

		/// <summary>
		/// The divider joins Vin, ctl and gnd, and the discharge transistor joins dis to them.
		/// </summary>
		public override bool getConnection (int n1, int n2)
		{
			return IsSupplySide (n1) && IsSupplySide (n2);
		}

		static bool IsSupplySide (int n)
		{
			return n == N_DIS || n == N_VIN || n == N_CTL || n == N_GND;
		}

		public override bool nonLinear ()
		{
			return true;
		}

		public override void reset ()
		{
			base.reset ();
			_lastOut = false;
		}

		public override void stamp ()
		{
			base.stamp ();
			Circuit.stampResistor (nodes [N_VIN], nodes [N_CTL], DividerResistance);
			Circuit.stampResistor (nodes [N_CTL], nodes [N_GND], 2 * DividerResistance);
			Circuit.stampNonLinear (nodes [N_DIS]);
			Circuit.stampNonLinear (nodes [N_GND]);
		}

		protected override double GroundVoltage {
			get { return volts [N_GND]; }
		}

		protected override double HighOutputVoltage {
			get { return volts [N_VIN] - volts [N_GND]; }
		}

		/// <summary>
		/// The latch starts each step from the output of the last one.
		/// </summary>
		public override void startIteration ()
		{
			_lastOut = pins [N_OUT].value;
		}

		protected override void execute ()
		{
			double gnd = volts [N_GND];
			double ctl = volts [N_CTL] - gnd;
			bool o = _lastOut;
			if (volts [N_THRES] - gnd > ctl)
				o = false;
			// The trigger wins over the threshold, and reset over both.
			if (volts [N_TRIG] - gnd < ctl / 2)
				o = true;
			if (HasReset && volts [N_RST] - gnd < ResetThreshold)
				o = false;
			if (o != pins [N_OUT].value)
				Circuit.converged = false;
			pins [N_OUT].value = o;
		}

		public override void doStep ()
		{
			base.doStep ();
			Circuit.stampResistor (nodes [N_DIS], nodes [N_GND],
				pins [N_OUT].value ? DischargeOffResistance : DischargeOnResistance);
		}

		public override void calculateCurrent ()
		{
			// Currents into the chip; the output's is its voltage source's, which returns through
			// the circuit's ground.
			double vin = volts [N_VIN], ctl = volts [N_CTL], gnd = volts [N_GND];
			double idis = (volts [N_DIS] - gnd) / (pins [N_OUT].value ? DischargeOffResistance : DischargeOnResistance);
			pins [N_VIN].current = (vin - ctl) / DividerResistance;
			pins [N_CTL].current = (ctl - gnd) / (2 * DividerResistance) - pins [N_VIN].current;
			pins [N_DIS].current = idis;
			pins [N_GND].current = -(ctl - gnd) / (2 * DividerResistance) - idis;
		}
	}
}
