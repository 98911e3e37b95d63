/*
 * Holds one story: an Id, a display name, a base level in mm, a default height to the floor above,
 * and a sort order.
 */
using System;

namespace SteelHelper.Quantity;

/// <summary>階。高さ方向の区間を表す。</summary>
public sealed class Floor
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>基準高さ (mm)</summary>
    public double Level { get; set; }

    /// <summary>上階までの高さ (mm)</summary>
    public double DefaultHeight { get; set; } = 3500;

    public int Order { get; set; }

    public override string ToString() => Name;
}
