/*
 * Lets the user edit the project's master tables in five tabs: steel grades with unit prices,
 * splice types, column base types, diaphragm types, and steel sections. Grades, splice, base and
 * diaphragm types are edited as clones, and user-added sections are kept in a new list, so nothing
 * reaches the model until Commit. Each grid is filled from its list, and the Pull methods copy
 * cell text back into the objects by row index. Grid rows and list entries must therefore stay
 * aligned one to one, which is why the add, remove and plate-edit handlers pull before changing a
 * list. Closing with OK runs Commit, which validates the grades, swaps every list into the model
 * and drops references to splice or base types that no longer exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>
/// マスタの編集: 材質（単価）・継手タイプ・柱脚タイプ・ダイアフラム・鋼材断面（同梱＋自分が追加した分）。
/// </summary>
public sealed class MastersDialog : DpiAwareForm
{
    /// <summary>
    /// Owner of the model that Commit writes into; it also supplies the built-in sections and the
    /// lookups used during import.
    /// </summary>
    private readonly Project.SteelProject _project;
    private readonly List<SteelGrade> _gradeRows;
    private readonly List<SpliceType> _spliceRows;
    private readonly List<BaseType> _baseRows;
    private readonly List<DiaphragmType> _diaphragmRows;
    /// <summary>
    /// Only the non-built-in sections, held in a new list. Import and remove change this list, and
    /// Commit merges it back after the built-in ones.
    /// </summary>
    private readonly List<Section> _userSections;

    /// <summary>
    /// A display-only grid; sections are never edited cell by cell, only imported or removed.
    /// </summary>
    private readonly DataGridView _sections = DialogStyle.Grid(320);
    private readonly ComboBox _shapeFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    /// <summary>
    /// The grade, splice, base and diaphragm grids map row i to entry i of the matching working
    /// list.
    /// </summary>
    private readonly MasterGrid _grades = DialogStyle.Grid(320);
    private readonly MasterGrid _splices = DialogStyle.Grid(320);
    private readonly MasterGrid _bases = DialogStyle.Grid(320);
    private readonly MasterGrid _diaphragms = DialogStyle.Grid(320);

    public MastersDialog(Project.SteelProject project)
    {
        _project = project;
        var m = project.Model;
        // 写しを編集し、OK（Commit）で入れ替える。キャンセルなら物件は元のまま
        _gradeRows = m.Grades.Select(g => g.Clone()).ToList();
        _spliceRows = m.SpliceTypes.Select(s => s.Clone()).ToList();
        _baseRows = m.BaseTypes.Select(b => b.Clone()).ToList();
        _diaphragmRows = m.DiaphragmTypes.Select(d => d.Clone()).ToList();
        _userSections = m.Sections.Where(s => !s.Builtin).ToList();

        DialogStyle.Apply(this, "マスタ", true);
        ClientSize = new Size(1060, 620);

        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 5) };
        tabs.TabPages.Add(SectionsTab());
        tabs.TabPages.Add(GradesTab());
        tabs.TabPages.Add(SplicesTab());
        tabs.TabPages.Add(BasesTab());
        tabs.TabPages.Add(DiaphragmsTab());

        var wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 6, 8, 4) };
        wrap.Controls.Add(tabs);
        Controls.Add(wrap);

        DialogStyle.AddOkCancel(this);
        // Commit runs only when OK closed the dialog. If it rejects the data, the close is
        // cancelled so the user can fix the rows while every edit is still in place.
        FormClosing += (_, e) =>
        {
            if (DialogResult != DialogResult.OK) return;
            if (!Commit()) e.Cancel = true;
        };
    }

    // ------------------------------------------------------------ 鋼材断面

    private TabPage SectionsTab()
    {
        var page = new TabPage("鋼材断面") { Padding = new Padding(8) };
        // Read-only and without an add row, so each grid row is a section shown for viewing, with
        // the Section object stored in its Tag.
        _sections.ReadOnly = true;
        _sections.AllowUserToAddRows = false;
        _sections.Columns.AddRange(DialogStyle.Text("呼称", 150), DialogStyle.Text("形状", 90),
            DialogStyle.Number("せい A", 60), DialogStyle.Number("幅 B", 60), DialogStyle.Number("t1", 50), DialogStyle.Number("t2", 50),
            DialogStyle.Number("断面積 cm2", 80), DialogStyle.Number("単位質量 kg/m", 90), DialogStyle.Number("表面積 m2/m", 90),
            DialogStyle.Number("耐火被覆 m2/m", 90), DialogStyle.Text("鋼材区分", 90), DialogStyle.Text("出所", 70));

        // Index 0 means all shapes, and index k maps to Enum.GetValues<SectionShape>()[k - 1].
        // FillSections depends on this exact order.
        _shapeFilter.Items.Add("すべて");
        foreach (SectionShape shape in Enum.GetValues<SectionShape>())
            _shapeFilter.Items.Add(ShapeName(shape));
        _shapeFilter.SelectedIndex = 0;
        _shapeFilter.SelectedIndexChanged += (_, _) => FillSections();

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false, AutoSize = false };
        bar.Controls.Add(new Label { Text = "形状", AutoSize = true, Margin = new Padding(2, 8, 6, 0) });
        bar.Controls.Add(_shapeFilter);

        var add = new Button { Text = "CSV から取込...", Width = 130 };
        add.Click += (_, _) => ImportCsv();
        var write = new Button { Text = "CSV へ書き出し...", Width = 140 };
        write.Click += (_, _) => ExportCsv();
        var remove = new Button { Text = "追加した断面を削除", Width = 150 };
        remove.Click += (_, _) => RemoveUserSection();
        bar.Controls.Add(add);
        bar.Controls.Add(write);
        bar.Controls.Add(remove);

        var note = new Label
        {
            Text = "同梱の断面は表示のみです（規格値を書き換えられると帳票の重量が静かにずれるため）。手持ちの断面性能表は CSV で足せます。",
            Dock = DockStyle.Bottom, AutoSize = false, Height = 34, ForeColor = SystemColors.GrayText, Padding = new Padding(2, 6, 2, 2)
        };

        // The Fill-docked grid is added before the bottom note and the top bar, so the docked
        // strips keep their height and the grid takes the remaining space.
        page.Controls.Add(_sections);
        page.Controls.Add(note);
        page.Controls.Add(bar);
        FillSections();
        return page;
    }

    private void FillSections()
    {
        // Built-in sections come from the model, and user sections come from the working list, so
        // imports and removals show before Commit.
        IEnumerable<Section> rows = _project.Model.Sections.Where(s => s.Builtin).Concat(_userSections);
        if (_shapeFilter.SelectedIndex > 0)
        {
            var shape = Enum.GetValues<SectionShape>()[_shapeFilter.SelectedIndex - 1];
            rows = rows.Where(s => s.Shape == shape);
        }
        _sections.Rows.Clear();
        // Sorted by shape, then A, B and t1. For example, two H sections with A=200 sort by B, and
        // a tie on B is broken by t1.
        foreach (Section s in rows.OrderBy(s => s.Shape).ThenBy(s => s.A).ThenBy(s => s.B).ThenBy(s => s.T1))
        {
            // An area of zero or less is shown as a blank cell, not as 0.00.
            int i = _sections.Rows.Add(s.Name, ShapeName(s.Shape), s.A.ToString("0.#"), s.B.ToString("0.#"),
                s.T1.ToString("0.#"), s.T2.ToString("0.#"),
                s.AreaCm2 > 0 ? s.AreaCm2.ToString("0.00") : "", s.MassPerMeter.ToString("0.00"),
                s.SurfacePerMeter.ToString("0.000"), s.FireproofPerMeter.ToString("0.000"),
                CategoryName(s.Category), s.Builtin ? "同梱" : "追加");
            // RemoveUserSection reads the section back from this Tag, so removal is unaffected by
            // the filter or the sort order.
            _sections.Rows[i].Tag = s;
            // User-added rows get a light blue background to set them apart from the bundled ones.
            if (!s.Builtin) _sections.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(238, 246, 255);
        }
    }

    /// <summary>
    /// Any value not listed, deck or otherwise, falls back to the deck label. ParseShape matches
    /// this text on import, so exported names read back as the same shape.
    /// </summary>
    internal static string ShapeName(SectionShape shape) => shape switch
    {
        SectionShape.H => "H形鋼",
        SectionShape.SquareTube => "角形鋼管",
        SectionShape.RoundTube => "円形鋼管",
        SectionShape.Channel => "溝形鋼",
        SectionShape.Angle => "山形鋼",
        SectionShape.Tee => "CT鋼",
        SectionShape.Flat => "平鋼",
        SectionShape.Plate => "鋼板",
        SectionShape.LipChannel => "リップ溝形鋼",
        _ => "デッキ",
    };

    /// <summary>
    /// Anything other than Plate or Bolt is shown as a shape. ImportCsv tests for the substrings 鋼板
    /// and ボルト, so exported labels import as the same category.
    /// </summary>
    internal static string CategoryName(SteelCategory category) => category switch
    {
        SteelCategory.Plate => "鋼板(3%)",
        SteelCategory.Bolt => "ボルト(4%)",
        _ => "形鋼(5%)",
    };

    /// <summary>
    /// Acts on the current row's Tag. Only the working list changes, and the model loses the
    /// section only when Commit runs.
    /// </summary>
    private void RemoveUserSection()
    {
        if (_sections.CurrentRow?.Tag is not Section s) return;
        if (s.Builtin)
        {
            MessageBox.Show(this, "同梱の断面は削除できません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _userSections.Remove(s);
        FillSections();
    }

    /// <summary>「呼称／形状／A／B／t1／t2／単位質量kg/m／表面積m2/m／耐火被覆m2/m／断面積cm2／鋼材区分」の（列名あり）CSV。</summary>
    private void ImportCsv()
    {
        using var dialog = new OpenFileDialog { Title = "断面マスタの取込", Filter = "CSV ファイル (*.csv)|*.csv|すべてのファイル (*.*)|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        int added = 0, skipped = 0;
        try
        {
            // The file is read whole as UTF-8, and the first line is always dropped as the header.
            // Blank lines are ignored and are not counted as skipped.
            foreach (string line in File.ReadAllLines(dialog.FileName, Encoding.UTF8).Skip(1))   // 1 行目は見出し
            {
                if (line.Trim().Length == 0) continue;
                // Cells are split on every comma, with no quote handling.
                string[] cells = line.Split(',');
                // Seven cells are the minimum: name, shape, A, B, t1, t2 and mass per meter. A row
                // with fewer cells or a blank name counts as skipped.
                if (cells.Length < 7 || cells[0].Trim().Length == 0) { skipped++; continue; }
                string name = cells[0].Trim();
                // A name that matches a built-in section, or one already in the working list, is
                // skipped. This includes a name added earlier in the same file, so the first
                // occurrence wins.
                if (_project.Model.SectionByName(name) is { Builtin: true } || _userSections.Any(s => s.Name == name)) { skipped++; continue; }
                // Columns 8 to 11 are optional. Surface, fireproofing and area default to 0, and
                // the category defaults to Shape.
                var section = new Section
                {
                    Name = name,
                    Shape = ParseShape(cells[1]),
                    A = NumberInput.Value(cells[2]),
                    B = NumberInput.Value(cells[3]),
                    T1 = NumberInput.Value(cells[4]),
                    T2 = NumberInput.Value(cells[5]),
                    MassPerMeter = NumberInput.Value(cells[6]),
                    SurfacePerMeter = cells.Length > 7 ? NumberInput.Value(cells[7]) : 0,
                    FireproofPerMeter = cells.Length > 8 ? NumberInput.Value(cells[8]) : 0,
                    AreaCm2 = cells.Length > 9 ? NumberInput.Value(cells[9]) : 0,
                    Category = cells.Length > 10 && cells[10].Contains("鋼板") ? SteelCategory.Plate
                        : cells.Length > 10 && cells[10].Contains("ボルト") ? SteelCategory.Bolt : SteelCategory.Shape,
                };
                // When the mass is missing or not positive, it is derived from the area. For
                // example, AreaCm2 = 10 gives MassPerMeter = 10 × SectionLibrary.MassFactor.
                if (section.MassPerMeter <= 0 && section.AreaCm2 > 0) section.MassPerMeter = section.AreaCm2 * SectionLibrary.MassFactor;
                // A section that still has no positive mass is rejected, because its weight could
                // not be computed.
                if (section.MassPerMeter <= 0) { skipped++; continue; }
                _userSections.Add(section);
                added++;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "読み込めません: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        FillSections();
        MessageBox.Show(this, $"{added} 件を取り込みました（{skipped} 件は読み飛ばしました）。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Accepts either the Japanese display name or the enum name in any letter case. Unrecognised
    /// text becomes H rather than failing the row.
    /// </summary>
    private static SectionShape ParseShape(string text)
    {
        text = text.Trim();
        foreach (SectionShape s in Enum.GetValues<SectionShape>())
            if (ShapeName(s) == text || s.ToString().Equals(text, StringComparison.OrdinalIgnoreCase)) return s;
        return SectionShape.H;
    }

    /// <summary>
    /// Writes every built-in and working user section, whatever the shape filter is set to. The
    /// column order matches what ImportCsv reads, so a written file can be imported again, although
    /// its built-in names will be skipped as duplicates.
    /// </summary>
    private void ExportCsv()
    {
        using var dialog = new SaveFileDialog { Title = "断面マスタの書き出し", Filter = "CSV ファイル (*.csv)|*.csv", DefaultExt = "csv", FileName = "鋼材断面マスタ.csv" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var lines = new StringBuilder();
        lines.AppendLine("呼称,形状,A,B,t1,t2,単位質量kg/m,表面積m2/m,耐火被覆m2/m,断面積cm2,鋼材区分");
        foreach (Section s in _project.Model.Sections.Where(s => s.Builtin).Concat(_userSections))
            lines.AppendLine($"{s.Name},{ShapeName(s.Shape)},{s.A:0.###},{s.B:0.###},{s.T1:0.###},{s.T2:0.###},{s.MassPerMeter:0.####},{s.SurfacePerMeter:0.####},{s.FireproofPerMeter:0.####},{s.AreaCm2:0.###},{CategoryName(s.Category)}");
        // The UTF-8 encoding is written with a byte order mark. A write failure only shows a
        // warning and leaves the dialog open.
        try { File.WriteAllText(dialog.FileName, lines.ToString(), new UTF8Encoding(true)); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "書き出せません: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ------------------------------------------------------------ 材質

    private TabPage GradesTab()
    {
        var page = new TabPage("材質") { Padding = new Padding(8) };
        _grades.Columns.AddRange(DialogStyle.Text("名称", 120), DialogStyle.Number("単価 円/t", 110), DialogStyle.Text("メモ", 220));

        var add = new Button { Text = "追加", Width = 80 };
        // Pulls the current cell text first so unsaved edits are not lost. It then appends both a
        // grid row and a blank grade, keeping the two lists at the same length.
        add.Click += (_, _) =>
        {
            PullGrades();
            _grades.Rows.Add("", "0", "");
            _gradeRows.Add(new SteelGrade { Name = "" });
        };
        var remove = new Button { Text = "削除", Width = 80 };
        remove.Click += (_, _) =>
        {
            PullGrades();
            // The index check covers a current row that has no matching grade object. The object
            // and its grid row are removed together to keep the alignment.
            if (_grades.CurrentRow is { } row && row.Index < _gradeRows.Count)
            {
                _gradeRows.RemoveAt(row.Index);
                _grades.Rows.RemoveAt(row.Index);
            }
        };

        foreach (SteelGrade g in _gradeRows)
            _grades.Rows.Add(g.Name, g.UnitPrice.ToString("0"), g.Memo);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, WrapContents = false };
        bar.Controls.Add(add);
        bar.Controls.Add(remove);
        page.Controls.Add(_grades);
        page.Controls.Add(bar);
        return page;
    }

    /// <summary>
    /// Copies name, unit price and memo back by index, over the shorter of the two lists. A missing
    /// cell value becomes an empty string.
    /// </summary>
    private void PullGrades()
    {
        for (int i = 0; i < _gradeRows.Count && i < _grades.Rows.Count; i++)
        {
            DataGridViewRow row = _grades.Rows[i];
            _gradeRows[i].Name = row.Cells[0].Value?.ToString() ?? "";
            _gradeRows[i].UnitPrice = NumberInput.Value(row.Cells[1].Value?.ToString());
            _gradeRows[i].Memo = row.Cells[2].Value?.ToString() ?? "";
        }
    }

    // ------------------------------------------------------------ 継手タイプ

    private TabPage SplicesTab()
    {
        var page = new TabPage("継手タイプ") { Padding = new Padding(8) };
        var joint = DialogStyle.Combo("接合区分", 80); joint.Items.AddRange(["剛", "ピン"]);
        var bolt = DialogStyle.Combo("ボルト種別", 90); bolt.Items.AddRange(["S10T", "F10T"]);
        _splices.Columns.AddRange(DialogStyle.Text("名称", 160), joint, bolt, DialogStyle.Number("径 M", 60),
            DialogStyle.Number("フランジ本数", 90), DialogStyle.Number("ウェブ本数", 90),
            DialogStyle.Text("板の構成（クリックで編集）", 260), DialogStyle.Number("1 か所の重量 kg", 100));
        // Column 6 (plates) is edited only through the dialog opened by a click. Column 7 (weight)
        // is computed from the plates and is never typed in.
        _splices.Columns[6].ReadOnly = true;
        _splices.Columns[7].ReadOnly = true;
        _splices.Columns[7].DefaultCellStyle.BackColor = SystemColors.Control;
        // Row -1 is the header, so header clicks are ignored.
        _splices.CellClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == 6) EditPlates(e.RowIndex);
        };
        // Pulling after each edit also rewrites the weight cell, so the displayed weight follows
        // the row.
        _splices.CellEndEdit += (_, _) => PullSplices();
        FillSplices();

        var add = new Button { Text = "追加", Width = 80 };
        add.Click += (_, _) =>
        {
            PullSplices();
            _spliceRows.Add(new SpliceType { Name = "新しい継手" });
            FillSplices();
        };
        var remove = new Button { Text = "削除", Width = 80 };
        remove.Click += (_, _) =>
        {
            PullSplices();
            if (_splices.CurrentRow is { } row && row.Index < _spliceRows.Count)
            {
                _spliceRows.RemoveAt(row.Index);
                FillSplices();
            }
        };

        var note = new Label
        {
            Text = "同梱の標準継手は、断面寸法から等強度で作った目安です（ファブの標準表がある場合はここで直してください）。"
                + "板の欄をクリックすると SPL の板厚・寸法・枚数を編集できます。",
            Dock = DockStyle.Bottom, AutoSize = false, Height = 34, ForeColor = SystemColors.GrayText, Padding = new Padding(2, 6, 2, 2)
        };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, WrapContents = false };
        bar.Controls.Add(add);
        bar.Controls.Add(remove);
        page.Controls.Add(_splices);
        page.Controls.Add(bar);
        page.Controls.Add(note);
        return page;
    }

    private void FillSplices()
    {
        _splices.Rows.Clear();
        foreach (SpliceType s in _spliceRows)
            _splices.Rows.Add(s.Name, s.Joint == JointClass.Rigid ? "剛" : "ピン", s.Bolt.ToString(),
                s.BoltDiameter.ToString(), s.FlangeBolts.ToString(), s.WebBolts.ToString(),
                PlateSummary(s.Plates), s.PlateWeight.ToString("0.0"));
        if (_splices.IsCurrentCellInEditMode) _splices.RefreshEdit(); // 作り直した表の編集中の欄は今の値から始める
    }

    /// <summary>
    /// Example: one plate named FL, 9 thick, 100 wide, 400 long, count 2, gives "FL PL-9x100x400
    /// x2". Several plates are joined with ／, and no plates gives （なし）.
    /// </summary>
    internal static string PlateSummary(IReadOnlyList<PlateSpec> plates)
        => plates.Count == 0 ? "（なし）" : string.Join("／", plates.Select(p => $"{p.Name} PL-{p.Thickness:0.#}x{p.Width:0}x{p.Length:0} x{p.Count}"));

    /// <summary>
    /// Any combo text other than ピン is treated as rigid, and any text other than F10T as S10T.
    /// Integer cells overwrite the object only when they parse and are in range (diameter above 0,
    /// bolt counts 0 or more), so bad input keeps the previous value.
    /// </summary>
    private void PullSplices()
    {
        for (int i = 0; i < _spliceRows.Count && i < _splices.Rows.Count; i++)
        {
            DataGridViewRow row = _splices.Rows[i];
            SpliceType s = _spliceRows[i];
            s.Name = row.Cells[0].Value?.ToString() ?? "";
            s.Joint = row.Cells[1].Value?.ToString() == "ピン" ? JointClass.Pin : JointClass.Rigid;
            s.Bolt = row.Cells[2].Value?.ToString() == "F10T" ? BoltKind.F10T : BoltKind.S10T;
            if (NumberInput.TryParseInt(row.Cells[3].Value?.ToString(), out int d) && d > 0) s.BoltDiameter = d;
            if (NumberInput.TryParseInt(row.Cells[4].Value?.ToString(), out int f) && f >= 0) s.FlangeBolts = f;
            if (NumberInput.TryParseInt(row.Cells[5].Value?.ToString(), out int w) && w >= 0) s.WebBolts = w;
            // The weight cell is refreshed from the object after the pull, because it is read-only
            // and cannot change through editing.
            row.Cells[7].Value = s.PlateWeight.ToString("0.0");
        }
    }

    /// <summary>
    /// Pulls first so edits to other cells survive, and returns if the clicked row has no splice
    /// object. On OK the plate list is replaced by the dialog's result, and only the two affected
    /// cells are updated, not the whole grid.
    /// </summary>
    private void EditPlates(int index)
    {
        PullSplices();
        if (index >= _spliceRows.Count) return;
        using var dialog = new PlatesDialog(_spliceRows[index].Plates, _project.Model);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _spliceRows[index].Plates = dialog.Plates;
        _splices.Rows[index].Cells[6].Value = PlateSummary(_spliceRows[index].Plates);
        _splices.Rows[index].Cells[7].Value = _spliceRows[index].PlateWeight.ToString("0.0");
    }

    private TabPage BasesTab()
    {
        var page = new TabPage("柱脚タイプ") { Padding = new Padding(8) };
        var form = DialogStyle.Combo("形式", 80); form.Items.AddRange(["露出型", "根巻き", "埋込み"]);
        var anchor = DialogStyle.Combo("アンカー種別", 100); anchor.Items.AddRange(["ABR400", "ABM400"]);
        _bases.Columns.AddRange(DialogStyle.Text("名称", 120), form,
            DialogStyle.Number("BPL 板厚", 70), DialogStyle.Number("BPL 幅", 70), DialogStyle.Number("BPL 長さ", 70),
            DialogStyle.Number("リブ 板厚", 70), DialogStyle.Number("リブ 幅", 70), DialogStyle.Number("リブ 長さ", 70), DialogStyle.Number("リブ 枚数", 70),
            anchor, DialogStyle.Number("径 M", 55), DialogStyle.Number("本数", 55), DialogStyle.Number("長さ", 60),
            DialogStyle.Number("モルタル厚", 80), DialogStyle.Number("重量 kg", 80));
        // Column 14 holds the computed plate weight and is read-only.
        _bases.Columns[14].ReadOnly = true;
        _bases.Columns[14].DefaultCellStyle.BackColor = SystemColors.Control;
        // PullBases does not touch the weight column, so UpdateBaseWeights runs after it to show
        // weights from the values just pulled.
        _bases.CellEndEdit += (_, _) => { PullBases(); UpdateBaseWeights(); };
        FillBases();

        var add = new Button { Text = "追加", Width = 80 };
        add.Click += (_, _) =>
        {
            PullBases();
            _baseRows.Add(new BaseType { Name = "新しい柱脚" });
            FillBases();
        };
        var remove = new Button { Text = "削除", Width = 80 };
        remove.Click += (_, _) =>
        {
            PullBases();
            if (_bases.CurrentRow is { } row && row.Index < _baseRows.Count)
            {
                _baseRows.RemoveAt(row.Index);
                FillBases();
            }
        };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, WrapContents = false };
        bar.Controls.Add(add);
        bar.Controls.Add(remove);
        page.Controls.Add(_bases);
        page.Controls.Add(bar);
        return page;
    }

    /// <summary>
    /// Combo text is mapped from the enum values, with anything other than Exposed or Wrapped shown
    /// as embedded. The weight column is filled from PlateWeight.
    /// </summary>
    private void FillBases()
    {
        _bases.Rows.Clear();
        foreach (BaseType b in _baseRows)
            _bases.Rows.Add(b.Name, b.Form == BaseForm.Exposed ? "露出型" : b.Form == BaseForm.Wrapped ? "根巻き" : "埋込み",
                b.BasePlate.Thickness.ToString("0.#"), b.BasePlate.Width.ToString("0"), b.BasePlate.Length.ToString("0"),
                b.RibPlate.Thickness.ToString("0.#"), b.RibPlate.Width.ToString("0"), b.RibPlate.Length.ToString("0"), b.RibPlate.Count.ToString(),
                b.Anchor.ToString(), b.AnchorDiameter.ToString(), b.AnchorCount.ToString(), b.AnchorLength.ToString("0"),
                b.MortarThickness.ToString("0"), b.PlateWeight.ToString("0.0"));
        if (_bases.IsCurrentCellInEditMode) _bases.RefreshEdit();
    }

    private void UpdateBaseWeights()
    {
        for (int i = 0; i < _baseRows.Count && i < _bases.Rows.Count; i++)
            _bases.Rows[i].Cells[14].Value = _baseRows[i].PlateWeight.ToString("0.0");
    }

    /// <summary>
    /// Decimal cells always overwrite the object, with whatever NumberInput.Value returns for bad
    /// text. Integer cells (rib count, anchor diameter, anchor count) change only when they parse
    /// and are in range. Unknown form text means exposed, and anchor text other than ABM400 means
    /// ABR400.
    /// </summary>
    private void PullBases()
    {
        for (int i = 0; i < _baseRows.Count && i < _bases.Rows.Count; i++)
        {
            DataGridViewRow row = _bases.Rows[i];
            BaseType b = _baseRows[i];
            b.Name = row.Cells[0].Value?.ToString() ?? "";
            b.Form = row.Cells[1].Value?.ToString() switch { "根巻き" => BaseForm.Wrapped, "埋込み" => BaseForm.Embedded, _ => BaseForm.Exposed };
            b.BasePlate.Thickness = NumberInput.Value(row.Cells[2].Value?.ToString());
            b.BasePlate.Width = NumberInput.Value(row.Cells[3].Value?.ToString());
            b.BasePlate.Length = NumberInput.Value(row.Cells[4].Value?.ToString());
            b.RibPlate.Thickness = NumberInput.Value(row.Cells[5].Value?.ToString());
            b.RibPlate.Width = NumberInput.Value(row.Cells[6].Value?.ToString());
            b.RibPlate.Length = NumberInput.Value(row.Cells[7].Value?.ToString());
            if (NumberInput.TryParseInt(row.Cells[8].Value?.ToString(), out int ribCount) && ribCount >= 0) b.RibPlate.Count = ribCount;
            b.Anchor = row.Cells[9].Value?.ToString() == "ABM400" ? AnchorKind.ABM400 : AnchorKind.ABR400;
            if (NumberInput.TryParseInt(row.Cells[10].Value?.ToString(), out int anchorDia) && anchorDia > 0) b.AnchorDiameter = anchorDia;
            if (NumberInput.TryParseInt(row.Cells[11].Value?.ToString(), out int anchorCount) && anchorCount >= 0) b.AnchorCount = anchorCount;
            b.AnchorLength = NumberInput.Value(row.Cells[12].Value?.ToString());
            b.MortarThickness = NumberInput.Value(row.Cells[13].Value?.ToString());
        }
    }

    /// <summary>
    /// No add or remove buttons, so the rows stay the existing diaphragm types in their original
    /// order.
    /// </summary>
    private TabPage DiaphragmsTab()
    {
        var page = new TabPage("ダイアフラム") { Padding = new Padding(8) };
        var form = DialogStyle.Combo("形式", 110); form.Items.AddRange(["通しダイア", "内ダイア", "外ダイア"]);
        _diaphragms.Columns.AddRange(DialogStyle.Text("名称", 140), form,
            DialogStyle.Number("ランク上げ数", 100), DialogStyle.Number("はみ出し mm", 100));
        _diaphragms.CellEndEdit += (_, _) => PullDiaphragms();
        foreach (DiaphragmType d in _diaphragmRows)
            _diaphragms.Rows.Add(d.Name, d.Form == DiaphragmForm.Through ? "通しダイア" : d.Form == DiaphragmForm.Inner ? "内ダイア" : "外ダイア",
                d.RankUp.ToString(), d.Overhang.ToString("0"));

        var note = new Label
        {
            Text = "板厚は「取り付く梁の最大フランジ厚を、板厚ランク表でこの段数だけ上げた値」で決まります（板厚ランク表は物件設定にあります）。",
            Dock = DockStyle.Bottom, AutoSize = false, Height = 34, ForeColor = SystemColors.GrayText, Padding = new Padding(2, 6, 2, 2)
        };
        page.Controls.Add(_diaphragms);
        page.Controls.Add(note);
        return page;
    }

    /// <summary>
    /// Form text other than 内ダイア or 外ダイア becomes through. A rank that fails to parse or is negative
    /// keeps its old value.
    /// </summary>
    private void PullDiaphragms()
    {
        for (int i = 0; i < _diaphragmRows.Count && i < _diaphragms.Rows.Count; i++)
        {
            DataGridViewRow row = _diaphragms.Rows[i];
            DiaphragmType d = _diaphragmRows[i];
            d.Name = row.Cells[0].Value?.ToString() ?? "";
            d.Form = row.Cells[1].Value?.ToString() switch { "内ダイア" => DiaphragmForm.Inner, "外ダイア" => DiaphragmForm.Outer, _ => DiaphragmForm.Through };
            if (NumberInput.TryParseInt(row.Cells[2].Value?.ToString(), out int rank) && rank >= 0) d.RankUp = rank;
            d.Overhang = NumberInput.Value(row.Cells[3].Value?.ToString());
        }
    }

    // ------------------------------------------------------------ 確定

    private bool Commit()
    {
        PullGrades(); PullSplices(); PullBases(); PullDiaphragms();
        if (_gradeRows.Any(g => g.Name.Trim().Length == 0))
        {
            MessageBox.Show(this, "名称が空の材質があります。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        var m = _project.Model;
        m.Grades = _gradeRows;
        m.SpliceTypes = _spliceRows;
        m.BaseTypes = _baseRows;
        m.DiaphragmTypes = _diaphragmRows;
        // Rebuilt as the model's built-in sections followed by the working user list, so imports
        // and removals take effect here.
        m.Sections = m.Sections.Where(s => s.Builtin).Concat(_userSections).ToList();
        // 消えた継手／柱脚を指している部材・標準表は外す
        var spliceIds = _spliceRows.Select(s => s.Id).ToHashSet();
        var baseIds = _baseRows.Select(b => b.Id).ToHashSet();
        foreach (MemberMark mark in m.Marks)
        {
            if (mark.SpliceTypeId is { } sid && !spliceIds.Contains(sid)) mark.SpliceTypeId = null;
            if (mark.BaseTypeId is { } bid && !baseIds.Contains(bid)) mark.BaseTypeId = null;
        }
        // A standard-table entry is removed only when neither its rigid nor its pin splice type
        // survives. An entry with one remaining type is kept unchanged.
        m.StandardSplices.RemoveAll(s => !spliceIds.Contains(s.RigidTypeId) && !spliceIds.Contains(s.PinTypeId));
        m.InvalidateLookups();
        // Marking the project dirty happens only after a successful commit.
        _project.Dirty = true;
        return true;
    }
}
