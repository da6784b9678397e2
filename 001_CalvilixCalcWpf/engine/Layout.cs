namespace Calvilix.Calc;

/// <summary>The line as boxes, as the natural display draws it.</summary>
public abstract class LayoutBox { }

public sealed class LayoutText : LayoutBox
{
    internal readonly Tok Tok;
    internal LayoutText(Tok tok) => Tok = tok;
    public string Text => Tok.Text;
}

public sealed class LayoutCursor : LayoutBox { }

public sealed class LayoutRow : LayoutBox
{
    public List<LayoutBox> Items { get; } = new();
    public bool IsEmpty => Items.Count == 0;
}

public sealed class LayoutTemplate : LayoutBox
{
    public string Type { get; }
    public List<LayoutRow> Slots { get; }

    internal LayoutTemplate(string type)
    {
        Type = type;
        Slots = Layout.Forms[type].Where(p => Layout.SlotOf(p) >= 0).Select(_ => new LayoutRow()).ToList();
    }
}

public static class Layout
{
    /// <summary>One token of the flattened line and where it stands (a template's own tokens stand
    /// at the template). A null token marks the cursor.</summary>
    internal readonly record struct Entry(Tok? Tok, LayoutRow Row, int Index);

    /// <summary>
    /// Each template's linear form, which is what LineIO types and what the one evaluator reads:
    /// "0" is a slot as it is, "[0]" a slot in brackets, anything else a token. The brackets are
    /// shown only around a slot that holds more than one number or item, so a⁄b with 1 and 2 reads
    /// "1⌟2" but with 1+2 and 3 reads "(1+2)⌟3", and evaluates as (1+2)÷3 either way.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Forms = new()
    {
        ["frac"] = new[] { "[0]", "⌟", "[1]" }, ["mixed"] = new[] { "[0]", "⌟", "[1]", "⌟", "[2]" },
        ["sqrt"] = new[] { "√(", "0", ")" }, ["root"] = new[] { "[0]", "ˣ√(", "1", ")" },
        ["pow"] = new[] { "^(", "0", ")" }, ["pow10"] = new[] { "10^(", "0", ")" }, ["exp"] = new[] { "e^(", "0", ")" },
        ["logab"] = new[] { "log(", "0", ",", "1", ")" }, ["integ"] = new[] { "∫(", "0", ",", "1", ",", "2", ")" },
        ["deriv"] = new[] { "d/dx(", "0", ",", "1", ")" }, ["sigma"] = new[] { "Σ(", "0", ",", "1", ",", "2", ")" },
        ["prod"] = new[] { "Π(", "0", ",", "1", ",", "2", ")" }, ["lim"] = new[] { "lim(", "0", ",", "1", ")" },
    };

    /// <summary>The line as text, as LineIO would show it (what →Board sends).</summary>
    public static string Linear(LayoutBox box) => string.Concat(Flatten(box).Select(e => e.Tok?.Text));

    internal static List<Entry> Flatten(LayoutBox box)
    {
        var list = new List<Entry>();
        if (box is LayoutRow row) Add(row, list);
        else Add(new LayoutRow { Items = { box } }, list);
        return list;
    }

    // A bracket that a slot opens and leaves open closes at the slot's end, as at the line's.
    private static void Add(LayoutRow row, List<Entry> list, bool inSlot = false)
    {
        int open = 0;
        for (int i = 0; i < row.Items.Count; i++)
        {
            switch (row.Items[i])
            {
                case LayoutText t:
                    list.Add(new Entry(t.Tok, row, i));
                    open += t.Text.EndsWith('(') ? 1 : t.Tok.Name == ")" ? -1 : 0;
                    break;
                case LayoutCursor: list.Add(new Entry(null, row, i)); break;
                case LayoutTemplate t:
                    foreach (var part in Forms[t.Type])
                    {
                        int k = SlotOf(part);
                        if (k < 0) { list.Add(new Entry(new Tok(part), row, i)); continue; }
                        var slot = t.Slots[k];
                        if (part.Length == 1) { Add(slot, list, true); continue; }
                        bool show = !Simple(slot);
                        list.Add(new Entry(new Tok(show ? "(" : "", "("), row, i));
                        Add(slot, list, true);
                        list.Add(new Entry(new Tok(show ? ")" : "", ")"), row, i));
                    }
                    break;
            }
        }
        for (; inSlot && open > 0; open--) list.Add(new Entry(new Tok("", ")"), row, row.Items.Count));
    }

    internal static int SlotOf(string part) => part.Length == 1 && char.IsDigit(part[0]) ? part[0] - '0'
        : part.Length == 3 && part[0] == '[' ? part[1] - '0' : -1;

    // A single item, or digits and a point: such a slot needs no brackets to be read alone.
    private static bool Simple(LayoutRow slot)
    {
        var items = slot.Items.Where(b => b is not LayoutCursor).ToList();
        return items.Count == 1 && items[0] is LayoutText
            || items.Count > 0 && items.All(b => b is LayoutText t && IsNumeral(t.Tok.Name));
    }

    // a digit or the point: what a number is typed with
    internal static bool IsNumeral(string name) => name is [>= '0' and <= '9'] or ".";
}
