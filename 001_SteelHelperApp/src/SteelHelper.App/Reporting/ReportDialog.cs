/*
 * Lets the user tick reports, then preview, print or export them as one document. Check boxes are
 * built group by group and kept in _kinds in that order, which is also the output order. Chosen
 * turns the ticked kinds into sections and drops kinds whose build returns nothing. When nothing
 * is left, it shows a message and returns null. Preview and print wrap the sections in a
 * ReportDocument with an optional cover and the license; export writes them as delimited text.
 */
using System.Text;
using SteelHelper.App.Dialogs;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Reporting;

/// <summary>
/// 帳票を選んで、プレビュー・印刷・CSV / タブ区切りテキストへの書き出しをする画面。
/// </summary>
public sealed class ReportDialog : DpiAwareForm
{
    private readonly SteelProject _project;
    private readonly CalcResult _result;
    private readonly ILicenseService _license;
    /// <summary>帳票のチェック。群ごとに並べた、画面と書類の順。</summary>
    private readonly List<(ReportKind Kind, CheckBox Box)> _kinds = [];
    private readonly CheckBox _cover = new() { Text = "表紙を付ける", AutoSize = true, Checked = true };
    /// <summary>
    /// The button row, kept so OnLoad can size the form's minimum width from it.
    /// </summary>
    private readonly Control _buttons;

    public ReportDialog(SteelProject project, CalcResult result, ILicenseService license)
    {
        _project = project;
        _result = result;
        _license = license;
        DialogStyle.Apply(this, "帳票の印刷・書き出し", resizable: false);

        // 帳票は群ごとにまとめ、群の名前を左に出す
        var rows = new FormRows(14, 10);
        foreach (var group in SteelReports.All.GroupBy(SteelReports.GroupOf))
        {
            var first = true;
            foreach (var kind in group)
            {
                var box = new CheckBox { Text = SteelReports.Title(kind), AutoSize = true, Checked = SteelReports.DefaultChecked(kind) };
                _kinds.Add((kind, box));
                // Only the first box of a group carries the group name; the rest get an empty
                // label, so each name appears once.
                rows.Add(first ? SteelReports.GroupName(group.Key) : "", box);
                first = false;
            }
        }
        rows.Add("表紙", _cover);
        rows.AddNote("チェックした帳票を、この順に一つの書類として出します。");

        var preview = new Button { Text = "プレビュー", Width = 100 };
        preview.Click += (_, _) => Preview();
        var print = new Button { Text = "印刷...", Width = 88 };
        print.Click += (_, _) => Print();
        var csv = new Button { Text = "CSV...", Width = 88 };
        csv.Click += (_, _) => Export(",");
        var tab = new Button { Text = "タブ区切り...", Width = 110 };
        tab.Click += (_, _) => Export("\t");
        var close = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel, Width = 88 };

        _buttons = DialogButtons.Row([preview, print, csv, tab], close);
        Controls.Add(rows.Panel);
        Controls.Add(_buttons);
        CancelButton = close;
    }

    /// <summary>ボタンの段が隠れないよう、その幅より狭くはしない。</summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The button row's preferred width plus the window frame (Width minus ClientSize.Width)
        // gives the outer width needed.
        int need = _buttons.PreferredSize.Width + (Width - ClientSize.Width);
        // This only widens the form; the minimum height is kept as it was.
        if (Width < need) MinimumSize = new Size(need, MinimumSize.Height);
    }

    /// <summary>チェックした帳票を組む。選んでいない・中身が無いときは断って null。</summary>
    private List<ReportSection>? Chosen()
    {
        var kinds = _kinds.Where(k => k.Box.Checked).Select(k => k.Kind).ToList();
        if (kinds.Count == 0)
        {
            MessageBox.Show(this, "出す帳票にチェックを付けてください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        // OfType drops null builds, so reports with nothing to show are skipped silently as long
        // as one section remains.
        var sections = kinds.Select(k => SteelReports.Build(k, _project, _result)).OfType<ReportSection>().ToList();
        if (sections.Count == 0)
        {
            MessageBox.Show(this, "選んだ帳票には出すものがありません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        return sections;
    }

    private ReportDocument? BuildDocument()
    {
        var sections = Chosen();
        if (sections is null) return null;
        // The cover is built only when ticked; null means the document has no cover page.
        return new ReportDocument(_cover.Checked ? SteelReports.Cover(_project, _result) : null,
            sections.Cast<IReportPart>().ToList(), _license, _project.DisplayName);
    }

    private void Preview()
    {
        using var document = BuildDocument();
        if (document is null) return;
        DialogStyle.ShowPreview(this, document);
    }

    /// <summary>印刷する。無料版は ReportDocument が印刷の始めで断る。</summary>
    private void Print()
    {
        using var document = BuildDocument();
        if (document is null) return;
        using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The wait cursor is reset in finally, even if printing throws.
        Cursor = Cursors.WaitCursor;
        try { document.Print(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "印刷できません: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>チェックした帳票を区切り文字のテキストへ書き出す（path が無ければ保存先を尋ねる）。
    /// Excel で開けるよう、BOM 付きの UTF-8 で書く。</summary>
    private void Export(string separator, string? path = null)
    {
        var sections = Chosen();
        if (sections is null) return;
        if (path is null)
        {
            // The separator picks the file type: a comma means CSV, anything else means
            // tab-separated text.
            var csv = separator == ",";
            using var dialog = new SaveFileDialog
            {
                Title = csv ? "帳票を CSV へ書き出し" : "帳票をタブ区切りテキストへ書き出し",
                Filter = csv ? "CSV ファイル (*.csv)|*.csv" : "タブ区切りテキスト (*.txt)|*.txt",
                DefaultExt = csv ? "csv" : "txt",
                FileName = _project.DisplayName + "_帳票" + (csv ? ".csv" : ".txt"),
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.FileName;
        }
        // 帳票どうしは空行で区切る
        var text = string.Join(Environment.NewLine, sections.Select(s => SteelReports.ToDelimited(s, separator)));
        // Any write failure, such as a file held open elsewhere, is reported in a message box and
        // not rethrown.
        try { File.WriteAllText(path, text, new UTF8Encoding(true)); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "書き出せません: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
