/*
 * Builds a small computed project that the dialog tests reuse, then checks the report sections
 * made from it. Computed calibrates a drawing page at 1 unit per mm and adds three marks chosen
 * from the default sections. It places two columns on the first floor, and a girder and a deck on
 * the second floor, all in one zone, then rebuilds the lookups and calculates. The tests check
 * that every report kind builds, that the summary total matches the engine, that a member with a
 * vanished mark is shown as unassigned, how delimited output quotes cells, and how ReportDocument
 * counts pages.
 */
using SteelHelper.App;
using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.App.Reporting;
using SteelHelper.Quantity;

namespace SteelHelper.Tests;

/// <summary>帳票は PrintDocument を作る。Mono はプリンター一覧を並行に読むと壊れるので、印刷する窓のテストと順に走らせる。</summary>
[Collection("UI")]
public class ReportTests
{
    /// <summary>柱 2 本・大梁 1 本・デッキ 1 枚を 1 mm/pt の図面に置き、工区を 1 つ持つ計算済みの物件。</summary>
    internal static (SteelProject Project, CalcResult Result) Computed()
    {
        var project = new SteelProject();
        var model = project.Model;
        // A 1000-unit reference line given a length of 1000 gives the 1 mm per unit scale that the
        // summary describes.
        project.CalibrationOf(Guid.Empty, 1).RefX = new ReferenceDimension(new PointF(0, 0), new PointF(1000, 0), 1000);
        var f1 = model.OrderedFloors[0];
        var f2 = model.OrderedFloors[1];
        var zone = new Zone { Name = "A工区" };
        model.Zones.Add(zone);
        Guid Kind(string name) => model.Kinds.First(k => k.Name == name).Id;
        MemberMark Mark(string name, string kind, Section section)
        {
            var mark = new MemberMark { Name = name, KindId = Kind(kind), SectionId = section.Id };
            model.Marks.Add(mark);
            return mark;
        }
        var c1 = Mark("C1", "柱", model.Sections.First(s => s.Shape == SectionShape.SquareTube && s.A == 300));
        var g1 = Mark("G1", "大梁", model.Sections.First(s => s.Shape == SectionShape.H && s.A == 400 && s.B == 200));
        var ds = Mark("DS", "デッキ", model.Sections.First(s => s.Shape == SectionShape.Deck));
        // Each member copies its mark's kind and the shape of that kind, and takes the current
        // member count as Order, so the four members get orders 0 to 3 in the order they are
        // added.
        void Add(string name, MemberMark mark, Floor floor, params Pt[] points) => model.Members.Add(new Member
        {
            Name = name, MarkId = mark.Id, KindId = mark.KindId, FloorId = floor.Id, ZoneId = zone.Id,
            Order = model.Members.Count, Shape = model.KindById[mark.KindId].Shape, RawPoints = points.ToList()
        });
        Add("C1-1", c1, f1, new Pt(0, 0));
        Add("C1-2", c1, f1, new Pt(6000, 0));
        Add("G1-1", g1, f2, new Pt(0, 0), new Pt(6000, 0));
        Add("DS-1", ds, f2, new Pt(0, 0), new Pt(6000, 0), new Pt(6000, 3000), new Pt(0, 3000));
        // The marks and members were added straight into the lists, so the lookups are invalidated
        // before Calculate reads them.
        model.InvalidateLookups();
        return (project, project.Calculate());
    }

    [Fact]
    public void EveryReportBuildsWithRows()
    {
        var (project, result) = Computed();
        var missing = SteelReports.All.Where(kind => SteelReports.Build(kind, project, result) is null).ToList();
        Assert.Empty(missing);
        // 集計表の総計は、本体・付帯・割増・増減を足して計算結果の設計数量に一致する
        var summary = SteelReports.Build(ReportKind.MarkSummary, project, result)!;
        // The last summary row holds the grand total in cell 8: the design weight divided by 1000,
        // with three decimals, so 2500 is shown as "2.500".
        Assert.Equal((result.TotalDesignWeight / 1000.0).ToString("0.000"), summary.Rows[^1].Cells![8]);
        var list = SteelReports.Build(ReportKind.MemberList, project, result)!;
        // One row for each of the four members, plus one further row.
        Assert.Equal(4 + 1, list.Rows.Count);
        Assert.All(list.Rows, r => Assert.Equal(list.Columns.Length, r.Cells!.Length));
    }

    [Fact]
    public void SummaryShowsAMemberWhoseMarkIsGoneAsUnassigned()
    {
        var (project, _) = Computed();
        // A fresh random id matches no mark, so this member now points at a mark that does not
        // exist.
        project.Model.Members[0].MarkId = Guid.NewGuid();
        var summary = SteelReports.Build(ReportKind.MarkSummary, project, project.Calculate())!;
        Assert.Contains(summary.Rows, r => r.Cells?[1] == "（未割当）");
    }

    [Theory]
    [InlineData(",", "\"テスト, \"\"倉庫\"\"\"")]
    [InlineData("\t", "テスト, \"倉庫\"")]
    public void DelimitedQuotesOnlyForCsv(string separator, string expected)
    {
        var section = new ReportSection { Title = "表", Columns = [new ReportColumn { Header = "名称" }, new ReportColumn { Header = "備考" }] };
        section.Rows.Add(new ReportRow { Cells = ["テスト, \"倉庫\"", "a\tb"] });
        section.Rows.Add(new ReportRow { Text = "注記" });
        // Splitting on both CRLF and LF accepts either line end. The final empty element shows
        // that the output ends with a line break.
        var lines = SteelReports.ToDelimited(section, separator).Split(["\r\n", "\n"], StringSplitOptions.None);
        // With a comma, a cell that holds a comma or a quote is wrapped in quotes with its inner
        // quotes doubled, and a tab is kept. With a tab separator nothing is quoted and a tab
        // inside a cell becomes a space. A row with Text and no Cells is written as that text
        // alone.
        Assert.Equal(["表", "名称" + separator + "備考", expected + separator + (separator == "\t" ? "a b" : "a\tb"), "注記", ""], lines);
    }

    [Fact]
    public void FreeEditionCountsPages()
    {
        var (project, result) = Computed();
        var parts = new List<IReportPart> { SteelReports.Build(ReportKind.MarkSummary, project, result)! };
        // Cover plus one summary section gives 2 pages in the free edition.
        using var document = new ReportDocument(SteelReports.Cover(project, result), parts, new KeyLicenseService(), project.DisplayName);
        Assert.False(document.IsPurchased);
        Assert.Equal(2, document.CountPages());
        // ColumnWidths(0) yields one positive width for each column of the first part.
        var widths = document.ColumnWidths(0);
        Assert.Equal(parts[0] is ReportSection s ? s.Columns.Length : 0, widths.Count);
        Assert.All(widths, w => Assert.True(w > 0));

        // 縦向き A4 に 17 の行は 1 ページ 50 行余り: 120 行は 3 ページに分かれる
        var longList = new ReportSection { Title = "長い表", Columns = [new ReportColumn { Header = "番号" }] };
        // At roughly 50 rows per portrait page, 120 rows need 3 pages. With a null cover the count
        // is the 1 summary page plus those 3.
        for (var i = 0; i < 120; i++) longList.Rows.Add(new ReportRow { Cells = [i.ToString()] });
        parts.Add(longList);
        using var longer = new ReportDocument(null, parts, new KeyLicenseService(), "");
        Assert.Equal(1 + 3, longer.CountPages());
    }
}
