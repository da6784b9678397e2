/*
 * Checks the scientific functions' results and their Math and Syntax errors, plus the display keys
 * ENG, FACT, DMS, DRG and INS. A test keeps one Calculator when it chains presses.
 */
using Calvilix.Calc;
using static Calvilix.Calc.Tests.CoreTests;

namespace Calvilix.Calc.Tests;

// The scientific function keys, in both display modes, and their domain errors.
public class FunctionTests
{
    /// <summary>
    /// Traced values: 5! = 120; 50 × 20% = 10; Ceil(2.5) + Floor(−2.5) = 3 − 3 = 0; log 1000 + ln e
    /// = 4; 10² + e⁰ = 101, and in LineIO the cube root of 8 adds 2 for 103; for cos 10⁹°, 10⁹ −
    /// 2777777 × 360 = 280, and cos 280° ≈ 0.1736.
    /// </summary>
    [Theory]
    [InlineData("5 SHIFT x⁻¹ =", "120")]
    [InlineData("hyp 7 4 5 =", "1")]                                // cot 45°
    [InlineData("SHIFT sin 0 . 5 =", "30")]
    [InlineData("SHIFT tan 1 =", "45")]
    [InlineData("5 SHIFT ÷ 2 =", "10")]                             // nCr
    [InlineData("5 SHIFT × 2 =", "20")]                             // nPr
    [InlineData("ALPHA × 1 2 SHIFT ) 1 8 ) =", "6")]                // GCD
    [InlineData("ALPHA ÷ 4 SHIFT ) 6 ) =", "12")]                   // LCM
    [InlineData("ALPHA a⁄b 7 SHIFT ) 3 ) =", "1")]                  // mod
    [InlineData("5 0 × 2 0 SHIFT ( =", "10")]                       // %
    [InlineData("SHIFT hyp (−) 3 ) =", "3")]                        // Abs
    [InlineData("ALPHA + 2 . 5 ) + ALPHA − (−) 2 . 5 ) =", "0")]    // Ceil 3, Floor −3
    [InlineData("log 1 0 0 0 ) + ln ALPHA ×10ˣ ) =", "4")]
    [InlineData("SHIFT √x 2 7 ) =", "3")]                           // ∛
    [InlineData("SHIFT log 2 ▶ + SHIFT ln 0 =", "101")]             // 10ˣ, eˣ
    [InlineData("hyp 1 0 ) + hyp 2 0 ) + hyp 3 0 ) + hyp 4 0 ) + hyp 5 1 ) + hyp 6 0 ) + hyp 8 1 ) =", "46")]
    [InlineData("SHIFT MODE 2 SHIFT log 2 ) + SHIFT ln 0 ) + 3 SHIFT xʸ 8 ) =", "103")]  // LineIO forms
    [InlineData("SHIFT MODE 4 SHIFT cos (−) 1 ) =", "π")]
    [InlineData("SHIFT MODE 5 SHIFT sin 1 ) =", "100")]
    [InlineData("cos 1 ×10ˣ 9 =", "0.1736481777")]                 // cos 280°: whole turns go first
    public void FunctionValues(string keys, string result) => Assert.Equal(result, Press(keys).Result);

    [Theory]
    [InlineData("SHIFT sin 2 =")]
    [InlineData("ln 0 =")]
    [InlineData("(−) 1 SHIFT x⁻¹ =")]                               // (−)1 x! is (−1)!
    [InlineData("2 . 5 SHIFT x⁻¹ =")]
    [InlineData("tan 9 0 =")]
    [InlineData("hyp 5 0 ) =")]                                      // cosh⁻¹ 0
    [InlineData("2 SHIFT ÷ 5 =")]
    [InlineData("ALPHA × 1 . 5 SHIFT ) 3 ) =")]
    [InlineData("0 x⁻¹ =")]
    [InlineData("( (−) 8 ) xʸ 0 . 5 =")]
    public void DomainErrorsAreMathErrors(string keys) => Assert.Equal("Math ERROR", Press(keys).Error);

    [Fact]
    public void PowersBindTighterThanTheSign()
    {
        // −2² is −(2²) = −4, and −8^(1/3) takes the real cube root −2.
        Assert.Equal("−4", Press("(−) 2 x² =").Result);
        Assert.Equal("−2", Press("(−) 8 xʸ 1 ÷ 3 =").Result);         // an odd root of a negative base
    }

    [Fact]
    public void CommaSeparatesArgumentsAndAWrongCountIsASyntaxError()
    {
        Assert.Equal("Syntax ERROR", Press("ALPHA × 2 ) =").Error);
        Assert.Equal("Syntax ERROR", Press("sin 1 SHIFT ) 2 ) =").Error);
    }

    [Fact]
    public void PolAndRecShowBothValuesAndStoreThemInXAndY()
    {
        var c = new Calculator();
        // Pol(3, 4) gives r = 5 and θ ≈ 53.13°, and r lands in X; Rec(2, 60°) gives X = 1 and Y =
        // √3, read back from Y as a decimal.
        Assert.Equal("r=5, θ=53.13010235", c.Press("SHIFT + 3 SHIFT ) 4 ) =").Result);
        Assert.Equal("5", c.Press("ALPHA ) =").Result);
        Assert.Equal("X=1, Y=1.732050808", c.Press("SHIFT − 2 SHIFT ) 6 0 ) =").Result);
        Assert.Equal("1.732050808", c.Press("ALPHA S⇔D SHIFT =").Result);
    }

    [Fact]
    public void RandomNumbersStayInTheirRanges()
    {
        for (int i = 0; i < 20; i++)
        {
            // Small Ran# values print as ×10^−n, so that part is rewritten to E- for double.Parse;
            // RanInt#(1, 6) must stay in 1…6.
            double r = double.Parse(Press("SHIFT . =").Result!.Replace("×10^−", "E-"));   // 0.002 shows as 2×10^−3
            Assert.InRange(r, 0, 0.999);
            Assert.Equal(r, Math.Round(r, 3));
            Assert.InRange(int.Parse(Press("ALPHA . 1 SHIFT ) 6 ) =").Result!), 1, 6);
        }
    }

    [Fact]
    public void RndRoundsToTheDisplayFormat()
    {
        // Under Fix 3, Rnd(1/3) is 0.333, so × 3 gives 0.999.
        Assert.Equal("0.999", Press("SHIFT MODE 6 3 SHIFT 0 1 ÷ 3 ) × 3 SHIFT =").Result);
        Assert.Equal("0.9999999999", Press("SHIFT 0 1 ÷ 3 ) × 3 =").Result);   // Norm 1: 10 digits
    }

    [Fact]
    public void PiAndE() => Assert.Equal("5.859874482", Press("SHIFT ×10ˣ + ALPHA ×10ˣ =").Result);

    [Fact]
    public void DegreesMinutesSecondsTypedAndToggled()
    {
        var c = new Calculator();
        Assert.Equal("1°30′0″", c.Press("1 °′″ 3 0 °′″ =").Result);
        Assert.Equal("1.5", c.Press("°′″").Result);
        Assert.Equal("1°30′0″", c.Press("°′″").Result);
        // 1°30′30″ = 1 + 30/60 + 30/3600 = 1.508333333.
        Assert.Equal("1.508333333", c.Press("1 °′″ 3 0 °′″ 3 0 °′″ SHIFT =").Result);
    }

    [Fact]
    public void FactWritesPrimeFactorsOfAWholeResult()
    {
        Assert.Equal("2³×3×5", Press("1 2 0 = SHIFT °′″").Result);
        Assert.Equal("Math ERROR", Press("1 . 5 = SHIFT °′″").Error);
    }

    [Fact]
    public void EngMovesTheExponentInStepsOfThree()
    {
        var c = new Calculator();
        // ENG raises the exponent by three and SHIFT ENG lowers it: 12345 goes to 12.345×10^3,
        // then 0.012345×10^6, and back through 12.345×10^3 to 12345×10^0.
        Assert.Equal("12.345×10^3", c.Press("1 2 3 4 5 = ENG").Result);
        Assert.Equal("0.012345×10^6", c.Press("ENG").Result);
        Assert.Equal("12345×10^0", c.Press("SHIFT ENG SHIFT ENG").Result);
        Assert.Equal("12.35×10^3", c.Press("SHIFT MODE 6 2 1 2 3 4 5 = ENG").Result);   // the digits follow Fix
    }

    [Fact]
    public void DrgMarksConvertToTheCurrentUnit()
    {
        var c = new Calculator();
        // π with the radian mark is 180 in degrees, 100 grads are 90° so their cosine is exactly
        // 0, and 30° in radian mode is π/6.
        Assert.Equal(new[] { "1:°", "2:ʳ", "3:ᵍ" }, c.Press("SHIFT ×10ˣ SHIFT Ans").Menu);
        Assert.Equal("180", c.Press("2 =").Result);
        Assert.Equal("90", c.Press("1 0 0 SHIFT Ans 3 =").Result);
        Assert.Equal("0", c.Press("cos 1 0 0 SHIFT Ans 3 ) =").Result);   // exactly 90°
        Assert.Equal("π/6", Press("SHIFT MODE 4 3 0 SHIFT Ans 1 =").Result);
    }

    [Fact]
    public void InsOverwritesInLineIO()
    {
        // In LineIO, INS makes typing overwrite: the 9 replaces the 2 under the cursor, and the
        // cursor then sits on the 3, which DEL removes.
        var c = new Calculator();
        Assert.Equal("193", c.Press("SHIFT MODE 2 1 2 3 ◀ ◀ SHIFT DEL 9").Input);
        Assert.Equal("19", c.Press("DEL").Input);                   // DEL takes the item at the cursor
    }
}
