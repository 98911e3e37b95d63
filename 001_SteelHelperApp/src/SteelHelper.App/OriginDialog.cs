using SteelHelper.App.Dialogs;

namespace SteelHelper.App;

/// <summary>
/// 建物の原点を指で決めるときの座標入力。
///
/// 指した点が、建物座標のどこに当たるかを聞く。
/// </summary>
internal sealed class OriginDialog : DpiAwareForm
{
    public double X => NumberInput.Value(_x.Text);
    public double Y => NumberInput.Value(_y.Text);

    private readonly TextBox _x = new() { Width = 160, Text = "0" };
    private readonly TextBox _y = new() { Width = 160, Text = "0" };

    public OriginDialog()
    {
        DialogStyle.Apply(this, "建物の原点");

        var rows = new FormRows();
        rows.AddNote("いま指した点が、建物座標のどこに当たるかを入れます。");
        rows.Add("X 座標 mm", _x);
        rows.Add("Y 座標 mm", _y);
        rows.AddNote(
            "ふつうは 0 と 0 のままで構いません（いちばん端の通り芯の交点を指した場合）。"
            + Environment.NewLine
            + "図面の中ほどの通りを指した場合は、その通り芯の座標を入れてください。"
            + Environment.NewLine + Environment.NewLine
            + "向きは図面のままとして扱います。傾いた図面は、先に「傾き補正」を掛けてから指してください。");
        Controls.Add(rows.Panel);

        DialogStyle.AddOkCancel(this);
    }
}
