/*
 * Drives the calculator with key sequences and checks the state it reports. Template insertion,
 * cursor moves and deletion are checked on the layout tree, rendered to text by Boxes. The linear
 * input text is checked against Layout.Linear of that same tree. Results are checked along with
 * their ExactResult flag under S⇔D, SETUP and MODE. One-off sequences go through the statically
 * imported Press helper. Tests that depend on an earlier answer, mode or menu page keep one
 * Calculator, whose Press continues from the state left by the call before.
 */
using Calvilix.Calc;
using static Calvilix.Calc.Tests.CoreTests;

namespace Calvilix.Calc.Tests;

// MthIO templates and their editing, exact results with S⇔D, SETUP and MODE.
public class NaturalDisplayTests
{
    // The boxes as text: a template as type{slot,slot}, the cursor as |.
    private static string Boxes(LayoutBox b) => b switch
    {
        LayoutText t => t.Text,
        LayoutCursor => "|",
        LayoutRow r => string.Concat(r.Items.Select(Boxes)),
        LayoutTemplate t => t.Type + "{" + string.Join(",", t.Slots.Select(Boxes)) + "}",
        _ => "?",
    };

    /// <summary>
    /// The 2 typed before xʸ, x² or x⁻¹ stays as text ahead of the pow template. The fixed
    /// exponents fill the only slot, so the cursor ends after the closing brace.
    /// </summary>
    [Theory]
    [InlineData("a⁄b", "frac{|,}")]
    [InlineData("SHIFT a⁄b", "mixed{|,,}")]
    [InlineData("√x", "sqrt{|}")]
    [InlineData("SHIFT xʸ", "root{|,}")]
    [InlineData("2 xʸ", "2pow{|}")]
    [InlineData("2 x²", "2pow{2}|")]                                // a fixed exponent: the cursor stays after it
    [InlineData("2 x⁻¹", "2pow{−1}|")]
    [InlineData("SHIFT log", "pow10{|}")]
    [InlineData("SHIFT ln", "exp{|}")]
    [InlineData("logₐb", "logab{|,}")]
    [InlineData("∫dx", "integ{|,,}")]
    [InlineData("SHIFT ∫dx", "deriv{|,}")]
    [InlineData("SHIFT logₐb", "sigma{|,,}")]
    [InlineData("ALPHA logₐb", "prod{|,,}")]
    [InlineData("ALPHA 9", "lim{|,}")]
    public void EachTemplateKeyInsertsItsTemplateWithTheCursorInItsFirstSlot(string keys, string boxes)
        => Assert.Equal(boxes, Boxes(Press(keys).Layout!));

    [Fact]
    public void CursorMovesThroughSlotsInOrderAndOut()
    {
        var c = new Calculator();
        // The 2 lands in the integral's first slot, so the ▶ presses below start from the body.
        c.Press("1 + ∫dx 2");
        Assert.Equal("1+integ{2,|,}", Boxes(c.Press("▶").Layout!));     // body, lower, upper
        Assert.Equal("1+integ{2,,|}", Boxes(c.Press("▶").Layout!));
        Assert.Equal("1+integ{2,,}|", Boxes(c.Press("▶").Layout!));
        Assert.Equal("1+integ{2,,|}", Boxes(c.Press("◀").Layout!));     // ◀ enters at the end
        // Four presses are needed: upper to lower, lower to the body's end, past the 2, and out in
        // front of the template.
        Assert.Equal("1+|integ{2,,}", Boxes(c.Press("◀ ◀ ◀ ◀").Layout!));
    }

    [Fact]
    public void UpAndDownMoveBetweenNumeratorAndDenominator()
    {
        var c = new Calculator();
        // The √ stays whole in the numerator while ▼ jumps to the empty denominator.
        Assert.Equal("frac{sqrt{3},|}", Boxes(c.Press("a⁄b √x 3 ▼").Layout!));   // from inside a √ too
        // ▲ returns to the start of the numerator, before the 1, not after it.
        Assert.Equal("frac{|1,}", Boxes(new Calculator().Press("a⁄b 1 ▼ ▲").Layout!));
    }

    [Fact]
    public void DelTakesTheItemBeforeTheCursorAndAtASlotStartLeavesTheContents()
    {
        var c = new Calculator();
        // ◀ reaches the denominator's start. DEL there dissolves the fraction, leaving 1 and 2
        // side by side with the cursor between them, and ▶ then passes the 2.
        Assert.Equal("12|", Boxes(c.Press("a⁄b 1 ▼ 2 ◀ DEL ▶").Layout!));
        // ▶ leaves the √ template, so DEL removes it together with its 4.
        Assert.Equal("5|", Boxes(new Calculator().Press("5 √x 4 ▶ DEL").Layout!));   // a template goes whole
    }

    /// <summary>
    /// ⌟ separates numerator and denominator in the linear text. A single-number slot such as 3
    /// goes unbracketed, while 1+2 gets brackets.
    /// </summary>
    [Theory]
    [InlineData("a⁄b 1 + 2 ▼ 3 ▶ + √x 2 =", "(1+2)⌟3+√(2)", "1+√2")]
    [InlineData("2 a⁄b 1 ▼ 2 ▶ 3 =", "2(1⌟2)3", "3")]                    // numbers beside a template: not 21⌟23
    [InlineData("a⁄b 2 ▼ 3 ▶ x² =", "(2⌟3)^(2)", "4/9")]                 // x² squares the whole fraction
    public void LinearBracketsOnlyCompoundSlotsAndTemplatesThatNumbersTouch(string keys, string text, string result)
    {
        var s = Press(keys);
        Assert.Equal((text, result), (s.Input, s.Result));
        // The linear input must be exactly what Layout.Linear produces from the layout tree.
        Assert.Equal(s.Input, Layout.Linear(s.Layout!));
    }

    [Theory]
    [InlineData("a⁄b 1 ▼ 2 ▶ + a⁄b 1 ▼ 3 =", "5/6")]
    [InlineData("SHIFT a⁄b 1 ▶ 2 ▶ 3 =", "5/3")]
    [InlineData("√x 8 =", "2√2")]
    [InlineData("sin 4 5 =", "√2/2")]
    [InlineData("( 1 + √x 5 ▶ ) ÷ 2 =", "(1+√5)/2")]
    [InlineData("SHIFT ×10ˣ ÷ 2 =", "π/2")]
    [InlineData("SHIFT ×10ˣ × 2 ÷ 3 =", "2π/3")]
    [InlineData("(−) 3 ÷ 4 =", "−3/4")]
    public void ExactForms(string keys, string result)
    {
        var s = Press(keys);
        Assert.Equal(result, s.Result);
        Assert.True(s.ExactResult);
    }

    /// <summary>
    /// Slot order matters: xʸ takes the exponent, SHIFT xʸ takes the index before the radicand (∛8
    /// = 2), and logₐb takes the base first (log₂8 = 3).
    /// </summary>
    [Theory]
    [InlineData("2 xʸ 1 0 =", "1024")]
    [InlineData("SHIFT xʸ 3 ▶ 8 =", "2")]
    [InlineData("logₐb 2 ▶ 8 =", "3")]
    [InlineData("SHIFT log 3 =", "1000")]
    [InlineData("ln SHIFT ln 2 =", "2")]
    [InlineData("4 SHIFT x² =", "64")]
    [InlineData("cos 1 8 0 =", "−1")]                               // a quarter turn is exact
    public void TemplateValues(string keys, string result) => Assert.Equal(result, Press(keys).Result);

    [Fact]
    public void ValuesWithNoExactFormStayDecimal()
    {
        var s = Press("ln 2 =");
        Assert.Equal("0.6931471806", s.Result);
        Assert.False(s.ExactResult);
        // A plain integer result does not count as an exact form.
        Assert.False(Press("3 =").ExactResult);
        Assert.Equal("7×10^−9", Press("7 ×10ˣ (−) 9 =").Result);    // not 1/142857142: a form must match to 10^−14 of the value
        Assert.Equal("0.6931471806", Press("ln 2 = S⇔D").Result);  // S⇔D has nothing to switch to
    }

    [Fact]
    public void SdSwitchesExactAndDecimalAndShiftSdMixedAndImproper()
    {
        var c = new Calculator();
        Assert.Equal("1/3", c.Press("1 ÷ 3 =").Result);
        var s = c.Press("S⇔D");
        Assert.Equal("0.3333333333", s.Result);
        Assert.False(s.ExactResult);
        Assert.Equal("1/3", c.Press("S⇔D").Result);
        // 2/3 + 1 gives the improper 5/3. SHIFT S⇔D toggles it with the mixed form 1 2/3, while
        // plain S⇔D toggles exact and decimal.
        Assert.Equal("5/3", c.Press("2 ÷ 3 + 1 =").Result);
        Assert.Equal("1 2/3", c.Press("SHIFT S⇔D").Result);
        Assert.Equal("5/3", c.Press("SHIFT S⇔D").Result);
        Assert.Equal("1×10^−3", c.Press("1 ÷ 1 0 0 0 SHIFT =").Result);   // ≈: the decimal at once
    }

    [Fact]
    public void LineIOTypesLinearFormsAndGivesDecimalsThatSdTurnsIntoFractions()
    {
        var c = new Calculator();
        // SHIFT MODE 2 selects LineIO. Cursor is then a character index into "1+2", and there is
        // no layout tree.
        var s = c.Press("SHIFT MODE 2 1 + 2");
        Assert.Equal("1+2", s.Input);
        Assert.Equal(3, s.Cursor);
        Assert.Null(s.Layout);
        Assert.DoesNotContain("Math", s.Indicators);
        Assert.Equal("0.25", c.Press("AC 1 ÷ 4 =").Result);
        Assert.Equal("1/4", c.Press("S⇔D").Result);
        // In LineIO, ) closes the √( and ^( that the keys open, so 1/2 + 2 + 4 gives 6.5.
        s = c.Press("AC 1 a⁄b 2 + √x 4 ) + 2 xʸ 2 ) =");
        Assert.Equal("1⌟2+√(4)+2^(2)", s.Input);
        Assert.Equal("6.5", s.Result);
    }

    /// <summary>
    /// The SETUP digit picks a setting, and a following digit gives its count: Fix 3, Fix 0 (2.5 →
    /// 3), Sci 3 or Norm 2. 4 and 5 choose radians and grads, where sin 100 = 1. SHIFT = asks for
    /// the decimal.
    /// </summary>
    [Theory]
    [InlineData("SHIFT MODE 6 3 1 ÷ 3 SHIFT =", "0.333", "FIX")]
    [InlineData("SHIFT MODE 6 0 2 . 5 SHIFT =", "3", "FIX")]             // Fix rounds half away
    [InlineData("SHIFT MODE 7 3 1 ÷ 3 SHIFT =", "3.33×10^−1", "SCI")]
    [InlineData("SHIFT MODE 8 2 1 ÷ 1 0 0 0 SHIFT =", "0.001", "Math")]  // Norm 2: fixed down to 10^−9
    [InlineData("SHIFT MODE 8 2 1 ×10ˣ (−) 1 0 =", "1×10^−10", "Math")]
    [InlineData("SHIFT MODE ▼ 1 2 ÷ 3 + 1 =", "1 2/3", "Math")]           // a b/c
    [InlineData("SHIFT MODE ▼ 4 1 ÷ 4 SHIFT =", "0,25", "Math")]          // Comma
    [InlineData("SHIFT MODE 4 sin SHIFT ×10ˣ ÷ 6 =", "1/2", "R")]
    [InlineData("SHIFT MODE 5 sin 1 0 0 =", "1", "G")]
    public void SetupChangesResultsAndIndicators(string keys, string result, string indicator)
    {
        var s = Press(keys);
        Assert.Equal(result, s.Result);
        Assert.Contains(indicator, s.Indicators);
    }

    [Fact]
    public void SetupHasTwoPagesAndModeOffersCompAndEqn()
    {
        var c = new Calculator();
        // The first SETUP page has eight entries; ▼ shows the second page of four.
        Assert.Equal(8, c.Press("SHIFT MODE").Menu!.Count);
        Assert.Equal(new[] { "1:a b/c", "2:d/c", "3:Dot", "4:Comma" }, c.Press("▼").Menu);
        Assert.Equal("1:MthIO", c.Press("▲").Menu![0]);
        // AC closes the menu, so MODE then opens its own two-entry menu.
        var s = c.Press("AC");
        Assert.Null(s.Menu);
        Assert.Equal(new[] { "1:COMP", "2:EQN" }, c.Press("MODE").Menu);
        // Choosing 1:COMP leaves ordinary calculation working.
        Assert.Equal("3", c.Press("1 1 + 2 =").Result);
    }
}
