/*
 * Draws a calculator's LCD-style screen into a WPF element from a DisplayState. Show stores the
 * state and the natural-display flag, then invalidates the element so that OnRender repaints it.
 * OnRender picks one mode: a menu, an equation table, a prompt with input, a 2D layout tree or
 * linear text. It then adds an error or result line and a solve line along the bottom. DrawBox
 * walks the layout tree recursively and both measures (with a null context) and draws, using the
 * same arithmetic. The measure pass records the cursor's x in cursorX, which OnRender reads to
 * scroll, and BoxWidth saves and restores that field so nested measuring leaves it untouched.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Calvilix.Calc.Wpf;

internal sealed class CalcDisplay : FrameworkElement
{
    private static readonly Brush Ink      = Frozen(0xFF1B_2418); // almost-black
    private static readonly Brush Dim      = Frozen(0xFF55_625C); // greenish-grey
    private static readonly Brush CursorBrush = Frozen(0xFF00_78C8);
    private static readonly Brush Lcd       = Frozen(0xFFD4_E3DE); // LCD background
    private static readonly Typeface Mono   = new(new FontFamily("Consolas, Cambria Math, Segoe UI Symbol"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface MonoBold = new(new FontFamily("Consolas, Segoe UI Symbol"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Pen Line = FrozenPen(Ink, 1.5);
    private static readonly Pen ThinLine = FrozenPen(Ink, 1);

    /// <summary>
    /// Splits a packed 0xAARRGGBB value into alpha, red, green and blue bytes by shifting 24, 16, 8
    /// and 0 bits; freezing makes the brush immutable so the static fields can share it across
    /// every render.
    /// </summary>
    internal static SolidColorBrush Frozen(uint argb)
    {
        var b = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        b.Freeze();
        return b;
    }

    private static Pen FrozenPen(Brush b, double w)
    {
        var p = new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        p.Freeze();
        return p;
    }

    /// <summary>
    /// Null until Show is first called; OnRender then paints only the rounded background.
    /// </summary>
    private DisplayState? state;
    /// <summary>
    /// When set, DrawResult may draw exact results as stacked fractions.
    /// </summary>
    private bool math;

    public CalcDisplay()
    {
        // Most text is placed at fixed offsets such as baseline 48 and a clip band from y 18 to
        // 92, while the bottom lines follow ActualHeight.
        Height = 132;
        SnapsToDevicePixels = true;
    }

    public void Show(DisplayState s, bool naturalDisplay)
    {
        state = s;
        math = naturalDisplay;
        // Only queues a repaint; the drawing itself happens in OnRender.
        InvalidateVisual();
    }

    /// <summary>
    /// PixelsPerDip is passed to FormattedText so glyphs are sized for the monitor's DPI.
    /// </summary>
    private double Dpi => VisualTreeHelper.GetDpi(this).PixelsPerDip;
    private FormattedText Ft(string t, double size, Typeface? tf = null, Brush? b = null)
        => new(t, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf ?? Mono, size, b ?? Ink, Dpi);
    /// <summary>
    /// An empty string returns 0 without building FormattedText; trailing spaces count, so
    /// measuring the prompt plus " " leaves a gap.
    /// </summary>
    private double Measure(string t, double size) => t.Length == 0 ? 0 : Ft(t, size).WidthIncludingTrailingWhitespace;
    /// <summary>
    /// The y argument is a baseline, converted to DrawText's top-left by subtracting ft.Baseline.
    /// With a null dc it only measures, which is how DrawBox's measure pass reuses it. The returned
    /// advance width lets callers chain x positions.
    /// </summary>
    private double Text(DrawingContext? dc, string t, double x, double y, double size, Brush? b = null, Typeface? tf = null)
    {
        if (t.Length == 0) return 0;
        var ft = Ft(t, size, tf, b);
        dc?.DrawText(ft, new Point(x, y - ft.Baseline)); // y is baseline here
        return ft.WidthIncludingTrailingWhitespace;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        dc.DrawRoundedRectangle(Lcd, null, new Rect(0, 0, w, h), 10, 10);
        if (state is not { } st) return;
        double pad = 10;
        // The indicators are joined by two spaces and drawn small and dim with their baseline at y
        // 20.
        Text(dc, string.Join("  ", st.Indicators), pad, pad + 10, 11, tf: MonoBold, b: Dim);

        // The menu and equation modes return early, so they never show the error, result or solve
        // line below.
        if (st.Menu is { } menu) { DrawMenu(dc, menu, pad, 30, w - 2 * pad); return; }
        if (st.EqnCells is not null) { DrawEqn(dc, pad, w - 2 * pad, h); return; }

        const double line1 = 19;
        double y = 48;
        if (st.Prompt is { } pr)
        {
            Text(dc, pr, pad, y, line1);
            // Input starts one space after the prompt, and in this mode the cursor always sits at
            // the end of the input.
            double x = pad + Measure(pr + " ", line1);
            Text(dc, st.Input, x, y, line1);
            DrawCursorLine(dc, x + Measure(st.Input, line1), y, line1);
        }
        else if (st.Layout is { } box)
        {
            // 2D layout state: `cursorX` is reset here and set by the
            // measurement pass when `DrawBox` meets the `Cursor` leaf, so
            // after it the field holds the cursor's x.
            cursorX = -1;
            // The measure pass starts at 0,0, so both total and cursorX are relative to the start
            // of the box.
            double total = DrawBox(null, box, 0, 0, line1);
            double availW = w - 2 * pad;
            // if the box overflows, keep the cursor visible near the right
            // edge, but never scroll past the end of the box
            double offset = 0;
            if (total > availW)
            {
                // Example: with availW 300, total 400 and cursorX 350, the offset is min(0,
                // 300−350−12) = −62, and max(−62, −100) keeps it, leaving the cursor 12 px inside
                // the edge. With cursorX 50 the offset is 0. With no cursor the end of the box is
                // aligned to the right edge.
                offset = cursorX >= 0 ? Math.Min(0, (availW - cursorX) - 12) : availW - total;
                offset = Math.Max(offset, availW - total);
            }
            // The clip band from 18 to 92 keeps scrolled content away from the indicator row and
            // the bottom lines.
            dc.PushClip(new RectangleGeometry(new Rect(pad, 18, availW, 74)));
            DrawBox(dc, box, pad + offset, y + 4, line1);
            dc.Pop();
        }
        else
        {
            DrawLinear(dc, st.Input, st.Cursor, pad, y, line1, w - 2 * pad);
        }

        // The error or result baseline is raised to 26 px above the edge when a solve line
        // occupies baseline h − 6.
        double bottom = h - (st.SolveLR != null ? 26 : 14);
        if (st.Error is { } er)
        {
            Text(dc, er, pad, bottom, 20);
            Text(dc, "[AC] Cancel   [◀][▶] Goto", pad, h - 6, 11, Dim);
        }
        else if (!string.IsNullOrEmpty(st.Result))
        {
            // The right edge passed is pad + (w − 2·pad), that is w − pad, so the result is
            // right-aligned there.
            DrawResult(dc, st.Result, pad + (w - 2 * pad), bottom, 25);
        }
        if (st.SolveLR is { } l)
        {
            double lw = Measure(l, 15);
            Text(dc, l, pad + (w - 2 * pad) - lw, h - 6, 15);
        }
    }

    private void DrawMenu(DrawingContext dc, List<string> lines, double x, double top, double w)
    {
        // Rows are half the count rounded up. With 5 lines, rows is 3, so column 0 holds items 0–2
        // and column 1 holds items 3–4. Four lines or fewer stay in one column, one per row.
        int rows = (lines.Count + 1) / 2;
        bool two = lines.Count > 4;
        for (int i = 0; i < lines.Count; i++)
        {
            int col = two ? i / rows : 0;
            int row = two ? i % rows : i;
            // Rows are 22 px apart, each baseline 0.8 of a row below the top of its row.
            Text(dc, lines[i], x + col * w / 2, top + 22 * (row + 0.8), 16);
        }
    }

    private void DrawEqn(DrawingContext dc, double pad, double w, double height)
    {
        // The row count comes from EqnCells and the column count from its first row; each row is
        // indexed up to that count.
        int nVars = state!.EqnCells.Count;
        int cols = nVars == 0 ? 0 : state.EqnCells[0].Count;
        if (cols == 0) return;
        double colW = w / cols;
        double head = 20;
        double rowH = nVars == 3 ? 19 : 22;  // 3 equations need to fit in the LCD
        // The loop stops at the shorter of columns and headers, so missing headers are simply
        // skipped.
        for (int c = 0; c < cols && c < state.EqnHeaders.Count; c++)
        {
            string hd = state.EqnHeaders[c];
            Text(dc, hd, pad + colW * c + (colW - Measure(hd, 11)) / 2, head + 11, 11, Dim);
        }
        double top = head + 14;
        for (int r = 0; r < nVars; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                double x = pad + colW * c;
                double y = top + rowH * r;
                bool sel = r == state.EqnRow && c == state.EqnCol;
                // The selected cell is filled with Ink and its text drawn in the Lcd color, giving
                // an inverted look.
                if (sel) dc.DrawRectangle(Ink, null, new Rect(x + 1, y + 1, colW - 2, rowH - 2));
                string v = state.EqnCells[r][c];
                double fs = rowH * 0.7;
                double vw = Measure(v, fs);
                double maxw = colW - 6;
                // The font shrinks in proportion to the overflow. For example, with maxw 54 and vw
                // 81, fs becomes fs·2/3, and the width is re-measured so right alignment uses the
                // real width.
                if (vw > maxw) { fs *= maxw / vw; vw = Measure(v, fs); }
                Text(dc, v, x + colW - 3 - vw, y + rowH * 0.75, fs, sel ? Lcd : Ink);
            }
        }
        double bottom = height - 8;
        if (!string.IsNullOrEmpty(state.Input))
        {
            // field editing: scroll so the end of the input stays visible, cursor after it
            double iw = Measure(state.Input, 18);
            // The offset turns negative only when the input is wider than w − 12. For example,
            // with w 300 and iw 320 it is −32, so the text ends at 288 and leaves 12 px for the
            // cursor.
            double offset = Math.Min(0, w - 12 - iw);
            dc.PushClip(new RectangleGeometry(new Rect(pad, bottom - 22, w, height - bottom + 22)));
            Text(dc, state.Input, pad + offset, bottom, 18);
            DrawCursorLine(dc, pad + offset + iw, bottom, 18);
            dc.Pop();
        }
        else if (!string.IsNullOrEmpty(state.Result))
        {
            double rw = Measure(state.Result, 18);
            Text(dc, state.Result, pad + w - rw, bottom, 18);
        }
    }

    private static void DrawCursorLine(DrawingContext dc, double x, double b, double size)
        => dc.DrawRectangle(CursorBrush, null, new Rect(x, b - size * 0.85, 2, size * 1.05));

    private void DrawLinear(DrawingContext dc, string text, int cursor, double x, double b, double size, double w)
    {
        double total = Measure(text, size);
        // A negative cursor means there is no cursor, and then before equals total; a cursor past
        // the end is clamped to the text length.
        double before = cursor >= 0 ? Measure(text[..Math.Min(cursor, text.Length)], size) : total;
        // Example: with w 300 and total 400, before 100 gives max(−100, min(0, 188)) = 0, while
        // before 380 gives max(−100, −92) = −92.
        double offset = total > w ? Math.Max(w - total, Math.Min(0, w - before - 12)) : 0;
        dc.PushClip(new RectangleGeometry(new Rect(x, 18, w, 74)));
        Text(dc, text, x + offset, b, size);
        if (cursor >= 0) DrawCursorLine(dc, x + offset + before, b, size);
        dc.Pop();
    }

    private void DrawResult(DrawingContext dc, string text, double right, double b, double size)
    {
        // math display: exact results as vertical fraction (but not flags like "=28.5")
        if (!(math && state!.ExactResult && text.IndexOf('/') > 0 && !text.Contains("=") && !text.EndsWith("i")))
        {
            double tw = Measure(text, size);
            if (tw > right - 10) { size *= (right - 10) / tw; tw = Measure(text, size); }
            Text(dc, text, right - tw, b, size);
            return;
        }
        // A leading "−" becomes the sign, text before the first space becomes the whole part, and
        // the last '/' splits numerator from denominator. For example, "−1 3/4" gives neg "−",
        // whole "1", num "3" and den "4".
        string whole = "", neg = "", t = text;
        if (t.StartsWith("−")) { neg = "−"; t = t[1..]; }
        int sp = t.IndexOf(' ');
        if (sp > 0) { whole = t[..sp]; t = t[(sp + 1)..]; }
        int q = t.LastIndexOf('/');
        string num = t[..q], den = t[(q + 1)..];
        // Surrounding parentheses on the numerator are dropped, since the bar already groups it.
        if (num.StartsWith("(") && num.EndsWith(")")) num = num[1..^1];

        double fs = size * 0.8;
        // The bar is as wide as the wider of numerator and denominator plus 6. The sign and whole
        // part sit left of it at full size, so the group ends exactly at right.
        double nw = Math.Max(Measure(num, fs), Measure(den, fs)) + 6;
        double ww = Measure(neg + whole, size);
        double x0 = right - nw - ww;
        Text(dc, neg + whole, x0, b, size);
        x0 += ww;
        // The bar sits 0.3·size above the baseline. The numerator's baseline is 4 px above the
        // bar, and the denominator's is 0.85·fs + 3 below it.
        double bar = b - size * 0.30;
        dc.DrawLine(Line, new Point(x0, bar), new Point(x0 + nw, bar));
        Text(dc, num, x0 + (nw - Measure(num, fs)) / 2, bar - 4, fs);
        Text(dc, den, x0 + (nw - Measure(den, fs)) / 2, bar + fs * 0.85 + 3, fs);
    }

    // ── Node layout (boxes with baselines) ──────────────

    private static double Ascent(double size) => size * 0.8;

    /// <summary>Draws a box (if dc != null) and returns its width.</summary>
    private double DrawBox(DrawingContext? dc, LayoutBox bx, double x, double y, double size)
    {
        // Each case returns its advance width so that rows can sum widths. The null-dc measure
        // pass must follow the same arithmetic as drawing, or scrolling and centring drift.
        // Unknown template types fall through and take no width.
        switch (bx)
        {
            case LayoutText t:
                return Text(dc, t.Text, x, y, size);
            case LayoutCursor:
                // Only the measure pass (dc == null) records the cursor's x.
                if (dc is null) cursorX = x;
                else DrawCursorLine(dc, x, y, size);
                // The cursor takes 2 px in both passes, so measured and drawn positions agree.
                return 2;
            case LayoutRow row when row.IsEmpty:
            {
                // placeholder square
                double bs = size * 0.55;
                // An empty row shows a square 0.55·size wide whose bottom rests on the baseline.
                dc?.DrawRectangle(null, ThinLine, new Rect(x + 1, y - bs, bs - 1, bs));
                return bs + 2;
            }
            case LayoutRow row:
            {
                double x0 = 0;
                // Children are laid out left to right, each starting where the previous one's
                // width ends.
                foreach (var child in row.Items) x0 += DrawBox(dc, child, x + x0, y, size);
                return x0;
            }
            case LayoutTemplate tpl:
            {
                var s = tpl.Slots;
                // Exponents, bounds and subscripts use 0.62·size, but never less than 10.
                double small = Math.Max(size * 0.62, 10);
                switch (tpl.Type)
                {
                    case "frac":
                        return Fraction(dc, s[0], s[1], x, y, size * 0.9);
                    case "mixed":
                    {
                        // mixed number: integer part placed before the fraction
                        double iw = DrawBox(dc, s[0], x, y, size);
                        return iw + Fraction(dc, s[1], s[2], x + iw, y, size * 0.9);
                    }
                    case "sqrt":
                        return Radical(dc, null, s[0], x, y, size);
                    case "root":
                        return Radical(dc, s[0], s[1], x, y, size);
                    case "pow":
                        // Only the exponent is drawn, raised by 0.45·size; the base is whatever
                        // precedes it in the row.
                        return DrawBox(dc, s[0], x, y - size * 0.45, small);
                    case "pow10":
                    case "exp":
                    {
                        double pw = Text(dc, tpl.Type == "pow10" ? "10" : "e", x, y, size);
                        return pw + DrawBox(dc, s[0], x + pw, y - size * 0.45, small);
                    }
                    case "logab":
                    {
                        double w0 = Text(dc, "log", x, y, size);
                        // The log base is lowered 0.3·size as a subscript, followed by the
                        // argument in parentheses.
                        w0 += DrawBox(dc, s[0], x + w0, y + size * 0.3, small);
                        w0 += Text(dc, "(", x + w0, y, size);
                        w0 += DrawBox(dc, s[1], x + w0, y, size);
                        return w0 + Text(dc, ")", x + w0, y, size);
                    }
                    case "integ":
                    {
                        double iw = Text(dc, "∫", x, y + size * 0.15, size * 1.4);
                        // The bounds share a column after ∫ that is as wide as the wider of the
                        // lower bound s[1] and the upper bound s[2]. The upper bound sits
                        // 0.75·size above the baseline and the lower one 0.35·size below it.
                        double bounds = Math.Max(BoxWidth(s[1], small), BoxWidth(s[2], small));
                        DrawBox(dc, s[2], x + iw, y - size * 0.75, small);
                        DrawBox(dc, s[1], x + iw, y + size * 0.35, small);
                        iw += bounds + 3;
                        iw += DrawBox(dc, s[0], x + iw, y, size);
                        return iw + Text(dc, "dx", x + iw, y, size);
                    }
                    case "deriv":
                    {
                        double dw = Text(dc, "d/dx(", x, y, size);
                        dw += DrawBox(dc, s[0], x + dw, y, size);
                        dw += Text(dc, ")|", x + dw, y, size);
                        dw += Text(dc, "x=", x + dw, y + size * 0.3, small);
                        return dw + DrawBox(dc, s[1], x + dw, y + size * 0.3, small);
                    }
                    case "prod":
                    case "sigma":
                    {
                        string mark = tpl.Type == "sigma" ? "Σ" : "Π";
                        double mw = Measure(mark, size * 1.2);
                        double lw = Measure("x=", small) + BoxWidth(s[1], small);
                        double tw = BoxWidth(s[2], small);
                        // One column holds the symbol, the upper bound s[2] and the "x=" lower
                        // bound, each centred. For example, with mark 15, lower 30 and upper 10,
                        // colW is 30 and the symbol is indented 7.5.
                        double colW = Math.Max(mw, Math.Max(lw, tw));
                        Text(dc, mark, x + (colW - mw) / 2, y + size * 0.1, size * 1.2);
                        DrawBox(dc, s[2], x + (colW - tw) / 2, y - size * 0.95, small);
                        double lx = x + (colW - lw) / 2;
                        lx += Text(dc, "x=", lx, y + size * 0.55, small);
                        DrawBox(dc, s[1], lx, y + size * 0.55, small);
                        double ox = colW + 2;
                        ox += Text(dc, "(", x + ox, y, size);
                        ox += DrawBox(dc, s[0], x + ox, y, size);
                        return ox + Text(dc, ")", x + ox, y, size);
                    }
                    case "lim":
                    {
                        double lm = Measure("lim", size);
                        double lw = Measure("x→", small) + BoxWidth(s[1], small);
                        // The same column scheme as the sums: "lim" and the "x→" approach line are
                        // centred over the wider of the two.
                        double colW = Math.Max(lm, lw);
                        Text(dc, "lim", x + (colW - lm) / 2, y, size);
                        double lx = x + (colW - lw) / 2;
                        lx += Text(dc, "x→", lx, y + size * 0.55, small);
                        DrawBox(dc, s[1], lx, y + size * 0.55, small);
                        double ox = colW + 3;
                        return ox + DrawBox(dc, s[0], x + ox, y, size);
                    }
                }
                break;
            }
        }
        return 0;
    }

    /// <summary>
    /// Set to −1 by OnRender before measuring; it stays negative when the tree has no cursor leaf.
    /// </summary>
    private double cursorX;

    /// <summary>Measures a box without disturbing the recorded cursor position.</summary>
    private double BoxWidth(LayoutBox b, double size)
    {
        // Measuring at 0,0 would overwrite cursorX with a position relative to this sub-box
        // instead of the outer one, so the value is saved and restored.
        double saved = cursorX;
        double w = DrawBox(null, b, 0, 0, size);
        cursorX = saved;
        return w;
    }

    private double Fraction(DrawingContext? dc, LayoutRow num, LayoutRow den, double x, double y, double size)
    {
        // The child widths come from BoxWidth, but the following DrawBox calls still run in the
        // measure pass, so a cursor inside a fraction is recorded at its true position.
        double numW = BoxWidth(num, size), denW = BoxWidth(den, size);
        // The bar is inset 1 px at each end, and the extra 2 px in the return value separates the
        // fraction from whatever follows.
        double w = Math.Max(numW, denW) + 6;
        double bar = y - size * 0.32;
        dc?.DrawLine(Line, new Point(x + 1, bar), new Point(x + w - 1, bar));
        DrawBox(dc, num, x + (w - numW) / 2, bar - 3 - size * 0.2, size);
        DrawBox(dc, den, x + (w - denW) / 2, bar + 3 + Ascent(size), size);
        return w + 2;
    }

    private double Radical(DrawingContext? dc, LayoutRow? index, LayoutRow body, double x, double y, double size)
    {
        // The index is drawn raised at 0.55·size. The radical sign starts after it, pulled back
        // 0.2·size so the hook overlaps it: for example, size 20 and idxW 15 put xs at x + 11.
        double idxW = index is null ? 0 : BoxWidth(index, size * 0.55);
        if (index is not null) DrawBox(dc, index, x, y - size * 0.45, size * 0.55);
        double xs = x + Math.Max(0, idxW - size * 0.2);
        double s = size * 0.55;
        double top = y - Ascent(size) - 3;
        double bodyW = BoxWidth(body, size);
        if (dc is not null)
        {
            // An open, unfilled path: a short rising tick, a drop below the baseline, a rise to
            // the top, then an overline spanning the body plus 3 px.
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(new Point(xs, y - size * 0.35), false, false);
                ctx.LineTo(new Point(xs + s * 0.35, y - size * 0.45), true, true);
                ctx.LineTo(new Point(xs + s * 0.6, y + size * 0.15), true, true);
                ctx.LineTo(new Point(xs + s, top), true, true);
                ctx.LineTo(new Point(xs + s + bodyW + 3, top), true, true);
            }
            geo.Freeze();
            dc.DrawGeometry(null, Line, geo);
        }
        DrawBox(dc, body, xs + s + 2, y, size);
        // The width runs from x to the end of the overline, plus 2 px of spacing.
        return xs - x + s + bodyW + 5;
    }
}
