namespace Calvilix.Calc;

public enum SetupDisplay { MthIO, LineIO }

/// <summary>The SETUP settings. Defaults: MthIO, Deg, Norm 1, d/c, dot.</summary>
public sealed class Setup
{
    public SetupDisplay Display { get; internal set; } = SetupDisplay.MthIO;
    internal char Angle = 'D';          // D, R or G
    internal string Format = "Norm";    // Norm, Fix or Sci, with Digits
    internal int Digits = 1;
    internal bool Mixed, Comma;         // a b/c results; "," as the decimal point
}

/// <summary>What the display shows after a press; a new object each time.</summary>
public sealed class DisplayState
{
    public List<string> Indicators { get; internal set; } = new();
    /// <summary>The linear text of the line (no cursor mark).</summary>
    public string Input { get; internal set; } = "";
    /// <summary>LineIO: the cursor's character index in Input, −1 when none shows.</summary>
    public int Cursor { get; internal set; } = -1;
    /// <summary>MthIO: the line as boxes with a LayoutCursor where the cursor is; LineIO: null.</summary>
    public LayoutBox? Layout { get; internal set; }
    public string? Prompt { get; internal set; }
    public string? Result { get; internal set; }
    public bool ExactResult { get; internal set; }
    public string? Error { get; internal set; }
    public List<string>? Menu { get; internal set; }
    public List<List<string>>? EqnCells { get; internal set; }
    public List<string>? EqnHeaders { get; internal set; }
    public int EqnRow { get; internal set; }
    public int EqnCol { get; internal set; }
    public string? SolveLR { get; internal set; }
    public bool Off { get; internal set; }
    /// <summary>COPY, PASTE, HELP, HISTORY, STAT or DISTR for the panel to do, on this press only.</summary>
    public string? AppAction { get; internal set; }
}
