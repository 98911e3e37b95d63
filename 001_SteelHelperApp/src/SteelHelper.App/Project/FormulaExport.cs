/*
 * Turns a CalcResult into plain-text formula lines, each written as "+value[label unit]". Build
 * picks the path from the unit: Piece gives bolt counts, Area gives paint and fireproofing areas,
 * and any other unit gives weights in tonnes. Weights and areas use the optional member-Id
 * selection, but bolts ignore both the selection and the granularity. Weight output also adds
 * attachments, the allowance and adjustments from the whole result, which the selection does not
 * filter.
 */
using System.Text;
using SteelHelper.Quantity;

namespace SteelHelper.App.Project;

/// <summary>計算式エクスポート</summary>
public static class FormulaExport
{
    /// <summary>
    /// 計算式出力。<paramref name="selection"/> が非 null ならその部材 Id の
    /// 計算書行（=写し範囲）のみ。null なら従来どおり全部材。
    /// </summary>
    public static string Build(CalcResult result, FormulaUnit unit, FormulaGranularity granularity,
                               IReadOnlyCollection<Guid>? selection = null)
        => unit switch
        {
            FormulaUnit.Piece => Bolts(result),
            FormulaUnit.Area => Areas(result, granularity, selection),
            _ => Weights(result, granularity, selection)
        };

    /// <summary>重量(t)計算式。</summary>
    private static string Weights(CalcResult result, FormulaGranularity granularity,
                                  IReadOnlyCollection<Guid>? selection)
    {
        var model = result.Model;
        var sb = new StringBuilder();
        // 写し範囲選択（写し先→「写し範囲を選択…」）の部材だけを対象にする。
        // null（既定）は従来どおり全部材。重量ゼロの部材は除く。
        var ordered = result.Ordered.Where(r => selection is null || selection.Contains(r.Member.Id))
            .Where(r => Math.Abs(r.DesignWeight) > 1e-9);
        // Member granularity writes one line per member. Otherwise members sharing a floor, kind
        // and section are merged into one line.
        if (granularity == FormulaGranularity.Member)
        {
            foreach (var r in ordered)
            {
                // Space adds a separator only next to a non-empty name. For example, floor "2F",
                // member "G1" and section "H-400" give "2F G1 H-400 t", and with no section the
                // result is "2F G1 t".
                var tail = $"{r.Floor?.Name}{Space(r.Floor?.Name)}" +
                           $"{r.Member.Name}{Space(r.Section?.Name)}{r.Section?.Name} t";
                // The precomputed DesignWeight is used when the formula cannot be built from
                // length. Otherwise the line reads multiplier*metres*tonnes-per-metre, e.g.
                // multiplier 2, 6 m and MassPerMeter 66 give "+2*6.000*0.0660[...]".
                if (r.Section is null || r.Section.IsAreaBased || r.Length <= 0)
                    sb.AppendLine($"+{r.DesignWeight / 1000.0:0.0000}[{tail}]");
                else
                    sb.AppendLine($"+{r.Multiplier}*{r.LengthM:0.000}*" +
                                  $"{r.Section.MassPerMeter / 1000.0:0.0000}[{tail}]");
            }
        }
        else
        {
            // Groups are ordered by the floor's Order value, and floors missing from FloorById
            // sort as 0. Groups on the same floor keep the order in which they first appear.
            foreach (var g in ordered
                .GroupBy(r => (r.Member.FloorId, r.Member.KindId, r.Section?.Id))
                .OrderBy(g => model.FloorById.TryGetValue(g.Key.FloorId, out var f) ? f.Order : 0))
            {
                var first = g.First();
                var floor = first.Floor?.Name ?? "";
                var kind = first.Kind?.Name ?? "";
                var section = first.Section?.Name ?? "";
                var tail = $"{floor} {kind}{Space(section)}{section} t";
                // Lengths are rounded to 3 decimals so that float noise does not split a group.
                // With one shared positive length on a length-based section, the multipliers are
                // summed: multipliers 2 and 3 at length 6000 give "+5*6.000*...".
                var lengths = g.Select(r => Math.Round(r.Length, 3)).Distinct().ToList();
                if (lengths.Count == 1 && first.Section is { IsAreaBased: false } && lengths[0] > 0)
                    sb.AppendLine(
                        $"+{g.Sum(r => r.Multiplier)}*{lengths[0] / 1000.0:0.000}*" +
                        $"{first.Section.MassPerMeter / 1000.0:0.0000}[{tail}]");
                else
                    sb.AppendLine($"+{g.Sum(r => r.DesignWeight) / 1000.0:0.0000}[{tail}]");
            }
        }

        // Nonzero attachment weights are summed per floor and kind. Unknown floors print an empty
        // name, and any kind not matched below is labelled as a gusset.
        foreach (var g in result.Attachments.Where(a => Math.Abs(a.Weight) > 1e-9)
            .GroupBy(a => (a.FloorId, a.Kind)))
        {
            var floor = model.FloorById.TryGetValue(g.Key.FloorId, out var f) ? f.Name : "";
            var kind = g.Key.Kind switch
            {
                AttachmentKind.Joint => "ダイア",
                AttachmentKind.Splice => "継手SPL",
                AttachmentKind.ColumnBase => "柱脚",
                _ => "ガセット"
            };
            sb.AppendLine($"+{g.Sum(a => a.Weight) / 1000.0:0.0000}[{floor} {kind} t]");
        }

        // The allowance line is written only when the allowance is nonzero.
        if (Math.Abs(result.AttachmentAllowance) > 1e-9)
            sb.AppendLine($"+{result.AttachmentAllowance / 1000.0:0.0000}[付帯（割増） t]");
        // Each nonzero adjustment gets its own line under its own name.
        foreach (var a in model.Adjustments.Where(a => Math.Abs(a.Weight) > 1e-9))
            sb.AppendLine($"+{a.Weight / 1000.0:0.0000}[{a.Name} t]");
        return sb.ToString();
    }

    /// <summary>本数（ボルト）計算式。</summary>
    private static string Bolts(CalcResult result)
    {
        var sb = new StringBuilder();
        // Only attachments with a positive count and a non-empty bolt name are counted. Column
        // bases are labelled anchor bolts and all others high-strength bolts. Lines are sorted by
        // that label, then by bolt name.
        foreach (var g in result.Attachments
            .Where(a => a.Bolts > 0 && a.BoltName.Length > 0)
            .GroupBy(a => (a.BoltName, Kind: a.Kind == AttachmentKind.ColumnBase ? "アンカーボルト" : "高力ボルト"))
            .OrderBy(g => g.Key.Kind).ThenBy(g => g.Key.BoltName))
            sb.AppendLine($"+{g.Sum(a => a.Bolts)}[{g.Key.Kind} {g.Key.BoltName} 本]");
        return sb.ToString();
    }

    /// <summary>面積(m2)計算式。</summary>
    private static string Areas(CalcResult result, FormulaGranularity granularity,
                                IReadOnlyCollection<Guid>? selection)
    {
        var model = result.Model;
        var sb = new StringBuilder();
        // 写し範囲選択（null は従来どおり全部材）
        var ordered = result.Ordered.Where(r => selection is null || selection.Contains(r.Member.Id));
        // Positive paint areas are summed per floor, in order of first appearance, to two
        // decimals. An unknown floor prints as "+12.34[ 錆止め塗装 m2]".
        foreach (var g in ordered.Where(r => r.PaintArea > 0).GroupBy(r => r.Member.FloorId))
        {
            var floor = model.FloorById.TryGetValue(g.Key, out var f) ? f.Name : "";
            sb.AppendLine($"+{g.Sum(r => r.PaintArea):0.00}[{floor} 錆止め塗装 m2]");
        }

        // Fireproofing areas are split by floor and covering kind. Any kind other than sprayed
        // rockwool is labelled fireproof board.
        foreach (var g in ordered.Where(r => r.FireproofArea > 0)
            .GroupBy(r => (r.Member.FloorId, r.Fireproof)))
        {
            var floor = model.FloorById.TryGetValue(g.Key.FloorId, out var f) ? f.Name : "";
            var kind = g.Key.Fireproof == FireproofKind.SprayedRockwool ? "吹付ロックウール" : "耐火板";
            sb.AppendLine($"+{g.Sum(r => r.FireproofArea):0.00}[{floor} 耐火被覆 {kind} m2]");
        }

        return sb.ToString();
    }

    /// <summary>値が空でなければ半角スペースを返す。</summary>
    private static string Space(string? value) => string.IsNullOrEmpty(value) ? "" : " ";
}
