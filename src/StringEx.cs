/*
 * Trimmed treats null or empty as an empty string and trims anything else; GenerateRandomString
 * builds n lowercase letters drawn from r.
 */
using System;

namespace Circuit
{
    public static class StringEx
    {
        public static string Trimmed(this string s){
            return string.IsNullOrEmpty(s) ? "" : s.Trim();
        }
        public static string GenerateRandomString(int n, Random r){
            var chars = new char[n];
            for (int i = 0; i < n; ++i) {
                chars[i] = (char)((r.Next() % 26) + 'a');
            }
            return new string(chars);
        }
    }
}
