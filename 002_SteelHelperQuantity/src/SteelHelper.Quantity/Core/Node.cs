/*
 * Holds the connection data at one member end. A non-null ColumnId makes PositionsFor move that
 * end's splice inward by the bracket length.
 */
#nullable enable

namespace SteelHelper.Quantity;

/// <summary>
/// 部材端の接合情報
/// </summary>
public sealed class Node
{
    /// <summary>取り付く柱のID</summary>
    public Guid? ColumnId { get; set; }

    /// <summary>その位置で交わっている梁のID</summary>
    public Guid? HostBeamId { get; set; }
    /// <summary>この端を持つ梁のIDと端の番号</summary>
    public Guid BeamId { get; set; }
    public int BeamEnd { get; set; }

    /// <summary>柱が交わる位置のレベル。接合部キーの構成要素</summary>
    public double Level { get; set; }

    /// <summary>梁の場合の、梁幅（柱芯線位置の梁フランジ幅）</summary>
    public double HostWidth { get; set; }
    public Pt Location { get; set; }
}
