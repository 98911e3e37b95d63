/*
 * Collects the settings for generating a run of grid lines: direction, first name, a pitch list
 * and one anchor line with its coordinate. Every edit to direction, name or pitches rebuilds the
 * anchor choices, and every anchor edit redraws the preview. The preview reads the pitches
 * leniently but first rejects any unreadable token. When OK closes the form, Parse validates the
 * pitches into Pitches and cancels the close if they are invalid. Origin turns the anchor
 * coordinate back into the first line's coordinate.
 */
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

// 通り芯をピッチで一括生成する。
//
// 座標系を決められないときは、1 本の座標だけを動かす矛盾した値を入れるのではなく、
// 通り芯の順番だけを決めて、原点はどこで描いても一意に決まる相対配置に保つ。
// 道具は原点を持たない幾何ルールだけを作り、実座標は最初の 1 点を指して与える。
internal sealed class GridPitchDialog : DpiAwareForm
{
    private readonly ComboBox _axis = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly TextBox _name = new() { Width = 200, Text = "X1" };
    private readonly TextBox _pitches = new() { Width = 320, Text = "6400, 6400, 3200, 6400" };
    private readonly ComboBox _anchor = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly TextBox _anchorCoordinate = new() { Width = 200, Text = "0" };
    private readonly Label _preview = new() { AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(0x00, 0x60, 0xD2), MaximumSize = new System.Drawing.Size(520, 0) };

    public List<double> Pitches { get; } = [];
    /// <summary>
    /// Index 0 gives X; any other index, including -1, gives Y.
    /// </summary>
    public GridAxis Axis => _axis.SelectedIndex != 0 ? GridAxis.Y : GridAxis.X;
    public string FirstName => _name.Text.Trim();
    /// <summary>
    /// An empty anchor list leaves SelectedIndex at -1, which is treated as the first line.
    /// </summary>
    private int AnchorIndex => Math.Max(0, _anchor.SelectedIndex);
    // 作業座標系の原点を基準の通り芯がある位置だと取り違えないよう、基準の座標から
    // 最初の通り芯までの設計上の距離を逆算して最初の通り芯へ渡す。
    public double Origin
    {
        get
        {
            // For example, with anchor X3 at 0 and pitches 6400, 6400, subtracting the two pitches
            // before it gives an origin of -12800.
            var origin = NumberInput.Value(_anchorCoordinate.Text);
            var pitches = ParsePitches();
            for (var i = 0; i < AnchorIndex && i < pitches.Count; i++)
            {
                origin -= pitches[i];
            }
            return origin;
        }
    }

    public GridPitchDialog()
    {
        DialogStyle.Apply(this, "通り芯のピッチ一括生成", dpiAware: false);
        _axis.Items.AddRange(["X（縦の通り）", "Y（横の通り）"]);
        _axis.SelectedIndex = 0;

        var rows = new FormRows();
        rows.Add("方向", _axis);
        rows.Add("最初の通り芯の名称", _name);
        rows.Add("ピッチ列 mm", _pitches);
        rows.AddNote("通り芯の間隔を、カンマまたは空白で区切って並べます。全角のままでも受けます。" + Environment.NewLine +
            "名称は末尾の数字・英字を 1 つずつ進めます（X1→X2、YA→YB）。");

        rows.AddHeading("位置合わせ");
        rows.Add("基準にする通り芯", _anchor);
        rows.Add("その通り芯の座標 mm", _anchorCoordinate);
        rows.AddNote("どれか 1 本の位置だけを決めれば、残りはピッチから決まります。" + Environment.NewLine +
            "迷ったら 1 本目を選んで 0 のままにしてください。" + Environment.NewLine + Environment.NewLine +
            "ここで作る通り芯は座標だけを持ちます。図面のどこに来るかは、作ったあとにページメニューの" + Environment.NewLine +
            "「建物の原点を図面で指定」で 1 点を指して決めてください。");

        rows.AddSpan(_preview);
        Controls.Add(rows.Panel);
        DialogStyle.AddOkCancel(this);

        _axis.SelectedIndexChanged += (_, _) => FillAnchors();
        _name.TextChanged += (_, _) => FillAnchors();
        _pitches.TextChanged += (_, _) => FillAnchors();
        _anchor.SelectedIndexChanged += (_, _) => UpdatePreview();
        _anchorCoordinate.TextChanged += (_, _) => UpdatePreview();
        FillAnchors();

        FormClosing += (_, e) =>
        {
            // Only an OK close is checked, so Cancel always closes; a failed parse keeps the
            // dialog open for correction.
            if (DialogResult == DialogResult.OK && !Parse()) e.Cancel = true;
        };
    }

    // 作る通り芯の名称を最初の 1 本から順に並べたもの。ピッチの個数が正本（GridsDialog と同じ規約）。
    private List<string> Names()
    {
        var names = new List<string>();
        // With a blank name there are no lines, so the anchor list and preview stay empty.
        if (FirstName.Length == 0) return names;
        var current = FirstName;
        names.Add(current);
        // One name per pitch plus the first, so four pitches give five names: X1 through X5.
        foreach (var _ in ParsePitches())
        {
            current = GridsDialog.NextName(current);
            names.Add(current);
        }

        return names;
    }

    private List<double> ParsePitches()
    {
        var values = new List<double>();
        foreach (var part in Formula.ToHalfWidth(_pitches.Text).Split([',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Unreadable or non-positive tokens are skipped silently here; UpdatePreview and Parse
            // reject them instead.
            if (NumberInput.TryParse(part, out var value) && value > 0) values.Add(value);
        }

        return values;
    }

    private void FillAnchors()
    {
        // Read before Clear resets the selection, so the chosen anchor survives edits and is
        // clamped when the list gets shorter.
        var previous = _anchor.SelectedIndex;
        var names = Names();
        _anchor.Items.Clear();
        foreach (var name in names) _anchor.Items.Add(name);
        if (names.Count > 0) _anchor.SelectedIndex = Math.Clamp(previous < 0 ? 0 : previous, 0, names.Count - 1);
        // Also needed when the list is empty, because no selection change fires in that case.
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        if (FirstName.Length == 0) { _preview.Text = ""; return; }
        // 1 本（ピッチを書いていない）でも途中状態として出す。消えてしまうと直前の件数が
        // 残っているように見えるからである。
        foreach (var part in Formula.ToHalfWidth(_pitches.Text).Split([',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            // This check runs before Names and Origin because those silently skip bad tokens and
            // would show a misleading layout.
            if (!NumberInput.TryParse(part, out var value) || value <= 0)
            {
                _preview.Text = "ピッチとして読めません：" + part;
                return;
            }
        }

        var names = Names();
        var pitches = ParsePitches();
        var coordinate = Origin;
        var shown = new List<string>();
        for (var i = 0; i < names.Count; i++)
        {
            // Each line sits one pitch past the previous one. With the default pitches and anchor
            // X1 at 0, this gives X1=0, X2=6400, X3=12800, X4=16000 and X5=22400.
            if (i > 0) coordinate += pitches[i - 1];
            // どの通り芯の座標だけを入れたのかが分からないと、基準の座標を得損ねた値を
            // 設計上の値に貼ってしまう。
            shown.Add(i == AnchorIndex ? $"[{names[i]}={coordinate:0.###}]" : $"{names[i]}={coordinate:0.###}");
            // Long runs are cut to twelve entries plus an ellipsis, but the count still reports
            // every line.
            if (shown.Count >= 12) { shown.Add("…"); break; }
        }

        if (shown.Count == 1)
            _preview.Text = shown[0] + "　の 1 本だけができます";
        else
            _preview.Text = string.Join("　", shown) + $"　の {names.Count} 本ができます" + Environment.NewLine +
                $"［　］が基準にした通り芯です。";
    }

    private bool Parse()
    {
        // Cleared first so repeated OK attempts don't append to earlier results. Empty pitch text
        // passes and yields a single line.
        Pitches.Clear();
        if (FirstName.Length == 0)
        {
            MessageBox.Show(this, "最初の通り芯の名称を入れてください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        foreach (var part in Formula.ToHalfWidth(_pitches.Text).Split([',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!NumberInput.TryParse(part, out var value) || value <= 0)
            {
                MessageBox.Show(this, "ピッチとして読めません：" + part, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            Pitches.Add(value);
        }

        return true;
    }
}
