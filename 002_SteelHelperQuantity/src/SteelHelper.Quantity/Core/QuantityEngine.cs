/*
 * Turns a SteelModel into a CalcResult in fixed stages. It first creates one MemberResult per
 * member in Order sequence. It then builds nodes, computes lengths by member role, generates
 * attachments, computes weights, and finally sums the totals and runs validation. Beam lengths
 * read each result's StartNode and EndNode, which this class never assigns, so node building must
 * come before the length step. Weights use the rounded length, Area and Multiplier, so they must
 * follow the length step.
 */
namespace SteelHelper.Quantity;

/// <summary>数量計算エンジン。SteelModelから計算結果CalcResultを算出する。</summary>
public static class QuantityEngine
{
    /// <summary>Gridと部材端点の整合判定に使う許容差の最小値mm。</summary>
    internal const double GridSnapTolerance = 150;

    public static CalcResult Calculate(SteelModel model)
    {
        // Done before resolving each member's section, grade, kind, floor, role and fireproofing
        // below.
        model.InvalidateLookups();
        var result = new CalcResult { Model = model };

        // Ordered follows Member.Order. If two members share an Id, the dictionary keeps the later
        // one while Ordered keeps both.
        foreach (var m in model.Members.OrderBy(m => m.Order))
        {
            var r = new MemberResult
            {
                Member = m,
                Section = model.SectionOf(m),
                Grade = model.GradeOf(m),
                Kind = model.KindOf(m),
                Floor = model.FloorOf(m),
                Role = model.RoleOf(m),
                Fireproof = model.FireproofOf(m),
            };
            result.Members[m.Id] = r;
            result.Ordered.Add(r);
        }

        NodeEngine.Build(model, result);

        foreach (var r in result.Ordered)
        {
            ComputeLength(model, result, r);
        }

        // Runs between the length and weight steps.
        AttachmentEngine.Generate(model, result);

        foreach (var r in result.Ordered)
        {
            ComputeWeight(model, r);
        }

        // Must follow ComputeWeight because the totals sum each RequiredWeight.
        ComputeTotals(model, result);
        Validation.Run(model, result);

        return result;
    }

    private static void ComputeLength(SteelModel model, CalcResult result, MemberResult r)
    {
        var m = r.Member;
        if (m.IsDirect)
        {
            // Directly entered members take LengthOverride for all four lengths and a multiplier
            // of Count, at least 1. The early return skips terms, rounding and the grid label.
            r.RawLength = r.Length = r.ProductLength = r.CenterLength = m.LengthOverride;
            r.Multiplier = Math.Max(1, m.Count);

            return;
        }

        switch (r.Role)
        {
            case KindRole.Column:
            case KindRole.Post:
                ColumnLength(model, r);
                break;
            case KindRole.Brace:
                BraceLength(model, r);
                break;
            case KindRole.Deck:
                // Converts the area from mm2 to m2. Because the lengths are zero, ApplyRounding
                // returns them unchanged.
                r.Area = Geo.PolygonArea(m.Points) / 1e6;
                r.Perimeter = Geo.PolygonPerimeter(m.Points);
                r.RawLength = r.Length = 0;
                r.ProductLength = r.CenterLength = 0;
                break;
            case KindRole.Purlin:
                PurlinLength(model, r);
                break;
            default:
                BeamLength(model, result, r);
                break;
        }

        // A positive override replaces the computed terms and lengths but keeps the role's Area
        // and Multiplier. It is still rounded below.
        if (m.LengthOverride > 0)
        {
            r.Terms.Clear();
            r.Terms.Add(new LengthTerm("長さの上書き", m.LengthOverride));
            r.RawLength = r.CenterLength = r.ProductLength = m.LengthOverride;
        }

        r.Length = ApplyRounding(model.Settings, m, r.RawLength);
        // Combines the role multiplier with the member count, each at least 1. For example, a
        // cross brace with Count 3 gives 6.
        r.Multiplier = Math.Max(1, r.Multiplier) * Math.Max(1, m.Count);
        r.GridLabel = GridLabelOf(model, r);
    }

    private static void ColumnLength(SteelModel model, MemberResult r)
    {
        // With no floor, the lengths stay 0 and no terms are added.
        if (r.Floor == null)
        {
            return;
        }

        var h = model.StoryHeight(r.Floor);
        r.Terms.Add(new LengthTerm("階高", h));
        if (r.Member.TopExtension != 0)
        {
            r.Terms.Add(new LengthTerm("上端伸縮", r.Member.TopExtension));
        }

        if (r.Member.BottomExtension != 0)
        {
            r.Terms.Add(new LengthTerm("下端伸縮", r.Member.BottomExtension));
        }

        // Extensions are signed. For example, a storey height of 4000, top 300 and bottom -150
        // give 4150.
        var len = h + r.Member.TopExtension + r.Member.BottomExtension;
        r.RawLength = r.ProductLength = r.CenterLength = len;
    }

    private static void BeamLength(SteelModel model, CalcResult result, MemberResult r)
    {
        var m = r.Member;
        // The ends may be snapped to grid coordinates, so the centre length can differ from the
        // drawn length.
        var (a, b) = BeamEnds(model, m);
        var center = (b - a).Length;
        r.CenterLength = center;
        r.Terms.Add(new LengthTerm("芯々", center));

        double product = center;
        var start = r.StartNode;
        // Each node with a positive host width deducts half of it. For example, a 7200 centre
        // length with 400 at both ends gives a product length of 6800.
        if (start is { HostWidth: > 0 })
        {
            product -= start.HostWidth / 2;
            r.Terms.Add(new LengthTerm(HostLabel(result, start), -start.HostWidth / 2));
        }

        var end = r.EndNode;
        if (end is { HostWidth: > 0 })
        {
            product -= end.HostWidth / 2;
            r.Terms.Add(new LengthTerm(HostLabel(result, end), -end.HostWidth / 2));
        }

        // Clamped so that overlapping deductions cannot produce a negative length.
        r.ProductLength = Math.Max(0, product);
        r.RawLength = model.Settings.Basis == LengthBasis.Product ? r.ProductLength : r.CenterLength;
        if (model.Settings.Basis == LengthBasis.CenterToCenter)
        {
            // On a centre-to-centre basis, the negative deduction terms are dropped so the terms
            // add up to RawLength.
            r.Terms.RemoveAll(t => t.Millimeters < 0);
        }
    }

    private static string HostLabel(CalcResult result, Node node)
    {
        // A node with a column gets the column label. A host whose role is Beam gets the 小梁 label.
        // Any other node, including one whose host id is not found, gets the 大梁 label.
        if (node.ColumnId != null)
        {
            return "柱せい/2";
        }

        if (node.HostBeamId is { } id && result.Members.TryGetValue(id, out var host) && host.Role == KindRole.Beam)
        {
            return "小梁幅/2";
        }

        return "大梁幅/2";
    }

    /// <summary>梁の始終端。Gridに整合する部材は通り芯の座標で算出する。</summary>
    internal static (Pt Start, Pt End) BeamEnds(SteelModel model, Member member)
    {
        // Returns the raw ends when grid snapping is off or no grids exist.
        if (!model.Settings.UseGridDistance || model.Grids.Count == 0)
        {
            return (member.Start, member.End);
        }

        // Enforces a snap tolerance of at least 150 mm, even if the setting is smaller.
        var tol = Math.Max(model.Settings.Tolerance, GridSnapTolerance);
        return (SnapToGrid(model, member.Start, tol), SnapToGrid(model, member.End, tol));
    }

    /// <summary>端点をGridへスナップする。どの通りにも近くなければ入力座標を返す。</summary>
    internal static Pt SnapToGrid(SteelModel model, Pt p, double tolerance)
    {
        // Finds the nearest grid coordinate on one axis within tolerance, with ties going to the
        // later grid. Each axis is snapped independently. For example, with a tolerance of 150,
        // (7120,3400) with an X grid at 7200 and no Y grid nearby becomes (7200,3400).
        double? NearestCoordinate(GridAxis axis, double value)
        {
            double? best = null;
            var bestDistance = tolerance;
            foreach (var g in model.Grids)
            {
                if (g.Axis != axis)
                {
                    continue;
                }

                var d = Math.Abs(g.Coordinate - value);
                if (d <= bestDistance)
                {
                    bestDistance = d;
                    best = g.Coordinate;
                }
            }

            return best;
        }

        var x = NearestCoordinate(GridAxis.X, p.X) ?? p.X;
        var y = NearestCoordinate(GridAxis.Y, p.Y) ?? p.Y;
        return new Pt(x, y);
    }

    private static void BraceLength(SteelModel model, MemberResult r)
    {
        var m = r.Member;
        // The plan distance between the end points, without grid snapping.
        var horizontal = (m.End - m.Start).Length;

        if (m.Brace == BraceForm.Horizontal)
        {
            r.Terms.Add(new LengthTerm("水平投影長", horizontal));
            r.RawLength = r.ProductLength = r.CenterLength = horizontal;
            return;
        }

        var story = r.Floor == null ? 0 : model.StoryHeight(r.Floor);
        // Combines plan length and storey height by Pythagoras; for example, 3000 and 4000 give
        // 5000. With no floor the storey height is 0, so the slant equals the plan length.
        var slant = Math.Sqrt((horizontal * horizontal) + (story * story));
        r.Terms.Add(new LengthTerm("水平投影長", horizontal));
        r.Terms.Add(new LengthTerm("階高", story));
        r.RawLength = r.ProductLength = r.CenterLength = slant;
        if (m.Brace == BraceForm.Cross)
        {
            // A cross brace counts as two pieces.
            r.Multiplier = 2;
        }
    }

    private static void PurlinLength(SteelModel model, MemberResult r)
    {
        var m = r.Member;
        var len = Geo.PolylineLength(m.Points);
        r.Terms.Add(new LengthTerm("線長", len));
        r.RawLength = r.ProductLength = r.CenterLength = len;
        // The multiplier comes from PurlinLayout.Count, and ComputeLength later raises it to at
        // least 1.
        r.Multiplier = PurlinLayout.Count(m);
    }

    /// <summary>端数処理・最大長処理を適用する。項目ごとの上書きを優先する。</summary>
    internal static double ApplyRounding(ProjectSettings settings, Member member, double lengthMm)
    {
        // A per-member override takes priority. Zero or negative lengths, such as decks, are
        // returned unchanged.
        var mode = member.RoundingOverride ?? settings.Rounding;
        if (lengthMm <= 0)
        {
            return lengthMm;
        }

        switch (mode)
        {
            case LengthRounding.Millimeter:
                var unit = settings.RoundingUnit;
                // Rounds up to the unit, and the 1e-9 keeps exact multiples from being bumped. For
                // example, with unit 10, 5231 becomes 5240 and 5230 stays 5230. A unit of zero or
                // less leaves the length unchanged.
                return unit <= 0 ? lengthMm : Math.Ceiling((lengthMm / unit) - 1e-9) * unit;
            case LengthRounding.Stock:
                // Stock lengths are in metres, and the smallest one covering the length is chosen.
                // For example, with stocks 6, 9 and 12, a length of 7300 becomes 9000. Past the
                // longest stock the longest is returned; with no stocks the length is unchanged.
                foreach (var s in settings.StockLengths.OrderBy(s => s))
                {
                    if (s * 1000 >= lengthMm - 1e-6)
                    {
                        return s * 1000;
                    }
                }

                return settings.StockLengths.Count == 0 ? lengthMm : settings.StockLengths.Max() * 1000;
            default:
                return lengthMm;
        }
    }

    /// <summary>通り芯名による位置表示を作る。</summary>
    internal static string GridLabelOf(SteelModel model, MemberResult r)
    {
        // Point members get "X-Y", with "?" for an axis that has no grid within tolerance.
        if (model.Grids.Count == 0 || r.Member.Points.Count == 0)
        {
            return "";
        }

        var tol = Math.Max(model.Settings.Tolerance, GridSnapTolerance);
        if (r.Member.Shape == MemberShape.Point)
        {
            var gx = NearestGrid(model, GridAxis.X, r.Member.Start.X, tol);
            var gy = NearestGrid(model, GridAxis.Y, r.Member.Start.Y, tol);
            return (gx == null && gy == null) ? "" : $"{gx?.Name ?? "?"}-{gy?.Name ?? "?"}";
        }

        if (r.Member.Points.Count < 2)
        {
            return "";
        }

        var a = r.Member.Start;
        var b = r.Member.End;

        // Y通りに沿う
        var yGridA = NearestGrid(model, GridAxis.Y, a.Y, tol);
        var yGridB = NearestGrid(model, GridAxis.Y, b.Y, tol);
        // Both ends near the same Y grid name that grid, plus the X grids at each end when both
        // are found. Because Y is checked first, a member matching both cases is labelled along Y.
        if (yGridA != null && yGridB != null && yGridA.Id == yGridB.Id)
        {
            var gxA = NearestGrid(model, GridAxis.X, a.X, tol);
            var gxB = NearestGrid(model, GridAxis.X, b.X, tol);
            return gxA != null && gxB != null ? $"{yGridA.Name}通り {gxA.Name}〜{gxB.Name}" : $"{yGridA.Name}通り";
        }

        // X通りに沿う
        var xGridA = NearestGrid(model, GridAxis.X, a.X, tol);
        var xGridB = NearestGrid(model, GridAxis.X, b.X, tol);
        // Otherwise, ends sharing an X grid are labelled the same way, and anything else gets an
        // empty label.
        if (xGridA != null && xGridB != null && xGridA.Id == xGridB.Id)
        {
            var gyA = NearestGrid(model, GridAxis.Y, a.Y, tol);
            var gyB = NearestGrid(model, GridAxis.Y, b.Y, tol);
            return gyA != null && gyB != null ? $"{xGridA.Name}通り {gyA.Name}〜{gyB.Name}" : $"{xGridA.Name}通り";
        }

        return "";
    }

    /// <summary>座標に最も近い通り基準線。遠すぎる場合はnull。</summary>
    internal static Grid? NearestGrid(SteelModel model, GridAxis axis, double value, double tolerance)
    {
        // Same search as the local function in SnapToGrid but returns the Grid itself. Ties go to
        // the later grid, and null is returned when nothing lies within tolerance.
        Grid? best = null;
        var bestDistance = tolerance;
        foreach (var g in model.Grids)
        {
            if (g.Axis != axis)
            {
                continue;
            }

            var d = Math.Abs(g.Coordinate - value);
            if (d <= bestDistance)
            {
                bestDistance = d;
                best = g;
            }
        }

        return best;
    }

    private static void ComputeWeight(SteelModel model, MemberResult r)
    {
        var m = r.Member;
        var section = r.Section;

        // An entered weight is scaled only by Count, at least 1, and ignores Length and
        // Multiplier. The same applies to the entered paint and fireproofing areas.
        if (m.IsDirect || m.DirectWeight != 0)
        {
            r.BodyWeight = m.DirectWeight * Math.Max(1, m.Count);
            r.PaintArea = m.DirectPaintArea * Math.Max(1, m.Count);
            r.FireproofArea = m.DirectFireproofArea * Math.Max(1, m.Count);
        }
        else if (section == null)
        {
            // Paint and fireproofing areas are left at their default here.
            r.BodyWeight = 0;
        }
        else if (section.IsAreaBased)
        {
            // Area-based sections multiply their per-unit rates by the deck Area in m2 instead of
            // by length.
            r.BodyWeight = section.MassPerMeter * r.Area * r.Multiplier;
            r.PaintArea = model.PaintedOf(m) ? section.SurfacePerMeter * r.Area * r.Multiplier : 0;
            r.FireproofArea = r.Fireproof == FireproofKind.None ? 0 : section.FireproofPerMeter * r.Area * r.Multiplier;
        }
        else
        {
            // For example, 50 kg/m with Length 6000 and Multiplier 2 gives 600 kg.
            r.BodyWeight = section.MassPerMeter * r.LengthM * r.Multiplier;
            r.PaintArea = model.PaintedOf(m) ? section.SurfacePerMeter * r.LengthM * r.Multiplier : 0;
            r.FireproofArea = r.Fireproof == FireproofKind.None ? 0 : section.FireproofPerMeter * r.LengthM * r.Multiplier;
        }

        // The design weight already includes the member's weight adjustment, so the adjustment is
        // scaled by the category factor too.
        r.RequiredWeight = r.DesignWeight * model.Settings.FactorFor(r.Category);
    }

    private static void ComputeTotals(SteelModel model, CalcResult result)
    {
        var settings = model.Settings;
        // In BodyOnly mode the allowance is the design-weight total times (factor − 1). For
        // example, 10000 kg with a factor of 1.05 gives 500 kg.
        result.AttachmentAllowance = settings.Mode == PickupMode.BodyOnly
            ? result.BodyWeight * (settings.AttachmentFactor - 1)
            : 0;
        var total = result.Ordered.Sum(r => r.RequiredWeight);
        // Attachments use the plate factor, the allowance uses the shape factor, and each model
        // adjustment uses its own category factor.
        total += result.Attachments.Sum(a => a.Weight) * settings.PlateFactor;
        total += result.AttachmentAllowance * settings.ShapeFactor;
        total += model.Adjustments.Sum(a => a.Weight * settings.FactorFor(a.Category));
        result.TotalRequiredWeight = total;

        foreach (var a in result.Attachments)
        {
            // Only attachments with a positive count and a non-empty name are tallied. TryGetValue
            // leaves cur at 0 for a new name.
            if (a.Bolts > 0 && a.BoltName.Length > 0)
            {
                result.Bolts.TryGetValue(a.BoltName, out var cur);
                result.Bolts[a.BoltName] = cur + a.Bolts;
            }
        }
    }
}
