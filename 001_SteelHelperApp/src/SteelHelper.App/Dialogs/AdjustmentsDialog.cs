/*
 * Edits the project's weight adjustments on a working copy, so the model is left untouched until
 * OK. Pull copies grid cells into the copy, Fill rebuilds every grid row from it, and
 * RefreshResults rewrites only the result column and the total. Every structural change calls Pull
 * first, so cell edits are not lost when the grid is rebuilt. On OK, FormClosing runs Commit,
 * which checks each row's formula and only then swaps the copy into the model and marks the
 * project dirty.
 */
using SteelHelper.Quantity;
using SteelHelper.App.Project;

namespace SteelHelper.App.Dialogs;

/// <summary>
/// 重量の加減（手入力の増し減し）。
/// </summary>
public sealed class AdjustmentsDialog : DpiAwareForm
{
    /// <summary>
    /// These indices must follow the column order given to AddRange below.
    /// </summary>
    private const int ColName = 0, ColExpression = 1, ColValue = 2, ColCategory = 3,
                      ColFloor = 4, ColKind = 5, ColMemo = 6;

    /// <summary>
    /// This combo text means "not specified", and Pull turns it into a null floor or kind id.
    /// </summary>
    private const string Any = "（指定しない）";

    private readonly SteelProject _project;
    private readonly List<WeightAdjustment> _rows;
    private readonly MasterGrid _grid = DialogStyle.Grid(300);
    private readonly Label _total = new()
    {
        Dock = DockStyle.Bottom, AutoSize = false, Height = 26, Padding = new Padding(6, 5, 6, 4)
    };

    public AdjustmentsDialog(SteelProject project)
    {
        _project = project;
        // The adjustments are copied into new objects, so Cancel leaves the model as it was.
        _rows = project.Model.Adjustments.Select(a => new WeightAdjustment
        {
            Id = a.Id, Name = a.Name, Expression = a.Expression,
            Category = a.Category, FloorId = a.FloorId, KindId = a.KindId, Memo = a.Memo
        }).ToList();

        DialogStyle.Apply(this, "重量の増減", wide: true);
        ClientSize = new Size(940, 460);

        SteelModel model = project.Model;
        DataGridViewComboBoxColumn cbCategory = DialogStyle.Combo("鋼材区分", 110);
        // These texts must match CategoryName and the switch in Pull exactly, or the category
        // cannot be shown or read back.
        cbCategory.Items.AddRange(["形鋼・鋼管・平鋼", "広幅平鋼・鋼板", "ボルト類"]);

        DataGridViewComboBoxColumn cbFloor = DialogStyle.Combo("階", 80);
        cbFloor.Items.Add(Any);
        // Floors are listed by name and read back by name, so if two floors share a name the first
        // one wins.
        cbFloor.Items.AddRange(model.OrderedFloors.Select(f => f.Name).ToArray());

        DataGridViewComboBoxColumn cbKind = DialogStyle.Combo("部位", 90);
        cbKind.Items.Add(Any);
        cbKind.Items.AddRange(model.Kinds.OrderBy(k => k.Order).Select(k => k.Name).ToArray());

        _grid.Columns.AddRange(
            DialogStyle.Text("名称", 120),
            DialogStyle.Text("数量の式（kg）", 150),
            DialogStyle.Number("計算結果 kg", 100),
            cbCategory, cbFloor, cbKind,
            DialogStyle.Text("メモ", 120));
        _grid.Columns[ColValue].ReadOnly = true;
        _grid.Columns[ColValue].DefaultCellStyle.BackColor = SystemColors.Control;
        // Each finished cell edit is pulled into the working rows and the results are recomputed,
        // without rebuilding the grid.
        _grid.CellEndEdit += (_, _) => { Pull(); RefreshResults(); };

        var add = new Button { Text = "追加", Width = 80 };
        add.Click += (_, _) => AddRow();
        var remove = new Button { Text = "削除", Width = 80 };
        remove.Click += (_, _) => RemoveRow();

        var note = new Label
        {
            Text = "式には四則演算（＋ − × ÷）とカッコだけが使えます。全角のままでも受けます。" + Environment.NewLine +
                   "階と部位を指定するとその行に足します。指定しない行は集計表の「（増減）」にまとめます。",
            Dock = DockStyle.Top, AutoSize = false, Height = 44,
            ForeColor = SystemColors.GrayText, Padding = new Padding(4, 6, 4, 4)
        };

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 4) };
        body.Controls.Add(_grid);
        body.Controls.Add(_total);
        body.Controls.Add(note);
        Controls.Add(body);
        DialogStyle.AddOkCancel(this, add, remove);

        Fill();

        FormClosing += (_, e) =>
        {
            if (DialogResult != DialogResult.OK) return;
            if (!Commit()) e.Cancel = true; // 式が解けないまま閉じると行の数字が嘘になる
        };
    }

    /// <summary>鋼材区分の表示名。</summary>
    private static string CategoryName(SteelCategory category) => category switch
    {
        SteelCategory.Plate => "広幅平鋼・鋼板",
        SteelCategory.Bolt => "ボルト類",
        _ => "形鋼・鋼管・平鋼"
    };

    private void Fill()
    {
        SteelModel model = _project.Model;
        _grid.Rows.Clear();
        foreach (WeightAdjustment a in _rows)
        {
            _grid.Rows.Add(
                a.Name, a.Expression,
                a.IsValid ? a.Weight.ToString("0.###") : "式が正しくありません",
                CategoryName(a.Category),
                a.FloorId is { } fid && model.FloorById.TryGetValue(fid, out Floor? f) ? f.Name : Any,
                a.KindId is { } kid && model.KindById.TryGetValue(kid, out MemberKind? k) ? k.Name : Any,
                a.Memo);
        }
        if (_grid.IsCurrentCellInEditMode) _grid.RefreshEdit(); // 作り直した表の編集中の欄は今の値から始める
        RefreshResults();
    }

    /// <summary>計算結果の欄だけ入れなおす。表を作りなおすと編集中の文字を捨てるので、結果欄だけに留める。</summary>
    private void RefreshResults()
    {
        // The loop is bounded by both counts, so it skips any grid row without a working row
        // behind it.
        for (int r = 0; r < _rows.Count && r < _grid.Rows.Count; r++)
        {
            WeightAdjustment a = _rows[r];
            DataGridViewCell cell = _grid.Rows[r].Cells[ColValue];
            cell.Value = a.IsValid ? a.Weight.ToString("0.###") : "式が正しくありません";
            cell.Style.ForeColor = a.IsValid ? SystemColors.ControlText : Color.Firebrick;
        }
        // Rows with invalid formulas are left out of the total; for example, a single valid row of
        // 1250 kg shows "1,250 kg（1.250 t）".
        double sum = _rows.Where(a => a.IsValid).Sum(a => a.Weight);
        _total.Text = $"増減の計　{sum:#,0.###} kg（{sum / 1000.0:0.000} t）";
    }

    private void Pull()
    {
        SteelModel model = _project.Model;
        for (int r = 0; r < _rows.Count && r < _grid.Rows.Count; r++)
        {
            DataGridViewRow row = _grid.Rows[r];
            WeightAdjustment a = _rows[r];
            // Empty cells become empty strings, never null.
            a.Name = row.Cells[ColName].Value?.ToString() ?? "";
            a.Expression = row.Cells[ColExpression].Value?.ToString() ?? "";
            // Text that is empty or not recognised falls back to Shape.
            a.Category = row.Cells[ColCategory].Value?.ToString() switch
            {
                "広幅平鋼・鋼板" => SteelCategory.Plate,
                "ボルト類" => SteelCategory.Bolt,
                _ => SteelCategory.Shape
            };
            string floor = row.Cells[ColFloor].Value?.ToString() ?? Any;
            // A name that matches no floor also gives null, the same as "not specified".
            a.FloorId = floor == Any ? null : model.Floors.FirstOrDefault(f => f.Name == floor)?.Id;
            string kind = row.Cells[ColKind].Value?.ToString() ?? Any;
            a.KindId = kind == Any ? null : model.Kinds.FirstOrDefault(k => k.Name == kind)?.Id;
            a.Memo = row.Cells[ColMemo].Value?.ToString() ?? "";
        }
    }

    private void AddRow()
    {
        // Pending edits are pulled first, because Fill rebuilds the grid from the working rows.
        Pull();
        _rows.Add(new WeightAdjustment { Name = "", Expression = "" });
        Fill();
        _grid.CurrentCell = _grid.Rows[_grid.Rows.Count - 1].Cells[ColName];
    }

    private void RemoveRow()
    {
        Pull();
        // Nothing is removed when there is no current row or it lies past the working rows.
        if (_grid.CurrentRow is not { } row || row.Index >= _rows.Count)
            return;
        _rows.RemoveAt(row.Index);
        Fill();
    }

    /// <summary>
    /// Stops at the first invalid row, shows why it failed and puts the cursor on its formula, and
    /// returns false so the close is cancelled.
    /// </summary>
    private bool Commit()
    {
        Pull();
        for (int i = 0; i < _rows.Count; i++)
        {
            if (_rows[i].IsValid) continue;
            // The formula is evaluated again only to get the reason text for the message.
            Formula.TryEvaluate(_rows[i].Expression, out _, out string reason);
            MessageBox.Show(this,
                $"{i + 1} 行目の式が正しくありません。{Environment.NewLine}{reason}",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _grid.CurrentCell = _grid.Rows[i].Cells[ColExpression];
            return false;
        }
        // The working list itself becomes the model's list, and the project is marked dirty even
        // if nothing changed.
        _project.Model.Adjustments = _rows;
        _project.Dirty = true;
        return true;
    }
}
