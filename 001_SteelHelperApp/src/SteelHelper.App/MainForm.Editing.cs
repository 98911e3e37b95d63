/*
 * Handles editing on the drawing canvas: drawing line and area members, placing splices on a beam,
 * copying members between floors, assigning zones, editing attachments, cutting an elevation, and
 * setting a page's skew and reference dimensions. Picks go through _canvas.StartPick or
 * StartTwoPointPick, each with a completion callback and EnterSelectMode as the cancel callback.
 * The line, deck and splice callbacks call their own tool again, so the user keeps drawing until
 * they cancel. ReadyToPick must approve before a line or deck pick starts. Most edits set
 * _project.Dirty and end with RefreshData, plus RefreshOverlays when something drawn over the page
 * changes.
 */
using SteelHelper.App.Dialogs;
using SteelHelper.App.Pdf;
using SteelHelper.App.Printing;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App;

public sealed partial class MainForm : DpiAwareForm
{
    /// <summary>線部材を描く。1 本描くごとに、続けて次を描く。</summary>
    private void StartLine(KindRole role, ToolStripButton button)
    {
        // ReadyToPick has already shown a message when Kind is null, so this only drops back to
        // select mode.
        var ready = ReadyToPick(role);
        if (ready.Kind is null) { EnterSelectMode(); return; }
        var (kind, mark) = ready;
        SetMode(button);
        var color = Color.FromArgb(kind.Color);
        // In the callback, each pair of neighbouring points is one segment. For example, three
        // clicked points give two segments, and each segment may become several Line members after
        // splitting at columns.
        _canvas.StartPick(PickShape.Polyline, color, 2, null, points =>
        {
            // 描いた折れ線を区間ごとに列で切って足す
            for (var i = 0; i + 1 < points.Count; i++)
                foreach (var (a, b) in SplitAtColumns(points[i], points[i + 1]))
                    AddMember(kind, mark, MemberShape.Line, [a, b]);
            RefreshData();
            // Calling the tool again re-runs ReadyToPick, so the prerequisites and the mark are
            // checked again before the next line starts.
            StartLine(role, button);
        }, EnterSelectMode);
    }

    /// <summary>折れ線 1 本が 1 部材。</summary>
    private void StartDeck(ToolStripButton button)
    {
        var ready = ReadyToPick(KindRole.Deck);
        if (ready.Kind is null) { EnterSelectMode(); return; }
        var (kind, mark) = ready;
        SetMode(button);
        _canvas.StartPick(PickShape.Polyline, Color.FromArgb(kind.Color), 3, null, points =>
        {
            // The whole polyline becomes one Area member and is not split at columns.
            AddMember(kind, mark, MemberShape.Area, points);
            RefreshData();
            StartDeck(button);
        }, EnterSelectMode);
    }

    /// <summary>継手は梁の上に置く。梁を 1 本選んでから押す</summary>
    private void StartSplice(ToolStripButton button)
    {
        // Only members of the steel beam kind count, and exactly one must be selected; zero or two
        // both show the message.
        var beams = SelectedMembers().Where(m => m.KindId == KindRoles.SteelBeamKindId).ToList();
        if (beams.Count != 1)
        {
            MessageBox.Show(this, "継手を置く梁を 1 本だけ選んでから実行してください。", "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            EnterSelectMode();
            return;
        }
        SetMode(button);
        var beam = beams[0];
        // The callback uses only the first picked point.
        _canvas.StartPick(PickShape.Polyline, Color.FromArgb(120, 60, 190), 1, 1, points =>
        {
            var p = points[0];
            // The page point is turned into building coordinates with the current page's
            // Calibration before SpliceLocator searches the model.
            var pt = SteelProject.ToBuilding(Calibration, new Pt(p.X, p.Y));
            var added = false;
            // FindSpots may return no spots, one, or several. Each spot adds one manual splice,
            // and added records whether any were added so the message shows only when none were.
            foreach (var spot in SpliceLocator.FindSpots(_project.Model, beam, pt))
            {
                _ = AddAttachment(beam, AttachmentKind.Splice, DefaultJointClass(beam), spot.Position, spot.Span);
                added = true;
            }
            if (!added)
                MessageBox.Show(this, "この点では継手を置けません（位置の決め方か、接合部の設定を確かめてください）。",
                    "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshData();
            // Restarting re-reads the selection, so if the beam is no longer the single selected
            // beam, the tool shows the message and stops.
            StartSplice(button);
        }, EnterSelectMode);
    }

    /// <summary>手動の附属部材を足す。中身（型・プレート・位置）は次の算定で AttachmentEngine.Fill が埋める</summary>
    private Attachment AddAttachment(Member beam, AttachmentKind kind, JointClass joint, double position, (double Start, double End) span)
    {
        // Location moves along the beam by Position as a ratio. For example, Position 0.25 on a
        // beam from (0,0) to (8000,0) gives (2000,0). Memo keeps the span to at most two decimals.
        var attachment = new Attachment
        {
            Kind = kind, SourceMemberId = beam.Id, Joint = joint, Position = position,
            Manual = true, FloorId = beam.FloorId, Location = beam.Start + (beam.End - beam.Start) * position,
            Memo = $"区間 {span.Start:0.##}〜{span.End:0.##}",
        };
        _project.Model.Attachments.Add(attachment);
        _project.Dirty = true;
        return attachment;
    }

    /// <summary>
    /// Girders get a rigid joint and every other role gets a pin.
    /// </summary>
    private JointClass DefaultJointClass(Member beam)
    {
        if (_project.Model.RoleOf(beam) != KindRole.Girder)
            return JointClass.Pin;
        return JointClass.Rigid;
    }

    /// <summary>図面・基準寸法・階が揃っているか確かめ、使う線種と印を決める</summary>
    private (MemberKind? Kind, MemberMark? Mark) ReadyToPick(KindRole role)
    {
        // The kind is chosen before the checks: the first kind with this role, or else the first
        // kind in the list.
        var kind = _project.Model.Kinds.FirstOrDefault(k => k.Role == role) ?? _project.Model.Kinds[0];
        if (Current is null)
        {
            MessageBox.Show(this, "先に PDF 図面を追加してください。", "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return (null, null);
        }
        if (Calibration is not { IsCalibrated: true })
        {
            MessageBox.Show(this, "先に基準寸法を設定してください（ページメニュー →「基準寸法」）。" + Environment.NewLine + "実寸が分からないと長さと重量を出せません。",
                "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return (null, null);
        }
        if (ActiveFloor is null)
        {
            MessageBox.Show(this, "先に階を作ってください（設定 →「階の設定」）。", "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return (null, null);
        }
        // いま選んでいる印がその線種のものなら、それを使う。そうでなければ線種の先頭
        var mark = ActiveMark is { } active && active.KindId == kind.Id ? active : _project.Model.Marks.FirstOrDefault(m => m.KindId == kind.Id);
        return (kind, mark);
    }

    private Member? AddMember(MemberKind kind, MemberMark? mark, MemberShape shape, IReadOnlyList<PointF> points)
    {
        // This returns null and adds nothing without a current drawing and an active floor. Points
        // are stored as raw page coordinates, tied to the page by DrawingId and PageNumber.
        if (Current is not { } d || ActiveFloor is not { } floor) return null;
        var m = new Member
        {
            DrawingId = d.Id,
            PageNumber = _canvas.PageIndex,
            KindId = kind.Id,
            MarkId = mark?.Id,
            FloorId = floor.Id,
            Shape = shape,
            RawPoints = points.Select(p => new Pt(p.X, p.Y)).ToList(),
        };
        return _project.AddMember(m);
    }

    /// <summary>引いた線が通る所にある通り芯のスパンで列に切る。</summary>
    private List<(PointF A, PointF B)> SplitAtColumns(PointF a, PointF b)
    {
        // Without calibration, a drawing or a floor, the segment is kept whole.
        var whole = new List<(PointF, PointF)> { (a, b) };
        if (Calibration is not { IsCalibrated: true } || Current is not { } d || ActiveFloor is not { } floor)
            return whole;
        var pa = SteelProject.ToBuilding(Calibration, new Pt(a.X, a.Y));
        var pb = SteelProject.ToBuilding(Calibration, new Pt(b.X, b.Y));
        // Split ratios are found in building coordinates at the floor's level and in the page's
        // space, then applied back onto the page points a and b.
        var ratios = BeamSplitter.SplitRatios(_project.Model, pa, pb, floor.Level, _project.SpaceOf(d.Id, _canvas.PageIndex));
        // No ratios means nothing crosses the line, so it stays one piece.
        if (ratios.Count == 0) return whole;
        var parts = new List<(PointF, PointF)>();
        foreach (var (f, t) in BeamSplitter.Segments(ratios))
            parts.Add((Lerp(a, b, f), Lerp(a, b, t)));
        return parts;
    }

    /// <summary>
    /// Linear interpolation; for example, t = 0.5 between (0,0) and (100,40) gives (50,20).
    /// </summary>
    private static PointF Lerp(PointF a, PointF b, double t)
        => new((float)(a.X + (b.X - a.X) * t), (float)(a.Y + (b.Y - a.Y) * t));

    private void EditSelected()
    {
        var selected = SelectedMembers();
        if (selected.Count == 0) return;
        using var dlg = new MemberDialog(_project, selected);
        // The dialog applies its own changes; this only refreshes after OK.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        RefreshData();
    }

    private void DeleteSelected()
    {
        // A selected grid line takes priority: Delete removes the grid and leaves members alone.
        if (SelectedGrid() is { } grid) { DeleteGrid(grid); return; }
        var selected = SelectedMembers();
        if (selected.Count == 0) return;
        if (MessageBox.Show(this, $"{selected.Count} 件の部材を削除します。よろしいですか？" + Environment.NewLine + "この部材から生成された仕口・継手・柱脚も消えます。",
                "建築鉄骨ヘルパー", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        // The message promises that connections, splices and column bases made from these members
        // also go; that is left to RemoveMember.
        foreach (var m in selected) _project.RemoveMember(m);
        // The removed members must not stay selected.
        _selection.Clear();
        RefreshData();
    }

    private void CopyFloor()
    {
        // Copying needs a source floor and at least one other floor.
        if (_project.Model.Floors.Count < 2)
        {
            MessageBox.Show(this, "階が 1 つしかありません（設定 →「階の設定」で足してください）。",
                "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new CopyFloorDialog(_project, ActiveFloor, _selection,
            Current is null ? null : (Current.Id, _canvas.PageIndex));
        // Nothing happens when the dialog is cancelled or no source floor was chosen.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Source is not { } source) return;

        var targets = dlg.Targets;
        // 行き先にある部材は、消してから入れる（重なって重量が 2 倍になるのを防ぐ）
        var removed = 0;
        if (dlg.Replace)
        {
            var count = _project.Model.Members.Count(m => targets.Any(f => f.Id == m.FloorId));
            // The confirmation shows only when the target floors already hold members; with none,
            // replacing goes straight on.
            if (count > 0 && MessageBox.Show(this,
                    $"{string.Join("・", targets.Select(f => f.Name))} にある部材 {count} 件を" +
                    "削除してから複製します。よろしいですか？",
                    "建築鉄骨ヘルパー", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return;
            foreach (var f in targets) removed += _project.RemoveMembersOfFloor(f);
        }
        var added = 0;
        var skipped = 0;
        foreach (var f in targets)
        {
            // Each target floor adds to the copied count, and s is the number on that floor that
            // could not be mapped onto the target page.
            added += _project.CopyMembersToFloor(source, f, dlg.TargetPage, out var s, dlg.Members);
            skipped += s;
        }
        ClearSelection();
        RefreshData();
        // The removed and skipped lines are added only when their counts are above zero.
        MessageBox.Show(this,
            $"{source.Name} の部材を {string.Join("・", targets.Select(f => f.Name))} へ" +
            $"複製しました（{added} 件）。" +
            (removed > 0 ? $"{Environment.NewLine}複製の前に {removed} 件を削除しました。" : "") +
            (skipped > 0 ? $"{Environment.NewLine}{skipped} 件は行き先のページの座標へ引き直せなかったので複製していません" +
                           "（元のページに基準寸法がありません）。" : ""),
            "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>工区を並べ替える／作る</summary>
    private void ShowZones()
    {
        using var dlg = new ZonesDialog(_project);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        RefreshZoneMenu();
        RefreshData();
    }

    /// <summary>工区メニューと図面の右クリックの工区メニューを同じ中身で作り直す</summary>
    private void RefreshZoneMenu()
    {
        // Both menus are rebuilt from the same zone list so they always match.
        FillZoneMenu(_zoneMenu);
        FillZoneMenu(_canvasZoneMenu);
    }

    private void FillZoneMenu(ToolStripMenuItem menu)
    {
        // Clearing first stops repeated rebuilds from piling up duplicate items.
        menu.DropDownItems.Clear();
        var zones = _project.Model.OrderedZones;
        // With no zones, the menu holds only the item that opens the zone dialog.
        if (zones.Count == 0)
        {
            menu.DropDownItems.Add(new ToolStripMenuItem("工区を作る...", null, (_, _) => ShowZones()));
            return;
        }
        foreach (var z in zones)
            menu.DropDownItems.Add(new ToolStripMenuItem(z.Name, null, (_, _) => AssignZone(z.Id)));
        menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add(new ToolStripMenuItem("工区なし", null, (_, _) => AssignZone(null)));
        menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add(new ToolStripMenuItem("工区の一覧...", null, (_, _) => ShowZones()));
    }

    /// <summary>選んだ部材の工区を決める</summary>
    private void AssignZone(Guid? zoneId)
    {
        var selected = SelectedMembers();
        if (selected.Count == 0) return;
        // A null zoneId removes the members from any zone.
        foreach (var m in selected) m.ZoneId = zoneId;
        _project.Dirty = true;
        RefreshData();
    }

    /// <summary>いま選んでいる通り芯</summary>
    private Grid? SelectedGrid()
    {
        // _selectedGrid holds only an Id, so a grid that has since been removed gives null.
        if (_selectedGrid is not { } id) return null;
        return _project.Model.Grids.FirstOrDefault(g => g.Id == id);
    }

    private void DeleteGrid(Grid grid)
    {
        if (MessageBox.Show(this, $"通り芯「{grid.Name}」を削除します。よろしいですか？", "建築鉄骨ヘルパー",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        _project.RemoveGrid(grid);
        // The stored Id is cleared so it no longer points to the removed grid.
        _selectedGrid = null;
        RefreshOverlays();
        RefreshData();
    }

    /// <summary>仕口・継手・柱脚の表でいま選んでいる行</summary>
    private Attachment? SelectedAttachment()
        => _attachments.SelectedItems.Count > 0 ? _attachments.SelectedItems[0].Tag as Attachment : null;

    /// <summary>継手の接合の種別（剛・ピン）を切り替える。手で入れ直した扱いにしておく</summary>
    private void ToggleJointClass()
    {
        if (SelectedAttachment() is not { Kind: AttachmentKind.Splice } o) return;
        // The joint swaps between pin and rigid. Clearing TypeId drops the type chosen for the old
        // joint class, and Manual marks the splice as hand-set.
        o.Joint = o.Joint == JointClass.Pin ? JointClass.Rigid : JointClass.Pin;
        o.TypeId = null;
        o.Manual = true;
        _project.Dirty = true;
        RefreshData();
    }

    /// <summary>選んだ行の確認済みを付ける／外す</summary>
    private void MarkReviewed(bool reviewed)
    {
        // Unlike the other attachment actions, this applies to every selected row, not just the
        // first.
        foreach (ListViewItem item in _attachments.SelectedItems)
            if (item.Tag is Attachment a) a.Reviewed = reviewed;
        _project.Dirty = true;
        RefreshData();
    }

    private void ResetAttachment()
    {
        if (SelectedAttachment() is not { } a) return;
        // Reset removes only manual attachments; an automatic one is left alone without a message.
        if (!a.Manual) return;
        _project.Model.Attachments.Remove(a);
        _project.Dirty = true;
        RefreshData();
    }

    private void DeleteAttachment()
    {
        // Delete removes the same manual entries as Reset, but tells the user why an automatic one
        // cannot be removed.
        if (SelectedAttachment() is not { } a) return;
        if (!a.Manual)
        {
            MessageBox.Show(this, "自動で生成された付帯部材は削除できません（生成元の部材か設定を変えてください）。",
                "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _project.Model.Attachments.Remove(a);
        _project.Dirty = true;
        RefreshData();
    }

    private void ShowMeasureDrawing()
    {
        if (_project.Drawings.Count == 0)
        {
            MessageBox.Show(this, "先に図面（PDF）を読み込んでください。", "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The dialog gets the latest calculation result and the current page and floor; Current
        // may be null here.
        using var dlg = new MeasureDrawingDialog(_project, _result, Current, _canvas.PageIndex, ActiveFloor, _license);
        dlg.ShowDialog(this);
    }

    /// <summary>軸組図は第 2 のウィンドウに出す</summary>
    private void OpenElevation()
    {
        // A new cut is asked for when there is no live window or no cut; otherwise the existing
        // cut is shown again.
        if (_elevationWindow is null || _elevationWindow.IsDisposed || _elevationCut is null)
        {
            PickElevation();
            return;
        }
        ShowElevation();
    }

    /// <summary>軸組図を出す位置に、切る線を 1 本引く（建物図面の座標でも残す）</summary>
    private void PickElevation()
    {
        if (Current is not { } d) return;
        // This uses the page's own calibration, fetched by drawing and page index.
        var cal = _project.CalibrationOf(d.Id, _canvas.PageIndex);
        if (cal is not { IsCalibrated: true })
        {
            MessageBox.Show(this, "先にこのページの基準寸法を設定してください（ページメニュー）。" + Environment.NewLine + "実寸が決まらないと、切った面の軸組図を組めません。",
                "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The elevation window can call this through its re-pick callback, so the main form is
        // brought forward and focused first.
        Activate();
        _canvas.Focus();
        SetMode(null);
        _canvas.StartTwoPointPick(OverlayColors.Section, (a, b) =>
        {
            // The cut keeps both the page points, for the overlay, and their building coordinates,
            // for BuildElevation.
            _elevationCut = (d.Id, _canvas.PageIndex, a, b,
                SteelProject.ToBuilding(cal, new Pt(a.X, a.Y)), SteelProject.ToBuilding(cal, new Pt(b.X, b.Y)));
            RefreshOverlays();
            ShowElevation();
            EnterSelectMode();
        }, EnterSelectMode);
    }

    /// <summary>軸組図を出す（開いていなければ開く／開いていたら今の切る線で出し直す）</summary>
    private void ShowElevation()
    {
        if (_elevationWindow is null || _elevationWindow.IsDisposed)
        {
            _elevationWindow = new Dialogs.ElevationDialog(
                BuildElevation,
                () => PickElevation(),
                _settings);
            // Closing the window clears the window and the cut, so the next OpenElevation starts a
            // new pick and the cut line disappears from the overlay.
            _elevationWindow.FormClosed += (_, _) =>
            {
                _elevationWindow = null;
                _elevationCut = null;
                RefreshOverlays();
            };
            _elevationWindow.Show(this);
            return;
        }
        // An open window is reloaded with the current cut and brought forward instead of opening a
        // second one.
        _elevationWindow.Reload();
        _elevationWindow.Activate();
    }

    /// <summary>いまの切る線で軸組図を組む</summary>
    private ElevationView? BuildElevation(double tolerance)
    {
        if (_elevationCut is not { } cut) return null;
        // With no cut, there is nothing to build and the result is null.
        return ElevationBuilder.Build(_project.Model, _result, cut.BuildingStart, cut.BuildingEnd, tolerance);
    }

    /// <summary>傾いた図面を真っ直ぐにする線を 1 本引く</summary>
    private void PickSkew()
    {
        if (Current is not { } d) return;
        SetMode(null);
        _canvas.StartTwoPointPick(OverlayColors.Skew, (a, b) =>
        {
            // The two picked points set the page's skew so that this line counts as horizontal.
            _project.CalibrationOf(d.Id, _canvas.PageIndex).SetHorizontalBy(a, b);
            _project.Dirty = true;
            RefreshData();
            RefreshOverlays();
            EnterSelectMode();
        }, EnterSelectMode);
    }

    private void ClearSkew()
    {
        if (Current is not { } d) return;
        _project.CalibrationOf(d.Id, _canvas.PageIndex).ClearSkew();
        _project.Dirty = true;
        RefreshData();
        RefreshOverlays();
    }

    /// <summary>ピクセルの基準点を結んで実寸を入れる</summary>
    private void PickReference()
    {
        if (Current is not { } d) return;
        SetMode(null);
        _canvas.StartTwoPointPick(OverlayColors.Reference, (a, b) =>
        {
            var cal = _project.CalibrationOf(d.Id, _canvas.PageIndex);
            using var dlg = new ReferenceDimensionDialog(cal, a, b);
            // Cancelling the dimension dialog leaves the calibration unchanged.
            if (dlg.ShowDialog(this) != DialogResult.OK) { EnterSelectMode(); return; }
            var dim = new ReferenceDimension(a, b, dlg.ActualMm);
            // The chosen axis decides whether RefX or RefY is replaced; the other axis keeps its
            // current reference.
            if (dlg.Axis == CalibrationAxis.X) cal.RefX = dim;
            else cal.RefY = dim;
            _project.Dirty = true;
            RefreshData();
            RefreshOverlays();
            EnterSelectMode();
        }, EnterSelectMode);
    }
}
