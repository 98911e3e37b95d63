/*
 * Finds where beam ends meet columns or other beams, adds these as nodes to the result, then turns
 * column nodes into joints and warns about columns with nothing below them. Build splits the
 * ordered results into columns (posts included) and beams, and works out each column's height
 * range. Each beam end is tried against columns first, then girders, and, for small beams only,
 * other small beams. The first match is stored in result.Nodes and on the beam's StartNode or
 * EndNode. BuildJoints reads result.Nodes, so it must run after that loop. Every distance test
 * uses model.Settings.Tolerance in mm.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SteelHelper.Quantity;

/// <summary>節点と継手の検出エンジン</summary>
internal static class NodeEngine
{
    /// <summary>計算結果から節点 (柱-梁接合部) を検出する。結果に追加する。</summary>
    public static void Build(SteelModel model, CalcResult result)
    {
        double tol = model.Settings.Tolerance;

        // A column needs only its first point, which is its plan position; posts are kept so beams
        // can frame into them.
        var columns = result.Ordered.Where(r =>
            (r.Role == KindRole.Column || r.Role == KindRole.Post)
            && r.Member.ParticipatesInNodes && r.Member.Points.Count > 0).ToList();
        // Beams need two points because both the start and the end are tested.
        var beams = result.Ordered.Where(r =>
            (r.Role == KindRole.Girder || r.Role == KindRole.Beam)
            && r.Member.ParticipatesInNodes && r.Member.Points.Count >= 2).ToList();
        var girders = beams.Where(r => r.Role == KindRole.Girder).ToList();
        var smalls = beams.Where(r => r.Role == KindRole.Beam).ToList();

        // ToDictionary throws if two column results share a member Id; FindColumnNode later
        // indexes this map directly for every hit.
        var spans = columns.ToDictionary(r => r.Member.Id, r => ColumnSpan(model, r));

        // ---- 端点 → 節点 ----------------------------------------------
        foreach (var beam in beams)
        {
            double level = BeamLevel(model, beam);
            for (int end = 0; end < 2; end++)
            {
                Pt p = end == 0 ? beam.Member.Start : beam.Member.End;
                // Column hits take priority over beam hosts. A girder end is never hosted by a
                // small beam. If the girders list contains the beam itself, FindBeamNode skips it
                // by Id.
                Node? node = FindColumnNode(model, columns, spans, beam, p, level, end, tol)
                          ?? FindBeamNode(model, girders, beam, p, level, end, tol)
                          ?? (beam.Role == KindRole.Beam ? FindBeamNode(model, smalls, beam, p, level, end, tol) : null);
                // An end that matches nothing stays free and adds no node.
                if (node == null) continue;
                result.Nodes.Add(node);
                // End 0 is the start point and end 1 is the end point, which matches BeamEnd on
                // the node.
                if (end == 0) beam.StartNode = node; else beam.EndNode = node;
            }
        }

        // Joints come before the stacking check; the check does not read joints.
        BuildJoints(model, result, columns, tol);
        CheckStacking(model, result, columns, tol);
    }

    // ---- 柱が効く範囲 --------------------------------------------------

    /// <summary>柱の端点が節点になる高さの範囲 [下端, 上端]。足元・天端を含む。</summary>
    internal static (double bottom, double top) ColumnSpan(SteelModel model, MemberResult column)
    {
        // A column with no floor gets the range (0, 0), so only beams within tolerance of level 0
        // count as in range for it.
        if (column.Floor == null) return (0, 0);
        // Example: with Level 3000, BottomExtension 0, a story height of 3500 and TopExtension
        // 200, the range is [3000, 6700].
        double bottom = column.Floor.Level - column.Member.BottomExtension;
        double top = column.Floor.Level + model.StoryHeight(column.Floor) + column.Member.TopExtension;
        return (bottom, top);
    }

    /// <summary>梁の通り芯レベル</summary>
    internal static double BeamLevel(SteelModel model, MemberResult beam)
        => (beam.Floor?.Level ?? 0) + beam.Member.LevelOffset;

    // ---- 検出本体 ------------------------------------------------------

    private static Node? FindColumnNode(SteelModel model, List<MemberResult> columns, Dictionary<Guid, (double bottom, double top)> spans,
        MemberResult beam, Pt point, double level, int end, double tol)
    {
        // この点に柱の矩形が含まれているか (柱の回転角を考慮する)
        var hits = new List<MemberResult>();
        foreach (var c in columns)
        {
            // Only columns in the same space as the beam are tested.
            if (c.Member.SpaceId != beam.Member.SpaceId) continue;
            Section? s = c.Section;
            // A column with no section is treated as a square with 2 × tol sides.
            double width = s == null ? tol * 2 : ColumnWidth(s);
            double depth = s == null ? tol * 2 : s.A;
            if (Geo.InRotatedRect(point, c.Member.Start, width, depth, c.Member.Rotation, tol)) hits.Add(c);
        }
        // A point covered by no column returns null, so Build falls back to beam hosts.
        if (hits.Count == 0) return null;

        // 梁のレベルが柱の範囲に入る柱を優先し、天端が梁のレベルに合う柱、近い柱の順に選ぶ
        var prior = hits.Where(c =>
            spans.TryGetValue(c.Member.Id, out var span)
            && level >= span.bottom - tol && level <= span.top + tol).ToList();
        // If no hit has the beam level inside its range, every hit is still ranked. A column whose
        // top is within tol of the beam level ranks first, then the nearest column in plan; First
        // takes the single best one.
        var target = (prior.Count > 0 ? prior : hits)
            .OrderBy(c => Math.Abs(spans[c.Member.Id].top - level) <= tol ? 0 : 1)
            .ThenBy(c => (c.Member.Start - point).Length)
            .First();

        Section? ts = target.Section;
        // The host width is measured along the beam's axis. A column with no section gives 0.
        double widthProj = ts == null ? 0 : ProjectedWidth(ts, target.Member.Rotation, beam.Member.End - beam.Member.Start);
        return new Node
        {
            ColumnId = target.Member.Id,
            BeamId = beam.Member.Id,
            BeamEnd = end,
            Level = level,
            HostWidth = widthProj,
            Location = point,
        };
    }

    private static Node? FindBeamNode(SteelModel model, List<MemberResult> hosts,
        MemberResult beam, Pt point, double level, int end, double tol)
    {
        MemberResult? best = null;
        // Starting bestDist at tol means only hosts within tol of the segment qualify. Because the
        // test is <=, a later host at the same distance replaces an earlier one.
        double bestDist = tol;
        foreach (var host in hosts)
        {
            // Skipping the beam's own Id stops a beam from hosting itself when it is in the host
            // list.
            if (host.Member.Id == beam.Member.Id || host.Member.SpaceId != beam.Member.SpaceId) continue;
            // A host must be at the same level within tol, so beams on different levels never
            // join.
            if (Math.Abs(BeamLevel(model, host) - level) > tol) continue;
            double d = Geo.DistanceToSegment(point, host.Member.Start, host.Member.End);
            if (d <= bestDist) { bestDist = d; best = host; }
        }
        // When no host qualifies, null lets Build try the next candidate list.
        if (best == null) return null;
        return new Node
        {
            HostBeamId = best.Member.Id,
            BeamId = beam.Member.Id,
            BeamEnd = end,
            Level = level,
            HostWidth = best.Section?.B ?? 0,
            Location = point,
        };
    }

    /// <summary>柱断面の有効幅 (丸形鋼管は外径)</summary>
    internal static double ColumnWidth(Section section)
        => section.Shape == SectionShape.RoundTube || section.B <= 0 ? section.A : section.B;

    /// <summary>柱の回転角を考慮した、梁方向の有効寸法</summary>
    internal static double ProjectedWidth(Section section, double rotationDeg, Pt direction)
    {
        Pt d = direction.Normalized();
        // A zero-length beam has no direction, so the full depth A is returned.
        if (d.Length < 1e-9) return section.A;
        if (section.Shape == SectionShape.RoundTube) return section.A;

        double rad = rotationDeg * Math.PI / 180.0;
        Pt e1 = new Pt(Math.Cos(rad), Math.Sin(rad));   // B 方向（幅）
        Pt e2 = new Pt(-Math.Sin(rad), Math.Cos(rad));  // A 方向（せい）
        double wB = ColumnWidth(section) / 2, hA = section.A / 2;
        // Gives the rectangle's extent along d. Example: B 300, A 400, d (1,0): rotation 0 gives 2
        // × 150 = 300, rotation 90 gives 2 × 200 = 400, and rotation 45 gives about 2 × (106 +
        // 141) ≈ 495.
        return 2 * (wB * Math.Abs(d.Dot(e1)) + hA * Math.Abs(d.Dot(e2)));
    }

    // ---- 柱-梁接合部 ---------------------------------------------------

    private static void BuildJoints(SteelModel model, CalcResult result, List<MemberResult> columns, double tol)
    {
        // Only column-hosted nodes are grouped, one group per column Id.
        foreach (var group in result.Nodes.Where(n => n.ColumnId.HasValue).GroupBy(n => n.ColumnId!.Value))
        {
            var column = columns.FirstOrDefault(c => c.Member.Id == group.Key);
            // Posts are in the columns list but get no joints. Only role Column passes.
            if (column == null || column.Role != KindRole.Column) continue;

            // 同一高さの端点は 1 つの接合部にする
            foreach (var cluster in ClusterByLevel(group, tol))
            {
                // The joint level is the mean of the clustered node levels, so it can sit between
                // individual beam levels.
                double level = cluster.Average(n => n.Level);
                var joint = new Joint
                {
                    Key = Joint.MakeKey(column.Member.Id, level),
                    ColumnId = column.Member.Id,
                    Level = level,
                    BeamIds = cluster.Select(n => n.BeamId).Distinct().ToList(),
                    ColumnDepth = column.Section?.A ?? 0,
                    ColumnWidth = column.Section == null ? 0 : ColumnWidth(column.Section),
                    ColumnIsRound = column.Section?.Shape == SectionShape.RoundTube,
                    Location = column.Member.Start,
                    FloorId = column.Member.FloorId,
                };
                // MaxFlangeThickness only rises to the thickest flange of the joint's beams; beams
                // with no section count as 0.
                foreach (var bid in joint.BeamIds)
                    if (result.Members.TryGetValue(bid, out var b))
                    {
                        double t = b.Section?.FlangeThickness ?? 0;
                        if (t > joint.MaxFlangeThickness) joint.MaxFlangeThickness = t;
                    }
                result.Joints.Add(joint);
            }
        }
    }

    private static List<List<Node>> ClusterByLevel(IEnumerable<Node> nodes, double tol)
    {
        var clusters = new List<List<Node>>();
        foreach (var n in nodes.OrderBy(n => n.Level))
        {
            var last = clusters.Count > 0 ? clusters[^1] : null;
            // Each node is compared with the last node of the current cluster, not the first, so
            // levels chain. With tol 100, levels 0, 80 and 160 form one cluster even though 0 and
            // 160 are 160 apart.
            if (last != null && Math.Abs(n.Level - last[^1].Level) <= tol) last.Add(n);
            else clusters.Add([n]);
        }
        return clusters;
    }

    // ---- 警告 ----------------------------------------------------------

    private static void CheckStacking(SteelModel model, CalcResult result, List<MemberResult> columns, double tol)
    {
        var ground = model.LowestFloor;
        foreach (var column in columns)
        {
            // Posts, columns with no floor, and models with no lowest floor are not checked.
            if (column.Role != KindRole.Column || column.Floor == null || ground == null) continue;
            // Ground-floor columns have nothing below them to check.
            if (column.Floor.Id == ground.Id) continue;
            var below = model.FloorBelow(column.Floor);
            if (below == null) continue;
            // A match must be on the floor directly below, in the same space, and within 4 × tol
            // in plan. With tol 100 that is 400 mm.
            bool found = columns.Any(c => c.Member.FloorId == below.Id
                && c.Member.SpaceId == column.Member.SpaceId
                && (c.Member.Start - column.Member.Start).Length <= tol * 4);
            if (!found) result.Warnings.Add(new Warning(WarningKind.ColumnNotStacked,
                $"{column.Floor.Name} の柱「{column.Member.Name}」の下に {below.Name} の柱がありません",
                column.Member.Id));
        }
    }
}
