/*
 * Builds a bottom-docked, auto-sized row for a dialog's lower edge: controls packed on the left
 * and buttons kept against the right side.
 */
using SteelHelper.App.Pdf;
using System.Windows.Forms;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>
/// 左寄せのコントロールと右寄せのボタンを1行に並べ、窓の下端に置く。
/// </summary>
internal static class DialogButtons
{
    public static Control Row(IReadOnlyList<Control> left, params Control[] right)
    {
        // Shrinks to fit its controls, and stays on one line because wrapping is off.
        var leftPanel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Margin = Padding.Empty };
        foreach (var control in left) leftPanel.Controls.Add(control);
        // RightToLeft flow puts the first control in right at the far right edge. Later ones sit
        // to its left.
        var rightPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Right, Margin = Padding.Empty };
        foreach (var control in right) rightPanel.Controls.Add(control);
        var row = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = 1,
            Padding = new Padding(8, 6, 8, 6) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The right column takes all remaining width. Its anchor pins the button panel to the
        // row's right edge as the window widens.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(leftPanel, 0, 0);
        row.Controls.Add(rightPanel, 1, 0);
        return row;
    }
}
