namespace Calvilix.Calc;

/// <summary>
/// One key of the keypad with its three prints, as the panel labels them: the main one, the gold
/// one that SHIFT selects and the purple one that ALPHA selects. The engine acts on the print that
/// a press stands for, so the prints are the key table's only data.
/// </summary>
public sealed class Key
{
    internal readonly string Main, Shift, Alpha;
    private static readonly Dictionary<string, Key> byMain = new();

    private Key(string main, string shift = "", string alpha = "")
    {
        Main = main; Shift = shift; Alpha = alpha;
        byMain[main] = this;
    }

    /// <summary>The key whose main print is <paramref name="label"/>, or null.</summary>
    public static Key? ByLabel(string label) => byMain.GetValueOrDefault(label);

    public static readonly Key
        SHIFT = new("SHIFT"), ALPHA = new("ALPHA"), MODE = new("MODE", "SETUP"),
        CALC = new("CALC", "SOLVE", "="), INTEGRAL = new("∫dx", "d/dx", ":"), XINV = new("x⁻¹", "x!"),
        LOGAB = new("logₐb", "Σ", "Π"), FRAC = new("a⁄b", "ab⁄c", "mod"), SQRT = new("√x", "∛x"),
        SQUARE = new("x²", "x³"), POW = new("xʸ", "ʸ√x"), LOG = new("log", "10ˣ"), LN = new("ln", "eˣ"),
        NEG = new("(−)", "", "A"), DMS = new("°′″", "FACT", "B"), HYP = new("hyp", "Abs", "C"),
        SIN = new("sin", "sin⁻¹", "D"), COS = new("cos", "cos⁻¹", "E"), TAN = new("tan", "tan⁻¹", "F"),
        RCL = new("RCL", "STO", "CLRv"), ENG = new("ENG", "←"), LPAREN = new("(", "%"),
        RPAREN = new(")", ",", "X"), SD = new("S⇔D", "a b/c⇔d/c", "Y"), MPLUS = new("M+", "M−", "M"),
        D7 = new("7", "CONST"), D8 = new("8", "CONV"), D9 = new("9", "CLR", "lim"), DEL = new("DEL", "INS"),
        AC = new("AC", "OFF"), D4 = new("4"), D5 = new("5"), D6 = new("6", "HELP", "PASTE"),
        MUL = new("×", "nPr", "GCD"), DIV = new("÷", "nCr", "LCM"), D1 = new("1", "STAT"), D2 = new("2"),
        D3 = new("3", "", "DISTR"), ADD = new("+", "Pol", "Ceil"), SUB = new("−", "Rec", "Floor"),
        D0 = new("0", "Rnd", "COPY"), DOT = new(".", "Ran#", "RanInt"), EXP = new("×10ˣ", "π", "e"),
        ANS = new("Ans", "DRG▶", "PreAns"), EQ = new("=", "≈", "History"),
        ON = new("ON"), LEFT = new("◀"), RIGHT = new("▶"), UP = new("▲"), DOWN = new("▼");
}
