/*
 * Drives a PdfCanvas without a window by invoking its non-public mouse and key handlers through
 * reflection. The tests check fit and zoom mapping, wheel scrolling and paging, point picking and
 * how picks end, middle-drag panning, snapping, and how clicks reach the hit test. Positions go in
 * as screen pixels and come back as page points.
 */
using System.Reflection;
using System.Text;
using SteelHelper.App.Pdf;

namespace SteelHelper.Tests;

[Collection("UI")]
public class CanvasTests
{
    /// <summary>200×100pt の 1 ページ。PDF 座標（左下原点）で y=10 の横線と x=100 の縦線。</summary>
    private static byte[] TinyPdf() => TestPdf.Make(200, 100, "1 w 10 10 m 190 10 l S 100 5 m 100 95 l S");

    /// <summary>
    /// 424 by 224 px fits the 200 by 100 pt test page at 2 px per point, with a 12 px margin on
    /// every side.
    /// </summary>
    private static PdfCanvas Canvas() => new() { Size = new Size(424, 224) };

    /// <summary>
    /// Looks up a handler such as OnMouseDown by name and calls it with a synthetic event, so the
    /// control never has to be shown.
    /// </summary>
    private static void Mouse(PdfCanvas c, string what, int x, int y, MouseButtons button = MouseButtons.Left, int clicks = 1, int delta = 0) =>
        typeof(PdfCanvas).GetMethod("OnMouse" + what, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(c, [new MouseEventArgs(button, clicks, x, y, delta)]);

    private static void Click(PdfCanvas c, int x, int y, int clicks = 1)
    {
        Mouse(c, "Down", x, y, clicks: clicks);
        Mouse(c, "Up", x, y);
    }

    private static void Near(PointF expected, PointF actual)
    {
        Assert.Equal(expected.X, actual.X, 2);
        Assert.Equal(expected.Y, actual.Y, 2);
    }

    private static void Key(PdfCanvas c, Keys key) =>
        typeof(PdfCanvas).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, [new KeyEventArgs(key)]);

    [Fact]
    public void ShowsPageFittedZoomsAndMapsPagePointsBothWays()
    {
        using PdfCanvas c = Canvas();
        var pages = new List<int>();
        c.PageScrollRequested += pages.Add;
        c.ShowPage(new PdfDocumentSource(TinyPdf(), "tiny", "tiny.pdf"), 0, true);

        // 全体表示: 余白 12px を残して 200×100pt が 400×200px に収まる
        Assert.Equal(new PointF(12, 12), c.PageToScreen(new PointF(0, 0)));
        Assert.Equal(new PointF(412, 212), c.PageToScreen(new PointF(200, 100)));
        Assert.Equal(150, c.ZoomPercent, 3);
        // The factors multiply to 3.75. After each step the page centre (100, 50) must stay at the
        // window centre (212, 112), and screen to page to screen must round-trip.
        foreach (double factor in new[] { 1.25, 1.25, 0.8, 3.0 })
        {
            c.ZoomBy(factor); // 窓の中央の点は動かない
            Near(new PointF(212, 112), c.PageToScreen(new PointF(100, 50)));
            Near(new PointF(300, 40), c.PageToScreen(c.ScreenToPage(new Point(300, 40))));
        }

        // 拡大中のホイールはスクロール、ページの端ではページ送りを求める
        Mouse(c, "Wheel", 200, 100, MouseButtons.None, 0, -120);
        // One notch down while zoomed scrolls the page up by 120 px and asks for no page change.
        Assert.Equal(112 - 120, c.PageToScreen(new PointF(100, 50)).Y, 2);
        Assert.Empty(pages);
        c.FitToWindow();
        // Once fitted there is nothing to scroll, so a notch down asks for the next page (+1) and
        // a notch up for the previous one (-1).
        Mouse(c, "Wheel", 200, 100, MouseButtons.None, 0, -120);
        Mouse(c, "Wheel", 200, 100, MouseButtons.None, 0, 120);
        Assert.Equal([1, -1], pages);
    }

    [Theory]
    [InlineData(1, 1, 1, null, 1)]      // 柱: 1 点で終わる
    [InlineData(4, 4, 4, null, 4)]      // 母屋: 4 点目で終わる
    [InlineData(2, null, 3, "Enter", 3)]
    [InlineData(2, null, 1, "Enter", -1)] // 足りなければ Enter でも終わらない
    [InlineData(3, null, 3, "Double", 3)] // ダブルクリックの 2 回目は点にしない
    [InlineData(2, null, 2, "Right", 2)]
    [InlineData(2, null, 1, "Escape", 0)]
    [InlineData(2, null, 1, "Cancel", 0)]
    public void PickEndsOnMaxOrFinishWithEnoughPointsAndCancels(int min, int? max, int clicks, string? end, int expected)
    {
        using PdfCanvas c = Canvas();
        List<PointF>? got = null;
        bool cancelled = false;
        c.StartPick(PickShape.Polyline, Color.Red, min, max, p => got = p, () => cancelled = true);
        for (int i = 0; i < clicks; i++) Click(c, 10 + 20 * i, 30);
        switch (end)
        {
            case "Enter" or "Escape": Key(c, end == "Enter" ? Keys.Enter : Keys.Escape); break;
            case "Double": Click(c, 10 + 20 * (clicks - 1), 30, clicks: 2); break;
            case "Right": Mouse(c, "Down", 5, 5, MouseButtons.Right); Mouse(c, "Up", 5, 5, MouseButtons.Right); break;
            case "Cancel": c.CancelPick(); break;
        }
        // expected encodes the outcome: a positive value is the number of points handed to done, 0
        // means cancelled, and -1 means the pick is still running.
        Assert.Equal(expected > 0 ? expected : (int?)null, got?.Count);
        Assert.Equal(expected == 0, cancelled);
        Assert.Equal(expected == -1, c.IsPicking);
    }

    [Fact]
    public void DoneMayStartTheNextPickAndTwoPointPickGivesBothPoints()
    {
        using PdfCanvas c = Canvas();
        var lines = new List<(PointF, PointF)>();
        // The done callback starts the next pick, so the third click begins a new pick and only
        // the first pair is recorded.
        void Next() => c.StartTwoPointPick(Color.Blue, (a, b) => { lines.Add((a, b)); Next(); }, () => { });
        Next();
        Click(c, 10, 20);
        Click(c, 110, 20);
        Click(c, 30, 40);
        Assert.True(c.IsPicking);
        Assert.Equal([(new PointF(10, 20), new PointF(110, 20))], lines);
    }

    [Fact]
    public void MiddleDragPansDuringARectanglePickWithoutEndingIt()
    {
        using PdfCanvas c = Canvas();
        c.ShowPage(new PdfDocumentSource(TinyPdf(), "tiny", "tiny.pdf"), 0, true);
        c.ZoomBy(3);
        List<PointF>? got = null;
        c.StartPick(PickShape.Rectangle, Color.Red, 2, 2, p => got = p, () => { });
        Click(c, 100, 100);
        PointF before = c.PageToScreen(new PointF(100, 50));
        Mouse(c, "Down", 200, 100, MouseButtons.Middle);
        Mouse(c, "Move", 150, 60, MouseButtons.Middle);
        Mouse(c, "Up", 150, 60, MouseButtons.Middle);
        Assert.Null(got);
        Assert.True(c.IsPicking);
        // Dragging by (-50, -40) with the middle button pans the page by the same amount, while
        // the rectangle pick stays open with its one point.
        Near(new PointF(before.X - 50, before.Y - 40), c.PageToScreen(new PointF(100, 50)));
    }

    [Theory]
    [InlineData(true, 97, 52, 100, 50)]  // 端点は線上より優先
    [InlineData(true, 53, 46, 50, 50)]   // 交点は線上より優先
    [InlineData(true, 30, 53, 30, 50)]   // 線上
    [InlineData(true, 30, 70, 30, 70)]   // 届かない
    [InlineData(false, 97, 52, 97, 52)]  // スナップ切り
    public void SnapPrefersEndpointThenCrossingThenLine(bool snap, int x, int y, float px, float py)
    {
        using PdfCanvas c = Canvas();
        c.SnapEnabled = snap;
        c.SnapTolerancePx = 10;
        // With no page shown, screen pixels equal page points here, so these two extra segments
        // cross at (50, 50).
        c.ExtraSnapSegments = () => [(new PointF(0, 50), new PointF(100, 50)), (new PointF(50, 0), new PointF(50, 100))];
        c.RefreshExtraSnap();
        List<PointF>? got = null;
        c.StartPick(PickShape.Polyline, Color.Red, 1, 1, p => got = p, () => { });
        Click(c, x, y);
        Near(new PointF(px, py), got![0]);
    }

    [Fact]
    public void SnapsToTheDrawingsOwnLinesInPagePoints()
    {
        using PdfCanvas c = Canvas();
        c.ShowPage(new PdfDocumentSource(TinyPdf(), "tiny", "tiny.pdf"), 0, true); // 1pt = 2px、原点 (12,12)
        c.SnapEnabled = true;
        c.ExtraSnapSegments = () => [(new PointF(188, 70), new PointF(188, 100))]; // 部材の線上より PDF の端点
        c.RefreshExtraSnap();
        List<PointF>? got = null;
        c.StartPick(PickShape.Polyline, Color.Red, 2, 2, p => got = p, () => { });
        // The line lies 10 pt above the bottom of a 100 pt page, so it shows at y = 90. This click
        // snaps to its right end (190, 90) even though the extra segment at x = 188 is nearer.
        Click(c, 12 + 2 * 189, 12 + 2 * 88); // 横線（表示 y=90）の右端の近く
        // This click snaps to where the vertical line x = 100 crosses the horizontal one.
        Click(c, 12 + 2 * 101, 12 + 2 * 89); // 縦線との交点の近く
        Assert.Equal([new PointF(190, 90), new PointF(100, 90)], got);
    }

    [Fact]
    public void ClicksGoThroughTheHitTest()
    {
        using PdfCanvas c = Canvas();
        var events = new List<string>();
        // Screen x over 100 hits a member. Otherwise the hit is null, which the string
        // concatenation below records as "click ".
        c.ContentHitTest = p => p.X > 100 ? "member" : null!;
        c.ContentClicked += hit => events.Add("click " + hit);
        c.ContentDoubleClicked += hit => events.Add("double " + hit);
        c.ContextMenuRequested += p => events.Add("menu " + p.X);
        c.EmptyDoubleClick += (_, _) => events.Add("empty");
        Click(c, 150, 10);
        Click(c, 50, 10);
        Mouse(c, "Down", 20, 10);
        Mouse(c, "Move", 60, 10); // ドラッグはクリックではない（スクロール）
        Mouse(c, "Up", 60, 10);
        // A right-button release with no press before it still asks for the context menu, at x =
        // 70.
        Mouse(c, "Up", 70, 10, MouseButtons.Right);
        Mouse(c, "DoubleClick", 150, 10);
        // The same double-click gives "empty" before a page is shown and "double member" after.
        c.ShowPage(new PdfDocumentSource(TinyPdf(), "tiny", "tiny.pdf"), 0, true);
        Mouse(c, "DoubleClick", 150, 10);
        Assert.Equal(["click member", "click ", "menu 70", "empty", "double member"], events);
    }
}
