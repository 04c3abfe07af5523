using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Circuit
{
	/// <summary>
	/// A formula of time t and of element values, such as "2*sin(2*pi*60*t)" or "R1.I * 1k".
	/// Numbers take an SI prefix (k, M, m, u, ...) and may end in a unit (V, A, W, Ω, F, H, Hz,
	/// s); operators are + - * / ^ and parentheses. An element is referred to by its name, alone
	/// (its first scope value) or followed by "." and the name of one of its info lines ("R1.Vd").
	/// </summary>
	public abstract class Expression
	{
		public abstract double Eval(double t);

		/// <summary>
		/// True when the formula reads a value of elm.
		/// </summary>
		public abstract bool Uses(CircuitElm elm);

		/// <summary>
		/// Returns null when the text is not a valid formula. Numbers are read in format.
		/// </summary>
		public static Expression Parse(string text, IEnumerable<CircuitElm> elements, IFormatProvider format)
		{
			if (string.IsNullOrWhiteSpace(text))
				return null;
			try {
				var p = new Parser(text.Trim(), elements, format);
				var e = p.ParseAll();
				// A lone element value stays itself, so callers can tell which value it is.
				if (e.Value != null)
					return e.Value;
				return new ParsedExpression(p.Text, e);
			}
			catch (FormatException) {
				return null;
			}
		}

		class ParsedExpression : Expression
		{
			readonly string _text;
			readonly Node _root;
			public ParsedExpression(string text, Node root)
			{
				_text = text;
				_root = root;
			}
			public override double Eval(double t)
			{
				return _root.Eval(t);
			}
			public override bool Uses(CircuitElm elm)
			{
				return _root.Uses(elm);
			}
			public override string ToString()
			{
				return _text;
			}
		}

		class Node : Expression
		{
			public Func<double, double> F;
			public Node[] Args = new Node[0];
			public ElementValueExpression Value;
			public override double Eval(double t)
			{
				return F(t);
			}
			public override bool Uses(CircuitElm elm)
			{
				return (Value != null && Value.Element == elm) || Args.Any(a => a.Uses(elm));
			}
		}

		static readonly Dictionary<string, Func<double, double>> Functions = new Dictionary<string, Func<double, double>>(StringComparer.OrdinalIgnoreCase) {
			{ "sin", Math.Sin }, { "cos", Math.Cos }, { "tan", Math.Tan },
			{ "asin", Math.Asin }, { "acos", Math.Acos }, { "atan", Math.Atan },
			{ "sinh", Math.Sinh }, { "cosh", Math.Cosh }, { "tanh", Math.Tanh },
			{ "exp", Math.Exp }, { "log", Math.Log }, { "log10", Math.Log10 }, { "sqrt", Math.Sqrt },
			{ "abs", Math.Abs }, { "floor", Math.Floor }, { "ceil", Math.Ceiling },
			{ "round", Math.Round }, { "sign", x => Math.Sign(x) },
		};

		static readonly string[] Units = { "Hz", "V", "A", "W", "Ω", "F", "H", "s" };

		/// <summary>
		/// Recursive descent: sum := product (('+'|'-') product)*, product := unary (('*'|'/')
		/// unary)*, unary := ('-'|'+') unary | power, power := primary ('^' unary)?, so -2^2 = -4
		/// and 2^3^2 = 512.
		/// </summary>
		class Parser
		{
			public readonly string Text;
			readonly List<CircuitElm> _elements;
			readonly string _decimal;
			readonly IFormatProvider _format;
			int _pos;

			public Parser(string text, IEnumerable<CircuitElm> elements, IFormatProvider format)
			{
				Text = text;
				_format = format ?? CultureInfo.InvariantCulture;
				_decimal = NumberFormatInfo.GetInstance(_format).NumberDecimalSeparator;
				// Longest names first, so "R10" wins over "R1".
				_elements = elements == null ? new List<CircuitElm>() :
					elements.Where(e => !string.IsNullOrWhiteSpace(e.Name)).OrderByDescending(e => e.Name.Trim().Length).ToList();
			}

			public Node ParseAll()
			{
				var e = Sum();
				SkipWhite();
				if (_pos < Text.Length)
					throw Error();
				return e;
			}

			FormatException Error()
			{
				return new FormatException("Unexpected text at " + _pos + " in " + Text);
			}

			void SkipWhite()
			{
				while (_pos < Text.Length && char.IsWhiteSpace(Text[_pos]))
					_pos++;
			}

			bool Accept(char c)
			{
				SkipWhite();
				if (_pos < Text.Length && Text[_pos] == c) {
					_pos++;
					return true;
				}
				return false;
			}

			static Node Op(Node a, Node b, Func<double, double, double> op)
			{
				Func<double, double> fa = a.F, fb = b.F;
				return new Node { F = t => op(fa(t), fb(t)), Args = new[] { a, b } };
			}

			Node Sum()
			{
				var e = Product();
				for (;;) {
					if (Accept('+'))
						e = Op(e, Product(), (x, y) => x + y);
					else if (Accept('-'))
						e = Op(e, Product(), (x, y) => x - y);
					else
						return e;
				}
			}

			Node Product()
			{
				var e = Unary();
				for (;;) {
					if (Accept('*'))
						e = Op(e, Unary(), (x, y) => x * y);
					else if (Accept('/'))
						e = Op(e, Unary(), (x, y) => x / y);
					else
						return e;
				}
			}

			Node Unary()
			{
				if (Accept('-')) {
					var a = Unary();
					var fa = a.F;
					return new Node { F = t => -fa(t), Args = new[] { a } };
				}
				if (Accept('+'))
					return Unary();
				var b = Primary();
				if (Accept('^'))
					b = Op(b, Unary(), Math.Pow);
				return b;
			}

			Node Primary()
			{
				SkipWhite();
				if (_pos >= Text.Length)
					throw Error();
				var c = Text[_pos];
				if (Accept('(')) {
					var e = Sum();
					if (!Accept(')'))
						throw Error();
					return e;
				}
				if (char.IsDigit(c) || string.CompareOrdinal(Text, _pos, _decimal, 0, _decimal.Length) == 0)
					return Number();
				var ev = ElementValue();
				if (ev != null)
					return new Node { F = t => ev.Eval(t), Value = ev };
				if (!char.IsLetter(c))
					throw Error();
				var start = _pos;
				while (_pos < Text.Length && (char.IsLetterOrDigit(Text[_pos]) || Text[_pos] == '_'))
					_pos++;
				var name = Text.Substring(start, _pos - start);
				Func<double, double> f;
				if (Functions.TryGetValue(name, out f)) {
					if (!Accept('('))
						throw Error();
					var a = Sum();
					if (!Accept(')'))
						throw Error();
					var fa = a.F;
					return new Node { F = t => f(fa(t)), Args = new[] { a } };
				}
				switch (name.ToLowerInvariant()) {
				case "t":
					return new Node { F = t => t };
				case "pi":
					return new Node { F = t => Math.PI };
				case "e":
					return new Node { F = t => Math.E };
				}
				throw Error();
			}

			Node Number()
			{
				var start = _pos;
				while (_pos < Text.Length && char.IsDigit(Text[_pos]))
					_pos++;
				if (string.CompareOrdinal(Text, _pos, _decimal, 0, _decimal.Length) == 0) {
					_pos += _decimal.Length;
					while (_pos < Text.Length && char.IsDigit(Text[_pos]))
						_pos++;
				}
				var mantissa = Text.Substring(start, _pos - start);
				var exponent = 0;
				// An exponent needs digits, so a lone "E" stays the exa prefix.
				if (_pos < Text.Length && (Text[_pos] == 'e' || Text[_pos] == 'E')) {
					var p = _pos + 1;
					if (p < Text.Length && (Text[p] == '+' || Text[p] == '-'))
						p++;
					if (p < Text.Length && char.IsDigit(Text[p])) {
						while (p < Text.Length && char.IsDigit(Text[p]))
							p++;
						if (!int.TryParse(Text.Substring(_pos + 1, p - _pos - 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent))
							throw Error();
						_pos = p;
					}
				}
				if (_pos < Text.Length && !IsUnitAt(_pos)) {
					var pc = Text[_pos] == 'µ' ? "u" : Text[_pos].ToString();
					var scale = Evaluator.Scales.FirstOrDefault(s => s.Prefix == pc && s.Prefix.Length > 0);
					if (scale != null) {
						// Added to the exponent, so 10u is exactly 1e-5.
						exponent += (int)Math.Round(Math.Log10(scale.Scale));
						_pos++;
					}
				}
				double v;
				if (!double.TryParse(mantissa + "E" + exponent.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, _format, out v))
					throw Error();
				if (_pos < Text.Length && IsUnitAt(_pos))
					_pos += Units.First(u => string.CompareOrdinal(Text, _pos, u, 0, u.Length) == 0).Length;
				// Anything else glued to the number, as in "2t", is an error rather than a unit.
				if (_pos < Text.Length && (char.IsLetterOrDigit(Text[_pos]) || Text[_pos] == '_'))
					throw Error();
				return new Node { F = t => v };
			}

			bool IsUnitAt(int pos)
			{
				foreach (var u in Units) {
					if (string.CompareOrdinal(Text, pos, u, 0, u.Length) == 0) {
						var end = pos + u.Length;
						if (end >= Text.Length || !(char.IsLetterOrDigit(Text[end]) || Text[end] == '_'))
							return true;
					}
				}
				return false;
			}

			/// <summary>
			/// An element name (case ignored, spaces allowed) not followed by more of a word, then
			/// optionally "." and an info line name or a scope value index.
			/// </summary>
			ElementValueExpression ElementValue()
			{
				foreach (var elm in _elements) {
					var name = elm.Name.Trim();
					if (!MatchWord(_pos, name))
						continue;
					_pos += name.Length;
					var labels = ElementValueExpression.GetValueNames(elm);
					if (_pos + 1 < Text.Length && Text[_pos] == '.') {
						var p = _pos + 1;
						if (char.IsDigit(Text[p])) {
							var s = p;
							while (p < Text.Length && char.IsDigit(Text[p]))
								p++;
							int index;
							if (!int.TryParse(Text.Substring(s, p - s), NumberStyles.None, CultureInfo.InvariantCulture, out index) || !elm.CanScope(index))
								throw Error();
							_pos = p;
							return new ElementValueExpression(elm, index);
						}
						var best = -1;
						for (var i = 0; i < labels.Length; i++) {
							if (labels[i] != null && elm.CanScope(i) && MatchWord(p, labels[i]) && (best < 0 || labels[i].Length > labels[best].Length))
								best = i;
						}
						if (best < 0)
							throw Error();
						_pos = p + labels[best].Length;
						return new ElementValueExpression(elm, best);
					}
					for (var i = 0; i < labels.Length; i++) {
						if (elm.CanScope(i))
							return new ElementValueExpression(elm, i);
					}
					throw Error();
				}
				return null;
			}

			bool MatchWord(int pos, string word)
			{
				if (word.Length == 0 || string.Compare(Text, pos, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0)
					return false;
				var end = pos + word.Length;
				return end >= Text.Length || !(char.IsLetterOrDigit(Text[end]) || Text[end] == '_');
			}
		}
	}

	/// <summary>
	/// One scope value of an element: getScopeValue(ValueIndex), the quantity on info line
	/// ValueIndex.
	/// </summary>
	public class ElementValueExpression : Expression
	{
		public ElementValueExpression(CircuitElm element, int valueIndex)
		{
			Element = element;
			ValueIndex = valueIndex;
		}

		public CircuitElm Element { get; private set; }
		public int ValueIndex { get; private set; }

		public override double Eval(double t)
		{
			return Element.getScopeValue(ValueIndex);
		}

		public override bool Uses(CircuitElm elm)
		{
			return Element == elm;
		}

		/// <summary>
		/// The names of the element's info lines, the text before the last '=' as the meter
		/// shows them; null for lines without one.
		/// </summary>
		public static string[] GetValueNames(CircuitElm elm)
		{
			var infos = new string[100];
			elm.getInfo(infos);
			var names = new string[infos.Length];
			for (var i = 0; i < infos.Length; i++) {
				var s = infos[i];
				var idx = s == null ? -1 : s.LastIndexOf('=');
				if (idx > 0)
					names[i] = s.Substring(0, idx).Trim();
			}
			return names;
		}

		/// <summary>
		/// Such as "R1.Vd"; an unnamed element shows its title.
		/// </summary>
		public override string ToString()
		{
			var name = Element.Title.Trim();
			var names = GetValueNames(Element);
			var value = ValueIndex >= 0 && ValueIndex < names.Length && !string.IsNullOrEmpty(names[ValueIndex]) ?
				names[ValueIndex] : ValueIndex.ToString(CultureInfo.InvariantCulture);
			return name + "." + value;
		}
	}
}
