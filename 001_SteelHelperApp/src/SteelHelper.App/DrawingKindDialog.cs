using SteelHelper.App.Dialogs;
using SteelHelper.App.Project;

namespace SteelHelper.App;

internal sealed class DrawingKindDialog : DpiAwareForm
{
    public DrawingKind Kind => (DrawingKind)_kind.SelectedIndex;

    private readonly ComboBox _kind = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 220,
    };

    public DrawingKindDialog(DrawingKind current)
    {
        DialogStyle.Apply(this, "図面の種別");
        _kind.Items.AddRange(["伏図（拾いの対象）", "軸組図（表示のみ）", "リスト", "参考図"]);
        _kind.SelectedIndex = (int)current;

        var rows = new FormRows();
        rows.Add("このページ", _kind);
        rows.AddNote(
            "初版で拾えるのは伏図だけです。軸組図は立面なので建物座標に載らず、"
            + Environment.NewLine
            + "節点の統合ができないため、表示・参照のみとしています。");
        Controls.Add(rows.Panel);

        DialogStyle.AddOkCancel(this);
    }
}
