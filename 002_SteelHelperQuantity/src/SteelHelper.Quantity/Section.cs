/*
 * Holds section dimensions and per-metre quantities, steel grades with a unit price and the shapes
 * each grade applies to, and a factory for a default grade list. Default grades take their ids
 * from StableId.From with the grade name rather than from Guid.NewGuid.
 */
namespace SteelHelper.Quantity;

/// <summary>断面。</summary>
public sealed class Section
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>H-400*200*8*13 の形。</summary>
    public string Name { get; set; } = "";
    public SectionShape Shape { get; set; }

    /// <summary>せい。丸形は直径。</summary>
    public double A { get; set; }
    /// <summary>幅。</summary>
    public double B { get; set; }
    /// <summary>ウェブの厚さ。</summary>
    public double T1 { get; set; }
    /// <summary>フランジの厚さ。</summary>
    public double T2 { get; set; }
    /// <summary>丸み。</summary>
    public double R { get; set; }

    public double MassPerMeter { get; set; }
    public double SurfacePerMeter { get; set; }
    public double FireproofPerMeter { get; set; }

    /// <summary>断面積（cm²）。</summary>
    public double AreaCm2 { get; set; }

    /// <summary>区分。</summary>
    public SteelCategory Category { get; set; }

    /// <summary>既定の鋼材グレード。</summary>
    public Guid? DefaultGradeId { get; set; }

    /// <summary>内蔵の標準セットから取った断面。</summary>
    public bool Builtin { get; set; }

    /// <summary>
    /// Only deck sections count as area-based.
    /// </summary>
    public bool IsAreaBased => Shape == SectionShape.Deck;
    /// <summary>
    /// Falls back to the web thickness T1 when T2 is not positive.
    /// </summary>
    public double FlangeThickness => T2 > 0 ? T2 : T1;

    public override string ToString() => Name;
}

/// <summary>鋼材グレードと単価。</summary>
public sealed class SteelGrade
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public double UnitPrice { get; set; }

    /// <summary>このグレードが使える形鋼。</summary>
    public List<SectionShape> Shapes { get; set; } = new();

    public string Memo { get; set; } = "";

    public SteelGrade Clone()
    {
        var clone = (SteelGrade)MemberwiseClone();
        // The Shapes list is copied so that editing the clone's shapes leaves the original
        // unchanged.
        clone.Shapes = [.. Shapes];
        return clone;
    }

    public override string ToString() => Name;
}

public static class GradeLibrary
{
    /// <summary>
    /// Each call builds new SteelGrade objects and a new list, so callers may edit the result
    /// freely.
    /// </summary>
    public static List<SteelGrade> CreateDefaults() =>
    [
        Grade("SN400B", 125000, SectionShape.H, SectionShape.Channel, SectionShape.Angle, SectionShape.Tee, SectionShape.Flat, SectionShape.Plate),
        Grade("SN490B", 138000, SectionShape.H, SectionShape.Channel, SectionShape.Tee, SectionShape.Flat, SectionShape.Plate),
        Grade("SS400",  118000, SectionShape.H, SectionShape.Channel, SectionShape.Angle, SectionShape.Tee, SectionShape.Flat, SectionShape.Plate, SectionShape.LipChannel),
        Grade("SM490A", 135000, SectionShape.H, SectionShape.Plate, SectionShape.Flat),
        Grade("STKR400", 132000, SectionShape.SquareTube),
        Grade("BCR295", 152000, SectionShape.SquareTube),
        Grade("BCP235", 158000, SectionShape.SquareTube),
        Grade("STK400", 130000, SectionShape.RoundTube),
        Grade("SNR490B", 148000, SectionShape.H, SectionShape.RoundTube)
    ];

    /// <summary>
    /// The params array becomes a separate List for each grade.
    /// </summary>
    private static SteelGrade Grade(string name, double price, params SectionShape[] shapes) => new()
    {
        Id = StableId.From("grade", name),
        Name = name,
        UnitPrice = price,
        Shapes = shapes.ToList()
    };
}
