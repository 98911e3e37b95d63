/*
 * Edits a project's member marks in a grid while working only on copies, so the model changes only
 * when the dialog closes with OK. Cell edits flow back into the copied list through Pull. Add,
 * duplicate, delete and move each first pull, then change the list, then rebuild the grid with
 * Fill, which keeps grid row r matched to list item r. Floors are chosen in a separate
 * checked-list dialog rather than typed. On OK, Commit checks names, unassigns members whose mark
 * was removed and swaps in the new list.
 */
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

public sealed class MarksDialog : DpiAwareForm
{
    private readonly SteelProject _project;
    /// <summary>
    /// Working copies of the model's marks. After Fill, grid row r shows _rows[r], and Pull,
    /// CopyRow, MoveRow and RemoveRow all depend on that index match.
    /// </summary>
    private readonly List<MemberMark> _rows;

    /// <summary>
    /// These indices must follow the order in which the constructor adds the columns.
    /// </summary>
    private const int ColName = 0, ColKind = 1, ColSection = 2, ColGrade = 3,
        ColFloors = 4, ColSplice = 5, ColBase = 6, ColPaint = 7, ColFire = 8,
        ColMemo = 9;

    /// <summary>
    /// Shown when a splice or base id is null, and Pull turns either label back into null rather
    /// than looking it up as a type name.
    /// </summary>
    private const string StandardSpliceLabel = "（断面の標準継手）";
    private const string StandardBaseLabel = "（断面から引き当て）";

    private readonly MasterGrid _grid = DialogStyle.Grid(340);

    public MarksDialog(SteelProject project)
    {
        _project = project;
        // Each mark is copied along with its floor list, so cancelling the dialog leaves the
        // model's marks and their floor lists untouched.
        _rows = project.Model.Marks.Select(Copy).ToList();
        DialogStyle.Apply(this, "符号リスト", true);
        ClientSize = new Size(1120, 520);

        var model = project.Model;
        var kindCol = DialogStyle.Combo("部位");
        kindCol.Items.AddRange(model.Kinds.OrderBy(k => k.Order).Select(k => k.Name).ToArray());
        var sectionCol = DialogStyle.Combo("断面", 160);
        // The section choices use the same ordering as SectionNames below.
        sectionCol.Items.AddRange([.. SectionNames(model)]);
        var gradeCol = DialogStyle.Combo("材質");
        gradeCol.Items.AddRange(model.Grades.Select(g => g.Name).ToArray());
        var spliceCol = DialogStyle.Combo("標準継手", 150);
        spliceCol.Items.Add(StandardSpliceLabel);
        spliceCol.Items.AddRange(model.SpliceTypes.Select(s => s.Name).ToArray());
        var baseCol = DialogStyle.Combo("標準柱脚", 110);
        baseCol.Items.Add(StandardBaseLabel);
        baseCol.Items.AddRange(model.BaseTypes.Select(b => b.Name).ToArray());
        var fireCol = DialogStyle.Combo("耐火被覆", 110);
        fireCol.Items.AddRange(["不要", "吹付ロックウール", "耐火板"]);

        _grid.Columns.AddRange(
            DialogStyle.Text("符号", 70), kindCol, sectionCol, gradeCol,
            DialogStyle.Text("適用階", 110), spliceCol, baseCol,
            DialogStyle.Check("塗装"), fireCol, DialogStyle.Text("メモ", 110));
        // The floors column is not edited in the cell; clicking any data row's floors cell opens
        // the floor picker instead.
        _grid.CellClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == ColFloors) EditFloors(e.RowIndex);
        };
        // Every finished cell edit pulls all rows, so _rows stays current before any button acts
        // on it.
        _grid.CellEndEdit += (_, _) => Pull();

        var add = new Button { Text = "追加", Width = 80 };
        add.Click += (_, _) => AddRow();
        var dup = new Button { Text = "複製", Width = 80 };
        dup.Click += (_, _) => CopyRow();
        var del = new Button { Text = "削除", Width = 80 };
        del.Click += (_, _) => RemoveRow();
        var up = new Button { Text = "↑ 上へ", Width = 70 };
        up.Click += (_, _) => MoveRow(-1);
        var down = new Button { Text = "↓ 下へ", Width = 70 };
        down.Click += (_, _) => MoveRow(+1);

        var help = new Label
        {
            Text = "「適用階」の欄をクリックすると階を選べます（空欄＝全階）。階ごとに断面が変わる柱は、同じ符号名で適用階の違う行を複数作ってください。",
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 32,
            ForeColor = SystemColors.GrayText,
            Padding = new Padding(4, 6, 4, 4),
        };

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 4) };
        panel.Controls.Add(_grid);
        panel.Controls.Add(help);
        Controls.Add(panel);

        DialogStyle.AddOkCancel(this, add, dup, del, up, down);
        Fill();

        // A failed Commit cancels the close, so the user stays in the dialog and can correct the
        // rows.
        FormClosing += (_, e) =>
        {
            if (DialogResult == DialogResult.OK && !Commit()) e.Cancel = true;
        };
    }

    /// <summary>
    /// Sorts sections by shape, then by A, B and T1, before taking their names.
    /// </summary>
    internal static IEnumerable<string> SectionNames(SteelModel model) =>
        model.Sections.OrderBy(s => s.Shape).ThenBy(s => s.A).ThenBy(s => s.B)
            .ThenBy(s => s.T1).Select(s => s.Name);

    /// <summary>
    /// The copy keeps the original Id, so callers that need a distinct mark, as CopyRow does, must
    /// assign a new one.
    /// </summary>
    private static MemberMark Copy(MemberMark mark) => new()
    {
        Id = mark.Id,
        Name = mark.Name,
        KindId = mark.KindId,
        SectionId = mark.SectionId,
        GradeId = mark.GradeId,
        FloorIds = [.. mark.FloorIds],
        SpliceTypeId = mark.SpliceTypeId,
        BaseTypeId = mark.BaseTypeId,
        Painted = mark.Painted,
        Fireproof = mark.Fireproof,
        Memo = mark.Memo,
    };

    /// <summary>
    /// Rebuilds every grid row from _rows. An id that no longer resolves shows as an empty cell, or
    /// as the standard label for splice and base.
    /// </summary>
    private void Fill()
    {
        var model = _project.Model;
        _grid.Rows.Clear();
        foreach (var mark in _rows)
        {
            _grid.Rows.Add(
                mark.Name,
                model.KindById.TryGetValue(mark.KindId, out var kind) ? kind.Name : "",
                mark.SectionId is { } sid && model.SectionById.TryGetValue(sid, out var section)
                    ? section.Name : "",
                mark.GradeId is { } gid && model.GradeById.TryGetValue(gid, out var grade)
                    ? grade.Name : "",
                FloorLabel(mark),
                mark.SpliceTypeId is { } jid && model.SpliceById.TryGetValue(jid, out var splice)
                    ? splice.Name : StandardSpliceLabel,
                mark.BaseTypeId is { } bid && model.BaseById.TryGetValue(bid, out var baseType)
                    ? baseType.Name : StandardBaseLabel,
                mark.Painted,
                FireproofName(mark.Fireproof),
                mark.Memo);
        }
        if (_grid.IsCurrentCellInEditMode) _grid.RefreshEdit(); // 作り直した表の編集中の欄は今の値から始める
    }

    /// <summary>
    /// Any value other than the two coverings shows as the first choice, and Pull maps unmatched
    /// text back to None.
    /// </summary>
    private static string FireproofName(FireproofKind kind) => kind switch
    {
        FireproofKind.SprayedRockwool => "吹付ロックウール",
        FireproofKind.Board => "耐火板",
        _ => "不要",
    };

    /// <summary>
    /// An empty floor list means all floors. Names follow the model's floor order, not the stored
    /// id order, and ids that match no floor are left out of the label.
    /// </summary>
    private string FloorLabel(MemberMark mark)
    {
        if (mark.FloorIds.Count == 0) return "全階";
        var floors = _project.Model.OrderedFloors.Where(f => mark.FloorIds.Contains(f.Id));
        return string.Join("・", floors.Select(f => f.Name));
    }

    /// <summary>
    /// The loop stops at the shorter of the list and the grid, so grid rows with no matching mark
    /// are ignored. Floors are not read here because EditFloors writes them directly into the mark.
    /// </summary>
    private void Pull()
    {
        var model = _project.Model;
        for (var r = 0; r < _rows.Count && r < _grid.Rows.Count; r++)
        {
            var row = _grid.Rows[r];
            var mark = _rows[r];
            mark.Name = row.Cells[ColName].Value?.ToString() ?? "";
            // A kind name that matches nothing keeps the previous kind, whereas an unmatched
            // section or grade becomes null.
            mark.KindId = model.Kinds.FirstOrDefault(
                k => k.Name == row.Cells[ColKind].Value?.ToString())?.Id ?? mark.KindId;
            mark.SectionId = model.SectionByName(row.Cells[ColSection].Value?.ToString() ?? "")?.Id;
            mark.GradeId = model.GradeByName(row.Cells[ColGrade].Value?.ToString() ?? "")?.Id;
            // 「適用階」の欄はクリックで開く（セル直編集は使わない）
            var splice = row.Cells[ColSplice].Value?.ToString() ?? "";
            mark.SpliceTypeId = splice == StandardSpliceLabel
                ? null
                : model.SpliceTypes.FirstOrDefault(s => s.Name == splice)?.Id;
            var columnBase = row.Cells[ColBase].Value?.ToString() ?? "";
            mark.BaseTypeId = columnBase == StandardBaseLabel
                ? null
                : model.BaseTypes.FirstOrDefault(b => b.Name == columnBase)?.Id;
            // Only a checked cell counts; unchecked or null gives false.
            mark.Painted = row.Cells[ColPaint].Value is true;
            mark.Fireproof = row.Cells[ColFire].Value?.ToString() switch
            {
                "吹付ロックウール" => FireproofKind.SprayedRockwool,
                "耐火板" => FireproofKind.Board,
                _ => FireproofKind.None,
            };
            mark.Memo = row.Cells[ColMemo].Value?.ToString() ?? "";
        }
    }

    /// <summary>
    /// Pulls first so that pending edits survive the rebuild. The new mark takes the lowest-ordered
    /// kind, so at least one kind is expected.
    /// </summary>
    private void AddRow()
    {
        Pull();
        var kind = _project.Model.Kinds.OrderBy(k => k.Order).First();
        _rows.Add(new MemberMark
        {
            Name = NextName(kind),
            KindId = kind.Id,
            Painted = true,
        });
        Fill();
        _grid.CurrentCell = _grid.Rows[_grid.Rows.Count - 1].Cells[ColName];
    }

    /// <summary>
    /// Finds the first unused name for the kind's letter. For a column kind with C1 and C2 taken,
    /// the loop yields C3. Names of every kind are checked, not only the same kind.
    /// </summary>
    private string NextName(MemberKind kind)
    {
        var stem = kind.Role switch
        {
            KindRole.Column => "C", KindRole.Beam => "G", KindRole.Brace => "B",
            KindRole.Post => "K", KindRole.Deck => "V", KindRole.Other => "M",
            _ => "S"
        };
        var n = 1;
        var taken = _rows.Select(m => m.Name).ToHashSet();
        while (taken.Contains(stem + n)) n++;
        return stem + n;
    }

    private void CopyRow()
    {
        Pull();
        var row = _grid.CurrentRow;
        if (row == null || row.Index >= _rows.Count) return;
        var index = row.Index; // Fill で行が作り直されると row.Index は -1 になる
        var copy = Copy(_rows[index]);
        // A fresh Id keeps the duplicate from sharing identity with its source, since members
        // refer to marks by Id.
        copy.Id = Guid.NewGuid();
        _rows.Insert(index + 1, copy);
        Fill();
        _grid.CurrentCell = _grid.Rows[index + 1].Cells[ColName];
    }

    /// <summary>
    /// Swaps the current mark with its neighbour. For example, from row 2 with delta -1 it swaps
    /// rows 2 and 1. At row 0 moving up, or at the last row moving down, it does nothing.
    /// </summary>
    private void MoveRow(int delta)
    {
        Pull();
        var row = _grid.CurrentRow;
        if (row == null) return;
        var from = row.Index;
        var to = from + delta;
        if (from >= _rows.Count || to < 0 || to >= _rows.Count) return;
        // The current column is kept so the cursor stays in the same field after the swap.
        var column = _grid.CurrentCell?.ColumnIndex ?? ColName;
        (_rows[from], _rows[to]) = (_rows[to], _rows[from]);
        Fill();
        _grid.ClearSelection();
        _grid.CurrentCell = _grid.Rows[to].Cells[column];
        _grid.Rows[to].Selected = true;
    }

    /// <summary>
    /// Asks for confirmation only when members refer to the mark. Those members are unassigned
    /// later in Commit, not here.
    /// </summary>
    private void RemoveRow()
    {
        Pull();
        var row = _grid.CurrentRow;
        if (row == null || row.Index >= _rows.Count) return;
        var mark = _rows[row.Index];
        var used = _project.Model.Members.Count(m => m.MarkId == mark.Id);
        if (used > 0 && MessageBox.Show(this,
                $"符号「{mark.Name}」は部材 {used} 件で使われています。" + Environment.NewLine +
                "消すとそれらの符号が未割当になります。よろしいですか？",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
        {
            return;
        }
        _rows.RemoveAt(row.Index);
        Fill();
    }

    /// <summary>
    /// Pulls first so the refresh below does not discard other pending edits. On OK, the mark's
    /// floor list is replaced and only this one cell is updated rather than the whole grid being
    /// refilled.
    /// </summary>
    private void EditFloors(int rowIndex)
    {
        Pull();
        if (rowIndex >= _rows.Count) return;
        var mark = _rows[rowIndex];
        using var dialog = new FloorPickDialog(_project.Model.OrderedFloors, mark.FloorIds);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        mark.FloorIds = dialog.Selected;
        _grid.Rows[rowIndex].Cells[ColFloors].Value = FloorLabel(mark);
        if (_grid.IsCurrentCellInEditMode) _grid.RefreshEdit(); // 開いていた欄の古い表示を書き戻さない
    }

    private bool Commit()
    {
        Pull();
        // Rejects blank or whitespace-only names. Repeated names are allowed, because one mark
        // name can span several rows with different floors.
        if (_rows.Any(m => m.Name.Trim().Length == 0))
        {
            MessageBox.Show(this, "符号が空の行があります。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // 使われていた符号が消えた部材があれば未割当に戻す
        var keepIds = _rows.Select(m => m.Id).ToHashSet();
        foreach (var member in _project.Model.Members)
        {
            if (member.MarkId is { } id && !keepIds.Contains(id)) member.MarkId = null;
        }
        // Lookups are invalidated after the list is replaced, and the project is flagged as
        // changed.
        _project.Model.Marks = _rows;
        _project.Model.InvalidateLookups();
        _project.Dirty = true;
        return true;
    }
}

/// <summary>適用階を選ぶ小さな画面。</summary>
internal sealed class FloorPickDialog : DpiAwareForm
{
    private readonly CheckedListBox _list;
    /// <summary>
    /// Kept in the same order as the list items, so item i corresponds to _floors[i].
    /// </summary>
    private readonly List<Floor> _floors;
    /// <summary>
    /// Filled only when the dialog closes with OK, and otherwise left as an empty list.
    /// </summary>
    public List<Guid> Selected { get; private set; } = [];

    public FloorPickDialog(IReadOnlyList<Floor> floors, IReadOnlyCollection<Guid> selected)
    {
        _floors = floors.ToList();
        _list = new CheckedListBox { Width = 220, Height = 200, CheckOnClick = true, IntegralHeight = false };
        foreach (var floor in _floors) _list.Items.Add(floor.Name, selected.Contains(floor.Id));
        DialogStyle.Apply(this, "適用階");
        var rows = new FormRows();
        rows.Add("階", _list);
        rows.AddNote("どれにもチェックを付けなければ全階です。");
        Controls.Add(rows.Panel);
        DialogStyle.AddOkCancel(this);
        FormClosing += StoreSelection;
    }

    private void StoreSelection(object? sender, FormClosingEventArgs e)
    {
        if (DialogResult != DialogResult.OK) return;
        // An empty result means no floor was checked, which callers treat as all floors.
        Selected = _floors.Where((_, i) => _list.GetItemChecked(i)).Select(f => f.Id).ToList();
    }
}

/// <summary>Enter でセル移動する表。</summary>
internal sealed class MasterGrid : DataGridView
{
    /// <summary>
    /// Enter is intercepted both while a cell is being edited (this path) and while it is not (the
    /// next override).
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        if ((keyData & Keys.KeyCode) == Keys.Enter && MoveNext()) return true;
        return base.ProcessDialogKey(keyData);
    }

    protected override bool ProcessDataGridViewKey(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter && MoveNext()) return true;
        return base.ProcessDataGridViewKey(e);
    }

    /// <summary>
    /// Moves right to the next displayed column, or wraps to the first column of the next row. On
    /// the last cell of the last row it stays put but still consumes Enter.
    /// </summary>
    private bool MoveNext()
    {
        var current = CurrentCell;
        if (current is null) return false;
        // If ending the edit fails, Enter is consumed and the cursor stays on the cell.
        if (IsCurrentCellInEditMode && !EndEdit()) return true;
        var row = current.RowIndex;
        var next = Columns.GetNextColumn(Columns[current.ColumnIndex],
            DataGridViewElementStates.Displayed, DataGridViewElementStates.None);
        if (next is not null) CurrentCell = Rows[row].Cells[next.Index];
        else if (row + 1 < Rows.Count)
        {
            var first = Columns.GetFirstColumn(DataGridViewElementStates.Displayed);
            if (first is not null) CurrentCell = Rows[row + 1].Cells[first.Index];
        }
        return true;
    }
}
