/*
 * Edits the zone list on copies and commits it on OK, using the same Pull and Fill pattern as the
 * floors dialog. Each edit pulls typed text into _rows, changes the list, then refills the grid. A
 * zone in use can still be removed after confirmation. Commit then clears ZoneId on every member
 * whose zone is no longer listed, and only after that replaces the model's zones.
 */
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>工区の一覧（名前・メモ・並び順）。集計は工区の並び順に分けて出す。</summary>
public sealed class ZonesDialog : DpiAwareForm
{
    private readonly SteelProject _project;
    private readonly List<Zone> _rows;
    private readonly MasterGrid _grid = DialogStyle.Grid(300);

    public ZonesDialog(SteelProject project)
    {
        _project = project;
        // The copies keep their original Ids, so members' ZoneId still matches after commit.
        _rows = project.Model.OrderedZones
            .Select(z => new Zone { Id = z.Id, Name = z.Name, Memo = z.Memo, Order = z.Order }).ToList();
        DialogStyle.Apply(this, "工区", true);
        ClientSize = new Size(560, 400);

        _grid.Columns.AddRange(DialogStyle.Text("工区名", 140), DialogStyle.Text("メモ", 300));
        _grid.CellEndEdit += (_, _) => Pull();

        DialogStyle.ListEditor(this, _grid,
            "部材の工区は、部材を選んで「工区を当てる」で決めます。工区別集計表はここの並び順で分けます。",
            AddRow, RemoveRow, MoveRow);
        Fill();
        FormClosing += (_, e) => { if (DialogResult == DialogResult.OK && !Commit()) e.Cancel = true; };
    }

    private void Fill()
    {
        _grid.Rows.Clear();
        foreach (var zone in _rows) _grid.Rows.Add(zone.Name, zone.Memo);
        // 並べ直した後の欄の入力は、その欄の今の値から始める（古い入力を次の移動で書き戻さない）
        if (_grid.IsCurrentCellInEditMode) _grid.RefreshEdit();
    }

    private void Pull()
    {
        if (_grid.IsCurrentCellInEditMode) _grid.EndEdit(); // 書きかけの欄も読む
        for (var i = 0; i < _rows.Count && i < _grid.Rows.Count; i++)
        {
            _rows[i].Name = _grid.Rows[i].Cells[0].Value?.ToString() ?? "";
            _rows[i].Memo = _grid.Rows[i].Cells[1].Value?.ToString() ?? "";
        }
    }

    private void AddRow()
    {
        Pull();
        var n = _rows.Count + 1;
        while (_rows.Any(z => z.Name == $"{n}工区")) n++;
        _rows.Add(new Zone { Name = $"{n}工区" });
        Fill();
        _grid.CurrentCell = _grid.Rows[_grid.Rows.Count - 1].Cells[0];
    }

    private void MoveRow(int delta)
    {
        Pull();
        DialogStyle.MoveRow(_grid, _rows, delta, Fill);
    }

    private void RemoveRow()
    {
        Pull();
        if (_grid.CurrentRow is not { } row || row.Index >= _rows.Count) return;
        var zone = _rows[row.Index];
        var used = _project.Model.Members.Count(m => m.ZoneId == zone.Id);
        // The confirmation appears only when members use the zone; choosing Cancel keeps the row.
        if (used > 0 && MessageBox.Show(this,
                $"工区「{zone.Name}」は部材 {used} 件で使われています。" + Environment.NewLine +
                "消すとそれらの部材は工区なしになります。よろしいですか？",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
        {
            return;
        }
        // Only the copy list changes here; members keep their zone until Commit, so closing
        // without OK leaves them untouched.
        _rows.RemoveAt(row.Index);
        Fill();
    }

    private bool Commit()
    {
        Pull();
        if (_rows.Any(z => z.Name.Trim().Length == 0))
        {
            MessageBox.Show(this, "工区名が空の行があります。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // 消した工区にいた部材は工区なしに戻す
        var keep = _rows.Select(z => z.Id).ToHashSet();
        // Members are changed directly, so this step runs only after the name check has passed.
        foreach (var member in _project.Model.Members)
            if (member.ZoneId is { } id && !keep.Contains(id)) member.ZoneId = null;
        // Order becomes the grid position, which the per-zone totals follow.
        for (var i = 0; i < _rows.Count; i++) _rows[i].Order = i;
        _project.Model.Zones = _rows;
        _project.Model.InvalidateLookups();
        _project.Dirty = true;
        return true;
    }
}
