/*
 * Builds the printable steel quantity reports for a project from a finished calculation result.
 * Each ReportKind maps to a title, a group and a builder method, and each builder turns the
 * CalcResult members and attachments into a ReportSection of already formatted string cells. Build
 * dispatches to the builder and turns empty or missing sections into null. The builders share
 * small formatters that convert kilograms to tonnes and millimetres to metres and blank out values
 * near zero, plus row helpers that mark shaded subtotal rows and bold total rows. ToDelimited
 * flattens any built section into tab- or comma-separated text.
 */
using System.Text;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Reporting;

/// <summary>SteelHelper の集計書。符号・材質・階・板厚で集計し、数量計算書 ／ 付帯部材一覧 ／
/// 長さ計算書 ／ 仕口・継手・柱脚・ボルト一覧を整える。数量計算書は「本体」と「付帯部材」を
/// 必ず分ける。</summary>
public static class SteelReports
{
    /// <summary>帳票の順序。</summary>
    public static readonly ReportKind[] All = Enum.GetValues<ReportKind>();

    /// <summary>
    /// Maps each kind to its printed heading; a value not listed here falls back to the enum name,
    /// so an added kind still gets a usable title.
    /// </summary>
    public static string Title(ReportKind kind) => kind switch
    {
        ReportKind.MarkSummary => "鉄骨数量集計表",
        ReportKind.GradeSummary => "材質別集計表",
        ReportKind.FloorSummary => "階別集計表",
        ReportKind.PlateSummary => "板厚別集計表",
        ReportKind.MemberList => "部材一覧表",
        ReportKind.WeightBreakdown => "鋼材内訳表",
        ReportKind.LengthSheet => "長さ計算書",
        ReportKind.JointList => "仕口一覧表",
        ReportKind.SpliceList => "継手一覧表",
        ReportKind.BaseList => "柱脚一覧表",
        ReportKind.BoltSummary => "ボルト集計表",
        ReportKind.CoatingSummary => "塗装・耐火被覆集計表",
        ReportKind.DeckSummary => "デッキ・コンクリート止め集計表",
        ReportKind.ZoneSummary => "工区別集計表",
        ReportKind.MarkList => "符号リスト",
        _ => kind.ToString()
    };

    /// <summary>
    /// CoatingSummary and MarkList are not listed in any arm, so they fall through to Record along
    /// with any kind added later.
    /// </summary>
    public static ReportGroup GroupOf(ReportKind kind) => kind switch
    {
        ReportKind.MarkSummary or ReportKind.GradeSummary or ReportKind.FloorSummary
            or ReportKind.PlateSummary or ReportKind.DeckSummary or ReportKind.ZoneSummary => ReportGroup.Summary,
        ReportKind.MemberList or ReportKind.WeightBreakdown or ReportKind.LengthSheet => ReportGroup.Detail,
        ReportKind.JointList or ReportKind.SpliceList or ReportKind.BaseList or ReportKind.BoltSummary => ReportGroup.Attachment,
        _ => ReportGroup.Record
    };

    /// <summary>
    /// Every group other than Summary, Detail and Attachment prints as the record label, Record
    /// included.
    /// </summary>
    public static string GroupName(ReportGroup group) => group switch
    {
        ReportGroup.Summary => "集計",
        ReportGroup.Detail => "明細",
        ReportGroup.Attachment => "付帯部材",
        _ => "記録"
    };

    /// <summary>初期選択。「鉄骨数量集計表」「部材一覧表」「符号リスト」だけを選ぶ。</summary>
    public static bool DefaultChecked(ReportKind kind) =>
        kind == ReportKind.MarkSummary || kind == ReportKind.MemberList || kind == ReportKind.MarkList;

    /// <summary>表紙。鉄骨工事の数量集計書は、数量（設計数量・所要数量・備考）を中心に置く。</summary>
    public static CoverInfo Cover(SteelProject project, CalcResult result) => new()
    {
        Title = "鉄骨数量集計書",
        ProjectName = project.DisplayName,
        Site = project.Info.Site,
        Author = project.Info.Author,
        Date = project.Info.Created.ToString("yyyy年M月d日"),
        Memo = project.Info.Memo,
        Total1Label = "設 計 数 量",
        Total1 = result.TotalDesignWeight / 1000.0,
        Total2Label = "所 要 数 量",
        Total2 = result.TotalRequiredWeight / 1000.0,
        TotalUnit = "t"
    };

    /// <summary>
    /// Single entry point for building one report; callers pass the kind and get either a section
    /// with at least one row or null.
    /// </summary>
    public static ReportSection? Build(ReportKind kind, SteelProject project, CalcResult result)
    {
        // ZoneSummary and DeckSummary return nullable sections, and the cast on the default arm
        // makes the whole switch nullable so an unknown kind yields null.
        var section = kind switch
        {
            ReportKind.MarkSummary => MarkSummary(project, result),
            ReportKind.GradeSummary => GradeSummary(project, result),
            ReportKind.FloorSummary => FloorSummary(project, result),
            ReportKind.PlateSummary => PlateSummary(project, result),
            ReportKind.MemberList => MemberList(project, result),
            ReportKind.WeightBreakdown => WeightBreakdown(project, result),
            ReportKind.LengthSheet => LengthSheet(project, result),
            ReportKind.JointList => JointList(project, result),
            ReportKind.SpliceList => SpliceList(project, result),
            ReportKind.BaseList => BaseList(project, result),
            ReportKind.BoltSummary => BoltSummary(project, result),
            ReportKind.CoatingSummary => CoatingSummary(project, result),
            ReportKind.DeckSummary => DeckSummary(project, result),
            ReportKind.ZoneSummary => ZoneSummary(project, result),
            ReportKind.MarkList => MarkList(project, result),
            _ => (ReportSection?)null
        };
        // The property pattern rejects both a null builder result and a section with zero rows.
        // Builders that always append a total or footer row, such as MarkSummary, MemberList and
        // MarkList, therefore always pass.
        return section is { Rows.Count: > 0 } ? section : null;
    }

    /// <summary>
    /// Converts kilograms to tonnes with three decimals, e.g. 1250 kg gives "1.250"; anything
    /// within 1e-9 of zero prints blank so empty cells stay empty, while negative deductions still
    /// print.
    /// </summary>
    private static string T(double kg) => Math.Abs(kg) < 1e-9 ? "" : (kg / 1000.0).ToString("0.000");

    /// <summary>
    /// Converts millimetres to metres with three decimals, e.g. 4500 mm gives "4.500", and blanks
    /// values near zero in the same way as T.
    /// </summary>
    private static string M(double mm) => Math.Abs(mm) < 1e-9 ? "" : (mm / 1000.0).ToString("0.000");

    /// <summary>
    /// Takes an area already in square metres, so no unit conversion happens here, only two-decimal
    /// formatting and blanking near zero.
    /// </summary>
    private static string A(double m2) => Math.Abs(m2) < 1e-9 ? "" : m2.ToString("0.00");

    /// <summary>本数は 0 のとき表示しない。</summary>
    private static string N(double count) => Math.Abs(count) < 1e-9 ? "" : count.ToString("0.##");

    /// <summary>
    /// Weight is a relative column width; right is used for numeric columns and wrap for long text
    /// such as grid labels or plate lists.
    /// </summary>
    private static ReportColumn Col(string header, float weight, bool right = false, bool wrap = false) =>
        new() { Header = header, Weight = weight, Right = right, Wrap = wrap };

    /// <summary>
    /// Plain data row; its cell count is expected to match the section's column count, which each
    /// builder keeps by passing explicit empty strings.
    /// </summary>
    private static ReportRow Row(params string[] cells) => new() { Cells = cells };

    /// <summary>
    /// Bold row, used for grand totals and section totals.
    /// </summary>
    private static ReportRow Total(params string[] cells) => new() { Cells = cells, Bold = true };

    /// <summary>
    /// Shaded row, used for per-group subtotals and for rows that are not members, such as project
    /// adjustments.
    /// </summary>
    private static ReportRow Sub(params string[] cells) => new() { Cells = cells, Shade = true };

    /// <summary>
    /// Groups members by kind in kind order, then by mark, section, grade and rounded length within
    /// each kind, adds a subtotal per kind, then the attachment, allowance and adjustment rows, and
    /// finally the grand total.
    /// </summary>
    private static ReportSection MarkSummary(SteelProject project, CalcResult result)
    {
        // Ten columns are defined here, and the column count passed to AddAttachmentRows below
        // must stay equal to this so the padded rows line up.
        var section = new ReportSection
        {
            Title = Title(ReportKind.MarkSummary),
            Landscape = true,
            RepeatRowCount = 0,
            Columns =
            [
                Col("部位", 1.0f), Col("符号", 0.9f), Col("断面", 1.9f), Col("材質", 1.0f),
                Col("本数", 0.7f, right: true), Col("単長 m", 0.9f, right: true), Col("総長 m", 1.0f, right: true),
                Col("単位質量 kg/m", 1.0f, right: true), Col("設計重量 t", 1.0f, right: true), Col("所要重量 t", 1.0f, right: true)
            ]
        };

        var model = project.Model;
        double totalDesign = 0, totalRequired = 0;
        // Only kinds present in model.Kinds are walked, so a member whose KindId matches no kind
        // appears in no row or total of this report.
        foreach (var kind in model.Kinds.OrderBy(k => k.Order))
        {
            // Filtering result.Ordered keeps the calculation's own member order inside each kind
            // before grouping.
            var members = result.Ordered.Where(r => r.Member.KindId == kind.Id).ToList();
            if (members.Count == 0)
            {
                continue;
            }

            double kindDesign = 0, kindRequired = 0;
            // Length is in millimetres and rounded to whole millimetres for the key, so 5999.6 and
            // 6000.2 share one line while 6000 and 6001 do not. Groups are sorted by mark name; a
            // null or unknown mark sorts as an empty name and so comes first.
            var groups = members.GroupBy(r => (r.Member.MarkId, r.Section?.Id, r.Grade?.Id, Math.Round(r.Length)))
                .OrderBy(g => model.MarkById.TryGetValue(g.Key.MarkId ?? Guid.Empty, out var mark) ? mark.Name : "");
            foreach (var g in groups)
            {
                // Unit length, section name, grade and unit mass are taken from the first member,
                // which all members of the group share by construction of the key.
                var first = g.First();
                // Count adds multipliers, so one member standing for three pieces counts as three.
                var count = g.Sum(r => r.Multiplier);
                // Total length in metres, e.g. a 6.0 m member with multiplier 2 plus one with
                // multiplier 1 gives 18.000. It is formatted directly rather than through M, so a
                // zero length shows "0.000".
                var length = g.Sum(r => r.LengthM * r.Multiplier);
                var design = g.Sum(r => r.DesignWeight);
                var required = g.Sum(r => r.RequiredWeight);
                kindDesign += design;
                kindRequired += required;
                section.Rows.Add(Row(
                    kind.Name,
                    model.MarkOf(first.Member)?.Name ?? "（未割当）",
                    first.Section?.Name ?? "",
                    first.Grade?.Name ?? "",
                    N(count),
                    M(first.Length), length.ToString("0.000"),
                    first.Section is null ? "" : first.Section.MassPerMeter.ToString("0.0"),
                    T(design), T(required)));
            }

            // Kind subtotal carries only the two weight columns; counts and lengths are not
            // subtotalled because different sections are mixed.
            section.Rows.Add(Sub(kind.Name + " 小計", "", "", "", "", "", "", "", T(kindDesign), T(kindRequired)));
            totalDesign += kindDesign;
            totalRequired += kindRequired;
        }

        // Passing the running totals by ref makes the grand total include attachment, allowance
        // and adjustment weights, which are added after all member kinds and before the total row.
        AddAttachmentRows(section, project, result, ref totalDesign, ref totalRequired, 10);

        // Grand total row of design and required weights across members and every non-member row
        // above.
        section.Rows.Add(Total("総計", "", "", "", "", "", "", "", T(totalDesign), T(totalRequired)));
        return section;
    }

    /// <summary>部材以外の集計行（付帯区分別・割増・増減）。</summary>
    private static void AddAttachmentRows(ReportSection section, SteelProject project, CalcResult result,
        ref double design, ref double required, int columns)
    {
        // Settings supply the factors that turn design weight into required weight for each
        // non-member row.
        var settings = project.Settings;

        // One shaded row per attachment kind, in the order each kind first appears in
        // result.Attachments.
        foreach (var group in result.Attachments.GroupBy(a => a.Kind))
        {
            var w = group.Sum(a => a.Weight);
            // A kind whose weights net to zero adds nothing and gets no row.
            if (Math.Abs(w) < 1e-9)
            {
                continue;
            }

            // Attachments are plate work, so required weight uses PlateFactor, e.g. 500 kg with a
            // factor of 1.03 gives 515 kg.
            var req = w * settings.PlateFactor;
            // The attachment count appears twice, as text in the mark column and as a number in
            // the count column.
            section.Rows.Add(Pad(columns, KindName(group.Key), $"{group.Count()} か所", "", "",
                N(group.Count()), "", "", "", T(w), T(req)));
            design += w;
            required += req;
        }

        // Allowance row only appears when the calculation produced a nonzero allowance. Its label
        // shows AttachmentFactor to two decimals, while its required weight applies ShapeFactor.
        if (Math.Abs(result.AttachmentAllowance) > 1e-9)
        {
            var req = result.AttachmentAllowance * settings.ShapeFactor;
            section.Rows.Add(Pad(columns, "付帯（割増）", $"本体 x {settings.AttachmentFactor:0.00}", "", "", "", "", "", "",
                T(result.AttachmentAllowance), T(req)));
            design += result.AttachmentAllowance;
            required += req;
        }

        // Project-wide adjustments each get their own row, with the name in the mark column and
        // the expression in the section column.
        foreach (var adj in project.Model.Adjustments)
        {
            var w = adj.Weight;
            if (Math.Abs(w) < 1e-9)
            {
                continue;
            }

            // Required weight uses the factor the settings return for the adjustment's category,
            // so adjustments of different categories can scale differently.
            var req = w * settings.FactorFor(adj.Category);
            section.Rows.Add(Pad(columns, "（増減）", adj.Name, adj.Expression, "", "", "", "", "", T(w), T(req)));
            design += w;
            required += req;
        }
    }

    /// <summary>
    /// Pads or truncates the given cells to exactly the requested column count; e.g. four cells
    /// with a count of 10 give four values and six empty strings, and cells past the count are
    /// dropped. Every padded row is shaded.
    /// </summary>
    private static ReportRow Pad(int columns, params string[] cells)
    {
        var padded = new string[columns];
        for (var i = 0; i < columns; i++)
        {
            padded[i] = i < cells.Length ? cells[i] : "";
        }

        return new ReportRow { Cells = padded, Shade = true };
    }

    /// <summary>
    /// Attachment kinds other than joint, splice and column base are labelled as gussets.
    /// </summary>
    internal static string KindName(AttachmentKind kind) => kind switch
    {
        AttachmentKind.Joint => "仕口（ダイアフラム）",
        AttachmentKind.Splice => "継手（SPL）",
        AttachmentKind.ColumnBase => "柱脚",
        _ => "ガセット"
    };

    /// <summary>
    /// Sums members by grade name and then by section name, with a reference cost column computed
    /// from the grade's unit price.
    /// </summary>
    private static ReportSection GradeSummary(SteelProject project, CalcResult result)
    {
        var section = new ReportSection
        {
            Title = Title(ReportKind.GradeSummary),
            Columns =
            [
                Col("材質", 1.2f), Col("断面", 2.2f), Col("本数", 0.8f, right: true), Col("総長 m", 1.1f, right: true),
                Col("設計重量 t", 1.2f, right: true), Col("所要重量 t", 1.2f, right: true), Col("金額（参考）", 1.3f, right: true)
            ]
        };

        double totalD = 0, totalR = 0, totalCost = 0;
        // Members without a section are left out entirely, totals included; members with no grade
        // are grouped under the unset-grade label.
        var byGrade = result.Ordered.Where(r => r.Section is not null)
            .GroupBy(r => r.Grade?.Name ?? "（未設定）").OrderBy(g => g.Key);
        foreach (var g in byGrade)
        {
            double gd = 0, gr = 0, gc = 0;
            // The unit price comes from the first member's grade in the group, so grades that
            // share a name all use that one price; no grade means 0, which leaves the cost column
            // blank.
            var unitPrice = g.First().Grade?.UnitPrice ?? 0;
            foreach (var s in g.GroupBy(r => r.Section!.Name).OrderBy(x => x.Key))
            {
                var design = s.Sum(r => r.DesignWeight);
                var req = s.Sum(r => r.RequiredWeight);
                // Cost is required tonnes times the unit price, e.g. 2500 kg at 100,000 per tonne
                // gives 250,000; costs under 1 print blank and larger ones use thousands
                // separators.
                var cost = req / 1000.0 * unitPrice;
                gd += design;
                gr += req;
                gc += cost;
                // Count and total length here sum multipliers and LengthM times multiplier over
                // all members of one grade and section, regardless of their individual lengths.
                section.Rows.Add(Row(g.Key, s.Key, N(s.Sum(r => r.Multiplier)), s.Sum(r => r.LengthM * r.Multiplier).ToString("0.000"),
                    T(design), T(req), cost < 1 ? "" : cost.ToString("#,0")));
            }

            section.Rows.Add(Sub(g.Key + " 小計", "", "", "", T(gd), T(gr), gc < 1 ? "" : gc.ToString("#,0")));
            totalD += gd;
            totalR += gr;
            totalCost += gc;
        }

        section.Rows.Add(Total("総計", "", "", "", T(totalD), T(totalR), totalCost < 1 ? "" : totalCost.ToString("#,0")));
        return section;
    }

    /// <summary>
    /// Walks floors in their defined order; for each floor it lists member weights by rank and kind
    /// name, then attachment weights by kind, then a floor subtotal.
    /// </summary>
    private static ReportSection FloorSummary(SteelProject project, CalcResult result)
    {
        var section = new ReportSection
        {
            Title = Title(ReportKind.FloorSummary),
            Columns =
            [
                Col("階", 1.0f), Col("部材ランク", 1.3f), Col("部位", 1.3f),
                Col("本数", 0.8f, right: true), Col("総長 m", 1.1f, right: true),
                Col("設計重量 t", 1.2f, right: true), Col("所要重量 t", 1.2f, right: true)
            ]
        };

        double totalD = 0, totalR = 0;
        foreach (var floor in project.Model.OrderedFloors)
        {
            // Members and attachments are matched by floor id, so items on a floor not in
            // OrderedFloors never appear. The allowance and project adjustments are not included
            // in this report.
            var members = result.Ordered.Where(r => r.Member.FloorId == floor.Id).ToList();
            var attachments = result.Attachments.Where(a => a.FloorId == floor.Id).ToList();
            // A floor with neither members nor attachments gets no rows at all, not even a
            // subtotal.
            if (members.Count == 0 && attachments.Count == 0)
            {
                continue;
            }

            double floorD = 0, floorR = 0;
            // Ranks follow the enum's declaration order, so the rank blocks always appear in the
            // same sequence on every floor.
            foreach (MemberRank rank in Enum.GetValues<MemberRank>())
            {
                // A member with no kind is treated as Misc rank and grouped under an empty kind
                // name.
                var rankMembers = members.Where(r => (r.Kind?.Rank ?? MemberRank.Misc) == rank).ToList();
                if (rankMembers.Count == 0)
                {
                    continue;
                }

                foreach (var kind in rankMembers.GroupBy(r => r.Kind?.Name ?? "").OrderBy(g => g.Key))
                {
                    var design = kind.Sum(r => r.DesignWeight);
                    var required = kind.Sum(r => r.RequiredWeight);
                    floorD += design;
                    floorR += required;
                    section.Rows.Add(Row(floor.Name, RankName(rank), kind.Key,
                        N(kind.Sum(r => r.Multiplier)), kind.Sum(r => r.LengthM * r.Multiplier).ToString("0.000"),
                        T(design), T(required)));
                }
            }

            foreach (var group in attachments.GroupBy(a => a.Kind))
            {
                var w = group.Sum(a => a.Weight);
                if (Math.Abs(w) < 1e-9)
                {
                    continue;
                }

                // Attachment required weight uses PlateFactor, the same rule AddAttachmentRows
                // applies in the mark summary.
                var req = w * project.Settings.PlateFactor;
                floorD += w;
                floorR += req;
                section.Rows.Add(Row(floor.Name, "付帯", KindName(group.Key), N(group.Count()), "", T(w), T(req)));
            }

            section.Rows.Add(Sub(floor.Name + " 小計", "", "", "", "", T(floorD), T(floorR)));
            totalD += floorD;
            totalR += floorR;
        }

        section.Rows.Add(Total("総計", "", "", "", "", T(totalD), T(totalR)));
        return section;
    }

    /// <summary>
    /// Any rank other than Primary and Secondary prints as miscellaneous.
    /// </summary>
    internal static string RankName(MemberRank rank) => rank switch
    {
        MemberRank.Primary => "主要部材",
        MemberRank.Secondary => "二次部材",
        _ => "雑材"
    };

    /// <summary>
    /// Lists every plate of every attachment, grouped by thickness and attachment kind, thinnest
    /// first.
    /// </summary>
    private static ReportSection PlateSummary(SteelProject project, CalcResult result)
    {
        var section = new ReportSection
        {
            Title = Title(ReportKind.PlateSummary),
            Columns =
            [
                Col("板厚 mm", 1.0f, right: true), Col("用途", 1.6f), Col("枚数", 0.9f, right: true),
                Col("設計重量 t", 1.2f, right: true), Col("所要重量 t", 1.2f, right: true)
            ]
        };

        // 仕口ダイアフラム・柱脚ベース・継手スプライスの板を、板厚と用途で呼び分ける。
        var plates = result.Attachments.SelectMany(a => a.Plates.Select(p => (a.Kind, p)))
            .GroupBy(x => (Thickness: x.p.Thickness, Kind: x.Kind)).OrderBy(g => g.Key.Thickness).ThenBy(g => g.Key.Kind);
        // Only plate weights are summed here, so attachment weight not carried by a plate does not
        // appear in this report.
        double totalD = 0, totalR = 0;
        foreach (var g in plates)
        {
            var design = g.Sum(x => x.p.Weight);
            // Required weight is the plate weight times PlateFactor.
            var req = design * project.Settings.PlateFactor;
            totalD += design;
            totalR += req;
            // Plate count sums each plate's Count, so a plate entry with Count 4 adds four plates.
            section.Rows.Add(Row(
                g.Key.Thickness.ToString("0.#"),
                KindName(g.Key.Kind),
                N(g.Sum(x => x.p.Count)),
                T(design), T(req)));
        }

        // The total is added only when some plate produced a row; with no plates the section stays
        // empty and Build drops it.
        if (section.Rows.Count > 0)
        {
            section.Rows.Add(Total("計", "", "", T(totalD), T(totalR)));
        }

        return section;
    }

    /// <summary>明細。部材ごとに 1 行、通りも出す。</summary>
    private static ReportSection MemberList(SteelProject project, CalcResult result)
    {
        // One row per calculated member in result.Ordered, with no grouping.
        var section = new ReportSection
        {
            Title = Title(ReportKind.MemberList),
            Landscape = true,
            SmallFont = true,
            Columns =
            [
                Col("名称", 1.2f), Col("符号", 0.8f), Col("部位", 0.9f), Col("階", 0.7f), Col("断面", 1.8f), Col("材質", 0.9f),
                Col("通り", 1.4f, wrap: true), Col("長さ m", 0.9f, right: true),
                Col("本数", 0.6f, right: true), Col("設計重量 t", 1.0f, right: true), Col("所要重量 t", 1.0f, right: true)
            ]
        };

        foreach (var r in result.Ordered)
        {
            // A null MarkId or an id missing from MarkById shows as unassigned. Directly entered
            // members leave the length column blank, since their weight does not come from a
            // length.
            section.Rows.Add(Row(
                r.Member.Name,
                r.Member.MarkId is { } m && project.Model.MarkById.TryGetValue(m, out var mark) ? mark.Name : "（未割当）",
                r.Kind?.Name ?? "",
                r.Floor?.Name ?? "",
                r.Section?.Name ?? "",
                r.Grade?.Name ?? "",
                r.GridLabel,
                r.Member.IsDirect ? "" : M(r.Length),
                N(r.Multiplier),
                T(r.DesignWeight), T(r.RequiredWeight)));
        }

        // The total adds member design and required weights only; attachments, the allowance and
        // project adjustments are not in this report.
        section.Rows.Add(Total("計", "", "", "", "", "", "", "", "",
            T(result.Ordered.Sum(x => x.DesignWeight)), T(result.Ordered.Sum(x => x.RequiredWeight))));
        return section;
    }

    /// <summary>部材ごとに 本体／付帯／調整｜計 を並べる。</summary>
    private static ReportSection WeightBreakdown(SteelProject project, CalcResult result)
    {
        // Per member, splits the total into body, joint, splice, base and manual adjustment, then
        // adds project adjustments and the allowance as extra rows.
        var section = new ReportSection
        {
            Title = Title(ReportKind.WeightBreakdown),
            Landscape = true,
            SmallFont = true,
            Columns =
            [
                Col("名称", 1.3f), Col("符号", 0.9f), Col("断面", 1.8f),
                Col("本体 t", 1.0f, right: true), Col("仕口 t", 1.0f, right: true),
                Col("継手 t", 1.0f, right: true), Col("柱脚 t", 1.0f, right: true),
                Col("手動増減 kg", 1.1f, right: true), Col("増減の理由／式", 1.8f, wrap: true), Col("計 t", 1.0f, right: true)
            ]
        };

        // Running column totals: body, joint, splice plus gusset, base and adjustment; the
        // adjustment total stays in kilograms.
        double tB = 0, tJ = 0, tS = 0, tBs = 0, tA = 0;
        foreach (var r in result.Ordered)
        {
            // Attachments are tied to a member by SourceMemberId, and this search scans all
            // attachments once for each member.
            var atts = result.Attachments.Where(a => a.SourceMemberId == r.Member.Id).ToList();
            var joint = atts.Where(a => a.Kind == AttachmentKind.Joint).Sum(a => a.Weight);
            // Gusset weight is shown in the splice column, since the report has no column of its
            // own for gussets.
            var splice = atts.Where(a => a.Kind is AttachmentKind.Splice or AttachmentKind.Gusset).Sum(a => a.Weight);
            var baseW = atts.Where(a => a.Kind == AttachmentKind.ColumnBase).Sum(a => a.Weight);
            var body = r.BodyWeight;
            // The member's row total adds the body, all three attachment groups and the member's
            // own adjustment, all in kilograms before T converts to tonnes.
            var total = body + joint + splice + baseW + r.Adjust;
            tB += body;
            tJ += joint;
            tS += splice;
            tBs += baseW;
            tA += r.Adjust;
            section.Rows.Add(Row(
                r.Member.Name,
                r.Member.MarkId is { } m && project.Model.MarkById.TryGetValue(m, out var mark) ? mark.Name : "",
                r.Section?.Name ?? "",
                T(body), T(joint), T(splice), T(baseW),
                Math.Abs(r.Adjust) < 1e-9 ? "" : r.Adjust.ToString("0.0"),
                r.Member.AdjustMemo,
                T(total)));
        }

        // 物件共通の増減。部材の行には現れないので、名称の列で区別する。
        foreach (var adj in project.Model.Adjustments)
        {
            // Project adjustments add to the adjustment total and fill both the kilogram column
            // and the tonne total column of their own row.
            tA += adj.Weight;
            // The memo column joins the expression and the memo with a full-width space, or shows
            // the memo alone when there is no expression.
            section.Rows.Add(Sub("（増減）", adj.Name, "", "", "", "", "", adj.Weight.ToString("0.0"),
                adj.Expression.Length > 0 ? adj.Expression + "　" + adj.Memo : adj.Memo, T(adj.Weight)));
        }

        // The allowance row fills only the total column and is not added to any running column
        // total.
        if (Math.Abs(result.AttachmentAllowance) > 1e-9)
        {
            section.Rows.Add(Sub("（付帯割増）", $"本体 x {project.Settings.AttachmentFactor:0.00}", "", "", "", "", "", "", "",
                T(result.AttachmentAllowance)));
        }

        // The last column takes result.TotalDesignWeight instead of summing the row totals, while
        // the adjustment total prints in kilograms and shows "0.0" even when nothing was adjusted.
        section.Rows.Add(Total("計", "", "", T(tB), T(tJ), T(tS), T(tBs), tA.ToString("0.0"), "", T(result.TotalDesignWeight)));
        return section;
    }

    /// <summary>長さの根拠。数え上げた寸法をそのまま書くときは、どうやって長さを出したかが
    /// 残っていないと戻れない。根拠が無い部材（手で入れた長さ）はここに出さない。</summary>
    private static ReportSection LengthSheet(SteelProject project, CalcResult result)
    {
        // Shows how each derived length was reached, so a length can be checked against the
        // dimensions it came from.
        var section = new ReportSection
        {
            Title = Title(ReportKind.LengthSheet),
            Landscape = true,
            SmallFont = true,
            Columns =
            [
                Col("名称", 1.1f), Col("部位", 0.8f), Col("階", 0.6f), Col("断面", 1.5f),
                Col("長さの根拠（m）", 3.4f, wrap: true),
                Col("採用長 m", 0.9f, right: true), Col("単位質量 kg/m", 1.0f, right: true), Col("本数", 0.6f, right: true),
                Col("重量 t", 0.9f, right: true)
            ]
        };

        foreach (var r in result.Ordered)
        {
            // Directly entered members and members with no length terms have nothing to show and
            // are skipped.
            if (r.Member.IsDirect || r.Terms.Count == 0)
            {
                continue;
            }

            // TermsText gives the counted dimensions; when the length was rounded, the adopted
            // length is appended in metres, e.g. a rounded Length of 6100 mm appends 6.100.
            var why = r.TermsText();
            if (r.Rounded)
            {
                why += $" → 丸め {r.Length / 1000.0:0.000}";
            }

            // The weight column shows BodyWeight, so attachment weight and adjustments are not
            // part of this sheet.
            section.Rows.Add(Row(
                r.Member.Name, r.Kind?.Name ?? "", r.Floor?.Name ?? "", r.Section?.Name ?? "",
                why,
                M(r.Length), r.Section is null ? "" : r.Section.MassPerMeter.ToString("0.0"), N(r.Multiplier), T(r.BodyWeight)));
        }

        return section;
    }

    /// <summary>仕口一覧。採用したダイアの板厚・枚数を出す。</summary>
    private static ReportSection JointList(SteelProject project, CalcResult result)
    {
        // One row per joint ordered by level, showing the attached beams, the largest flange
        // thickness and the diaphragm adopted for it.
        var section = new ReportSection
        {
            Title = Title(ReportKind.JointList),
            Landscape = true,
            Columns =
            [
                Col("柱", 1.1f), Col("階", 0.7f), Col("通り", 1.2f), Col("レベル mm", 1.0f, right: true),
                Col("取り付く梁", 2.0f, wrap: true), Col("最大フランジ厚", 1.1f, right: true),
                Col("ダイア形式", 1.1f), Col("板厚 mm", 0.9f, right: true), Col("枚数", 0.7f, right: true),
                Col("重量 t", 0.9f, right: true)
            ]
        };

        double total = 0;
        // Joints are sorted by Level only, so joints at the same level keep the order they had in
        // result.Joints.
        foreach (var j in result.Joints.OrderBy(j => j.Level))
        {
            // The joint's attachment is found by NodeKey; when there is none the weight counts as
            // 0 and the plate columns stay blank.
            var att = result.Attachments.FirstOrDefault(a => a.Kind == AttachmentKind.Joint && a.NodeKey == j.Key);
            // The column member is looked up by id; a missing entry leaves the name and grid
            // columns blank.
            var column = result.Members.GetValueOrDefault(j.ColumnId);
            // Only the first plate of the attachment is shown, as the adopted diaphragm.
            var plate = att?.Plates.FirstOrDefault();
            var w = att?.Weight ?? 0;
            total += w;

            // Beam names that cannot be resolved are dropped rather than left as empty entries
            // between the separators.
            var beams = j.BeamIds.Select(id => result.Members.GetValueOrDefault(id)?.Member.Name ?? "")
                .Where(n => n.Length > 0);
            section.Rows.Add(Row(
                column?.Member.Name ?? "",
                project.Model.FloorById.TryGetValue(j.FloorId, out var floor) ? floor.Name : "",
                column?.GridLabel ?? "",
                j.Level.ToString("0"),
                string.Join("・", beams),
                j.MaxFlangeThickness.ToString("0.#"),
                plate?.Name ?? "",
                plate is null ? "" : plate.Thickness.ToString("0.#"),
                plate is null ? "" : plate.Count.ToString(),
                T(w)));
        }

        // The total row is added only when at least one joint produced a row.
        if (section.Rows.Count > 0)
        {
            section.Rows.Add(Total("計", "", "", "", "", "", "", "", "", T(total)));
        }

        return section;
    }

    /// <summary>
    /// One row per splice attachment; gussets are not listed here, even though the weight breakdown
    /// counts them with splices.
    /// </summary>
    private static ReportSection SpliceList(SteelProject project, CalcResult result)
    {
        var section = new ReportSection
        {
            Title = Title(ReportKind.SpliceList),
            Landscape = true,
            SmallFont = true,
            Columns =
            [
                Col("梁", 1.2f), Col("階", 0.7f), Col("位置", 0.8f, right: true), Col("接合区分", 0.9f),
                Col("継手タイプ", 1.6f), Col("SPL 構成", 3.0f, wrap: true), Col("ボルト", 1.1f),
                Col("本数", 0.7f, right: true), Col("自動／手動", 1.0f),
                Col("重量 t", 0.9f, right: true)
            ]
        };

        double total = 0;
        int bolts = 0;
        foreach (var a in result.Attachments.Where(a => a.Kind == AttachmentKind.Splice))
        {
            var member = result.Members.GetValueOrDefault(a.SourceMemberId);
            // The splice type is looked up only when the attachment has a TypeId; otherwise the
            // type column stays blank.
            var type = a.TypeId is { } id ? project.Model.SpliceById.GetValueOrDefault(id) : null;
            total += a.Weight;
            bolts += a.Bolts;
            // Each plate is written as name, PL thickness x width x length and the count, and
            // plates are joined with a full-width slash.
            section.Rows.Add(Row(
                member?.Member.Name ?? "", member?.Floor?.Name ?? "",
                a.Position.ToString("0.##"),
                a.Joint == JointClass.Rigid ? "剛" : "ピン",
                type?.Name ?? "",
                string.Join("／", a.Plates.Select(p => $"{p.Name} PL-{p.Thickness:0.#}x{p.Width:0}x{p.Length:0} x{p.Count}")),
                a.BoltName, a.Bolts.ToString(),
                (a.Manual ? "手動" : "自動") + (a.Reviewed ? "" : "・未確認"),
                T(a.Weight)));
        }

        // The total row carries the bolt count in the bolt-count column and the summed weight in
        // the last column.
        if (section.Rows.Count > 0)
        {
            section.Rows.Add(Total("計", "", "", "", "", "", "", bolts.ToString(), "", T(total)));
        }

        return section;
    }

    /// <summary>
    /// One row per column-base attachment, where the first plate is read as the base plate and the
    /// second as the ribs.
    /// </summary>
    private static ReportSection BaseList(SteelProject project, CalcResult result)
    {
        var section = new ReportSection
        {
            Title = Title(ReportKind.BaseList),
            Landscape = true,
            Columns =
            [
                Col("柱", 1.1f), Col("階", 0.7f), Col("通り", 1.1f), Col("柱脚タイプ", 1.3f), Col("形式", 0.9f),
                Col("ベースPL", 1.6f), Col("リブPL", 1.5f), Col("アンカーボルト", 1.4f), Col("本数", 0.7f, right: true),
                Col("モルタル厚", 1.0f, right: true), Col("重量 t", 0.9f, right: true)
            ]
        };

        double total = 0;
        foreach (var a in result.Attachments.Where(a => a.Kind == AttachmentKind.ColumnBase))
        {
            var member = result.Members.GetValueOrDefault(a.SourceMemberId);
            var type = a.TypeId is { } id ? project.Model.BaseById.GetValueOrDefault(id) : null;
            // Plates after the second are not shown; with no second plate, or a second plate whose
            // Count is 0, the rib column stays blank.
            var baseplate = a.Plates.FirstOrDefault();
            var ribs = a.Plates.Skip(1).FirstOrDefault();
            total += a.Weight;
            section.Rows.Add(Row(
                member?.Member.Name ?? "", member?.Floor?.Name ?? "", member?.GridLabel ?? "",
                type?.Name ?? "", type is null ? "" : FormName(type.Form),
                baseplate is null ? "" : $"PL-{baseplate.Thickness:0.#}x{baseplate.Width:0}x{baseplate.Length:0}",
                ribs is null || ribs.Count == 0 ? "" : $"PL-{ribs.Thickness:0.#}x{ribs.Width:0}x{ribs.Length:0} x{ribs.Count}",
                a.BoltName, a.Bolts.ToString(),
                type is null ? "" : type.MortarThickness.ToString("0"),
                T(a.Weight)));
        }

        if (section.Rows.Count > 0)
        {
            section.Rows.Add(Total("計", "", "", "", "", "", "", "", "", "", T(total)));
        }

        return section;
    }

    /// <summary>
    /// Any form other than exposed or wrapped is labelled as embedded.
    /// </summary>
    private static string FormName(BaseForm form) => form switch
    {
        BaseForm.Exposed => "露出型",
        BaseForm.Wrapped => "根巻き",
        _ => "埋込み"
    };

    /// <summary>
    /// Counts bolts by name and usage, with required counts rounded up after BoltFactor.
    /// </summary>
    private static ReportSection BoltSummary(SteelProject project, CalcResult result)
    {
        var section = new ReportSection
        {
            Title = Title(ReportKind.BoltSummary),
            Columns =
            [
                Col("種別", 1.6f), Col("径", 1.0f), Col("用途", 1.6f),
                Col("設計本数", 1.2f, right: true), Col("所要本数", 1.2f, right: true)
            ]
        };

        // Attachments with no bolts or an empty bolt name are left out; the rest are grouped as
        // anchor bolts for column bases and as high-strength bolts for every other kind. The part
        // of the name before '(' is the diameter and the part inside is the type.
        var factor = project.Settings.BoltFactor;
        // 名称の括弧の前を径、括弧の中を種別として分ける。
        var rows = result.Attachments.Where(a => a.Bolts > 0 && a.BoltName.Length > 0)
            .GroupBy(a => (Name: a.BoltName, Usage: a.Kind == AttachmentKind.ColumnBase ? "アンカーボルト" : "高力ボルト"))
            .OrderBy(g => g.Key.Usage).ThenBy(g => g.Key.Name);
        // Groups are ordered by usage label and then by bolt name.
        foreach (var g in rows)
        {
            var count = g.Sum(a => a.Bolts);
            // Required count rounds up, e.g. 120 bolts at a factor of 1.04 gives 124.8 and so 125.
            var required = (int)Math.Ceiling(count * factor);
            var name = g.Key.Name;
            // For a name like "A(B)" the type is "B" and the diameter "A"; a name with no '(' or
            // one that starts with '(' is shown whole as the type with a blank diameter.
            var paren = name.IndexOf('(');
            section.Rows.Add(Row(paren > 0 ? name[(paren + 1)..].TrimEnd(')') : name,
                paren > 0 ? name[..paren] : "",
                g.Key.Usage, count.ToString("#,0"), required.ToString("#,0")));
        }

        // Only when some row exists. The total counts from result.Bolts rather than from the rows,
        // and rounds once over the whole sum, so with a factor of 1.5 two rows of 3 each show 5
        // while a sum of 6 shows 9.
        if (section.Rows.Count > 0)
        {
            var sum = result.Bolts.Values.Sum();
            section.Rows.Add(Total("計", "", "", sum.ToString("#,0"), ((int)Math.Ceiling(sum * factor)).ToString("#,0")));
        }

        return section;
    }

    /// <summary>区分 ⇒ 種別 ⇒ 階 ⇒ 部位 の順で、m2 の数量表を積む。</summary>
    private static ReportSection CoatingSummary(SteelProject project, CalcResult result)
    {
        var section = new ReportSection
        {
            Title = Title(ReportKind.CoatingSummary),
            Columns =
            [
                Col("区分", 1.5f), Col("種別", 1.5f), Col("階", 1.0f), Col("部位", 1.3f),
                Col("面積 m2", 1.2f, right: true)
            ]
        };

        double paintTotal = 0;
        foreach (var floor in project.Model.OrderedFloors)
        {
            // Only members with a positive paint area are counted, so unpainted members produce no
            // rows.
            var members = result.Ordered.Where(r => r.Member.FloorId == floor.Id && r.PaintArea > 0).ToList();
            foreach (var g in members.GroupBy(r => r.Kind?.Name ?? "").OrderBy(g => g.Key))
            {
                var area = g.Sum(r => r.PaintArea);
                paintTotal += area;
                section.Rows.Add(Row("錆止め塗装", "", floor.Name, g.Key, A(area)));
            }
        }

        // The paint subtotal appears only when some paint area was found; the same rule holds for
        // fireproofing below.
        if (paintTotal > 0)
        {
            section.Rows.Add(Sub("錆止め塗装 計", "", "", "", A(paintTotal)));
        }

        double fireTotal = 0;
        // Only sprayed rockwool and board are listed; members with any other fireproofing value
        // never appear.
        foreach (var kind in new[] { FireproofKind.SprayedRockwool, FireproofKind.Board })
        {
            foreach (var floor in project.Model.OrderedFloors)
            {
                var members = result.Ordered.Where(r => r.Member.FloorId == floor.Id && r.Fireproof == kind && r.FireproofArea > 0).ToList();
                foreach (var g in members.GroupBy(r => r.Kind?.Name ?? "").OrderBy(g => g.Key))
                {
                    var area = g.Sum(r => r.FireproofArea);
                    fireTotal += area;
                    section.Rows.Add(Row("耐火被覆", FireproofName(kind), floor.Name, g.Key, A(area)));
                }
            }
        }

        if (fireTotal > 0)
        {
            section.Rows.Add(Sub("耐火被覆 計", "", "", "", A(fireTotal)));
        }

        return section;
    }

    internal static string FireproofName(FireproofKind kind) => kind switch
    {
        FireproofKind.SprayedRockwool => "吹付ロックウール",
        FireproofKind.Board => "耐火板",
        _ => "不要"
    };

    /// <summary>工区別。工区ごと（工区なしを含む）に、工区 ⇒ 部材属性 で数量を出す。</summary>
    private static ReportSection? ZoneSummary(SteelProject project, CalcResult result)
    {
        var model = project.Model;
        if (model.Zones.Count == 0)
        {
            return null;
        }

        var section = new ReportSection
        {
            Title = Title(ReportKind.ZoneSummary),
            Columns =
            [
                Col("工区", 1.6f), Col("部位", 1.3f),
                Col("本数", 0.8f, right: true), Col("総長 m", 1.1f, right: true),
                Col("設計 t", 1.1f, right: true), Col("所要 t", 1.1f, right: true)
            ]
        };

        // One bucket per zone in zone order, then a final bucket for members that ZoneOf reports
        // as having no zone.
        var groups = new List<(string Name, List<MemberResult> Members)>();
        foreach (var zone in model.OrderedZones)
        {
            groups.Add((zone.Name, result.Ordered.Where(r => r.Member.ZoneId == zone.Id).ToList()));
        }

        groups.Add(("工区なし", result.Ordered.Where(r => model.ZoneOf(r.Member) is null).ToList()));

        double totalD = 0, totalR = 0;
        foreach (var (name, members) in groups)
        {
            if (members.Count == 0)
            {
                continue;
            }

            foreach (var kind in model.Kinds.OrderBy(k => k.Order))
            {
                // Within a zone, kinds follow their defined order, and a kind with no members in
                // that zone gets no row.
                var rows = members.Where(r => r.Member.KindId == kind.Id).ToList();
                if (rows.Count == 0)
                {
                    continue;
                }

                // Length here is summed in millimetres and converted once, e.g. 6000 mm with
                // multiplier 2 plus 4000 mm gives 16.000.
                section.Rows.Add(Row(name, kind.Name, N(rows.Sum(r => r.Multiplier)),
                    M(rows.Sum(r => r.Length * r.Multiplier)), T(rows.Sum(r => r.DesignWeight)), T(rows.Sum(r => r.RequiredWeight))));
            }

            // The zone subtotal sums every member of the zone, including members whose kind
            // matches none of the kind rows, so it can exceed the sum of those rows.
            var d = members.Sum(r => r.DesignWeight);
            var rq = members.Sum(r => r.RequiredWeight);
            totalD += d;
            totalR += rq;
            section.Rows.Add(Sub(name + " 計", "", N(members.Sum(r => r.Multiplier)),
                M(members.Sum(r => r.Length * r.Multiplier)), T(d), T(rq)));
        }

        // The grand total appears only when some zone produced rows; otherwise the section stays
        // empty and Build drops it.
        if (section.Rows.Count > 0)
        {
            section.Rows.Add(Total("合計", "", "", "", T(totalD), T(totalR)));
        }

        return section;
    }

    /// <summary>デッキプレート。階・符号ごとに 面積 m2 と、コンクリート止め長さ m。</summary>
    private static ReportSection? DeckSummary(SteelProject project, CalcResult result)
    {
        // For each floor, lists deck members by mark with their sheet count, area and the length
        // of concrete stop.
        var model = project.Model;
        var section = new ReportSection
        {
            Title = Title(ReportKind.DeckSummary),
            Columns =
            [
                Col("階", 1.0f), Col("符号", 1.2f), Col("断面", 2.4f),
                Col("枚数", 0.8f, right: true), Col("面積 m2", 1.2f, right: true), Col("コンクリート止め m", 1.6f, right: true)
            ]
        };

        double totalArea = 0, totalEdge = 0;
        foreach (var floor in model.OrderedFloors)
        {
            // Only members with the Deck role and a positive area are counted, so a floor with
            // none is skipped without a subtotal.
            var members = result.Ordered
                .Where(r => r.Role == KindRole.Deck && r.Member.FloorId == floor.Id && r.Area > 0).ToList();
            if (members.Count == 0)
            {
                continue;
            }

            double floorArea = 0, floorEdge = 0;
            // Groups are ordered by mark name; a null or unknown mark sorts as an empty name and
            // is shown as unassigned.
            foreach (var g in members.GroupBy(r => r.Member.MarkId).OrderBy(x => x.Key is { } k && model.MarkById.TryGetValue(k, out var m) ? m.Name : ""))
            {
                var first = g.First();
                // Area is already in square metres and the perimeter in metres, both times the
                // multiplier; the edge is multiplied by 1000 only so that M can divide it back,
                // e.g. 12.5 m prints as 12.500.
                var area = g.Sum(r => r.Area * r.Multiplier);
                var edge = g.Sum(r => r.PerimeterM * r.Multiplier);
                floorArea += area;
                floorEdge += edge;
                section.Rows.Add(Row(floor.Name,
                    g.Key is { } id && model.MarkById.TryGetValue(id, out var mark) ? mark.Name : "（未割当）",
                    first.Section?.Name ?? "",
                    N(g.Sum(r => r.Multiplier)), A(area), M(edge * 1000.0)));
            }

            totalArea += floorArea;
            totalEdge += floorEdge;
            section.Rows.Add(Sub(floor.Name + " 計", "", "", "", A(floorArea), M(floorEdge * 1000.0)));
        }

        // Without any deck area the section stays empty and Build drops it.
        if (totalArea > 0)
        {
            section.Rows.Add(Total("合計", "", "", "", A(totalArea), M(totalEdge * 1000.0)));
        }

        return section;
    }

    /// <summary>符号リスト。符号の一覧と、拾いの前提（物件設定）を出す。</summary>
    private static ReportSection MarkList(SteelProject project, CalcResult result)
    {
        // One row per mark in the model's stored order, followed by text rows that record the
        // project settings the quantities were taken with.
        var model = project.Model;
        var section = new ReportSection
        {
            Title = Title(ReportKind.MarkList),
            Landscape = true,
            Columns =
            [
                Col("符号", 1.0f), Col("部位", 1.0f), Col("断面", 1.9f), Col("材質", 1.0f),
                Col("適用階", 1.2f), Col("標準継手", 1.6f), Col("標準柱脚", 1.3f), Col("塗装", 0.8f), Col("耐火被覆", 1.3f),
                Col("メモ", 1.6f, wrap: true)
            ]
        };

        foreach (var mark in model.Marks)
        {
            section.Rows.Add(Row(
                mark.Name,
                model.KindById.TryGetValue(mark.KindId, out var kind) ? kind.Name : "",
                mark.SectionId is { } s && model.SectionById.TryGetValue(s, out var sec) ? sec.Name : "",
                mark.GradeId is { } g && model.GradeById.TryGetValue(g, out var grade) ? grade.Name : "",
                mark.FloorIds.Count == 0 ? "全階" : string.Join("・", mark.FloorIds.Select(id => model.FloorById.TryGetValue(id, out var f) ? f.Name : "")),
                mark.SpliceTypeId is { } sp && model.SpliceById.TryGetValue(sp, out var splice) ? splice.Name : "（断面の標準）",
                mark.BaseTypeId is { } b && model.BaseById.TryGetValue(b, out var bt) ? bt.Name : "（断面から）",
                mark.Painted ? "する" : "しない",
                FireproofName(mark.Fireproof),
                mark.Memo));
        }

        // The footer rows set Text instead of Cells; the first is a blank spacer, which
        // ToDelimited leaves out because its text is empty.
        var settings = project.Settings;
        section.Rows.Add(new ReportRow { Text = "", Small = true });
        section.Rows.Add(new ReportRow { Text = "── 拾いの前提（物件設定）──", Bold = true });
        // The attachment factor is shown only in the automatic attachment mode, the one mode that
        // applies it.
        section.Rows.Add(new ReportRow { Text = $"拾い精度: {ModeName(settings.Mode)}" + (settings.Mode == PickupMode.AutoAttachments ? $"（付帯割増 {settings.AttachmentFactor:0.00}）" : ""), Small = true });
        section.Rows.Add(new ReportRow { Text = $"長さの基準: {(settings.Basis == LengthBasis.CenterToCenter ? "芯々長さ" : "製品長さ")}／丸め: {RoundingName(settings)}", Small = true });
        section.Rows.Add(new ReportRow { Text = $"接触許容差: {settings.Tolerance:0}mm／通り芯間距離を長さに使う: {(settings.UseGridDistance ? "する" : "しない")}", Small = true });
        section.Rows.Add(new ReportRow
        {
            Text = $"所要数量の割増: 形鋼・鋼管・平鋼 {settings.ShapeFactor:0.00}／広幅平鋼・鋼板 {settings.PlateFactor:0.00}／ボルト類 {settings.BoltFactor:0.00}",
            Small = true
        });
        section.Rows.Add(new ReportRow
        {
            Text = $"ダイア: 板厚ランク +{settings.DiaphragmRankUp}／はみ出し {settings.DiaphragmOverhang:0}mm" +
                $"／板厚ランク表 {string.Join("・", settings.PlateRanks)}",
            Small = true
        });
        // Fixed note stating the splice count per beam together with the bracket length measured
        // from the column centre.
        section.Rows.Add(new ReportRow { Text = "継手: 梁の両端 2 か所" + $"（ブラケット長さ 柱芯から {settings.BracketLength:0}mm）", Small = true });
        return section;
    }

    /// <summary>
    /// Any mode other than body-only or automatic attachments prints as attachments entered one by
    /// one.
    /// </summary>
    internal static string ModeName(PickupMode mode) => mode switch
    {
        PickupMode.BodyOnly => "本体のみ",
        PickupMode.AutoAttachments => "付帯自動",
        _ => "付帯個別入力"
    };

    /// <summary>
    /// Millimetre rounding shows its unit, stock lengths have a fixed label, and any other setting
    /// prints as no rounding.
    /// </summary>
    internal static string RoundingName(ProjectSettings settings) => settings.Rounding switch
    {
        LengthRounding.Millimeter => $"{settings.RoundingUnit:0}mm 単位で切り上げ",
        LengthRounding.Stock => "定尺で拾う",
        _ => "なし（実長）"
    };

    // ----- 区切り文字テキスト / CSV -----

    public static string ToDelimited(ReportSection section, string separator)
    {
        // Writes the title line, then the header line, then one line per row; a row with Cells set
        // is joined with the separator, and a text-only row is written as a single value.
        var sb = new StringBuilder();
        sb.AppendLine(Escape(section.Title, separator));
        sb.AppendLine(string.Join(separator, section.Columns.Select(c => Escape(c.Header, separator))));
        foreach (var row in section.Rows)
        {
            if (row.Cells is null)
            {
                if (row.Text.Length > 0)
                {
                    sb.AppendLine(Escape(row.Text, separator));
                }
            }
            else
            {
                sb.AppendLine(string.Join(separator, row.Cells.Select(c => Escape(c, separator))));
            }
        }

        return sb.ToString();
    }

    /// <summary>タブ区切りでは、タブと改行を空白へ置き換え、引用符を入れない。</summary>
    private static string Escape(string value, string separator)
    {
        // Tab output never quotes values; tabs and '\n' become spaces so each value stays in one
        // field on one line, and every other character passes through unchanged.
        if (separator == "\t")
        {
            return value.Replace('\t', ' ').Replace('\n', ' ');
        }

        // For any other separator, a value containing a comma, a quote or '\n' is wrapped in
        // quotes with inner quotes doubled, e.g. a"b becomes "a""b".
        return value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
