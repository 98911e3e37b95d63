using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Printing;

/// <summary>
/// Prints all — or selected — drawing pages through <see cref="MeasureDrawing"/>.
/// This is the one path every printed sheet goes through.
///
/// Each page is rendered at the resolution it is actually drawn at rather than at
/// a fixed raster size. A construction drawing at A0 holds text sized in millimetres
/// of paper — floor captions, grid labels, dimensions — and every one of those only
/// stays readable if the image has enough pixels to survive the scaling down to the
/// sheet. The bitmap is bounded by <see cref="MaxDpi"/> and <see cref="MaxPixels"/>,
/// never by what would be convenient.
/// </summary>
public sealed class DrawingPrinter : IDisposable
{
    public PrintDocument Document { get; } = new();
    public int PageCount => _pages.Count;

    /// <summary>The finest the drawing is ever rendered.</summary>
    private const double MaxDpi = 300;

    /// <summary>
    /// Upper bound on one rendered page — about 120 MB in 32-bit ARGB. This exists for
    /// the print spooler and for low-memory terminals, not because a drawing is
    /// unreadable below it.
    /// </summary>
    private const double MaxPixels = 30_000_000;

    private readonly SteelProject _project;
    private readonly CalcResult _result;
    private readonly List<(PdfDocumentSource Source, int Page)> _pages;
    private readonly MeasureDrawingOptions _options;
    private readonly ILicenseService _license;
    private int _index;

    public DrawingPrinter(
        SteelProject project,
        CalcResult result,
        IEnumerable<(PdfDocumentSource Source, int Page)> pages,
        MeasureDrawingOptions options,
        string documentName,
        ILicenseService license)
    {
        _project = project;
        _result = result;
        // The pages are copied once, so the count and the indexing stay fixed for the whole job.
        _pages = pages.ToList();
        _options = options;
        _license = license;

        Document.DocumentName = documentName;
        // Graphics coordinates are not shifted to the margins, so MarginBounds is used directly as
        // the target area.
        Document.OriginAtMargins = false;
        Document.PrintPage += OnPrintPage;
        Document.BeginPrint += OnBeginPrint;
        Document.QueryPageSettings += OnQueryPageSettings;
    }

    // ------------------------------------------------------------------ page picking

    /// <summary>The pages a printed sheet is made of for each scope.</summary>
    public static List<(PdfDocumentSource Source, int Page)> SelectPages(
        SteelProject project, PdfDocumentSource? current, int currentPage, DrawingRange range) => range switch
    {
        DrawingRange.CurrentPage when current is not null => [(current, currentPage)],
        DrawingRange.CurrentPage => [],
        DrawingRange.CurrentDrawing when current is not null =>
            Enumerable.Range(0, current.PageCount).Select(p => (current, p)).ToList(),
        DrawingRange.CurrentDrawing => [],
        _ => PagesWithMembers(project),
    };

    /// <summary>
    /// Every page that carries at least one member. A page with no steel is left out,
    /// so it does not put a blank sheet into the stack.
    /// </summary>
    public static List<(PdfDocumentSource Source, int Page)> PagesWithMembers(SteelProject project)
    {
        var pages = new List<(PdfDocumentSource, int)>();
        foreach (var doc in project.Drawings)
        {
            for (int p = 0; p < doc.PageCount; p++)
            {
                if (project.MembersOn(doc.Id, p).Count > 0)
                    pages.Add((doc, p));
            }
        }
        return pages;
    }

    // ------------------------------------------------------------------ print events

    private void OnBeginPrint(object? sender, PrintEventArgs e)
    {
        // BeginPrint fires at the start of every job, so a preview followed by a print starts
        // again from the first page.
        _index = 0;
        // Mono はプレビューでも PrintToFile を渡すため、プレビューかはコントローラーでも見る
        if (e.PrintAction is PrintAction.PrintToPreview || Document.PrintController is { IsPreview: true } || _license.CanPrint)
            return;

        // Only a real print is stopped here; preview has already returned above.
        e.Cancel = true;
        MessageBox.Show(
            "無料版では印刷できません。" + Environment.NewLine + "プレビューでの確認は、無料版でも制限なくお使いいただけます。",
            "印刷",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void OnQueryPageSettings(object? sender, QueryPageSettingsEventArgs e)
    {
        // QueryPageSettings fires before each PrintPage, so _index still points at the page about
        // to be drawn and its orientation follows that page's own aspect.
        if (_index >= _pages.Count)
            return;
        var (source, page) = _pages[_index];
        var size = source.PageSizes[page];
        e.PageSettings.Landscape = size.Width > size.Height;
        // Mono のプレビューは横向きでも用紙を縦のまま描くので、用紙の縦横を入れ替えて渡す
        if (Type.GetType("Mono.Runtime") is not null && e.PageSettings.Landscape && e.PageSettings.PaperSize is { } paper)
            (e.PageSettings.Landscape, e.PageSettings.PaperSize) = (false, new PaperSize(paper.PaperName, paper.Height, paper.Width));
    }

    private void OnPrintPage(object? sender, PrintPageEventArgs e)
    {
        if (_index >= _pages.Count || e.Graphics is null)
        {
            e.HasMorePages = false;
            return;
        }

        var (source, page) = _pages[_index];
        var pagePt = source.PageSizes[page];
        RectangleF target = FitToPage(pagePt, e.MarginBounds);

        // The bitmap is disposed as soon as it is drawn, so only one page's bitmap is alive at a
        // time.
        using var bmp = MeasureDrawing.Render(
            _project, _result, source, page, RenderScale(pagePt, target), _options);
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(bmp, target);

        // The index only moves after a page is drawn; HasMorePages is what makes the controller
        // raise PrintPage again.
        _index++;
        e.HasMorePages = _index < _pages.Count;
    }

    /// <summary>
    /// The largest rectangle of <paramref name="pagePt"/>'s aspect that fits in
    /// <paramref name="area"/>. A construction drawing keeps its aspect — stretching it
    /// to the paper would scale the dimensions on it.
    /// </summary>
    public static RectangleF FitToPage(SizeF pagePt, Rectangle area)
    {
        // For an 842×595 pt page in a 1000×700 area the scale is min(1.188, 1.176) = 1.176, giving
        // 990.6×700, centred 4.7 units in from the left.
        double scale = Math.Min(area.Width / (double)pagePt.Width, area.Height / (double)pagePt.Height);
        double w = pagePt.Width * scale;
        double h = pagePt.Height * scale;
        return new RectangleF(
            area.X + (float)((area.Width - w) / 2),
            area.Y + (float)((area.Height - h) / 2),
            (float)w, (float)h);
    }

    /// <summary>
    /// Render scale for one page: the most DPI the printer will actually resolve,
    /// bounded by both a per-dimension ceiling and a total-size ceiling.
    /// </summary>
    public static double RenderScale(SizeF pagePt, RectangleF target)
    {
        // printer units are 1/100 inch
        double scale = target.Width / 100.0 * MaxDpi / pagePt.Width;
        // PDF points are 1/72 inch, so the upper bound MaxDpi/72 caps the scale at MaxDpi, and the
        // lower bound 1 keeps at least one pixel per point before the size check.
        scale = Math.Clamp(scale, 1, MaxDpi / 72.0);
        double pixels = pagePt.Width * scale * pagePt.Height * scale;
        // Multiplying by the square root shrinks both sides equally, so the aspect is kept and the
        // pixel count lands on MaxPixels. This runs after the clamp, so the size limit wins and
        // the scale may fall below 1.
        if (pixels > MaxPixels)
            scale *= Math.Sqrt(MaxPixels / pixels);
        return scale;
    }

    public void Dispose() => Document.Dispose();
}

public sealed class MeasureDrawingOptions
{
    public Guid? FloorId { get; init; }
    public DrawingColorBy ColorBy { get; init; }
    public bool Legend { get; init; } = true;
    public bool Grids { get; init; } = true;
    public bool Attachments { get; init; } = true;
}
