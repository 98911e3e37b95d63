/*
 * Drives the report dialog without ShowDialog, the way the main window uses it. Open shows the
 * dialog, pumps messages, then sets the private _kinds check boxes by reflection so only the
 * requested kinds are ticked. Closing runs an action while a 100 ms timer closes every other
 * visible form and collects its private string fields, so modal warnings neither block the test
 * nor go unchecked. The tests build the document through the private BuildDocument and Export
 * methods reached by Call, print it to a preview and to a standard controller, and read the
 * exported file back.
 */
using System.Drawing.Printing;
using System.Reflection;
using System.Text;
using SteelHelper.App;
using SteelHelper.App.Project;
using SteelHelper.App.Reporting;
using SteelHelper.Quantity;

namespace SteelHelper.Tests;

/// <summary>帳票の窓を、メイン画面が開くとおりに開き、帳票を選んでプレビュー・書き出しをする。</summary>
[Collection("UI")]
public class ReportDialogTests
{
    /// <summary>
    /// Instance and static non-public members together, so Call and the field reads reach private
    /// members of ReportDialog and of any popup form.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

    private static object? Call(object? target, Type type, string name, params object?[] args) =>
        type.GetMethod(name, Private)!.Invoke(target, args);

    /// <summary>窓を開き、帳票のチェックを kinds だけにする。</summary>
    private static ReportDialog Open(SteelProject project, CalcResult result, params ReportKind[] kinds)
    {
        var dialog = new ReportDialog(project, result, new KeyLicenseService());
        dialog.Show();
        // Pumping messages once lets the shown dialog finish creating its controls before the
        // _kinds list is read and changed.
        Application.DoEvents();
        var boxes = (List<(ReportKind Kind, CheckBox Box)>)typeof(ReportDialog).GetField("_kinds", Private)!.GetValue(dialog)!;
        foreach (var (kind, box) in boxes) box.Checked = kinds.Contains(kind);
        return dialog;
    }

    /// <summary>run の間に開いた窓（警告など）を閉じ、その文面を返す。</summary>
    private static List<string> Closing(Form dialog, Action run)
    {
        var texts = new List<string>();
        // A Windows Forms timer ticks on the UI thread, so it can only fire while messages are
        // pumped, for example inside the modal loop of a message box that run opens.
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != dialog && f.Visible).ToList())
            {
                // The popup's message is taken from every string field of the form, joined by
                // newlines; a null field adds an empty line.
                texts.Add(string.Join("\n", form.GetType().GetFields(Private).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form))));
                form.Close();
            }
        };
        closer.Start();
        run();
        return texts;
    }

    [Fact]
    public void ChosenReportPreviewsAndExportsToCsv()
    {
        var (project, result) = ReportTests.Computed();
        using var dialog = Open(project, result, ReportKind.MemberList);

        // 無料版でもプレビューはできる（断りの窓が出ない）: 表紙と部材一覧の 2 ページ
        using var document = (ReportDocument)Call(dialog, typeof(ReportDialog), "BuildDocument")!;
        var preview = new PreviewPrintController();
        document.PrintController = preview;
        // An empty list means previewing opened no popup at all.
        Assert.Empty(Closing(dialog, document.Print));
        Assert.Equal(2, preview.GetPreviewPageInfo().Length);
        // 部材一覧は横向きの紙に描く（Mono のプレビューでも右が切れない）
        Assert.True(preview.GetPreviewPageInfo()[1].Image is { } sheet && sheet.Width > sheet.Height);
        // プリンターへの印刷は無料版では断られる
        document.PrintController = new StandardPrintController();
        Assert.Contains("体験版では印刷できません", Assert.Single(Closing(dialog, document.Print)));

        // CSV は BOM 付き UTF-8 で、帳票の題・見出し・行がそのまま並ぶ
        var section = SteelReports.Build(ReportKind.MemberList, project, result)!;
        var path = Path.Combine(Path.GetTempPath(), $"report-{Guid.NewGuid():N}.csv");
        Call(dialog, typeof(ReportDialog), "Export", ",", path);
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        // The first three bytes are skipped as the BOM, then a trailing newline and any carriage
        // returns are dropped, so the comparison holds for both CRLF and LF line ends.
        var lines = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).TrimEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        Assert.Equal([section.Title, string.Join(",", section.Columns.Select(c => c.Header)),
            ..section.Rows.Select(r => string.Join(",", r.Cells!))], lines);
    }

    [Fact]
    public void NoReportChosenIsRefused()
    {
        var project = new SteelProject();
        using var dialog = Open(project, project.Calculate());
        // The CSV button is found exactly three levels below the dialog: the direct children's
        // children's children.
        var csv = dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).SelectMany(c => c.Controls.Cast<Control>())
            .OfType<Button>().First(b => b.Text == "CSV...");
        var shown = Closing(dialog, csv.PerformClick);
        Assert.Contains("チェックを付けて", Assert.Single(shown));
    }
}
