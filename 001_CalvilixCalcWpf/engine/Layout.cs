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
    public static string Linear(LayoutBox box) => Text(Flatten(box));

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
                    int start = list.Count;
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
                    // A number beside a slot's digits would run into them: 2 and ½ read "2(1⌟2)",
                    // not 21⌟2, and ⅓ then 5 "(1⌟3)5". A sign that applies to the value before it
                    // takes the whole fraction, as it takes a √: ⅔ then x² reads "(2⌟3)^(2)", 4/9.
                    // The evaluator reads these brackets too.
                    string own = Text(list.Skip(start));
                    string left = list.Take(start).Select(e => e.Tok?.Text).LastOrDefault(x => x is { Length: > 0 }) ?? "";
                    var next = row.Items.Skip(i + 1).SelectMany(Flatten).Select(e => e.Tok).FirstOrDefault(x => x is { Text.Length: > 0 });
                    bool postfix = next != null && (Postfix.Contains(next.Name) || next.Factor != 0);
                    if (SlotOf(Forms[t.Type][0]) >= 0 && Joins(left, own) || SlotOf(Forms[t.Type][^1]) >= 0 && (Joins(own, next?.Text ?? "") || postfix))
                    {
                        list.Insert(start, new Entry(new Tok("("), row, i));
                        list.Add(new Entry(new Tok(")"), row, i));
                    }
                    break;
            }
        }
        for (; inSlot && open > 0; open--) list.Add(new Entry(new Tok("", ")"), row, row.Items.Count));
    }

    // what applies to the value before it (the evaluator's postfix signs, and a CONV)
    private static readonly HashSet<string> Postfix = new() { "²", "³", "⁻¹", "!", "%", "^", "ˣ√", "deg", "rad", "grad", "dms" };

    private static string Text(IEnumerable<Entry> entries) => string.Concat(entries.Select(e => e.Tok?.Text));

    // whether text a ends and text b starts with a part of a number, so that the two run together
    private static bool Joins(string a, string b) => a.Length > 0 && b.Length > 0 && "0123456789.ᴇ".Contains(a[^1]) && "0123456789.ᴇ".Contains(b[0]);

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
