using System;
using System.Globalization;


namespace Circuit
{
    #region StringTokenizer

    /// <summary>
    /// Splits up a given string into tokens. </summary>
    /// <remarks>
    /// Tokens are separated by whitespace.
    /// </remarks>
    public class StringTokenizer
    {
        #region Fields

        private string _str;
        private int _pos;
        IFormatProvider _format;

        #endregion


        #region Constructors
        public StringTokenizer(string s)
            : this(s, System.Globalization.CultureInfo.InvariantCulture)
        {
        }

        /// <summary>
        /// Leading whitespace is skipped here, so a whitespace-only string has no tokens.
        /// </summary>
        public StringTokenizer(string s, IFormatProvider format)
        {
            _format = format;
            _pos = 0;
            _str = s ?? "";
            SkipWhite();
        }
        public StringTokenizer()
            : this("")
        {
        }
        #endregion


        #region " Methods "
        #region Tokenizer's implementation

        void SkipWhite()
        {
            while (_pos < _str.Length && char.IsWhiteSpace(_str[_pos]))
                _pos++;
        }



        /// <summary>
        /// Since _pos always rests on non-whitespace or the end, this is true only while a real
        /// token remains.
        /// </summary>
        public bool hasMoreTokens()
        {
            return _pos < _str.Length;
        }
        #endregion

        /// <summary>
        /// def is returned once the input is exhausted.
        /// </summary>
        public string NextToken(string def)
        {
            var t = nextToken();
            return string.IsNullOrEmpty(t) ? def : t;
        }

        #region NextToken

        public string nextToken()
        {
            if (_pos >= _str.Length)
                return "";
            // _pos is already on a non-whitespace character, so the scan starts one past it.
            int endpos = _pos + 1;
            while (endpos < _str.Length && !char.IsWhiteSpace(_str[endpos]))
                endpos++;
            string ret = _str.Substring(_pos, endpos - _pos);
            _pos = endpos;
            SkipWhite();
            return ret;
        }
        #endregion

        #region #nextDouble
        /// <summary>
        /// Returns the next token in the string: NUMBER overload
        /// </summary>
        /// <returns></returns>
        public double nextDouble()
        {
            // Throws on an empty or invalid token. NextDouble returns defaultValue instead. Either way
            // the token is consumed.
            string s = nextToken();
            return double.Parse(s, _format);
        }

        public double NextDouble(double defaultValue)
        {
            string s = nextToken();
            double x;
            return double.TryParse(s,
                System.Globalization.NumberStyles.AllowExponent |
                    System.Globalization.NumberStyles.Float,
                    _format, out x) ? x : defaultValue;
        }
        #endregion

        #region NextInt
        /// <summary>
        /// Returns the next token in the string: NUMBER overload
        /// </summary>
        /// <returns></returns>
        public int nextInt()
        {
            // Throws on an empty or invalid token. NextInt returns defaultValue instead. Either way
            // the token is consumed.
            string s = nextToken();
            return int.Parse(s, _format);
        }

        public int NextInt(int defaultValue)
        {
            string s = nextToken();
            int i;
            return int.TryParse(s,
                    System.Globalization.NumberStyles.AllowLeadingSign |
                    System.Globalization.NumberStyles.Integer |
                    System.Globalization.NumberStyles.AllowLeadingWhite |
                    System.Globalization.NumberStyles.AllowTrailingWhite,
                    _format, out i) ? i : defaultValue;
        }
        #endregion

        #region nextLong
        /// <summary>
        /// Returns the next token in the string: Long.
        /// </summary>
        /// <returns>Next token in the string</returns>
        public long nextLong()
        {
            // Throws on an empty or invalid token, and the token is consumed.
            var s = nextToken();
            return long.Parse(s, _format);
        }
        #endregion
        #endregion
    }

    #endregion
}
