using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CrossGraphics;
using Color = CrossGraphics.Color;
using Font = CrossGraphics.Font;

namespace Circuit
{
	/// <summary>
	/// Samples its tracks every simulation step and records them at DisplayDuration /
	/// SamplesPerDisplay intervals into rings that share one ring of sample times.
	/// </summary>
	public class Scope : ViewModel, IEditable
	{
		public const int SamplesPerDisplay = 500;

		/// <summary>
		/// How long a released auto-added track stays before it is removed.
		/// </summary>
		static readonly TimeSpan ReleaseDelay = TimeSpan.FromSeconds(3);

		static Font _labelFont = Font.BoldSystemFontOfSize(12);

		readonly object _lock = new object();
		ScopeTrack[] _tracks = new ScopeTrack[0];
		TrackValues _times = new TrackValues();
		int _numRecords;
		double _lastRecordTime;
		double _startTime;
		// Start of the last completed triggered sweep, and of the one being recorded; -1 for none.
		double _sweepStart = -1, _pendingSweep = -1;
		double _displayDuration = 1;

		public string Name { get { return "Scope"; } }

		/// <summary>
		/// Width of the time window in seconds.
		/// </summary>
		public double DisplayDuration
		{
			get { return _displayDuration; }
			set {
				if (value > 0 && value != _displayDuration) {
					_displayDuration = value;
					OnPropertyChanged("DisplayDuration");
				}
			}
		}

		/// <summary>
		/// Simulation time of the last sample.
		/// </summary>
		public double Time { get; private set; }

		public List<ScopeTrack> GetTracks()
		{
			return new List<ScopeTrack>(_tracks);
		}

		public ScopeTrack GetTrack(CircuitElm elm, int valueIndex)
		{
			return FindTrack(_tracks, elm, valueIndex);
		}

		static ScopeTrack FindTrack(IEnumerable<ScopeTrack> tracks, CircuitElm elm, int valueIndex)
		{
			return tracks.FirstOrDefault(t => {
				var e = t.Expression as ElementValueExpression;
				return e != null && e.Element == elm && e.ValueIndex == valueIndex;
			});
		}

		/// <summary>
		/// The tracks whose expression reads a value of elm.
		/// </summary>
		public List<ScopeTrack> GetElementRefs(CircuitElm elm)
		{
			return _tracks.Where(t => t.Expression != null && t.Expression.Uses(elm)).ToList();
		}

		void SetTracks(IEnumerable<ScopeTrack> tracks)
		{
			lock (_lock) {
				_tracks = tracks.ToArray();
			}
			OnPropertyChanged("Tracks");
		}

		void Add(ScopeTrack track)
		{
			lock (_lock) {
				_tracks = _tracks.Concat(new[] { track }).ToArray();
			}
			OnPropertyChanged("Tracks");
		}

		void Remove(Func<ScopeTrack, bool> which)
		{
			bool removed;
			lock (_lock) {
				var left = _tracks.Where(t => !which(t)).ToArray();
				removed = left.Length != _tracks.Length;
				_tracks = left;
			}
			if (removed)
				OnPropertyChanged("Tracks");
		}

		static void SetPen(ScopeTrack track, Color pen)
		{
			if (pen == null)
				return;
			var i = ScopeTrack.GetColorIndex(pen);
			if (i >= 0)
				track.ColorIndex = i;
			else
				track.Color = pen;
		}

		public ScopeTrack AddTrack(Expression expr, ScopeTrackRetentionPolicy policy, Color pen = null)
		{
			var track = new ScopeTrack(this, expr, policy);
			SetPen(track, pen);
			Add(track);
			return track;
		}

		/// <summary>
		/// An existing track of the same value takes the policy and pen instead of a new track.
		/// </summary>
		public ScopeTrack AddTrack(CircuitElm elm, int valueIndex, ScopeTrackRetentionPolicy policy, Color pen = null)
		{
			var track = GetTrack(elm, valueIndex);
			if (track == null)
				return AddTrack(new ElementValueExpression(elm, valueIndex), policy, pen);
			track.RetentionPolicy = policy;
			SetPen(track, pen);
			OnPropertyChanged("Tracks");
			return track;
		}

		public void RemoveElement(CircuitElm elm)
		{
			Remove(t => t.Expression != null && t.Expression.Uses(elm));
		}

		/// <summary>
		/// Auto-adds a track for each scope value of elm; auto-added tracks of other elements are
		/// released.
		/// </summary>
		public void SetSelectedElementTracks(CircuitElm elm)
		{
			var now = DateTime.UtcNow;
			foreach (var t in _tracks) {
				if (t.RetentionPolicy == ScopeTrackRetentionPolicy.AutoAdded && !t.Expression.Uses(elm)) {
					t.RetentionPolicy = ScopeTrackRetentionPolicy.ReleaseAfterDelay;
					t.DeactivationTime = now;
				}
			}
			var names = ElementValueExpression.GetValueNames(elm);
			for (var i = 0; i < names.Length; i++) {
				if (names[i] == null || !elm.CanScope(i))
					continue;
				var track = GetTrack(elm, i);
				if (track == null)
					AddTrack(elm, i, ScopeTrackRetentionPolicy.AutoAdded);
				else if (track.RetentionPolicy == ScopeTrackRetentionPolicy.ReleaseAfterDelay)
					track.RetentionPolicy = ScopeTrackRetentionPolicy.AutoAdded;
			}
			OnPropertyChanged("Tracks");
		}

		/// <summary>
		/// Releases the auto-added tracks and removes those released longer than the delay ago.
		/// </summary>
		public void CleanoutAutoAddedTracks()
		{
			var now = DateTime.UtcNow;
			foreach (var t in _tracks) {
				if (t.RetentionPolicy == ScopeTrackRetentionPolicy.AutoAdded) {
					t.RetentionPolicy = ScopeTrackRetentionPolicy.ReleaseAfterDelay;
					t.DeactivationTime = now;
				}
			}
			RemoveReleased(now);
			OnPropertyChanged("Tracks");
		}

		void RemoveReleased(DateTime now)
		{
			Remove(t => t.RetentionPolicy == ScopeTrackRetentionPolicy.ReleaseAfterDelay && now - t.DeactivationTime > ReleaseDelay);
		}

		/// <summary>
		/// Samples every active track at the circuit's time. A time earlier than the last one
		/// means the simulation restarted, and the recording starts over.
		/// </summary>
		public void StartIteration(CirSim sim)
		{
			var t = sim.SimTime;
			var tracks = _tracks;
			if (t < Time || _numRecords == 0) {
				_times = new TrackValues();
				_numRecords = 0;
				_startTime = t;
				_sweepStart = _pendingSweep = -1;
			}
			Time = t;
			// The tolerance keeps rounding in the sum of steps from skipping a record.
			var record = _numRecords == 0 || t - _lastRecordTime >= DisplayDuration / SamplesPerDisplay * (1 - 1e-6);
			var syncdNowIndex = _times.NowIndex;
			if (record) {
				_times.Add(t);
				_numRecords++;
				_lastRecordTime = t;
			}
			var numDisplaySamples = Math.Min(_numRecords, SamplesPerDisplay);
			var triggered = false;
			var released = false;
			foreach (var track in tracks) {
				if (track.RetentionPolicy == ScopeTrackRetentionPolicy.Deactivated)
					continue;
				released |= track.RetentionPolicy == ScopeTrackRetentionPolicy.ReleaseAfterDelay && DateTime.UtcNow - track.DeactivationTime > ReleaseDelay;
				triggered |= track.Sample(t, syncdNowIndex, numDisplaySamples, record);
			}
			// A trigger starts a sweep unless one is under way; a sweep is shown once complete.
			if (triggered && _pendingSweep < 0)
				_pendingSweep = t;
			if (_pendingSweep >= 0 && t >= _pendingSweep + DisplayDuration) {
				_sweepStart = _pendingSweep;
				_pendingSweep = -1;
			}
			if (released)
				RemoveReleased(DateTime.UtcNow);
		}

		/// <summary>
		/// Writes a header of "t" and the track names, then the recorded samples oldest first.
		/// </summary>
		public void WriteCsv(TextWriter w, string separator)
		{
			var inv = CultureInfo.InvariantCulture;
			var tracks = _tracks;
			var times = _times;
			var now = times.NowIndex;
			var n = Math.Min(_numRecords, TrackValues.Capacity);
			Func<string, string> field = s =>
				s.Contains(separator) || s.Contains("\"") ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
			w.WriteLine(string.Join(separator, new[] { "t" }.Concat(tracks.Select(t => field(t.Expression.ToString())))));
			for (var h = n - 1; h >= 0; h--) {
				var i = now - h;
				w.WriteLine(string.Join(separator, new[] { times[i].ToString(inv) }.Concat(tracks.Select(t => t.Values[i].ToString(inv)))));
			}
		}

		/// <summary>
		/// Stacks the tracks in frame, below the time bar when showTimeAxis. crosshairs draws
		/// each track's gridlines, showMenu a label with its name and value; every caller passes
		/// automatic false, so the time window stays as set. While a track has a trigger, the last
		/// completed sweep is shown.
		/// </summary>
		public void Draw(IGraphics g, ScopeTrack[] tracks, RectangleF frame, bool showTimeAxis, bool showMenu, bool crosshairs, bool automatic)
		{
			var offset = 0.0;
			if (_sweepStart >= 0 && tracks.Any(t => t.UserTrigger != null))
				offset = _sweepStart + DisplayDuration - Time;
			var time = new TimeGraph(_times.NowIndex, _times, _numRecords, Time - _startTime,
				DisplayDuration, offset, frame.Left, frame.Right);
			var top = frame.Top;
			if (showTimeAxis) {
				time.Draw(g, frame.Top);
				top += TimeGraph.ControlPanelHeight;
			}
			if (tracks.Length == 0)
				return;
			var h = (frame.Bottom - top) / tracks.Length;
			for (var i = 0; i < tracks.Length; i++) {
				var track = tracks[i];
				var f = new RectangleF(frame.Left, top + i * h, frame.Width, h);
				track.TimeGraph = time;
				track.ValueGraph.Setup(track.MinValue, track.MaxValue, f);
				track.DrawTrack(g, 2, crosshairs);
				if (showMenu) {
					g.SetFont(_labelFont);
					var s = track.Expression + " = " + Evaluator.PrintString(track.Value, 3, true);
					var sw = FontMetricsEx.StringWidth(g.GetFontMetrics(), s);
					g.SetColor(track.RetentionPolicy != ScopeTrackRetentionPolicy.ReleaseAfterDelay ? track.Color : Colors.LightGray);
					g.DrawString(s, f.Right - sw - 6, f.Top + 4);
				}
			}
		}

		#region Dump
		/// <summary>
		/// "o duration" then per permanent track "e elementIndex valueIndex track" or "x
		/// escapedExpression track"; null without permanent tracks.
		/// </summary>
		public string Dump(List<CircuitElm> elmList)
		{
			var inv = CultureInfo.InvariantCulture;
			var b = new StringBuilder("o " + DisplayDuration.ToString(inv));
			var n = 0;
			foreach (var t in _tracks) {
				if (t.RetentionPolicy != ScopeTrackRetentionPolicy.Permanent)
					continue;
				var eve = t.Expression as ElementValueExpression;
				if (eve != null) {
					var i = elmList.IndexOf(eve.Element);
					if (i < 0)
						continue;
					b.Append(" e " + i.ToString(inv) + " " + eve.ValueIndex.ToString(inv));
				}
				else {
					b.Append(" x " + Uri.EscapeDataString(t.Expression.ToString()));
				}
				b.Append(" " + t.Dump(inv));
				n++;
			}
			return n > 0 ? b.ToString() : null;
		}

		public void ReadDump(StringTokenizer st, List<CircuitElm> elmList)
		{
			SetTracks(ReadTracks(st, elmList, new ScopeTrack[0]));
		}

		/// <summary>
		/// Like ReadDump, but a track of the same expression as one already here is kept, with its
		/// recording.
		/// </summary>
		public void UpdateFromDump(StringTokenizer st, List<CircuitElm> elmList)
		{
			SetTracks(ReadTracks(st, elmList, _tracks));
		}

		List<ScopeTrack> ReadTracks(StringTokenizer st, List<CircuitElm> elmList, ScopeTrack[] old)
		{
			var inv = CultureInfo.InvariantCulture;
			DisplayDuration = st.NextDouble(DisplayDuration);
			var tracks = new List<ScopeTrack>();
			while (st.hasMoreTokens()) {
				var kind = st.nextToken();
				Expression expr = null;
				ScopeTrack track = null;
				if (kind == "e") {
					var i = st.nextInt();
					var vi = st.nextInt();
					if (i >= 0 && i < elmList.Count) {
						expr = new ElementValueExpression(elmList[i], vi);
						track = FindTrack(old, elmList[i], vi);
					}
				}
				else if (kind == "x") {
					var text = Uri.UnescapeDataString(st.nextToken());
					expr = Expression.Parse(text, elmList, inv);
					track = old.FirstOrDefault(t => !(t.Expression is ElementValueExpression) && t.Expression.ToString() == text);
				}
				else {
					break;
				}
				var dump = st.nextToken();
				if (expr == null)
					continue;
				if (track == null || tracks.Contains(track))
					track = new ScopeTrack(this, expr, ScopeTrackRetentionPolicy.Permanent);
				track.RetentionPolicy = ScopeTrackRetentionPolicy.Permanent;
				track.UserTrigger = null;
				track.ReadDump(dump, inv);
				tracks.Add(track);
			}
			return tracks;
		}
		#endregion

		#region IEditable
		public IEnumerable<EditInfo> EditValues
		{
			get {
				var e = new EditInfo("Time Window (s)", DisplayDuration);
				e.IsPositive = true;
				e.ValueIndex = 0;
				e.Circuit = this;
				yield return e;
				var tracks = _tracks;
				for (var i = 0; i < tracks.Length; i++) {
					e = new EditInfo(tracks[i].Expression.ToString(), !tracks[i].Hidden);
					e.Section = "Tracks";
					e.ValueIndex = 1 + i;
					e.Circuit = this;
					yield return e;
				}
			}
		}

		public EditInfo GetEditValue(object element, int index)
		{
			return EditValues.FirstOrDefault(e => e.ValueIndex == index);
		}

		/// <summary>
		/// Index 0 is the time window; 1 and up show or hide a track.
		/// </summary>
		public void SetEditValue(EditInfo val)
		{
			if (val.ValueIndex == 0) {
				DisplayDuration = val.Value;
				return;
			}
			var tracks = _tracks;
			var i = val.ValueIndex - 1;
			if (i >= 0 && i < tracks.Length) {
				tracks[i].Hidden = !val.checkbox.Checked;
				OnPropertyChanged("Tracks");
			}
		}

		/// <summary>
		/// Scope settings are not part of the circuit's undo history.
		/// </summary>
		public void BeginEdit(string name)
		{
		}

		public void EndEdit()
		{
		}
		#endregion
	}
}
