using Calvilix.Calc;

namespace Calvilix.Calc.Tests;

// The core keys: digits, operators, ×10ˣ, =, Ans, DEL, AC, the cursor, SHIFT/ALPHA, errors with
// Goto, the Norm 1 format, History with ▲ ▼, OFF/ON and Press(string).
public class CoreTests
{
    internal static DisplayState Press(string keys) => new Calculator().Press(keys);

    [Fact]
    public void MultiplicationBindsBeforeAddition() => Assert.Equal("7", Press("1 + 2 × 3 =").Result);

    [Fact]
    public void ExponentKeyShowsAsSmallEAndResultsUseTimesTenTo()
    {
        var s = Press("9 ×10ˣ 2 0 × 2 =");
        Assert.Equal("9ᴇ20×2", s.Input);
        Assert.Equal("1.8×10^21", s.Result);
        Assert.Equal("1×10^−3", Press("1 ×10ˣ − 3 SHIFT =").Result);    // − after ᴇ: the exponent's sign
    }

    [Theory]
    [InlineData("1 ÷ 1 0 0 SHIFT =", "0.01")]                    // fixed down to 0.01
    [InlineData("1 ÷ 1 0 0 0 SHIFT =", "1×10^−3")]               // scientific below it
    [InlineData("9 9 9 9 9 9 9 9 9 9 =", "9999999999")]
    [InlineData("1 ×10ˣ 1 0 =", "1×10^10")]                      // and from 10^10
    [InlineData("2 ÷ 3 SHIFT =", "0.6666666667")]                // 10 significant digits, rounded
    [InlineData("(−) 2 ÷ 8 SHIFT =", "−0.25")]
    public void Norm1Format(string keys, string result) => Assert.Equal(result, Press(keys).Result);

    [Fact]
    public void MathErrorAndSyntaxErrorGoBackToEditingWhereTheErrorIs()
    {
        var c = new Calculator();
        Assert.Equal("Math ERROR", c.Press("1 ÷ 0 =").Error);
        var s = c.Press("◀");                                     // Goto: the cursor at the ÷
        Assert.Null(s.Error);
        Assert.Equal(1, s.Cursor);
        s = c.Press("AC 1 + =");
        Assert.Equal("Syntax ERROR", s.Error);
        Assert.Null(s.Result);
        Assert.Equal(2, c.Press("▶").Cursor);                     // at the end, where a value is missing
        Assert.Equal("", c.Press("= AC").Input);                  // AC clears
    }

    [Theory]
    [InlineData("1 . 2 . 3 =")]                                    // two points in one number
    [InlineData("( ( =")]
    [InlineData("1 ×10ˣ =")]                                       // ᴇ with no exponent
    public void MalformedLinesAreSyntaxErrors(string keys) => Assert.Equal("Syntax ERROR", Press(keys).Error);

    [Fact]
    public void OverflowIsAMathError() => Assert.Equal("Math ERROR", Press("1 ×10ˣ 9 9 × 1 0 =").Error);

    [Fact]
    public void AnOperatorAfterAResultStartsWithAnsAndADigitStartsANewLine()
    {
        var c = new Calculator();
        var s = c.Press("2 × 3 = + 1 =");
        Assert.Equal("Ans+1", s.Input);
        Assert.Equal("7", s.Result);
        Assert.Equal("5", c.Press("5 =").Result);
    }

    [Fact]
    public void CursorKeysAndDelEditTheLine()
    {
        var c = new Calculator();
        var s = c.Press("1 2 3 ◀ ◀ DEL");
        Assert.Equal("23", s.Input);
        Assert.Equal(0, s.Cursor);
        s = c.Press("▶ 9");
        Assert.Equal("293", s.Input);
        Assert.Equal(2, s.Cursor);
        Assert.Equal("293", Layout.Linear(s.Layout!));             // what →Board sends
        // ◀ after a result edits from the end, ▶ from the start
        Assert.Equal(3, c.Press("= ◀").Cursor);
        Assert.Equal(0, c.Press("= ▶").Cursor);
    }

    [Fact]
    public void ShiftAndAlphaShowTheirIndicatorsAndAKeyWithoutThatPrintDoesNothing()
    {
        var c = new Calculator();
        Assert.Contains("S", c.Press("SHIFT").Indicators);
        var s = c.Press("4");                                      // 4 has no gold print
        Assert.Equal("", s.Input);
        Assert.Contains("S", s.Indicators);
        s = c.Press("ALPHA");
        Assert.Contains("A", s.Indicators);
        Assert.DoesNotContain("S", s.Indicators);
        Assert.Equal("A", c.Press("(−)").Input);                   // the purple print
        Assert.Equal(new[] { "D", "Math" }, c.State().Indicators);
    }

    [Fact]
    public void HistoryListsTheCalculationsAndUpDownRecallThem()
    {
        var c = new Calculator();
        c.Press("1 + 1 = 2 × 3 =");
        Assert.Equal(new[] { new[] { "1+1", "2" }, new[] { "2×3", "6" } }, c.History());
        var s = c.Press("AC ▲");
        Assert.Equal("2×3", s.Input);
        Assert.Equal("6", s.Result);
        Assert.Equal("1+1", c.Press("▲").Input);
        Assert.Equal("1+1", c.Press("▲").Input);                   // the oldest stays
        Assert.Equal("2×3", c.Press("▼").Input);
        Assert.Equal("", c.Press("▼").Input);                      // past the newest: an empty line
        Assert.Equal("1+1+1", c.Press("▲ ▲ ◀ + 1").Input);         // a recalled line can be edited
    }

    [Fact]
    public void OffIgnoresKeysAndOnClearsTheLineButKeepsMemory()
    {
        var c = new Calculator();
        c.Press("4 2 = 1");
        Assert.True(c.Press("SHIFT AC").Off);
        Assert.Equal("1", c.Press("7").Input);
        var s = c.Press("ON");
        Assert.False(s.Off);
        Assert.Equal("", s.Input);
        Assert.Equal("42", c.Press("Ans =").Result);
    }

    [Fact]
    public void PressTakesMainPrintsAndRejectsUnknownLabels()
    {
        Assert.Same(Key.SUB, Key.ByLabel("−"));
        Assert.Same(Key.NEG, Key.ByLabel("(−)"));
        Assert.Same(Key.LEFT, Key.ByLabel("◀"));
        Assert.Null(Key.ByLabel("sin⁻¹"));                         // a gold print is no key's label
        var c = new Calculator();
        Assert.Throws<ArgumentException>(() => c.Press("1 + nope"));
        Assert.Equal("", c.State().Input);                          // nothing was pressed
    }
}
