/*
 * Edits a grid of plate specs, working on clones of the given list, which callers read back
 * through Plates. Rows match Plates by index. Pull copies cell text into the specs, Fill rebuilds
 * every row from them, and UpdateWeights rewrites only the read-only weight column. Add, delete
 * and cell edits each call Pull first so typed values survive a rebuild, and closing with OK pulls
 * once more.
 */
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

internal sealed class PlatesDialog : DpiAwareForm
{
    private readonly SteelModel _model;
    public List<PlateSpec> Plates { get; private set; }
    /// <summary>
    /// Column 6 shows each spec's Weight and is made read-only, so it is only ever written from
    /// code.
    /// </summary>
    private readonly MasterGrid _grid = DialogStyle.Grid(220);

    public PlatesDialog(IReadOnlyList<PlateSpec> plates, SteelModel model)
    {
        _model = model;
        Plates = plates.Select(p => p.Clone()).ToList();
        DialogStyle.Apply(this, "板の構成", sizable: true);
        ClientSize = new Size(680, 360);

        var mat = DialogStyle.Combo("材質", 90);
        mat.Items.Add("（既定）");
        mat.Items.AddRange(model.Grades.Select(g => g.Name).ToArray());
        _grid.Columns.AddRange(
            DialogStyle.Text("名称", 130), DialogStyle.Number("板厚 mm", 80),
            DialogStyle.Number("幅 mm", 80), DialogStyle.Number("長さ mm", 80),
            DialogStyle.Number("枚数", 60), mat, DialogStyle.Number("重量 kg", 80));
        _grid.Columns[6].ReadOnly = true;
        _grid.Columns[6].DefaultCellStyle.BackColor = SystemColors.Control;
        // Weight is read back from the specs after Pull, so the column reflects the values just
        // typed.
        _grid.CellEndEdit += (_, _) => { Pull(); UpdateWeights(); };

        var add = new Button { Text = "追加", Width = 80 };
        add.Click += (_, _) =>
        {
            Pull();
            Plates.Add(new PlateSpec { Name = "PL", Count = 1 });
            Fill();
        };
        var del = new Button { Text = "削除", Width = 80 };
        del.Click += (_, _) =>
        {
            Pull();
            // Deletes only when a current row exists and its index maps to a spec.
            if (_grid.CurrentRow is { Index: var i } && i < Plates.Count)
            {
                Plates.RemoveAt(i);
                Fill();
            }
        };

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 4) };
        panel.Controls.Add(_grid);
        Controls.Add(panel);
        DialogStyle.AddOkCancel(this, add, del);
        Fill();
        FormClosing += (_, _) => { if (DialogResult == DialogResult.OK) Pull(); };
    }

    private void Fill()
    {
        _grid.Rows.Clear();
        foreach (var p in Plates)
            _grid.Rows.Add(p.Name, p.Thickness.ToString("0.#"), p.Width.ToString("0"),
                p.Length.ToString("0"), p.Count.ToString(),
                p.GradeId is { } gid && _model.GradeById.TryGetValue(gid, out var g)
                    ? g.Name : "（既定）", p.Weight.ToString("0.0"));
        if (_grid.IsCurrentCellInEditMode) _grid.RefreshEdit(); // 作り直した表の編集中の欄は今の値から始める
    }

    private void UpdateWeights()
    {
        // Both counts bound the loop because the grid and the list can differ in length.
        for (int i = 0; i < Plates.Count && i < _grid.Rows.Count; i++)
            _grid.Rows[i].Cells[6].Value = Plates[i].Weight.ToString("0.0");
    }

    private void Pull()
    {
        for (int i = 0; i < Plates.Count && i < _grid.Rows.Count; i++)
        {
            var row = _grid.Rows[i];
            var p = Plates[i];
            p.Name = row.Cells[0].Value?.ToString() ?? "";
            p.Thickness = NumberInput.Value(row.Cells[1].Value?.ToString());
            p.Width = NumberInput.Value(row.Cells[2].Value?.ToString());
            p.Length = NumberInput.Value(row.Cells[3].Value?.ToString());
            // An unparsable or negative count leaves the old value, so "-2" keeps the previous
            // count.
            if (NumberInput.TryParseInt(row.Cells[4].Value?.ToString(), out int c) && c >= 0) p.Count = c;
            var mat = row.Cells[5].Value?.ToString() ?? "（既定）";
            // The default entry maps to a null grade, and a name with no matching grade also
            // yields null.
            p.GradeId = mat == "（既定）" ? null : _model.GradeByName(mat)?.Id;
        }
    }
}
