/*
 * Holds the specs for connection parts: plates, splice types, column bases and diaphragms.
 * PlateSpec.Weight multiplies thickness by width and length converted from mm to m, then by the
 * plate density and the count, and by π/4 for circular plates. Splice and base weights are sums of
 * their plates. Each Clone copies nested plates, so changing a copy leaves the source unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SteelHelper.Quantity;

/// <summary>部品の鋼板</summary>
public sealed class PlateSpec
{
    public string Name { get; set; } = "";
    public double Thickness { get; set; }
    public double Width { get; set; }
    public double Length { get; set; }
    public int Count { get; set; } = 1;
    public Guid? GradeId { get; set; }

    /// <summary>円形の板。面積に π/4 を掛ける。</summary>
    public bool Circular { get; set; }

    /// <summary>単位重量 × 面積 × 枚数 (kg)</summary>
    public double Weight => Thickness * (Width / 1000) * (Length / 1000) * SectionLibrary.PlateDensity * Count * (Circular ? 0.7853981633974483 : 1);

    /// <summary>
    /// Every property is a value type or a string, so a memberwise copy is independent of the
    /// source.
    /// </summary>
    public PlateSpec Clone() => (PlateSpec)MemberwiseClone();

    public override string ToString() => $"{Name} PL-{Thickness:0.#}x{Width:0.#}x{Length:0.#} x{Count}";
}

/// <summary>柱-梁・梁-梁の継手の仕様</summary>
public sealed class SpliceType
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public JointClass Joint { get; set; }

    public BoltKind Bolt { get; set; }
    public int BoltDiameter { get; set; } = 22;
    public int FlangeBolts { get; set; }
    public int WebBolts { get; set; }
    /// <summary>
    /// The total is only the flange bolts plus the web bolts.
    /// </summary>
    public int TotalBolts => FlangeBolts + WebBolts;

    public List<PlateSpec> Plates { get; set; } = [];
    public string Memo { get; set; } = "";

    /// <summary>
    /// An empty plate list gives 0.
    /// </summary>
    public double PlateWeight => Plates.Sum(p => p.Weight);
    public string BoltName => $"M{BoltDiameter}({Bolt})";

    public SpliceType Clone()
    {
        var clone = (SpliceType)MemberwiseClone();
        // Without this line, the copy would share the same Plates list and the same plate objects
        // as the source.
        clone.Plates = Plates.Select(p => p.Clone()).ToList();
        return clone;
    }

    public override string ToString() => Name;
}

/// <summary>柱脚の仕様</summary>
public sealed class BaseType
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public BaseForm Form { get; set; }

    public PlateSpec BasePlate { get; set; } = new() { Name = "ベースPL", Count = 1 };
    /// <summary>
    /// A rib plate starts with Count 0, so it adds no weight until a count is set.
    /// </summary>
    public PlateSpec RibPlate { get; set; } = new() { Name = "リブPL", Count = 0 };

    public AnchorKind Anchor { get; set; }
    public int AnchorDiameter { get; set; } = 22;
    public double AnchorLength { get; set; } = 600;
    public int AnchorCount { get; set; } = 4;

    public double MortarThickness { get; set; } = 50;
    public string Memo { get; set; } = "";

    public double PlateWeight => BasePlate.Weight + RibPlate.Weight;
    public string AnchorName => $"M{AnchorDiameter}({Anchor})";

    public BaseType Clone()
    {
        var clone = (BaseType)MemberwiseClone();
        // Both plates are copied because a memberwise copy would share the PlateSpec objects.
        clone.BasePlate = BasePlate.Clone();
        clone.RibPlate = RibPlate.Clone();
        return clone;
    }

    public override string ToString() => Name;
}

/// <summary>ダイアフラムの仕様 (ランクアップ・出寸法)</summary>
public sealed class DiaphragmType
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public int RankUp { get; set; } = 2;
    public double Overhang { get; set; } = 25;
    public DiaphragmForm Form { get; set; }
    public Guid? GradeId { get; set; }

    /// <summary>
    /// Only value types and strings here, so a shallow copy is enough.
    /// </summary>
    public DiaphragmType Clone() => (DiaphragmType)MemberwiseClone();

    public override string ToString() => Name;
}
