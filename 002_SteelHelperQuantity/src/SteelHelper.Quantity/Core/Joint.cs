/*
 * Holds one column-and-level joint: its key, the beams there and the aggregated sizes that the
 * diaphragm generator reads to size plates.
 */
#nullable enable

namespace SteelHelper.Quantity;

/// <summary>
/// 柱梁接合部。柱とレベルの組ごとに1つ
/// </summary>
public sealed class Joint
{
    /// <summary>柱ID。キー</summary>
    public Guid ColumnId { get; set; }
    /// <summary>柱芯線のレベル。キー</summary>
    public double Level { get; set; }
    /// <summary>接合部キー</summary>
    public string Key { get; set; } = "";
    public List<Guid> BeamIds { get; set; } = [];

    // ---- 以下はダイアフラム算定用の集約値 ----

    /// <summary>梁フランジ厚の最大値</summary>
    public double MaxFlangeThickness { get; set; }

    /// <summary>柱のせい・幅</summary>
    public double ColumnDepth { get; set; }
    public double ColumnWidth { get; set; }
    public bool ColumnIsRound { get; set; }

    /// <summary>接合部の位置</summary>
    public Pt Location { get; set;}
    /// <summary>階</summary>
    public Guid FloorId { get; set; }

    public static string MakeKey(Guid columnId, double level)
        => $"{columnId:N}@{Math.Round(level)}";
}
