/*
 * Finds the fractions along a beam from a to b where it passes through the footprint of a column
 * in the same space whose floor range covers the beam's level. SplitRatios returns those fractions
 * sorted and merged, all strictly inside 0 to 1. Segments turns them into consecutive pieces
 * running from 0 to 1.
 */
namespace SteelHelper.Quantity;

/// <summary>梁を、柱の幅ゾーンと交わる箇所で分割する。</summary>
public static class BeamSplitter
{
    /// <summary>梁 [a,b] を、同じ空間の柱の幅ゾーンに入っている箇所で区切る。</summary>
    public static IReadOnlyList<double> SplitRatios(
        SteelModel model, Pt a, Pt b, double level, Guid spaceId)
    {
        double length = (b - a).Length;
        if (length < 1e-6) return [];

        double tol = model.Settings.Tolerance;
        var cuts = new List<double>();

        foreach (Member other in model.Members)
        {
            if (other.Points.Count == 0) continue;
            if (other.SpaceId != spaceId) continue;
            if (model.RoleOf(other) != KindRole.Column) continue;
            if (!other.ParticipatesInNodes) continue;
            Section? section = model.SectionOf(other);
            if (section == null) continue;

            double width = NodeEngine.ColumnWidth(section);
            double depth = section.A;
            if (!ContainsLevel(model, other, level, tol)) continue;

            Pt center = other.Points[0];
            // If either end of the beam already lies inside the column footprint, the beam frames
            // into that column rather than passing through it, so no cut is made.
            if (Geo.InRotatedRect(a, center, width, depth, other.Rotation, tol)) continue;
            if (Geo.InRotatedRect(b, center, width, depth, other.Rotation, tol)) continue;

            Pt hit = Geo.ClosestOnSegment(center, a, b);
            if (!Geo.InRotatedRect(hit, center, width, depth, other.Rotation, tol)) continue;

            // The cut sits at the column centre projected onto a→b, not at the footprint edge.
            // Ratios within 1e-4 of either end are dropped.
            double ratio = Geo.ParameterOnSegment(center, a, b);
            if (ratio is > 1e-4 and < 0.9999) cuts.Add(ratio);
        }

        cuts.Sort();
        var result = new List<double>();
        // Cuts closer together than tol in real length collapse into the first one. For example,
        // with length 6000 and tol 10, ratios 0.5 and 0.5015 are 9 mm apart, so only 0.5 is kept.
        foreach (double r in cuts)
            if (result.Count == 0 || (r - result[^1]) * length >= tol)
                result.Add(r);

        return result;
    }

    /// <summary>
    /// A column without a floor counts as covering every level. Otherwise its range runs from the
    /// floor level minus BottomExtension up to the floor level plus the story height plus
    /// TopExtension, widened by tol at both ends.
    /// </summary>
    private static bool ContainsLevel(SteelModel model, Member column, double level, double tol)
    {
        Floor? floor = model.FloorOf(column);
        if (floor == null) return true;
        double bottom = floor.Level - column.BottomExtension;
        double top = floor.Level + model.StoryHeight(floor) + column.TopExtension;
        return level >= bottom - tol && level <= top + tol;
    }

    /// <summary>分割比の列を、区間の列としてそのまま並べて返す。</summary>
    public static List<(double Start, double End)> Segments(IReadOnlyList<double> ratios)
    {
        // Ratios [0.3, 0.7] give (0,0.3), (0.3,0.7), (0.7,1). An empty list gives the single piece
        // (0,1).
        var result = new List<(double, double)>();
        double start = 0;
        foreach (double r in ratios)
        {
            result.Add((start, r));
            start = r;
        }
        result.Add((start, 1));
        return result;
    }
}
