/*
 * Edits the floor list on copies and writes them to the project only when the dialog closes with
 * OK. Grid rows and _rows are kept index-aligned. Pull copies grid text into _rows, Fill rebuilds
 * the grid from _rows, and every add, remove or move pulls first so no typed value is lost. Commit
 * checks the names, renumbers Order from the list position and replaces the model's floors; if a
 * check fails, the close is cancelled.
 */
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>階の設定（名前・基準高さ・階高・並び順）。</summary>
public sealed class FloorsDialog : DpiAwareForm
{
    private readonly SteelProject _project;
    /// <summary>
    /// Copies of the floors in their current order. The Ids are kept, so members still point to the
    /// same floors after commit.
    /// </summary>
    private readonly List<Floor> _rows;
    private readonly MasterGrid _grid = DialogStyle.Grid(300);

    public FloorsDialog(SteelProject project)
    {
        _project = project;
        // OK するまでプロジェクトに触れないよう、写しを編集する
        _rows = project.Model.OrderedFloors.Select(f => new Floor
        {
            Id = f.Id, Name = f.Name, Level = f.Level, DefaultHeight = f.DefaultHeight, Order = f.Order,
        }).ToList();
        DialogStyle.Apply(this, "階の設定", true);
        ClientSize = new Size(560, 420);

        _grid.Columns.AddRange(DialogStyle.Text("階名", 120),
            DialogStyle.Number("基準高さ mm", 120), DialogStyle.Number("上階までの高さ mm", 150));
        _grid.CellEndEdit += (_, _) => Pull();

        DialogStyle.ListEditor(this, _grid,
            "下の階から順に並べます。柱の長さは上の階の基準高さまで、最上階は「上階までの高さ」で取ります。",
            AddRow, RemoveRow, MoveRow);
        Fill();
        // Validation runs on close; when Commit returns false the dialog stays open with the
        // user's edits.
        FormClosing += (_, e) => { if (DialogResult == DialogResult.OK && !Commit()) e.Cancel = true; };
    }

    private void Fill()
    {
        _grid.Rows.Clear();
        foreach (var floor in _rows)
            _grid.Rows.Add(floor.Name, floor.Level.ToString("0.###"), floor.DefaultHeight.ToString("0.###"));
        // 並べ直した後の欄の入力は、その欄の今の値から始める（古い入力を次の移動で書き戻さない）
        if (_grid.IsCurrentCellInEditMode) _grid.RefreshEdit();
    }

    private void Pull()
    {
        if (_grid.IsCurrentCellInEditMode) _grid.EndEdit(); // 書きかけの欄も読む
        // Stops at the shorter list, so an extra grid row never indexes past _rows.
        for (var i = 0; i < _rows.Count && i < _grid.Rows.Count; i++)
        {
            var row = _grid.Rows[i];
            _rows[i].Name = row.Cells[0].Value?.ToString() ?? "";
            // A number that fails to parse leaves the previous value in place instead of zeroing
            // it.
            if (NumberInput.TryParse(row.Cells[1].Value?.ToString(), out var level)) _rows[i].Level = level;
            if (NumberInput.TryParse(row.Cells[2].Value?.ToString(), out var height)) _rows[i].DefaultHeight = height;
        }
    }

    private void AddRow()
    {
        Pull();
        // A new floor starts where the top floor ends. Example: a top floor at 7000 with height
        // 3500 gives Level 10500 and height 3500; an empty list gives Level 0 and height 3500.
        var top = _rows.LastOrDefault();
        var n = _rows.Count + 1;
        while (_rows.Any(f => f.Name == $"{n}F")) n++;
        _rows.Add(new Floor
        {
            Name = $"{n}F",
            Level = top is null ? 0 : top.Level + top.DefaultHeight,
            DefaultHeight = top?.DefaultHeight ?? 3500,
        });
        Fill();
        _grid.CurrentCell = _grid.Rows[_grid.Rows.Count - 1].Cells[0];
    }

    private void MoveRow(int delta)
    {
        Pull();
        DialogStyle.MoveRow(_grid, _rows, delta, Fill);
    }

    /// <summary>部材の載っている階は消さない（部材が行き場を失う）。最後の 1 階も残す。</summary>
    private void RemoveRow()
    {
        Pull();
        if (_grid.CurrentRow is not { } row || row.Index >= _rows.Count) return;
        var floor = _rows[row.Index];
        // Usage is counted against the project's members by floor Id, not against the edited
        // copies.
        var used = _project.Model.Members.Count(m => m.FloorId == floor.Id);
        if (used > 0)
        {
            MessageBox.Show(this, $"階「{floor.Name}」には部材が {used} 件あります。" + Environment.NewLine +
                "先に部材を削除してから階を消してください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // This check comes after the usage check, so a floor that is in use reports that reason
        // first.
        if (_rows.Count == 1)
        {
            MessageBox.Show(this, "階は 1 つ以上必要です。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _rows.RemoveAt(row.Index);
        Fill();
    }

    private bool Commit()
    {
        Pull();
        if (_rows.Any(f => f.Name.Trim().Length == 0))
        {
            MessageBox.Show(this, "階名が空の行があります。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Names are compared after trimming, so "2F" and "2F " count as duplicates.
        var duplicate = _rows.GroupBy(f => f.Name.Trim()).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            MessageBox.Show(this, $"同じ名前の階が 2 つあります：{duplicate.Key}", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Order follows the grid position, from the bottom floor up.
        for (var i = 0; i < _rows.Count; i++) _rows[i].Order = i;
        _project.Model.Floors = _rows;
        _project.Model.InvalidateLookups();
        _project.Dirty = true;
        return true;
    }
}
