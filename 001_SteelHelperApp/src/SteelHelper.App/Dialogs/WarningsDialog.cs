/*
 * Lists calculation warnings in a modeless window and lets a double-click jump to the member
 * behind a warning. Reload calls the supplied recalc function and rebuilds the grid from its
 * warnings. It keeps _warnings in row order, so a row index maps straight to its warning. The
 * reload button also runs the refresh callback after recalculating. Jump passes a member Id to
 * showMember only when the warning carries one.
 */
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>
/// 未割当・未確認の一覧。計算の警告を並べ、部材のある行をダブルクリックするとその部材へ飛ぶ。
/// 開いたまま作業を続けられる窓。
/// </summary>
public sealed class WarningsDialog : DpiAwareForm
{
    private readonly Func<CalcResult> _recalc;
    private readonly Action<Guid> _showMember;
    private readonly Action _refresh;
    private readonly MasterGrid _grid = DialogStyle.Grid(300);
    private readonly Label _count = new() { AutoSize = true, Margin = new Padding(0, 8, 12, 0) };
    /// <summary>
    /// Parallel to the grid: row i shows _warnings[i].
    /// </summary>
    private List<Warning> _warnings = [];

    public WarningsDialog(SteelProject project, Func<CalcResult> recalc, Action<Guid> showMember, Action refresh)
    {
        _recalc = recalc;
        _showMember = showMember;
        _refresh = refresh;
        DialogStyle.Apply(this, "未割当・未確認の一覧", true);
        ClientSize = new Size(720, 420);

        _grid.ReadOnly = true;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.Columns.AddRange(DialogStyle.Text("種類", 150), DialogStyle.Text("内容", 520));
        _grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        // The header row has index -1 and is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Jump(e.RowIndex); };

        var memo = new Label
        {
            Text = "部材のある行をダブルクリックすると、図面のその部材へ移ります。直したら「再読込」で計算し直します。",
            Dock = DockStyle.Top, AutoSize = false, Height = 32,
            ForeColor = SystemColors.GrayText, Padding = new Padding(4, 6, 4, 4),
        };
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 4) };
        host.Controls.Add(_grid);
        host.Controls.Add(memo);
        Controls.Add(host);

        var reload = new Button { Text = "再読込", Width = 88 };
        // Recalculates for this list first, then runs the owner's refresh callback.
        reload.Click += (_, _) => { Reload(); _refresh(); };
        var close = new Button { Text = "閉じる", Width = 88 };
        close.Click += (_, _) => Close();
        Controls.Add(DialogButtons.Row([_count], close, reload));
        CancelButton = close;
        Reload();
    }

    /// <summary>計算し直して並べ直す。</summary>
    public void Reload()
    {
        _warnings = _recalc().Warnings.ToList();
        _grid.Rows.Clear();
        foreach (var warning in _warnings) _grid.Rows.Add(KindName(warning.Kind), warning.Message);
        _count.Text = _warnings.Count == 0 ? "警告はありません。" : $"{_warnings.Count} 件";
    }

    private void Jump(int row)
    {
        // The index check guards against a row without a matching warning; warnings with no
        // MemberId do nothing.
        if (row < _warnings.Count && _warnings[row].MemberId is { } id) _showMember(id);
    }

    /// <summary>
    /// Labels for the kind column; any kind not listed falls back to its enum name.
    /// </summary>
    internal static string KindName(WarningKind kind) => kind switch
    {
        WarningKind.NoMark => "符号の未割当",
        WarningKind.NoSection => "断面の未設定",
        WarningKind.Orphan => "取り付き先なし",
        WarningKind.EmptyGridCross => "柱のない交点",
        WarningKind.ColumnNotStacked => "下階に柱なし",
        WarningKind.OddLength => "長さが極端",
        WarningKind.EmptySpan => "大梁のない区間",
        WarningKind.Unreviewed => "付帯部材の未確認",
        WarningKind.NegativeWeight => "重量がマイナス",
        WarningKind.BeamAcrossColumn => "柱をまたぐ梁",
        WarningKind.AlignmentMismatch => "位置合わせの食い違い",
        WarningKind.Duplicate => "重なり",
        _ => kind.ToString(),
    };
}
