/*
 * A placed member held as data. It carries identity, placement (drawing, space, floor and points),
 * classification, and per-member overrides for section, grade, rounding, painting and
 * fireproofing. It also carries values used by direct-entry members. Derived properties decide
 * whether the member is direct entry and whether it joins node calculations. Clone copies it with
 * a new Id and its own point lists.
 */
namespace SteelHelper.Quantity;

/// <summary>配置した部材。番付記号・階・断面を持つ。</summary>
public sealed class Member
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>並び順。</summary>
    public int Order { get; set; }

    /// <summary>この部材が置かれた図面・空間。</summary>
    public Guid DrawingId { get; set; }
    public Guid SpaceId { get; set; }

    public string GridLabel { get; set; } = "";
    public int PageNumber { get; set; } = 1;
    public List<Pt> RawPoints { get; set; } = new();

    /// <summary>部材の点（mm）。</summary>
    public List<Pt> Points { get; set; } = new();

    public MemberShape Shape { get; set; } = MemberShape.Line;

    /// <summary>番付記号（B1、C1など）。</summary>
    public string Name { get; set; } = "";
    public Guid? MarkId { get; set; }
    public Guid KindId { get; set; }

    /// <summary>建てた数。</summary>
    public int Count { get; set; } = 1;

    /// <summary>どの階に置いた部材か。</summary>
    public Guid FloorId { get; set; }

    /// <summary>部材ごとに直した断面。</summary>
    public Guid? SectionOverrideId { get; set; }

    /// <summary>部材ごとに使う鋼材グレード。</summary>
    public Guid? GradeOverrideId { get; set; }

    /// <summary>上端・下端の延長。</summary>
    public double TopExtension { get; set; }
    public double BottomExtension { get; set; }

    /// <summary>作図面での回転角。</summary>
    public double Rotation { get; set; }

    /// <summary>レベルに対するオフセット（mm）。</summary>
    public double LevelOffset { get; set; }

    /// <summary>ブレースの形。</summary>
    public BraceForm Brace { get; set; }

    /// <summary>ピッチと、それを区切る範囲。</summary>
    public double Pitch { get; set; }
    public double PitchSpan { get; set; }

    /// <summary>配置間角（度）。</summary>
    public double? PitchAngle { get; set; }

    /// <summary>長さの指定値。</summary>
    public double LengthOverride { get; set; }

    /// <summary>部材ごとに直した丸め方。null なら既定の丸め方を使う。</summary>
    public LengthRounding? RoundingOverride { get; set; }

    /// <summary>直接指定材の重量。</summary>
    public double DirectWeight { get; set; }
    public double DirectPaintArea { get; set; }
    public double DirectFireproofArea { get; set; }

    /// <summary>塗装区分と耐火被覆区分。null は既定の設定を引く。</summary>
    public bool? Painted { get; set; }
    public FireproofKind? Fireproof { get; set; }

    /// <summary>重量への加減。</summary>
    public double WeightAdjust { get; set; }

    /// <summary>この部材が属するゾーン。</summary>
    public Guid? ZoneId { get; set; }

    /// <summary>作図色。0 なら部材の種類の色。</summary>
    public int Color { get; set; }

    public string Memo { get; set; } = "";

    /// <summary>調整行に出す、この番付の説明。</summary>
    public string AdjustMemo { get; set; } = "";

    public bool Visible { get; set; } = true;
    public bool IsDirect => Shape == MemberShape.Direct;
    /// <summary>
    /// Only non-direct members with a Count of exactly 1 take part, so BeamSplitter ignores columns
    /// with any other count.
    /// </summary>
    public bool ParticipatesInNodes => !IsDirect && Count == 1;

    /// <summary>
    /// With no points Start is default. With one point End equals Start. Otherwise End is the last
    /// point, and any intermediate points are passed over.
    /// </summary>
    public Pt Start => Points.Count > 0 ? Points[0] : default;
    public Pt End => Points.Count > 1 ? Points[^1] : Start;

    public Member Clone()
    {
        // MemberwiseClone shares reference fields, so both point lists are copied to keep edits to
        // the clone's points away from the original. The fresh Id keeps the copy distinct.
        Member copy = (Member)MemberwiseClone();
        copy.Id = Guid.NewGuid();
        copy.RawPoints = RawPoints.ToList();
        copy.Points = Points.ToList();
        return copy;
    }

    public override string ToString() => Name;
}
