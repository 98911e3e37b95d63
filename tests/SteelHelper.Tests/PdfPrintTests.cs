/*
 * Checks PDF reading, rendering of the measurement drawing, printing and PDF export, all on a
 * two-page PDF built in memory. TestPdf is internal so MainFormTests can use the same file.
 * ProjectWithGirder puts one girder across page 0 and calculates, giving a project and result to
 * render or print.
 */
using System.Drawing.Printing;
using System.Text;
using SteelHelper.App;
using SteelHelper.App.Pdf;
using SteelHelper.App.Printing;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.Tests;

[Collection("UI")]
public class PdfPrintTests
{
    /// <summary>200×100 pt のページ 2 枚（線 3 本）。2 枚目は /Rotate 90。</summary>
    internal static byte[] TestPdf() =>
        Tests.TestPdf.Make(200, 100, "2 w 10 10 m 190 10 l S 10 90 m 190 90 l S 100 10 m 100 90 l S", 0, 90);

    private static PdfDocumentSource TestDoc() => new(TestPdf(), "test", "test.pdf");

    /// <summary>大梁 1 本を 1 ページ目の y = 50 に横に置いた物件。</summary>
    private static (SteelProject Project, CalcResult Result, MemberKind Kind) ProjectWithGirder(PdfDocumentSource doc)
    {
        var project = new SteelProject();
        project.Drawings.Add(doc);
        var kind = project.Model.Kinds.First(k => k.Role == KindRole.Girder);
        project.AddMember(new Member
        {
            DrawingId = doc.Id, PageNumber = 0, KindId = kind.Id, FloorId = project.Model.Floors[0].Id,
            RawPoints = [new Pt(20, 50), new Pt(180, 50)],
        });
        return (project, project.Calculate(), kind);
    }

    [Fact]
    public void OpensPagesWithRotatedSizeSwapped()
    {
        var doc = TestDoc();
        Assert.Equal(2, doc.PageCount);
        Assert.Equal(new SizeF(200, 100), doc.PageSizes[0]);
        // A page rotated by 90 reports its width and height swapped.
        Assert.Equal(new SizeF(100, 200), doc.PageSizes[1]);
    }

    [Theory]
    [InlineData(DrawingColorBy.Kind)]
    [InlineData(DrawingColorBy.Zone)]
    public void RenderDrawsMemberInItsColourWhereItLies(DrawingColorBy colorBy)
    {
        var doc = TestDoc();
        var (project, result, kind) = ProjectWithGirder(doc);
        // A scale of 2 gives 400 × 200 pixels from a 200 × 100 pt page.
        using var bmp = MeasureDrawing.Render(project, result, doc, 0, 2, new MeasureDrawingOptions { ColorBy = colorBy });
        Assert.Equal(new Size(400, 200), bmp.Size);
        // 工区で塗るとき、工区なしは灰色
        var expected = colorBy == DrawingColorBy.Kind ? Color.FromArgb(kind.Color) : Color.FromArgb(128, 128, 128);
        // Pixel (120, 100) is page point (60, 50), which lies on the girder. Pixel (120, 140) is
        // 20 pt below it and off every line, so it is white. The member has no zone, so zone
        // colouring paints it grey.
        var pixel = bmp.GetPixel(120, 100);
        Assert.Equal((expected.R, expected.G, expected.B), (pixel.R, pixel.G, pixel.B));
        Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(120, 140).ToArgb());
    }

    [Fact]
    public void FreeEditionRefusesPrintingButPreviews()
    {
        var doc = TestDoc();
        var (project, result, _) = ProjectWithGirder(doc);
        var license = new KeyLicenseService();
        Assert.False(license.CanPrint);
        using var printer = new DrawingPrinter(project, result, [(doc, 0)], new MeasureDrawingOptions(), "計測図", license);
        var begin = typeof(DrawingPrinter).GetMethod("OnBeginPrint",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

        // 無料版の断りの MessageBox は出たところで閉じる
        using var closer = new System.Windows.Forms.Timer { Interval = 300 };
        // Closes every open form every 300 ms, which dismisses the refusal message box that would
        // otherwise block Invoke.
        closer.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); };
        closer.Start();
        var print = new PrintEventArgs();
        // Calling OnBeginPrint directly shows that a licence without CanPrint cancels the print
        // job.
        begin.Invoke(printer, [null, print]);
        Assert.True(print.Cancel);

        var preview = new PreviewPrintController();
        printer.Document.PrintController = preview;
        // A preview controller still produces pages, exactly one here, drawn on landscape paper.
        printer.Document.Print();
        // 横長の図面はプレビューでも横向きの紙に描く（Mono でも切れない）
        Assert.True(Assert.Single(preview.GetPreviewPageInfo()).Image is { } sheet && sheet.Width > sheet.Height);
    }

    [Fact]
    public void ExportedPdfReopens()
    {
        string path = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid():N}.pdf");
        using (var image = new Bitmap(100, 50))
        using (var export = new PdfPageExport())
        {
            using (var g = Graphics.FromImage(image)) g.Clear(Color.FromArgb(200, 30, 40));
            // A 100 × 50 bitmap is placed on a 300 × 150 pt page.
            export.AddPage(image, new SizeF(300, 150));
            Assert.True(export.Save(path));
        }
        var doc = new PdfDocumentSource(path);
        // The file is deleted right after loading, so the assertions show the document no longer
        // needs it.
        File.Delete(path);
        Assert.Equal(1, doc.PageCount);
        Assert.Equal(new SizeF(300, 150), doc.PageSizes[0]);
        using var page = doc.RenderPage(0, 1);
        var pixel = page.GetPixel(150, 75);
        // The page renders at scale 1 to 300 × 150, so (150, 75) is the centre of the uniformly
        // coloured page.
        Assert.Equal((200, 30, 40), (pixel.R, pixel.G, pixel.B));
    }
}
