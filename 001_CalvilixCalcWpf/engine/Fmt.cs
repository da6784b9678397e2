using System.Globalization;

namespace Calvilix.Calc;

/// <summary>
/// The one formatter of results: decimals in the SETUP's format, and the exact forms. Minus signs
/// are U+2212 and exponents read "×10^", so the panel's COPY can turn them back into "E".
/// </summary>
internal static class Fmt
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // |v| rounded to n significant digits: the digits and the decimal exponent.
    // 0.012345 with n = 10 gives ("1234500000", −2).
    private static (string D, int X) Digits(double v, int n)
    {
        string s = Math.Abs(v).ToString("E" + (n - 1), Inv);
        int e = s.IndexOf('E');
        return (s[..e].Replace(".", ""), int.Parse(s[(e + 1)..], Inv));
    }

    // The digits read as D × 10^(x − e), that is with the point moved for an exponent of e.
    // Digits 1234500000 with x = 4: e = 3 gives "12.345", e = 0 "12345", e = 6 "0.012345".
    private static string Place(string d, int x, int e, bool trim)
    {
        int k = x - e + 1;                  // digits before the point
        string s = k <= 0 ? "0." + new string('0', -k) + d
            : k >= d.Length ? d + new string('0', k - d.Length) : d[..k] + "." + d[k..];
        return trim && s.Contains('.') ? s.TrimEnd('0').TrimEnd('.') : s;
    }

    private static string Pow(int e) => "×10^" + (e < 0 ? "−" : "") + Math.Abs(e);

    private static string Signed(double v, string s, Setup setup)
        => (v < 0 ? "−" : "") + (setup.Comma ? s.Replace('.', ',') : s);

    /// <summary>
    /// Norm 1: 10 significant digits, scientific below 0.01 or from 10^10; Norm 2 the same but
    /// scientific only below 10^−9. Fix n: n decimals. Sci n: n significant digits (0 means 10).
    /// </summary>
    public static string Dec(double v, Setup s)
    {
        if (s.Format == "Fix" && Math.Abs(v) < 1e10)
        {
            string f = Fixed(Math.Abs(v), s);
            return Signed(f.Any(c => c is >= '1' and <= '9') ? v : 0, f, s);
        }
        if (v == 0) return "0";
        if (s.Format == "Sci")
        {
            var (d, x) = Digits(v, s.Digits == 0 ? 10 : s.Digits);
            return Signed(v, Place(d, x, x, false) + Pow(x), s);
        }
        var (m, e) = Digits(v, 10);
        bool sci = e >= 10 || e < (s.Format == "Norm" && s.Digits == 2 ? -9 : -2);
        return Signed(v, sci ? Place(m, e, e, true) + Pow(e) : Place(m, e, 0, true), s);
    }

    // n decimals, halves away from zero: 2.345 with Fix 2 gives "2.35"
    private static string Fixed(double a, Setup s) => Math.Round(a, s.Digits, MidpointRounding.AwayFromZero).ToString("F" + s.Digits, Inv);

    /// <summary>ENG: the exponent on a multiple of 3, moved up 3 for each step (down for each
    /// negative one). 12345 gives "12.345×10^3", one step up "0.012345×10^6". The digits follow
    /// the setting, as the result did: under Fix 2 "12.35×10^3", under Sci 3 "12.3×10^3".</summary>
    public static string Eng(double v, int step, Setup s)
    {
        if (v == 0) return "0";
        var (d, x) = Digits(v, s.Format == "Sci" && s.Digits > 0 ? s.Digits : s.Format == "Fix" ? 15 : 10);
        int e = (int)Math.Floor(x / 3.0) * 3 + 3 * step;
        string m = Place(d, x, e, s.Format != "Sci");
        return Signed(v, (s.Format == "Fix" ? Fixed(double.Parse(m, Inv), s) : m) + Pow(e), s);
    }

    /// <summary>The value rounded as the display shows it (Rnd).</summary>
    public static double Round(double v, Setup s) => s.Format switch
    {
        "Fix" => Math.Round(v, s.Digits, MidpointRounding.AwayFromZero),
        "Sci" => double.Parse(v.ToString("E" + ((s.Digits == 0 ? 10 : s.Digits) - 1), Inv), Inv),
        _ => double.Parse(v.ToString("E9", Inv), Inv),
    };

    /// <summary>Degrees, minutes and seconds: 1.5 gives "1°30′0″".</summary>
    public static string Dms(double v, Setup s)
    {
        double t = Math.Round(Math.Abs(v) * 3600, 2);
        double d = Math.Floor(t / 3600), m = Math.Floor((t - d * 3600) / 60), sec = Math.Round(t - d * 3600 - m * 60, 2);
        return Signed(v, d.ToString(Inv) + "°" + m.ToString(Inv) + "′" + sec.ToString(Inv) + "″", s);
    }

    /// <summary>Prime factors of a whole number from 1 to 10^10 − 1: 120 gives "2³×3×5"; else null.</summary>
    public static string? Factors(double v)
    {
        if (v < 1 || v >= 1e10 || v != Math.Floor(v)) return null;
        long n = (long)v;
        var parts = new List<string>();
        for (long p = 2; p * p <= n; p++)
        {
            int k = 0;
            while (n % p == 0) { n /= p; k++; }
            if (k > 0) parts.Add(p + (k > 1 ? string.Concat(k.ToString().Select(c => "⁰¹²³⁴⁵⁶⁷⁸⁹"[c - '0'])) : ""));
        }
        if (n > 1 || parts.Count == 0) parts.Add(n.ToString());
        return string.Join("×", parts);
    }

    /// <summary>
    /// The exact form of a value that is not whole, or null: a fraction "1/3" (mixed "1 2/3"),
    /// a multiple of π "2π/3", a surd "2√2" or "√2/2", or "(1+√5)/2". The value comes from a
    /// double, so a form counts only when it matches to within rounding error, 10^−14 of the
    /// value, and its numbers stay small: a value such as 0.6826894921 matches none.
    /// </summary>
    public static string? Exact(double v, bool mixed)
    {
        double a = Math.Abs(v);
        if (a >= 1e10 || Math.Abs(v - Math.Round(v)) < 1e-9 * Math.Max(1, a)) return null;
        string sign = v < 0 ? "−" : "";
        if (Rat(a) is var (p, q))
            return sign + (mixed && p > q ? p / q + " " + p % q + "/" + q : p + "/" + q);
        if (Rat(a / Math.PI) is var (pp, pq) && pq <= 100 && pp <= 1000)
            return sign + (pp == 1 ? "" : pp.ToString()) + "π" + (pq > 1 ? "/" + pq : "");
        if (Rat(a * a) is var (sp, sq) && sp * sq < 1_000_000)
        {
            // √(p/q) = √(p·q)/q, with the square part of p·q taken out of the root
            long n = sp * sq, k = 1;
            for (long f = 2; f * f <= n; f++)
                while (n % (f * f) == 0) { n /= f * f; k *= f; }
            long g = Gcd(k, sq);
            k /= g; sq /= g;
            return sign + (k == 1 ? "" : k.ToString()) + "√" + n + (sq > 1 ? "/" + sq : "");
        }
        // (a+b√c)/d: for each small c, d and b, the rest v·d − b√c must be a whole number
        foreach (int c in new[] { 2, 3, 5, 6, 7, 10, 11, 13, 14, 15, 17, 19, 21, 22, 23, 26, 29, 30 })
            for (int d = 1; d <= 24; d++)
                for (int b = -24; b <= 24; b++)
                {
                    double r = v * d - b * Math.Sqrt(c), w = Math.Round(r);
                    if (b == 0 || w == 0 || Math.Abs(r - w) > 1e-11 * Math.Max(1, Math.Abs(r)) || Gcd(Gcd((long)Math.Abs(w), Math.Abs(b)), d) != 1) continue;
                    string num = ((long)w).ToString().Replace('-', '−') + (b < 0 ? "−" : "+") + (Math.Abs(b) == 1 ? "" : Math.Abs(b).ToString()) + "√" + c;
                    return d == 1 ? num : "(" + num + ")/" + d;
                }
        return null;
    }

    // The fraction p/q equal to a > 0 to within 10^−14 of a, with at most 10 digits in all,
    // from the convergents of its continued fraction.
    private static (long P, long Q)? Rat(double a)
    {
        long p0 = 0, q0 = 1, p1 = 1, q1 = 0;
        double r = a;
        for (int i = 0; i < 40 && r < 1e10; i++)
        {
            long f = (long)Math.Floor(r), p = f * p1 + p0, q = f * q1 + q0;
            if (p.ToString().Length + q.ToString().Length > 10) return null;
            if (Math.Abs(a - (double)p / q) <= 1e-14 * a) return (p, q);
            (p0, q0, p1, q1) = (p1, q1, p, q);
            if (r == f) return null;
            r = 1 / (r - f);
        }
        return null;
    }

    public static long Gcd(long a, long b) => b == 0 ? a : Gcd(b, a % b);
}
