/*
 * Renders one PDF page to a bitmap and overlays the members picked on it, for both printing and
 * PDF export. Render works in two coordinate systems. Page points become bitmap pixels through sx
 * and sy, and building coordinates reach the page through that page's calibration. It draws grid
 * lines first, then members filtered by visibility, page and an optional floor, then attachment
 * markers, then a legend of the distinct name and colour pairs met while drawing members. Line
 * widths and font size scale with unit, so the overlay keeps its look at any render scale.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Printing;

/// <summary>
/// 計測図：図面ページの画像に、そのページで拾った部材を色分けして重ねる。
/// 印刷（<see cref="DrawingPrinter"/>）と PDF 書き出しの両方がここを通る。
/// </summary>
public static class MeasureDrawing
{
    /// <summary>工区の色（工区の並び順に回す）。</summary>
    private static readonly Color[] ZoneColors =
    [
        Color.FromArgb(222, 60, 50), Color.FromArgb(40, 110, 230), Color.FromArgb(0, 150, 80),
        Color.FromArgb(235, 130, 0), Color.FromArgb(140, 70, 190), Color.FromArgb(0, 150, 170),
        Color.FromArgb(200, 50, 140), Color.FromArgb(120, 120, 0),
    ];

    /// <summary>種別・工区が無い部材の色。</summary>
    private static readonly Color NoColor = Color.FromArgb(128, 128, 128);

    /// <summary>
    /// Colour of the square markers drawn at attachment locations.
    /// </summary>
    private static readonly Color AttachmentColor = Color.FromArgb(120, 60, 190);

    /// <summary>
    /// <paramref name="page"/> を <paramref name="scale"/> 倍（1 = 1 ポイント 1 ピクセル）で描き、部材・通り芯・附属部材・凡例を重ねる。
    /// </summary>
    public static Bitmap Render(SteelProject project, CalcResult result, PdfDocumentSource doc, int page, double scale,
        MeasureDrawingOptions options)
    {
        var bmp = doc.RenderPage(page, scale);
        var size = doc.PageSizes[page];
        // Example: a 595 × 842 pt page rendered at scale 2 gives about 1190 × 1684 px, so sx ≈ sy
        // ≈ 2 and unit ≈ 2.
        float sx = bmp.Width / size.Width, sy = bmp.Height / size.Height, unit = (sx + sy) / 2;
        PointF ToPx(PointF p) => new(p.X * sx, p.Y * sy);
        PointF RawPx(Pt p) => new((float)p.X * sx, (float)p.Y * sy);

        var calibration = project.CalibrationOf(doc.Id, page);
        var legend = new List<(string Name, Color Color)>();
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The font size is in pixels, 7 per unit with a floor of 6; at unit 2 that is 14 px.
        using var font = new Font("Yu Gothic UI", Math.Max(6f, 7f * unit), FontStyle.Bold, GraphicsUnit.Pixel);

        // 通り芯（図面で拾ったものはその線、ほかは座標から引いた線）
        if (options.Grids)
        {
            foreach (var grid in project.Model.Grids)
            {
                // A grid counts as picked only when its stored geometry belongs to this drawing
                // and page. Otherwise its line is derived through the calibration, which can
                // return null.
                bool picked = project.GridGeometries.TryGetValue(grid.Id, out var geometry)
                    && geometry.DrawingId == doc.Id && geometry.PageNumber == page;
                (PointF A, PointF B)? line = picked ? (geometry.A, geometry.B)
                    : SteelProject.GridLineOnPage(calibration, grid, size);
                // Grids that cannot be placed on this page are skipped.
                if (line is not { } l) continue;
                var color = picked ? OverlayColors.GridPicked : OverlayColors.GridFromMaster;
                using var pen = new Pen(color, 0.8f * unit) { DashStyle = DashStyle.DashDot };
                var (a, b) = (ToPx(l.A), ToPx(l.B));
                g.DrawLine(pen, a, b);
                // The name is labelled at both ends of the line.
                Label(g, grid.Name, font, color, a);
                Label(g, grid.Name, font, color, b);
            }
        }

        // 部材
        var onPage = result.Ordered.Where(r => r.Member.Visible && r.Member.DrawingId == doc.Id
            && r.Member.PageNumber == page && r.Member.RawPoints.Count > 0).ToList();
        // onPage is not filtered by floor, because the attachment step below needs every member on
        // the page; the floor filter applies only to drawing here.
        foreach (var r in onPage.Where(r => options.FloorId is not { } fl || r.Member.FloorId == fl))
        {
            var member = r.Member;
            string name;
            Color color;
            if (options.ColorBy == DrawingColorBy.Zone)
            {
                int zone = project.Model.ZoneIndexOf(member);
                name = project.Model.ZoneOf(member)?.Name ?? "工区なし";
                // Zone colours cycle by zone order: index 9 with 8 colours gives the second
                // colour, and -1 means no zone and gets grey.
                color = zone < 0 ? NoColor : ZoneColors[zone % ZoneColors.Length];
            }
            else
            {
                name = r.Kind?.Name ?? "種別なし";
                // The member's own colour wins, then the kind colour, then grey; alpha is forced
                // to 255.
                color = Color.FromArgb(255, Color.FromArgb(member.Color != 0 ? member.Color : r.Kind?.Color ?? NoColor.ToArgb()));
            }
            // The legend keeps first-seen order and one entry per name and colour pair.
            if (!legend.Contains((name, color))) legend.Add((name, color));

            var points = member.RawPoints.Select(RawPx).ToArray();
            using var pen = new Pen(color, 1.6f * unit) { LineJoin = LineJoin.Round };
            // Point-shaped kinds and single-point members are both drawn as a circle with a cross
            // at the first point.
            if (r.Kind?.Shape == MemberShape.Point || points.Length == 1)
            {
                // 柱は位置を丸と十字で示す
                float rad = 4f * unit, arm = 6f * unit;
                var c = points[0];
                using var fill = new SolidBrush(Color.FromArgb(60, color));
                g.FillEllipse(fill, c.X - rad, c.Y - rad, rad * 2, rad * 2);
                g.DrawEllipse(pen, c.X - rad, c.Y - rad, rad * 2, rad * 2);
                g.DrawLine(pen, c.X - arm, c.Y, c.X + arm, c.Y);
                g.DrawLine(pen, c.X, c.Y - arm, c.X, c.Y + arm);
            }
            else if (r.Role == KindRole.Deck && points.Length >= 3)
            {
                // A deck needs at least three points for a polygon; a deck with two points falls
                // through to the polyline branch.
                using var fill = new SolidBrush(Color.FromArgb(48, color));
                g.FillPolygon(fill, points);
                g.DrawPolygon(pen, points);
            }
            else if (r.Role == KindRole.Purlin && PurlinLayout.Count(member) > 1)
            {
                // Purlins laid out as more than one line are drawn line by line through the
                // calibration; a single purlin uses its raw points.
                foreach (var (from, to) in SteelProject.PurlinLinesOnPage(member, calibration))
                    g.DrawLine(pen, ToPx(from), ToPx(to));
            }
            else
            {
                // Reaching this branch means there are two or more points, which DrawLines
                // requires.
                g.DrawLines(pen, points);
            }
        }

        // 継手・仕口・柱脚の位置
        if (options.Attachments && calibration.IsCalibrated)
        {
            // Attachments come from the whole result, so only those whose source member lies on
            // this page, on any floor, are kept. An uncalibrated page skips markers entirely,
            // because building coordinates cannot be placed on it.
            var sources = onPage.Select(r => r.Member.Id).ToHashSet();
            using var pen = new Pen(AttachmentColor, 1.2f * unit);
            float half = 3f * unit;
            foreach (var attachment in result.Attachments)
            {
                if (!sources.Contains(attachment.SourceMemberId)
                    || options.FloorId is { } fl && attachment.FloorId != fl) continue;
                // Locations that do not map onto the page are skipped.
                if (SteelProject.FromBuilding(calibration, attachment.Location) is not { } p) continue;
                var s = ToPx(p);
                // The marker is a square with sides of 6 px per unit, centred on the point.
                g.DrawRectangle(pen, s.X - half, s.Y - half, half * 2, half * 2);
            }
        }

        if (options.Legend && legend.Count > 0)
            DrawLegend(g, legend, font, unit);
        return bmp;
    }

    /// <summary>白地の上に文字を置く（線の端・交点で読めるように）。</summary>
    private static void Label(Graphics g, string text, Font font, Color color, PointF at)
    {
        // The text is centred on the point over a mostly opaque white box, so it stays readable on
        // top of lines.
        var size = g.MeasureString(text, font);
        var rect = new RectangleF(at.X - size.Width / 2, at.Y - size.Height / 2, size.Width, size.Height);
        using var back = new SolidBrush(Color.FromArgb(225, Color.White));
        using var brush = new SolidBrush(color);
        g.FillRectangle(back, rect);
        g.DrawString(text, font, brush, rect.X, rect.Y);
    }

    /// <summary>凡例を右上に描く。</summary>
    private static void DrawLegend(Graphics g, List<(string Name, Color Color)> legend, Font font, float unit)
    {
        float pad = 4f * unit, swatch = 14f * unit, lineH = font.GetHeight(g) * 1.3f;
        float textW = legend.Max(e => g.MeasureString(e.Name, font).Width);
        // The right edge of the box ends two pads inside the visible area; its height is one lineH
        // per entry plus a pad above and below.
        var box = new RectangleF(g.VisibleClipBounds.Right - textW - swatch - pad * 5,
            pad * 2, textW + swatch + pad * 3, lineH * legend.Count + pad * 2);
        using var back = new SolidBrush(Color.White);
        using var frame = new Pen(Color.FromArgb(90, 90, 90), 0.6f * unit);
        g.FillRectangle(back, box);
        g.DrawRectangle(frame, box.X, box.Y, box.Width, box.Height);
        float y = box.Y + pad;
        foreach (var (name, color) in legend)
        {
            using var pen = new Pen(color, 2.4f * unit);
            using var brush = new SolidBrush(Color.Black);
            g.DrawLine(pen, box.X + pad, y + lineH / 2, box.X + pad + swatch, y + lineH / 2);
            // The text is centred vertically in its row, whose lineH is 1.3 times the font height.
            g.DrawString(name, font, brush, box.X + pad * 2 + swatch, y + (lineH - font.GetHeight(g)) / 2);
            y += lineH;
        }
    }
}
