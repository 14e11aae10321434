using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

namespace IxleVik.ErPort
{
    /// <summary>
    /// Float/integer formatting and numeric-parsing helpers that reproduce Python's, so the
    /// ported scripts emit the same data-file lines.
    /// 
    /// Python:  f"{v:.2f}"          → F(v, 2)
    ///          round(v, 2)         → Round(v, 2)                  (ties-to-EVEN, like Python)
    ///          round(v)            → RoundInt(v)
    ///          float("0.1")        → ParseFloat("0.1")
    /// </summary>
    public static class ErPy
    {
        /// <summary>
        /// Banker's rounding at `decimals` decimal places, computed EXACTLY: the double's own value
        /// (exact binary expansion: mantissa * 2^exponent) is scaled by 10^decimals and rounded to the
        /// nearest integer, ties to even.
        /// </summary>
        static BigInteger ScaledRound(double v, int decimals)
        {
            long bits = BitConverter.DoubleToInt64Bits(v);
            int exp = (int)((bits >> 52) & 0x7FF);
            long frac = bits & 0xFFFFFFFFFFFFFL;
            if (exp == 0 && frac == 0) return BigInteger.Zero;
            BigInteger mant;
            int e2;
            // Subnormals have no implicit leading 1 and a fixed exponent of -1074; normal values
            // add bit 52 and unbias by 1023 + 52 = 1075.
            if (exp == 0) { mant = frac; e2 = -1074; } else { mant = frac | 0x10000000000000L; e2 = exp - 1075; }
            // decimals must not be negative; BigInteger.Pow throws on a negative exponent.
            BigInteger num = mant * BigInteger.Pow(10, decimals);
            if (e2 >= 0) return num << e2;       /* integer-valued: already exact */
            BigInteger den = BigInteger.One << (-e2);
            BigInteger q = BigInteger.DivRem(num, den, out BigInteger r);
            int cmp = (r * 2).CompareTo(den);
            // The remainder is exact, so only true binary ties go to even; 2.675 is stored just
            // below the half and gives 267 at two places.
            if (cmp > 0 || (cmp == 0 && !q.IsEven)) q += BigInteger.One;   /* nearest, ties to even */
            return q;
        }

        /// <summary>Match Python's f"{v:.Ndf}"</summary>
        public static string F(double v, int decimals)
        {
            if (double.IsNaN(v)) return "nan";
            if (double.IsInfinity(v)) return v > 0 ? "inf" : "-inf";
            // The sign bit is read rather than v < 0, so -0.0 and values that round to zero keep
            // the minus: F(-0.001, 2) is "-0.00", as in Python.
            bool neg = BitConverter.DoubleToInt64Bits(v) < 0;
            double a = Math.Abs(v);
            BigInteger q = ScaledRound(a, decimals);
            string s = q.ToString();
            if (decimals > 0)
            {
                // Pads so a digit stays before the point: q = 5 with two decimals becomes "005",
                // then "0.05".
                if (s.Length <= decimals) s = new string('0', decimals + 1 - s.Length) + s;
                s = s.Substring(0, s.Length - decimals) + "." + s.Substring(s.Length - decimals);
            }
            return neg ? "-" + s : s;
        }

        /// <summary>Match Python's round(v, decimals) (banker's rounding), computed from the double's
        /// exact binary value.</summary>
        public static double Round(double v, int decimals)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return v;
            BigInteger q = ScaledRound(Math.Abs(v), decimals);
            double r = (double)q / Math.Pow(10, decimals);
            // The sign-bit test keeps -0.0 and negative results that round to zero as -0.0.
            return (v < 0 || BitConverter.DoubleToInt64Bits(v) < 0) ? -r : r;
        }

        /// <summary>Match Python's round(v) → int (banker's rounding)</summary>
        public static long RoundInt(double v) => (long)Math.Round(v, MidpointRounding.ToEven);

        /// <summary>Decimal parse of a plain "[-]digits[.digits]" token: the digits are read as an
        /// integer and divided by the power of ten of the fraction length.</summary>
        public static double ParseFloat(string s)
        {
            bool neg = s.StartsWith("-");
            if (neg) s = s.Substring(1);
            int dot = s.IndexOf('.');
            string di = dot < 0 ? s : s.Remove(dot, 1);
            int frac = dot < 0 ? 0 : s.Length - dot - 1;
            // Non-digit text, an exponent or an empty token throws here. "12.50" gives 1250 / 10^2
            // = 12.5.
            BigInteger i = BigInteger.Parse(di);
            double r = frac == 0 ? (double)i : (double)i / Math.Pow(10, frac);
            return neg ? -r : r;   /* "-0.0" -> -0.0 */
        }

        /// <summary>Python floor division //</summary>
        public static long FloorDiv(long a, long b)
        {
            long q = a / b;
            // Truncation is moved down one when signs differ and the remainder is nonzero: -7 / 2
            // gives -3, then -4. b = 0 throws.
            if ((a % b != 0) && ((a < 0) ^ (b < 0))) q--;
            return q;
        }

        /// <summary>Python float ** float</summary>
        public static double Pow(double x, double y) => Math.Pow(x, y);

        /// <summary>Bool formatting: "true" / "false"</summary>
        public static string Bool(bool b) => b ? "true" : "false";

        /// <summary>Compare two (x,y) pairs the way Python's sorted() does (lexicographic tuple
        /// compare, shorter tuple first on a common prefix).</summary>
        public static int Cmp(double[] a, double[] b)
        {
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                // double.CompareTo orders NaN before every number and equal to itself.
                int c = a[i].CompareTo(b[i]);
                if (c != 0) return c;
            }
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>sorted() of a list (stable); each item a {x,y} pair.</summary>
        public static List<double[]> Sorted(IEnumerable<double[]> items)
        {
            var list = new List<double[]>(items);
            /* .NET Sort is not stable: sort an index permutation with the original position as tie-break,
               exactly like Python's stable sorted() */
            var idx = new List<int>();
            for (int i = 0; i < list.Count; i++) idx.Add(i);
            // The original index breaks ties, which makes the result stable.
            idx.Sort((x, y) => { int c = Cmp(list[x], list[y]); return c != 0 ? c : x.CompareTo(y); });
            var res = new List<double[]>(list.Count);
            foreach (int i in idx) res.Add(list[i]);
            return res;
        }

        /// <summary>", ".join() the way Python does</summary>
        public static string Join(IEnumerable<string> parts) => string.Join(", ", parts);

        public static StringBuilder Sb() => new StringBuilder();
    }
}
