/*
 * Connects canvas events, keyboard shortcuts and context menus to member editing, and rebuilds the
 * side panels from the project model. Each refresh first stores _project.Calculate() in _result,
 * then fills the floor, mark, member and summary lists from that result and the model. RefreshAll
 * rebuilds every panel and overlay. RefreshData skips floors, marks, overlays, drawings and the
 * zone menu, and refreshes the extra snap segments instead. _syncing is raised while the floor and
 * member lists are repopulated and lowered afterwards. Reordering edits the model's list or Order
 * values, marks the project dirty and then refreshes.
 */
using SteelHelper.App.Dialogs;
using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.Quantity;
using System.Drawing;
using System.IO.Compression;
using System.Windows.Forms;

namespace SteelHelper.App;

public sealed partial class MainForm : DpiAwareForm
{
    /// <summary>
    /// Builds an elevation cut from one selected member, using its first and last raw points as the
    /// cut line. It stores both PDF-space points and their building coordinates in _elevationCut,
    /// then redraws overlays and opens the elevation view. Intermediate points are ignored, and an
    /// uncalibrated current page stops it with a message.
    /// </summary>
    void ElevationFromMember()
    {
        var doc = Current;
        if (doc == null) return;
        List<Member>? selected = SelectedMembers();
        // This rejects a null list, any selection count other than one, a null member, or fewer
        // than two raw points.
        if (selected is not { Count: 1 } || selected[0]?.RawPoints is not { Count: >= 2 }) return;
        Member m = selected[0];
        // Calibration is read for the page the canvas currently shows, and ToBuilding needs it to
        // convert raw points.
        PageCalibration cal = _project.CalibrationOf(doc.Id, _canvas.PageIndex);
        if (!cal.IsCalibrated)
        {
            MessageBox.Show(this, "先にこのページの基準寸法を設定してください（ページメニュー）。", "建築鉄骨ヘルパー",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var p0 = new PointF((float)m.RawPoints[0].X, (float)m.RawPoints[0].Y);
        var p1 = new PointF((float)m.RawPoints[^1].X, (float)m.RawPoints[^1].Y);
        _elevationCut = (doc.Id, m.PageNumber, p0, p1,
            SteelProject.ToBuilding(cal, m.RawPoints[0]),
            SteelProject.ToBuilding(cal, m.RawPoints[^1]));
        RefreshOverlays();
        ShowElevation();
    }

    /// <summary>
    /// A new menu is built on each call. The Alt+↑/↓ texts are display strings only; those keys are
    /// handled in ProcessCmdKey, which calls MoveMember when the member list has focus.
    /// </summary>
    ContextMenuStrip BuildMemberMenu() => new()
    {
        Items =
        {
            new ToolStripMenuItem("符号を当てる / 編集...", null, (_, _) => EditSelected()),
            _zoneMenu,
            new ToolStripMenuItem("図面で表示", null, (_, _) => ShowSelectedOnCanvas()),
            new ToolStripSeparator(),
            new ToolStripMenuItem("上へ移動", null, (_, _) => MoveMember(-1)) { ShortcutKeyDisplayString = "Alt+↑" },
            new ToolStripMenuItem("下へ移動", null, (_, _) => MoveMember(1)) { ShortcutKeyDisplayString = "Alt+↓" },
            new ToolStripSeparator(),
            new ToolStripMenuItem("削除", null, (_, _) => DeleteSelected()),
        },
    };

    ContextMenuStrip BuildAttachmentMenu() => new()
    {
        Items =
        {
            new ToolStripMenuItem("剛 ↔ ピンを切り替える", null, (_, _) => ToggleJointClass()),
            new ToolStripMenuItem("確認済みにする", null, (_, _) => MarkReviewed(true)),
            new ToolStripMenuItem("未確認に戻す", null, (_, _) => MarkReviewed(false)),
            new ToolStripSeparator(),
            new ToolStripMenuItem("自動に戻す", null, (_, _) => ResetAttachment()),
            new ToolStripMenuItem("削除（手動のみ）", null, (_, _) => DeleteAttachment()),
        },
    };

    /// <summary>
    /// Every call subscribes the handlers again, so a second call would make each event fire its
    /// action twice.
    /// </summary>
    void WireCanvas()
    {
        _canvas.EmptyDoubleClick += (_, _) => AddPdf();
        _canvas.AllowDrop = true;
        // The drop is offered as a copy only when at least one dropped file is a PDF; on drop,
        // each PDF is opened in turn.
        _canvas.DragEnter += (_, e) => e.Effect = DroppedPdfs(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        _canvas.DragDrop += (_, e) => { foreach (string f in DroppedPdfs(e)) AddPdf(f); };
        _canvas.ViewChanged += (_, _) => { UpdateStatus(); SyncMemberListToPage(); };
        _canvas.CursorPdfMoved += OnCursorMoved;
        _canvas.PickProgress += OnPickProgress;
        _canvas.PaintContent += PaintMembers;
        _canvas.ContentHitTest = HitContent;
        _canvas.ExtraSnapSegments = SnapSegments;

        _canvasMenu = BuildCanvasMenu();
        _canvasEmptyMenu = BuildCanvasEmptyMenu();
        _canvas.ContextMenuRequested += ShowCanvasMenu;
        // A Ctrl+click on a member passes true to SelectMember. A click on empty space clears the
        // selection only when Ctrl is not held.
        _canvas.ContentClicked += hit =>
        {
            if (hit is Member m) SelectMember(m, ModifierKeys.HasFlag(Keys.Control));
            else if (hit is Grid g) SelectGrid(g);
            else if (!ModifierKeys.HasFlag(Keys.Control)) ClearSelection();
        };
        _canvas.ContentDoubleClicked += hit => { if (hit is Member) EditSelected(); };
        _canvas.PageScrollRequested += MovePage;
        // Marking these keys as input keys lets them reach the KeyDown handler below instead of
        // being taken for focus navigation.
        _canvas.PreviewKeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End)
                e.IsInputKey = true;
        };
        // Home, End and Delete do nothing while a pick is in progress, but PageUp and PageDown
        // always move pages. End is marked handled even when no document is open.
        _canvas.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.PageUp) { MovePage(-1); e.Handled = true; }
            else if (e.KeyCode == Keys.PageDown) { MovePage(1); e.Handled = true; }
            else if (e.KeyCode == Keys.Home && !_canvas.IsPicking) { GoToPage(0); e.Handled = true; }
            else if (e.KeyCode == Keys.End && !_canvas.IsPicking)
            {
                PdfDocumentSource? last = Current;
                if (last != null) GoToPage(last.PageCount - 1);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Delete && !_canvas.IsPicking) { DeleteSelected(); e.Handled = true; }
        };
    }

    /// <summary>
    /// A drop without file data gives an empty list. The extension test ignores case, so "A.PDF" is
    /// kept and "a.pdf.txt" is dropped.
    /// </summary>
    static List<string> DroppedPdfs(DragEventArgs e) =>
        (e.Data?.GetData(DataFormats.FileDrop) as string[] ?? [])
        .Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Shift is stripped before the zoom tests, so Ctrl+Shift with plus or minus also zooms. The
    /// factors 1.25 and 0.8 are reciprocals, so one step in and one step out restore the scale.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        Keys withoutShift = keyData & ~Keys.Shift;
        Keys modifiers = keyData & Keys.Modifiers;
        if (_canvas.Document != null && withoutShift is (Keys.Control | Keys.Oemplus) or (Keys.Control | Keys.Add))
        {
            _canvas.ZoomBy(1.25);
            return true;
        }
        if (_canvas.Document != null && withoutShift is (Keys.Control | Keys.OemMinus) or (Keys.Control | Keys.Subtract))
        {
            _canvas.ZoomBy(0.8);
            return true;
        }
        // The exact Control comparison means Ctrl+Shift+0 or Ctrl+Alt+0 does not fit the page.
        if (modifiers == Keys.Control && (keyData & Keys.KeyCode) is Keys.D0 or Keys.NumPad0 && _canvas.Document != null)
        {
            _canvas.FitToWindow();
            return true;
        }
        // Alt+Up and Alt+Down are consumed only when the mark or member list has focus; otherwise
        // they fall through to the base handling.
        if (modifiers == Keys.Alt && (keyData & Keys.KeyCode) is Keys.Up or Keys.Down)
        {
            int delta = (keyData & Keys.KeyCode) == Keys.Up ? -1 : 1;
            if (_marks.Focused) { MoveMark(delta); return true; }
            if (_members.Focused) { MoveMember(delta); return true; }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void Recalculate() => _result = _project.Calculate();

    void RefreshAll()
    {
        // Recalculate must run first because the member, summary and attachment lists below read
        // _result.
        Recalculate();
        RefreshFloors();
        RefreshMarks();
        RefreshMembers();
        RefreshSummary();
        RefreshAttachments();
        RefreshOverlays();
        RefreshDrawings();
        RefreshZoneMenu();
        UpdateStatus();
        UpdateTitle();
        _warningsWindow?.Reload();
        _elevationWindow?.Reload();
        _canvas.Invalidate();
    }

    /// <summary>設定変更や確認済み操作など、入力済み項目を増減しない変更用。</summary>
    void RefreshData()
    {
        // The floor and mark lists are not rebuilt here, so a caller that changes them must
        // refresh them separately.
        Recalculate();
        _canvas.RefreshExtraSnap();
        RefreshMembers();
        RefreshSummary();
        RefreshAttachments();
        UpdateStatus();
        UpdateTitle();
        _warningsWindow?.Reload();
        _elevationWindow?.Reload();
        _canvas.Invalidate();
    }

    /// <summary>
    /// Only the file name goes into the title, and null is passed while the project has no path.
    /// </summary>
    void UpdateTitle() => Text = AppInfo.WindowTitle(_project.FilePath == null ? null : Path.GetFileName(_project.FilePath), _project.Dirty);

    void RefreshFloors()
    {
        _syncing = true;
        // The previous index is clamped into the new range. With keep 5 and three floors, index 2
        // is selected; with keep -1, index 0 is selected.
        int keep = _floorBox.SelectedIndex;
        _floorBox.Items.Clear();
        foreach (Floor f in _project.Model.OrderedFloors)
            _floorBox.Items.Add(f.Name);
        if (_floorBox.Items.Count > 0)
            _floorBox.SelectedIndex = Math.Clamp(keep, 0, _floorBox.Items.Count - 1);
        _syncing = false;
    }

    void RefreshMarks()
    {
        SteelModel m = _project.Model;
        _marks.BeginUpdate();
        _marks.Items.Clear();
        foreach (MemberMark mark in m.Marks)
        {
            // The columns are name, kind, section and grade. Any id that fails its lookup shows as
            // an empty cell.
            var item = new ListViewItem([mark.Name,
                m.KindById.TryGetValue(mark.KindId, out MemberKind? kind) ? kind.Name : "",
                mark.SectionId is Guid sid && m.SectionById.TryGetValue(sid, out Section? s) ? s.Name : "",
                mark.GradeId is Guid gid && m.GradeById.TryGetValue(gid, out SteelGrade? g) ? g.Name : ""])
            {
                Tag = mark,
            };
            if (m.KindById.TryGetValue(mark.KindId, out MemberKind? k)) item.ForeColor = Color.FromArgb(k.Color);
            _marks.Items.Add(item);
        }
        // Items.Clear also clears the selection, so this selects the first row whenever the list
        // is not empty.
        if (_marks.Items.Count > 0 && _marks.SelectedItems.Count == 0) _marks.Items[0].Selected = true;
        _marks.EndUpdate();
    }

    /// <summary>符号の並びを入れ替える。</summary>
    void MoveMark(int delta)
    {
        MemberMark? mark = ActiveMark;
        if (mark == null) return;
        List<MemberMark> marks = _project.Model.Marks;
        // IndexOf gives -1 for a mark that is not in the list. The bounds check also stops moves
        // past either end, such as delta -1 on the first mark.
        int from = marks.IndexOf(mark);
        int to = from + delta;
        if (from < 0 || to < 0 || to >= marks.Count) return;
        // Removing before inserting keeps the index valid. With five marks, moving from 2 to 3
        // places the mark after the item that was at 3.
        marks.RemoveAt(from);
        marks.Insert(to, mark);
        _project.Dirty = true;
        // The marks are rebuilt here because RefreshData does not rebuild them.
        RefreshMarks();
        RefreshData();
        foreach (ListViewItem item in _marks.Items)
            if (ReferenceEquals(item.Tag, mark)) { item.Selected = true; item.EnsureVisible(); }
        _marks.Focus();
    }

    void RefreshMembers()
    {
        SteelModel m = _project.Model;
        _syncing = true;
        _members.BeginUpdate();
        _members.Items.Clear();
        // Rows follow the calculated order and pass through the ListedInMembers filter. A member
        // counts as unassigned when it has no mark and is not direct.
        foreach (MemberResult r in _result.Ordered)
        {
            if (!ListedInMembers(r.Member)) continue;
            bool unassigned = r.Member.MarkId == null && !r.Member.IsDirect;
            var item = new ListViewItem([r.Member.Name,
                unassigned ? "（未割当）" : r.Member.MarkId is Guid id && m.MarkById.TryGetValue(id, out MemberMark? mark) ? mark.Name : "",
                r.Kind?.Name ?? "",
                r.Floor?.Name ?? "",
                r.Section?.Name ?? "",
                r.Grade?.Name ?? "",
                r.Member.IsDirect ? "" : (r.Length / 1000).ToString("0.000"),
                r.Multiplier.ToString(),
                (r.DesignWeight / 1000).ToString("0.000"),
                (r.RequiredWeight / 1000).ToString("0.000"),
                r.GridLabel,
                m.ZoneOf(r.Member)?.Name ?? ""])
            {
                Tag = r.Member,
            };
            // A pale background flags unassigned rows and rows without a section, and red text
            // flags a negative design weight.
            if (unassigned || r.Section == null) item.BackColor = Color.FromArgb(255, 244, 220);
            if (r.DesignWeight < 0) item.ForeColor = Color.Firebrick;
            // The selection is restored by member id from _selection, because the rows are rebuilt
            // from scratch.
            item.Selected = _selection.Contains(r.Member.Id);
            _members.Items.Add(item);
        }
        _members.EndUpdate();
        _syncing = false;
    }

    /// <summary>選択中の項目の並びを入れ替える。</summary>
    void MoveMember(int delta)
    {
        // The move works on the entire Model.Members list sorted by Order, which includes members
        // hidden by ListedInMembers. A single step can therefore pass a row that is not shown.
        if (_members.SelectedItems.Count != 1 || _members.SelectedItems[0].Tag is not Member member) return;
        var ordered = _project.Model.Members.OrderBy(m => m.Order).ToList();
        int from = ordered.IndexOf(member);
        int to = from + delta;
        if (from < 0 || to < 0 || to >= ordered.Count) return;
        // 並びを詰め直して入れ替える（表示上の行番号ではなく Order で管理する）。
        ordered.RemoveAt(from);
        ordered.Insert(to, member);
        // All members are renumbered from zero, so Order values such as 0, 5, 5, 9 become 0, 1, 2,
        // 3.
        for (int i = 0; i < ordered.Count; i++) ordered[i].Order = i;
        _project.Dirty = true;
        RefreshData();
        foreach (ListViewItem it in _members.Items)
            if (ReferenceEquals(it.Tag, member)) it.EnsureVisible();
        _members.Focus();
    }

    void RefreshSummary()
    {
        SteelModel model = _project.Model;
        _summary.BeginUpdate();
        _summary.Items.Clear();

        foreach (MemberKind kind in model.Kinds.OrderBy(k => k.Order))
        {
            List<MemberResult> rows = _result.Ordered.Where(r => r.Member.KindId == kind.Id).ToList();
            if (rows.Count == 0) continue;
            // Result rows are grouped by mark inside each kind, and the groups are sorted by mark
            // name. A group whose key finds no mark sorts by an empty name.
            foreach (IGrouping<Guid?, MemberResult> markGroup in rows.GroupBy(r => r.Member.MarkId).OrderBy(g => model.MarkById.TryGetValue(g.Key ?? Guid.Empty, out MemberMark? mk) ? mk.Name : ""))
            {
                MemberResult first = markGroup.First();
                // Area, perimeter and length are multiplied by Multiplier, while the weights below
                // are summed as they are.
                double area = markGroup.Sum(r => r.Area * r.Multiplier);
                double perim = markGroup.Sum(r => r.PerimeterM * r.Multiplier);
                _summary.Items.Add(new ListViewItem([kind.Name,
                    model.MarkById.TryGetValue(markGroup.Key ?? Guid.Empty, out MemberMark? mark) ? $"{mark.Name}　{first.Section?.Name}" : "（未割当）",
                    markGroup.Sum(r => r.Multiplier).ToString(),
                    Number(markGroup.Sum(r => r.LengthM * r.Multiplier), "0.000"),
                    Number(area, "0.00"), Number(perim, "0.000"),
                    (markGroup.Sum(r => r.DesignWeight) / 1000).ToString("0.000"),
                    (markGroup.Sum(r => r.RequiredWeight) / 1000).ToString("0.000")]));
            }
        }

        // There is one row per attachment kind with its count. The required weight is the summed
        // weight times PlateFactor, and both weights are divided by 1000.
        foreach (IGrouping<AttachmentKind, Attachment> g in _result.Attachments.GroupBy(a => a.Kind))
        {
            double w = g.Sum(a => a.Weight);
            _summary.Items.Add(new ListViewItem([Reporting.SteelReports.KindName(g.Key),
                $"{g.Count()} か所", "", "", "", "",
                (w / 1000).ToString("0.000"),
                (w * _project.Settings.PlateFactor / 1000).ToString("0.000")])
            { BackColor = Color.FromArgb(242, 246, 252) });
        }
        // The allowance row appears only when it is nonzero beyond 1e-9. Its required figure uses
        // ShapeFactor.
        if (Math.Abs(_result.AttachmentAllowance) > 1e-9)
            _summary.Items.Add(new ListViewItem(["付帯（割増）", $"本体 × {_project.Settings.AttachmentFactor:0.00}", "", "", "", "",
                (_result.AttachmentAllowance / 1000).ToString("0.000"),
                (_result.AttachmentAllowance * _project.Settings.ShapeFactor / 1000).ToString("0.000")])
            { BackColor = Color.FromArgb(242, 246, 252) });

        // Bolt sizes are listed by name. The required count is rounded up, so 10 bolts with a
        // BoltFactor of 1.04 give 10.4, shown as 11.
        foreach ((string name, int count) in _result.Bolts.OrderBy(kv => kv.Key))
            _summary.Items.Add(new ListViewItem(["ボルト", name, count.ToString("#,0") + " 本", "", "", "", "",
                ((int)Math.Ceiling(count * _project.Settings.BoltFactor)).ToString("#,0") + " 本"])
            { BackColor = Color.FromArgb(246, 246, 240) });

        _summary.Items.Add(new ListViewItem(["総計", "", "",
            Number(_result.Ordered.Sum(r => r.LengthM * r.Multiplier), "0.000"),
            Number(_result.Ordered.Sum(r => r.Area * r.Multiplier), "0.00"),
            Number(_result.Ordered.Sum(r => r.PerimeterM * r.Multiplier), "0.000"),
            (_result.TotalDesignWeight / 1000).ToString("0.000"),
            (_result.TotalRequiredWeight / 1000).ToString("0.000")])
        { Font = _summaryBold ??= new Font(_summary.Font, FontStyle.Bold), BackColor = Color.FromArgb(232, 240, 250) });
        _summary.EndUpdate();
    }
}
