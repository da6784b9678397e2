/*
 * Presses key-label strings on fresh Calculator objects and checks the calculus templates, the
 * CONST and CONV picks, the STAT and DISTR functions and the one-press app actions. Pick inserts a
 * table Tok by its Name and then presses the argument keys. In these strings ▶ moves to the next
 * slot and SHIFT ) separates arguments.
 */
using Calvilix.Calc;
using static Calvilix.Calc.Tests.CoreTests;

namespace Calvilix.Calc.Tests;

// ∫, d/dx, Σ, Π and lim; CONST and CONV; the STAT and DISTR functions; the panel's app actions.
public class CalculusAndPickTests
{
    /// <summary>
    /// Traced values: ∫₀¹X² = 1/3, shown as a decimal; d/dx X² at 3 = 6; Σ X over 1…10 = 55; Π X
    /// over 1…5 = 120; ∫₀^(π/2) sin X = 1 in radians; lim 1/X at 0.01 = 100; d/dx √X at 0.0001 =
    /// 1/(2×0.01) = 50; the LineIO row adds ∫(X²,0,3) = 9 and Σ(X,1,4) = 10.
    /// </summary>
    [Theory]
    [InlineData("∫dx ALPHA ) x² ▶ 0 ▶ 1 =", "0.3333333333")]                  // ∫ gives a decimal
    [InlineData("SHIFT ∫dx ALPHA ) x² ▶ 3 =", "6")]
    [InlineData("SHIFT logₐb ALPHA ) ▶ 1 ▶ 1 0 =", "55")]
    [InlineData("ALPHA logₐb ALPHA ) ▶ 1 ▶ 5 =", "120")]
    [InlineData("ALPHA 9 ( ALPHA ) x² − 1 ) ÷ ( ALPHA ) − 1 ) ▶ 1 =", "2")]   // undefined at 1 itself
    [InlineData("SHIFT MODE 4 ∫dx sin ALPHA ) ▶ 0 ▶ SHIFT ×10ˣ ÷ 2 =", "1")]  // sin( closes at the slot's end
    [InlineData("ALPHA 9 a⁄b 1 ▼ ALPHA ) ▶ ▶ 0 . 0 1 =", "100")]             // a step small beside the point
    [InlineData("ALPHA 9 SHIFT ln 2 0 ALPHA ) ▶ ▶ 1 =", "485165195.4")]        // each side past its bend
    [InlineData("SHIFT ∫dx √x ALPHA ) ▶ ▶ 0 . 0 0 0 1 =", "50")]              // steps that stay where √X has values
    [InlineData("SHIFT ∫dx ALPHA ) x² + 1 ▶ 0 . 0 0 1 =", "2×10^−3")]         // and a larger one where f does not bend
    [InlineData("SHIFT MODE 2 ∫dx ALPHA ) x² SHIFT ) 0 SHIFT ) 3 ) + SHIFT logₐb ALPHA ) SHIFT ) 1 SHIFT ) 4 ) =", "19")]
    public void CalculusValues(string keys, string result) => Assert.Equal(result, Press(keys).Result);

    [Fact]
    public void CalculusLeavesXAsItWas()
    {
        // STO puts 7 in X before the Σ runs X over its bounds, and recalling X afterwards must
        // still give 7.
        var c = new Calculator();
        c.Press("7 SHIFT RCL ) SHIFT logₐb ALPHA ) ▶ 1 ▶ 3 =");
        Assert.Equal("7", c.Press("ALPHA ) =").Result);
    }

    [Theory]
    [InlineData("SHIFT logₐb ALPHA ) ▶ 1 ▶ 0 . 5 =")]                         // Σ over a non-whole bound
    [InlineData("SHIFT logₐb ALPHA ) ▶ 3 ▶ 1 =")]                             // or a reversed one
    [InlineData("∫dx ALPHA ) x⁻¹ ▶ 0 ▶ 1 =")]                                 // 1/X at 0
    [InlineData("SHIFT ∫dx a⁄b 1 ▼ ALPHA ) ▶ ▶ 0 =")]                         // d/dx where 1/X has no value
    [InlineData("ALPHA 9 a⁄b 1 ▼ ALPHA ) ▶ ▶ 0 =")]                           // lim 1/X: the sides part
    [InlineData("ALPHA 9 a⁄b 1 ▼ ALPHA ) x² ▶ ▶ 0 =")]                        // lim 1/X²: no side settles
    public void CalculusDomainErrors(string keys) => Assert.Equal("Math ERROR", Press(keys).Error);

    [Fact]
    public void ConstAndConvOpenTheirMenuAndAcLeavesTheLineForTheInsertedPick()
    {
        // SHIFT 8 opens the CONV menu, and AC closes it and keeps "2", so the inserted in▶cm gives
        // 2 × 2.54 = 5.08.
        var c = new Calculator();
        var s = c.Press("2 SHIFT 8");
        Assert.Equal("CONV", s.Menu![0]);
        Assert.EndsWith("?", s.Menu[1]);
        Assert.Equal("2", c.Press("AC").Input);
        c.InsertToken(Tok.CONVERSIONS.Single(t => t.Text == "in▶cm"));
        s = c.Press("=");
        Assert.Equal("2in▶cm", s.Input);
        Assert.Equal("5.08", s.Result);                                          // measured values stay decimal
        Assert.Equal("CONST", c.Press("SHIFT 7").Menu![0]);
        c.Press("AC");
        c.InsertToken(Tok.CONSTANTS.Single(t => t.Text == "c₀"));
        Assert.Equal("299792458", c.Press("=").Result);
        c.Press("(−) 4 0 =");
        // °F▶°C is x × 5/9 − 160/9, so for −40 it gives −200/9 − 160/9 = −40; inserted right after
        // a result, the pick follows Ans.
        c.InsertToken(Tok.CONVERSIONS.Single(t => t.Text == "°F▶°C"));           // after a result: Ans
        s = c.Press("=");
        Assert.Equal("Ans°F▶°C", s.Input);
        Assert.Equal("−40", s.Result);
    }

    /// <summary>
    /// Single finds the Tok whose Name, its text without "(", matches; args supplies the arguments,
    /// the closing ")" and the equals key.
    /// </summary>
    private static DisplayState Pick(Tok[] table, string name, string args)
    {
        var c = new Calculator();
        c.InsertToken(table.Single(t => t.Name == name));
        return c.Press(args);
    }

    /// <summary>
    /// Mean of 1…4 is exactly 5/2. σx divides by n, giving √1.25 ≈ 1.118, and sx divides by n−1,
    /// giving √(5/3) ≈ 1.291. Median of 5, 1, 4, 2 averages the middle values 2 and 4.
    /// </summary>
    [Theory]
    [InlineData("Mean", "1 SHIFT ) 2 SHIFT ) 3 SHIFT ) 4 ) =", "5/2")]
    [InlineData("σx", "1 SHIFT ) 2 SHIFT ) 3 SHIFT ) 4 ) SHIFT =", "1.118033989")]
    [InlineData("sx", "1 SHIFT ) 2 SHIFT ) 3 SHIFT ) 4 ) SHIFT =", "1.290994449")]
    [InlineData("Σx", "1 SHIFT ) 2 SHIFT ) 3 ) =", "6")]
    [InlineData("Σx²", "1 SHIFT ) 2 SHIFT ) 3 ) =", "14")]
    [InlineData("Median", "5 SHIFT ) 1 SHIFT ) 4 SHIFT ) 2 ) =", "3")]
    [InlineData("Min", "5 SHIFT ) (−) 1 SHIFT ) 4 ) =", "−1")]
    [InlineData("Max", "5 SHIFT ) (−) 1 SHIFT ) 4 ) =", "5")]
    public void ListStatistics(string name, string args, string result) => Assert.Equal(result, Pick(Tok.LIST_STATS, name, args).Result);

    /// <summary>
    /// Argument orders, as the results show: NormPD(x, μ, σ); NormCD(lower, upper, μ, σ);
    /// BinomPD(x, n, p) = C(5,2)/2⁵ = 10/32 = 5/16; BinomCD adds 1+5+10 = 16/32; PoissonPD(x, λ) =
    /// 3²e⁻³/2!.
    /// </summary>
    [Theory]
    [InlineData("NormPD", "0 SHIFT ) 0 SHIFT ) 1 ) =", "0.3989422804")]
    [InlineData("NormCD", "(−) 1 SHIFT ) 1 SHIFT ) 0 SHIFT ) 1 ) =", "0.6826894921")]   // no fraction for it
    [InlineData("BinomPD", "2 SHIFT ) 5 SHIFT ) 0 . 5 ) =", "5/16")]
    [InlineData("BinomCD", "2 SHIFT ) 5 SHIFT ) 0 . 5 ) =", "1/2")]
    [InlineData("PoissonPD", "2 SHIFT ) 3 ) =", "0.2240418077")]
    [InlineData("PoissonPD", "7 0 SHIFT ) 7 0 ) =", "0.04762599172")]                    // past x!'s 69
    [InlineData("PoissonCD", "2 SHIFT ) 3 ) =", "0.4231900811")]
    public void Distributions(string name, string args, string result) => Assert.Equal(result, Pick(Tok.DISTR, name, args).Result);

    [Fact]
    public void StatAndDistrErrors()
    {
        Assert.Equal("Syntax ERROR", Pick(Tok.DISTR, "NormCD", "1 SHIFT ) 2 ) =").Error);           // wrong argument count
        Assert.Equal("Math ERROR", Pick(Tok.DISTR, "BinomPD", "2 SHIFT ) 5 SHIFT ) 1 . 5 ) =").Error);  // p outside 0–1
        Assert.Equal("Math ERROR", Pick(Tok.DISTR, "NormPD", "0 SHIFT ) 0 SHIFT ) 0 ) =").Error);     // σ = 0
        Assert.Equal("Math ERROR", Pick(Tok.LIST_STATS, "sx", "1 ) =").Error);                         // one value
    }

    [Fact]
    public void TablesHoldWhatThePanelLabels()
    {
        Assert.Equal(new[] { "Mean", "σx", "sx", "Σx", "Σx²", "Median", "Min", "Max" }, Tok.LIST_STATS.Select(t => t.Name));
        Assert.Equal(new[] { "NormPD", "NormCD", "BinomPD", "BinomCD", "PoissonPD", "PoissonCD" }, Tok.DISTR.Select(t => t.Name));
    }

    [Theory]
    [InlineData("ALPHA 0", "COPY")]
    [InlineData("ALPHA 6", "PASTE")]
    [InlineData("SHIFT 6", "HELP")]
    [InlineData("ALPHA =", "HISTORY")]
    [InlineData("SHIFT 1", "STAT")]
    [InlineData("ALPHA 3", "DISTR")]
    public void AppActionsLastOnePress(string keys, string action)
    {
        // The action key follows "1 + " and sets AppAction for that press only; "2 =" then
        // finishes 1+2 = 3 with no action, so the action key added nothing to the line.
        var c = new Calculator();
        Assert.Equal(action, c.Press("1 + " + keys).AppAction);
        var s = c.Press("2 =");
        Assert.Null(s.AppAction);
        Assert.Equal("3", s.Result);
    }
}
