/*
 * Checks SteelProject on its own: calibration that maps page points to building millimetres and
 * back, the .sthp save and load round trip, the formula text export, and copying members to
 * another floor. OnPage makes synthetic drawings with a known scale, offset and skew. Calibrate
 * feeds points from that same mapping into a PageCalibration, so results can be compared with the
 * building coordinates the test chose.
 */
using System.IO.Compression;
using System.Text;
using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.Tests;

public class ProjectTests
{
    // 建物座標 (mm) → 図面の点。X 1/10・Y 1/12.5 で描き、skewDeg だけ傾けて置いたページ。
    static PointF OnPage(double x, double y, double skewDeg = 3, double ox = 100, double oy = 500)
    {
        // For example, OnPage(6000, 0) gives px = 100 + 600 = 700 and py = 500 − 0 = 500 before
        // the skew. Building Y is subtracted, so it runs opposite to page y, and 8000 mm becomes
        // 640 units.
        double px = ox + x / 10, py = oy - y / 12.5, r = skewDeg * Math.PI / 180;
        return new PointF((float)(px * Math.Cos(r) - py * Math.Sin(r)), (float)(px * Math.Sin(r) + py * Math.Cos(r)));
    }

    // 傾き・X/Y の基準寸法・通り芯 2 点 (X1Y1, X2Y2 = 6000, 8000) で較正したページ
    static PageCalibration Calibrate(PageCalibration c, double skewDeg = 3, double ox = 100, double oy = 500, double x2y2 = 8000)
    {
        PointF P(double x, double y) => OnPage(x, y, skewDeg, ox, oy);
        // The X axis line sets the horizontal. The X and Y references give 6000 mm over 600 units
        // and 8000 mm over 640. The two anchors tie page points to grid coordinates.
        c.SetHorizontalBy(P(0, 0), P(6000, 0));
        c.RefX = new ReferenceDimension(P(0, 0), P(6000, 0), 6000);
        c.RefY = new ReferenceDimension(P(0, 0), P(0, 8000), 8000);
        // Passing x2y2 other than 8000 gives the second anchor a Y that disagrees with the drawn
        // distance.
        c.Alignment = new PageAlignment(new AlignmentAnchor(P(0, 0), 0, 0), new AlignmentAnchor(P(6000, 8000), 6000, x2y2));
        return c;
    }

    static Pt Raw(PointF p) => new(p.X, p.Y);

    [Fact]
    public void PagePointsMapToBuildingAndBack()
    {
        var cal = Calibrate(new PageCalibration());
        var b = SteelProject.ToBuilding(cal, Raw(OnPage(2500, 3000)));
        Assert.Equal(2500, b.X, 0);
        Assert.Equal(3000, b.Y, 0);
        var back = SteelProject.FromBuilding(cal, new Pt(2500, 3000))!.Value;
        Assert.Equal(OnPage(2500, 3000).X, back.X, 2);
        Assert.Equal(OnPage(2500, 3000).Y, back.Y, 2);

        // 通り芯 X=6000 の線は図面の X2 通りに重なる
        var line = SteelProject.GridLineOnPage(cal, new Grid { Axis = GridAxis.X, Coordinate = 6000 }, new SizeF(842, 595))!.Value;
        Assert.Equal(6000, SteelProject.ToBuilding(cal, Raw(line.A)).X, 0);
        Assert.Equal(6000, SteelProject.ToBuilding(cal, Raw(line.B)).X, 0);

        // 入れた座標が図面の寸法と食い違えば計算で警告する
        var project = new SteelProject();
        Calibrate(project.CalibrationOf(Guid.NewGuid(), 0));
        Assert.DoesNotContain(project.Calculate().Warnings, w => w.Kind == WarningKind.AlignmentMismatch);
        // 9000 against a drawn 8000 must raise AlignmentMismatch, while the consistent calibration
        // above must not.
        Calibrate(project.CalibrationOf(Guid.NewGuid(), 0), x2y2: 9000);
        Assert.Contains(project.Calculate().Warnings, w => w.Kind == WarningKind.AlignmentMismatch);
    }

    // ベクタの線が 1 本だけの 1 ページ PDF
    static byte[] OnePagePdf() => TestPdf.Make(842, 595, "2 w 10 10 m 830 580 l S");

    static string ProjectJson(string path)
    {
        // A .sthp file is a zip archive, and the project data is the entry project.json.
        using var zip = ZipFile.OpenRead(path);
        using var reader = new StreamReader(zip.GetEntry("project.json")!.Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public void SavedProjectOpensWithNothingLost()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sthp-" + Guid.NewGuid().ToString("N"))).FullName;
        var p = new SteelProject { Info = { Name = "テスト工事", Site = "東京" } };
        var drawing = new PdfDocumentSource(OnePagePdf(), "S-01 伏図", "/tmp/S-01.pdf");
        Assert.Equal(1, drawing.PageCount);
        p.Drawings.Add(drawing);
        var page = p.PageOf(drawing.Id, 0);
        page.Kind = DrawingKind.Plan;
        Calibrate(page.Calibration);
        var model = p.Model;
        var mark = new MemberMark { Name = "G1", KindId = model.Kinds.First(k => k.Role == KindRole.Girder).Id,
            SectionId = model.Sections.First(s => s.Shape == SectionShape.H && s.A == 400).Id };
        model.Marks.Add(mark);
        p.AddGrid(GridAxis.X, "X2", 6000, new GridGeometry { DrawingId = drawing.Id, PageNumber = 0, A = OnPage(6000, 0), B = OnPage(6000, 8000) });
        var m = p.AddMember(new Member { DrawingId = drawing.Id, PageNumber = 0, MarkId = mark.Id, KindId = mark.KindId,
            FloorId = model.Floors[1].Id, RawPoints = [Raw(OnPage(0, 0)), Raw(OnPage(6000, 0))], Fireproof = FireproofKind.Board, Memo = "メモ" });
        model.Attachments.Add(new Attachment { Kind = AttachmentKind.Splice, SourceMemberId = m.Id, Position = 0.5, Manual = true, BoltOverride = 12 });

        var path = Path.Combine(dir, "a.sthp");
        SteelProjectStore.Save(p, path);
        var q = SteelProjectStore.Load(path);

        var d = Assert.Single(q.Drawings);
        Assert.Equal((drawing.Id, drawing.DisplayName), (d.Id, d.DisplayName));
        Assert.Equal(drawing.Bytes, d.Bytes);
        Assert.Equal("X2", Assert.Single(q.Model.Grids).Name);
        Assert.Equal(OnPage(6000, 8000), q.GridGeometries[q.Model.Grids[0].Id].B);
        var a = Assert.Single(q.Model.Attachments);
        Assert.True(a.Manual && a.BoltOverride == 12 && a.SourceMemberId == m.Id);
        SteelProjectStore.Save(q, Path.Combine(dir, "b.sthp"));
        // Saving the loaded project again must give identical JSON, so loading drops nothing that
        // saving writes.
        Assert.Equal(ProjectJson(path), ProjectJson(Path.Combine(dir, "b.sthp")));
        Assert.Equal(6000, q.Calculate().Members[m.Id].CenterLength, 0); // 較正と部材が残っている

        // 新しい版で保存されたファイルは開かない
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            zip.GetEntry("project.json")!.Delete();
            using var w = new StreamWriter(zip.CreateEntry("project.json").Open());
            w.Write("{\"FormatVersion\": 2}");
        }
        Assert.Throws<InvalidDataException>(() => SteelProjectStore.Load(path));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void FormulaLinesForEachUnitAndGranularity()
    {
        var model = SteelModel.CreateDefault();
        var f1 = model.Floors[0];
        var c1 = new MemberMark { Name = "C1", KindId = model.Kinds.First(k => k.Role == KindRole.Column).Id, Fireproof = FireproofKind.SprayedRockwool,
            SectionId = model.Sections.First(s => s.Shape == SectionShape.SquareTube && s.A == 300).Id, BaseTypeId = model.BaseTypes[0].Id };
        var g1 = new MemberMark { Name = "G1", KindId = model.Kinds.First(k => k.Role == KindRole.Girder).Id,
            SectionId = model.Sections.First(s => s.Shape == SectionShape.H && s.A == 400 && s.B == 200).Id };
        model.Marks.AddRange([c1, g1]);
        // A single point makes a column-shaped Point member, and two points make a Line member.
        Member M(MemberMark mk, params Pt[] pts) => new() { Name = mk.Name, MarkId = mk.Id, KindId = mk.KindId, FloorId = f1.Id,
            Shape = pts.Length == 1 ? MemberShape.Point : MemberShape.Line, Points = [.. pts] };
        model.Members.AddRange([M(c1, new Pt(0, 0)), M(c1, new Pt(6000, 0)), M(g1, new Pt(0, 0), new Pt(6000, 0))]);
        var result = QuantityEngine.Calculate(model);
        string[] Lines(FormulaUnit u, FormulaGranularity g, IReadOnlyCollection<Guid>? only = null)
            => FormulaExport.Build(result, u, g, only).Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd()).ToArray();

        var byKind = Lines(FormulaUnit.Ton, FormulaGranularity.FloorKind);
        // Lines read count × length in m × t/m. The two 1F columns share one line: 2 × 4.000 ×
        // 0.0547.
        Assert.Equal("+2*4.000*0.0547[1F 柱 □-300x300x6 t]", byKind[0]);
        Assert.Equal("+1*6.000*0.0660[1F 大梁 H-400x200x8x13 t]", byKind[1]);
        Assert.Contains(byKind, l => l.StartsWith("+") && l.EndsWith("[1F ダイア t]"));
        Assert.Contains(byKind, l => l.EndsWith("[1F 継手SPL t]"));
        Assert.Contains(byKind, l => l.EndsWith("[1F 柱脚 t]"));
        var byMember = Lines(FormulaUnit.Ton, FormulaGranularity.Member);
        // Member granularity gives one line per member and puts the mark name in the label instead
        // of the kind.
        Assert.Equal(["+1*4.000*0.0547[1F C1 □-300x300x6 t]", "+1*4.000*0.0547[1F C1 □-300x300x6 t]", "+1*6.000*0.0660[1F G1 H-400x200x8x13 t]"], byMember.Take(3));
        // Passing member Ids limits the export to those members.
        Assert.Equal(["+1*6.000*0.0660[1F G1 H-400x200x8x13 t]"], Lines(FormulaUnit.Ton, FormulaGranularity.Member, [model.Members[2].Id]).Take(1));

        foreach (var g in new[] { FormulaGranularity.FloorKind, FormulaGranularity.Member })
        {
            var bolts = Lines(FormulaUnit.Piece, g);
            // The first piece line totals the anchor bolts of every column base in the result.
            Assert.Equal($"+{result.Attachments.Where(a => a.Kind == AttachmentKind.ColumnBase).Sum(a => a.Bolts)}[アンカーボルト M20(ABR400) 本]", bolts[0]);
            Assert.StartsWith("+", bolts[1]);
            Assert.EndsWith("[高力ボルト M20(S10T) 本]", bolts[1]);
            var areas = Lines(FormulaUnit.Area, g);
            Assert.Equal($"+{result.Ordered.Sum(r => r.PaintArea):0.00}[1F 錆止め塗装 m2]", areas[0]);
            // Two 4 m rockwool columns give 9.60 m², that is 1.20 m² per metre.
            Assert.Equal("+9.60[1F 耐火被覆 吹付ロックウール m2]", areas[1]);
        }
    }

    [Fact]
    public void MembersCopyToAnotherFloorWithTheirMarks()
    {
        var p = new SteelProject();
        var model = p.Model;
        Guid sheet = Guid.NewGuid();
        Calibrate(p.CalibrationOf(sheet, 0));
        // Page 1 has a different skew and offset, so the copied points must be recomputed rather
        // than reused.
        Calibrate(p.CalibrationOf(sheet, 1), skewDeg: -2, ox: 60, oy: 560); // 2F 伏図：別の置き方
        var (f1, f2) = (model.Floors[0], model.Floors[1]);
        var kind = model.Kinds.First(k => k.Role == KindRole.Girder).Id;
        // Two marks share the name G1 but belong to different floors. The copy is expected to
        // switch to the 2F one.
        var g1 = new MemberMark { Name = "G1", KindId = kind, FloorIds = [f1.Id] };
        var g1Upper = new MemberMark { Name = "G1", KindId = kind, FloorIds = [f2.Id] };
        model.Marks.AddRange([g1, g1Upper]);
        var source = p.AddMember(new Member { DrawingId = sheet, PageNumber = 0, MarkId = g1.Id, KindId = kind, FloorId = f1.Id,
            RawPoints = [Raw(OnPage(0, 0)), Raw(OnPage(6000, 8000))] });

        Assert.Equal(1, p.CopyMembersToFloor(f1, f2, (sheet, 1), out var skipped));
        Assert.Equal(0, skipped);
        var copy = model.Members.Single(m => m.FloorId == f2.Id);
        // The copy moves to page 1 and takes the 2F mark. Its name gets the suffix "-2".
        Assert.Equal((g1Upper.Id, 1, "G1-2"), (copy.MarkId, copy.PageNumber, copy.Name));
        // The copy's end maps back to the same building point (6000, 8000) through page 1's
        // calibration, and its raw point matches page 1's placement.
        var end = SteelProject.ToBuilding(p.CalibrationOf(sheet, 1), copy.RawPoints[1]);
        Assert.Equal(6000, end.X, 0);
        Assert.Equal(8000, end.Y, 0);
        Assert.Equal(OnPage(6000, 8000, -2, 60, 560).X, (float)copy.RawPoints[1].X, 2);

        // 位置合わせしていないページへは移せない
        Assert.Equal(0, p.CopyMembersToFloor(f1, model.Floors[2], (sheet, 2), out skipped));
        Assert.Equal(1, skipped);
        Assert.Equal(2, model.Members.Count);
    }
}
