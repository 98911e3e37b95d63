/*
 * Builds snap segments, hit-tests columns and grid lines, keeps the member selection in step with
 * the member and mark lists, and runs the pick tools for purlins, point members and columns on
 * grid intersections. Snap and hit tests only look at the drawing and page shown on the canvas,
 * and they convert between page and building coordinates through that page's calibration. The
 * selection lives in _selection (member ids) and _selectedGrid, and canvas-side changes end in
 * SyncSelectionToList. Each pick tool checks ReadyToPick, sets the mode and hands a completion
 * callback to _canvas.StartPick; the purlin and point tools restart themselves after each
 * placement.
 */
using System.Runtime.InteropServices;
using SteelHelper.App.Dialogs;
using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.Quantity;
using Panel = System.Windows.Forms.Panel;
using SizeF = System.Drawing.SizeF;

namespace SteelHelper.App;

public sealed partial class MainForm : DpiAwareForm
{
    // ------------------------------------------------------------- スナップ

    private IReadOnlyList<(PointF, PointF)> SnapSegments()
    {
        // With no drawing shown there is nothing to snap to, so the list is empty.
        var drawing = Current;
        if (drawing is null)
            return [];

        // This page's calibration is shared by the grid, purlin and column snaps to map between
        // page and building coordinates.
        var calibration = _project.CalibrationOf(drawing.Id, _canvas.PageIndex);
        var segments = new List<(PointF, PointF)>();
        AddGridSnap(segments, drawing, calibration);

        // Only visible members that have raw points and lie on the shown drawing and page
        // contribute segments.
        foreach (var r in _result.Ordered)
        {
            var member = r.Member;
            if (!member.Visible || member.RawPoints.Count == 0
                || member.DrawingId != drawing.Id || member.PageNumber != _canvas.PageIndex)
                continue;

            // Point-shaped kinds, and any member with a single raw point, snap to a column
            // outline, or to a small cross when the outline cannot be built.
            if (r.Kind?.Shape == MemberShape.Point || member.RawPoints.Count == 1)
            {
                AddColumnSnap(segments, r, calibration);
            }
            else if (r.Role == KindRole.Purlin && PurlinLayout.Count(member) > 1)
            {
                // A purlin laid out as more than one line snaps to every laid-out line rather than
                // to the single picked segment.
                segments.AddRange(SteelProject.PurlinLinesOnPage(member, calibration));
            }
            else
            {
                // Each consecutive pair of raw points becomes one segment, so a 3-point polyline
                // gives 2 segments.
                var points = member.RawPoints.Select(p => new PointF((float)p.X, (float)p.Y)).ToList();
                for (var i = 0; i + 1 < points.Count; i++)
                    segments.Add((points[i], points[i + 1]));
                // Decks with three or more points are closed with a last-to-first edge, so a
                // 4-point deck gives 4 edges.
                if (r.Role == KindRole.Deck && points.Count >= 3)
                    segments.Add((points[^1], points[0]));
            }
        }
        return segments;
    }

    private void AddGridSnap(List<(PointF, PointF)> segments, PdfDocumentSource drawing, PageCalibration calibration)
    {
        // Grid lines are snap targets only while grids are shown.
        if (!_settings.ShowGrids)
            return;

        foreach (var grid in _project.Model.Grids)
        {
            // Stored geometry on this page is used as is; otherwise the line is derived from the
            // calibration and page size, and the grid is skipped if either step yields nothing.
            if (_project.GridGeometries.TryGetValue(grid.Id, out var geometry)
                && geometry.DrawingId == drawing.Id && geometry.PageNumber == _canvas.PageIndex)
            {
                segments.Add((geometry.A, geometry.B));
            }
            else if (CurrentPageSize is { } pageSize
                     && SteelProject.GridLineOnPage(calibration, grid, pageSize) is { } line)
            {
                segments.Add(line);
            }
        }
    }

    private void AddColumnSnap(List<(PointF, PointF)> segments, MemberResult r, PageCalibration calibration)
    {
        // The center is only needed for the fallback cross when no outline can be built.
        var center = new PointF((float)r.Member.RawPoints[0].X, (float)r.Member.RawPoints[0].Y);
        var corners = ColumnCornersOnPage(r, calibration);
        if (corners is not null)
        {
            // The four corners are joined in order, and % 4 closes the last edge back to corner 0.
            for (var i = 0; i < 4; i++)
                segments.Add((corners[i], corners[(i + 1) % 4]));

            // 辺の中点どうしを結ぶ十字
            var mids = new PointF[4];
            for (var i = 0; i < 4; i++)
                mids[i] = new PointF((corners[i].X + corners[(i + 1) % 4].X) / 2f, (corners[i].Y + corners[(i + 1) % 4].Y) / 2f);
            // mids[0] and mids[2] are midpoints of opposite edges, as are mids[1] and mids[3], so
            // the two segments cross at the column center.
            segments.Add((mids[0], mids[2]));
            segments.Add((mids[1], mids[3]));
            return;
        }

        // Fallback: a cross reaching 3 page units each way from the placed point.
        segments.Add((new PointF(center.X - 3f, center.Y), new PointF(center.X + 3f, center.Y)));
        segments.Add((new PointF(center.X, center.Y - 3f), new PointF(center.X, center.Y + 3f)));
    }

    private static PointF[] ColumnCornersOnPage(MemberResult r, PageCalibration calibration)
    {
        var section = r.Section;
        // An outline needs both a section and a calibrated page, because the section size is in
        // building units.
        if (section is null || !calibration.IsCalibrated)
            return null;

        // Width comes from NodeWidth and depth from section.A; a size of zero or less gives no
        // outline.
        var width = NodeWidth(section);
        var depth = section.A;
        if (width <= 0 || depth <= 0)
            return null;

        // Corners are rotated about the center in building coordinates, using Rotation in degrees:
        // x' = cx + x·cos − y·sin, y' = cy + x·sin + y·cos. At 90° the local corner (w/2, −d/2)
        // lands at (cx + d/2, cy + w/2).
        var center = SteelProject.ToBuilding(calibration, r.Member.RawPoints[0]);
        var angle = r.Member.Rotation * Math.PI / 180;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        (double X, double Y)[] local =
        [
            (-width / 2, -depth / 2),
            (width / 2, -depth / 2),
            (width / 2, depth / 2),
            (-width / 2, depth / 2),
        ];

        var corners = new PointF[4];
        for (var i = 0; i < 4; i++)
        {
            var at = new Pt(center.X + local[i].X * cos - local[i].Y * sin, center.Y + local[i].X * sin + local[i].Y * cos);
            // If any corner cannot be mapped back to the page, the outline is dropped as a whole.
            if (SteelProject.FromBuilding(calibration, at) is not { } onPage)
                return null;
            corners[i] = onPage;
        }
        return corners;
    }

    // ------------------------------------------------------------- 当たり判定

    private Member HitColumn(Point screen, PdfDocumentSource drawing, Floor floor, float tolerance)
    {
        // The cursor's building position exists only on a calibrated page; without it the inside
        // test is never true and only the screen distance counts.
        var calibration = _project.CalibrationOf(drawing.Id, _canvas.PageIndex);
        Pt? building = calibration.IsCalibrated
            ? SteelProject.ToBuilding(calibration, ToPt(_canvas.ScreenToPage(screen)))
            : null;

        Member best = null;
        var bestScore = double.MaxValue;
        foreach (var r in _result.Ordered)
        {
            var member = r.Member;
            // Only visible column and post members on the shown drawing and page qualify, and they
            // need both raw page points and building points.
            if (r.Role is not (KindRole.Column or KindRole.Post) || !member.Visible
                || member.RawPoints.Count == 0 || member.Points.Count == 0
                || member.DrawingId != drawing.Id || member.PageNumber != _canvas.PageIndex)
                continue;
            // A null floor means every floor qualifies.
            if (floor is not null && member.FloorId != floor.Id)
                continue;

            // Screen-space distance from the cursor to the member's first raw point.
            double distance = Distance(_canvas.PageToScreen(new PointF((float)member.RawPoints[0].X, (float)member.RawPoints[0].Y)), screen);
            // Inside is tested against the rotated section rectangle around the building point,
            // with no extra margin.
            var inside = building is { } at && r.Section is { } section
                && Geo.InRotatedRect(at, member.Points[0], NodeWidth(section), section.A, member.Rotation, 0);
            if (!inside && distance > tolerance)
                continue;

            // 柱の形の中に入っていれば、点の近さより優先する
            var score = (inside ? 0 : 1000000) + distance;
            if (score < bestScore)
            {
                bestScore = score;
                best = member;
            }
        }
        return best;
    }

    private static Pt ToPt(PointF point) => new(point.X, point.Y);

    private Grid HitGrid(Point screen, float tolerance)
    {
        var drawing = Current;
        if (drawing is null)
            return null;

        Grid best = null;
        // Starting at the tolerance means only grids within it can win; because of <=, a later
        // grid at an equal distance replaces an earlier one.
        var bestDistance = tolerance;
        foreach (var grid in _project.Model.Grids)
        {
            // Only grids with stored geometry on this page can be hit; grid lines computed from
            // the calibration for snapping are not tested here.
            if (!_project.GridGeometries.TryGetValue(grid.Id, out var geometry)
                || geometry.DrawingId != drawing.Id || geometry.PageNumber != _canvas.PageIndex)
                continue;

            var distance = PdfCanvas.DistancePointSegment(screen, _canvas.PageToScreen(geometry.A), _canvas.PageToScreen(geometry.B));
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = grid;
            }
        }
        return best;
    }

    private static float Distance(PointF a, Point b) =>
        (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // ------------------------------------------------------------- 選択

    private void SelectMember(Member member, bool add)
    {
        // Without add, the selection becomes just this member. With add, Add returns false for a
        // member that is already selected, so a second click removes it again.
        if (!add)
            _selection.Clear();
        // Member and grid selection exclude each other.
        _selectedGrid = null;
        if (!_selection.Add(member.Id) && add)
            _selection.Remove(member.Id);
        SyncSelectionToList();
    }

    private void SelectGrid(Grid grid)
    {
        _selection.Clear();
        _selectedGrid = grid.Id;
        SyncSelectionToList();
    }

    private void ClearSelection()
    {
        // Nothing to clear, so the list, overlays and canvas refresh is skipped.
        if (_selection.Count == 0 && _selectedGrid is null)
            return;
        _selection.Clear();
        _selectedGrid = null;
        SyncSelectionToList();
    }

    private void SelectAll()
    {
        _selectedGrid = null;
        _selection.Clear();
        // Only members currently listed are selected, so members missing from the list stay
        // unselected.
        foreach (ListViewItem item in _members.Items)
        {
            if (item.Tag is Member member)
                _selection.Add(member.Id);
        }
        SyncSelectionToList();
    }

    private void SyncSelectionToList()
    {
        // While item.Selected is being set, list selection events fire; _syncing makes
        // OnMemberListSelection ignore them so _selection is not rebuilt from a half-updated list.
        _syncing = true;
        foreach (ListViewItem item in _members.Items)
            item.Selected = item.Tag is Member member && _selection.Contains(member.Id);
        _syncing = false;
        SyncMarkToSelection();
        RefreshAttachments();
        RefreshOverlays();
        _canvas.Invalidate();
    }

    /// <summary>選んだ部材がみな同じ符号なら、符号のリストでもそれを選ぶ。</summary>
    private void SyncMarkToSelection()
    {
        var selected = SelectedMembers();
        // The mark list follows only when the first member has a mark and every selected member
        // shares it; otherwise the mark list is left as it is.
        if (selected.Count == 0 || selected[0].MarkId is not { } markId)
            return;
        if (selected.Any(m => m.MarkId != markId))
            return;

        foreach (ListViewItem item in _marks.Items)
        {
            if (item.Tag is MemberMark mark && mark.Id == markId)
            {
                // An item that is already selected is neither reselected nor scrolled to; the
                // search stops at the first matching mark.
                if (!item.Selected)
                {
                    item.Selected = true;
                    item.EnsureVisible();
                }
                return;
            }
        }
    }

    private void OnMemberListSelection()
    {
        // Events raised by SyncSelectionToList itself are ignored.
        if (_syncing)
            return;

        // The list is the source here, so the whole selection is rebuilt from its selected items
        // and SyncSelectionToList is not called.
        _selectedGrid = null;
        _selection.Clear();
        foreach (ListViewItem item in _members.SelectedItems)
        {
            if (item.Tag is Member member)
                _selection.Add(member.Id);
        }
        SyncMarkToSelection();
        RefreshAttachments();
        RefreshOverlays();
        _canvas.Invalidate();
    }

    /// <summary>
    /// Results follow model order, not click order, so "first selected" means first in the model.
    /// </summary>
    private List<Member> SelectedMembers() =>
        _project.Model.Members.Where(m => _selection.Contains(m.Id)).ToList();

    private void ShowSelectedOnCanvas()
    {
        var member = SelectedMembers().FirstOrDefault();
        if (member is null)
            return;
        ShowMember(member.Id);
    }

    private void ShowMember(Guid id)
    {
        var member = _project.Model.Members.FirstOrDefault(m => m.Id == id);
        if (member is null)
            return;

        var drawing = _project.DrawingById(member.DrawingId);
        // The page changes only when the member is on another drawing or page; if its drawing is
        // not found, the canvas stays put.
        if (drawing is not null && (!ReferenceEquals(Current, drawing) || _canvas.PageIndex != member.PageNumber))
        {
            _canvas.ShowPage(drawing, member.PageNumber, false);
            RefreshDrawings();
        }

        // The floor box switches to the member's floor when that floor is in the ordered list.
        var floorIndex = _project.Model.OrderedFloors.FindIndex(f => f.Id == member.FloorId);
        if (floorIndex >= 0)
            _floorBox.SelectedIndex = floorIndex;

        // The shown member becomes the only selection before the list is synced and scrolled.
        _selection.Clear();
        _selection.Add(id);
        SyncSelectionToList();
        foreach (ListViewItem item in _members.Items)
        {
            if (item.Tag is Member shown && shown.Id == id)
                item.EnsureVisible();
        }
        Activate();
    }

    // ------------------------------------------------------------- 拾う

    private void StartPurlin(ToolStripButton button)
    {
        // A null kind means picking cannot start, so the tool falls back to select mode.
        var (kind, mark) = ReadyToPick(KindRole.Purlin);
        if (kind is null)
        {
            EnterSelectMode();
            return;
        }

        var drawing = Current;
        if (drawing is null)
            return;

        var calibration = _project.CalibrationOf(drawing.Id, _canvas.PageIndex);
        // The spread of the layout is measured in real units, so the page must be calibrated
        // first.
        if (!calibration.IsCalibrated)
        {
            MessageBox.Show(this,
                "先にこのページの基準寸法を設定してください（ページメニュー）。" + Environment.NewLine + "実寸が決まらないと、割り付け範囲を測れません。",
                "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            EnterSelectMode();
            return;
        }

        SetMode(button);
        var color = Color.FromArgb(kind.Color);
        // The hint depends on how many points have been placed so far.
        _pickHint = placed => placed switch
        {
            0 => "母屋の 1 点目：長さの始点",
            1 => "母屋の 2 点目：長さの終点",
            2 => "割り付けの 3 点目：1 本目の位置（母屋と直角の向きだけ動きます）",
            _ => "割り付けの 4 点目：割り付けの終わり（ここまで並べます）",
        };
        _canvas.StartPick(PickShape.Polyline, color, 4, 4, points =>
        {
            var start = SteelProject.ToBuilding(calibration, ToPt(points[0]));
            // across is the unit normal of the picked line in building coordinates.
            var across = (SteelProject.ToBuilding(calibration, ToPt(points[1])) - start).Normalized().Perp();
            var first = SteelProject.ToBuilding(calibration, ToPt(points[2]));
            var last = SteelProject.ToBuilding(calibration, ToPt(points[3]));
            // offset shifts the line onto the third point, and span measures from the third to the
            // fourth point along across. With start (0,0), across (0,1), first (5,200) and last
            // (7,1700), offset is 200, span is 1500 and direction is (0,1).
            var offset = (first - start).Dot(across);
            var span = (last - first).Dot(across);
            var direction = span >= 0 ? across : across * -1;

            var line = ShiftOnPage(calibration, [points[0], points[1]], across * offset);
            var member = AddMember(kind, mark, MemberShape.Line, line);
            // A span of 1 unit or less skips the pitch dialog, and the member is kept without a
            // pitch.
            if (member is not null && Math.Abs(span) > 1)
            {
                using var dialog = new PurlinPitchDialog(_settings, Math.Abs(span));
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    member.Pitch = dialog.Pitch;
                    member.PitchSpan = Math.Abs(span);
                    // The layout direction is stored as an angle measured from the origin.
                    member.PitchAngle = Geo.AngleDeg(new Pt(0, 0), direction);
                }
            }
            RefreshData();
            // Restarting right away lets the next purlin be picked without pressing the button
            // again.
            StartPurlin(button);
        }, EnterSelectMode);
    }

    private static PointF[] ShiftOnPage(PageCalibration calibration, IReadOnlyList<PointF> points, Pt offset)
    {
        var shifted = new PointF[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            var moved = SteelProject.ToBuilding(calibration, ToPt(points[i])) + offset;
            // A point that cannot be mapped back to the page keeps its original position.
            shifted[i] = SteelProject.FromBuilding(calibration, moved) ?? points[i];
        }
        return shifted;
    }

    private void StartPoint(KindRole role, ToolStripButton button)
    {
        var (kind, mark) = ReadyToPick(role);
        if (kind is null)
        {
            EnterSelectMode();
            return;
        }

        SetMode(button);
        var color = Color.FromArgb(kind.Color);
        // Exactly one click places a point member, and the tool restarts for the next one.
        _canvas.StartPick(PickShape.Polyline, color, 1, 1, points =>
        {
            AddMember(kind, mark, MemberShape.Point, [points[0]]);
            RefreshData();
            StartPoint(role, button);
        }, EnterSelectMode);
    }

    /// <summary>囲んだ範囲の通り芯の交点に、まだ柱がなければ柱を置く。</summary>
    private void PlaceColumnsOnGrid()
    {
        var (kind, mark) = ReadyToPick(KindRole.Column);
        if (kind is null)
            return;

        var drawing = Current;
        if (drawing is null || ActiveFloor is not { } floor)
            return;

        var calibration = _project.CalibrationOf(drawing.Id, _canvas.PageIndex);
        // Alignment is needed, not just scale, because grid intersections must be placed at known
        // building positions.
        if (!calibration.IsAligned)
        {
            MessageBox.Show(this,
                "先にこのページの位置合わせをしてください（ページ →「建物の原点を図面で指定」、または通り芯を図面から設定）。" + Environment.NewLine + "建物のどこに当たるページなのかが決まらないと、通り芯の交点が図面のどこに来るのか分かりません。",
                "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var xs = _project.Model.Grids.Where(g => g.Axis == GridAxis.X).ToList();
        var ys = _project.Model.Grids.Where(g => g.Axis == GridAxis.Y).ToList();
        // Intersections need grids on both axes.
        if (xs.Count == 0 || ys.Count == 0)
        {
            MessageBox.Show(this,
                "縦横の通り芯がそろっていません（設定 →「通り芯」）。" + Environment.NewLine + "X 方向と Y 方向の両方が要ります（交点が決まらないため）。",
                "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // SetMode(null): this tool has no toolbar button of its own.
        SetMode(null);
        _pickHint = placed => placed == 0 ? "囲む範囲の 1 点目" : "囲む範囲の 2 点目（この中の通り芯の交点に柱を置きます）";
        _canvas.StartPick(PickShape.Rectangle, Color.FromArgb(kind.Color), 2, 2, points =>
        {
            // The two corners may be picked in any order; min and max normalize them into a
            // rectangle.
            var area = RectangleF.FromLTRB(
                Math.Min(points[0].X, points[1].X), Math.Min(points[0].Y, points[1].Y),
                Math.Max(points[0].X, points[1].X), Math.Max(points[0].Y, points[1].Y));
            // Tolerance of an existing column: the larger of the model tolerance and 25, times 4.
            // A tolerance of 10 gives 100 and 50 gives 200, in building units.
            var near = Math.Max(_project.Model.Settings.Tolerance, 25d) * 4;
            var space = _project.SpaceOf(drawing.Id, _canvas.PageIndex);

            // この階・この空間にすでにある柱の位置
            var taken = _project.Model.Members
                .Where(m => m.FloorId == floor.Id && m.SpaceId == space && m.Points.Count > 0
                            && _project.Model.KindById.TryGetValue(m.KindId, out var k)
                            && k.Role is (KindRole.Column or KindRole.Post))
                .Select(m => m.Start)
                .ToList();

            var added = new List<Member>();
            var skipped = 0;
            foreach (var x in xs)
            {
                foreach (var y in ys)
                {
                    var at = new Pt(x.Coordinate, y.Coordinate);
                    // Intersections that fall off the page or outside the drawn rectangle are
                    // ignored.
                    if (SteelProject.FromBuilding(calibration, at) is not { } onPage || !area.Contains(onPage))
                        continue;

                    // An intersection with a column already within near is counted as skipped.
                    if (taken.Any(p => (p - at).Length <= near))
                    {
                        skipped++;
                        continue;
                    }

                    var member = AddMember(kind, mark, MemberShape.Point, [onPage]);
                    if (member is not null)
                    {
                        added.Add(member);
                        // New positions join taken, so a later intersection closer than near to
                        // one just placed is skipped too.
                        taken.Add(at);
                    }
                }
            }

            RefreshData();
            EnterSelectMode();
            // The message says whether the rectangle only held occupied intersections or held none
            // at all.
            if (added.Count == 0)
            {
                MessageBox.Show(this,
                    skipped > 0
                        ? $"囲んだ範囲の交点 {skipped} か所には、すでに {floor.Name} の柱があります。"
                        : "囲んだ範囲に通り芯の交点がありませんでした。" + Environment.NewLine + "範囲を広げてやり直してください。",
                    "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // New columns stay selected, which is why the status text says Delete removes them.
            _selection.Clear();
            foreach (var member in added)
                _selection.Add(member.Id);
            SyncSelectionToList();
            _canvas.Invalidate();
            _statusPick.Text = $"{floor.Name} の交点 {added.Count} か所に柱を置きました"
                               + (skipped > 0 ? $"（すでに柱があった {skipped} か所は飛ばしました）" : "")
                               + "。選択したままなので Delete で取り消せます";
        }, EnterSelectMode);
    }
}
