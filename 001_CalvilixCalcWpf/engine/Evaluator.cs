namespace Calvilix.Calc;

/// <summary>
/// The one parser and evaluator for both display modes. MthIO's templates are flattened into
/// the same tokens that LineIO types ("√(", "^(", "⌟" …, see <see cref="Layout.Forms"/>), so one
/// grammar reads both. Parsing yields closures, so ∫, d/dx, Σ, Π, lim and SOLVE can evaluate
/// a body again for each X.
///   statement: sum ["=" sum] ["→V" | "M+" | "M−"]
///   sum: product {(+|−) product}          product: comb {(×|÷|nothing) comb}
///   comb: unary {(nPr|nCr) unary}          unary: "(−)" unary {!} | frac
///   frac: power ["⌟" power ["⌟" power]]    power: value {postfix: ² ³ ⁻¹ ! % ^( ˣ√( ° ʳ ᵍ ▶}
/// So (−)2² is −4, (−)1! is (−1)!, 1⌟2⌟3 is 1 2/3, and 2π multiplies without a sign.
/// </summary>
internal sealed class Evaluator
{
    internal sealed class Error(string message, LayoutRow row, int index) : Exception(message)
    {
        public readonly LayoutRow Row = row;
        public readonly int Index = index;
    }

    public const string MathError = "Math ERROR", SyntaxError = "Syntax ERROR";

    private readonly Calculator c;
    private readonly List<Layout.Entry> t;
    private readonly LayoutRow top;
    private int i;

    private Evaluator(Calculator calc, LayoutRow row)
    {
        c = calc; top = row; t = Layout.Flatten(row);
    }

    /// <summary>The statements of a line, split at ":"; with <paramref name="equation"/> a
    /// statement L=R gives L−R (SOLVE), else "=" is a syntax error.</summary>
    public static List<Func<double>> Parse(Calculator calc, LayoutRow row, bool equation)
    {
        var p = new Evaluator(calc, row);
        var list = new List<Func<double>>();
        do list.Add(p.Statement(equation)); while (p.Eat(":"));
        if (p.i < p.t.Count) throw p.Err(SyntaxError);
        return list;
    }

    private string? Next => i < t.Count ? t[i].Tok!.Name : null;
    private bool Eat(string name) { if (Next != name) return false; i++; return true; }
    private Error Err(string m) => i < t.Count ? new Error(m, t[i].Row, t[i].Index) : new Error(m, top, top.Items.Count);
    private static Error Err(string m, Layout.Entry e) => new(m, e.Row, e.Index);

    // Domain errors come back from Math as NaN or ±∞: any such value, or one of 10^100 or more,
    // is a Math ERROR at the token that made it.
    private static double Chk(double v, Layout.Entry e)
        => double.IsNaN(v) || Math.Abs(v) >= 1e100 ? throw Err(MathError, e) : v;

    private Func<double> Bin(Func<double> a, Func<double> b, Func<double, double, double> op, Layout.Entry e)
        => () => Chk(op(a(), b()), e);

    private Func<double> Statement(bool equation)
    {
        var f = Sum();
        if (Next == "=")
        {
            if (!equation) throw Err(SyntaxError);
            i++;
            var (l, r) = (f, Sum());
            f = () => l() - r();
        }
        if (Next is "M+" or "M−" || Next?[0] == '→')
        {
            string to = Next!;
            var v = f;
            i++;
            f = () => c.Store(to, v());
        }
        return f;
    }

    private Func<double> Sum()
    {
        var f = Product();
        while (Next is "+" or "−")
        {
            var e = t[i++];
            var (a, b) = (f, Product());
            f = e.Tok!.Name == "+" ? Bin(a, b, (x, y) => x + y, e) : Bin(a, b, (x, y) => x - y, e);
        }
        return f;
    }

    private Func<double> Product()
    {
        var f = Comb();
        while (true)
        {
            if (Next is "×" or "÷")
            {
                var e = t[i++];
                var (a, b) = (f, Comb());
                f = e.Tok!.Name == "×" ? Bin(a, b, (x, y) => x * y, e) : Bin(a, b, (x, y) => x / y, e);
            }
            else if (StartsValue())
            {
                var e = t[i];
                var (a, b) = (f, Comb());
                f = Bin(a, b, (x, y) => x * y, e);
            }
            else return f;
        }
    }

    private bool StartsValue()
    {
        if (i >= t.Count) return false;
        var tok = t[i].Tok!;
        string n = tok.Name;
        return tok.Value != null || n == "(" || Layout.IsNumeral(n) || n is "ᴇ" or "π" or "e" or "Ans" or "PreAns" or "Ran#"
            || Calculator.IsVar(n) || Funcs.ContainsKey(n) || Calculus.Contains(n);
    }

    private Func<double> Comb()
    {
        var f = Unary();
        while (Next is "nPr" or "nCr")
        {
            var e = t[i++];
            bool perm = e.Tok!.Name == "nPr";
            var (a, b) = (f, Unary());
            f = Bin(a, b, (n, r) => Choose(n, r, perm), e);
        }
        return f;
    }

    // x! takes the sign before its number, so (−)1 x! is (−1)!, a Math ERROR, while powers bind
    // tighter than the sign: (−)2 x² is −4.
    private int signs;

    private Func<double> Unary()
    {
        if (!Eat("neg")) return Frac();
        signs++;
        var a = Unary();
        signs--;
        Func<double> f = () => -a();
        while (Next == "!")
        {
            var (e, g) = (t[i++], f);
            f = () => Chk(Factorial(g()), e);
        }
        return f;
    }

    private Func<double> Frac()
    {
        var f = Power();
        if (Next != "⌟") return f;
        var e = t[i++];
        var b = Power();
        if (!Eat("⌟")) return Bin(f, b, (x, y) => x / y, e);
        var (w, d) = (f, Power());
        return () => Chk(w() + b() / d(), e);
    }

    private Func<double> Power()
    {
        var f = Value();
        while (i < t.Count)
        {
            var e = t[i];
            var tok = e.Tok!;
            var a = f;
            switch (tok.Name)
            {
                case "²": f = () => Chk(Math.Pow(a(), 2), e); break;
                case "³": f = () => Chk(Math.Pow(a(), 3), e); break;
                case "⁻¹": f = () => Chk(1 / a(), e); break;
                case "!" when signs > 0: return f;
                case "!": f = () => Chk(Factorial(a()), e); break;
                case "%": f = () => a() / 100; break;
                case "^": i++; f = Bin(a, Group(), Pow, e); continue;
                case "ˣ√": i++; f = Bin(a, Group(), (k, x) => Pow(x, 1 / k), e); continue;
                case "deg": case "rad": case "grad":
                    // a value in the marked unit, in the current one: 30° is π/6 in Rad, 100ᵍ is 90° in Deg
                    double from = Calculator.Turn(tok.Name[0] == 'g' ? 'G' : char.ToUpperInvariant(tok.Name[0]));
                    f = () => a() * Calculator.Turn(c.Setup.Angle) / from;
                    break;
                case "dms":
                    // 1°30°0°: the numbers after the first mark count in minutes, then seconds
                    c.DmsTyped = true;
                    i++;
                    var m = DmsPart();
                    var s = m == null ? null : DmsPart();
                    f = () => a() + (m?.Invoke() ?? 0) / 60 + (s?.Invoke() ?? 0) / 3600;
                    continue;
                default:
                    if (tok.Factor == 0) return f;
                    f = () => { c.Inexact = true; return a() * tok.Factor + tok.Offset; };
                    break;
            }
            i++;
        }
        return f;
    }

    private Func<double>? DmsPart()
    {
        int start = i;
        if (Next is not { } n || !Layout.IsNumeral(n)) return null;
        var v = Number();
        if (Eat("dms")) return v;
        i = start;
        return null;
    }

    // The rest of a bracket that a token opened: its expression, then ")" unless the line ends.
    private Func<double> Group()
    {
        var f = Sum();
        Close();
        return f;
    }

    // A function's arguments, split at ",", then ")".
    private List<Func<double>> Args()
    {
        var args = new List<Func<double>>();
        do args.Add(Sum()); while (Eat(","));
        Close();
        return args;
    }

    private void Close()
    {
        if (!Eat(")") && i < t.Count) throw Err(SyntaxError);
    }

    private Func<double> Value()
    {
        if (i >= t.Count) throw Err(SyntaxError);
        var e = t[i];
        var tok = e.Tok!;
        string n = tok.Name;
        if (Layout.IsNumeral(n) || n == "ᴇ") return Number();
        i++;
        // constants and conversions are measured values: their results stay decimal
        if (tok.Value is { } k) return () => { c.Inexact = true; return k; };
        if (Calculator.IsVar(n)) return () => c.Vars[n];
        switch (n)
        {
            case "(": return Group();
            case "π": return () => Math.PI;
            case "e": return () => Math.E;
            case "Ans": return () => c.Ans;
            case "PreAns": return () => c.PreAns;
            case "Ran#": return () => { c.Inexact = true; return Random.Shared.Next(1000) / 1000.0; };
        }
        if (Calculus.Contains(n)) return CalculusCall(e);
        if (!Funcs.TryGetValue(n, out var fn)) { i--; throw Err(SyntaxError); }
        var args = Args();
        if (args.Count < fn.Min || args.Count > fn.Max) throw Err(SyntaxError, e);
        return () => Chk(fn.F(c, args.Select(a => a()).ToArray()), e);
    }

    // Digits with one point, then ᴇ, a sign and the exponent's digits: "9ᴇ20", "1.5ᴇ−3", "ᴇ3" (1000).
    private Func<double> Number()
    {
        var e = t[i];
        string s = "";
        while (Next is { } n && Layout.IsNumeral(n)) s += t[i++].Tok!.Name;
        if (s.Count(ch => ch == '.') > 1) throw Err(SyntaxError, e);
        if (s == "") s = "1";
        if (Eat("ᴇ"))
        {
            s += "E";
            if (Next is "−" or "neg") { i++; s += "-"; }
            int digits = 0;
            while (Next is { } n && n != "." && Layout.IsNumeral(n)) { s += n; i++; digits++; }
            if (digits == 0) throw Err(SyntaxError);
        }
        if (s == "." || s.StartsWith(".E")) throw Err(SyntaxError, e);
        double v = Chk(double.Parse(s, System.Globalization.CultureInfo.InvariantCulture), e);
        return () => v;
    }

    private static readonly HashSet<string> Calculus = new() { "∫", "d/dx", "Σ", "Π", "lim" };

    // ∫(f,a,b), d/dx(f,x), Σ(f,a,b), Π(f,a,b), lim(f,x): f is evaluated again for each X.
    private Func<double> CalculusCall(Layout.Entry e)
    {
        string n = e.Tok!.Name;
        var args = Args();
        if (args.Count != (n is "d/dx" or "lim" ? 2 : 3)) throw Err(SyntaxError, e);
        var body = args[0];
        return () =>
        {
            double a = args[1](), b = args.Count > 2 ? args[2]() : 0, old = c.Vars["X"];
            double f(double x) { c.Vars["X"] = x; return body(); }
            try
            {
                if (n is "Σ" or "Π") return Chk(Series(f, a, b, n == "Σ"), e);
                c.Inexact = true;
                return Chk(n == "∫" ? Integral(f, a, b) : n == "d/dx" ? Derivative(f, a) : Limit(f, a), e);
            }
            finally { c.Vars["X"] = old; }
        };
    }

    private static double Series(Func<double, double> f, double a, double b, bool sum)
    {
        if (a != Math.Floor(a) || b != Math.Floor(b) || b < a || b - a > 1e6) return double.NaN;
        double r = sum ? 0 : 1;
        for (double x = a; x <= b; x++) r = sum ? r + f(x) : r * f(x);
        return r;
    }

    // Adaptive Simpson: a piece is split again until its two halves agree with it.
    private static double Integral(Func<double, double> f, double a, double b)
    {
        double fa = f(a), fb = f(b), fm = f((a + b) / 2);
        return Simpson(f, a, b, fa, fm, fb, (b - a) / 6 * (fa + 4 * fm + fb), 1e-12, 18);
    }

    private static double Simpson(Func<double, double> f, double a, double b, double fa, double fm, double fb, double whole, double eps, int depth)
    {
        double m = (a + b) / 2, lm = f((a + m) / 2), rm = f((m + b) / 2);
        double left = (m - a) / 6 * (fa + 4 * lm + fm), right = (b - m) / 6 * (fm + 4 * rm + fb);
        if (depth <= 0 || Math.Abs(left + right - whole) <= 15 * eps * Math.Max(1, Math.Abs(whole)))
            return left + right + (left + right - whole) / 15;
        return Simpson(f, a, m, fa, lm, fm, left, eps / 2, depth - 1) + Simpson(f, m, b, fm, rm, fb, right, eps / 2, depth - 1);
    }

    // Five-point central difference, accurate to h⁴. f must have a value at x itself: d/dx 1/X
    // at 0 is a Math ERROR, not the slope between its two sides. Near 0 a curve such as 1/X bends
    // within a step of 10⁻³, or √X at 0.0001 has no value a step away, while a smaller step rounds
    // more where f is large beside its slope (cos X at 0.0001). So the steps go by tenths from
    // 10⁻³·max(1,|x|) down to 10⁻³·|x|, and the one that agrees best with a tenth of it wins.
    private static double Derivative(Func<double, double> f, double x)
    {
        f(x);
        double slope(double h)
        {
            try { return (f(x - 2 * h) - 8 * f(x - h) + 8 * f(x + h) - f(x + 2 * h)) / (12 * h); }
            catch (Error) { return double.NaN; }
        }
        double top = 1e-3 * Math.Max(1, Math.Abs(x)), low = x == 0 ? top : 1e-3 * Math.Abs(x);
        double best = double.NaN, miss = double.PositiveInfinity, v = slope(top);
        for (double h = top; h >= low * 0.999; h /= 10)
        {
            double next = slope(h / 10), m = Math.Abs(v - next);
            if (m < miss) (best, miss) = (v, m);
            v = next;
        }
        return best;
    }

    // The mean of both sides near x, extrapolated to h = 0; f(x) itself may be undefined, as
    // (X²−1)÷(X−1) is at 1. The step is 10⁻⁴ of |x| (of 1 at 0), so that it stays small beside
    // a point near 0: lim 1/X at 0.01 steps by 10⁻⁶. Each side, extrapolated alone from d, d/2
    // and d/4 past its slope and its bend (the terms in d and d², which for e^(20X) at 1 are
    // large), must settle on that value, or there is no limit: 1/X at 0 runs to +∞ on the right
    // and −∞ on the left, 1/X² grows as h shrinks.
    private static double Limit(Func<double, double> f, double x)
    {
        double h = 1e-4 * (x == 0 ? 1 : Math.Abs(x));
        double g(double d) => (f(x + d) + f(x - d)) / 2;
        double side(double d) => (8 * f(x + d / 4) - 6 * f(x + d / 2) + f(x + d)) / 3;
        double v = (4 * g(h / 2) - g(h)) / 3;
        return new[] { h, h / 2, -h, -h / 2 }.All(d => Math.Abs(side(d) - v) <= 1e-6 * Math.Max(1, Math.Abs(v))) ? v : double.NaN;
    }

    public static double Pow(double x, double y)
    {
        if (x == 0 && y <= 0) return double.NaN;
        if (x >= 0 || y == Math.Floor(y)) return Math.Pow(x, y);
        // a negative base takes only odd roots: (−8)^(1/3) is −2
        double k = Math.Round(1 / y);
        return Math.Abs(1 / y - k) < 1e-9 && k % 2 != 0 ? -Math.Pow(-x, y) : double.NaN;
    }

    private static bool Whole(double x) => x == Math.Floor(x) && Math.Abs(x) < 1e15;

    private static double Factorial(double n)
    {
        if (!Whole(n) || n < 0 || n > 69) return double.NaN;
        double r = 1;
        for (int k = 2; k <= n; k++) r *= k;
        return r;
    }

    private static double Choose(double n, double r, bool perm)
    {
        if (!Whole(n) || !Whole(r) || r < 0 || r > n || n >= 1e10) return double.NaN;
        double p = 1;
        for (int k = 0; k < r; k++) p = perm ? p * (n - k) : p * (n - k) / (k + 1);
        return Math.Round(p);
    }

    private static double Gcd(double a, double b)
        => Whole(a) && Whole(b) ? Fmt.Gcd((long)Math.Abs(a), (long)Math.Abs(b)) : double.NaN;

    // erf by its series e^−x²·Σ 2ⁿx^(2n+1)/(1·3·…·(2n+1)), whose terms are all positive.
    private static double Erf(double x)
    {
        if (Math.Abs(x) > 6) return Math.Sign(x);
        double term = x, sum = x;
        for (int n = 1; Math.Abs(term) > 1e-17 * Math.Abs(sum); n++) sum += term *= 2 * x * x / (2 * n + 1);
        return 2 / Math.Sqrt(Math.PI) * Math.Exp(-x * x) * sum;
    }

    private static double Binom(double x, double n, double p)
        => !Whole(x) || !Whole(n) || x < 0 || x > n || p < 0 || p > 1 ? double.NaN
            : Choose(n, x, false) * Math.Pow(p, x) * Math.Pow(1 - p, n - x);

    // e^−λ·λ^x/x! in logs, so that neither λ^x nor x! overflows: PoissonPD(70,70) is 0.04762599172.
    private static double Poisson(double x, double l)
        => !Whole(x) || x < 0 || l <= 0 ? double.NaN : Math.Exp(-l + x * Math.Log(l) - LogFactorial(x));

    // ln x!: summed below 20, above by Stirling's series, whose error there is under 10^−12
    private static double LogFactorial(double x) => x < 20 ? Enumerable.Range(2, Math.Max(0, (int)x - 1)).Sum(k => Math.Log(k))
        : x * Math.Log(x) - x + Math.Log(2 * Math.PI * x) / 2 + 1 / (12 * x) - 1 / (360 * x * x * x) + 1 / (1260 * Math.Pow(x, 5));

    private static double Cumulative(double x, Func<double, double> pd)
    {
        if (!Whole(x) || x < 0) return double.NaN;
        double s = 0;
        for (int k = 0; k <= x; k++) s += pd(k);
        return s;
    }

    // σx (less = 0) and sx (less = 1)
    private static double Dev(double[] a, int less)
    {
        double mean = a.Average();
        return a.Length - less < 1 ? double.NaN : Math.Sqrt(a.Sum(x => (x - mean) * (x - mean)) / (a.Length - less));
    }

    private static double Median(double[] a)
    {
        var s = a.OrderBy(x => x).ToArray();
        return (s[(s.Length - 1) / 2] + s[s.Length / 2]) / 2;
    }

    private static double Inexact(Calculator c, double v) { c.Inexact = true; return v; }

    // A function token's name, its least and most arguments, and its value.
    private static readonly Dictionary<string, (int Min, int Max, Func<Calculator, double[], double> F)> Funcs = new()
    {
        ["sin"] = (1, 1, (c, a) => c.Trig(a[0], 0)), ["cos"] = (1, 1, (c, a) => c.Trig(a[0], 1)),
        ["tan"] = (1, 1, (c, a) => c.Trig(a[0], 2)), ["cot"] = (1, 1, (c, a) => 1 / c.Trig(a[0], 2)),
        ["sin⁻¹"] = (1, 1, (c, a) => c.FromRad(Math.Asin(a[0]))), ["cos⁻¹"] = (1, 1, (c, a) => c.FromRad(Math.Acos(a[0]))),
        ["tan⁻¹"] = (1, 1, (c, a) => c.FromRad(Math.Atan(a[0]))), ["cot⁻¹"] = (1, 1, (c, a) => c.FromRad(Math.PI / 2 - Math.Atan(a[0]))),
        ["sinh"] = (1, 1, (c, a) => Math.Sinh(a[0])), ["cosh"] = (1, 1, (c, a) => Math.Cosh(a[0])),
        ["tanh"] = (1, 1, (c, a) => Math.Tanh(a[0])), ["sinh⁻¹"] = (1, 1, (c, a) => Math.Asinh(a[0])),
        ["cosh⁻¹"] = (1, 1, (c, a) => Math.Acosh(a[0])), ["tanh⁻¹"] = (1, 1, (c, a) => Math.Atanh(a[0])),
        ["log"] = (1, 2, (c, a) => a.Length == 1 ? Math.Log10(a[0]) : a[0] <= 0 ? double.NaN : Math.Log(a[1]) / Math.Log(a[0])),
        ["ln"] = (1, 1, (c, a) => Math.Log(a[0])), ["10^"] = (1, 1, (c, a) => Math.Pow(10, a[0])),
        ["e^"] = (1, 1, (c, a) => Math.Exp(a[0])), ["√"] = (1, 1, (c, a) => Math.Sqrt(a[0])),
        ["∛"] = (1, 1, (c, a) => Math.Cbrt(a[0])), ["Abs"] = (1, 1, (c, a) => Math.Abs(a[0])),
        ["Ceil"] = (1, 1, (c, a) => Math.Ceiling(a[0])), ["Floor"] = (1, 1, (c, a) => Math.Floor(a[0])),
        ["GCD"] = (2, 2, (c, a) => Gcd(a[0], a[1])), ["LCM"] = (2, 2, (c, a) => a[0] * a[1] == 0 ? 0 : Math.Abs(a[0] * a[1]) / Gcd(a[0], a[1])),
        ["mod"] = (2, 2, (c, a) => a[0] - a[1] * Math.Floor(a[0] / a[1])), ["Rnd"] = (1, 1, (c, a) => Fmt.Round(a[0], c.Setup)),
        ["RanInt#"] = (2, 2, (c, a) => Whole(a[0]) && Whole(a[1]) && a[0] <= a[1] ? Inexact(c, Math.Floor(a[0] + Random.Shared.NextDouble() * (a[1] - a[0] + 1))) : double.NaN),
        ["Pol"] = (2, 2, (c, a) => c.Pair("r", Math.Sqrt(a[0] * a[0] + a[1] * a[1]), "θ", c.FromRad(Math.Atan2(a[1], a[0])))),
        ["Rec"] = (2, 2, (c, a) => c.Pair("X", a[0] * c.Trig(a[1], 1), "Y", a[0] * c.Trig(a[1], 0))),
        ["Mean"] = (1, 99, (c, a) => a.Average()), ["σx"] = (1, 99, (c, a) => Dev(a, 0)), ["sx"] = (1, 99, (c, a) => Dev(a, 1)),
        ["Σx"] = (1, 99, (c, a) => a.Sum()), ["Σx²"] = (1, 99, (c, a) => a.Sum(x => x * x)),
        ["Median"] = (1, 99, (c, a) => Median(a)), ["Min"] = (1, 99, (c, a) => a.Min()), ["Max"] = (1, 99, (c, a) => a.Max()),
        ["NormPD"] = (3, 3, (c, a) => a[2] <= 0 ? double.NaN : Inexact(c, Math.Exp(-Math.Pow((a[0] - a[1]) / a[2], 2) / 2) / (a[2] * Math.Sqrt(2 * Math.PI)))),
        ["NormCD"] = (4, 4, (c, a) => a[3] <= 0 ? double.NaN : Inexact(c, (Erf((a[1] - a[2]) / a[3] / Math.Sqrt(2)) - Erf((a[0] - a[2]) / a[3] / Math.Sqrt(2))) / 2)),
        ["BinomPD"] = (3, 3, (c, a) => Binom(a[0], a[1], a[2])),
        ["BinomCD"] = (3, 3, (c, a) => Binom(a[0], a[1], a[2]) is double.NaN ? double.NaN : Cumulative(a[0], k => Binom(k, a[1], a[2]))),
        ["PoissonPD"] = (2, 2, (c, a) => Inexact(c, Poisson(a[0], a[1]))),
        ["PoissonCD"] = (2, 2, (c, a) => a[1] <= 0 ? double.NaN : Inexact(c, Cumulative(a[0], k => Poisson(k, a[1])))),
    };
}
