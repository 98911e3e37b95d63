/*
 * Edits the project's grid lines on a working copy: the constructor copies each model grid into
 * _rows, sorted by axis and then coordinate, and Fill draws them into a four-column table. The
 * last column shows the spacing to the previous line on the same axis. Every edit, add, remove or
 * bulk generation first calls Pull to copy cell text back into _rows, so row i of the table must
 * always match _rows[i]. The project changes only in Commit, which runs when the form closes with
 * OK.
 */
using System.Linq;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>通り芯（建物座標。図面のどこに来るかは原点指定で別に決める）。</summary>
public sealed class GridsDialog : DpiAwareForm
{
    private readonly SteelProject _project;
    private readonly List<Grid> _rows;
    private readonly MasterGrid _grid = DialogStyle.Grid(300);

    public GridsDialog(SteelProject project)
    {
        _project = project;
        // New Grid objects are built here, so edits in the dialog never touch the model's objects
        // before Commit.
        _rows = project.Model.Grids
            .Select(g => new Grid { Id = g.Id, Name = g.Name, Coordinate = g.Coordinate, Axis = g.Axis })
            .OrderBy(g => g.Axis).ThenBy(g => g.Coordinate).ToList();
        DialogStyle.Apply(this, "通り芯", true);
        ClientSize = new Size(640, 460);

        var axis = DialogStyle.Combo("方向", 80);
        axis.Items.AddRange(["X（縦の通り）", "Y（横の通り）"]);
        _grid.Columns.AddRange(axis, DialogStyle.Text("名称", 90),
            DialogStyle.Number("建物座標 mm", 120), DialogStyle.Number("前との間隔 mm", 120));
        // Column 3 is derived from the coordinates, and Pull never reads it back.
        _grid.Columns[3].ReadOnly = true;
        _grid.Columns[3].DefaultCellStyle.BackColor = SystemColors.Control;
        // After a cell edit, only the spacing column is recomputed; the rows are not re-sorted
        // until the next Fill.
        _grid.CellEndEdit += (_, _) => { Pull(); UpdateDerived(); };

        var add = new Button { Text = "追加", Width = 80 };
        add.Click += (_, _) => AddRow();
        var remove = new Button { Text = "削除", Width = 80 };
        remove.Click += (_, _) => RemoveRow();
        var bulk = new Button { Text = "ピッチで一括生成...", Width = 150 };
        bulk.Click += (_, _) => Bulk();

        var memo = new Label
        {
            Text = "通り芯を入れると、梁の長さを通り芯間の距離で取れます（図面のスケール誤差の影響を受けません）。"
                 + Environment.NewLine + "さらに「柱のない交点」「大梁のない区間」を拾い漏れとして知らせます。"
                 + Environment.NewLine + "ここで作った通り芯は座標だけを持ちます。図面のどこに来るかを決めるには、ページメニューの「建物の原点を図面で指定」で 1 点を指してください（指すと図面に通り芯と原点マークが出ます）。",
            Dock = DockStyle.Top, AutoSize = false, Height = 62,
            ForeColor = SystemColors.GrayText, Padding = new Padding(4, 6, 4, 4),
        };
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 4) };
        host.Controls.Add(_grid);
        host.Controls.Add(memo);
        Controls.Add(host);
        DialogStyle.AddOkCancel(this, add, remove, bulk);
        Fill();
        // When Commit fails its checks, the close is cancelled, so the dialog stays open with the
        // user's edits intact.
        FormClosing += (_, e) => { if (DialogResult == DialogResult.OK && !Commit()) e.Cancel = true; };
    }

    /// <param name="select">並べ替えの後で選択する行（追加した行を見失わないように）。</param>
    private void Fill(Grid? select = null)
    {
        // This uses the same order as the constructor. Pull and RemoveRow depend on the row
        // indexes matching this order.
        _rows.Sort((a, b) => a.Axis == b.Axis ? a.Coordinate.CompareTo(b.Coordinate) : a.Axis.CompareTo(b.Axis));
        _grid.Rows.Clear();
        Grid? previous = null;
        foreach (var grid in _rows)
        {
            // For example, X at 0 followed by X at 6000 shows 6000. The first Y line after the X
            // lines shows an empty cell because the axes differ.
            var derived = previous is not null && previous.Axis == grid.Axis
                ? (double?)(grid.Coordinate - previous.Coordinate) : null;
            _grid.Rows.Add(
                grid.Axis == GridAxis.X ? "X（縦の通り）" : "Y（横の通り）",
                grid.Name, grid.Coordinate.ToString("0.###"), derived?.ToString("0.###") ?? "");
            previous = grid;
        }
        // 編集中の欄は今の値から始める（空の方向を次の移動で書き戻さない）
        if (_grid.IsCurrentCellInEditMode) _grid.RefreshEdit();
        Select(select);
    }

    private void Select(Grid? grid)
    {
        if (grid is null) return;
        var row = _rows.IndexOf(grid);
        if (row < 0 || row >= _grid.Rows.Count) return;
        _grid.ClearSelection();
        // Cell 1 is the name column.
        _grid.CurrentCell = _grid.Rows[row].Cells[1];
        _grid.Rows[row].Selected = true;
        _grid.Focus();
    }

    private void UpdateDerived()
    {
        Grid? previous = null;
        for (var i = 0; i < _rows.Count && i < _grid.Rows.Count; i++)
        {
            var grid = _rows[i];
            _grid.Rows[i].Cells[3].Value = previous is not null && previous.Axis == grid.Axis
                ? (grid.Coordinate - previous.Coordinate).ToString("0.###") : "";
            previous = grid;
        }
    }

    private void Pull()
    {
        for (var i = 0; i < _rows.Count && i < _grid.Rows.Count; i++)
        {
            var row = _grid.Rows[i];
            // The axis is read from the first character of the combo text, so any value that does
            // not start with 'X', including an empty one, becomes Y.
            _rows[i].Axis = row.Cells[0].Value?.ToString()?.StartsWith('X') == true ? GridAxis.X : GridAxis.Y;
            _rows[i].Name = row.Cells[1].Value?.ToString() ?? "";
            // If the coordinate text does not parse, the previous coordinate is kept.
            if (NumberInput.TryParse(row.Cells[2].Value?.ToString(), out var v)) _rows[i].Coordinate = v;
        }
    }

    private void AddRow()
    {
        Pull();
        // The new line continues from the last row in the list. For example, if the last row is X3
        // at 12000, the new row is X4 at 18000 on the same axis. An empty list starts with X1 at
        // 6000.
        var last = _rows.LastOrDefault();
        var grid = new Grid
        {
            Axis = last?.Axis ?? GridAxis.X,
            Name = last is null ? "X1" : NextName(last.Name),
            Coordinate = (last?.Coordinate ?? 0) + 6000,
        };
        _rows.Add(grid);
        Fill(grid);
    }

    /// <summary>通り芯名の次の番号（X1, Y2, C'など）。同じ名前が並ぶと逐語が曖昧になるので自動で進める。
    /// 末尾の数字を 1 つ進める（節点 1 と 12 を取り違えない）。数字が無ければ 'を付ける。</summary>
    internal static string NextName(string name)
    {
        if (name.Length == 0) return "X1";
        var digits = name.Length;
        while (digits > 0 && char.IsAsciiDigit(name[digits - 1])) digits--;
        if (digits < name.Length)
            return name[..digits] + (int.Parse(name[digits..]) + 1);
        // Without digits, an upper-case letter below Z advances, so "C" becomes "D". "Z" or any
        // other ending gets a prime, so "Z" becomes "Z'".
        var last = name[^1];
        return char.IsAsciiLetterUpper(last) && last < 'Z'
            ? name[..^1] + (char)(last + 1) : name + "'";
    }

    private void RemoveRow()
    {
        Pull();
        // The current row's index maps straight to _rows because of the shared order.
        if (_grid.CurrentRow is not { } row || row.Index >= _rows.Count) return;
        _rows.RemoveAt(row.Index);
        Fill();
    }

    /// <summary>等ピッチだけでなく、ピッチを空欄ごとに変え、逆順やズレた起点で標準軸名を足せる。
    /// 退避先の建物には元 x=0 の通り芯が既に無いことがある。</summary>
    private void Bulk()
    {
        Pull();
        using var dialog = new GridPitchDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The first line sits at Origin. Each pitch is then added in turn. For example, origin 0
        // with pitches 6000 and 7000 and first name X1 gives X1 at 0, X2 at 6000 and X3 at 13000.
        var coordinate = dialog.Origin;
        var name = dialog.FirstName;
        _rows.Add(new Grid { Axis = dialog.Axis, Name = name, Coordinate = coordinate });
        foreach (var pitch in dialog.Pitches)
        {
            coordinate += pitch;
            name = NextName(name);
            _rows.Add(new Grid { Axis = dialog.Axis, Name = name, Coordinate = coordinate });
        }
        Fill();
    }

    /// <summary>OK するまでプロジェクトに触れない。画面を離れるだけで消えると、一括生成を
    /// 試しただけで通り芯が変わる。</summary>
    private bool Commit()
    {
        Pull();
        // Names are trimmed before the check, so a name of only spaces also counts as empty.
        if (_rows.Any(g => g.Name.Trim().Length == 0))
        {
            MessageBox.Show(this, "名称が空の通り芯があります。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Duplicates are keyed by axis and name together, so the same name may appear once on X
        // and once on Y.
        var duplicate = _rows.GroupBy(g => (g.Axis, g.Name)).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            MessageBox.Show(this, $"同じ名前の通り芯が 2 本あります：{duplicate.Key.Name}", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var alive = _rows.Select(g => g.Id).ToHashSet();
        // Geometry entries whose id no longer belongs to any remaining grid are dropped.
        foreach (var key in _project.GridGeometries.Keys.Where(k => !alive.Contains(k)).ToList())
            _project.GridGeometries.Remove(key);
        // The working list itself becomes the model's grid list.
        _project.Model.Grids = _rows;
        _project.Dirty = true;
        return true;
    }
}
