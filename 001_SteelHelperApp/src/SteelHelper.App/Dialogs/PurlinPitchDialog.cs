/*
 * Asks for the pitch used to lay out repeated purlins or joists over a span already measured on
 * the drawing. While the user types, a preview label shows how many members the pitch gives. An OK
 * close with no positive pitch is refused. An accepted pitch is saved back into AppSettings as the
 * next default.
 */
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>
/// 母屋・根太を割り付けるときの聞き取り。
/// 範囲の長さは図面で点を指して測り、ピッチだけを尋ねる。
/// 既定値は AppSettings に残す。
/// </summary>
public sealed class PurlinPitchDialog : DpiAwareForm
{
    private readonly AppSettings _settings;
    /// <summary>
    /// The layout range in mm, fixed by the caller and used only for the preview and its count.
    /// </summary>
    private readonly double _span;
    private readonly TextBox _pitch = new() { Width = 110 };
    private readonly Label _preview = new()
    {
        AutoSize = true,
        ForeColor = Color.FromArgb(0, 96, 210),
        MaximumSize = new Size(420, 0)
    };

    /// <summary>入力したピッチ。閉じていない間は画面の値。</summary>
    public double Pitch =>
        NumberInput.Value(_pitch.Text);

    public PurlinPitchDialog(AppSettings settings, double span)
    {
        _settings = settings;
        _span = span;

        DialogStyle.Apply(this, "母屋・根太の割り付け");
        // The last accepted pitch is offered as the starting value.
        _pitch.Text = settings.PurlinPitch.ToString("0.###");

        var rows = new FormRows(14, 12);
        rows.Add("割り付け範囲 mm", new Label
        {
            Text = $"{span:#,0}（図面で指した 3〜4 点目）",
            AutoSize = true,
            Margin = new Padding(0, 7, 0, 4)
        });
        rows.Add("ピッチ mm", _pitch);
        rows.AddNote(
            "1〜2 点目に引いた線と同じ材を、指した向きへピッチのぶんずつ並べます。" +
            Environment.NewLine +
            "向きを変えたいときは、打ち直すか、部材の編集 → 形状で角度を入れてください。");
        rows.AddSpan(_preview);
        Controls.Add(rows.Panel);

        DialogStyle.AddOkCancel(this);

        _pitch.TextChanged += (_, _) => UpdatePreview();
        UpdatePreview();

        // 0 か読めない値で閉じると、1 本だけを黙って置く事になる。止める。
        FormClosing += (_, e) =>
        {
            if (DialogResult != DialogResult.OK) return;
            if (!Check()) e.Cancel = true;
            else _settings.PurlinPitch = Pitch;
        };
    }

    private void UpdatePreview()
    {
        // A blank or unreadable entry lands here too, so the count is never divided by zero.
        if (Pitch <= 0)
        {
            _preview.Text = "ピッチを入れると、何本になるかが出ます。";
            return;
        }
        // Count is the span divided by the pitch, rounded up, plus one for the start. For a span
        // of 6000 and a pitch of 1000 that gives 7; for a span of 6500 it gives ceil(6.5) + 1 = 8.
        // The tiny subtraction stops an exact quotient that floating-point error pushes just above
        // a whole number from gaining an extra member.
        var count = (int)Math.Ceiling(_span / Pitch - 1e-9) + 1;
        _preview.Text = $"{count} 本になります（{_span:#,0} ÷ {Pitch:#,0} を切り上げ ＋ 1）。" +
            (Math.Abs(_span % Pitch) > 1e-6
                ? Environment.NewLine + "割り切れないので、最後の 1 本は範囲の端に寄せます。"
                : "");
    }

    private bool Check()
    {
        // Only a positive pitch passes, and only then is it saved as the default.
        if (Pitch > 0) return true;
        MessageBox.Show(this,
            "ピッチを入れてください。" + Environment.NewLine +
            "1 本だけ置きたいときはキャンセルしてください（1〜2 点目に引いた線が、そのまま 1 本として残ります）。",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }
}
