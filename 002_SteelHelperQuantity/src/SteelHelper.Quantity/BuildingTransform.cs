/*
 * Maps page coordinates, whose Y axis points down, onto building coordinates with a rotation and a
 * translation built from two matching anchor pairs. ToPage undoes ToBuilding. The default value is
 * not aligned, and both methods then return the point unchanged.
 */
namespace SteelHelper.Quantity;

/// <summary>配置図を本建物の座標に載せる変換。2 基準点から作る。</summary>
public readonly struct BuildingTransform
{
    public static BuildingTransform Identity => default;

    private readonly bool _aligned;
    private readonly double _cos, _sin;
    private readonly double _srcX, _srcY, _dstX, _dstY;

    private BuildingTransform(double rotationRad, Pt source, Pt destination)
    {
        _aligned = true;
        _cos = Math.Cos(rotationRad);
        _sin = Math.Sin(rotationRad);
        _srcX = source.X;
        _srcY = source.Y;
        _dstX = destination.X;
        _dstY = destination.Y;
        RotationRad = rotationRad;
    }

    /// <summary>作図面の回転角（ラジアン）。</summary>
    public double RotationRad { get; }

    /// <summary>作図面の回転角（度）。</summary>
    public double RotationDeg => RotationRad * 180.0 / Math.PI;

    public bool IsAligned => _aligned;

    /// <summary>page a→b と building a→b から作る。</summary>
    public static BuildingTransform? FromAnchors(Pt pageA, Pt pageB, Pt buildingA, Pt buildingB)
    {
        // Page Y is negated so both anchor pairs are Y-up before their angles are compared.
        var pageU = new Pt(pageA.X, -pageA.Y);
        var pageV = new Pt(pageB.X, -pageB.Y);
        double span = (pageV - pageU).Length;
        if (span < 1e-6) return null;
        if ((buildingB - buildingA).Length < 1e-6) return null;

        // The rotation is the angle of the building anchor line minus the angle of the page anchor
        // line. No scale is solved, so page distances are kept as they are.
        double rotation = Math.Atan2(buildingB.Y - buildingA.Y, buildingB.X - buildingA.X)
            - Math.Atan2(pageV.Y - pageU.Y, pageV.X - pageU.X);
        return new BuildingTransform(rotation, pageU, buildingA);
    }

    public Pt ToBuilding(Pt pageMm)
    {
        if (!_aligned) return pageMm;
        double x = pageMm.X - _srcX;
        double y = -pageMm.Y - _srcY;
        return new Pt(_cos * x - _sin * y + _dstX, _sin * x + _cos * y + _dstY);
    }

    /// <summary>本建物の点を、配置図の座標に戻す。</summary>
    public Pt ToPage(Pt building)
    {
        if (!_aligned) return building;
        double x = building.X - _dstX;
        double y = building.Y - _dstY;
        // Applies the transposed rotation, adds the page origin back, and then negates Y to return
        // to page orientation.
        return new Pt(_cos * x + _sin * y + _srcX, -(-_sin * x + _cos * y + _srcY));
    }
}
