/*
 * Stateless plane-geometry helpers over Pt values in mm. They cover point-in-rotated-rectangle
 * tests, projecting a point onto a segment, segment angles, line intersection, and area and length
 * sums over point lists. A segment whose squared length is below 1e-12 is treated as the single
 * point a.
 */
namespace SteelHelper.Quantity;

/// <summary>平面幾何ユーティリティ。</summary>
public static class Geo
{
    /// <summary>点pが回転矩形(中心・幅・奥行き・回転角)の内部かどうか(回転角は度)。</summary>
    public static bool InRotatedRect(Pt p, Pt center, double width, double depth, double rotationDeg, double margin = 0)
    {
        // Rotates the point's offset by the negative angle to bring it into the rectangle's own
        // axes. For example, at 90° an offset of (0,10) becomes roughly (10,0), which is then
        // checked against width/2.
        var rad = -rotationDeg * System.Math.PI / 180;
        var cos = System.Math.Cos(rad);
        var sin = System.Math.Sin(rad);
        var dx = p.X - center.X;
        var dy = p.Y - center.Y;
        var lx = cos * dx - sin * dy;
        var ly = sin * dx + cos * dy;
        // The margin widens both half-extents equally, and points exactly on the edge count as
        // inside.
        return System.Math.Abs(lx) <= width / 2 + margin && System.Math.Abs(ly) <= depth / 2 + margin;
    }

    /// <summary>点pと線分abの距離。</summary>
    public static double DistanceToSegment(Pt p, Pt a, Pt b)
    {
        return (p - ClosestOnSegment(p, a, b)).Length;
    }

    /// <summary>線分ab上でpに最も近い点。</summary>
    public static Pt ClosestOnSegment(Pt p, Pt a, Pt b)
    {
        var ab = b - a;
        var len2 = ab.Dot(ab);
        if (len2 < 1e-12)
        {
            return a;
        }

        // Projects p onto the line and clamps the parameter to [0,1] to stay on the segment. For
        // example, a=(0,0), b=(10,0), p=(15,3) gives t=1.5, which is clamped to 1 and returns
        // (10,0).
        var t = System.Math.Clamp((p - a).Dot(ab) / len2, 0, 1);
        return a + ab * t;
    }

    /// <summary>線分ab上の点pの正規化位置[0,1]。</summary>
    public static double ParameterOnSegment(Pt p, Pt a, Pt b)
    {
        var ab = b - a;
        var len2 = ab.Dot(ab);
        if (len2 < 1e-12)
        {
            return 0;
        }

        // Uses the same clamped projection as ClosestOnSegment, so points beyond either end report
        // 0 or 1.
        return System.Math.Clamp((p - a).Dot(ab) / len2, 0, 1);
    }

    /// <summary>線分abの角度(度)。</summary>
    public static double AngleDeg(Pt a, Pt b)
    {
        var d = b - a;
        // Atan2 gives an angle from the +X axis in the range -180 to 180 degrees.
        return System.Math.Atan2(d.Y, d.X) * 180 / System.Math.PI;
    }

    /// <summary>直線P1+t*D1と直線P2+s*D2の交点(平行ならnull)。</summary>
    public static Pt? LineIntersection(Pt p1, Pt d1, Pt p2, Pt d2)
    {
        // The 2D cross product of the directions is zero for parallel lines. The directions need
        // not be unit length, because t is measured in multiples of d1.
        var denom = d1.X * d2.Y - d1.Y * d2.X;
        if (System.Math.Abs(denom) < 1e-12)
        {
            return null;
        }

        var w = p2 - p1;
        // Solves t as cross(w, d2) / cross(d1, d2).
        var t = (w.X * d2.Y - w.Y * d2.X) / denom;
        return p1 + d1 * t;
    }

    /// <summary>閉じた折れ線の面積(mm2、符号なし)。</summary>
    public static double PolygonArea(IReadOnlyList<Pt> polygon)
    {
        if (polygon.Count < 3)
        {
            return 0;
        }

        double area = 0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            // Shoelace sum in which the modulo wraps to the first point, so the polygon need not
            // repeat it. The absolute value makes the orientation irrelevant; for example, a 1000
            // mm square gives 1e6.
            var q = polygon[(i + 1) % polygon.Count];
            area += p.X * q.Y - q.X * p.Y;
        }

        return System.Math.Abs(area) / 2;
    }

    /// <summary>閉じた折れ線の周長(mm)。</summary>
    public static double PolygonPerimeter(IReadOnlyList<Pt> polygon)
    {
        if (polygon.Count < 2)
        {
            return 0;
        }

        double len = 0;
        for (var i = 0; i < polygon.Count; i++)
        {
            // Includes the closing edge back to the first point, so a two-point list counts its
            // segment twice.
            len += (polygon[(i + 1) % polygon.Count] - polygon[i]).Length;
        }

        return len;
    }

    /// <summary>開いた折れ線の長さ(mm)。</summary>
    public static double PolylineLength(IReadOnlyList<Pt> points)
    {
        // Has no closing edge, and a list with fewer than two points yields 0.
        double len = 0;
        for (var i = 1; i < points.Count; i++)
        {
            len += (points[i] - points[i - 1]).Length;
        }

        return len;
    }
}
