using SteelHelper.App.Dialogs;
using SteelHelper.Quantity;

namespace SteelHelper.App;

/// <summary>
/// 通り芯の登録ダイアログ。
///
/// 方向・名称・建物座標（mm）を持つ 1 本を足す。座標は、
/// 「ほかの通り芯から何 mm」か「建物座標を直に」かの二通りで入れる。
/// 図面から測った値があれば、入力とのずれを知らせる。
/// </summary>
internal sealed class GridInputDialog : DpiAwareForm
{
    private readonly SteelModel _model;
    private readonly double? _measuredCoordinate;
    private readonly Func<Grid, double?>? _measuredDistance;
    private const double MeasureTolerance = 50.0;

    public GridAxis Axis =>
        _axis.SelectedIndex == 0 ? GridAxis.X : GridAxis.Y;

    public string GridName => _name.Text.Trim();

    /// <summary>確定した建物座標。</summary>
    public double Coordinate
    {
        get
        {
            if (_byBase.Checked && BaseGrid is { } g)
                return g.Coordinate + NumberInput.Value(_distance.Text);
            return NumberInput.Value(_coordinate.Text);
        }
    }

    private Grid? BaseGrid => _base.SelectedItem as Grid;

    private readonly ComboBox _axis = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 200,
    };
    private readonly TextBox _name = new() { Width = 200 };
    private readonly RadioButton _byBase = new()
    {
        Text = "ほかの通り芯からの距離で入れる", AutoSize = true,
    };
    private readonly RadioButton _byCoordinate = new()
    {
        Text = "座標を直接入れる", AutoSize = true,
    };
    private readonly ComboBox _base = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 200,
    };
    private readonly TextBox _distance = new() { Width = 200, Text = "6000" };
    private readonly TextBox _coordinate = new() { Width = 200, Text = "0" };
    private readonly Label _preview = new()
    {
        AutoSize = true, ForeColor = Color.FromArgb(0, 96, 210), MaximumSize = new Size(420, 0),
    };

    public GridInputDialog(SteelModel model, GridAxis axis, string suggestedName,
        double? measuredCoordinate = null, Func<Grid, double?>? measuredDistance = null)
    {
        _model = model;
        _measuredCoordinate = measuredCoordinate;
        _measuredDistance = measuredDistance;

        DialogStyle.Apply(this, "通り芯の登録");
        _axis.Items.AddRange(["X（縦の通り）", "Y（横の通り）"]);
        _axis.SelectedIndex = axis == GridAxis.Y ? 1 : 0;
        _name.Text = suggestedName;
        _base.DisplayMember = "Name";

        var rows = new FormRows();
        rows.Add("方向", _axis);
        rows.Add("名称", _name);
        rows.AddHeading("位置の決め方");
        rows.AddSpan(_byBase);
        rows.Add("　基準にする通り芯", _base);
        rows.Add("　そこからの距離 mm", _distance);
        rows.AddSpan(_byCoordinate);
        rows.Add("　建物座標 mm", _coordinate);
        rows.AddSpan(_preview);
        rows.AddNote(
            "建物座標は、この物件の中だけで通じる座標です。どこを 0 にするかは決まっていません。"
            + Environment.NewLine
            + "1 本目は「座標を直接入れる」で 0 のままにしておき、2 本目からは「基準にする通り芯からの距離」で入れると、"
            + Environment.NewLine
            + "図面に書いてある寸法をそのまま打てます。"
            + Environment.NewLine + Environment.NewLine
            + "2 方向ぶん登録すると、ページの位置合わせが自動で作られます。");
        Controls.Add(rows.Panel);

        DialogStyle.AddOkCancel(this);

        _axis.SelectedIndexChanged += (_, _) => { FillBases(); FillMeasured(); UpdateState(); };
        _byBase.CheckedChanged += (_, _) => UpdateState();
        _byCoordinate.CheckedChanged += (_, _) => UpdateState();
        _base.SelectedIndexChanged += (_, _) => { FillMeasured(); UpdateState(); };
        _distance.TextChanged += (_, _) => UpdateState();
        _coordinate.TextChanged += (_, _) => UpdateState();

        FillBases();
        _byBase.Checked = _base.Items.Count > 0;
        _byCoordinate.Checked = _base.Items.Count == 0;
        FillMeasured();
        UpdateState();

        FormClosing += (_, e) =>
        {
            if (DialogResult != DialogResult.OK || GridName.Length > 0) return;
            MessageBox.Show(this, "名称を入れてください。", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            e.Cancel = true;
        };
    }

    /// <summary>基準候補は、登録ずみの同方向の通り芯だけ。</summary>
    private void FillBases()
    {
        Grid[] grids = _model.Grids.Where(g => g.Axis == Axis)
            .OrderBy(g => g.Coordinate).ToArray();
        _base.Items.Clear();
        _base.Items.AddRange(grids);
        if (grids.Length > 0) _base.SelectedIndex = grids.Length - 1;
        _byBase.Enabled = grids.Length > 0;
        if (grids.Length == 0) _byCoordinate.Checked = true;
    }

    /// <summary>
    /// 図面から測った値があるときは、それを優先して出す（手入力の手間を省く）。
    /// </summary>
    private void FillMeasured()
    {
        if (_measuredDistance is not null && BaseGrid is { } g
            && _measuredDistance(g) is { } d)
        {
            _distance.Text = d.ToString("0.#");
        }
        if (_measuredCoordinate is { } c) _coordinate.Text = c.ToString("0.#");
    }

    private void UpdateState()
    {
        bool byBase = _byBase.Checked && _byBase.Enabled;
        _base.Enabled = byBase;
        _distance.Enabled = byBase;
        _coordinate.Enabled = !byBase;

        string who = GridName.Length > 0 ? GridName : "この通り芯";
        string line;
        if (byBase && BaseGrid is { } g)
        {
            line = $"{who} の座標 ＝ {g.Name}（{g.Coordinate:0.###}）"
                 + $" ＋ {NumberInput.Value(_distance.Text):0.###} ＝ {Coordinate:0.###} mm";
        }
        else
        {
            line = $"{who} の座標 ＝ {Coordinate:0.###} mm";
        }

        double? measured = byBase && BaseGrid is { } baseGrid
            ? _measuredDistance?.Invoke(baseGrid) : _measuredCoordinate;
        double meant = byBase ? NumberInput.Value(_distance.Text) : Coordinate;
        if (measured is { } m)
        {
            double diff = Math.Abs(meant - m);
            line += Environment.NewLine + $"図面から測った{(byBase ? "距離" : "座標")}は {m:0.#} mm";
            if (diff > Math.Max(MeasureTolerance, Math.Abs(m) * 0.01))
                line += $"　→ 入力と {diff:0.#} mm 違います。打ち間違いではありませんか？";
        }

        _preview.Text = line;
        _preview.ForeColor = _preview.Text.Contains("違います")
            ? Color.Firebrick : Color.FromArgb(0, 96, 210);
    }
}
