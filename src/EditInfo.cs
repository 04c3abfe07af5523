/*
 * Describes one editable property: its name, owning circuit and element, and either a numeric
 * value or a text, file, choice or checkbox editor. The editor kind depends on which of textf,
 * FilePicker, Choice and checkbox is set, checked in that order; with none set the property is
 * numeric. Numeric values are clamped on every assignment, and text assigned through ValueText is
 * parsed as an expression before it is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Circuit
{
  public class TextField
  {
    public TextField(string txt)
    {
      Text = txt;
      IsMultiline = false;
    }

    public String Text { get; set; }
    public bool IsMultiline { get; set; }
  }

  public class FilePicker
  {
    public FilePicker(string filePath, params string[] filters)
    {
      FilePath = filePath;
      // The filters are copied into a new list; the first one is shown as the valid-values hint.
      FileTypeFilter = new List<string>(filters);
    }
    public String FilePath { get; set; }
    public List<string> FileTypeFilter { get; private set; }
    public bool Refresh { get; set; }
  }

  public class Choice
  {
    private List<string> _items = new List<string>();
    public Choice()
    {
    }
    public Choice(params string[] items)
    {
      _items.AddRange(items);
    }
    public IList<string> Items { get { return _items; } }
    public bool CanAdd { get; set; }
    public string SelectedItem
    {
      get
      {
        // An index outside the list, including −1, reads as an empty string.
        return (0 <= SelectedIndex && SelectedIndex < _items.Count) ? _items[SelectedIndex] : "";
      }
      set
      {
        // IndexOf gives −1 for an item not in the list, which makes SelectedItem read as empty.
        SelectedIndex = _items.IndexOf(value);
      }
    }
    public int SelectedIndex { get; set; }
    public void Add(string item)
    {
      _items.Add(item);
    }

    public void AddRange(IEnumerable<string> items)
    {
      _items.AddRange(items);
    }

    public void Sort()
    {
      _items.Sort();
    }
  }

  public class EditInfo
  {
    public readonly bool IsFixedRange;
    public readonly double FixedMin, FixedMax, FixedIncrement;
    public TextField textf;
    public Choice Choice;
    public readonly CheckBox checkbox;
    public Action Action;
    public FilePicker FilePicker;
    public String Link;
    private double _value;
    private bool _isPercentage;

    public EditInfo(String n) : this(n, 0, 0, 0, 0) { }
    public EditInfo(String n, double val) : this(n, val, 0, 0, 0) { }
    public EditInfo(String n, bool check) : this(n, 0, 0, 0, 0) { checkbox = new CheckBox(check); }
    public EditInfo(String n, String text) : this(n, 0, 0, 0, 0) { textf = new TextField(text); }    

    public EditInfo(String name, double val, double mn, double mx, double inc)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");
      Name = name;
      Section = "";
      IsPhysical = true;
      // Equal min and max mean no fixed range; a range starting at or above zero also marks the
      // value as positive.
      if (mn == mx)
      {
        IsFixedRange = false;
      }
      else
      {
        FixedMin = mn;
        FixedMax = mx;
        FixedIncrement = inc;
        IsFixedRange = true;
        if (FixedMin >= 0)
          IsPositive = true;
      }
      // Assigned last so the range and IsPositive set above already clamp it.
      Value = val;
    }

    public String Name { get; set; }
    public int ValueIndex { get; set; }
    public IEditable Circuit { get; set; }
    public CircuitElm Element { get; set; }
    public String Section { get; set; }
    public bool NeedsNewDialog { get; set; }
    public bool IsPositive { get; set; }
    public bool IsIntegral { get; set; }

    public bool IsPercentage
    {
      get
      {
        return _isPercentage;
      }
      set
      {
        _isPercentage = value;
        // Percentages are stored as non-negative fractions and are not integral; a later
        // assignment to IsIntegral or IsPositive still takes effect.
        if (_isPercentage)
        {
          IsIntegral = false;
          IsPositive = true;
        }
      }
    }

    public double Value
    {
      get
      {
        return _value;
      }
      set
      {
        var v = value;
        // A fixed range clamps to FixedMin..FixedMax, e.g. 12 in 0..10 becomes 10; otherwise
        // positive values are floored at 0, e.g. −3 becomes 0.
        if (IsFixedRange)
        {
          v = Math.Min(v, FixedMax);
          v = Math.Max(v, FixedMin);
        }
        else if (IsPositive)
        {
          v = Math.Max(0, v);
        }
        _value = v;
      }
    }

    public int IntegralValue
    {
      get
      {
        // Adds 0.5 and truncates toward zero: 2.5 gives 3, but −2.7 gives −2.
        return (int)(Value + 0.5);
      }
    }

    public String ValueText
    {
      get
      {
        if (textf != null)
        {
          return textf.Text;
        }
        else if (FilePicker != null)
        {
          return FilePicker.FilePath;
        }
        else if (Choice != null)
        {
          return Choice.SelectedItem;
        }
        else if (checkbox != null)
        {
          return (!checkbox.Checked) ? "No" : "Yes";
        }
        else if (IsIntegral)
        {
          return IntegralValue.ToString();
        }
        else if (IsPercentage)
        {
          // Shown as a percentage with one to three decimals, e.g. 0.125 gives "12.5".
          return (Value*100).ToString("0.0##");
        }
        else
        {
          return Evaluator.PrintString(Value);
        }
      }
      set
      {
        // The text is evaluated as an expression in the current culture; on failure Value keeps
        // its old value, but a text field still receives the raw text. Percentage input is divided
        // by 100, e.g. 12.5 stores 0.125.
        var eval = new Evaluator(System.Globalization.CultureInfo.CurrentCulture);
        var result = eval.Eval(value);
        if (result.Success)
        {
          var v = result.Value;
          if (IsPercentage)
          {
            v = v / 100.0;
          }
          Value = v;
        }
        if (textf != null)
        {
          textf.Text = value;
        }
      }
    }

    public bool IsPhysical { get; set; }

    public String ValidValuesText
    {
      get
      {
        if (textf != null)
        {
          return "";
        }
        else if (FilePicker != null)
        {
          return (FilePicker.FileTypeFilter.Count > 0 ? FilePicker.FileTypeFilter.First() : "");
        }
        else if (Choice != null)
        {
          return string.Join(", ", Choice.Items.ToArray());
        }
        else if (checkbox != null)
        {
          return "Yes/No";
        }
        var s = "";
        // Numeric properties are described as integer or real, followed by the range when it is
        // fixed, e.g. "ℝ: 0 to 10".
        if (IsIntegral)
        {
          s = "ℤ";
        }
        else
        {
          s = "ℝ";
        }
        if (IsFixedRange)
        {
          s += String.Format(": {0} to {1}", FixedMin, FixedMax);
        }
        return s;
      }
    }
  }
}
