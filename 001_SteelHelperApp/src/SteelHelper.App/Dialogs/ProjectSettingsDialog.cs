/*
 * Edits the project's quantity settings on a private clone, spread over five tabs: pickup mode,
 * length, allowance factors, attachment members and validation. The constructor fills each control
 * from the clone and wires UpdateEnabled to the mode and rounding combos. On an OK close, Commit
 * reads and range-checks each field into the clone. Only when every field passes does it swap the
 * clone into the model and mark the project dirty. A failed check cancels the close, so the dialog
 * stays open with the user's input still in place.
 */
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>
/// 物件設定（数量算出の方針・割増率・ダイアの形式）。
/// </summary>
public sealed class ProjectSettingsDialog : DpiAwareForm
{
    private readonly SteelProject _project;
    /// <summary>
    /// A copy from Settings.Clone(), so Cancel or a failed check never alters the live settings.
    /// </summary>
    private readonly ProjectSettings _settings;

    private readonly ComboBox _mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly TextBox _attachmentFactor = new TextBox { Width = 90 };

    // 長さ
    private readonly ComboBox _basis = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly ComboBox _rounding = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly TextBox _roundingUnit = new TextBox { Width = 90 };
    private readonly TextBox _stock = new TextBox { Width = 300 };
    private readonly TextBox _tolerance = new TextBox { Width = 90 };
    private readonly CheckBox _useGrid = new CheckBox { Text = "通り芯間の距離を梁の長さに使う", AutoSize = true };

    // 割増
    private readonly TextBox _shapeFactor = new TextBox { Width = 90 };
    private readonly TextBox _plateFactor = new TextBox { Width = 90 };
    private readonly TextBox _boltFactor = new TextBox { Width = 90 };

    // ダイア
    private readonly ComboBox _diaphragmForm = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly TextBox _rankUp = new TextBox { Width = 90 };
    private readonly TextBox _overhang = new TextBox { Width = 90 };
    private readonly TextBox _ranks = new TextBox { Width = 300 };
    private readonly TextBox _bracket = new TextBox { Width = 90 };

    // 検証
    private readonly TextBox _minLength = new TextBox { Width = 90 };
    private readonly TextBox _maxLength = new TextBox { Width = 90 };

    public ProjectSettingsDialog(SteelProject project)
    {
        _project = project;
        _settings = project.Settings.Clone();

        DialogStyle.Apply(this, "物件設定");

        // Each combo's item order must match its enum's numeric order, because SelectedIndex is
        // cast straight to and from the enum in both directions.
        _mode.Items.AddRange(["本体のみ（概算）", "付帯自動（既定）", "付帯個別入力（詳細）"]);
        _mode.SelectedIndex = (int)_settings.Mode;
        _mode.SelectedIndexChanged += (_, _) => UpdateEnabled();

        _basis.Items.AddRange(["芯々長さ", "製品長さ（柱せい・大梁幅の 1/2 を引く）"]);
        _basis.SelectedIndex = (int)_settings.Basis;

        _rounding.Items.AddRange(["丸めなし（実長。既定）", "mm 単位で切り上げ", "定尺で拾う"]);
        _rounding.SelectedIndex = (int)_settings.Rounding;
        _rounding.SelectedIndexChanged += (_, _) => UpdateEnabled();

        _diaphragmForm.Items.AddRange(["通しダイア", "内ダイア", "外ダイア"]);
        _diaphragmForm.SelectedIndex = (int)_settings.DiaphragmForm;

        foreach (ComboBox combo in new[] { _mode, _basis, _rounding, _diaphragmForm })
            DialogStyle.FitToItems(combo, extra: 34);

        _attachmentFactor.Text = _settings.AttachmentFactor.ToString("0.00");
        _roundingUnit.Text = _settings.RoundingUnit.ToString("0.###");
        // Stock lengths are shown in metres with at most one decimal, so 6.0 appears as "6" and
        // 5.5 as "5.5".
        _stock.Text = string.Join(", ", _settings.StockLengths.Select(s => s.ToString("0.#")));
        _tolerance.Text = _settings.Tolerance.ToString("0.###");
        _useGrid.Checked = _settings.UseGridDistance;

        _shapeFactor.Text = _settings.ShapeFactor.ToString("0.00");
        _plateFactor.Text = _settings.PlateFactor.ToString("0.00");
        _boltFactor.Text = _settings.BoltFactor.ToString("0.00");

        _rankUp.Text = _settings.DiaphragmRankUp.ToString();
        _overhang.Text = _settings.DiaphragmOverhang.ToString("0.###");
        _ranks.Text = string.Join(", ", _settings.PlateRanks);
        _bracket.Text = _settings.BracketLength.ToString("0.###");

        // The beam-length limits are stored in millimetres but edited in metres; Commit multiplies
        // by 1000 on the way back.
        _minLength.Text = (_settings.MinBeamLength / 1000).ToString("0.###");
        _maxLength.Text = (_settings.MaxBeamLength / 1000).ToString("0.###");

        var picking = new FormRows(14, 12);
        picking.Add("モード", _mode);
        picking.Add("付帯割増率（本体のみのとき）", _attachmentFactor);
        picking.AddNote("「本体のみ」では仕口・継手・柱脚を生成せず、本体鋼材重量に割増率を掛けます。集計表には「付帯（割増）」の行を独立して出します。");

        var length = new FormRows(14, 12);
        length.Add("長さの基準", _basis);
        length.AddNote("製品長さは、取り付き先の見付けの 1/2 ずつを両端から引きます（柱に付く端は柱せい、梁に架かる端は受け梁の幅の 1/2）。" +
            Environment.NewLine +
            "芯々長さでは引かず、仕口・継手の板物を別途加算する流儀になります。");
        length.Add("長さの丸め", _rounding);
        length.Add("丸め単位 mm", _roundingUnit);
        length.Add("定尺長さ m", _stock);
        length.Add("接触許容差 mm", _tolerance);
        length.AddSpan(_useGrid);
        length.AddNote("接触許容差は、柱の断面矩形をこの距離だけ膨らませてから梁の端点を判定します（線を柱芯へ正確に引かないずれを吸収するため）。");

        var factors = new FormRows(14, 12);
        factors.Add("形鋼・鋼管・平鋼", _shapeFactor);
        factors.Add("広幅平鋼・鋼板（切板）", _plateFactor);
        factors.Add("ボルト類", _boltFactor);
        factors.AddNote("設計数量は動きません。所要数量を別の列として出します。");

        var attach = new FormRows(14, 12);
        attach.Add("ダイアの形式", _diaphragmForm);
        attach.Add("板厚のランク上げ数", _rankUp);
        attach.Add("はみ出し mm", _overhang);
        attach.Add("板厚ランク表 mm", _ranks);
        attach.Add("ブラケット長さ mm", _bracket);
        attach.AddNote("ブラケット長さは、柱芯から現場継手までの距離です。" +
            Environment.NewLine +
            "大梁は柱にブラケット（仕口）が付き、梁本体はその先端に継がれるので、" +
            Environment.NewLine +
            "継手は梁の両端に 2 か所できます（長さでは増えません）。" +
            Environment.NewLine +
            "柱に付かない端（小梁が大梁・小梁に架かる側）はブラケットが無いので、端そのものになります。");

        var check = new FormRows(14, 12);
        check.Add("梁の長さの下限 m", _minLength);
        check.Add("梁の長さの上限 m", _maxLength);
        check.AddNote("この範囲から外れた梁を、検証（F5）で「長さの異常」として知らせます。");

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(Page("拾い精度", picking));
        tabs.TabPages.Add(Page("長さ", length));
        tabs.TabPages.Add(Page("割増", factors));
        tabs.TabPages.Add(Page("付帯部材", attach));
        tabs.TabPages.Add(Page("検証", check));

        // The window keeps a fixed starting size but can be resized and maximised; tab pages
        // scroll when their rows do not fit.
        AutoSize = false;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = new Size(640, 520);
        MinimumSize = new Size(520, 420);
        Controls.Add(tabs);

        DialogStyle.AddOkCancel(this);

        // The window is fitted to the working area only after the client and minimum sizes are
        // set.
        Dpi.FitToWorkingArea(this);
        // Runs once here so the enabled states match the starting combo selections before any
        // change event fires.
        UpdateEnabled();

        FormClosing += (_, e) =>
        {
            if (DialogResult != DialogResult.OK) return;
            // Setting e.Cancel keeps the window open after a failed Commit, so the user can
            // correct the field the warning names.
            if (!Commit()) e.Cancel = true;
        };
    }

    private static TabPage Page(string text, FormRows rows)
    {
        var page = new TabPage(text) { UseVisualStyleBackColor = true, Padding = new Padding(6, 4, 6, 4) };
        page.Controls.Add(rows.InScrollPanel());
        return page;
    }

    private void UpdateEnabled()
    {
        // Each field is usable only under the choice it belongs to: index 0 of the mode combo is
        // body-only, index 1 of the rounding combo is mm round-up and index 2 is stock lengths.
        _attachmentFactor.Enabled = _mode.SelectedIndex == 0;
        _roundingUnit.Enabled = _rounding.SelectedIndex == 1;
        _stock.Enabled = _rounding.SelectedIndex == 2;
    }

    private bool Commit()
    {
        // Each field that passes is written into the clone straight away, so a later failure
        // leaves earlier fields already changed in it. The model still does not see the clone
        // until the final assignment.
        var settings = _settings;
        settings.Mode = (PickupMode)_mode.SelectedIndex;
        settings.Basis = (LengthBasis)_basis.SelectedIndex;
        settings.Rounding = (LengthRounding)_rounding.SelectedIndex;
        settings.DiaphragmForm = (DiaphragmForm)_diaphragmForm.SelectedIndex;
        settings.UseGridDistance = _useGrid.Checked;

        // Checks run in this order and stop at the first failure. Disabled boxes are range-checked
        // as well, so a value that is out of range in a hidden field still blocks OK.
        if (!Read(_attachmentFactor, "付帯割増率", 0.5, 5.0, v => settings.AttachmentFactor = v)) return false;
        if (!Read(_roundingUnit, "丸め単位", 1, 1000, v => settings.RoundingUnit = v)) return false;
        if (!Read(_tolerance, "接触許容差", 0, 500, v => settings.Tolerance = v)) return false;
        if (!Read(_shapeFactor, "形鋼の割増率", 1.0, 2.0, v => settings.ShapeFactor = v)) return false;
        if (!Read(_plateFactor, "鋼板の割増率", 1.0, 2.0, v => settings.PlateFactor = v)) return false;
        if (!Read(_boltFactor, "ボルトの割増率", 1.0, 2.0, v => settings.BoltFactor = v)) return false;
        if (!Read(_overhang, "はみ出し", 0, 500, v => settings.DiaphragmOverhang = v)) return false;
        if (!Read(_bracket, "ブラケット長さ", 0, 5000, v => settings.BracketLength = v)) return false;
        // For example, 1.5 typed in metres is stored as 1500 mm.
        if (!Read(_minLength, "梁の長さの下限", 0, 100, v => settings.MinBeamLength = v * 1000)) return false;
        if (!Read(_maxLength, "梁の長さの上限", 0, 200, v => settings.MaxBeamLength = v * 1000)) return false;

        // Unlike Read, this warning does not move focus to the box.
        if (!NumberInput.TryParseInt(_rankUp.Text, out var rankUp) || rankUp < 0 || rankUp > 6)
        {
            Warn("板厚のランク上げ数は 0〜6 で入れてください。");
            return false;
        }
        settings.DiaphragmRankUp = rankUp;

        // An empty box gives an empty list, which is rejected here in the same way as unreadable
        // text.
        var stock = ParseNumbers(_stock.Text);
        if (stock == null || stock.Count == 0)
        {
            Warn("定尺長さを読めません。「5.5, 6.0, 6.5」のように入れてください。");
            return false;
        }
        settings.StockLengths = stock;

        var ranks = ParseNumbers(_ranks.Text);
        if (ranks == null || ranks.Count == 0)
        {
            Warn("板厚ランク表を読めません。「9, 12, 16, 19」のように入れてください。");
            return false;
        }
        // Ranks are rounded to whole millimetres and sorted ascending, while duplicates are kept.
        // Math.Round rounds halves to even, so "16, 9, 12.5" becomes 9, 12, 16.
        settings.PlateRanks = ranks.Select(r => (int)Math.Round(r)).OrderBy(r => r).ToList();

        // The clone is handed to the model only after every check passes.
        _project.Model.Settings = settings;
        _project.Dirty = true;
        return true;
    }

    /// <summary>数値欄を読み、範囲を確認する。</summary>
    private bool Read(TextBox box, string label, double min, double max, Action<double> apply)
    {
        // The limits are inclusive: a value equal to min or max is accepted.
        if (!NumberInput.TryParse(box.Text, out var value) || value < min || value > max)
        {
            Warn($"{label}は {min:0.###}〜{max:0.###} の数値で入れてください。");
            box.Focus();
            return false;
        }
        // The setter runs only for a value inside the range.
        apply(value);
        return true;
    }

    private void Warn(string message) =>
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>全角を読んで、カンマ・空白で分けた数の列を返す（壊れていれば null）。</summary>
    private static List<double>? ParseNumbers(string text)
    {
        var values = new List<double>();
        // The text goes through Formula.ToHalfWidth first, so full-width digits, commas and spaces
        // split and parse like ASCII ones.
        var halfWidth = Formula.ToHalfWidth(text);
        // RemoveEmptyEntries lets mixed separators such as ", " or repeated spaces pass, so "5.5,
        // 6.0  6.5" gives 5.5, 6, 6.5.
        foreach (var token in halfWidth.Split([',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            // A single unreadable, zero or negative token rejects the whole list, rather than
            // being skipped.
            if (!NumberInput.TryParse(token, out var value) || value <= 0) return null;
            values.Add(value);
        }
        return values;
    }
}
