/*
 * A dialog that collects a page range, a floor filter, a colouring mode and three overlay
 * switches. It turns the range into a page list through DrawingPrinter.SelectPages and the other
 * settings into a new MeasureDrawingOptions each time they are read, and it keeps a live page and
 * member count. Preview builds a DrawingPrinter and shows its document. Printing first requires
 * CanPrint. PDF export first requires CanExport, then renders each page with MeasureDrawing.Render
 * and saves the images through PdfPageExport.
 */
using System.Drawing;
using SteelHelper.App.Dialogs;
using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Printing;

/// <summary>
/// 計測図（図面に拾った部材を重ねたもの）のプレビュー・印刷・PDF 書き出しの画面。
/// </summary>
public sealed class MeasureDrawingDialog : DpiAwareForm
{
    /// <summary>
    /// This is a string rather than a Floor, so when it is selected Options sets FloorId to null,
    /// which means no floor filter.
    /// </summary>
    private const string AllFloors = "すべての階";

    private readonly RadioButton _thisPage = new() { Text = "表示中のページ", AutoSize = true, Checked = true, Margin = new Padding(0, 4, 0, 0) };
    private readonly RadioButton _withMembers = new() { Text = "部材を拾ったページ（全図面）", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
    private readonly RadioButton _thisDrawing = new() { Text = "表示中の図面の全ページ", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
    private readonly ComboBox _floor = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Margin = new Padding(0, 8, 0, 0) };
    private readonly ComboBox _colorBy = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Margin = new Padding(0, 8, 0, 0) };
    private readonly CheckBox _legend = new() { Text = "凡例（部位種別の色）を入れる", AutoSize = true, Checked = true, Margin = new Padding(0, 10, 0, 0) };
    private readonly CheckBox _grids = new() { Text = "通り芯を入れる", AutoSize = true, Checked = true, Margin = new Padding(0, 4, 0, 0) };
    private readonly CheckBox _attachments = new() { Text = "継手・仕口・柱脚の位置を入れる", AutoSize = true, Checked = true, Margin = new Padding(0, 4, 0, 0) };
    private readonly Label _count = new()
    {
        AutoSize = true,
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(0, 10, 0, 0),
    };
    /// <summary>
    /// Kept as a field so that OnLoad can measure the width this row prefers.
    /// </summary>
    private readonly Control _buttons;

    private readonly SteelProject _project;
    private readonly CalcResult _result;
    /// <summary>
    /// Null when no drawing is displayed; the constructor then disables the current-page and
    /// current-drawing choices.
    /// </summary>
    private readonly PdfDocumentSource? _current;
    private readonly int _currentPage;
    private readonly ILicenseService _license;

    /// <summary>
    /// <paramref name="current"/>/<paramref name="currentPage"/> は図面を表示しているときだけ渡す
    /// （渡さなければ部材を拾ったページだけを選べる）。<paramref name="floor"/> は階で見ているとき。
    /// </summary>
    public MeasureDrawingDialog(SteelProject project, CalcResult result,
        PdfDocumentSource? current, int currentPage, Floor? floor, ILicenseService license)
    {
        _project = project;
        _result = result;
        _current = current;
        _currentPage = currentPage;
        _license = license;

        DialogStyle.Apply(this, "計測図の印刷・書き出し", resizable: false);

        // AllFloors sits at index 0, with the ordered floors after it, so index 0 is the default
        // of no filter.
        _floor.Items.Add(AllFloors);
        foreach (var f in project.Model.OrderedFloors) _floor.Items.Add(f);
        _floor.SelectedIndex = 0;
        _colorBy.Items.AddRange(new object[] { "部位種別の色", "工区の色（工区なしは灰色）" });
        _colorBy.SelectedIndex = 0;
        // Zone colouring can be chosen only when the model has zones; otherwise the combo stays on
        // kind colouring at index 0.
        _colorBy.Enabled = project.Model.Zones.Count > 0;

        var list = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 10, 14, 6),
        };
        int row = 0;
        // Places each control in the single column on the next row and increments row, so the
        // order of the Add calls is the order on screen.
        static void Add(Control control, TableLayoutPanel list, ref int row)
            => list.Controls.Add(control, 0, row++);
        Add(new Label
        {
            Text = "図面に拾った部材を重ねて印刷します。",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4),
        }, list, ref row);
        Add(_thisPage, list, ref row);
        Add(_withMembers, list, ref row);
        Add(_thisDrawing, list, ref row);
        Add(new Label
        {
            Text = "印刷する階",
            AutoSize = true,
            Margin = new Padding(0, 10, 0, 0),
        }, list, ref row);
        Add(_floor, list, ref row);
        Add(new Label
        {
            Text = "色分け",
            AutoSize = true,
            Margin = new Padding(0, 10, 0, 0),
        }, list, ref row);
        Add(_colorBy, list, ref row);
        Add(_legend, list, ref row);
        Add(_grids, list, ref row);
        Add(_attachments, list, ref row);
        Add(_count, list, ref row);

        // A change of range, floor or colouring recalculates the count. The three checkboxes do
        // not affect it, so they are not hooked.
        foreach (var pick in new[] { _thisPage, _withMembers, _thisDrawing })
            pick.CheckedChanged += (_, _) => UpdateCount();
        _floor.SelectedIndexChanged += (_, _) => UpdateCount();
        _colorBy.SelectedIndexChanged += (_, _) => UpdateCount();

        // 表示中の図面がなければ、拾ったページしか選べない
        _thisPage.Enabled = current is not null;
        _thisDrawing.Enabled = current is not null;
        // The handlers are already attached, so forcing this choice also refreshes the count.
        if (current is null) _withMembers.Checked = true;
        // The given floor is preselected only if the combo contains it; otherwise the selection
        // stays on all floors.
        if (floor is not null && _floor.Items.Contains(floor)) _floor.SelectedItem = floor;

        var preview = new Button { Text = "プレビュー", Width = 100 };
        preview.Click += (_, _) => Preview();
        var print = new Button { Text = "印刷...", Width = 88 };
        print.Click += (_, _) => Print();
        var export = new Button { Text = "PDF...", Width = 88 };
        export.Click += (_, _) => ExportPdf();
        var close = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel, Width = 88 };
        _buttons = DialogButtons.Row([preview, print, export], [close]);

        Controls.Add(list);
        Controls.Add(_buttons);
        // Esc triggers the close button, whose DialogResult of Cancel closes the form.
        CancelButton = close;
        // Sets the first count once every default and preselection is in place.
        UpdateCount();
    }

    /// <summary>
    /// ボタンの段が隠れないよう、その幅より狭くはしない。
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Adds the frame width (Width minus ClientSize.Width) to the button row's preferred width.
        // For example, a 400 row on a form with Width 316 and client width 300 needs 416, so the
        // minimum width becomes 416 and the height limit is kept.
        int need = _buttons.PreferredSize.Width + (Width - ClientSize.Width);
        if (Width < need) MinimumSize = new Size(need, MinimumSize.Height);
    }

    /// <summary>
    /// If more than one is somehow checked, pages-with-members wins, then the current drawing;
    /// otherwise the range is the current page.
    /// </summary>
    private DrawingRange Range => _withMembers.Checked ? DrawingRange.PagesWithMembers
        : _thisDrawing.Checked ? DrawingRange.CurrentDrawing : DrawingRange.CurrentPage;

    /// <summary>
    /// Recalculated on every read, so it always follows the current radio state.
    /// </summary>
    private List<(PdfDocumentSource Doc, int Page)> Pages
        => DrawingPrinter.SelectPages(_project, _current, _currentPage, Range);

    /// <summary>
    /// Built anew on every read. Index 1 of _colorBy means zone colouring, and FloorId is null
    /// while the AllFloors string is selected.
    /// </summary>
    private MeasureDrawingOptions Options => new()
    {
        Legend = _legend.Checked,
        Grids = _grids.Checked,
        Attachments = _attachments.Checked,
        FloorId = _floor.SelectedItem is Floor f ? f.Id : null,
        ColorBy = _colorBy.SelectedIndex == 1 ? DrawingColorBy.Zone : DrawingColorBy.Kind,
    };

    private void UpdateCount()
    {
        var pages = Pages;
        var options = Options;
        // Counts visible members on every selected page, keeping only those whose FloorId matches
        // when a floor is chosen.
        int members = pages.Sum(p => _project.MembersOn(p.Doc.Id, p.Page).Count(m => m.Visible
            && (options.FloorId is not { } fl || m.FloorId == fl)));
        // This second pass runs only under zone colouring and counts members that pass the same
        // filter but have no zone; otherwise it is 0 and the extra sentence is left out.
        int noZone = options.ColorBy == DrawingColorBy.Zone
            ? pages.Sum(p => _project.MembersOn(p.Doc.Id, p.Page).Count(m => m.Visible
                && (options.FloorId is not { } fl ||m.FloorId == fl)
                && _project.Model.ZoneOf(m) is null))
            : 0;
        _count.Text = $"{pages.Count} ページ・部材 {members} 件を出します。"
            + (noZone > 0 ? $"　うち工区なし {noZone} 件。" : "");
    }

    /// <summary>
    /// Tells the user and returns null when there are no pages. Both callers dispose the printer
    /// through using.
    /// </summary>
    private DrawingPrinter? BuildPrinter()
    {
        var pages = Pages;
        if (pages.Count == 0)
        {
            MessageBox.Show(this, "出せるページがありません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        return new DrawingPrinter(_project, _result, pages, Options, _project.DisplayName + " 計測図", _license);
    }

    private void Preview()
    {
        // using accepts a null value here, and the null check that follows stops the preview.
        using var printer = BuildPrinter();
        if (printer is null) return;
        DialogStyle.ShowPreview(this, printer.Document);
    }

    private void Print()
    {
        // The licence is checked before any pages are gathered. The purchase offer's task is not
        // awaited, so the method returns at once. Preview has no such check.
        if (!_license.CanPrint)
        {
            LicenseUi.OfferPurchaseAsync(this, _license, "計測図の印刷", "拾った部材を重ねた図面をプリンターへ印刷する機能です。" + Environment.NewLine + "プレビューでの確認は、無料版でも制限なくお使いいただけます。");
            return;
        }
        using var printer = BuildPrinter();
        if (printer is null) return;
        using var dialog = new PrintDialog { Document = printer.Document, UseEXDialog = true };
        // Cancelling the printer dialog returns without printing.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        // A print failure is shown as a warning, and the cursor is restored in finally whatever
        // happens.
        try { printer.Document.Print(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "印刷できません: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { Cursor = Cursors.Default; }
    }

    private void ExportPdf()
    {
        if (!_license.CanExport)
        {
            LicenseUi.OfferPurchaseAsync(this, _license, "計測図の PDF 書き出し", "拾った部材を重ねた図面を、そのまま PDF にする機能です。");
            return;
        }
        // Checked before the save dialog, so an empty selection never asks for a file name.
        var pages = Pages;
        if (pages.Count == 0)
        {
            MessageBox.Show(this, "出せるページがありません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Title = "計測図を PDF へ書き出し",
            Filter = "PDF ファイル (*.pdf)|*.pdf",
            DefaultExt = "pdf",
            FileName = _project.DisplayName + "_計測図.pdf",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // Taken once so that every page is rendered with the same settings.
        var options = Options;
        Cursor = Cursors.WaitCursor;
        try
        {
            using var export = new PdfPageExport();
            // The same scale is passed unchanged to every Render call.
            const double Scale = 2.7777777777777777;
            foreach (var (doc, page) in pages)
            {
                // Each page image is disposed after it is added. The page gets the source page's
                // size from doc.PageSizes.
                using var image = MeasureDrawing.Render(_project, _result, doc, page, Scale, options);
                export.AddPage(image, doc.PageSizes[page]);
            }
            // A false result from Save becomes an IOException, so the same catch reports it as a
            // warning.
            if (!export.Save(dialog.FileName))
                throw new IOException("PDF を保存できませんでした。");
            MessageBox.Show(this, "計測図を PDF へ書き出しました。" + Environment.NewLine + dialog.FileName,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "書き出せません: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { Cursor = Cursors.Default; }
    }
}
