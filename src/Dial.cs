/*
 * Draws a round dial that edits one numeric EditInfo value by touch, turning drag angles into
 * values. The angle around the centre picks a leading figure from 1 to just under 10, which is
 * multiplied by a power-of-ten magnitude taken from the value when the drag starts. Dragging past
 * the 1 mark moves that magnitude up or down by ten. A touch that starts a drag opens an edit
 * group on the circuit, each move stores the new value and passes it to the circuit's
 * SetEditValue, and release or cancel closes the group. A pin in the lower-left corner keeps the
 * current Info when null is assigned while its element still exists, and makes the dial opaque.
 */
using System;
using System.Drawing;
using System.Linq;

using CrossGraphics;

using Color = CrossGraphics.Color;
using Font = CrossGraphics.Font;

namespace Circuit
{
  public class Dial : CanvasContent
  {
    /// <summary>
    /// Half the side of the pin's square in the lower-left corner, used both for hit-testing and
    /// for drawing.
    /// </summary>
    private const float PinRadius = 18;

    private PointF _center;
    private float _radius;
    private CircuitElm _element;
    private EditInfo _info;

    /// <summary>
    /// During a drag _lastDialValue is the angle of the latest touch and _lastMagnitude the power
    /// of ten it is scaled by; _largeChanges selects whole-figure steps when the drag began in the
    /// middle ring.
    /// </summary>
    private DialValue _lastDialValue;
    private double _lastMagnitude;
    private bool _largeChanges = false;

    //
    // Colors
    //
    private Color _highlightColor;
    private Color _backColor;
    private Color _midColor;
    private Color _arrowColor;
    private Color _pinColor;
    private Color _clearColor;
    /// <summary>
    /// Placeholders until Measure sets them to one third and two thirds of the radius on each Draw.
    /// </summary>
    private float _midStartRadius = 2;
    private float _midEndRadius = 2;

    //
    // These are cached to make drawing faster
    //
    private Theme _theme;

    public Dial()
    {
      Theme = new WhiteTheme();
    }

    private bool _isPinned = false;
    public bool IsPinned
    {
      get { return _isPinned; }
      set
      {
        if (_isPinned != value)
        {
          _isPinned = value;
          RefreshColors();
          SetNeedsDisplay();
          OnPropertyChanged("IsPinned");
        }
      }
    }

    /// <summary>
    /// Starts with an empty handler so the event can be raised without a null check.
    /// </summary>
    private EventHandler _editElementClicked = (a, b) => { };
    public event EventHandler EditElementClicked
    {
      add { _editElementClicked += value; }
      remove { _editElementClicked -= value; }
    }

    public EditInfo Info
    {
      get { return _info; }
      set
      {
        if (_info != value)
        {
          // While pinned, a null Info is ignored as long as the edited element exists and is not
          // deleted, so the dial keeps showing it.
          if (value == null && IsPinned)
          {
            if (_element != null && !_element.IsDeleted)
            {
              return;
            }
          }

          _info = value;
          if (_info != null)
          {
            _element = _info.Element;
          }
          else
          {
            _element = null;
          }
          DisplayValue();
        }
      }
    }

    public String Caption
    {
      get
      {
        if (_info == null)
          return "";
        // The element's name is put before the property name when it has one, e.g. element R1 and
        // property Resistance give "R1 Resistance".
        if (_element != null && !String.IsNullOrEmpty(_element.Name))
          return (_element.Name + " " + _info.Name);
        return _info.Name;
      }
    }

    private void DisplayValue()
    {
      SetNeedsDisplay();
    }

    /// <summary>
    /// Groups all value changes of one drag into a single edit named after the property; EndEditing
    /// closes it.
    /// </summary>
    private void BeginEditing()
    {
      if (_info != null && _info.Circuit != null)
      {
        _info.Circuit.BeginEdit("Edit " + _info.Name);
      }
    }

    private void EndEditing()
    {
      if (_info != null && _info.Circuit != null)
      {
        _info.Circuit.EndEdit();
      }
    }

    private void SetValue()
    {
      if (_info != null)
      {
        // Coarse steps round the figure to a whole number and fine steps to one decimal; e.g.
        // angle 100° reads 2.5, so with magnitude 100 the value becomes 250 in fine mode or 300 in
        // coarse mode.
        _info.Value = _lastDialValue.GetUnscaledValue(_largeChanges ? 0 : 1) * _lastMagnitude;
        if (_info.Circuit != null)
          _info.Circuit.SetEditValue(_info);
      }
    }

    private double CurrentValue
    {
      get
      {
        if (_info != null)
        {
          // Integral properties are read through IntegralValue, which rounds half up.
          if (_info.IsIntegral)
            return _info.IntegralValue;
          else
            return _info.Value;
        }
        else
          return 0;
      }
    }

    private String CurrentValueDisplayText
    {
      get
      {
        return GetValueDisplayText(CurrentValue);
      }
    }

    private static String GetValueDisplayText(double value)
    {
      return Evaluator.PrintString(value, 1, false);
    }

    /// <summary>
    /// Returns the largest power of ten not above |d|, e.g. 470 gives 100 and 0.047 gives 0.01;
    /// zero returns 1 instead of taking the logarithm of zero.
    /// </summary>
    private static double GetMagnitude(double d)
    {
      if (d < 0)
      {
        d = -d;
      }
      if (d == 0)
        return 1;
      var logd = Math.Log10(d);
      var flogd = Math.Floor(logd);
      var mul = Math.Pow(10, flogd);
      return mul;
    }

    /// <summary>
    /// Hit test for the pin square, measured from the left edge and the bottom of the frame.
    /// </summary>
    private bool IsPointInPin(PointF pt)
    {
      return pt.X <= 2 * PinRadius && pt.Y >= Frame.Height - 2 * PinRadius;
    }

    /// <summary>
    /// The inner disc lies within one third of the radius; a tap there raises EditElementClicked
    /// instead of starting a drag.
    /// </summary>
    private bool IsPointInInner(PointF pt)
    {
      var dist = _center.DistanceTo(pt);
      var r = _midStartRadius;
      return dist <= r;
    }

    private bool IsPointInRadius(PointF pt)
    {
      var dist = _center.DistanceTo(pt);
      var r = _radius;
      return dist <= r;
    }

    private bool _dragging = false;
    public override void TouchesBegan(CanvasTouch[] touches, CanvasKeys keys)
    {
      var touch = touches.FirstOrDefault();
      // A touch during a drag is ignored; regions are tested from the pin inwards to outwards, so
      // the pin and inner disc take precedence over the rings.
      if (_dragging)
        return;
      if (IsPointInPin(touch.CanvasLocation))
      {
        TogglePin();
      }
      else if (IsPointInInner(touch.CanvasLocation))
      {
        _editElementClicked(this, EventArgs.Empty);
      }
      else if (IsPointInRadius(touch.CanvasLocation))
      {
        _dragging = true;
        BeginEditing();
        // Touches in the inner disc were handled above, so a distance below _midEndRadius here
        // means the middle ring, which chooses whole-figure steps; the outer ring gives
        // one-decimal steps.
        _largeChanges = _center.DistanceTo(touch.CanvasLocation) < _midEndRadius;
        // The magnitude is read before SetValue overwrites the value, e.g. a current 470 fixes
        // 100, so this drag covers about 100 to 1000 until the 1 mark is crossed.
        _lastMagnitude = GetMagnitude(CurrentValue);
        _lastDialValue = GetValueAt(touch.CanvasLocation);
        SetValue();
        DisplayValue();
      }
    }

    public override bool TouchesMoved(CanvasTouch[] touches)
    {
      if (!_dragging)
        return false;
      var touch = touches.FirstOrDefault();

      var newValue = GetValueAt(touch.CanvasLocation);

      // Crossing the 1 mark clockwise (new angle beyond it) multiplies the magnitude by ten and
      // crossing it the other way divides it; e.g. going from 9.9 to 1.1 at magnitude 100 moves
      // the value from 990 to 1100.
      if (_lastDialValue.CrossedOne(newValue))
      {
        if (newValue.Angle > DialValue.AngleFor1)
        {
          _lastMagnitude *= 10;
        }
        else
        {
          _lastMagnitude /= 10;
        }
      }

      _lastDialValue = newValue;

      SetValue();
      DisplayValue();
      return true;
    }

    public override void TouchesEnded(CanvasTouch[] touches)
    {
      // Clears the drag and closes the edit group on the circuit; a cancelled touch is handled the
      // same way.
      _dragging = false;
      EndEditing();
    }

    public override void TouchesCancelled(CanvasTouch[] touches)
    {
      _dragging = false;
      EndEditing();
    }

    private void TogglePin()
    {
      IsPinned = !IsPinned;
      SetNeedsDisplay();
    }

    /// <summary>
    /// Rounds by adding 0.5 and truncating, to 0, 1 or 2 decimals; any other count returns v
    /// unchanged. E.g. Round(2.46, 1) gives (int)25.1 / 10 = 2.5.
    /// </summary>
    private static double Round(double v, int numDecimal)
    {
      if (numDecimal == 0)
      {
        return (int)(v + 0.5);
      }
      else if (numDecimal == 1)
      {
        return (int)((v * 10) + 0.5) / 10.0;
      }
      else if (numDecimal == 2)
      {
        return (int)((v * 100) + 0.5) / 100.0;
      }
      else
      {
        return v;
      }
    }

    /// <summary>
    /// Maps a figure on the 1 to 9 scale to a point at radius r; subtracting π/2 turns the dial
    /// angle, measured clockwise from the top, into a screen angle measured from the positive x
    /// axis, and da adds a further offset.
    /// </summary>
    private PointF GetLocationOf(double unscaledValue, float r, float da = 0)
    {
      var angle = DialValue.GetAngleFromUnscaledValue(unscaledValue) - Math.PI / 2 + da;
      var x1 = (float)Math.Cos(angle);
      var y1 = (float)Math.Sin(angle);
      return new PointF(_center.X + r * x1, _center.Y + r * y1);
    }

    /// <summary>
    /// One dial angle in radians, 0 to 2π, clockwise from the top; the circle is split into nine
    /// 40° sectors, with figure v placed at v × 40° and 9 at the top.
    /// </summary>
    struct DialValue
    {
      public static readonly double AngleFor1 = GetAngleFromUnscaledValue(1);
      public double Angle;

      private const double DA = 2 * Math.PI / 9.0;
      private const double PI2 = 2 * Math.PI;

      /// <summary>
      /// Signed shortest turn from a1 to a2, folded into −π to π; e.g. from 350° to 10° gives +20°
      /// rather than −340°.
      /// </summary>
      private static double AngleTo(double a1, double a2)
      {
        var da = a2 - a1;
        if (da < -Math.PI)
        {
          da = PI2 + da;
        }
        else if (da > Math.PI)
        {
          //
          // Subtracting values makes these larger
          //
          da = -PI2 + da;
        }
        return da;
      }

      private double AngleBetween(DialValue next)
      {
        return AngleTo(Angle, next.Angle);
      }

      /// <summary>
      /// True when the move to next passes the 1 mark: both turns have the same sign and the move
      /// is longer than the distance to the mark. E.g. from 35° to 45°, za is +10° and ca +5°, so
      /// the mark was crossed.
      /// </summary>
      public bool CrossedOne(DialValue next)
      {
        var za = AngleBetween(next);
        var ca = AngleTo(Angle, AngleFor1);
        if (za < 0 && ca < 0)
        {
          return za < ca;
        }
        if (za > 0 && ca > 0)
        {
          return za > ca;
        }
        return false;
      }

      public double GetUnscaledValue(int numDecimal)
      {
        // Angle is never negative, so the cast floors it to the sector index and dv is the
        // fraction through that sector. Sector 0 at the top reads as 9, so the top sector covers 9
        // to 10 and the figure drops back to 1 at 40°. E.g. 100° gives sector 2 and dv 0.5, so
        // 2.5.
        var digit = (int)(Angle / DA);
        var dv = (Angle - DA * digit) / DA;
        if (digit == 0)
        {
          digit = 9;
        }
        double val = digit + dv;
        return Dial.Round(val, numDecimal);
      }

      public static double GetAngleFromUnscaledValue(double unscaledValue)
      {
        // Figure 9 lands on 2π and is wrapped to 0, the top of the dial.
        var a = unscaledValue * DA;
        if (a >= PI2)
        {
          a -= PI2;
        }
        return a;
      }

      public override string ToString()
      {
        return string.Format("{0:0.0} {1:0}", GetUnscaledValue(1), Angle * 180 / Math.PI);
      }
    }

    private DialValue GetValueAt(PointF p)
    {
      var v = new DialValue();

      //
      // Calculate the angle subtended by the point
      //
      var x = p.X - _center.X;
      var y = p.Y - _center.Y;

      //
      // The screen is upside-down for us
      //
      var dy = -y;
      var dx = x;

      // Atan2 with x first and upward y second gives the angle clockwise from straight up, e.g. a
      // point directly right of the centre gives π/2; negative results are shifted into 0 to 2π.
      var rawA = Math.Atan2(dx, dy);
      if (rawA < 0)
      {
        rawA += 2 * Math.PI;
      }

      v.Angle = rawA;
      return v;
    }

    public Theme Theme
    {
      get
      {
        return _theme;
      }
      set
      {
        // A null theme falls back to WhiteTheme because RefreshColors reads the theme's colours.
        if (_theme != value)
        {
          _theme = value;
          if (_theme == null)
            _theme = new WhiteTheme();

          RefreshColors();
          OnPropertyChanged("Theme");
          SetNeedsDisplay();
        }
      }
    }

    private void RefreshColors()
    {
      // Unpinned dials are drawn partly transparent (alpha 0xa4) and pinned ones opaque, while the
      // arrow is always opaque. The mid colour is a grey mixing 10% of the text colour's red
      // channel with 90% of the background's.
      var alpha = IsPinned ? 255 : 0xa4;

      _highlightColor = _theme.SelectColor.WithAlpha(alpha);
      var midColor = (int)(_theme.TextColor.Red * 0.1f + _theme.BackgroundColor.Red * 0.9f);
      _midColor = new Color(midColor, midColor, midColor).WithAlpha(alpha);
      _backColor = _theme.BackgroundColor.WithAlpha(alpha);
      _arrowColor = _theme.SelectColor.WithAlpha(0xff);
      _pinColor = _theme.SelectColor.WithAlpha(alpha);
      _clearColor = new Color(0, 0, 0, 0);
    }

    private double _arrowPolyAngle;
    private Polygon _arrowPoly;

    private void Measure()
    {
      var frame = Frame;
      // Radius is half the smaller side less 4.5, e.g. a 200 × 300 frame gives 95.5; the ring
      // spans one third to two thirds of it.
      _radius = Math.Min(frame.Width - 9, frame.Height - 9) / 2;
      _center = new PointF(frame.X + frame.Width / 2, frame.Y + frame.Height / 2);
      _midStartRadius = 0.33333333f * _radius;
      _midEndRadius = 0.66666667f * _radius;
    }

    private Font _font = Font.SystemFontOfSize(24);
    private Font _nameFont = Font.SystemFontOfSize(18);

    public override void Draw(IGraphics g)
    {
      Measure();

      //
      // Back around the dial
      //
      g.SetColor(_clearColor);
      g.FillOval(_center.X - _radius, _center.Y - _radius, _radius * 2, _radius * 2);

      g.SetColor(_backColor);
      g.FillOval(_center.X - _midStartRadius, _center.Y - _midStartRadius, _midStartRadius * 2, _midStartRadius * 2);

      // The ring is drawn as one stroke centred at radius m, with width equal to the ring's
      // thickness.
      g.SetColor(_midColor);
      var m = (_midStartRadius + _midEndRadius) / 2;
      g.DrawOval(_center.X - m, _center.Y - m, m * 2, m * 2, _midEndRadius - _midStartRadius);

      String valueText;

      //
      // Draw value text
      // 
      valueText = CurrentValueDisplayText;
      g.SetFont(_font);
      g.SetColor(_theme.TextColor);
      var vfm = g.GetFontMetrics();
      var w = vfm.StringWidth(valueText);
      g.DrawString(valueText, _center.X - w / 2, _center.Y - vfm.Height / 2);

      //
      // Small readings
      //
      var mag = GetMagnitude(CurrentValue);
      var normalValue = CurrentValue / mag;
      var reading = Round(normalValue, _largeChanges ? 0 : 1);
      for (var i = 1; i <= 9; i++)
      {
        var pt = GetLocationOf(i, m);
        valueText = i.ToString();
        w = vfm.StringWidth(valueText);
        if (Math.Abs(reading - i) < 0.05)
        {
          g.SetColor(_theme.TextColor);
        }
        else
        {
          g.SetColor(_theme.SelectColor);
        }
        g.DrawString(valueText, pt.X - w / 2, pt.Y - vfm.Height / 2);
      }

      //
      // Mark the boundaries of the regions
      //
      g.SetColor(_highlightColor);

      g.DrawOval(_center.X - _midEndRadius, _center.Y - _midEndRadius, _midEndRadius * 2, _midEndRadius * 2, 3);
      g.SetColor(_midColor);
      g.DrawOval(_center.X - _radius, _center.Y - _radius, _radius * 2, _radius * 2, 2);

      //
      // Visualize the amounts
      //
      g.SetColor(_arrowColor);
      // During a drag the arrow follows the raw touch angle; otherwise it points at the reading
      // computed above.
      var arrowA = (_dragging ? _lastDialValue.Angle : DialValue.GetAngleFromUnscaledValue(reading)) - Math.PI / 2;
      g.FillArc(_center.X, _center.Y, _radius, (float)(-arrowA - HalfArrowAngle), (float)(-arrowA + HalfArrowAngle));

      // The arrow polygon is cached and rebuilt only when its angle moves more than 0.01 rad, and
      // only while the radius is positive.
      if (_arrowPoly == null || Math.Abs(arrowA - _arrowPolyAngle) > 0.01)
      {
        if (_radius > 0)
        {
          _arrowPolyAngle = arrowA;
          _arrowPoly = new Polygon();
          // Tip at the ring's outer edge, with three points on the outer circle spanning
          // HalfArrowAngle either side.
          _arrowPoly.AddPoint(ScreenPointForScreenAngle(_midEndRadius, arrowA));
          _arrowPoly.AddPoint(ScreenPointForScreenAngle(_radius, arrowA - HalfArrowAngle));
          _arrowPoly.AddPoint(ScreenPointForScreenAngle(_radius, arrowA));
          _arrowPoly.AddPoint(ScreenPointForScreenAngle(_radius, arrowA + HalfArrowAngle));
        }
      }
      if (_arrowPoly != null)
      {
        g.FillPolygon(_arrowPoly);
      }

      //
      // Draw pin
      //
      var padding = 2;
      g.SetColor(_pinColor);
      g.DrawOval(padding, Frame.Height - padding - 2 * PinRadius, 2 * PinRadius, 2 * PinRadius, padding);

      // When unpinned, the inner dot is filled with the fully transparent colour, so only the
      // outline shows.
      if (!IsPinned)
      {
        g.SetColor(_clearColor);
      }
      g.FillOval(3 * padding, Frame.Height - 2 * PinRadius + padding, 2 * PinRadius - padding * 4, 2 * PinRadius - padding * 4);

      //
      // Draw name
      //
      valueText = Caption;
      if (!String.IsNullOrWhiteSpace(valueText))
      {
        g.SetFont(_nameFont);
        vfm = g.GetFontMetrics();
        w = vfm.StringWidth(valueText);
        var margin = 4;
        // The caption box sits inside the bottom of the dial, with its lower edge on the outer
        // radius.
        var bkh = vfm.Height + margin * 2;
        var bkr = _radius - bkh;
        g.SetColor(_backColor);
        g.FillRoundedRect(_center.X - w / 2 - margin, _center.Y + bkr, w + margin * 2, bkh, margin);
        g.SetColor(_theme.TextColor);
        g.DrawString(valueText, _center.X - w / 2, _center.Y + bkr + margin);
      }
    }

    private PointF ScreenPointForScreenAngle(float r, double screenAngle)
    {
      var dx = r * (float)Math.Cos(screenAngle);
      var dy = r * (float)Math.Sin(screenAngle);
      return new PointF(_center.X + dx, _center.Y + dy);
    }

    /// <summary>
    /// 2π/30, i.e. 12° on either side of the arrow's direction.
    /// </summary>
    private const float HalfArrowAngle = (float)(2 * Math.PI / 30);
  }
}
