/*
 * Compares two strings in natural order by walking both at once. When both sides are at a digit,
 * the whole digit runs are compared by value; any other characters are compared one by one,
 * ignoring case. The object overload turns anything that is not a string into null.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace GalroRa.WinMLib.Comparers
{
    /// <summary>
    /// Natural order of strings: runs of digits are compared by their value, so "COM2" comes
    /// before "COM10".
    /// </summary>
    public class NumericComparer : IComparer, IComparer<string>
    {
        public int Compare(object x, object y)
        {
            return Compare(x as string, y as string);
        }

        public int Compare(string x, string y)
        {
            if (x == null || y == null)
            {
                // Null sorts before any string, and two nulls are equal.
                return string.CompareOrdinal(x, y);
            }

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;

                    // Leading zeros are dropped, so "007" and "7" compare equal and the walk goes
                    // on. Numbers of any length work, because nothing is parsed.
                    string nx = x.Substring(si, i - si).TrimStart('0');
                    string ny = y.Substring(sj, j - sj).TrimStart('0');
                    // Without leading zeros the longer run is the larger number.
                    int result = nx.Length != ny.Length ? nx.Length.CompareTo(ny.Length) : string.CompareOrdinal(nx, ny);
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    // Case-insensitive, so "com2" and "COM2" compare equal.
                    int result = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (result != 0)
                    {
                        return result;
                    }
                    i++;
                    j++;
                }
            }

            // When one string runs out, the one with characters left is greater. For example,
            // "COM1" against "COM1a" gives 0 against 1, so the result is -1.
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
