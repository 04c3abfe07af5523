/*
 * Draws the scope's time cursor: a time label at the top, a vertical line while paused, a level
 * line for each triggered track, and one value box per track beside the cursor. Update reads every
 * track's value at the cursor's history offset into fresh boxes, and Draw later places and paints
 * them. Draw sorts the boxes by the y of their value, then places the fixed boxes first and the
 * movable ones after, so the movable ones can step around the fixed ones. GetBoxAt hit-tests
 * against the frames from the last Draw, so it finds nothing between an Update and the next Draw.
 */
using System;
using CrossGraphics;
using System.Collections.Generic;
using System.Drawing;
using Color = CrossGraphics.Color;
using Font = CrossGraphics.Font;
namespace Circuit
{
    // Represents the back, text and corner of the cursor box.
    public class ScopeCursorBox
    {
        /// <summary>
        /// Assigned only in DrawBox; until the next Draw after an Update it is an empty rectangle
        /// that contains no point.
        /// </summary>
        public RectangleF Frame;
        public ScopeTrack Track;
        public double Value; // the track's value at the cursor or Track.UserTrigger.Level
        /// <summary>
        /// The raw recorded sample at the cursor, kept even when Value shows the trigger level
        /// instead.
        /// </summary>
        public double TrackValue;
        /// <summary>
        /// Pixel y of Value, recomputed on every Draw; used as the sort key and as the centre the
        /// box aims for.
        /// </summary>
        public float DesiredY;
        public bool Dragging;
        public ScopeCursorBox()
        {
        }
        public float Top
        {
            get { return Frame.Y; }
        }
        public float Bottom
        {
            get { return Frame.Y + Frame.Height; }
        }

        /// <summary>
        /// True when DrawBox may move the box to avoid overlaps; a dragged box or a box with a
        /// trigger stays at its value's y.
        /// </summary>
        public bool FlexiblePosition
        {
            get { return !Dragging && Track.UserTrigger == null; }
        }
    }
    public class ScopeCursor
    {
        static Font LabelFont = Font.BoldSystemFontOfSize(14);
        const float pad = 4, marg = 8;
        const int TriggerIconWidth = 10;

        public const float BoxHeight = 22f;
        /// <summary>
        /// _history is how many samples back from now the cursor sits; _index is the matching
        /// absolute buffer index.
        /// </summary>
        int _history = 0, _index = 0;

        List<ScopeCursorBox> _boxes = new List<ScopeCursorBox>();

        Color _color = Colors.White.WithAlpha(64);
        Color _triggerIconColor = Colors.White.WithAlpha(128);
        Color _boxBackColor = Colors.Black.WithAlpha(192);
        Color _textColor = Colors.LightGray;

        public ScopeCursor()
        {
        }

        public int TimeIndex
        {
            get { return _index; }
        }

        /// <summary>
        /// Replaces the box list wholesale, so drag state and frames from earlier boxes are
        /// dropped. For example, nowIndex 100 and history 10 give _index 90, and each track's
        /// Values[90] is read; a negative result wraps through the TrackValues indexer.
        /// </summary>
        public void Update(IEnumerable<ScopeTrack> tracks, int nowIndex, int history)
        {
            _history = history;
            _index = nowIndex - _history;

            var boxes = new List<ScopeCursorBox>();
            foreach (ScopeTrack t in tracks) {
                double tval = t.Values[_index];
                boxes.Add(new ScopeCursorBox { Track = t, Value = t.UserTrigger == null ? tval : t.UserTrigger.Level, TrackValue = tval });
            }
            _boxes = boxes;
        }

        public ScopeCursorBox GetBoxAt(PointF point)
        {
            foreach (ScopeCursorBox b in _boxes) {
                if (b.Frame.Contains(point)) {
                    return b;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first box overlapping frame that is either earlier in the sorted list or
        /// fixed, which is exactly the set already placed when box boxI is laid out; -1 means no
        /// overlap. Box boxI itself is excluded because it is flexible when this is called.
        /// </summary>
        int GetIntersection(RectangleF frame, int boxI)
        {
            int len = _boxes.Count;
            for (int i = 0; i < len; i++) {
                if (i < boxI || !_boxes[i].FlexiblePosition) {
                    if (_boxes[i].Frame.IntersectsWith(frame)) {
                        return i;
                    }
                }
            }
            return -1;
        }

        public void Draw(IGraphics g, RectangleF frame, TimeGraph times, bool paused)
        {
            g.SetFont(LabelFont);
            IFontMetrics fm = g.GetFontMetrics();
            float x = times.X(_history);
            string timeString = string.Format("t = {0:0.000}", times.Time(_history));
            var time_x = x + marg + pad;
            int width = fm.StringWidth(timeString) + 4;
            // Keeps the label inside the frame. With x = 500, time_x starts at 512; a width of 80
            // and frame.Right of 560 overrun by 32, so time_x becomes 480. The left check then
            // wins if the frame is too narrow.
            if (time_x + width > frame.Right) {
                time_x -= time_x + width - frame.Right;
            }
            if (time_x - 4 < frame.Left) {
                time_x = frame.Left + 4;
            }
            g.SetColor(_boxBackColor);
            g.FillRoundedRect(new RectangleF(time_x - 4, frame.Top, width + 4, BoxHeight), 3f);
            g.SetColor(_textColor);
            g.DrawString(timeString, time_x, frame.Top + 4 + 1);

            // The full-height cursor line is shown only while paused.
            if (paused) {
                g.SetColor(_color);
                g.DrawLine(x, frame.Top, x, frame.Bottom, 8f);
            }

            int len = _boxes.Count;

            g.SetColor(_color);
            for (int i = 0; i < len; i++) {
                ScopeTrack track = _boxes[i].Track;
                // Box Value equals the trigger level here, so this line marks where the trigger
                // fires.
                if (track.UserTrigger != null) {
                    float y = track.ValueGraph.Y(_boxes[i].Value);
                    g.DrawLine(frame.Left, y, frame.Right, y, 8f);
                }
            }

            foreach (ScopeCursorBox b in _boxes) {
                b.DesiredY = b.Track.ValueGraph.Y(b.Value);
            }
            // Sorting reorders _boxes itself, so the indices DrawBox receives and the order
            // GetBoxAt searches both run top to bottom on screen.
            _boxes.Sort((a, b) => a.DesiredY.CompareTo(b.DesiredY));

            // Fixed boxes are placed first so the flexible pass below can move around them.
            for (int i = 0; i < len; i++) {
                if (!_boxes[i].FlexiblePosition) {
                    DrawBox(g, frame, i, x, fm);
                }
            }
            for (int i = 0; i < len; i++) {
                if (_boxes[i].FlexiblePosition) {
                    DrawBox(g, frame, i, x, fm);
                }
            }
        }

        void DrawBox(IGraphics g, RectangleF frame, int i, float x, IFontMetrics fm)
        {
            int boxPad = 4;
            ScopeCursorBox b = _boxes[i];
            ScopeTrack track = b.Track;
            double val = b.Value;
            float desiredY = b.DesiredY;
            string title = _boxes[i].Track.Expression.ToString() + " = " + Evaluator.PrintString(val, 3, true);
            // Leave room for the trigger icon.
            int titlePad = boxPad;
            int titleWidth = fm.StringWidth(title) + 2 * boxPad;
            if (track.UserTrigger != null) {
                titleWidth += TriggerIconWidth + boxPad;
                titlePad += TriggerIconWidth + boxPad;
            }
            // Change back and text position
            var frm = new RectangleF(x + marg, desiredY - BoxHeight / 2, titleWidth, BoxHeight);
            // The top BoxHeight of the frame is reserved for the time label. The right clamp runs
            // before the left one, so a box wider than the frame sticks to the left edge; the
            // bottom clamp runs last, so it wins over the top one.
            if (frm.Y < frame.Top + BoxHeight) {
                frm.Y = frame.Top + BoxHeight;
            }
            if (frm.Right > frame.Right - 1.5f) {
                frm.X -= frm.Right - (frame.Right - 1.5f);
            }
            if (frm.X < frame.Left) {
                frm.X = frame.Left;
            }
            if (frm.Bottom > frame.Bottom) {
                frm.Y -= frm.Bottom - frame.Bottom;
            }

            // Avoid overlap with other boxes.  Prefer lower ones.

            if (b.FlexiblePosition) {
                // First the box is pushed below each box it hits, as long as there is still room
                // under that box. If it still overlaps, it restarts from frm_y and is pushed above
                // the boxes it hits instead. When neither fits, it stays wherever the last loop
                // left it.
                float frm_y = frm.Y;
                int inter = GetIntersection(frm, i);
                while (inter >= 0 && _boxes[inter].Bottom + BoxHeight < frame.Bottom) {
                    frm.Y = _boxes[inter].Bottom + boxPad;
                    inter = GetIntersection(frm, i);
                }

                // Try moving it up
                if (inter >= 0) {
                    frm.Y = frm_y;
                    while (inter >= 0 && _boxes[inter].Top - BoxHeight > frame.Top) {
                        frm.Y = _boxes[inter].Top - BoxHeight - boxPad;
                        inter = GetIntersection(frm, i);
                    }
                }
            }

            // Stored so that GetIntersection for later boxes and GetBoxAt see this placement.
            _boxes[i].Frame = frm;

            g.SetColor(_boxBackColor);
            g.FillRoundedRect(frm, 3f);
            // Tracks with the ReleaseAfterDelay policy are outlined in the grey text colour
            // instead of their own colour, matching DrawTrack.
            var col = track.RetentionPolicy != ScopeTrackRetentionPolicy.ReleaseAfterDelay ? track.Color : _textColor;
            g.SetColor(col);
            g.DrawRoundedRect(frm, 3f, 2);
            g.DrawString(title, frm.X + titlePad, frm.Y + boxPad + 2);

            // Trigger Icon
            if (track.UserTrigger != null) {
                g.SetColor(_triggerIconColor);
                // The icon is a faint horizontal bar at the box's mid-height (11 of 22 px),
                // crossed by a diagonal that rises for RisingEdge and falls otherwise.
                g.DrawLine(frm.X + boxPad, frm.Y + 11, frm.X + TriggerIconWidth + boxPad, frm.Y + 11, 2);
                g.SetColor(col);
                if (track.UserTrigger.Event == ScopeTriggerEvent.RisingEdge) {
                    g.DrawLine(frm.X + boxPad, frm.Bottom - 6, frm.X + TriggerIconWidth + boxPad, frm.Top + 6, 3);
                }
                else {
                    g.DrawLine(frm.X + boxPad, frm.Top + 6, frm.X + TriggerIconWidth + boxPad, frm.Bottom - 6, 3);
                }
            }
        }
    }
}
