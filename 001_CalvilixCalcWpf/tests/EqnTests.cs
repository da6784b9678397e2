/*
 * Walks MODE 2's coefficient table. = or an arrow stores the typed value in the current cell and
 * moves on, and a final = solves. ▲ ▼ then step through X=, Y=, Z=, and AC returns to the table
 * with its cells kept.
 */
using Calvilix.Calc;

namespace Calvilix.Calc.Tests;

// MODE 2: the EQN table, solving two and three unknowns, and a system without one solution.
public class EqnTests
{
    [Fact]
    public void TwoUnknowns()
    {
        var c = new Calculator();
        // MODE 2 then 1 picks two unknowns: each row holds a, b, c of aX + bY = c, starting at 0.
        var s = c.Press("MODE 2 1");
        Assert.Equal(new[] { "a", "b", "c" }, s.EqnHeaders);
        Assert.Equal(new[] { "0", "0", "0" }, s.EqnCells![1]);
        s = c.Press("1 = 1 = 3 = 1 = (−) 1");
        Assert.Equal("−1", s.Input);
        Assert.Equal((1, 1), (s.EqnRow, s.EqnCol));
        // The rows X + Y = 3 and X − Y = 1 give X = 2 and Y = 1.
        s = c.Press("= 1 =");
        Assert.Equal(new[] { "1", "−1", "1" }, s.EqnCells![1]);
        Assert.Equal((0, 0), (s.EqnRow, s.EqnCol));               // past the last cell: the first
        s = c.Press("=");
        Assert.Null(s.EqnCells);
        Assert.Equal(("X=", "2"), (s.Input, s.Result));
        s = c.Press("▼");
        Assert.Equal(("Y=", "1"), (s.Input, s.Result));
        Assert.Equal("X=", c.Press("▲").Input);
        Assert.NotNull(c.Press("AC").EqnCells);                   // back to the table
        Assert.Equal("3", c.Press("MODE 1 1 + 2 =").Result);       // and to COMP
    }

    [Fact]
    public void ThreeUnknownsWithArrowsBetweenCells()
    {
        var c = new Calculator();
        // The rows are 2X+Y−Z=8, −3X−Y+2Z=−11 and −2X+Y+2Z=−3, with the last −3 still being typed
        // when ▲ is pressed; the solution is 2, 3, −1.
        c.Press("MODE 2 2 2 = 1 = (−) 1 = 8 = (−) 3 = (−) 1 = 2 = (−) 1 1 = (−) 2 = 1 = 2 = (−) 3");
        var s = c.Press("▲");                                     // an arrow stores the typed value too
        Assert.Equal(new[] { "2", "1", "−1", "8" }, s.EqnCells![0]);
        Assert.Equal(new[] { "−2", "1", "2", "−3" }, s.EqnCells[2]);
        Assert.Equal((1, 3), (s.EqnRow, s.EqnCol));
        Assert.Equal("2", c.Press("=").Result);
        Assert.Equal("3", c.Press("▼").Result);
        Assert.Equal(("Z=", "−1"), (c.Press("▼").Input, c.State().Result));
    }

    [Fact]
    public void FractionalSolutionsAreExactInMthIO()
    {
        var c = new Calculator();
        // 3X = 1 and Y = 1, so X is the fraction 1/3.
        var s = c.Press("MODE 2 1 3 = 0 = 1 = 0 = 1 = 1 = =");
        Assert.Equal("1/3", s.Result);
        Assert.True(s.ExactResult);
        Assert.Equal("0.3333333333", c.Press("S⇔D").Result);
    }

    [Fact]
    public void ASystemWithoutOneSolutionIsAMathError()
    {
        var c = new Calculator();
        // The second row doubles the first, so there is no single solution; the last system has
        // determinant 1 and a right side of 10¹².
        var s = c.Press("MODE 2 1 1 = 2 = 3 = 2 = 4 = 6 = =");
        Assert.Equal("Math ERROR", s.Error);
        Assert.Null(s.EqnCells);
        Assert.Equal(new[] { "2", "4", "6" }, c.Press("AC").EqnCells![1]);
        Assert.Equal("1×10^12", c.Press("MODE 2 1 1 = 0 = 1 ×10ˣ 1 2 = 0 = 1 = 1 = =").Result);   // a large constant is no reason
    }
}
