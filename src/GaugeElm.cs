/*
 * Circuit element that shows one live reading in a rounded box. The reading is a voltage
 * difference across two posts, a current through two posts, one post's voltage, or the value of a
 * typed expression with no posts. The chosen measure decides the post count and whether the
 * element stamps a zero-volt source and acts as a wire. It also decides the text drawn and the
 * value given to scopes. UpdatePoints derives the box and lead points from the drag corners, and
 * draw reads them. The expression is parsed lazily on first evaluation and parsed again after each
 * edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using CrossGraphics;
using Font = CrossGraphics.Font;

namespace Circuit
{
    /// <summary>
    /// Displays the value of a measured circuit quantity.
    /// </summary>
    public class GaugeElm : CircuitElm
    {
        /// <summary>
        /// Bold fonts cached by point size; GetBoldFont creates the dictionary and its entries on
        /// first use.
        /// </summary>
        private Dictionary<int, Font> boldFonts;
        private Measure measure = Measure.DiffVoltage;
        /// <summary>
        /// Expression source text, its parsed form, and a flag saying parsing was attempted. The
        /// flag stays set even when parsing yields null, so the text is parsed again only after it
        /// is edited.
        /// </summary>
        private string _customExpressionText = "";
        private Expression _customExpression = null;
        private bool _customExpressionParsed = false;
        /// <summary>
        /// Read from and written to the saved line, so it survives a save and load.
        /// </summary>
        private int style = 0;
        private bool horizontal = false;
        
        /// <summary>
        /// Inner ends of the two leads; each lead runs from its post (lead1 or lead2) inward to
        /// these points.
        /// </summary>
        CircuitPoint lead1o = new CircuitPoint(), lead2o = new CircuitPoint();
        /// <summary>
        /// Box with non-negative width and height, normalized from the drag corners in
        /// UpdatePoints.
        /// </summary>
        private Rectangle goodBox = new Rectangle();

        public GaugeElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st) : base (sim, xa, ya, xb, yb, f)
        {
            // Tokens are read in the same order dump writes them. Missing tokens default to the
            // differential-voltage measure, vertical orientation, style 0 and empty expression
            // text.
            measure = (Measure) st.NextInt(0);
            horizontal = st.NextInt(0) != 0;
            style = st.NextInt(0); 
            // The expression is stored percent-escaped, so spaces in it do not split the
            // space-separated saved line.
            _customExpressionText = Uri.UnescapeDataString(st.NextToken(""));
        }

        public override string DescriptionText => "In-circuit gauge of voltage, current, or arbitrary expressions.";

        public override string WikipediaUrl => "http://en.wikipedia.org/wiki/Gauge_(instrument)";

        public override int GetTypeId()
        {
            return 299;
        }
        public override string dump()
        {
            return base.dump() + " " + DV((int) measure) + " " + DV(horizontal) + " " + DV(style) + " " + Uri.EscapeDataString(_customExpressionText);
        }

        public override bool IsPolarityReversible
        {
            get { return measure == Measure.Current || measure == Measure.DiffVoltage; }
        }

        public override CircuitPoint getPost(int n)
        {
            return n == 0 ? lead1 : lead2;
        }

        /// <summary>
        /// Direction from each lead's inner point out to its post, so the post faces away from the
        /// box.
        /// </summary>
        public override int GetPostDirection(int n)
        {
            if (n == 0)
            {
                return lead1o.DirectionTo(lead1);
            }
            else
            {
                return lead2o.DirectionTo(lead2);
            }
        }

        /// <summary>
        /// The expression gauge has no posts and joins no circuit nodes.
        /// </summary>
        public override int getPostCount()
        {
            switch (measure)
            {
                case Measure.Current:
                    return 2;
                case Measure.DiffVoltage:
                    return 2;
                case Measure.Voltage:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Only the current measure asks for a voltage source; stamp places it between the two
        /// posts.
        /// </summary>
        public override int getVoltageSourceCount()
        {
            switch (measure)
            {
                case Measure.Current:
                    return 1;
                default:
                    return 0;
            }
        }

        // stamp independent voltage sources and pretend they are wires
        public override void stamp()
        {
            switch (measure)
            {
                case Measure.Current:
                    // A 0 V source holds both nodes at one voltage, like a wire, while the current
                    // through it is the reading.
                    Circuit.stampVoltageSource(nodes[0], nodes[1], voltSource, 0);
                    break;
            }
        }

        /// <summary>
        /// In current mode the gauge counts as a wire with its two posts connected; the other modes
        /// connect nothing.
        /// </summary>
        public override bool isWire()
        {
            return measure == Measure.Current;
        }

        public override bool getConnection(int n1, int n2)
        {
            return measure == Measure.Current;
        }

        private double EvalCustomExpression()
        {
            // Parses once, against only the named elements that share this element's
            // DependentContext, using the current culture.
            if (!_customExpressionParsed)
            {
                _customExpression = Expression.Parse(_customExpressionText,
                    Circuit.NamedElements.Where(e => e.DependentContext == DependentContext).ToList(),
                    CultureInfo.CurrentCulture);
                _customExpressionParsed = true;
            }
            // A null parse result evaluates to 0 rather than failing.
            return _customExpression?.Eval(Circuit.SimTime) ?? 0d;
        }

        /// <summary>
        /// Values are stored as integers in the saved line and map one-to-one onto the Measure
        /// choice indices, so reordering them changes loaded circuits and the edit menu.
        /// </summary>
        enum Measure
        {
            DiffVoltage,
            Current,
            Voltage,
            Expression
        }

        bool IsVertical => !horizontal;

        bool IsHorizontal => horizontal;

        /// <summary>
        /// Lead length is 4 for a box no taller than one grid step, otherwise a third of the grid
        /// step; a grid of 16 gives 5 by integer division.
        /// </summary>
        int LeadLen => goodBox.Height <= Circuit.GridSize ? 4 : Circuit.GridSize / 3;

        public override void UpdatePoints()
        {
            base.UpdatePoints();

            var x = this.x;
            var y = this.y;
            var w = x2 - x;
            var h = y2 - y;
            // Corners may be dragged in any direction. For example, x 100 and x2 60 give w -40, so
            // the box starts at 60 with width 40.
            if (w < 0)
            {
                x += w;
                w = Math.Abs(w);
            }
            if (h < 0)
            {
                y += h;
                h = Math.Abs(h);
            }
            goodBox = new Rectangle(x, y, w, h);
            var ll = LeadLen;
            var gs = Circuit.GridSize;
            // Vertical gauges put their posts on the top and bottom edges, horizontal ones on the
            // left and right edges. Each post is offset one grid step from the box corner.
            if (IsVertical)
            {
                lead1 = new CircuitPoint(x + gs, y);
                lead1o = new CircuitPoint(x + gs, y + ll);
                lead2 = new CircuitPoint(x + gs, y + h);
                lead2o = new CircuitPoint(x + gs, y + h - ll);
            }
            else
            {
                lead1 = new CircuitPoint(x, y + gs);
                lead1o = new CircuitPoint(x + ll, y + gs);
                lead2 = new CircuitPoint(x + w, y + gs);
                lead2o = new CircuitPoint(x + w - ll, y + gs);
            }

            boundingBox = new Rectangle(x, y, w, h);
        }

        protected override void draw(IGraphics g)
        {
            // Leads are drawn only for measures with posts, and the second lead is skipped for the
            // single-post voltage measure.
            if (getPostCount() > 0)
            {
                setVoltageColor(g, volts[0]);
                drawThickLine(g, lead1, lead1o);
                if (measure != Measure.Voltage)
                {
                    setVoltageColor(g, volts[1]);
                    drawThickLine(g, lead2, lead2o);
                }
            }

            g.SetColor(Circuit.Theme.GaugeBackgroundColor);
            var b = goodBox;
            // The background is inset by the lead length on every side, so the leads stay visible
            // outside it.
            b.Y += LeadLen;
            b.Height -= LeadLen*2;
            b.X += LeadLen;
            b.Width -= LeadLen*2;
            g.FillRoundedRect(b.X, b.Y, b.Width, b.Height, 5);

            var val = GetMeasurementText();
            var sp = 8;
            var large = goodBox.Height > Circuit.GridSize;
            
            // Value text starts at half the inner height. If the text is wider than the box less 8
            // on each side, the size is scaled down by the ratio. For example, width 100 leaves
            // 84, and text 120 wide gives 0.7 of the size.
            var valFontSize = b.Height/2;
            g.SetFont(GetBoldFont(valFontSize));
            var fm = g.GetFontMetrics();
            var w = fm.StringWidth(val);
            if (w > b.Width - 2 * sp)
            {
                var ratio = (double) (b.Width - 2*sp)/w;
                g.SetFont(GetBoldFont((int)(valFontSize*ratio)));
                fm = g.GetFontMetrics();
            }
            g.SetColor(Circuit.Theme.GaugeValueColor);
            // Centers the value line vertically in the inner box.
            var valuey = b.Y + (b.Height - fm.Height) / 2;
            var valueBottom = valuey + fm.Height;
            g.DrawString(val, b.X + sp, valuey, b.Width - sp*2, fm.Height+4, LineBreakMode.Clip, TextAlignment.Left);
            // The name and expression labels start at 90% of the value font's line height.
            var labelFontSize = (int) (fm.Height*0.9);
            if (!string.IsNullOrEmpty(Name))
            {
                // Labels are drawn only when the box is taller than one grid step.
                if (large)
                {
                    g.SetFont(GetBoldFont(labelFontSize));
                    fm = g.GetFontMetrics();
                    var label = Name;
                    w = fm.StringWidth(label);
                    if (w > b.Width - 2 * sp)
                    {
                        var ratio = (double) (b.Width - 2*sp)/w;
                        g.SetFont(GetBoldFont((int)(labelFontSize * ratio)));
                        fm = g.GetFontMetrics();
                    }
                    g.SetColor(Circuit.Theme.GaugeLabelColor);
                    // The name sits 1.8 lines above the value, but no higher than 4 below the
                    // inner top.
                    var namey = valuey - fm.Height*1.8f;
                    if (namey < b.Y + 4)
                    {
                        namey = b.Y + 4;
                    }
                    g.DrawString(label, b.X + sp, namey, b.Width - sp*2, fm.Height + 4, LineBreakMode.Clip, TextAlignment.Left);
                }
            }
            if (measure == Measure.Expression)
            {
                if (large)
                {
                    g.SetFont(GetBoldFont(labelFontSize));
                    fm = g.GetFontMetrics();
                    var label = this._customExpressionText;
                    w = fm.StringWidth(label);
                    if (w > b.Width - 2 * sp)
                    {
                        var ratio = (double)(b.Width - 2 * sp) / w;
                        g.SetFont(GetBoldFont((int)(labelFontSize * ratio)));
                        fm = g.GetFontMetrics();
                    }
                    g.SetColor(Circuit.Theme.GaugeLabelColor);
                    // The expression text sits 1.8 lines below the value's bottom, clamped to 4
                    // above the inner bottom. namey is its bottom edge, hence the fm.Height
                    // subtraction when drawing.
                    var namey = valueBottom + fm.Height*1.8f;
                    if (namey > b.Bottom - 4)
                    {
                        namey = b.Bottom - 4;
                    }
                    g.DrawString(label, b.X + sp, namey - fm.Height, b.Width - sp * 2, fm.Height + 4,
                        LineBreakMode.Clip, TextAlignment.Left);
                }
            }

            drawPosts(g);
        }

        /// <summary>
        /// Each size creates one font on first request, and that font is then reused for the
        /// element's life.
        /// </summary>
        private Font GetBoldFont(int size)
        {
            if (boldFonts == null)
            {
                boldFonts = new Dictionary<int, Font>();
            }
            Font font;
            if (!boldFonts.TryGetValue(size, out font))
            {
                font = Font.BoldSystemFontOfSize(size);
                boldFonts[size] = font;
            }
            return font;
        }

        private string GetMeasurementText()
        {
            string val;
            switch (measure)
            {
                case Measure.Current:
                    val = getCurrentDText(getCurrent());
                    break;
                case Measure.DiffVoltage:
                    val = getVoltageDText(getVoltageDiff());
                    break;
                case Measure.Voltage:
                    val = getVoltageText(volts[0]);
                    break;
                // Expression results are formatted with an empty unit string.
                default:
                    val = getUnitText(EvalCustomExpression(), "");
                    break;
            }
            return val;
        }

        public override void getInfo(string[] arr)
        {
            arr[0] = "Gauge";
            arr[1] = "Value = " + GetMeasurementText();
        }

        /// <summary>
        /// Only scope value 1 is offered; getScopeValue and getScopeUnits ignore their argument and
        /// follow the measure.
        /// </summary>
        public override bool CanScope(int x)
        {
            return x == 1;
        }

        public override double getScopeValue(int x)
        {
            switch (measure)
            {
                case Measure.Current:
                    return getCurrentD();
                case Measure.DiffVoltage:
                    return getVoltageDiffD();
                case Measure.Voltage:
                    return volts[0];
                default:
                    return EvalCustomExpression();
            }
        }

        public override string getScopeUnits(int x)
        {
            switch (measure)
            {
                case Measure.Current:
                    return "A";
                case Measure.DiffVoltage:
                case Measure.Voltage:
                    return "V";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Field 0 is the measure, listed in Measure order so the selected index casts straight to
        /// the enum. Field 1 is either the expression text or the orientation, depending on the
        /// current measure.
        /// </summary>
        public override EditInfo getEditInfo(int n)
        {
            if (n == 0)
            {
                var ei = new EditInfo("Measure");
                ei.Choice = new Choice();
                ei.Choice.Add("Differential Voltage");
                ei.Choice.Add("Current");
                ei.Choice.Add("Voltage");
                ei.Choice.Add("Expression");
                ei.Choice.SelectedIndex = (int) measure;
                return ei;
            }
            else if (n == 1)
            {
                if (measure == Measure.Expression)
                {
                    // ValueIndex 100 and 101 are the keys setEditValue checks for orientation and
                    // expression changes.
                    return new EditInfo("Expression", _customExpressionText) {ValueIndex = 101};
                }
                else
                {
                    var ei = new EditInfo("Orientation");
                    ei.Choice = new Choice();
                    ei.Choice.Add("Vertical");
                    ei.Choice.Add("Horizontal");
                    ei.Choice.SelectedIndex = IsVertical ? 0 : 1;
                    ei.ValueIndex = 100;
                    return ei;
                }
            }
            return null;
        }

        public override void setEditValue(int n, EditInfo ei)
        {
            if (n == 0)
            {
                measure = (Measure) ei.Choice.SelectedIndex;
                // A new measure changes which field 1 shows, so the dialog is rebuilt. It also
                // changes the post count, so the points are recomputed.
                ei.NeedsNewDialog = true;
                UpdatePoints();
            }
            else if (n == 100)
            {
                switch (ei.Choice.SelectedIndex)
                {
                    case 0:
                        horizontal = false;
                        break;
                    case 1:
                        horizontal = true;
                        break;
                }
                UpdatePoints();
            }
            else if (n == 101)
            {
                // Clearing the parsed flag makes the next EvalCustomExpression parse the new text;
                // the layout does not depend on the text, so no point update follows.
                _customExpression = null;
                _customExpressionText = ei.ValueText;
                _customExpressionParsed = false;
            }
        }
    }
}
