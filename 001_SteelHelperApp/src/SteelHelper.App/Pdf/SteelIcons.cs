/*
 * Draws every toolbar icon with GDI+ into a new bitmap on each call, with no SVG assets. Each
 * public method passes a drawing lambda to Draw. Draw creates a square bitmap of the requested
 * pixel size, turns on antialiasing and scales a 16-unit grid to fill it, so every coordinate and
 * pen width in the lambdas is in grid units. The helpers LinePen, Dot, Triangle and Lens supply
 * the shared round-capped outline pen, filled dots, page arrows and magnifier shape. The color
 * fields are read-only, so the methods can be called in any order, and each returned Bitmap
 * belongs to the caller to dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SteelHelper.App.Pdf;

// 编辑器工具栏矢量图标库（光栅绘制）：
// 统一 16×16 画布、粗细均一的线绘线框风格，线条取 Line 色；
// 工具图标上的强调细节（标注线 / 网格 / 柱编号 / 缝符号）用 Accent 中性蓝。

/// <summary>编辑器工具栏矢量图标工厂。</summary>
/// <remarks>
/// 全部由 GDI+ 即时绘制为像素位图，隔离在此 factory 内（不引入 SVG 依赖，AOT 安全）；
/// 线条色取 Line，强调色取中性蓝。
/// </remarks>
public static class SteelIcons
{
    /// <summary>
    /// Line color, used for outlines, solid fills such as slabs and the Select pointer, and, at low
    /// alpha, for translucent bodies.
    /// </summary>
    private static readonly Color Line = Color.FromArgb(64, 72, 84);
    /// <summary>
    /// Accent color. Dot uses it when no color is passed, and most emphasis strokes use it, such as
    /// dashes, arrows and bolt points.
    /// </summary>
    private static readonly Color Accent = Color.FromArgb(64, 122, 186);
    /// <summary>
    /// Used only by Column's center dot, which sets that icon apart from Post; Post draws the same
    /// frames with an Accent dot.
    /// </summary>
    private static readonly Color ColumnAccent = Color.FromArgb(208, 60, 50);

    /// <summary>
    /// Logical canvas width and height in drawing units. Draw divides the pixel size by it, so a
    /// size of 32 gives a factor of 2 and the grid center (8, 8) lands on pixel (16, 16).
    /// </summary>
    private const int Grid = 16;

    /// <summary>默认图标像素尺寸。</summary>
    public const int Size = 32;

    /// <summary>
    /// Runs the given lambda against a Graphics already scaled to the grid, then returns the filled
    /// bitmap. Only the Graphics is disposed here; the bitmap goes back to the caller.
    /// </summary>
    private static Bitmap Draw(int size, Action<Graphics> draw)
    {
        var bmp = new Bitmap(size, size);
        // The Graphics is disposed when this method returns, so a draw lambda must not keep a
        // reference to g.
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The float cast matters. With size 24, integer division would give 24 / 16 = 1 and leave
        // a third of the bitmap empty, while the float division gives the correct factor of 1.5.
        g.ScaleTransform(size / (float)Grid, size / (float)Grid);
        // The scale transform also scales pen widths. The default 1.4-unit pen is therefore 2.8
        // pixels wide at size 32 and 1.4 pixels at size 16.
        draw(g);
        return bmp;
    }

    /// <summary>
    /// Returns a new Pen on every call, so each caller wraps it in using. Round joins and caps give
    /// the uniform line style. The width is in grid units, with 1.4 as the default.
    /// </summary>
    private static Pen LinePen(float width = 1.4f) => new(Line, width) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };

    /// <summary>
    /// Fills a circle of radius r centered on (x, y) by building its bounding box from the center.
    /// For example, Dot(g, 4, 11.5) with r = 1.7 fills the box from (2.3, 9.8) with side 3.4. A
    /// null color falls back to Accent.
    /// </summary>
    private static void Dot(Graphics g, float x, float y, float r = 1.7f, Color? color = null)
    {
        using var b = new SolidBrush(color ?? Accent);
        g.FillEllipse(b, x - r, y - r, r * 2, r * 2);
    }

    /// <summary>选择：鼠标指针。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Select(int size) => Draw(size, g =>
    {
        // 指针：箭头 + 细颈线
        PointF[] p =
        {
            new(4.0f, 1.5f), new(4.0f, 12.5f), new(6.8f, 9.8f), new(8.6f, 13.8f),
            new(10.6f, 12.8f), new(8.8f, 9f), new(12.5f, 8.6f),
        };
        // The pointer is filled and then outlined in the same color. The thinner round-joined
        // stroke softens the polygon's sharp corners and widens the shape by half the pen width.
        using var fill = new SolidBrush(Line);
        using var pen = LinePen(1.0f);
        g.FillPolygon(fill, p);
        g.DrawPolygon(pen, p);
    });

    /// <summary>两点距离 / 尺寸：水平标注线 + 两端竖向延长线 + 端点圆点。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Dimension(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.2f);
        // 标注线 + 两端竖向延长线，端点处画实心圆点
        g.DrawLine(pen, 2f, 11f, 14f, 11f);
        // GDI+ y grows downward, so the extension lines rise from the baseline's ends at y 11 up
        // to y 4.5.
        g.DrawLine(pen, 2f, 11f, 2f, 4.5f);
        g.DrawLine(pen, 14f, 11f, 14f, 4.5f);
        using var end = new SolidBrush(Line);
        // Each box has side 3.2 and starts 1.6 before the center, which centers the dots on the
        // baseline ends (2, 11) and (14, 11).
        g.FillEllipse(end, 0.4f, 9.4f, 3.2f, 3.2f);
        g.FillEllipse(end, 12.4f, 9.4f, 3.2f, 3.2f);
    });

    /// <summary>连续距离（标注链）：频繁串联标注轴线，金属结构里"柱间距链"最典型。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Chain(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.2f);
        // 一条水平基线 + 四根竖向延长线，节点处画实心圆点
        g.DrawLine(pen, 1.5f, 10.5f, 14.5f, 10.5f);
        // The same four x positions are used for the extension lines here and for the dots below.
        // The dots are drawn afterwards so that they cover each joint.
        foreach (var x in new[] { 1.5f, 6f, 10f, 14.5f })
        {
            g.DrawLine(pen, x, 10.5f, x, 4.5f);
        }

        using var end = new SolidBrush(Line);
        foreach (var x in new[] { 1.5f, 6f, 10f, 14.5f })
        {
            // A box of side 3 that starts at x − 1.5 and y 9 centers each dot on (x, 10.5), where
            // it meets the baseline.
            g.FillEllipse(end, x - 1.5f, 9f, 3f, 3f);
        }
    });

    /// <summary>角度：起止臂 + 弧夹角（三点角度）。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Angle(int size) => Draw(size, g =>
    {
        // 一条长边作基准线（基线可是画板边/坐标轴）+ 一条斜臂 + 夹角处弧
        using var pen = LinePen();
        g.DrawLine(pen, 2f, 12.5f, 14f, 12.5f);
        // The baseline and the arm meet at the vertex (2, 12.5). The arc's box from (−3.5, 7) with
        // side 11 is centered on that vertex with radius 5.5. Sweeping −38° runs upward from the
        // baseline, close to the arm's own rise of about 39° (dx 10.5, dy −8.5).
        g.DrawLine(pen, 2f, 12.5f, 12.5f, 4f);
        // 以夹角顶点为圆心画一段短弧标出夹角
        g.DrawArc(pen, -3.5f, 7f, 11f, 11f, -38f, 38f);
    });

    /// <summary>量尺：刻度尺条 + 小格刻度。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Ruler(int size) => Draw(size, g =>
    {
        // 一条矩形条，上沿排小格刻度：主格略长
        using var pen = LinePen(1.2f);
        // The bar spans y 5.5 to 11, and the ticks hang down from its top edge.
        g.DrawRectangle(pen, 1.5f, 5.5f, 13f, 5.5f);
        foreach (var x in new[] { 4.5f, 7f, 9.5f, 12f })
        {
            // Ticks at 7 and 12 reach y 9.2 as major marks, and the others stop at 8. The exact
            // float comparison holds because x comes from the same literals.
            g.DrawLine(pen, x, 5.5f, x, x == 7f || x == 12f ? 9.2f : 8f);
        }
    });

    /// <summary>对齐 / 偏移：竖直对齐轴 + 水平偏移。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Alignment(int size) => Draw(size, g =>
    {
        // 两根竖轴 + 底部横轴 + 原点确认点
        using var pen = LinePen(1.1f);
        // Two vertical axes crossed by one horizontal axis at y 11.5. The dots below mark both
        // crossings.
        g.DrawLine(pen, 4f, 1.5f, 4f, 14.5f);
        g.DrawLine(pen, 12f, 1.5f, 12f, 14.5f);
        g.DrawLine(pen, 1.5f, 11.5f, 14.5f, 11.5f);
        Dot(g, 4f, 11.5f);
        Dot(g, 12f, 11.5f);
    });

    /// <summary>剖切：构件外框 + 竖向剖切虚线 + 视向箭头。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Section(int size) => Draw(size, g =>
    {
        // 一条矩形外框（构件平面）+ 中间竖向剖切虚线（强调标识）+ 顶部箭头
        using var cut = new Pen(Accent, 1.4f) { DashStyle = DashStyle.Dash };
        // The cut pen is created before the outline pen, but drawing order is what counts. The
        // dashed cut line is drawn after the rectangle so that it crosses over the frame.
        using var pen = LinePen(1.2f);
        g.DrawRectangle(pen, 2.5f, 5f, 11f, 8f);
        g.DrawLine(cut, 8f, 1.5f, 8f, 14.5f);
        using var arrow = new Pen(Accent, 1.4f);
        // The chevron's apex (8, 1.5) is the top end of the cut line, so the arrow caps it.
        g.DrawLines(arrow, new[] { new PointF(5.5f, 4f), new PointF(8f, 1.5f), new PointF(10.5f, 4f) });
    });

    /// <summary>作图约束 / 吸附：捕捉瞄准镜。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Snap(int size) => Draw(size, g =>
    {
        // 两条相交斜线（约束边线）+ 中心方格（吸附目标）
        using var pen = LinePen(1.2f);
        // These two lines cross near (7.6, 9.1). The accent square, spanning 4.6–10 by 6.6–12,
        // encloses that crossing.
        g.DrawLine(pen, 1.5f, 11.5f, 14.5f, 6.5f);
        g.DrawLine(pen, 5f, 1.5f, 9.5f, 14.5f);
        using var snap = new Pen(Accent, 1.6f);
        g.DrawRectangle(snap, 4.6f, 6.6f, 5.4f, 5.4f);
    });

    /// <summary>编辑列表 / 列表度量清单：圆点 + 横线的列表排。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap List(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.3f);
        // 三个"列表图项"小圆点 + 平行横线，圆点打到列表首列对齐
        foreach (var y in new[] { 4f, 8f, 12f })
        {
            // Dots of radius 1.3 at x 3 end at 4.3, which leaves a gap before each line starts at
            // 6.
            Dot(g, 3f, y, 1.3f);
            g.DrawLine(pen, 6f, y, 13.5f, y);
        }
    });

    /// <summary>打开…：文件夹图标。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Open(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.2f);
        // 文件夹背板轮廓（带标签页）
        PointF[] outline =
        {
            new(1.5f, 12.5f), new(1.5f, 3.5f), new(6f, 3.5f), new(7.5f, 5.5f), new(12.5f, 5.5f), new(12.5f, 7.5f),
        };
        // The back panel is an open polyline ending at (12.5, 7.5), which is the top edge where
        // the front flap is drawn.
        g.DrawLines(pen, outline);
        // 前盖梯形：半透明强调色填充 + 描边
        PointF[] tongue =
        {
            new(1.5f, 12.5f), new(4f, 7.5f), new(15f, 7.5f), new(12.5f, 12.5f), new(1.5f, 12.5f),
        };
        // An alpha of 40 out of 255 lets the back panel show through the flap's tint.
        using var fill = new SolidBrush(Color.FromArgb(40, Accent));
        g.FillPolygon(fill, tongue);
        // DrawLines does not close a shape by itself, so the flap's point list repeats its first
        // point to close the outline.
        g.DrawLines(pen, tongue);
    });

    /// <summary>保存 / 另存为…：软盘。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Save(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.2f);
        // 右上切角的外框 + 顶部金属片 + 下部标签区
        PointF[] outline =
        {
            new(2f, 2.5f), new(11.5f, 2.5f), new(14f, 5f), new(14f, 13.5f), new(2f, 13.5f), new(2f, 2.5f),
        };
        // The cut corner runs from (11.5, 2.5) to (14, 5).
        g.DrawPolygon(pen, outline);
        // The shutter's top lies on the outline's top edge at y 2.5. The label's bottom, at 4.5 +
        // 9 = 13.5, lies on the bottom edge.
        g.DrawRectangle(pen, 4.5f, 2.5f, 6f, 4f);
        g.DrawRectangle(pen, 4.5f, 9f, 7f, 4.5f);
    });

    /// <summary>打印…：打印机。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Print(int size) => Draw(size, g =>
    {
        // 顶部进纸盒 + 机身 + 下部出纸 + 机身右侧指示灯
        using var pen = LinePen(1.2f);
        g.DrawRectangle(pen, 4f, 1.5f, 8f, 3.5f);
        PointF[] body = { new(1.5f, 5f), new(14.5f, 5f), new(14.5f, 10.5f), new(1.5f, 10.5f), new(1.5f, 5f) };
        g.DrawPolygon(pen, body);
        // 出纸：白底矩形压在机身下沿
        using var fill = new SolidBrush(Color.White);
        // The white fill must come after the body polygon. It covers the body's lower edge between
        // x 4 and 12, so the paper appears to come out in front of the printer.
        g.FillRectangle(fill, 4f, 8.5f, 8f, 6f);
        g.DrawRectangle(pen, 4f, 8.5f, 8f, 6f);
        // Small Accent indicator inside the body's right end.
        Dot(g, 12.4f, 6.9f, 1.1f);
    });

    /// <summary>导出为 PDF…：折角页面 + 向下导出箭头。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap ExportPdf(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.2f);
        // A page with its top-right corner cut from (9.5, 1.5) to (12.5, 4.5). The next call draws
        // the fold lines that close that corner.
        PointF[] outline = { new(2.5f, 1.5f), new(9.5f, 1.5f), new(12.5f, 4.5f), new(12.5f, 9f), new(2.5f, 9f), new(2.5f, 1.5f) };
        g.DrawPolygon(pen, outline);
        g.DrawLines(pen, new[] { new PointF(9.5f, 1.5f), new PointF(9.5f, 4.5f), new PointF(12.5f, 4.5f) });
        using var arrow = new Pen(Accent, 1.6f) { EndCap = LineCap.Round, StartCap = LineCap.Round };
        // The arrow shaft starts just below the page bottom (y 9) and ends at 14.5, where the
        // arrowhead's apex is.
        g.DrawLine(arrow, 7.5f, 9.5f, 7.5f, 14.5f);
        g.DrawLines(arrow, new[] { new PointF(5f, 12f), new PointF(7.5f, 14.5f), new PointF(10f, 12f) });
    });

    /// <summary>删除：垃圾桶。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Delete(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.2f);
        // 盖子 + 盖钮 + 上宽下窄的梯形桶身 + 3 道竖纹
        g.DrawLine(pen, 2f, 4f, 14f, 4f);
        // The knob's bottom edge (1.5 + 2.5 = 4) sits on the lid line.
        g.DrawRectangle(pen, 6f, 1.5f, 4f, 2.5f);
        PointF[] body = { new(3.5f, 4f), new(4.5f, 14f), new(11.5f, 14f), new(12.5f, 4f) };
        // The body is an open polyline from lid to lid, 3.5 and 12.5 wide at the top and 4.5 to
        // 11.5 at the bottom, so it narrows downward.
        g.DrawLines(pen, body);
        foreach (var x in new[] { 6.5f, 8f, 9.5f })
        {
            g.DrawLine(pen, x, 6f, x, 12f);
        }
    });

    /// <summary>装配工作面 / 编辑图纸页：叠放页面 + 中心定位点。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Pages(int size) => Draw(size, g =>
    {
        // 后页错位偏右上，前页白底衬底坐于左下 + 中部定位点
        using var pen = LinePen(1.2f);
        g.DrawRectangle(pen, 4.5f, 1.5f, 9f, 11f);                 // 后页
        using var back = new SolidBrush(Color.White);
        // Order matters here. The white fill erases the part of the back page's outline that lies
        // under the front page, and only then is the front outline drawn.
        g.FillRectangle(back, 2f, 3.5f, 9f, 11f);                  // 补位衬底
        g.DrawRectangle(pen, 2f, 3.5f, 9f, 11f);                    // 前页
        Dot(g, 6.5f, 9f, 2f);
    });

    // 页面箭头实心三角
    private static void Triangle(Graphics g, float cx, bool forward)
    {
        // dir mirrors the x offsets. With cx 8 and forward, the points are (5.5, 3.5), (10.5, 8)
        // and (5.5, 12.5), pointing right. Backward gives (10.5, 3.5), (5.5, 8) and (10.5, 12.5),
        // pointing left.
        float dir = forward ? 1f : -1f;
        using var fill = new SolidBrush(Line);
        g.FillPolygon(fill, new[]
        {
            new PointF(cx - 2.5f * dir, 3.5f), new PointF(cx + 2.5f * dir, 8f), new PointF(cx - 2.5f * dir, 12.5f),
        });
    }

    /// <summary>上一页：向左翻的三角。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap PrevPage(int size) => Draw(size, g => Triangle(g, 8f, forward: false));

    /// <summary>下一页：向右翻的三角。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap NextPage(int size) => Draw(size, g => Triangle(g, 8f, forward: true));

    /// <summary>首页：竖杠 + 向左翻三角。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap FirstPage(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.6f);
        // The bar at x 4 and a backward triangle centered at 9.5 leave a gap: the triangle's apex
        // is at 7 and its base at 12.
        g.DrawLine(pen, 4f, 3.5f, 4f, 12.5f);
        Triangle(g, 9.5f, forward: false);
    });

    /// <summary>末页：三角 + 竖杠。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap LastPage(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.6f);
        // This mirrors FirstPage. The forward triangle centered at 6.5 has its base at 4 and its
        // apex at 9, and the bar sits at 12.
        g.DrawLine(pen, 12f, 3.5f, 12f, 12.5f);
        Triangle(g, 6.5f, forward: true);
    });

    // 放大镜：左上镜框，右下手柄
    private static void Lens(Graphics g, Pen pen)
    {
        // The lens circle is centered on (6.5, 6.5) with radius 4.5. The handle starts at (10,
        // 10), close to the rim, and runs to the corner.
        g.DrawEllipse(pen, 2f, 2f, 9f, 9f);
        g.DrawLine(pen, 10f, 10f, 14f, 14f);
    }

    /// <summary>放大：放大镜内带「+」。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap ZoomIn(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.3f);
        Lens(g, pen);
        using var plus = new Pen(Accent, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Both strokes span 4.2 to 8.8 and cross at 6.5, the lens center.
        g.DrawLine(plus, 4.2f, 6.5f, 8.8f, 6.5f);
        g.DrawLine(plus, 6.5f, 4.2f, 6.5f, 8.8f);
    });

    /// <summary>缩小：放大镜内带「−」。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap ZoomOut(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.3f);
        Lens(g, pen);
        using var minus = new Pen(Accent, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The same horizontal stroke as the ZoomIn plus, without the vertical one.
        g.DrawLine(minus, 4.2f, 6.5f, 8.8f, 6.5f);
    });

    /// <summary>适合画布：中心取景框 + 四角展开的角标。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Fit(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.3f);
        g.DrawRectangle(pen, 4.5f, 4.5f, 7f, 7f);                   // 取景框
        PointF[] corners = { new(2f, 2f), new(14f, 2f), new(2f, 14f), new(14f, 14f) };
        // Each corner's sign points toward the canvas center. For the corner (14, 2), dx is −1 and
        // dy is 1, so its two arms run to (11, 2) and (14, 5).
        foreach (var (cx, cy, dx, dy) in corners.Select(p => (p.X, p.Y, p.X < 8 ? 1f : -1f, p.Y < 8 ? 1f : -1f)))
        {
            g.DrawLine(pen, cx, cy, cx + dx * 3f, cy);
            g.DrawLine(pen, cx, cy, cx, cy + dy * 3f);
        }
    });

    /// <summary>选项：6 齿齿盘（齿线 + 根圆 + 内圆孔）。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Options(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.2f);
        // 圆心 8,8：60° 一齿，齿线从半径 3.2 伸到 5.6
        for (var i = 0; i < 6; i++)
        {
            // The angle steps 60° in radians. For i = 1, cos is 0.5 and sin is about 0.866, so the
            // tooth runs from (9.6, 10.8) to (10.8, 12.8).
            var a = i * (Math.PI / 3);
            g.DrawLine(pen, 8 + (float)(Math.Cos(a) * 3.2), 8 + (float)(Math.Sin(a) * 3.2), 8 + (float)(Math.Cos(a) * 5.6), 8 + (float)(Math.Sin(a) * 5.6));
        }

        // The root circle has radius 4.4 around (8, 8). Teeth start at radius 3.2, inside it, so
        // they stay joined to the ring and stick out 1.2 beyond it.
        g.DrawEllipse(pen, 3.6f, 3.6f, 8.8f, 8.8f);  // 根圆
        // Hole of radius 1.8 around the same center.
        g.DrawEllipse(pen, 6.2f, 6.2f, 3.6f, 3.6f);  // 内圆孔
    });

    /// <summary>布置视口矩形区：矩形外框 + 对角角点。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Rectangle(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.3f);
        g.DrawRectangle(pen, 2.5f, 4f, 11f, 8f);
        // The dots mark the top-left and bottom-right corners (2.5 + 11, 4 + 8) as the two points
        // that define the rectangle.
        Dot(g, 2.5f, 4f);
        Dot(g, 13.5f, 12f);
    });

    /// <summary>布置视口条区：上下两条横线 + 中间虚线。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Band(int size) => Draw(size, g =>
    {
        // 两条水平边界线 + 中间一条水平虚线的范围线（虚线颜色用 Accent 强调）
        using var pen = LinePen(1.3f);
        g.DrawLine(pen, 1.5f, 5f, 14.5f, 5f);
        g.DrawLine(pen, 1.5f, 11f, 14.5f, 11f);
        using var dash = new Pen(Accent, 1f) { DashStyle = DashStyle.Dash };
        // The dashed midline at y 8 lies halfway between the boundaries at 5 and 11.
        g.DrawLine(dash, 1.5f, 8f, 14.5f, 8f);
    });

    /// <summary>布置视口多边形：多边形轮廓 + 顶点圆点。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Polygon(int size) => Draw(size, g =>
    {
        PointF[] v =
        {
            new(2.5f, 6f), new(8f, 2f), new(13.5f, 6.5f), new(11f, 13.5f), new(4.5f, 12.5f),
        };
        using var pen = LinePen(1.3f);
        g.DrawPolygon(pen, v);
        // The dots are drawn after the outline so each vertex marker sits on top of the edges that
        // meet there.
        foreach (var p in v)
        {
            Dot(g, p.X, p.Y, 1.3f);
        }
    });

    /// <summary>布置视口圆形：圆 + 圆心 + 半径辐条。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Circle(int size) => Draw(size, g =>
    {
        using var pen = LinePen(1.3f);
        g.DrawEllipse(pen, 2.5f, 2.5f, 11f, 11f);
        using var spoke = new Pen(Accent, 1f) { DashStyle = DashStyle.Dash };
        // The spoke runs from the center to the circle's right edge at 13.5, which is radius 5.5.
        // The center dot is drawn last and covers the spoke's start.
        g.DrawLine(spoke, 8f, 8f, 13.5f, 8f);
        Dot(g, 8f, 8f, 1.5f);
    });

    /// <summary>开孔：实线外框内一圈虚线框。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Opening(int size) => Draw(size, g =>
    {
        // 外框实线 + 内部虚线框代表开孔
        using var pen = LinePen(1.3f);
        // The frame is built from four separate lines. Its top and bottom at 4 and 12 are shared
        // with the dashed inner rectangle, whose dashes overlay them.
        g.DrawLine(pen, 1.5f, 4f, 14.5f, 4f);
        g.DrawLine(pen, 1.5f, 12f, 14.5f, 12f);
        g.DrawLine(pen, 1.5f, 4f, 1.5f, 12f);
        g.DrawLine(pen, 14.5f, 4f, 14.5f, 12f);
        using var dash = new Pen(Accent, 1.2f) { DashStyle = DashStyle.Dash };
        g.DrawRectangle(dash, 5f, 4f, 6f, 8f);
    });

    /// <summary>墙体开洞：带门洞的墙体。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap WallOpening(int size) => Draw(size, g =>
    {
        // 上下两道墙 + 左右断口（门洞）强调色实线封边
        using var pen = LinePen(1.5f);
        // Each wall stops at 5.5 and resumes at 10.5, leaving a 5-unit gap that the accent jambs
        // close on both sides.
        g.DrawLine(pen, 1.5f, 5f, 5.5f, 5f);
        g.DrawLine(pen, 1.5f, 11f, 5.5f, 11f);
        g.DrawLine(pen, 10.5f, 5f, 14.5f, 5f);
        g.DrawLine(pen, 10.5f, 11f, 14.5f, 11f);
        using var cut = new Pen(Accent, 1.4f);
        g.DrawLine(cut, 5.5f, 5f, 5.5f, 11f);
        g.DrawLine(cut, 10.5f, 5f, 10.5f, 11f);
    });

    /// <summary>墙面模板：半透明墙体矩形 + 左右两侧不同色的剖切线，区分内外侧。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap FaceFormwork(int size) => Draw(size, g =>
    {
        // An alpha of 70 makes the body translucent Line gray, with its outline drawn over it
        // afterwards.
        using var fill = new SolidBrush(Color.FromArgb(70, Line));
        g.FillRectangle(fill, 5f, 5f, 6f, 8f);
        using var body = LinePen(1.1f);
        g.DrawRectangle(body, 5f, 5f, 6f, 8f);

        // 左右剖切线：左侧 Accent 蓝，右侧橙色，直接区分内外侧
        using var sLeft = new Pen(Accent, 2.2f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
        g.DrawLine(sLeft, 3.2f, 3.5f, 3.2f, 14.5f);

        // The same orange as the Warning mark; it tells the right side from the Accent left side.
        using var sRight = new Pen(Color.FromArgb(226, 132, 40), 2.2f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
        g.DrawLine(sRight, 12.8f, 3.5f, 12.8f, 14.5f);
    });

    /// <summary>模板：半透明柱体 + 左右两侧同色剖切线。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Formwork(int size) => Draw(size, g =>
    {
        // 柱体框：落在 6×8 元素上
        using var fill = new SolidBrush(Color.FromArgb(70, Line));
        g.FillRectangle(fill, 5f, 5f, 6f, 8f);

        // 左右剖切线：两侧同用 Accent
        using var side = new Pen(Accent, 2.2f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
        // Unlike FaceFormwork, the side lines are drawn before the outline and both use Accent.
        // The two don't overlap, so the order has no visible effect.
        g.DrawLine(side, 3.2f, 3.5f, 3.2f, 14.5f);
        g.DrawLine(side, 12.8f, 3.5f, 12.8f, 14.5f);

        using var body = LinePen(1.1f);
        g.DrawRectangle(body, 5f, 5f, 6f, 8f);
    });

    /// <summary>柱：结实的柱体矩形 + 中心柱体实心小点。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Column(int size) => Draw(size, g =>
    {
        // 内外双层方框 + 中心实心红点（ColumnAccent 强调柱体的"承载焦点"）
        using var wall = LinePen(1.4f);
        g.DrawRectangle(wall, 3.5f, 3.5f, 9f, 9f);
        g.DrawRectangle(wall, 5.3f, 5.3f, 5.4f, 5.4f);
        // The inner frame is inset 1.8 on each side, and the center dot uses ColumnAccent rather
        // than Dot's Accent default.
        Dot(g, 8f, 8f, 1.5f, ColumnAccent);
    });

    /// <summary>梁：横向粗线 + 两端节点圆点。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Girder(int size) => Draw(size, g =>
    {
        // The thick flat-capped bar ends exactly at 2 and 14. The end dots, centered at 2.6 and
        // 13.4 with radius 1.7, cover both ends.
        using var pen = new Pen(Line, 2.6f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
        g.DrawLine(pen, 2, 8, 14, 8);
        Dot(g, 2.6f, 8f, 1.7f);
        Dot(g, 13.4f, 8f, 1.7f);
    });

    /// <summary>小梁：双边框横梁 + 中央连接竖线。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Beam(int size) => Draw(size, g =>
    {
        // 上下双横轴构成梁的"翼板"；中间竖线代表腹板，画出 I 形意象
        using var pen = new Pen(Line, 2.2f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
        g.DrawLine(pen, 2, 3.5f, 14, 3.5f);
        g.DrawLine(pen, 2, 12.5f, 14, 12.5f);
        using var mid = LinePen(1.3f);
        // The web runs exactly between the two flanges at 3.5 and 12.5, and the dots sit on its
        // junctions with them.
        g.DrawLine(mid, 8f, 3.5f, 8f, 12.5f);
        // 节点标记
        Dot(g, 8f, 3.5f, 1.3f);
        Dot(g, 8f, 12.5f, 1.3f);
    });

    /// <summary>斜支撑：矩形包络 + 对角斜撑线。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Brace(int size) => Draw(size, g =>
    {
        // 包络矩形 + 从左下延伸到右上的对角线（Accent 色强调支撑方向）
        using var env = LinePen(1.1f);
        g.DrawRectangle(env, 2.5f, 3f, 11f, 10f);
        using var brace = new Pen(Accent, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The diagonal runs corner to corner of the envelope, from bottom-left (2.5, 13) to
        // top-right (13.5, 3).
        g.DrawLine(brace, 2.5f, 13f, 13.5f, 3f);
    });

    /// <summary>檩条：平行横线代表钢板带。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Purlin(int size) => Draw(size, g =>
    {
        // 四条平行横线代表檩条
        using var pen = LinePen(1.2f);
        // Four lines spaced 3 units apart.
        foreach (var y in new[] { 3.5f, 6.5f, 9.5f, 12.5f })
        {
            g.DrawLine(pen, 2f, y, 14f, y);
        }
    });

    /// <summary>压型板：梯形波截面折线。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Deck(int size) => Draw(size, g =>
    {
        // 一条梯形波折线，水平铺设钢屋面效果
        using var pen = LinePen(1.4f);
        // Ribs sit at y 6 and troughs at y 11, with sloped sides 1.2 units wide, giving the
        // trapezoid profile.
        PointF[] wave = { new(1.5f, 11), new(4, 11), new(5.2f, 6), new(7.6f, 6), new(8.8f, 11), new(11.2f, 11), new(12.4f, 6), new(14.5f, 6) };
        g.DrawLines(pen, wave);
    });

    /// <summary>立面：框架立面 + 地坪线。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Elevation(int size) => Draw(size, g =>
    {
        // 两条横线 = 顶 + 中（标高界线），两条竖线 = 两侧柱（钢框架立面）
        using var pen = new Pen(Line, 2.2f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
        g.DrawLine(pen, 3.1f, 2.9f, 12.9f, 2.9f);
        g.DrawLine(pen, 3.1f, 8.1f, 12.9f, 8.1f);
        // The posts start on the top beam at y 2.9 and drop to 13.2, just above the ground line.
        g.DrawLine(pen, 4.2f, 2.9f, 4.2f, 13.2f);
        g.DrawLine(pen, 11.8f, 2.9f, 11.8f, 13.2f);
        // 标高底线：地坪基准线
        using var ground = new Pen(Accent, 2f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
        // The ground line spans nearly the full canvas, from 1 to 15, wider than the frame.
        g.DrawLine(ground, 1, 14.2f, 15, 14.2f);
    });

    /// <summary>网格线：交叉虚线 + 环绕圆节点。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap GridLines(int size) => Draw(size, g =>
    {
        // 两条交叉的点划线 + 右上一个圆节点（"开启/关闭网格线"的示意）
        using var dash = new Pen(Accent, 1.1f) { DashPattern = new[] { 5f, 1.6f, 1.2f, 1.6f } };
        // DashPattern entries are multiples of the pen width. With width 1.1, the pattern gives a
        // 5.5-unit dash, a 1.76 gap, a 1.32 dot and a 1.76 gap.
        g.DrawLine(dash, 1, 10, 15, 10);
        g.DrawLine(dash, 6, 1, 6, 15);
        using var node = LinePen(1.2f);
        // A node circle centered at (12.25, 4.25) with radius 2.75, in the top-right corner clear
        // of both dashed lines.
        g.DrawEllipse(node, 9.5f, 1.5f, 5.5f, 5.5f);
    });

    /// <summary>拼接：水平主梁 + 拼接板 + 四颗螺栓点。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Splice(int size) => Draw(size, g =>
    {
        // 水平主梁 + 6×8 拼接板
        // + 板上四颗螺栓点突出"接头锚点"
        using var beam = new Pen(Line, 2.2f) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
        g.DrawLine(beam, 1.5f, 8, 14.5f, 8);
        using var plate = LinePen(1.2f);
        // The plate spans 5–11 by 4–12 and is centered on the beam at y 8.
        g.DrawRectangle(plate, 5, 4, 6, 8);
        using var pt = new SolidBrush(Accent);
        foreach (var x in new[] { 6.4f, 9.6f })
        {
            foreach (var y in new[] { 5.6f, 10.4f })
            {
                // The nested loops place the four bolts at (6.4, 5.6), (6.4, 10.4), (9.6, 5.6) and
                // (9.6, 10.4), each of radius 0.9, inside the plate.
                g.FillEllipse(pt, x - 0.9f, y - 0.9f, 1.8f, 1.8f);
            }
        }
    });

    /// <summary>剪力件：两条平行竖线 + 两道横向强调条。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Joint(int size) => Draw(size, g =>
    {
        // 两道平行的竖线 + 两道横向强调条
        using var pen = LinePen(1.3f);
        g.DrawLine(pen, 5, 1.5f, 5, 14.5f);
        g.DrawLine(pen, 11, 1.5f, 11, 14.5f);
        using var seal = new SolidBrush(Accent);
        // The bars span 3.5 to 12.5, so they extend past both vertical lines at 5 and 11.
        g.FillRectangle(seal, 3.5f, 5f, 9f, 1.6f);
        g.FillRectangle(seal, 3.5f, 9.4f, 9f, 1.6f);
    });

    /// <summary>立柱：内外双层方框 + 中心实心点（Accent）。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Post(int size) => Draw(size, g =>
    {
        // 与柱图标同款双层方框，中心点改用 Accent
        using var wall = LinePen(1.4f);
        g.DrawRectangle(wall, 3.5f, 3.5f, 9f, 9f);
        g.DrawRectangle(wall, 5.3f, 5.3f, 5.4f, 5.4f);
        // The same frames as Column, but Dot's default Accent color replaces ColumnAccent.
        Dot(g, 8f, 8f, 1.5f);
    });

    /// <summary>柱脚：柱身双线 + 底板 + 锚栓。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap ColumnBase(int size) => Draw(size, g =>
    {
        // 上部是柱身：两条平行竖线 + 底部是实心底板
        // 底板下两根锚栓强调"锚接本体"
        using var pen = LinePen(1.3f);
        // The shaft lines end at y 10, where the base plate begins.
        g.DrawLine(pen, 6, 1.5f, 6, 10);
        g.DrawLine(pen, 10, 1.5f, 10, 10);
        using var fill = new SolidBrush(Line);
        // The plate runs from 10 to 11.8, and the anchor bolts start at its bottom edge.
        g.FillRectangle(fill, 2.5f, 10f, 11f, 1.8f);        // 柱脚底板实心矩形
        using var anchor = new Pen(Accent, 1.4f);
        g.DrawLine(anchor, 4, 11.8f, 4, 14.5f);                // 左锚栓
        g.DrawLine(anchor, 12, 11.8f, 12, 14.5f);              // 右锚栓
    });

    /// <summary>楼层：三条整宽楼板 + 左侧竖向连接。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Floors(int size) => Draw(size, g =>
    {
        // 上下三条整宽实心横条 + 左侧层间竖线
        // 横条颜色 Line，竖线 Accent
        using var slab = new SolidBrush(Line);
        foreach (var y in new[] { 3f, 7.1f, 11.2f })
        {
            // Each slab is 1.8 units thick, with tops at 3, 7.1 and 11.2.
            g.FillRectangle(slab, 2, y, 12, 1.8f);
        }
        using var riser = new Pen(Accent, 1.2f);
        // The risers only fill the gaps between slabs: the first runs from 3 + 1.8 = 4.8 to 7.1
        // and the second from 8.9 to 11.2.
        g.DrawLine(riser, 3.5f, 4.8f, 3.5f, 7.1f);
        g.DrawLine(riser, 3.5f, 8.9f, 3.5f, 11.2f);
    });

    /// <summary>标记表：表格外框 + 表头分隔 + 列分隔 + 强调色表头。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Marks(int size) => Draw(size, g =>
    {
        // 外框 + 表头横线 + 首列竖线，表头用 Accent 填充
        using var pen = LinePen(1.2f);
        g.DrawRectangle(pen, 2, 2.5f, 12, 11);
        g.DrawLine(pen, 2, 6, 14, 6);
        g.DrawLine(pen, 6, 6, 6, 13.5f);
        using var seal = new SolidBrush(Accent);
        // The header fill is inset 0.6 inside the frame and ends at 5.4, so it doesn't cover the
        // frame stroke or the header line at 6.
        g.FillRectangle(seal, 2.6f, 3.1f, 10.8f, 2.3f);
    });

    /// <summary>警示：三角 + 实心感叹标。</summary>
    /// <param name="size">像素尺寸（16×16 栅格）。</param>
    /// <returns>图标位图。</returns>
    public static Bitmap Warning(int size) => Draw(size, g =>
    {
        // The apex is at (8, 2) and the base runs along y 13.5.
        PointF[] tri = { new(8f, 2f), new(15f, 13.5f), new(1f, 13.5f) };
        using var pen = LinePen(1.4f);
        g.DrawPolygon(pen, tri);
        using var mark = new SolidBrush(Color.FromArgb(226, 132, 40));
        // The bar spans 7.2 to 8.8 and is centered on x 8. The dot below is centered at (8, 11.9).
        g.FillRectangle(mark, 7.2f, 6f, 1.6f, 4.2f);
        g.FillEllipse(mark, 7.1f, 11f, 1.8f, 1.8f);
    });
}
