/*
 * Indexes a page's line segments in a grid of 24-point cells so that a cursor position can be
 * snapped to nearby geometry. TryBuild fetches the segments and passes them to the constructor,
 * which records each segment index in every cell its bounding box covers. Query collects the
 * indices from the cells around the point. It then tries endpoints, then pairwise intersections,
 * then perpendicular feet, and returns the first kind that yields a candidate within the
 * tolerance. The grid is filled only in the constructor, and this class only reads it and the
 * segment list afterwards.
 */
using System.Drawing;
using System.Linq;

namespace SteelHelper.App.Pdf;

/// <summary>
/// ページ単位の線分インデックス。ベクトル・スナップ（端点／交点／線上）に使う。
/// 座標はすべて page-pt（72dpi・左上原点）。線分抽出は <see cref="PdfiumPaths"/> で行う。
/// </summary>
public sealed class PageVectorIndex
{
    private readonly List<(PointF A, PointF B)> _segments;

    // グリッドは page-pt で固定（1 セル 24pt）。
    // ズーム時もグリッドは再構築せず、渡される公差（page-pt）で近傍を引く。
    private const float Cell = 24f;

    /// <summary>
    /// Limit passed to the segment extraction in TryBuild.
    /// </summary>
    private const int MaxSegments = 300_000;
    /// <summary>
    /// Only the first this many gathered segments are tested in pairs for intersections, which caps
    /// that step at 64·63/2 = 2016 pair tests.
    /// </summary>
    private const int MaxIntersectionCandidates = 64;

    /// <summary>端点スナップ候補から外す極小線分の最小長（page-pt）。</summary>
    private const float MinEndpointSegmentPt = 8f;

    private readonly float _minEndpointPt;
    /// <summary>
    /// Maps a cell (floor(x/24), floor(y/24)) to the indices of the segments whose bounding box
    /// touches it, so one segment may appear in several cells.
    /// </summary>
    private readonly Dictionary<(int, int), List<int>> _grid = new();

    public int SegmentCount => _segments.Count;

    public IReadOnlyList<(PointF A, PointF B)> Segments => _segments;

    internal PageVectorIndex(List<(PointF A, PointF B)> segments, float minEndpointPt = MinEndpointSegmentPt)
    {
        _segments = segments;
        _minEndpointPt = minEndpointPt;
        for (int i = 0; i < _segments.Count; i++)
        {
            (PointF a, PointF b) = _segments[i];
            // The segment is added to every cell of its bounding box, not only the cells it
            // crosses. For example, (0,0)-(50,0) gives x cells 0..2 and y cell 0, so it lands in
            // (0,0), (1,0) and (2,0).
            int minx = (int)Math.Floor(Math.Min(a.X, b.X) / Cell);
            int maxx = (int)Math.Floor(Math.Max(a.X, b.X) / Cell);
            int miny = (int)Math.Floor(Math.Min(a.Y, b.Y) / Cell);
            int maxy = (int)Math.Floor(Math.Max(a.Y, b.Y) / Cell);
            for (int gx = minx; gx <= maxx; gx++)
            for (int gy = miny; gy <= maxy; gy++)
            {
                if (!_grid.TryGetValue((gx, gy), out List<int>? list))
                    _grid[(gx, gy)] = list = [];
                list.Add(i);
            }
        }
    }

    /// <summary>PDF バイト列からビットマップ無しでインデックスを作る。失敗／PDF を開けなければ null。</summary>
    public static PageVectorIndex? TryBuild(byte[] pdfBytes, int pageIndex)
    {
        try
        {
            // Touches the Docnet singleton first so that its native setup has run before the
            // pdfium-based extraction.
            _ = Docnet.Core.DocLib.Instance;
            List<(PointF A, PointF B)>? segments = PdfiumPaths.ExtractSegments(pdfBytes, pageIndex, MaxSegments);
            return segments is null ? null : new PageVectorIndex(segments);
        }
        catch
        {
            // Any exception during extraction or indexing yields null instead of propagating.
            return null;
        }
    }

    /// <summary>近傍の線分から端点→交点→線上の優先でスナップ結果を返す。なければ null。</summary>
    public SnapResult? Query(PointF p, float tolerance)
    {
        List<int> near = Gather(p, tolerance);
        if (near.Count == 0)
            return null;

        float tol2 = tolerance * tolerance;

        // 端点スナップは極小線分を除外する（page-pt 基準）。
        float best = tol2;
        PointF? bestEnd = null;
        float minEndSq = _minEndpointPt * _minEndpointPt;
        foreach (int i in near)
        {
            (PointF a, PointF b) = _segments[i];
            // Segments shorter than _minEndpointPt are skipped in this pass only. A 5 pt segment
            // (25 < 64) still takes part in the intersection and on-line passes.
            if (DistSq(a, b) < minEndSq)
                continue;

            float da = DistSq(p, a);
            // Because the test is <=, a later candidate at equal distance replaces the earlier
            // one, and b wins a tie with a on the same segment.
            if (da <= best)
            {
                best = da;
                bestEnd = a;
            }

            float db = DistSq(p, b);
            if (db <= best)
            {
                best = db;
                bestEnd = b;
            }
        }

        if (bestEnd.HasValue)
            return new SnapResult(bestEnd.Value, SnapKind.Endpoint);

        best = tol2;
        PointF? bestIx = null;
        // Pairs come from the first 64 entries of near, in the order Gather produced them, so
        // segments beyond that are never tried for intersections.
        int cap = Math.Min(near.Count, MaxIntersectionCandidates);
        for (int i = 0; i < cap; i++)
        for (int j = i + 1; j < cap; j++)
        {
            if (Intersect(_segments[near[i]], _segments[near[j]]) is { } x)
            {
                float dist = DistSq(p, x);
                if (dist <= best)
                {
                    best = dist;
                    bestIx = x;
                }
            }
        }

        if (bestIx.HasValue)
            return new SnapResult(bestIx.Value, SnapKind.Intersection);

        // 線上スナップも page-pt 基準の公差で判定する。
        best = tol2;
        PointF? bestFoot = null;
        // This pass has no length filter: every gathered segment, even a very short one, can
        // supply a foot point.
        foreach (int i in near)
        {
            (PointF a, PointF b) = _segments[i];
            PointF f = Foot(p, a, b);
            float dist = DistSq(p, f);
            if (dist <= best)
            {
                best = dist;
                bestFoot = f;
            }
        }

        return bestFoot.HasValue
            ? new SnapResult(bestFoot.Value, SnapKind.OnLine)
            : null;
    }

    /// <summary>
    /// Collects each segment index registered in any cell that the square p ± tolerance overlaps,
    /// once each through the seen set. For example, p=(50,10) with tolerance 6 gives x cells 1..2
    /// and y cell 0. These are candidates only; Query applies the real distance tests.
    /// </summary>
    private List<int> Gather(PointF p, float tolerance)
    {
        var result = new List<int>();
        var seen = new HashSet<int>();
        int cx0 = (int)Math.Floor((p.X - tolerance) / Cell);
        int cx1 = (int)Math.Floor((p.X + tolerance) / Cell);
        int cy0 = (int)Math.Floor((p.Y - tolerance) / Cell);
        int cy1 = (int)Math.Floor((p.Y + tolerance) / Cell);
        for (int gx = cx0; gx <= cx1; gx++)
        for (int gy = cy0; gy <= cy1; gy++)
        {
            if (!_grid.TryGetValue((gx, gy), out List<int>? list))
                continue;
            foreach (int i in list)
                if (seen.Add(i))
                    result.Add(i);
        }

        return result;
    }

    private static float DistSq(PointF p, PointF q)
    {
        float dx = p.X - q.X;
        float dy = p.Y - q.Y;
        return (dx * dx) + (dy * dy);
    }

    /// <summary>
    /// Projects p onto segment a-b and clamps t to [0,1], so points beyond an end snap to that end.
    /// For example, a=(0,0), b=(10,0), p=(15,3) gives t=1.5, which clamps to 1 and yields the foot
    /// (10,0). A zero-length segment returns a.
    /// </summary>
    private static PointF Foot(PointF p, PointF a, PointF b)
    {
        float dx = b.X - a.X;
        float dy = b.Y - a.Y;
        float lenSq = (dx * dx) + (dy * dy);
        float t = lenSq < 1e-9f ? 0f : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
        t = Math.Clamp(t, 0f, 1f);
        return new PointF(a.X + (t * dx), a.Y + (t * dy));
    }

    /// <summary>
    /// Solves A1 + t·d1 = A2 + u·d2 using 2D cross products, and returns null for parallel or
    /// collinear pairs (cross near zero). t and u may overshoot [0,1] by 0.001, so segments that
    /// meet exactly at their endpoints still count despite float rounding.
    /// </summary>
    private static PointF? Intersect((PointF A, PointF B) seg1, (PointF A, PointF B) seg2)
    {
        float d1x = seg1.B.X - seg1.A.X;
        float d1y = seg1.B.Y - seg1.A.Y;
        float d2x = seg2.B.X - seg2.A.X;
        float d2y = seg2.B.Y - seg2.A.Y;
        float cross = (d1x * d2y) - (d1y * d2x);
        if (Math.Abs(cross) < 1e-9f)
            return null;

        float ex = seg2.A.X - seg1.A.X;
        float ey = seg2.A.Y - seg1.A.Y;
        float t = ((ex * d2y) - (ey * d2x)) / cross;
        float u = ((ex * d1y) - (ey * d1x)) / cross;
        const float slack = 1e-3f;
        if (t < -slack || t > 1f + slack || u < -slack || u > 1f + slack)
            return null;

        return new PointF(seg1.A.X + (t * d1x), seg1.A.Y + (t * d1y));
    }
}
