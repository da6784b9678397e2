namespace Calvilix.Calc;

/// <summary>
/// The calculator behind the panel: keys in, what the display shows out. It edits one line (as
/// boxes, so that MthIO's templates nest; LineIO types the same line as flat tokens), evaluates
/// it with <see cref="Evaluator"/> and shows the result through <see cref="Fmt"/>. Menus, the
/// CALC and SOLVE prompts and the EQN table borrow the same line editor.
/// </summary>
public sealed class Calculator
{
    public Setup Setup { get; private set; } = new();

    // memory: the variables A–F, X, Y, M, and the last two answers
    internal readonly Dictionary<string, double> Vars = "ABCDEFXYM".ToDictionary(v => v.ToString(), _ => 0.0);
    internal double Ans, PreAns;
    // set while a line evaluates: a step that gives no exact form (∫, NormCD …), a °′″ mark
    internal bool Inexact, DmsTyped;
    private string? pairText;

    // the line and its cursor; root is the row that keys edit: the line or a prompt's value
    private LayoutRow line = new(), root, cur;
    private int pos;
    private bool overwrite;

    private bool shift, alpha, off;
    private string? waitVar, menu, appAction;

    // the result on show: its value and how it is shown (exact, dec, dms, eng, fact)
    private bool shown;
    private double resValue;
    private bool resExactOk, flip;
    private string resView = "dec";
    private string? resText, solveLR, error;
    private int engStep;
    private LayoutRow errRow;
    private int errIdx;

    private sealed record Past(LayoutRow Row, string Input, string Result, double Value, bool ExactOk, string View, string? Text, string? SolveLR);
    private readonly List<Past> history = new();
    private int histPos = -1;

    // CALC and SOLVE: the variables still to ask for
    private List<string>? promptVars;
    private int promptIdx;
    private bool solving;

    // EQN: the coefficients (a row an equation), the selected cell, the solution on show
    private double[,]? eqn;
    private int eqnRow, eqnCol, eqnShow;
    private double[]? eqnX;
    private bool eqnSwitched;

    public Calculator()
    {
        root = cur = errRow = line;
    }

    private static readonly Dictionary<string, string[]> Menus = new()
    {
        ["MODE"] = new[] { "1:COMP", "2:EQN" },
        ["EQN"] = new[] { "1:anX+bnY=cn", "2:anX+bnY+cnZ=dn" },
        ["SETUP"] = new[] { "1:MthIO", "2:LineIO", "3:Deg", "4:Rad", "5:Gra", "6:Fix", "7:Sci", "8:Norm" },
        ["SETUP2"] = new[] { "1:a b/c", "2:d/c", "3:Dot", "4:Comma" },
        ["Fix"] = new[] { "Fix 0~9?" }, ["Sci"] = new[] { "Sci 0~9?" }, ["Norm"] = new[] { "Norm 1~2?" },
        ["CLR"] = new[] { "1:Setup", "2:Memory", "3:All" },
        ["hyp"] = new[] { "1:sinh", "2:cosh", "3:tanh", "4:sinh⁻¹", "5:cosh⁻¹", "6:tanh⁻¹", "7:cot", "8:cot⁻¹" },
        ["DRG▶"] = new[] { "1:°", "2:ʳ", "3:ᵍ" },
        ["CONST"] = new[] { "CONST", "Pick a constant?" }, ["CONV"] = new[] { "CONV", "Pick a conversion?" },
    };

    private static readonly Dictionary<string, string> AppActions = new()
    {
        ["COPY"] = "COPY", ["PASTE"] = "PASTE", ["HELP"] = "HELP", ["History"] = "HISTORY", ["STAT"] = "STAT", ["DISTR"] = "DISTR",
    };

    // What a print types: the token's text and name (null: its text without "("), and in MthIO
    // the template that it inserts instead.
    private static readonly Dictionary<string, (string Text, string? Name, string? Tpl)> Typed = MakeTyped();

    private static Dictionary<string, (string, string?, string?)> MakeTyped()
    {
        var d = new Dictionary<string, (string, string?, string?)>
        {
            ["(−)"] = ("−", "neg", null), ["×10ˣ"] = ("ᴇ", null, null), ["x!"] = ("!", null, null),
            ["nPr"] = ("P", "nPr", null), ["nCr"] = ("C", "nCr", null), ["RanInt"] = ("RanInt#(", null, null),
            ["°′″"] = ("°", "dms", null), ["°"] = ("°", "deg", null), ["ʳ"] = ("ʳ", "rad", null), ["ᵍ"] = ("ᵍ", "grad", null),
            ["x²"] = ("²", null, "pow"), ["x³"] = ("³", null, "pow"), ["x⁻¹"] = ("⁻¹", null, "pow"), ["xʸ"] = ("^(", null, "pow"),
            ["√x"] = ("√(", null, "sqrt"), ["∛x"] = ("∛(", null, null), ["ʸ√x"] = ("ˣ√(", null, "root"),
            ["10ˣ"] = ("10^(", null, "pow10"), ["eˣ"] = ("e^(", null, "exp"), ["logₐb"] = ("log(", null, "logab"),
            ["a⁄b"] = ("⌟", null, "frac"), ["ab⁄c"] = ("⌟", null, "mixed"), ["∫dx"] = ("∫(", null, "integ"),
            ["d/dx"] = ("d/dx(", null, "deriv"), ["Σ"] = ("Σ(", null, "sigma"), ["Π"] = ("Π(", null, "prod"), ["lim"] = ("lim(", null, "lim"),
        };
        foreach (var s in "0 1 2 3 4 5 6 7 8 9 . + − × ÷ ( ) , : = % Ans PreAns π e Ran# A B C D E F X Y M".Split(' '))
            d[s] = (s, null, null);
        foreach (var f in "sin cos tan sin⁻¹ cos⁻¹ tan⁻¹ sinh cosh tanh sinh⁻¹ cosh⁻¹ tanh⁻¹ cot cot⁻¹ log ln Abs Pol Rec Rnd GCD LCM Ceil Floor mod".Split(' '))
            d[f] = (f + "(", null, null);
        return d;
    }

    // Prints that continue a result as Ans: "2 × 3 = + 1" is Ans+1.
    private static readonly HashSet<string> AnsOps = new() { "+", "−", "×", "÷", "x²", "x³", "x⁻¹", "xʸ", "x!", "%", "nPr", "nCr", "°", "ʳ", "ᵍ" };

    internal static bool IsVar(string n) => n.Length == 1 && "ABCDEFXYM".Contains(n[0]);

    private bool Linear => Setup.Display == SetupDisplay.LineIO || root != line || eqn != null;

    /// <summary>Presses the keys named by their main prints, separated by single spaces.</summary>
    public DisplayState Press(string labels)
    {
        var keys = labels.Split(' ').Select(l => Key.ByLabel(l) ?? throw new ArgumentException("No key has the label " + l, nameof(labels))).ToList();
        keys.ForEach(k => Press(k));
        return State();
    }

    public DisplayState Press(Key key)
    {
        appAction = null;
        if (key == Key.ON) { off = shift = alpha = false; menu = waitVar = null; Clear(); return State(); }
        if (off) return State();
        if (key == Key.SHIFT) { shift = !shift; alpha = false; return State(); }
        if (key == Key.ALPHA) { alpha = !alpha; shift = false; return State(); }
        string label = shift ? key.Shift : alpha ? key.Alpha : key.Main;
        if (menu != null) { shift = alpha = false; MenuKey(key.Main); return State(); }
        if (waitVar != null)
        {
            // STO or RCL, then the key that bears a variable's purple letter
            string w = waitVar;
            waitVar = null;
            shift = alpha = false;
            if (IsVar(key.Alpha) && w == "STO") Append("→" + key.Alpha);
            else if (IsVar(key.Alpha)) { Clear(); Put(new LayoutText(new Tok(key.Alpha))); Equals(false); }
            return State();
        }
        if (label.Length == 0) return State();   // no print of that colour: nothing happens
        shift = alpha = false;
        if (AppActions.TryGetValue(label, out var app)) appAction = app;
        else if (eqn != null) EqnKey(key, label);
        else Do(key, label);
        return State();
    }

    /// <summary>Inserts a pick (CONST, CONV, STAT, DISTR) at the cursor.</summary>
    public DisplayState InsertToken(Tok tok)
    {
        if (menu != null || error != null) return State();
        bool op = tok.Factor != 0;     // a conversion applies to a result as Ans
        if (shown) { Clear(); if (op) PutAns(); }
        Put(new LayoutText(tok));
        return State();
    }

    /// <summary>The calculations so far, oldest first, each { input, result }.</summary>
    public List<string[]> History() => history.Select(h => new[] { h.Input, h.Result }).ToList();

    private void Do(Key key, string label)
    {
        if (error != null) { ErrorKey(label); return; }
        if (promptVars != null && label is not ("AC" or "=" or "DEL" or "◀" or "▶") && !Typed.ContainsKey(label)) return;
        switch (label)
        {
            case "AC": Clear(); return;
            case "OFF": off = true; return;
            case "=" when key == Key.EQ: if (promptVars != null) PromptNext(); else Equals(false); return;
            case "≈": Equals(true); return;
            case "◀": case "▶": Move(label == "▶"); return;
            case "▲": case "▼": UpDown(label == "▲"); return;
            case "DEL": Delete(); return;
            case "INS": overwrite = !overwrite; return;
            case "MODE": case "SETUP": case "CLR": case "hyp": case "DRG▶": case "CONST": case "CONV": menu = label; return;
            case "STO": case "RCL": waitVar = label; return;
            case "CLRv": ClearVars(); return;
            case "CALC": case "SOLVE": StartPrompt(label == "SOLVE"); return;
            case "M+": case "M−": Append(label); return;
            case "S⇔D": case "a b/c⇔d/c": case "ENG": case "←": case "FACT": OnResult(label); return;
            case "°′″" when shown: OnResult(label); return;
        }
        Type(label);
    }

    // Only AC and the cursor leave an error: AC clears, ◀ ▶ go back to where the error is.
    private void ErrorKey(string label)
    {
        if (label == "AC") Clear();
        else if (label is "◀" or "▶") { error = null; cur = errRow; pos = errIdx; }
    }

    private void Type(string label)
    {
        if (!Typed.TryGetValue(label, out var what)) return;
        if (shown) { Clear(); if (AnsOps.Contains(label)) PutAns(); }
        if (Linear || what.Tpl == null) { Put(new LayoutText(new Tok(what.Text, what.Name))); return; }
        var t = new LayoutTemplate(what.Tpl);
        // x², x³ and x⁻¹ are xʸ with the exponent filled in; the cursor stays after them
        string? fixedExp = label switch { "x²" => "2", "x³" => "3", "x⁻¹" => "−1", _ => null };
        Put(t);
        if (fixedExp == null) { cur = t.Slots[0]; pos = 0; return; }
        foreach (char ch in fixedExp)
            t.Slots[0].Items.Add(new LayoutText(ch == '−' ? new Tok("−", "neg") : new Tok(ch.ToString())));
    }

    private void PutAns() => Put(new LayoutText(new Tok("Ans")));

    private void Put(LayoutBox box)
    {
        if (overwrite && Linear && pos < cur.Items.Count) cur.Items.RemoveAt(pos);
        cur.Items.Insert(pos++, box);
    }

    private void Clear()
    {
        line = root = cur = new LayoutRow();
        pos = 0;
        shown = false;
        error = solveLR = null;
        promptVars = null;
        histPos = -1;
    }

    // The template that holds a row as a slot, and where that template stands.
    private (LayoutRow Row, int Index, LayoutTemplate T, int Slot)? Parent(LayoutRow child) => Find(root, child);

    private static (LayoutRow, int, LayoutTemplate, int)? Find(LayoutRow row, LayoutRow child)
    {
        for (int i = 0; i < row.Items.Count; i++)
            if (row.Items[i] is LayoutTemplate t)
                for (int s = 0; s < t.Slots.Count; s++)
                    if (t.Slots[s] == child) return (row, i, t, s);
                    else if (Find(t.Slots[s], child) is { } found) return found;
        return null;
    }

    // ▶ enters a template's first slot, goes on to its next slot at a slot's end, and leaves it
    // after the last; ◀ does the same backwards. At either end of the line the cursor wraps.
    private void Move(bool right)
    {
        if (shown) { shown = false; root = cur = line; pos = right ? 0 : line.Items.Count; return; }
        if (right ? pos < cur.Items.Count : pos > 0)
        {
            if (cur.Items[right ? pos : pos - 1] is LayoutTemplate t)
            {
                cur = right ? t.Slots[0] : t.Slots[^1];
                pos = right ? 0 : cur.Items.Count;
            }
            else pos += right ? 1 : -1;
            return;
        }
        if (Parent(cur) is not { } p) { pos = right ? 0 : cur.Items.Count; return; }
        int next = p.Slot + (right ? 1 : -1);
        if (next >= 0 && next < p.T.Slots.Count) { cur = p.T.Slots[next]; pos = right ? 0 : cur.Items.Count; }
        else { cur = p.Row; pos = right ? p.Index + 1 : p.Index; }
    }

    // In a fraction ▲ ▼ move between numerator and denominator; on an empty line or a result
    // they browse the history.
    private void UpDown(bool up)
    {
        if (shown || (root == line && line.IsEmpty && promptVars == null)) { Browse(up); return; }
        for (var p = Parent(cur); p is { } f; p = Parent(f.Row))
        {
            if (f.T.Type is not ("frac" or "mixed")) continue;
            int den = f.T.Slots.Count - 1;
            if (up ? f.Slot == den : f.Slot == den - 1) { cur = f.T.Slots[up ? den - 1 : den]; pos = Math.Min(pos, cur.Items.Count); }
            return;
        }
    }

    private void Browse(bool up)
    {
        int p = (histPos < 0 ? history.Count : histPos) + (up ? -1 : 1);
        if (p < 0) return;
        if (p >= history.Count) { Clear(); return; }
        var h = history[p];
        Clear();
        line = root = cur = Copy(h.Row, false);
        pos = line.Items.Count;
        (resValue, resExactOk, resView, resText, solveLR, flip, engStep) = (h.Value, h.ExactOk, h.View, h.Text, h.SolveLR, false, 0);
        shown = true;
        histPos = p;
    }

    // DEL takes the item before the cursor (a template whole); at the start of a slot it takes
    // the template and leaves its slots' contents in its place. Overwrite takes the one at it.
    private void Delete()
    {
        if (shown) { Move(false); return; }
        if (overwrite && Linear && pos < cur.Items.Count) { cur.Items.RemoveAt(pos); return; }
        if (pos > 0) { cur.Items.RemoveAt(--pos); return; }
        if (Parent(cur) is not { } p) return;
        int offset = p.T.Slots.Take(p.Slot).Sum(s => s.Items.Count);
        p.Row.Items.RemoveAt(p.Index);
        p.Row.Items.InsertRange(p.Index, p.T.Slots.SelectMany(s => s.Items));
        cur = p.Row;
        pos = p.Index + offset;
    }

    // Evaluates a row's statements in turn; with answer, each value becomes Ans. An error is
    // put on show with its place, and gives null.
    private double? Run(LayoutRow row, bool answer)
    {
        Inexact = DmsTyped = false;
        pairText = null;
        try
        {
            double v = 0;
            foreach (var s in Evaluator.Parse(this, row, false))
            {
                v = s();
                if (answer) (PreAns, Ans) = (Ans, v);
            }
            return v;
        }
        catch (Evaluator.Error e) { Fail(e.Message, e.Row, e.Index); return null; }
    }

    private void Fail(string message, LayoutRow row, int index)
    {
        error = message;
        (errRow, errIdx) = (row, index);
        shown = false;
    }

    private void Equals(bool approx)
    {
        if (line.IsEmpty) return;
        root = line;
        if (Run(line, true) is not double v) return;
        resValue = v;
        resExactOk = !Inexact;
        (resText, solveLR) = (pairText, null);
        resView = approx ? "dec" : DmsTyped ? "dms" : Setup.Display == SetupDisplay.MthIO && resExactOk ? "exact" : "dec";
        Shown();
    }

    private void Shown()
    {
        shown = true;
        flip = false;
        engStep = 0;
        history.Add(new Past(Copy(line, false), Layout.Linear(line), ResultText(out _), resValue, resExactOk, resView, resText, solveLR));
        histPos = history.Count - 1;
    }

    // The result as shown; exact tells whether it is an exact form (found once: the search is not free).
    private string ResultText(out bool exact)
    {
        string? form = resText == null && resView == "exact" ? Fmt.Exact(resValue, Setup.Mixed ^ flip) : null;
        exact = form != null;
        return resText ?? form ?? ViewText();
    }

    private string ViewText() => resView switch
    {
        "dms" => Fmt.Dms(resValue, Setup),
        "eng" => Fmt.Eng(resValue, engStep, Setup),
        "fact" => Fmt.Factors(resValue) ?? "",
        _ => Fmt.Dec(resValue, Setup),
    };

    // The keys that act on a result; while editing they evaluate the line first.
    private void OnResult(string label)
    {
        if (!shown) Equals(false);
        if (!shown || resText != null) return;
        bool exact = resExactOk && Fmt.Exact(resValue, Setup.Mixed) != null;
        switch (label)
        {
            case "S⇔D": if (exact) resView = resView == "exact" ? "dec" : "exact"; break;
            case "a b/c⇔d/c": if (exact) { flip = !flip; resView = "exact"; } break;
            case "ENG": engStep = resView == "eng" ? engStep + 1 : 0; resView = "eng"; break;
            case "←": engStep = resView == "eng" ? engStep - 1 : -1; resView = "eng"; break;
            case "°′″": resView = resView == "dms" ? "dec" : "dms"; break;
            case "FACT":
                if (Fmt.Factors(resValue) == null) Fail(Evaluator.MathError, line, line.Items.Count);
                else resView = resView == "fact" ? "dec" : "fact";
                break;
        }
    }

    // STO, M+ and M− end the line with their mark and evaluate it; after a result they act on Ans.
    private void Append(string mark)
    {
        if (shown || line.IsEmpty) { Clear(); PutAns(); }
        line.Items.Add(new LayoutText(new Tok(mark)));
        Equals(false);
    }

    private void ClearVars()
    {
        foreach (var v in Vars.Keys.ToList()) Vars[v] = 0;
    }

    internal double Store(string to, double v)
    {
        if (to == "M+") Vars["M"] += v;
        else if (to == "M−") Vars["M"] -= v;
        else Vars[to[1..]] = v;
        return v;
    }

    internal double Pair(string n1, double v1, string n2, double v2)
    {
        (Vars["X"], Vars["Y"]) = (v1, v2);
        pairText = n1 + "=" + Fmt.Dec(v1, Setup) + ", " + n2 + "=" + Fmt.Dec(v2, Setup);
        return v1;
    }

    // A turn in each unit: whole in degrees and grads, so a value there converts and reduces exactly.
    internal static double Turn(char angle) => angle == 'D' ? 360 : angle == 'G' ? 400 : 2 * Math.PI;

    internal static double Unit(char angle) => 2 * Math.PI / Turn(angle);

    internal double FromRad(double r) => r / Unit(Setup.Angle);

    /// <summary>sin, cos, tan (k = 0, 1, 2) in the current unit. Whole quarter turns are exact:
    /// sin 180° is 0 rather than 1.2×10^−16, and tan 90° has no value. Whole turns of degrees
    /// and grads go first, so cos 10^9° is cos 280°.</summary>
    internal double Trig(double x, int k)
    {
        if (Setup.Angle != 'R') x %= Turn(Setup.Angle);
        double q = Setup.Angle == 'D' ? x / 90 : Setup.Angle == 'G' ? x / 100 : x / (Math.PI / 2);
        if (q == Math.Floor(q) && Math.Abs(q) < 1e15)
        {
            int m = (int)((long)q % 4 + 4) % 4;
            double s = m == 1 ? 1 : m == 3 ? -1 : 0, c = m == 0 ? 1 : m == 2 ? -1 : 0;
            return k == 0 ? s : k == 1 ? c : s / c;
        }
        double r = x * Unit(Setup.Angle);
        return k == 0 ? Math.Sin(r) : k == 1 ? Math.Cos(r) : Math.Tan(r);
    }

    // CALC asks for each variable of the line in turn; SOLVE asks for X last, as its start value.
    private void StartPrompt(bool solve)
    {
        if (line.IsEmpty) return;
        var names = Layout.Flatten(line).Select(e => e.Tok!.Name).Where(IsVar).Distinct().ToList();
        if (solve) { names.Remove("X"); names.Add("X"); }
        if (names.Count == 0) { Equals(false); return; }
        (promptVars, promptIdx, solving) = (names, 0, solve);
        OpenPrompt();
    }

    private void OpenPrompt()
    {
        root = cur = new LayoutRow();
        pos = 0;
        shown = false;
        error = solveLR = null;
    }

    // = keeps the old value unless one was typed, then asks for the next; after the last, CALC
    // evaluates the line and SOLVE solves it.
    private void PromptNext()
    {
        if (!root.IsEmpty)
        {
            if (Run(root, false) is not double v) return;
            Vars[promptVars![promptIdx]] = v;
        }
        if (++promptIdx < promptVars!.Count) { OpenPrompt(); return; }
        promptVars = null;
        root = cur = line;
        pos = line.Items.Count;
        if (solving) Solve(); else Equals(false);
    }

    // Newton's method from X, on L−R (or on the line itself when it has no "=").
    private void Solve()
    {
        Func<double> f;
        try { f = Evaluator.Parse(this, line, true)[^1]; }
        catch (Evaluator.Error e) { Fail(e.Message, e.Row, e.Index); return; }
        double F(double x) { Vars["X"] = x; return f(); }
        double start = Vars["X"], r = start;
        bool found = false;
        try
        {
            for (int n = 0; n < 200 && !found; n++)
            {
                double fx = F(r), h = 1e-6 * Math.Max(1, Math.Abs(r));
                if (fx == 0) break;
                double next = r - fx / ((F(r + h) - F(r - h)) / (2 * h));
                if (!double.IsFinite(next)) { r = double.NaN; break; }
                found = Math.Abs(next - r) <= 1e-14 * Math.Max(1, Math.Abs(r));
                r = next;
            }
            found = double.IsFinite(r) && Math.Abs(F(r)) < 1e-9 * Math.Max(1, Math.Abs(r));
        }
        catch (Evaluator.Error) { found = false; }
        if (!found) { Vars["X"] = start; Fail(Evaluator.MathError, line, line.Items.Count); return; }
        double lr = F(r);
        (PreAns, Ans) = (Ans, r);
        (resValue, resExactOk, resView) = (r, false, "dec");
        resText = "X=" + Fmt.Dec(r, Setup);
        solveLR = "L−R=" + Fmt.Dec(Math.Abs(lr) < 1e-12 ? 0 : lr, Setup);
        Shown();
    }

    private void MenuKey(string m)
    {
        string kind = menu!;
        if (m == "AC") { menu = null; return; }
        if (kind == "SETUP" && m == "▼") { menu = "SETUP2"; return; }
        if (kind == "SETUP2" && m == "▲") { menu = "SETUP"; return; }
        if (!Layout.IsNumeral(m) || m == "." || kind is "CONST" or "CONV") return;
        int d = m[0] - '0';
        if (kind is "Fix" or "Sci" || kind == "Norm" && d is 1 or 2) { (Setup.Format, Setup.Digits, menu) = (kind, d, null); return; }
        if (d < 1 || d > Menus[kind].Length || kind == "Norm") return;
        menu = null;
        switch (kind)
        {
            case "MODE": if (d == 1) { eqn = null; Clear(); } else menu = "EQN"; break;
            case "EQN": (eqn, eqnRow, eqnCol, eqnX) = (new double[d + 1, d + 2], 0, 0, null); Clear(); break;
            case "SETUP":
                if (d <= 2) { Setup.Display = d == 1 ? SetupDisplay.MthIO : SetupDisplay.LineIO; Clear(); }
                else if (d <= 5) Setup.Angle = "DRG"[d - 3];
                else menu = Menus["SETUP"][d - 1][2..];
                break;
            case "SETUP2": if (d <= 2) Setup.Mixed = d == 1; else Setup.Comma = d == 4; break;
            case "CLR":
                if (d != 2) Setup = new Setup();
                if (d != 1) { ClearVars(); Ans = PreAns = 0; }
                if (d == 3) history.Clear();
                Clear();
                break;
            case "hyp": case "DRG▶": Type(Menus[kind][d - 1][2..]); break;
        }
    }

    // EQN: the table takes typed values, = stores one and moves on, = with nothing typed solves.
    private void EqnKey(Key key, string label)
    {
        int rows = eqn!.GetLength(0), cols = eqn.GetLength(1);
        if (error != null) { ErrorKey(label); return; }
        if (label == "MODE") { menu = label; return; }
        if (eqnX != null)
        {
            if (label == "AC") eqnX = null;
            else if (label is "▲" or "▼") (eqnShow, eqnSwitched) = (Math.Clamp(eqnShow + (label == "▼" ? 1 : -1), 0, rows - 1), false);
            else if (label == "S⇔D") eqnSwitched = !eqnSwitched;
            return;
        }
        switch (label)
        {
            case "=" when key == Key.EQ:
                if (line.IsEmpty) SolveEqn();
                else if (Commit()) (eqnRow, eqnCol) = eqnCol + 1 < cols ? (eqnRow, eqnCol + 1) : ((eqnRow + 1) % rows, 0);
                return;
            case "◀": case "▶": case "▲": case "▼":
                if (!line.IsEmpty && !Commit()) return;
                if (label is "◀" or "▶") eqnCol = Math.Clamp(eqnCol + (label == "▶" ? 1 : -1), 0, cols - 1);
                else eqnRow = Math.Clamp(eqnRow + (label == "▼" ? 1 : -1), 0, rows - 1);
                return;
            case "AC": Clear(); return;
            case "DEL": Delete(); return;
        }
        Type(label);
    }

    private bool Commit()
    {
        if (Run(line, false) is not double v) return false;
        eqn![eqnRow, eqnCol] = v;
        Clear();
        return true;
    }

    // Gauss–Jordan elimination with the largest pivot; a pivot that vanishes against the
    // coefficients' size means no single solution.
    private void SolveEqn()
    {
        var a = (double[,])eqn!.Clone();
        int n = a.GetLength(0);
        double size = a.Cast<double>().Where((_, k) => k % (n + 1) < n).Max(Math.Abs);
        for (int col = 0; col < n; col++)
        {
            int p = Enumerable.Range(col, n - col).MaxBy(r => Math.Abs(a[r, col]));
            if (Math.Abs(a[p, col]) <= 1e-12 * size) { Fail(Evaluator.MathError, line, 0); return; }
            for (int k = 0; k <= n; k++) (a[col, k], a[p, k]) = (a[p, k], a[col, k]);
            for (int r = 0; r < n; r++)
            {
                if (r == col) continue;
                double f = a[r, col] / a[col, col];
                for (int k = col; k <= n; k++) a[r, k] -= f * a[col, k];
            }
        }
        eqnX = Enumerable.Range(0, n).Select(r => a[r, n] / a[r, r]).ToArray();
        (eqnShow, eqnSwitched) = (0, false);
    }

    private LayoutRow Copy(LayoutRow row, bool cursor)
    {
        var r = new LayoutRow();
        foreach (var b in row.Items)
        {
            if (b is not LayoutTemplate t) { r.Items.Add(b); continue; }
            var c = new LayoutTemplate(t.Type);
            for (int s = 0; s < t.Slots.Count; s++) c.Slots[s] = Copy(t.Slots[s], cursor);
            r.Items.Add(c);
        }
        if (cursor && row == cur) r.Items.Insert(pos, new LayoutCursor());
        return r;
    }

    private List<string> Indicators()
    {
        var l = new List<string>();
        if (shift) l.Add("S");
        if (alpha) l.Add("A");
        if (Vars["M"] != 0) l.Add("M");
        if (waitVar != null) l.Add(waitVar);
        l.Add(Setup.Angle.ToString());
        if (Setup.Format != "Norm") l.Add(Setup.Format.ToUpperInvariant());
        if (Setup.Display == SetupDisplay.MthIO) l.Add("Math");
        return l;
    }

    // An EQN solution: exact where MthIO has a form for it; S⇔D switches, as for a result.
    private string Show(double v, out bool exact)
    {
        string? e = (Setup.Display == SetupDisplay.MthIO) != eqnSwitched ? Fmt.Exact(v, Setup.Mixed) : null;
        exact = e != null;
        return e ?? Fmt.Dec(v, Setup);
    }

    public DisplayState State()
    {
        var s = new DisplayState { Off = off, AppAction = appAction, Indicators = Indicators(), Input = Layout.Linear(line) };
        if (menu != null) { s.Menu = Menus[menu].ToList(); return s; }
        s.Error = error;
        bool editing = !shown && error == null;
        if (eqn != null && error == null)
        {
            if (eqnX != null)
            {
                s.Input = "XYZ"[eqnShow] + "=";
                s.Result = Show(eqnX[eqnShow], out bool exact);
                s.ExactResult = exact;
                return s;
            }
            int rows = eqn.GetLength(0), cols = eqn.GetLength(1);
            s.EqnCells = Enumerable.Range(0, rows).Select(r => Enumerable.Range(0, cols).Select(c => Fmt.Dec(eqn[r, c], Setup)).ToList()).ToList();
            s.EqnHeaders = "abcd"[..cols].Select(h => h.ToString()).ToList();
            (s.EqnRow, s.EqnCol) = (eqnRow, eqnCol);
        }
        else if (promptVars != null)
        {
            s.Prompt = promptVars[promptIdx] + "?";
            s.Input = root.IsEmpty ? Fmt.Dec(Vars[promptVars[promptIdx]], Setup) : Layout.Linear(root);
            return s;
        }
        else if (shown)
        {
            s.Result = ResultText(out bool exact);
            s.ExactResult = exact;
            s.SolveLR = solveLR;
        }
        if (Setup.Display == SetupDisplay.MthIO && eqn == null) s.Layout = Copy(line, editing);
        if (editing)
            s.Cursor = Layout.Flatten(Copy(line, true)).TakeWhile(e => e.Tok != null).Sum(e => e.Tok!.Text.Length);
        return s;
    }
}
