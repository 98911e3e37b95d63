/*
 * Keeps the member list's filter, the side lists and the status bar in step with the project model
 * and the page shown on the canvas, and paints the overlay of members, columns, nodes, attachments
 * and the building origin over the PDF. Painting reads the computed `_result`, maps page points to
 * screen with `_canvas.PageToScreen`, and maps building millimetres back to the page through the
 * page's calibration with `SteelProject.FromBuilding`. `ListedInMembers` filters only the list:
 * `RefreshMemberScope` and `UpdateStatus` use it, while the canvas filters by its own floor rule.
 * `HitContent` repeats the paint filters for picking, testing columns first, then member lines
 * within 7 screen pixels, then grid lines.
 */
namespace SteelHelper.App;

using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.App.Reporting;
using SteelHelper.Quantity;
using Font = System.Drawing.Font;
using Rectangle = System.Drawing.Rectangle;
using Graphics = System.Drawing.Graphics;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;

/// <summary>
/// メイン画面。PDF図面の上に部材線・付帯部材を重ね、集計を自動更新する。
/// </summary>
public sealed partial class MainForm : DpiAwareForm
{
    private void OnFloorChanged()
    {
        // A floor change can change which members are listed, so the same scope refresh as a
        // filter change runs.
        RefreshMemberScope();
    }

    /// <summary>
    /// 一覧欄に入る部材か。絞りは一覧だけが対象で、キャンバスには作業階でなくても線を残す。
    /// 図面限りが優先し、それが無いときだけ階限りで絞る。
    /// </summary>
    private bool ListedInMembers(Member member)
    {
        // The page filter wins: with it on and a drawing open, the floor setting is never
        // consulted. With no drawing open it falls through to the floor check, and with neither
        // filter active every member is listed.
        if (_settings.MemberListActivePageOnly && Current is { } drawing)
            return member.DrawingId == drawing.Id && member.PageNumber == _canvas.PageIndex;
        if (_settings.MemberListActiveFloorOnly && ActiveFloor is { } floor)
            return member.FloorId == floor.Id;
        return true;
    }

    /// <summary>一覧の絞りが変わった。見えなくなった部材は選択から外し、一覧と画面を描き直す。</summary>
    private void RefreshMemberScope()
    {
        // The floor-only menu item is greyed out while the page filter is on, since
        // `ListedInMembers` would ignore it anyway.
        _floorOnlyItem.Enabled = !_settings.MemberListActivePageOnly;
        if (_selection.Count > 0)
        {
            // Collects the ids that stay listed, then drops every selected id outside that set, so
            // a hidden member cannot stay selected. This step is skipped when nothing is selected.
            var visible = _project.Model.Members.Where(ListedInMembers).Select(m => m.Id).ToHashSet();
            _selection.RemoveWhere(id => !visible.Contains(id));
        }
        // The list is rebuilt before the selection is pushed back into it, so the selection is
        // applied to the new items.
        RefreshMembers();
        SyncSelectionToList();
        UpdateStatus();
        _canvas.Invalidate();
    }

    /// <summary>
    /// 図面か表示ページが変わったか。図面限りの一覧は、ページを送れば中身が変わるので
    /// そのときは一覧を作り直す。ページが変わらないときは走らせない。
    /// </summary>
    private void SyncMemberListToPage()
    {
        (Guid, int)? page = Current is { } drawing ? (drawing.Id, _canvas.PageIndex) : null;
        // The key is null when no drawing is open. It is stored even when the page filter is off,
        // so that turning the filter on later compares against the page shown now.
        if (page == _listedPage) return;
        _listedPage = page;
        if (_settings.MemberListActivePageOnly) RefreshMemberScope();
    }

    /// <summary>
    /// Hides near-zero values, so empty cells stay blank: 0.0 gives "" and 12.3456 with the default
    /// format gives "12.346".
    /// </summary>
    private static string Number(double value, string format = "0.000") =>
        Math.Abs(value) < 1e-9 ? "" : value.ToString(format);

    private void RefreshAttachments()
    {
        _attachments.BeginUpdate();
        _attachments.Items.Clear();
        // With no selection every attachment is listed. Otherwise only those whose source member
        // is selected are listed.
        IEnumerable<Attachment> shown = _result.Attachments;
        if (_selection.Count > 0)
            shown = shown.Where(a => _selection.Contains(a.SourceMemberId));
        foreach (var attachment in shown)
        {
            var item = new ListViewItem([
                SteelReports.KindName(attachment.Kind),
                attachment.Description,
                attachment.Weight.ToString("0.0"),
                (attachment.Manual ? "手動" : "自動") + (attachment.Reviewed ? "" : "・未確認"),
            ])
            {
                Tag = attachment,
            };
            // The status column joins both flags. For example, a manual, unreviewed item reads
            // "手動・未確認" on a light blue row with orange text.
            if (attachment.Manual) item.BackColor = Color.FromArgb(238, 246, 255);
            if (!attachment.Reviewed) item.ForeColor = Color.FromArgb(190, 100, 0);
            _attachments.Items.Add(item);
        }
        _attachments.EndUpdate();
    }

    private void RefreshDrawings()
    {
        // `_syncing` stays true only while the items and `SelectedIndex` are set from code, and is
        // cleared before the widths are measured.
        _syncing = true;
        _drawingBox.Items.Clear();
        foreach (var drawing in _project.Drawings) _drawingBox.Items.Add(drawing.DisplayName);
        if (Current is { } current)
        {
            int index = _project.Drawings.IndexOf(current);
            // If the current drawing is not in the project list, IndexOf returns -1 and the box is
            // left with no selection.
            if (index >= 0) _drawingBox.SelectedIndex = index;
        }
        else if (_drawingBox.Items.Count > 0) _drawingBox.SelectedIndex = 0;
        _syncing = false;
        int width = _drawingBox.Width;
        foreach (var drawing in _project.Drawings)
            width = Math.Max(width, TextRenderer.MeasureText(drawing.DisplayName, _drawingBox.Font).Width + 34);
        _drawingBox.ComboBox.DropDownWidth = width;
        _drawingBox.ToolTipText = Current?.DisplayName ?? "";
        UpdatePageLabel();
    }

    private void UpdatePageLabel()
    {
        bool any = Current is not null;
        // The page index is zero-based, so index 0 of a 5-page drawing shows "1 / 5".
        _pageLabel.Text = any && Current is { } doc
            ? $"{_canvas.PageIndex + 1} / {doc.PageCount}"
            : "- / -";
        _zoomLabel.Text = any ? $"{_canvas.ZoomPercent:0}%" : "-";
        _firstPage.Enabled = _prevPage.Enabled = any && _canvas.PageIndex > 0;
        // With no drawing, PageCount falls back to 0, and the `any` check already keeps the next
        // and last buttons disabled.
        _lastPage.Enabled = _nextPage.Enabled = any && _canvas.PageIndex < (Current?.PageCount ?? 0) - 1;
    }

    private void UpdateStatus()
    {
        // The scale is shown only when the X-axis calibration yields a scale denominator.
        // Otherwise the text says the reference dimension is not set, and the zoom is shown in
        // both cases.
        _statusScale.Text = Calibration?.ScaleDenominator(CalibrationAxis.X) is { } denom
            ? $"縮尺 約 1/{denom:0}　拡大 {_canvas.ZoomPercent:0}%"
            : $"基準寸法 未設定　拡大 {_canvas.ZoomPercent:0}%";
        // 一覧の絞りで外れた部材があれば、その件数を隠さず示す
        int all = _project.Model.Members.Count, listed = _project.Model.Members.Count(ListedInMembers);
        // Weights are divided by 1000 for display in t, so 12345 shows as "12.345 t". The listed
        // count and the warning count appear only when they add information.
        _statusTotal.Text = $"設計 {_result.TotalDesignWeight / 1000:0.000} t" +
            $"　／　所要 {_result.TotalRequiredWeight / 1000:0.000} t" +
            $"　／　部材 {all} 件" + (listed != all ? $"（一覧 {listed} 件）" : "") +
            (_result.Warnings.Count > 0 ? $"　／　警告 {_result.Warnings.Count} 件" : "");
        UpdatePageLabel();
    }

    private void OnCursorMoved(PointF pdf)
    {
        var calibration = Calibration;
        // Without a calibrated page there is no building coordinate, so the cursor readout is
        // cleared.
        if (calibration is not { IsCalibrated: true })
        {
            _statusCursor.Text = "";
            return;
        }
        var building = SteelProject.ToBuilding(calibration, new Pt(pdf.X, pdf.Y));
        _statusCursor.Text = $"X {building.X:0} / Y {building.Y:0} mm";
    }

    private void OnPickProgress(IReadOnlyList<PointF> points, PointF cursor)
    {
        // The hint text depends on how many points are picked so far. The running length is
        // measured from the last picked point to the cursor and shown in metres. The separator is
        // added only when both parts are non-empty.
        string hint = _pickHint?.Invoke(points.Count) ?? "";
        var calibration = Calibration;
        if (points.Count == 0 || calibration is not { IsCalibrated: true })
        {
            _statusPick.Text = hint;
            return;
        }
        double? dist = calibration.DistanceMm(points[^1], cursor);
        string rest = dist is null ? "" : $"打点中 {dist.Value / 1000:0.000} m";
        _statusPick.Text = hint.Length > 0 && rest.Length > 0 ? $"{hint}　／　{rest}" : hint + rest;
    }

    // ---------------------------------------------------------------
    // キャンバス描画
    // ---------------------------------------------------------------

    private void PaintMembers(Graphics g)
    {
        if (Current is not { } drawing) return;
        var calibration = _project.CalibrationOf(drawing.Id, _canvas.PageIndex);
        var floor = ActiveFloor;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (var r in _result.Ordered)
        {
            var member = r.Member;
            // Only visible members on this drawing and page with at least one point are drawn.
            // Members of other floors are drawn faintly, and only when ShowOtherFloors is set.
            if (!member.Visible || member.DrawingId != drawing.Id || member.PageNumber != _canvas.PageIndex)
                continue;
            if (member.RawPoints.Count == 0) continue;
            bool inFloor = floor is null || member.FloorId == floor.Id;
            if (!inFloor && !_settings.ShowOtherFloors) continue;

            bool selected = _selection.Contains(member.Id);
            // A member colour of 0 means the kind's colour is used, or grey when the member has no
            // kind. The alpha from the stored value is then replaced: 255 on the active floor, 70
            // on other floors.
            Color color = Color.FromArgb(inFloor ? 255 : 70,
                Color.FromArgb(member.Color == 0 ? (r.Kind?.Color ?? unchecked((int)0xFF808080)) : member.Color));
            float width = (r.Kind?.Shape == MemberShape.Point)
                ? (inFloor ? (selected ? 5.6f : 4f) : 2.2f)
                : (inFloor ? (selected ? 4f : 2.4f) : 1.4f);

            var points = member.RawPoints.Select(p => _canvas.PageToScreen(new PointF((float)p.X, (float)p.Y))).ToArray();
            using var pen = new Pen(color, width) { LineJoin = LineJoin.Round };
            if (selected) Dash(pen);

            // Point-shaped kinds and single-point members of any kind are drawn as columns, so the
            // later branches always have at least two points.
            if (r.Kind?.Shape == MemberShape.Point || points.Length == 1)
            {
                DrawColumn(g, r, points[0], color, selected, calibration);
            }
            else if (r.Role == KindRole.Deck && points.Length >= 3)
            {
                // Deck polygons need at least 3 points and get a translucent fill (alpha 48 on the
                // active floor, 20 elsewhere) under the outline.
                using var fill = new SolidBrush(Color.FromArgb(inFloor ? 48 : 20, color));
                g.FillPolygon(fill, points);
                g.DrawPolygon(pen, points);
            }
            else if (r.Role == KindRole.Purlin && PurlinLayout.Count(member) > 1)
            {
                // 複数本の母屋は1本ずつ線分として描く
                foreach (var (from, to) in SteelProject.PurlinLinesOnPage(member, calibration))
                    g.DrawLine(pen, _canvas.PageToScreen(from), _canvas.PageToScreen(to));
            }
            else
            {
                if (points.Length >= 2) g.DrawLines(pen, points);
            }

            // Selected members get a 7×7 px white handle centred on every raw point.
            if (selected)
            {
                using var vertex = new SolidBrush(Color.White);
                using var edge = new Pen(color, 1.6f);
                foreach (var p in points)
                {
                    g.FillRectangle(vertex, p.X - 3.5f, p.Y - 3.5f, 7, 7);
                    g.DrawRectangle(edge, p.X - 3.5f, p.Y - 3.5f, 7, 7);
                }
            }

            // Labels are skipped for other floors to keep faint members uncluttered.
            if (_settings.ShowLabels && inFloor)
                DrawLabel(g, r, points, color);
        }

        // Nodes, attachments and the origin are painted after all members, so they sit on top of
        // the lines.
        if (_settings.ShowNodes) DrawNodes(g, drawing, calibration);
        if (_settings.ShowAttachments) DrawAttachments(g, drawing, calibration);
        if (_settings.ShowGrids) DrawOrigin(g, calibration);
    }

    private static void Dash(Pen pen)
    {
        pen.DashStyle = DashStyle.Custom;
        // A GDI+ dash pattern is measured in pen widths, so this gives dashes 1.5 widths long with
        // gaps 1 width long at any zoom.
        pen.DashPattern = [1.5f, 1];
        pen.DashCap = DashCap.Flat;
    }

    private void DrawColumn(Graphics g, MemberResult r, PointF center, Color color,
        bool selected, PageCalibration calibration)
    {
        using var pen = new Pen(color, selected ? 3 : 2);
        if (selected) Dash(pen);
        // The fallback symbol is used when the section has no positive width or depth, or when the
        // page has no scale.
        double width = r.Section is null ? 0 : NodeWidth(r.Section);
        double depth = r.Section?.A ?? 0;
        if (width <= 0 || depth <= 0 || !calibration.IsCalibrated)
        {
            // 断面が分からない柱は、位置だけを小さな丸と十字で描く
            g.DrawEllipse(pen, center.X - 5, center.Y - 5, 10, 10);
            g.DrawLine(pen, center.X - 8, center.Y, center.X + 8, center.Y);
            g.DrawLine(pen, center.X, center.Y - 8, center.X, center.Y + 8);
            return;
        }

        // 断面は部材の回転を含む矩形で描く（実寸を図面へ戻す）
        var poly = new PointF[4];
        // Corners are built in building millimetres around the first raw point and rotated by the
        // member's rotation in degrees. For example, a 300×300 section at 0° gives corners at ±150
        // mm.
        double angle = r.Member.Rotation * Math.PI / 180;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        (double dx, double dy)[] corners =
        [
            (-width / 2, -depth / 2), (width / 2, -depth / 2),
            (width / 2, depth / 2), (-width / 2, depth / 2),
        ];
        var origin = SteelProject.ToBuilding(calibration, r.Member.RawPoints[0]);
        for (int i = 0; i < 4; i++)
        {
            var b = new Pt(origin.X + corners[i].dx * cos - corners[i].dy * sin,
                origin.Y + corners[i].dx * sin + corners[i].dy * cos);
            var p = SteelProject.FromBuilding(calibration, b);
            // If any corner cannot be mapped back to the page, nothing is drawn for this column,
            // not even the fallback symbol.
            if (p is null) return;
            poly[i] = _canvas.PageToScreen(p.Value);
        }
        using var fill = new SolidBrush(Color.FromArgb(45, color));
        g.FillPolygon(fill, poly);
        g.DrawPolygon(pen, poly);
    }

    /// <summary>
    /// Width is B, except for round tubes or when B is not positive, where A is used. An H-section
    /// with A 400 and B 200 gives 200, and a round tube gives A.
    /// </summary>
    private static double NodeWidth(Section section) =>
        section.Shape != SectionShape.RoundTube && !(section.B <= 0) ? section.B : section.A;

    /// <summary>部材の始点→終点に直交する向き（画面上の単位ベクトル）。</summary>
    private PointF CrossDirection(Member member)
    {
        // Fewer than two points, or a first and last point on the same pixel, give a fixed (0, 1),
        // which points straight down on screen.
        if (member.RawPoints.Count < 2) return new PointF(0, 1);
        var start = _canvas.PageToScreen(new PointF((float)member.RawPoints[0].X, (float)member.RawPoints[0].Y));
        var end = _canvas.PageToScreen(new PointF((float)member.RawPoints[^1].X, (float)member.RawPoints[^1].Y));
        float dx = end.X - start.X, dy = end.Y - start.Y;
        float len = (float)Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.001f) return new PointF(0, 1);
        // 始終点の向きに直角
        return new PointF(-dy / len, dx / len);
    }

    /// <summary>
    /// 建物座標 0,0 を丸＋十字で示す。座標の符号はここを起点に決まるため、
    /// 画面で見えるようにしている。
    /// </summary>
    private void DrawOrigin(Graphics g, PageCalibration calibration)
    {
        // The origin is shown only when the page is both calibrated and aligned. Otherwise
        // building (0, 0) has no fixed place on the drawing.
        if (calibration is not { IsCalibrated: true, IsAligned: true }) return;
        var page = SteelProject.FromBuilding(calibration, new Pt(0, 0));
        if (page is null) return;
        var o = _canvas.PageToScreen(page.Value);
        using var pen = new Pen(OverlayColors.Alignment, 1.8f);
        using var fill = new SolidBrush(OverlayColors.Alignment);
        using var halo = new SolidBrush(Color.FromArgb(225, 255, 255, 255));
        using var font = new Font("Yu Gothic UI", 8, FontStyle.Bold);
        const float radius = 9f;
        g.DrawEllipse(pen, o.X - radius, o.Y - radius, radius * 2, radius * 2);
        g.DrawLine(pen, o.X - radius * 1.8f, o.Y, o.X + radius * 1.8f, o.Y);
        g.DrawLine(pen, o.X, o.Y - radius * 1.8f, o.X, o.Y + radius * 1.8f);
        // With screen y pointing down, sweeping from 0° to -90° fills the upper-right quarter of
        // the circle.
        g.FillPie(fill, o.X - radius, o.Y - radius, radius * 2, radius * 2, 0, -90);
        var size = g.MeasureString("建物原点 (0, 0)", font);
        var rect = new RectangleF(o.X + radius * 2, o.Y - size.Height - radius, size.Width + 4, size.Height);
        g.FillRectangle(halo, rect);
        g.DrawString("建物原点 (0, 0)", font, fill, rect.X + 2, rect.Y);
    }

    private void DrawLabel(Graphics g, MemberResult r, PointF[] points, Color color)
    {
        // The label is anchored at the midpoint of the first and last points, not at the middle of
        // the polyline, and centred 4 px above it.
        var a = points.Length == 1 ? points[0]
            : new PointF((points[0].X + points[^1].X) / 2, (points[0].Y + points[^1].Y) / 2);
        string text = r.Member.Name;
        using var font = new Font("Yu Gothic UI", 8, FontStyle.Bold);
        var size = g.MeasureString(text, font);
        var rect = new RectangleF(a.X - size.Width / 2, a.Y - size.Height - 4, size.Width + 4, size.Height);
        using var back = new SolidBrush(Color.FromArgb(215, Color.White));
        using var textBrush = new SolidBrush(color);
        g.FillRectangle(back, rect);
        g.DrawString(text, font, textBrush, rect.X + 2, rect.Y);
    }

    private void DrawNodes(Graphics g, PdfDocumentSource drawing, PageCalibration calibration)
    {
        // Node locations are in building coordinates, so nothing is drawn without a calibrated
        // page.
        if (!calibration.IsCalibrated) return;
        var floor = ActiveFloor;
        using var pen = new Pen(Color.FromArgb(200, 40, 40), 2);
        foreach (var node in _result.Nodes)
        {
            if (!_result.Members.TryGetValue(node.BeamId, out var r)) continue;
            if (r.Member.DrawingId != drawing.Id || r.Member.PageNumber != _canvas.PageIndex || !r.Member.Visible)
                continue;
            // Unlike member lines, nodes of other floors are never drawn, whatever ShowOtherFloors
            // says.
            if (floor is not null && r.Member.FloorId != floor.Id) continue;
            var p = SteelProject.FromBuilding(calibration, node.Location);
            if (p is null) continue;
            var s = _canvas.PageToScreen(p.Value);
            g.DrawEllipse(pen, s.X - 4.5f, s.Y - 4.5f, 9, 9);
        }
    }

    private void DrawAttachments(Graphics g, PdfDocumentSource drawing, PageCalibration calibration)
    {
        if (!calibration.IsCalibrated) return;
        var floor = ActiveFloor;
        // Joint levels are looked up by node key. ToDictionary throws if two joints share a key.
        var jointLevels = _result.Joints.ToDictionary(j => j.Key, j => j.Level);
        using var pen = new Pen(Color.FromArgb(120, 60, 190), 2);
        using var font = new Font("Yu Gothic UI", 7.5f);
        using var back = new SolidBrush(Color.FromArgb(225, 255, 255, 255));
        using var text = new SolidBrush(Color.FromArgb(90, 40, 150));
        foreach (var attachment in _result.Attachments)
        {
            if (!_result.Members.TryGetValue(attachment.SourceMemberId, out var source)) continue;
            if (source.Member.DrawingId != drawing.Id || source.Member.PageNumber != _canvas.PageIndex || !source.Member.Visible)
                continue;
            if (!OnActiveFloor(attachment, source, floor, jointLevels)) continue;
            var p = SteelProject.FromBuilding(calibration, attachment.Location);
            if (p is null) continue;
            var s = _canvas.PageToScreen(p.Value);
            // A splice is drawn as a tick across its source member's line, 2 × SpliceTickPx long.
            // Any other attachment is drawn as an 8 px square.
            if (attachment.Kind == AttachmentKind.Splice)
            {
                var dir = CrossDirection(source.Member);
                g.DrawLine(pen, s.X - dir.X * SpliceTickPx, s.Y - dir.Y * SpliceTickPx, s.X + dir.X * SpliceTickPx, s.Y + dir.Y * SpliceTickPx);
            }
            else
            {
                g.DrawRectangle(pen, s.X - 4, s.Y - 4, 8, 8);
            }
            // The diaphragm label appears only for joints of selected members and describes the
            // first plate only.
            if (attachment.Kind == AttachmentKind.Joint && _selection.Contains(attachment.SourceMemberId))
            {
                var joint = _result.Joints.FirstOrDefault(j => j.Key == attachment.NodeKey);
                var plate = attachment.Plates.FirstOrDefault();
                if (joint is not null && plate is not null)
                {
                    string label = $"梁フランジ {joint.MaxFlangeThickness:0.#} → {_project.Settings.DiaphragmRankUp} ランク上げ PL-{plate.Thickness:0.#} ×{plate.Count}";
                    var size = g.MeasureString(label, font);
                    var rect = new RectangleF(s.X + 10, s.Y - size.Height / 2, size.Width + 6, size.Height + 2);
                    g.FillRectangle(back, rect);
                    g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                    g.DrawString(label, font, text, rect.X + 3, rect.Y + 1);
                }
            }
        }
    }

    private static bool OnActiveFloor(Attachment attachment, MemberResult source, Floor floor, Dictionary<string, double> jointLevels)
    {
        // Joints are matched to the active floor by level within 1 unit, not by the source
        // member's floor. For example, a joint at 3500.4 shows on a floor at level 3500.
        if (floor is null) return true;
        if (attachment.Kind == AttachmentKind.Joint)
            return jointLevels.TryGetValue(attachment.NodeKey, out double level) && Math.Abs(level - floor.Level) < 1;
        return source.Member.FloorId == floor.Id;
    }

    private object HitContent(Point screen)
    {
        if (Current is not { } drawing) return null;
        var floor = ActiveFloor;
        // Columns are tested first, so a column wins over any line passing within the same 7 px.
        var column = HitColumn(screen, drawing, floor, 7);
        if (column is not null) return column;
        Member best = null;
        float bestDistance = 7;
        foreach (var r in _result.Ordered)
        {
            var member = r.Member;
            if (!member.Visible || member.RawPoints.Count == 0) continue;
            if (member.DrawingId != drawing.Id || member.PageNumber != _canvas.PageIndex) continue;
            // Other-floor members cannot be picked, even when they are painted faintly.
            if (floor is not null && member.FloorId != floor.Id) continue;
            var points = member.RawPoints.Select(p => _canvas.PageToScreen(new PointF((float)p.X, (float)p.Y))).ToArray();
            // A single point is measured directly. A polyline takes its nearest segment.
            float d = points.Length == 1 ? Distance(points[0], screen)
                : Enumerable.Range(0, points.Length - 1)
                    .Min(i => PdfCanvas.DistancePointSegment(screen, points[i], points[i + 1]));
            // 母屋が複数本のときは1本ずつも当たり判定にしておく（1本ごとに選べるように）
            if (r.Role == KindRole.Purlin && PurlinLayout.Count(member) > 1)
            {
                var calibration = _project.CalibrationOf(drawing.Id, _canvas.PageIndex);
                foreach (var (from, to) in SteelProject.PurlinLinesOnPage(member, calibration))
                    d = Math.Min(d, PdfCanvas.DistancePointSegment(screen, _canvas.PageToScreen(from), _canvas.PageToScreen(to)));
            }
            // Using `<=` means that when two members are equally close, the later one in Ordered
            // wins, so a line painted on top is the one picked.
            if (d <= bestDistance)
            {
                bestDistance = d;
                best = member;
            }
        }
        // 部材に当たらないとき、通芯線なら通芯線を返す。
        return (best as object) ?? HitGrid(screen, 7);
    }
}
