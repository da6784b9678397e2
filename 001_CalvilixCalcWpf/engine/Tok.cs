namespace Calvilix.Calc;

/// <summary>
/// One item of the input line: what a key or a pick inserts. <see cref="Text"/> is how the line
/// shows it; <see cref="Name"/> is what the evaluator reads, so that items that look alike stay
/// apart (the (−) sign and the − operator are both "−"; nCr shows as "C", like the variable C).
/// A function's name is its text without the "(" that opens its arguments.
/// </summary>
public sealed class Tok
{
    public string Text { get; }
    public string Name { get; }
    internal readonly double? Value;             // a constant
    internal readonly double Factor, Offset;      // a conversion: x × Factor + Offset (Factor 0: none)

    internal Tok(string text, string? name = null, double? value = null, double factor = 0, double offset = 0)
    {
        Text = text; Name = name ?? (text.Length > 1 ? text.TrimEnd('(') : text); Value = value; Factor = factor; Offset = offset;
    }

    // CODATA 2018 values (exact where the SI defines them).
    public static readonly Tok[] CONSTANTS =
    {
        new("c₀", "speed of light in vacuum", 299792458), new("h", "Planck constant", 6.62607015e-34),
        new("ħ", "reduced Planck constant", 1.054571817e-34), new("e", "elementary charge", 1.602176634e-19),
        new("k", "Boltzmann constant", 1.380649e-23), new("N_A", "Avogadro constant", 6.02214076e23),
        new("R", "molar gas constant", 8.314462618), new("F", "Faraday constant", 96485.33212),
        new("G", "Newtonian constant of gravitation", 6.67430e-11), new("g", "standard acceleration of gravity", 9.80665),
        new("mₚ", "proton mass", 1.67262192369e-27), new("mₙ", "neutron mass", 1.67492749804e-27),
        new("mₑ", "electron mass", 9.1093837015e-31), new("mμ", "muon mass", 1.883531627e-28),
        new("u", "atomic mass constant", 1.66053906660e-27), new("a₀", "Bohr radius", 5.29177210903e-11),
        new("ε₀", "vacuum electric permittivity", 8.8541878128e-12), new("μ₀", "vacuum magnetic permeability", 1.25663706212e-6),
        new("σ", "Stefan–Boltzmann constant", 5.670374419e-8), new("atm", "standard atmosphere", 101325),
    };

    // Each applies to the value before it: "2 in▶cm" is 2 × 2.54 = 5.08.
    public static readonly Tok[] CONVERSIONS =
    {
        Conv("in▶cm", 2.54), Conv("cm▶in", 1 / 2.54), Conv("ft▶m", 0.3048), Conv("m▶ft", 1 / 0.3048),
        Conv("yd▶m", 0.9144), Conv("m▶yd", 1 / 0.9144), Conv("mile▶km", 1.609344), Conv("km▶mile", 1 / 1.609344),
        Conv("n mile▶m", 1852), Conv("m▶n mile", 1 / 1852.0), Conv("acre▶m²", 4046.8564224), Conv("m²▶acre", 1 / 4046.8564224),
        Conv("gal(US)▶ℓ", 3.785411784), Conv("ℓ▶gal(US)", 1 / 3.785411784), Conv("km/h▶m/s", 1 / 3.6), Conv("m/s▶km/h", 3.6),
        Conv("oz▶g", 28.349523125), Conv("g▶oz", 1 / 28.349523125), Conv("lb▶kg", 0.45359237), Conv("kg▶lb", 1 / 0.45359237),
        Conv("atm▶Pa", 101325), Conv("Pa▶atm", 1 / 101325.0), Conv("mmHg▶Pa", 133.322387415), Conv("Pa▶mmHg", 1 / 133.322387415),
        Conv("hp▶kW", 0.745699872), Conv("kW▶hp", 1 / 0.745699872), Conv("J▶cal", 1 / 4.184), Conv("cal▶J", 4.184),
        Conv("°F▶°C", 5 / 9.0, -160 / 9.0), Conv("°C▶°F", 1.8, 32),
    };

    private static Tok Conv(string text, double factor, double offset = 0) => new(text, null, null, factor, offset);

    public static readonly Tok[] LIST_STATS =
        new[] { "Mean(", "σx(", "sx(", "Σx(", "Σx²(", "Median(", "Min(", "Max(" }.Select(t => new Tok(t)).ToArray();

    public static readonly Tok[] DISTR =
        new[] { "NormPD(", "NormCD(", "BinomPD(", "BinomCD(", "PoissonPD(", "PoissonCD(" }.Select(t => new Tok(t)).ToArray();
}
