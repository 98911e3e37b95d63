using System;

namespace SteelHelper.Quantity;

/// <summary>通り芯</summary>
public sealed class Grid
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>X 通りなら X 座標、Y 通りなら Y 座標</summary>
    public double Coordinate { get; set; }

    /// <summary>
    /// Axis decides whether Coordinate is read as an X or a Y value.
    /// </summary>
    public GridAxis Axis { get; set; }

    public override string ToString() => Name;
}
