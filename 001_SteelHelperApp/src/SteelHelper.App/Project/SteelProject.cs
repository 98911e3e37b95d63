/*
 * Holds the open job: a SteelModel plus the registered drawing PDFs, per-page settings (chiefly
 * calibration) and save state. Member points picked on a page are kept in document mm as
 * RawPoints, and Calculate turns them into building coordinates through that page's calibration
 * before running the quantity engine and adding alignment warnings. The reverse path,
 * FromBuilding, maps building points back to page mm so that purlin lines and grid lines can be
 * drawn and members can be copied between pages. Every editing method sets Dirty.
 */
using System.Drawing;
using SteelHelper.App.Pdf;
using SteelHelper.Quantity;

namespace SteelHelper.App.Project;

/// <summary>
/// 開いている工事のプロジェクト。SteelModel に PDF・位置キャリブレーション・保存先を足したもの。
/// 
/// 部材の座標（Member.Points）は図面の mm ではなく建物座標系でもたせる。
/// PDF からとった座標（ドキュメント mm、Member.RawPoints）は、そのページの <see cref="PageCalibration"/> を通して
/// 建物座標へ変換する。図面上に戻すときは <see cref="FromBuilding"/> を使う。
/// </summary>
public sealed class SteelProject
{
    public const int FormatVersion = 1;

    public ProjectInfo Info { get; set; } = new();
    public SteelModel Model { get; set; } = SteelModel.CreateDefault();

    /// <summary>通り芯の見た目（UI で使う補助データ）。</summary>
    public Dictionary<Guid, GridGeometry> GridGeometries { get; } = new();

    /// <summary>登録されている図面 PDF。</summary>
    public List<PdfDocumentSource> Drawings { get; } = new();

    /// <summary>図面・ページごとの設定。</summary>
    public Dictionary<(Guid DrawingId, int Page), PageSetting> Pages { get; } = new();

    public string? FilePath { get; set; }
    public bool Dirty { get; set; }

    /// <summary>
    /// Info.Name wins when set; otherwise the file name without its extension is used, so a saved
    /// path ending in site.stp shows as site; an unsaved, unnamed project shows 無題.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(Info.Name)
        ? (FilePath is null ? "無題" : Path.GetFileNameWithoutExtension(FilePath))
        : Info.Name;

    public ProjectSettings Settings => Model.Settings;

    // ==================================================================
    //  位置キャリブレーション
    // ==================================================================

    /// <summary>そのページの設定（ページごとに 1 つ。無ければ作る）。</summary>
    public PageSetting PageOf(Guid drawingId, int page)
    {
        // Reading a page also creates its entry, so CalibrationOf on a new page adds an empty
        // setting to Pages.
        var key = (drawingId, page);
        if (!Pages.TryGetValue(key, out var setting))
        {
            setting = new PageSetting();
            Pages[key] = setting;
        }
        return setting;
    }

    /// <summary>そのページのキャリブレーション（無ければ空のものを作る）。</summary>
    public PageCalibration CalibrationOf(Guid drawingId, int page) => PageOf(drawingId, page).Calibration;

    /// <summary>通り芯で位置合わせしたページが共有する空間。</summary>
    static readonly Guid AlignedSpace = new("11111111-1111-1111-1111-111111111111");

    /// <summary>
    /// そのページの部材座標空間の ID。
    /// 通り芯で位置合わせ済みのページはすべて <see cref="AlignedSpace"/> を共有し、
    /// それ以外はページごとに決まる ID（<see cref="DeriveSpace"/>）になる。
    /// </summary>
    public Guid SpaceOf(Guid drawingId, int page)
        => CalibrationOf(drawingId, page).IsAligned ? AlignedSpace : DeriveSpace(drawingId, page);

    static Guid DeriveSpace(Guid drawingId, int page)
    {
        // Page 0 gives back the drawing ID unchanged; other pages flip bits of the last byte, so
        // each page of a drawing that is not aligned by grids keeps its own space.
        var bytes = drawingId.ToByteArray();
        bytes[15] ^= (byte)page;
        return new Guid(bytes);
    }

    public PdfDocumentSource? DrawingById(Guid id) => Drawings.FirstOrDefault(d => d.Id == id);

    /// <summary>部材の座標を建物座標にしてから拾い計算する。</summary>
    public CalcResult Calculate()
    {
        // RawPoints is the source: each run overwrites SpaceId and Points, so edits made directly
        // to Points do not survive a recalculation.
        foreach (var m in Model.Members)
        {
            var cal = CalibrationOf(m.DrawingId, m.PageNumber);
            m.SpaceId = SpaceOf(m.DrawingId, m.PageNumber);
            m.Points = m.RawPoints.Select(p => ToBuilding(cal, p)).ToList();
        }
        var result = QuantityEngine.Calculate(Model);
        // Runs after the engine so that alignment warnings go into the same result list.
        CheckAlignments(result);
        return result;
    }

    /// <summary>通り芯に入れた座標と図面から測った位置の食い違いを警告にする。</summary>
    void CheckAlignments(CalcResult result)
    {
        foreach (var ((drawingId, page), setting) in Pages)
        {
            var cal = setting.Calibration;
            // Pages without an alignment, or whose error can't be measured, are skipped.
            if (cal.Alignment is not { } alignment) continue;
            var error = alignment.DistanceErrorMm(cal);
            if (error is not { } e) continue;
            var drawing = alignment.DrawingDistanceMm(cal).GetValueOrDefault();
            // The allowed gap is 1% of the drawing distance but never under 50 mm: a 12000 mm
            // distance allows 120 mm, while 3000 mm is held at 50 mm. A missing drawing distance
            // counts as 0 and so gets 50 mm.
            var tolerance = Math.Max(50, Math.Abs(drawing) * 0.01);
            if (Math.Abs(e) <= tolerance) continue;
            var name = DrawingById(drawingId)?.DisplayName ?? "図面";
            // The stored page number is zero-based and is shown one-based.
            result.Warnings.Add(new Warning(WarningKind.AlignmentMismatch,
                $"{name} {page + 1} ページ：通り芯に入れた座標が、図面から測った位置と {Math.Abs(e):0} mm 食い違っています" +
                $"（図面 {drawing:0} mm ／ 入力 {alignment.BuildingDistanceMm:0} mm）。" +
                "部材の位置が丸ごとずれます"));
        }
    }

    /// <summary>図面から測った座標（ドキュメント mm）を建物座標へ。</summary>
    public static Pt ToBuilding(PageCalibration calibration, Pt raw)
    {
        // When ToMm yields no value, the result is default(Pt) rather than null, so callers can't
        // tell a failed conversion from the origin.
        var mm = calibration.ToMm(new PointF((float)raw.X, (float)raw.Y));
        if (mm is not { } p) return default;
        return calibration.Transform.ToBuilding(new Pt(p.X, p.Y));
    }

    /// <summary>建物座標 → そのページのドキュメント mm。</summary>
    public static PointF? FromBuilding(PageCalibration calibration, Pt building)
    {
        // The reverse of ToBuilding: the transform runs first, then FromMm, which can yield null.
        var page = calibration.Transform.ToPage(building);
        return calibration.FromMm(new PointF((float)page.X, (float)page.Y));
    }

    /// <summary>この部材が画面上で通る線（本体と母屋）を、そのページのドキュメント mm で返す。</summary>
    public static List<(PointF A, PointF B)> PurlinLinesOnPage(Member member, PageCalibration calibration)
    {
        var lines = new List<(PointF, PointF)>();
        // The main line joins the first and last raw points as they are in document mm, with no
        // calibration needed.
        if (member.RawPoints.Count < 2) return lines;
        var a0 = member.RawPoints[0];
        var b0 = member.RawPoints[^1];
        lines.Add((new PointF((float)a0.X, (float)a0.Y), new PointF((float)b0.X, (float)b0.Y)));

        var count = PurlinLayout.Count(member);
        // Extra purlin lines need a calibrated page, because the offsets are computed in building
        // coordinates.
        if (count <= 1 || !calibration.IsCalibrated) return lines;
        var ba = ToBuilding(calibration, a0);
        var bb = ToBuilding(calibration, b0);
        for (int i = 1; i < count; i++)
        {
            var d = PurlinLayout.Offset(ba, bb, member, i);
            // Each offset line is mapped back to the page, and drawing stops at the first line
            // that can't be mapped.
            if (FromBuilding(calibration, ba + d) is not { } a) break;
            if (FromBuilding(calibration, bb + d) is not { } b) break;
            lines.Add((a, b));
        }
        return lines;
    }

    /// <summary>そのページに描かれた部材を並び順で返す。</summary>
    public List<Member> MembersOn(Guid drawingId, int page)
        => Model.Members.Where(m => m.DrawingId == drawingId && m.PageNumber == page).OrderBy(m => m.Order).ToList();

    /// <summary>通り芯が載っているページの、画面に見える範囲いっぱいの通り芯線（ドキュメント mm）。</summary>
    public static (PointF A, PointF B)? GridLineOnPage(PageCalibration calibration, Grid grid, SizeF pageSize)
    {
        // A grid coordinate is a building coordinate, so it is only drawn on pages that share the
        // aligned space.
        if (!calibration.IsCalibrated || !calibration.IsAligned) return null;
        if (PageBuildingBounds(calibration, pageSize) is not { } bounds) return null;
        var (min, max) = bounds;
        // An X-axis grid is a line of constant X running across the page's whole Y range, and a
        // Y-axis grid the other way round.
        var a = grid.Axis == GridAxis.X ? new Pt(grid.Coordinate, min.Y) : new Pt(min.X, grid.Coordinate);
        var b = grid.Axis == GridAxis.X ? new Pt(grid.Coordinate, max.Y) : new Pt(max.X, grid.Coordinate);
        return FromBuilding(calibration, a) is { } pa && FromBuilding(calibration, b) is { } pb ? (pa, pb) : null;
    }

    public static (Pt Min, Pt Max)? PageBuildingBounds(PageCalibration calibration, SizeF pageSize)
    {
        if (!calibration.IsCalibrated) return null;
        // The four page corners are transformed and their min and max form an axis-aligned box; if
        // the transform rotates the page, the box is larger than the page itself.
        var corners = new[]
        {
            ToBuilding(calibration, new Pt(0, 0)), ToBuilding(calibration, new Pt(pageSize.Width, 0)),
            ToBuilding(calibration, new Pt(0, pageSize.Height)), ToBuilding(calibration, new Pt(pageSize.Width, pageSize.Height)),
        };
        return (new Pt(corners.Min(c => c.X), corners.Min(c => c.Y)),
            new Pt(corners.Max(c => c.X), corners.Max(c => c.Y)));
    }

    // ==================================================================
    //  部材の編集
    // ==================================================================

    public Member AddMember(Member member)
    {
        // Max plus one rather than the count keeps orders unique after members have been removed.
        member.Order = Model.Members.Count == 0 ? 0 : Model.Members.Max(m => m.Order) + 1;
        // 名前が決まっていないときは既存の○○-N の続きにする。
        if (string.IsNullOrEmpty(member.Name)) member.Name = NextName(member.MarkId);
        Model.Members.Add(member);
        Dirty = true;
        return member;
    }

    /// <summary>○○-N の N を、同じ名前が無い最小の正整数にする。</summary>
    public string NextName(Guid? markId)
    {
        // An unknown or missing mark falls back to 部材. With 部材-1 and 部材-3 in use, the result is
        // 部材-2.
        var baseName = markId is { } id && Model.MarkById.TryGetValue(id, out var m) ? m.Name : "部材";
        var n = 1;
        var used = Model.Members.Select(m => m.Name).ToHashSet();
        while (used.Contains($"{baseName}-{n}")) n++;
        return $"{baseName}-{n}";
    }

    /// <summary>ある階の部材をほかの階へ複写する。
    /// <paramref name="target"/> を与えれば、そのページへ座標を移して複写し、移せなかった部材は複写せず
    /// <paramref name="skipped"/> に数える。
    /// <paramref name="only"/> を与えれば、そこに載っている ID の部材だけを複写する。
    /// 戻り値は複写した部材数。</summary>
    public int CopyMembersToFloor(Floor from, Floor to, (Guid DrawingId, int Page)? target, out int skipped,
        IReadOnlyCollection<Guid>? only = null)
    {
        skipped = 0;
        // Copying a floor onto itself does nothing and reports zero.
        if (from.Id == to.Id) return 0;
        var sources = Model.Members.Where(m => m.FloorId == from.Id && (only is null || only.Contains(m.Id)))
            .OrderBy(m => m.Order).ToList();
        var copied = 0;
        foreach (var source in sources)
        {
            var copy = SteelProjectStore.Copy(source);
            copy.FloorId = to.Id;
            copy.MarkId = MarkForFloor(source.MarkId, to);
            // The name is cleared so that AddMember gives the copy the next free number under its
            // new mark.
            copy.Name = "";
            // Coordinates are moved only when the target differs from the source page; otherwise
            // the copy keeps the source page and points.
            if (target is (var drawingId, var page) && (source.DrawingId != drawingId || source.PageNumber != page))
            {
                if (!MoveToPage(copy, source, drawingId, page)) { skipped++; continue; }
            }
            AddMember(copy);
            copied++;
        }
        return copied;
    }

    /// <summary>複写した部材の座標を、建物座標を介して指定のページへ移す（元のページが較正済みで、
    /// 移し先が較正済みかつ通り芯で位置合わせ済みであること）。移せない点があれば false を返す。</summary>
    bool MoveToPage(Member copy, Member source, Guid drawingId, int page)
    {
        var from = CalibrationOf(source.DrawingId, source.PageNumber);
        var to = CalibrationOf(drawingId, page);
        // The target must be aligned so that building coordinates from the source page mean the
        // same place there.
        if (!from.IsCalibrated || !to.IsCalibrated || !to.IsAligned) return false;
        var points = new List<Pt>();
        foreach (var raw in source.RawPoints)
        {
            // All or nothing: if any point fails, the copy keeps its source page and points and
            // the caller skips it.
            if (FromBuilding(to, ToBuilding(from, raw)) is not { } p) return false;
            points.Add(new Pt(p.X, p.Y));
        }
        copy.DrawingId = drawingId;
        copy.PageNumber = page;
        copy.RawPoints = points;
        return true;
    }

    /// <summary>複写先の階の部材種別に引き当てる。名前と部材区分が同じで複写先の階に対応する
    /// 種別があれば差し替える。なければ元の部材種別のまま。</summary>
    Guid? MarkForFloor(Guid? markId, Floor floor)
    {
        if (markId is not { } id || !Model.MarkById.TryGetValue(id, out var mark)) return markId;
        // A mark with no floor IDs counts as valid on every floor, so it is kept, as is a mark
        // already listed for the target floor.
        if (mark.FloorIds.Count == 0 || mark.FloorIds.Contains(floor.Id)) return markId;
        // Takes the first mark with the same name and kind that is valid on the target floor; if
        // none exists, the original mark is kept.
        var match = Model.Marks.FirstOrDefault(m =>
            m.Name == mark.Name && m.KindId == mark.KindId && (m.FloorIds.Count == 0 || m.FloorIds.Contains(floor.Id)));
        return match?.Id ?? markId;
    }

    /// <summary>階の部材をすべて外す。</summary>
    public int RemoveMembersOfFloor(Floor floor)
    {
        // A snapshot is taken first because RemoveMember changes Model.Members during the loop.
        var members = Model.Members.Where(m => m.FloorId == floor.Id).ToList();
        foreach (var m in members) RemoveMember(m);
        return members.Count;
    }

    public void RemoveMember(Member member)
    {
        Model.Members.Remove(member);
        // その部材を元にした付属物も消す。
        Model.Attachments.RemoveAll(a => a.SourceMemberId == member.Id);
        Dirty = true;
    }

    public Grid AddGrid(GridAxis axis, string name, double coordinate, GridGeometry geometry)
    {
        var grid = new Grid { Axis = axis, Name = name, Coordinate = coordinate };
        Model.Grids.Add(grid);
        // Geometry is keyed by the new grid's ID, and RemoveGrid drops both entries together.
        GridGeometries[grid.Id] = geometry;
        Dirty = true;
        return grid;
    }

    public void RemoveGrid(Grid grid)
    {
        Model.Grids.Remove(grid);
        GridGeometries.Remove(grid.Id);
        Dirty = true;
    }
}
