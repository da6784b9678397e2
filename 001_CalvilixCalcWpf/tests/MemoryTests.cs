/*
 * Checks variable storage and recall, the CLRv and CLR clears, M+ and M−, PreAns, ":" statements,
 * CALC prompts and SOLVE. Key prints used here include ALPHA (−) for A, ALPHA °′″ for B and ALPHA
 * ) for X.
 */
using Calvilix.Calc;

namespace Calvilix.Calc.Tests;

// Variables, STO/RCL, CLRv, CLR, M+/M−, PreAns, CALC, SOLVE and ":".
public class MemoryTests
{
    [Fact]
    public void StoStoresTheLinesValueAndAlphaTypesTheVariable()
    {
        var c = new Calculator();
        // SHIFT RCL arms STO, and the next variable key stores 5 in A; after a result, STO stores
        // Ans.
        Assert.Contains("STO", c.Press("5 SHIFT RCL").Indicators);
        var s = c.Press("(−)");
        Assert.Equal("5→A", s.Input);
        Assert.Equal("5", s.Result);
        Assert.Equal("10", c.Press("ALPHA (−) × 2 =").Result);
        Assert.Equal("Ans→X", c.Press("SHIFT RCL )").Input);        // after a result: Ans
    }

    [Fact]
    public void StoOnALineInErrorStoresNothing()
    {
        var c = new Calculator();
        // B holds 7; STO on the unfinished "1 +" fails with Syntax ERROR, so B keeps 7.
        c.Press("7 SHIFT RCL °′″");
        Assert.Equal("Syntax ERROR", c.Press("1 + SHIFT RCL °′″").Error);
        Assert.Equal("7", c.Press("AC ALPHA °′″ =").Result);
    }

    [Fact]
    public void RclShowsAVariable()
    {
        var c = new Calculator();
        c.Press("3 SHIFT RCL hyp");
        Assert.Contains("RCL", c.Press("AC RCL").Indicators);
        Assert.Equal("3", c.Press("hyp").Result);
    }

    [Fact]
    public void ClrvClearsTheVariables()
    {
        var c = new Calculator();
        // 4 goes into a variable and into M; ALPHA RCL clears both, so the M indicator goes and
        // the variable reads 0.
        c.Press("4 SHIFT RCL sin 4 SHIFT RCL M+");
        Assert.Contains("M", c.State().Indicators);
        var s = c.Press("ALPHA RCL");
        Assert.DoesNotContain("M", s.Indicators);
        Assert.Equal("0", c.Press("ALPHA sin =").Result);
    }

    [Fact]
    public void ClrClearsSetupMemoryOrAll()
    {
        var c = new Calculator();
        Assert.Equal(new[] { "1:Setup", "2:Memory", "3:All" }, c.Press("SHIFT 9").Menu);
        // Sets Fix 2, LineIO and E = 8. CLR Setup restores MthIO but keeps E. CLR Memory keeps Fix
        // but zeroes E and Ans, so E+Ans shows 0.00 and history keeps the entry. CLR All empties
        // history and drops Fix.
        c.Press("AC SHIFT MODE 6 2 SHIFT MODE 2 8 SHIFT RCL cos SHIFT 9 1");
        Assert.Equal(SetupDisplay.MthIO, c.Setup.Display);
        Assert.Equal("8", c.Press("ALPHA cos =").Result);            // Setup keeps the memory
        c.Press("SHIFT MODE 6 2 SHIFT 9 2");
        Assert.Contains("FIX", c.State().Indicators);                // Memory keeps the setup
        Assert.Equal("0.00", c.Press("ALPHA cos + Ans =").Result);
        Assert.Single(c.History(), h => h[0] == "E+Ans");
        c.Press("SHIFT 9 3");
        Assert.Empty(c.History());
        Assert.DoesNotContain("FIX", c.State().Indicators);
    }

    [Fact]
    public void MPlusAndMMinusAddToMAndShowItsIndicator()
    {
        var c = new Calculator();
        // M becomes 5, then M− of 2×4 gives 5 − 8 = −3; adding 3 brings M back to 0, and the
        // indicator goes.
        var s = c.Press("5 M+");
        Assert.Equal("5M+", s.Input);
        Assert.Contains("M", s.Indicators);
        c.Press("2 × 4 SHIFT M+");
        Assert.Equal("−3", c.Press("ALPHA M+ =").Result);
        Assert.DoesNotContain("M", c.Press("3 M+").Indicators);
    }

    [Fact]
    public void PreAnsIsTheAnswerBeforeAns() => Assert.Equal("5", new Calculator().Press("5 = 7 = ALPHA Ans =").Result);

    [Fact]
    public void ColonSeparatesStatementsAndTheLastIsShown()
    {
        var c = new Calculator();
        // The statements run in order: 6, then 6+1 = 7, then 7×2 = 14, which leaves PreAns at 7.
        var s = c.Press("2 × 3 ALPHA ∫dx Ans + 1 ALPHA ∫dx Ans × 2 =");
        Assert.Equal("2×3:Ans+1:Ans×2", s.Input);
        Assert.Equal("14", s.Result);
        Assert.Equal("7", c.Press("ALPHA Ans =").Result);
    }

    [Fact]
    public void CalcAsksForEachVariableAndKeepsTheOldValueOnABareEquals()
    {
        var c = new Calculator();
        // CALC asks for A, then B, offering each current value: A = 2 and B = 3 give 5, and then a
        // bare = keeps A = 2, so B = 10 gives 12.
        var s = c.Press("ALPHA (−) + ALPHA °′″ CALC");
        Assert.Equal("A?", s.Prompt);
        Assert.Equal("0", s.Input);
        Assert.Equal("B?", c.Press("2 =").Prompt);
        Assert.Equal("5", c.Press("3 =").Result);
        s = c.Press("CALC");                                         // CALC again asks again
        Assert.Equal("A?", s.Prompt);
        Assert.Equal("2", s.Input);
        Assert.Equal("12", c.Press("= 1 0 =").Result);
    }

    [Fact]
    public void SolveFindsXFromItsStartValue()
    {
        var c = new Calculator();
        // Solving X² = 2 from 1 gives √2, and from −1 gives −√2; SolveLR shows left minus right at
        // the root. X − 3 with no = is solved as X − 3 = 0.
        Assert.Equal("X^(2)=2", c.Press("ALPHA ) x² ALPHA CALC 2").Input);
        Assert.Equal("X?", c.Press("SHIFT CALC").Prompt);
        var s = c.Press("1 =");
        Assert.Equal("X=1.414213562", s.Result);
        Assert.Equal("L−R=0", s.SolveLR);
        Assert.Equal("−1.414213562", c.Press("SHIFT CALC (−) 1 = ALPHA ) SHIFT =").Result);
        // a line without "=" is solved for 0
        Assert.Equal("X=3", c.Press("AC ALPHA ) − 3 SHIFT CALC =").Result);
        Assert.Null(c.Press("=").SolveLR);                           // a plain = shows no L−R
    }

    [Fact]
    public void SolveWithNoRootIsAMathError()
    {
        var c = new Calculator();
        // X² + 1 = 0 has no real root, and X keeps its start value 1.
        Assert.Equal("Math ERROR", c.Press("ALPHA ) x² + 1 SHIFT CALC 1 =").Error);
        Assert.Equal("1", c.Press("AC ALPHA ) =").Result);            // X keeps the start value
    }
}
