/*
 * Builds an elevation along the line from a to b. Floor levels form the vertical scale, and grid
 * lines crossing the line become distance marks. Members from the calc result that lie within
 * tolerance of the line are projected to a distance along it and given a height range. Splices on
 * the placed members are added afterwards. Bounds are computed last because they depend on both
 * the levels and the members. Distances are measured from a along the unit direction, and offsets
 * perpendicular to it.
 */
namespace SteelHelper.Quantity;

/// <summary>
/// 軸組図に並べる部材。横軸は始点からの距離、縦軸は標高。
/// </summary>
public sealed class ElevationMember
{
    public Guid MemberId { get; set; }
    public string Name { get; set; } = "";
    public string MarkName { get; set; } = "";
    public string SectionName { get; set; } = "";
    public string FloorName { get; set; } = "";
    public ElevationShape Shape { get; set; }
    public int Color { get; set; }

    /// <summary>始点からの距離（両端）。</summary>
    public double From { get; set; }
    /// <summary>
    /// For columns, From and To are the same distance.
    /// </summary>
    public double To { get; set; }
    /// <summary>標高の下端、上端。</summary>
    public double Bottom { get; set; }
    public double Top { get; set; }
    /// <summary>断面の幅（柱の胴、梁の高さ、ブレースの幅）。</summary>
    public double Width { get; set; }
    /// <summary>ブレースが「××」形か。</summary>
    public bool Cross { get; set; }
    /// <summary>軸線からの離れ。</summary>
    public double Offset { get; set; }
}

/// <summary>軸組図の部材継ぎ記号。</summary>
public sealed class ElevationSplice
{
    public Guid MemberId { get; set; }
    public double Distance { get; set; }
    /// <summary>
    /// Copied from the vertical extent of the spliced member.
    /// </summary>
    public double Bottom { get; set; }
    public double Top { get; set; }
    public bool Rigid { get; set; }
    public string Description { get; set; } = "";
}

public sealed class ElevationLevel
{
    public double Level { get; set; }
    public string Name { get; set; } = "";
}

public sealed class ElevationGridMark
{
    public double Distance { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>軸組図。選んだ通りの軸線上に立つ部材を並べる。</summary>
public sealed class ElevationView
{
    /// <summary>軸組図の始点と終点。</summary>
    public Pt A { get; set; }
    public Pt B { get; set; }
    public double Tolerance { get; set; }

    /// <summary>始点から終点までの距離と、表示範囲（mm）。</summary>
    public double Length { get; set; }
    /// <summary>
    /// Filled in by SetBounds. These stay 0 when Build returns early for a zero-length line.
    /// </summary>
    public double MinDistance { get; set; }
    public double MaxDistance { get; set; }
    public double MinLevel { get; set; }
    public double MaxLevel { get; set; }

    public List<ElevationLevel> Levels { get; } = new();
    public List<ElevationGridMark> Grids { get; } = new();
    public List<ElevationMember> Members { get; } = new();
    public List<ElevationSplice> Splices { get; } = new();

    public bool IsEmpty => Members.Count == 0;
}

public static class ElevationBuilder
{
    /// <summary>どれだけずれた部材まで同じ軸線だとみなすか（mm）。</summary>
    public const double DefaultTolerance = 500;

    /// <summary>a から b への線に沿った軸組図を作る。</summary>
    public static ElevationView Build(SteelModel model, CalcResult result, Pt a, Pt b, double tolerance = DefaultTolerance)
    {
        var view = new ElevationView { A = a, B = b, Tolerance = tolerance };
        Pt vector = b - a;
        double length = vector.Length;
        view.Length = length;
        // A degenerate line returns a view with only A, B, Tolerance and Length set, and with no
        // levels, grids or members.
        if (length < 1e-6) return view;

        Pt unit = vector.Normalized();
        Pt normal = unit.Perp();

        // 床のレベルを縦軸に並べる
        foreach (Floor floor in model.OrderedFloors)
            view.Levels.Add(new ElevationLevel { Name = floor.Name, Level = floor.Level });

        // 軸線の芯を横軸（始点からの距離）に渡す
        foreach (Grid grid in model.Grids)
        {
            // An X grid is the vertical line x = Coordinate with direction (0,1). A Y grid is the
            // line y = Coordinate. Its crossing with the view line gives where the mark goes.
            Pt gridPoint = grid.Axis == GridAxis.X ? new Pt(grid.Coordinate, 0) : new Pt(0, grid.Coordinate);
            Pt gridDir = grid.Axis == GridAxis.X ? new Pt(0, 1) : new Pt(1, 0);
            Pt? hit = Geo.LineIntersection(a, vector, gridPoint, gridDir);
            if (hit == null) continue;
            double along = AlongB(hit.Value);
            // Grids that cross outside the line, extended by tolerance at each end, are skipped.
            if (along < -tolerance || along > length + tolerance) continue;
            view.Grids.Add(new ElevationGridMark { Name = grid.Name, Distance = along });
        }
        view.Grids.Sort((x, y) => x.Distance.CompareTo(y.Distance));

        foreach (MemberResult member in result.Ordered)
        {
            Member m = member.Member;
            // Hidden members, direct-entry members and decks are never drawn. Members without
            // points or a floor are skipped as well.
            if (!m.Visible || m.IsDirect || member.Role == KindRole.Deck) continue;
            if (m.Points.Count == 0 || member.Floor == null) continue;

            double story = model.StoryHeight(member.Floor);
            // The colour is the member's own when it is nonzero, otherwise the kind's colour,
            // otherwise 0.
            var elevationMember = new ElevationMember
            {
                MemberId = m.Id,
                Name = m.Name,
                MarkName = m.MarkId is { } markId && model.MarkById.TryGetValue(markId, out var mark) ? mark.Name : "",
                SectionName = member.Section?.Name ?? "",
                FloorName = member.Floor.Name,
                Color = m.Color != 0 ? m.Color : member.Kind?.Color ?? 0
            };

            if (member.Role is KindRole.Column or KindRole.Post)
            {
                // 軸線から離れた柱は除く
                Pt point = m.Start;
                // Columns and posts are placed by their start point alone.
                double offset = NormalDistance(point);
                if (offset > tolerance) continue;
                double along = AlongB(point);
                if (along < -tolerance || along > length + tolerance) continue;
                (double bottom, double top) = NodeEngine.ColumnSpan(model, member);
                // The height range comes from NodeEngine.ColumnSpan.
                elevationMember.Shape = ElevationShape.Column;
                elevationMember.From = elevationMember.To = along;
                elevationMember.Bottom = bottom;
                elevationMember.Top = top;
                elevationMember.Width = ColumnWidth(member.Section);
                elevationMember.Offset = offset;
            }
            else
            {
                Pt p1 = m.Start, p2 = m.End;
                double offset1 = NormalDistance(p1), offset2 = NormalDistance(p2);
                // Both ends must lie within tolerance of the line, so a member that crosses the
                // line at an angle is left out.
                if (Math.Max(offset1, offset2) > tolerance) continue;
                double d1 = AlongB(p1), d2 = AlongB(p2);
                // Ends are swapped so that From ≤ To whatever the member's direction. A member is
                // kept if any part of it overlaps the extended line.
                if (d1 > d2) (d1, d2) = (d2, d1);
                if (d2 < -tolerance || d1 > length + tolerance) continue;

                bool brace = member.Role == KindRole.Brace && m.Brace != BraceForm.Horizontal;
                // Braces that are not horizontal run from the floor level up one story height.
                // Beams, and horizontal braces, hang below NodeEngine.BeamLevel by their depth.
                // For example, a level of 3500 and an A of 400 give Bottom 3100 and Top 3500.
                double level = brace ? member.Floor.Level : NodeEngine.BeamLevel(model, member);
                double depth = brace ? BraceWidth(member.Section) : BeamDepth(member.Section);
                elevationMember.Shape = brace ? ElevationShape.Brace : ElevationShape.Beam;
                elevationMember.From = d1;
                elevationMember.To = d2;
                elevationMember.Bottom = brace ? level : level - depth;
                elevationMember.Top = brace ? level + story : level;
                elevationMember.Width = depth;
                elevationMember.Cross = brace && m.Brace == BraceForm.Cross;
                elevationMember.Offset = Math.Max(offset1, offset2);
            }

            view.Members.Add(elevationMember);
        }

        // AlongB is passed in so splice locations use the same distance measure as the members.
        AddSplices(view, result, AlongB);
        SetBounds(view);
        return view;

        double AlongB(Pt p) => (p - a).Dot(unit);
        double NormalDistance(Pt p) => Math.Abs((p - a).Dot(normal));
    }

    /// <summary>
    /// 軸組図に載った部材の部材継ぎを、軸組図の座標に変えて距離順に並べる。
    /// </summary>
    private static void AddSplices(ElevationView view, CalcResult result, Func<Pt, double> along)
    {
        if (view.Members.Count == 0) return;
        // Only splices whose source member was placed in this view are kept.
        var viewByMember = view.Members.ToDictionary(m => m.MemberId);
        foreach (Attachment attachment in result.Attachments)
        {
            if (attachment.Kind != AttachmentKind.Splice) continue;
            if (!viewByMember.TryGetValue(attachment.SourceMemberId, out ElevationMember? member)) continue;
            view.Splices.Add(new ElevationSplice
            {
                MemberId = member.MemberId,
                Distance = along(attachment.Location),
                Bottom = member.Bottom,
                Top = member.Top,
                Rigid = attachment.Joint == JointClass.Rigid,
                Description = attachment.Description
            });
        }
        view.Splices.Sort((x, y) => x.Distance.CompareTo(y.Distance));
    }

    /// <summary>
    /// Uses A for round tubes and for sections without a positive B, and B otherwise.
    /// </summary>
    private static double ColumnWidth(Section? section) => section == null ? 0
        : section.Shape == SectionShape.RoundTube || section.B <= 0 ? section.A : section.B;

    private static double BeamDepth(Section? section) => section?.A ?? 0;

    /// <summary>
    /// Uses the smaller of A and B when B is positive.
    /// </summary>
    private static double BraceWidth(Section? section) => section == null ? 0
        : section.B > 0 ? Math.Min(section.A, section.B) : section.A;

    private static void SetBounds(ElevationView view)
    {
        // The distance range always covers 0 to Length, even when there are no members.
        double minD = Math.Min(0, view.Length), maxD = Math.Max(0, view.Length);
        double minH = double.MaxValue, maxH = double.MinValue;
        foreach (ElevationLevel level in view.Levels)
        {
            minH = Math.Min(minH, level.Level);
            maxH = Math.Max(maxH, level.Level);
        }
        foreach (ElevationMember m in view.Members)
        {
            // Columns extend half their width on each side of their single distance. Beams and
            // braces use their end distances as they are.
            double half = m.Shape == ElevationShape.Column ? m.Width / 2 : 0;
            minD = Math.Min(minD, m.From - half);
            maxD = Math.Max(maxD, m.To + half);
            minH = Math.Min(minH, m.Bottom);
            maxH = Math.Max(maxH, m.Top);
        }

        // 高さが一つも無いときの既定の範囲
        if (minH > maxH) { maxH = 1; minH = 0; }
        // With no levels and no members, minH would stay above maxH, so the range falls back to 0
        // to 1.
        view.MinDistance = minD;
        view.MaxDistance = maxD;
        view.MinLevel = minH;
        view.MaxLevel = maxH;
    }
}
