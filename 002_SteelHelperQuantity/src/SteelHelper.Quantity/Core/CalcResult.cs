/*
 * Collects the output of one quantity calculation. Each MemberResult holds one member's lengths in
 * mm, deck area, multiplier, weights and paint and fireproofing areas. CalcResult keeps those
 * results twice: keyed by member id and in numbering order. Alongside them it keeps nodes, joints,
 * attachments, warnings and bolt counts. The settable fields are filled step by step by
 * QuantityEngine.Calculate. The totals and counts are recomputed on every read from those fields,
 * so reading them before the calculation finishes gives partial figures.
 */
namespace SteelHelper.Quantity;

/// <summary>長さ分解の1項(項名と寸法値)。</summary>
/// <param name="Label">項名。</param>
/// <param name="Millimeters">寸法値(mm、符号付き)。</param>
public readonly record struct LengthTerm(string Label, double Millimeters);

/// <summary>計算結果の1部材分。</summary>
public sealed class MemberResult
{
    public required Member Member { get; init; }
    /// <summary>
    /// Section, grade, kind and floor are nullable. A missing section makes Category fall back to
    /// Shape, and the weight step then sets body weight to zero.
    /// </summary>
    public Section? Section { get; init; }
    public SteelGrade? Grade { get; init; }
    public MemberKind? Kind { get; init; }
    public Floor? Floor { get; init; }
    public KindRole Role { get; init; }

    /// <summary>芯々長さ mm。</summary>
    public double CenterLength { get; set; }

    /// <summary>製品長さ mm(接合先の幅を控除した長さ)。</summary>
    public double ProductLength { get; set; }

    /// <summary>生の算出長さ mm(端数処理・最大長処理前)。</summary>
    public double RawLength { get; set; }

    /// <summary>端数処理・最大長処理を適用した長さ mm。</summary>
    public double Length { get; set; }

    /// <summary>
    /// Converts the rounded Length, not RawLength, so weights and areas that use it follow the
    /// rounding and stock-length choice.
    /// </summary>
    public double LengthM => Length / 1000;

    /// <summary>デッキ面積 m2。</summary>
    public double Area { get; set; }

    /// <summary>デッキ周長 mm。</summary>
    public double Perimeter { get; set; }

    /// <summary>
    /// Converts the deck perimeter from mm to m.
    /// </summary>
    public double PerimeterM => Perimeter / 1000;

    /// <summary>個数・ブレース本数を考慮した倍率。</summary>
    public int Multiplier { get; set; } = 1;

    /// <summary>本体質量 kg。</summary>
    public double BodyWeight { get; set; }

    /// <summary>質量補正 kg。</summary>
    public double Adjust => Member.WeightAdjust;

    /// <summary>設計質量 kg(本体+補正)。</summary>
    public double DesignWeight => BodyWeight + Adjust;

    /// <summary>所要質量 kg(区分係数を適用)。</summary>
    public double RequiredWeight { get; set; }

    /// <summary>塗装面積 m2。</summary>
    public double PaintArea { get; set; }

    /// <summary>耐火被覆面積 m2。</summary>
    public double FireproofArea { get; set; }

    public FireproofKind Fireproof { get; set; }

    /// <summary>長さ分解の各項。</summary>
    public List<LengthTerm> Terms { get; } = new();

    /// <summary>通り芯の名前による位置表示(例 X2通り Y6〜Y7)。</summary>
    public string GridLabel { get; set; } = "";

    /// <summary>始端節点(梁のみ)。</summary>
    public Node? StartNode { get; set; }

    /// <summary>終端節点(梁のみ)。</summary>
    public Node? EndNode { get; set; }

    /// <summary>
    /// True when rounding changed the length by more than 1e-6 mm. For example, a raw 5231 rounded
    /// up to 5240 counts as rounded, while an exact 5230 does not.
    /// </summary>
    public bool Rounded => System.Math.Abs(Length - RawLength) > 0.000_001;

    /// <summary>
    /// The Shape fallback lets category-factor lookups still get a value when no section was
    /// resolved.
    /// </summary>
    public SteelCategory Category => Section?.Category ?? SteelCategory.Shape;

    /// <summary>長さ分解を「項 + 項 = 合計」の形(m)で表した文字列。</summary>
    public string TermsText()
    {
        if (Terms.Count == 0)
        {
            return "";
        }

        var parts = new List<string>();
        for (var i = 0; i < Terms.Count; i++)
        {
            var term = Terms[i];
            // Uses the absolute value because the sign is written separately.
            var value = (System.Math.Abs(term.Millimeters) / 1000).ToString("0.000");
            // The first term gets a bare "-" or nothing, and later terms get "+ " or "- ". For
            // example, 7200 and -200 give "7.200(芯々) - 0.200(柱せい/2)".
            var sign = i == 0 ? (term.Millimeters < 0 ? "-" : "") : (term.Millimeters < 0 ? "- " : "+ ");
            parts.Add($"{sign}{value}({term.Label})");
        }

        // The total printed is RawLength, not the sum of the terms, so it matches the terms only
        // when they fully describe the raw length.
        return string.Join(" ", parts) + $" = {RawLength / 1000:0.000}";
    }
}

/// <summary>計算結果。</summary>
public sealed class CalcResult
{
    /// <summary>
    /// Kept because AdjustmentWeight and TotalDesignWeight read the model's adjustments again on
    /// every access.
    /// </summary>
    public required SteelModel Model { get; init; }

    /// <summary>部材ごとの結果(Member.Idで引く)。</summary>
    public Dictionary<Guid, MemberResult> Members { get; } = new();

    /// <summary>採番順の結果一覧。</summary>
    public List<MemberResult> Ordered { get; } = new();

    public List<Node> Nodes { get; } = new();
    public List<Joint> Joints { get; } = new();
    public List<Attachment> Attachments { get; } = new();
    public List<Warning> Warnings { get; } = new();

    /// <summary>部材本体質量の合計 kg。</summary>
    public double BodyWeight => Ordered.Sum(r => r.DesignWeight);

    /// <summary>附帯部品質量の合計 kg。</summary>
    public double AttachmentWeight => Attachments.Sum(a => a.Weight);

    /// <summary>附帯部品の引当 kg。</summary>
    public double AttachmentAllowance { get; set; }

    /// <summary>質量補正の合計 kg。</summary>
    public double AdjustmentWeight => Model.Adjustments.Sum(a => a.Weight);

    /// <summary>設計用総質量 kg。</summary>
    public double TotalDesignWeight => BodyWeight + AttachmentWeight + AttachmentAllowance + AdjustmentWeight;

    /// <summary>提出用総質量 kg(区分係数・附帯部品係数を適用)。</summary>
    public double TotalRequiredWeight { get; set; }

    /// <summary>ボルト等の集計(略号→本数)。</summary>
    public Dictionary<string, int> Bolts { get; } = new();

    /// <summary>未処理の附帯部品の件数。</summary>
    public int UnreviewedCount => Attachments.Count(a => !a.Reviewed);

    /// <summary>直接入力以外で符号が未登録の部材の件数。</summary>
    public int UnassignedCount => Ordered.Count(r => r.Member.MarkId == null && !r.Member.IsDirect);
}
