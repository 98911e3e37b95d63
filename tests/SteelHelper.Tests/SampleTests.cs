/*
 * Loads the sample project and PDFs that ship beside the test binaries, as the help menu opens
 * them, and checks that they are complete. The project must have one calibrated, aligned
 * single-page drawing, members that all have sections, a positive total, attachments and no
 * warnings. The plan PDF must contain vector segments for snapping.
 */
using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.Tests;

public class SampleTests
{
    /// <summary>
    /// Files are resolved from AppContext.BaseDirectory, so they must be copied to the test output
    /// folder.
    /// </summary>
    static string Shipped(string name) => Path.Combine(AppContext.BaseDirectory, name);

    // ヘルプ →「サンプル物件を開く」が開く物件: 図面・較正・部材・合計・付帯部材がそろっている
    [Fact]
    public void ShippedSampleOpensWithMembersAndTotals()
    {
        var project = SteelProjectStore.Load(Shipped("サンプル.sthp"));

        var drawing = Assert.Single(project.Drawings);
        Assert.Equal(1, drawing.PageCount);
        var cal = project.CalibrationOf(drawing.Id, 0);
        Assert.True(cal.IsCalibrated && cal.IsAligned);

        var result = project.Calculate();
        Assert.NotEmpty(result.Ordered);
        Assert.All(result.Ordered, r => Assert.NotNull(r.Section));
        Assert.True(result.TotalDesignWeight > 0);
        Assert.NotEmpty(result.Attachments);
        // 拾いの抜けも食い違いもない
        Assert.Empty(result.Warnings);
    }

    // 横に置く図面と説明書が PDF として開ける。図面は線で描いてあり、拾いでスナップできる
    [Fact]
    public void ShippedPdfsOpen()
    {
        var plan = new PdfDocumentSource(Shipped("サンプル構造図.pdf"));
        Assert.Equal(1, plan.PageCount);
        Assert.True(PageVectorIndex.TryBuild(plan.Bytes, 0)!.SegmentCount > 0);
        Assert.InRange(new PdfDocumentSource(Shipped("操作説明書.pdf")).PageCount, 1, 3);
    }
}
