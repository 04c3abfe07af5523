/*
 * Records scope traces and maps them to pixels. TrackValues is a ring buffer of samples; TimeGraph
 * turns history offsets in a shared times buffer into x positions and draws the time bar;
 * ValueGraph turns values into y positions and draws gridlines. ScopeTrack ties these together:
 * Sample evaluates its expression, stores the value at the shared now index, keeps min, max, RMS
 * and average, estimates frequency, and reports trigger firings. Before DrawTrack runs, its
 * TimeGraph must be assigned and ValueGraph.Setup called, since both are read for coordinates.
 */
using System;
using System.Linq;
using System.Drawing;
using CrossGraphics;
using Font = CrossGraphics.Font;

namespace Circuit
{
    // Retains the values of a quantity over time
    public class TrackValues
    {
        public const int Capacity = 2048; // MUST BE A POW OF 2!
        double[] _values;
        int _next;

        public TrackValues()
        {
            _values = new double[Capacity];
            _next = 0;
        }

        public void Add(double val)
        {
            _values[_next] = val;
            // The mask wraps the write position, which only works because Capacity is a power of
            // two: 2047 + 1 = 2048, and 2048 & 2047 = 0.
            _next = (_next+1) & (Capacity-1);
        }

        public int NowIndex
        {
            // The index of the latest write; right after a wrap it is -1, which the indexer maps
            // to 2047. The setter lets a caller place the next write relative to a shared index,
            // keeping tracks aligned.
            get { return _next - 1; }
            set { _next = value + 1; }
        }

        public double Hist(int hist)
        {
            // Hist(0) is the latest value, and Hist(1) the one before it.
            return this[_next-1-hist];
        }

        public double this[int index]
        {
            get {
                int i = index;
                // Negative indices wrap upward by whole capacities, so -1 reads slot 2047 and
                // -3000 reads slot 1096.
                while (i < 0) { i += Capacity; }
                while (i > Capacity) { i -= Capacity; }
                return _values[i];
            }
        }
    }

    public class TimeGraph
    {
        private TrackValues _times;
        private int _nowIndex;
        private double _nowTime;
        private double _pixelsPerSec;

        public readonly float Right, Left;
        public readonly double TimeOffset;
        public const float ControlPanelHeight = 33;
        public readonly int NumOffsetSamples, NumDisplaySamples, NumRecordedSamples;
        public readonly double DisplayDuration, RecordDuration, TotalRecordDuration;

        static Font _timeFont = Font.BoldSystemFontOfSize(16);
        static Font _timeSmallFont = Font.BoldSystemFontOfSize(11);

        RectangleF _timeBarRect, _timeBarNubRect;
        double _timeBarStartTime, _timeBarDuration;

        public TimeGraph(int nowIndex, TrackValues times, int numRecords, double totalRecordDuration,
            double displayDuration, double timeOffset, float left, float right)
        {
            // Everything here is measured backwards from nowIndex in the shared times buffer.
            NumRecordedSamples = Math.Min(numRecords, 2044);
            DisplayDuration = displayDuration;
            Right = right;
            Left = left;
            _pixelsPerSec = (Right - Left) / displayDuration;
            _nowTime = times[nowIndex];
            _nowIndex = nowIndex;
            _times = times;
            // A window reaching before zero starts just above zero instead.
            double start_time = _nowTime - displayDuration;
            if (start_time < 0) {
                start_time = 1e-9;
            }
            int nds = 0;
            // Counts back from now while sample times stay inside the window, stopping at the
            // first one outside it. Near time zero nothing is counted.
            if (_nowTime > 1e-5) {
                for (int i = 0; i < 2044; i++) {
                    double t = times[_nowIndex - i];
                    if (t >= start_time && t <= _nowTime) {
                        nds++;
                    }
                    else {
                        break;
                    }
                }
            }
            NumDisplaySamples = nds;
            double first_time = times[_nowIndex - NumRecordedSamples];
            RecordDuration = times[_nowIndex] - first_time;
            TotalRecordDuration = totalRecordDuration;

            // A positive offset becomes 0. When more has been recorded than fits on screen, the
            // offset is limited so the view cannot scroll past the oldest record. For example, 5 s
            // recorded with 2 s displayed limits it to at least -3.
            double to = timeOffset <= 0 ? timeOffset : 0;
            if (RecordDuration > DisplayDuration) {
                if (to < DisplayDuration - RecordDuration) {
                    to = DisplayDuration - RecordDuration;
                }
            }
            TimeOffset = to;

            // Update NDS and NOS
            NumOffsetSamples = 0;
            // With a scrolled view, first count the samples newer than the view's right edge;
            // these are skipped when drawing. The same i then continues to count the samples
            // inside the displayed span, which replaces the earlier NumDisplaySamples.
            if (to < -1e-12) {
                double end_of_offset_time = _nowTime + to;
                int num_offset_samples = 0;
                int i = 0;
                for (i = 0; i < 2044; i++) {
                    var t = times[_nowIndex - i];
                    if (t > end_of_offset_time) {
                        num_offset_samples++;
                    }
                    else {
                        break;
                    }
                }
                NumOffsetSamples = num_offset_samples;

                var start_of_display_time = _nowTime + to - displayDuration;
                num_offset_samples = 0;
                for (; i < 2044; i++) {
                    var t = times[_nowIndex - i];
                    if (t >= start_of_display_time) {
                        num_offset_samples++;
                    }
                    else {
                        break;
                    }
                }
                NumDisplaySamples = num_offset_samples;
            }
        }

        public double PixelsPerSec
        {
            get { return _pixelsPerSec; }
        }

        /// <summary>
        /// Inverts X by stepping back through history. Each pass works out the time drawn at tm,
        /// skips past every sample newer than that time, and recomputes tm from the sample reached.
        /// It stops once tm is at or left of x, at buffer capacity, or at a time of zero or less.
        /// </summary>
        public int GetHistoryAtX(float x)
        {
            // find the history index whose time is drawn at x
            float tm = x + 1;
            int timeIndex = 0;

            while (tm > x && timeIndex < TrackValues.Capacity && _times[_nowIndex - timeIndex] > 0) {

                // time from the right edge
                float gw = Right - tm;
                var ts = gw / _pixelsPerSec;
                var tstart = -(ts - TimeOffset - _nowTime);
                timeIndex++;

                // find the last time snapshot that's close to current time
                for (; _times[_nowIndex - timeIndex] > tstart && timeIndex < TrackValues.Capacity; timeIndex++) {
                }

                tm = X(timeIndex);
            }

            return timeIndex;
        }

        public float X(int h)
        {
            // With 100 px/s, now = 10 s and a sample at 9.5 s, an offset of -0.2 gives diff 0.3,
            // so the sample sits 30 px left of Right. A sample at 9.8 s would sit at Right itself.
            double diff = _nowTime - _times[_nowIndex - h] + TimeOffset;
            double t = diff * _pixelsPerSec;
            return Right - (float)t;
        }

        public double Time(int h)
        {
            return _times[_nowIndex - h];
        }

        public int Index(int h)
        {
            return _nowIndex - h;
        }

        public const float TimeCommandAreaWidth = 100;

        /// <summary>
        /// Uses the bar layout from the last Draw, and returns 0 with onNub false until then. The
        /// bar spans the recorded range linearly: a bar at x 100 of width 400, a point at x 300, a
        /// total of 20 s and a record of 5 s give 15 + 0.5 * 5 = 17.5 s.
        /// </summary>
        public double GetTimeBarTimeAtPoint(PointF pt, out bool onNub)
        {
            if (_timeBarRect.Width < 1 || _timeBarNubRect.Width < 1) {
                onNub = false;
                return 0;
            }
            float xi = pt.X - _timeBarRect.Left;
            float frac = xi / _timeBarRect.Width;
            double tval = _timeBarStartTime + frac * _timeBarDuration;
            onNub = _timeBarNubRect.Contains(pt);
            return tval;
        }

        public void Draw(IGraphics g, float frameTop)
        {
            g.SetFont(_timeFont);
            int h = g.GetFontMetrics().Height;
            float barh = h * 1.4f;
            float top = frameTop + (ControlPanelHeight - barh) / 2;

            string dspStr = Evaluator.PrintString(DisplayDuration, 1, true) + "s";

            // The bar starts after the command area and stops 6 px short of Right.
            float width = Right - 6 - (Left + TimeCommandAreaWidth);
            float barx = Left + TimeCommandAreaWidth;
            float barw = width;
            double prop = width;
            if (TotalRecordDuration > 0) {
                prop /= TotalRecordDuration;
            }

            g.SetFont(_timeSmallFont);

            int dsprw = FontMetricsEx.StringWidth(g.GetFontMetrics(), dspStr);
            // The nub's share of the bar is the share of the record that is displayed. It is kept
            // wide enough for its label and never wider than the bar.
            float nubw = (float)(barw * (DisplayDuration / RecordDuration));
            if (nubw < dsprw + 11) nubw = dsprw + 11;
            if(nubw > barw) nubw = barw;
            // Maps the offset range [Display - Record, 0] onto nub positions from barx to the
            // bar's right end. At offset 0, nubx is (Right - 6) - nubw; at the lowest offset the
            // terms cancel to exactly barx.
            double proportion = (nubw - barw) / (DisplayDuration - RecordDuration);
            float nubx = (float)(proportion * TimeOffset + ((Right - 6) - nubw));
            if (nubx < barx) nubx = barx;
            _timeBarNubRect = new RectangleF(nubx, top, nubw, ControlPanelHeight);
            _timeBarRect = new RectangleF(barx, top, barw, ControlPanelHeight);
            _timeBarDuration = RecordDuration;
            _timeBarStartTime = TotalRecordDuration - RecordDuration;
            g.SetColor(Colors.Gray);
            g.FillRoundedRect(nubx, top, nubw, barh, 3);
            g.DrawRoundedRect(barx - 2, top - 2, barw + 4, barh + 4, 5, 1);
            g.SetColor(Colors.LightGray);
            g.DrawString(dspStr, nubx + (nubw - dsprw) / 2, top + (barh - h) / 2 + 3);
        }
    }

    public class ValueGraph
    {
        public const int MinLines = 2, MaxLines = 20;

        double _minValue, _maxValue;
        float _height, _top;
        double _pixelsPerValue;
        double _majorSkip, _minLine;
        static Font _font = Font.SystemFontOfSize(14);
        static float _lineFontHeight = 11;

        public RectangleF Frame;

        public ValueGraph()
        {
        }

        /// <summary>
        /// NaN bounds become 0. The span is kept at least max(|max| * 1e-6, 1e-6), and then 10% is
        /// added on each side. Gridline spacing is the span over height/32 lines, clamped to 2..20,
        /// rounded up by ClosestBigNumber. For min 0, max 10 and 320 px: the range becomes -1..11
        /// with 10 lines, spacing 1.2 rounds to 2, and minLine is -2.
        /// </summary>
        public void Setup(double minValue, double maxValue, RectangleF frame)
        {
            this.Frame = frame;
            if (double.IsNaN(minValue)) {
                minValue = 0;
            }
            if (double.IsNaN(maxValue)) {
                maxValue = 0;
            }
            _top = frame.Top;
            double maxmin = maxValue - minValue;
            double vmin = Math.Abs(maxValue) * 1e-6;
            if (vmin < 1e-6) {
                vmin = 1e-6;
            }
            if (maxmin <= vmin) {
                maxmin = vmin;
            }
            _minValue = minValue - (maxmin / 10);
            _maxValue = maxValue + (maxmin / 10);
            _height = frame.Height;
            maxmin = _maxValue - _minValue;
            if (maxmin == 0)
                maxmin = 1e-9;
            _pixelsPerValue = _height / maxmin;
            int nLines = (int)(frame.Height / 32);
            if (nLines < MinLines) {
                nLines = MinLines;
            }
            else if (nLines > MaxLines) {
                nLines = MaxLines;
            }
            double spacing = (_maxValue - _minValue) / nLines;
            _majorSkip = ClosestBigNumber(spacing);
            // Rounds |min| to the nearest multiple of the spacing and then restores the sign. With
            // 1 / 2 + 0.5 = 1, the result is 2, which becomes -2.
            double minLine = (int)(Math.Abs(_minValue) / _majorSkip + .5) * _majorSkip;
            if (_minValue < 0) {
                minLine *= -1;
            }
            _minLine = minLine;
        }

        /// <summary>
        /// Rounds the magnitude up to a single leading digit times a power of ten, keeping the
        /// sign. For example, 0.034 uses power 0.01, the ceiling of 3.4 is 4, and the result is
        /// 0.04.
        /// </summary>
        static double ClosestBigNumber(double valf)
        {
            double vala = Math.Abs(valf);
            double log = Math.Log(vala) / Math.Log(10);
            double pw = Math.Pow(10, Math.Floor(log));
            double res = Math.Ceiling(vala / pw) * pw;
            return valf < 0 ? -res : res;
        }

        public void Draw(IGraphics g, TimeGraph time)
        {
            g.BeginEntity(this);
            g.SetFont(_font);
            float lineWidth = 1f;
            // draw horizontal gridlines
            double i = _minLine;
            // At most MaxLines gridlines are drawn, stepping up from minLine. Lines above the
            // frame, or too close to the bottom to fit their label, are skipped.
            for (int j = 0; j < MaxLines && i < _maxValue; j++, i += _majorSkip) {

                // coordinates are currently based on maxValue/minValue, we need to convert to screen coords
                float yl = Y(i);
                if (yl < _top) {
                    continue;
                }
                if (yl > _top + _height - _lineFontHeight - 1) {
                    continue;
                }
                g.SetColor(Colors.Gray);
                g.DrawLine(time.Right, yl, time.Left, yl, lineWidth);
                g.SetColor(Colors.Gray);
                if (Math.Abs(i) < 1e-12) {
                    g.DrawString("0", 0, yl + 2);
                }
                else {
                    g.DrawString(Evaluator.PrintString(i, 1, false), 0, yl + 2);
                }
            }
            g.SetColor(Colors.LightGray);
            // line representing 0, just display it above all else
            float y0 = Y(0);
            if (y0 > _top && y0 < _top + _height) {
                g.DrawLine(time.Right, y0, time.Left, y0, lineWidth * 1.5f);
            }
        }

        /// <summary>
        /// Rounds up to a multiple of 32, so 33 gives 64 and 32 stays 32.
        /// </summary>
        static int SnapSize(int s)
        {
            return ((s + 31) >> 5) << 5;
        }

        public double GetValueAtY(float y)
        {
            return (_top+_height - y) / _pixelsPerValue + _minValue;
        }

        public float Y(double val)
        {
            // _minValue lands on the frame bottom and _maxValue on the top; GetValueAtY is the
            // exact inverse.
            var yl = _top + (_height - (val - _minValue) * _pixelsPerValue);

            return (float)yl;
        }
    }

    // A track on the Scope keeps a Circuit Expression,
    // a value range, a time range and a value-time display.
    //
    // Sample the expr to keep the values up-to-date.
    // Sample accounts for displayrange so that we see over time.
    //
    // Add triggers to determine when to record.
    //
    public class ScopeTrack
    {
        private static CrossGraphics.Color[] _colors = {
            new CrossGraphics.Color( 253, 217, 79),
            new CrossGraphics.Color( 81, 252, 78),
            new CrossGraphics.Color( 78, 148, 252),
            new CrossGraphics.Color( 252, 101, 78 ),
            new CrossGraphics.Color( 148, 78, 252 ),
        };
        /// <summary>
        /// Shared across all tracks, so each new track takes the next palette colour in turn.
        /// </summary>
        private static int _nextColor = 0;
 
        // Trigger on rising edge
        double _lastFreqTriggerTime = -1;
        double _freqTriggerValue;
        bool _belowFreqTrigger;
        public DateTime DeactivationTime;

        ComplexData fftData;
        object fftSetup;

        public TrackValues Values { get; private set; }
        int _numSamples = 0;
        int _numRecords = 0;
        int _lastMinMaxR = 0;
        double _rmsSum = 0, _avgSum = 0, _avg = 0;

        public ScopeTrack(Scope scope, Expression expr, ScopeTrackRetentionPolicy retpol)
        {
            Scope = scope;
            ValueGraph = new ValueGraph();
            Color = _colors[_nextColor];
            _thisColor = _nextColor;
            _nextColor = (_nextColor+1)%NumScopeColors;
            Values = new TrackValues();
            Expression = expr;
            RetentionPolicy = retpol;
        }

        public Expression Expression { get; set; }

        public ValueGraph ValueGraph { get; private set; }
        public TimeGraph TimeGraph { get; set; }

        public ScopeTrigger UserTrigger { get; set; }

        public double Value { get; private set; }
        public double MinValue { get; private set; }
        public double MaxValue { get; private set; }
        public double Rms
        {
            get
            {
                // Square root of the mean of squared samples taken since the last rescan in
                // Sample; 0 before any sample.
                return _numSamples <= 0 ? 0 :
                        Math.Sqrt(_rmsSum / _numSamples);
            }
        }

        public double Average
        {
            get { return _avg; }
        }
        public double Frequency { get; private set; }

        public CrossGraphics.Color Color { get; set; }
        public ScopeTrackRetentionPolicy RetentionPolicy { get; set; }
        int _thisColor = 0;
        public bool Hidden { get; set; }

        public static int NumScopeColors
        {
            get { return _colors.Length; }
        }

        public static int GetColorIndex(CrossGraphics.Color c)
        {
            return Array.IndexOf(_colors, c);
        }

        public Scope Scope { get; private set; }

        /// <summary>
        /// The output is the colour index, then '&amp;'-joined key=value pairs for a trigger if one
        /// exists. The culture decides how the level is written, and ReadDump must use a matching
        /// culture.
        /// </summary>
        public string Dump(System.Globalization.CultureInfo cult)
        {
            string s = "" + ColorIndex;
            ScopeTrigger ut = UserTrigger;
            if (ut != null) {
                s += string.Format(cult, "&TriggerLevel={0}&TriggerEvent={1}", ut.Level, (int)ut.Event);
            }
            return s;
        }

        public void ReadDump(string dump, System.Globalization.CultureInfo cult)
        {
            if (string.IsNullOrWhiteSpace(dump)) {
                return;
            }
            // The first piece is the colour index, and an out-of-range index is ignored by the
            // ColorIndex setter. Later pieces are split on '='. Either trigger key creates a
            // trigger if none exists, and unknown keys are skipped. Malformed numbers make Parse
            // throw.
            string[] props = dump.Split(new char[]{'&'}, StringSplitOptions.RemoveEmptyEntries);
            if (props.Length > 0) {
                ColorIndex = int.Parse(props[0], cult);
            }
            for (int i = 1; i < props.Length; i++) {
                var prop = props[i].Split(new char[]{'='});
                switch (prop[0]) {
                    case "TriggerLevel": {
                        if (UserTrigger == null) {
                            UserTrigger = new ScopeTrigger();
                        }
                        UserTrigger.Level = double.Parse(prop[1], cult);
                        break;
                    }
                    case "TriggerEvent": {
                        if (UserTrigger == null) {
                            UserTrigger = new ScopeTrigger();
                        }
                        UserTrigger.Event = (ScopeTriggerEvent)int.Parse(prop[1], cult);
                        break;
                    }
                }
            }
        }

        public int ColorIndex
        {
            get
            {
                return _thisColor;
            }
            set
            {
                // Values outside the palette leave both the index and Color unchanged.
                if (0 <= value && value < _colors.Length) {
                    _thisColor = value;
                    Color = _colors[_thisColor];
                }
            }
        }

        // Evaluate the expression to produce a value and record it if asked.
        // Invoke the Trigger to find out if we're ready to record something.
        // Also take the samples so that the live graph reports the current state.
        public bool Sample(double t, int syncdNowIndex, int numDisplaySamples, bool record)
        {
            // A missing expression samples as 0.
            double val = 0;
            if (Expression != null) {
                val = Expression.Eval(t); 
            }
            Value = val;
            if (record) {
                // Every recorded track positions its write from the same syncdNowIndex, so all
                // tracks stay in step with the shared times buffer.
                Values.NowIndex = syncdNowIndex;
                Values.Add(val);
                _numRecords++;
            }
            // Once more than numDisplaySamples records have arrived since the last rescan, min,
            // max and the sums are rebuilt from the latest numDisplaySamples history values.
            // Otherwise the current value is folded in. With 100 display samples, a rescan happens
            // about every 101 records. Values sampled without recording are also folded in.
            if(_numRecords - _lastMinMaxR>numDisplaySamples){
                _rmsSum = 0;
                _avgSum = 0;
                _numSamples = 0;
                _avg = 0;
                for(int hist = 0;hist<numDisplaySamples;hist++){
                    var valhist = Values.Hist(hist);
                    if(hist ==0){
                        MinValue = valhist;
                        MaxValue = valhist;
                    }else{
                        MinValue = Math.Min(MinValue, valhist);
                        MaxValue = Math.Max(MaxValue, valhist);
                    }
                    _rmsSum += valhist * valhist;
                    _avgSum += (valhist);
                    _numSamples++;
                }
                
                 
                if (_numSamples > 0) {
                    _avg = _avgSum / _numSamples;
                }else {
                    _avg = 0;
                }
                _lastMinMaxR = _numRecords;
            
                }else{
               
                MinValue = Math.Min(MinValue, val);
                MaxValue = Math.Max(MaxValue, val);
                _rmsSum += val * val;
                _avgSum += (val);
                _numSamples++;
                if (_numSamples > 0) {
                    _avg = _avgSum / _numSamples;
                }else {
                    _avg = 0;
                }
            }
            //
            // update frequency
            _freqTriggerValue = _avg;
            //
            // calc frequency at the rising edge through the average value.
            var below = (val < _freqTriggerValue);
            var freq_trigger = false;
            if (_numSamples > 2 && _belowFreqTrigger && !below) {
                freq_trigger = true;
            }
            _belowFreqTrigger = below;

            if (freq_trigger) {
                double period = t - _lastFreqTriggerTime;
                if (period > 0 && _lastFreqTriggerTime > 0) {
                    Frequency = 1 / period;
                }
                _lastFreqTriggerTime = t;
            }

            // update timetrigger
            var triggered = false;
            // Reset is called right after a firing is read, and the firing is returned to the
            // caller.
            ScopeTrigger v = UserTrigger;
            if (v != null) {
                v.Sample(val);
                triggered = v.IsTriggered;
                if (triggered) {
                    v.Reset();
                }
            }
            return triggered;
        }

  
        public void DrawTrack(IGraphics g, float thickness, bool drawGraph)
        {
            var graph = ValueGraph;
            var time = TimeGraph;
            if (graph.Frame.Height < 1) {
                return;
            }
            if (drawGraph) {
                graph.Draw(g, TimeGraph);
            }
            g.BeginEntity(this);
            if (RetentionPolicy == ScopeTrackRetentionPolicy.ReleaseAfterDelay) {
                g.SetColor(Colors.LightGray);
            }
            else {
                g.SetColor(Color);
            }
            g.SaveState();
            var frm = graph.Frame;
            g.SetClippingRect(frm.Left, frm.Top, frm.Width, frm.Height);
            g.BeginLines(false);
            // History 1 is the newest drawn sample when there is no offset, and the offset samples
            // are skipped. With 5 offset and 100 display samples, h runs from 6 to 106, and the
            // first segment starts at h = 5 so the line reaches the right edge.
            int beginHistory = time.NumOffsetSamples + 1;
            int endHistory = beginHistory + time.NumDisplaySamples + 1;

            int prevh = (beginHistory <= 1 ? beginHistory : beginHistory - 1);
            float prevx = time.X(prevh), prevy = graph.Y(Values[time.Index(prevh)]);
            for (int h = beginHistory; h < endHistory; h++) {
                float x = time.X(h);
                float y = graph.Y(Values[time.Index(h)]);
                g.DrawLine(prevx, prevy, x, y, thickness);
                prevx = x;
                prevy = y;
            }
            g.EndLines();
            g.RestoreState();
        }

        void DrawFft(IGraphics g, float thickness, int hbegin, int hend)
        {
            var time = TimeGraph;
            // Find the largest contiguous range of historical times datapoints. We'll compress
            // the datapoints later so the interval will be the start of frequencies.
            double prevt = time.Time(hbegin) - time.Time(hbegin + 1);
            double nowt = time.Time(hbegin);
            int len = 0;
            int hendcont = hend - 1;
            for (int h = hbegin + 1; h < hend; h++) {
                double prevnowt = time.Time(h);
                // Make sure we're going in the same time direction as the first few.
                double dt = nowt - prevnowt;
                // Make sure that there's no gaps.
                if (dt < 0 || Math.Abs(dt - prevt) > 1e-9) {
                    hendcont = h - 1;
                    break;
                }
                nowt = prevnowt;
                len++;
            }

            if (len <= 2)
                return;

            // Compute FFT
            int expt = Dsp.GetNLog2(len);
            int npow = 1 << expt;
            if (fftData == null || fftData.Length != npow) {
                fftData = new ComplexData(npow);
                fftSetup = Dsp.SetupFft(expt);
            }
            // Copies the run oldest first and pads the rest of the power-of-two buffer with the
            // last copied value. Buffers are reused while the size stays the same.
            for (int i = 0, h = hendcont; i < len; i++, h--) {
                var valh = Values[time.Index(h)];
                fftData.Reals[i] = (float)valh;
                fftData.Imags[i] = 0;
            }
            var padVal = fftData.Reals[len - 1];
            for (int i = len; i < npow; i++) {
                fftData.Reals[i] = padVal;
                fftData.Imags[i] = 0;
            }
            Dsp.Fft(fftData, fftSetup, true);
            float minVal = fftData.GetMagnitudeSquared(0);
            float maxVal = minVal;
            // Replaces the first half of the bins with their squared magnitudes and tracks their
            // range so the plot fills the frame, inset by 10 px.
            for (int i = 0; i < npow / 2; i++) {
                float vr = fftData.Reals[i];
                float vi = fftData.Imags[i];
                float varSq = vr * vr + vi * vi;
                fftData.Reals[i] = varSq;
                minVal = Math.Min(minVal, varSq);
                if (varSq > maxVal)
                    maxVal = varSq;
            }

            // Graph it.
            var gr = ValueGraph.Frame;
            gr.Inflate(-10, -10);
            float yu = gr.Height / (float)(maxVal - minVal);
            float xu = gr.Width / (npow / 2);
            float px = gr.X;
            float py = gr.Bottom - (float)((fftData.Reals[0] - minVal) * yu);
            g.BeginLines(false);
            for (int i = 0; i < npow / 2; i++) {
                var x = px + xu;
                var y = gr.Bottom - (float)((fftData.Reals[i] - minVal) * yu);
                g.DrawLine(px, py, x, y, thickness);
                px = x;
                py = y;
            }
            g.EndLines();
        }

        // Toggle which type of UserTrigger we want to use.
        public void ToggleTrigger(double level)
        {
            if (UserTrigger == null) {
                var v = new ScopeTrigger();
                v.Event = ScopeTriggerEvent.RisingEdge;
                v.Level = level;
                UserTrigger = v;
            }
            else if (UserTrigger.Event == ScopeTriggerEvent.RisingEdge) {
                UserTrigger.Event = ScopeTriggerEvent.FallingEdge;
            }
            else {
                UserTrigger = null;
            }
        }
    }
}
