/*
 * Prints an estimate report as a print document made of an optional cover page followed by table
 * sections and flow sections, each laid out portrait or landscape. Paginate turns the sections
 * into a list of PageSpec records before output. OnBeginPrint calls Paginate and resets the page
 * cursor, OnQueryPageSettings sets each page's orientation from that list, and OnPrintPage draws
 * the current page and its footer and then advances the cursor. Table column edges and row heights
 * are measured once per section and cached in _metrics, so pagination and drawing share one
 * layout. All coordinates are in hundredths of an inch.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace SteelHelper.App.Reporting;

/// <summary>
/// 積算書を印刷する印刷ドキュメント。
/// 各セクション用紙ごとに縦向き・横向きを切り替え、行単位で改ページします。
/// 座標は印刷の既定単位（1/100インチ）で描画します。
/// </summary>
public sealed class ReportDocument : PrintDocument
{
    /// <summary>データ行の高さ</summary>
    private const int RowHeight = 17;

    /// <summary>見出し行の高さ</summary>
    private const int HeaderRowHeight = 22;

    /// <summary>列幅の下限</summary>
    private const float MinColumnWidth = 16f;

    /// <summary>折り返し列の幅の下限</summary>
    private const float MinWrapWidth = 40f;

    /// <summary>数値列の幅の基準にする桁数</summary>
    private const int NumberColumnDigits = 5;

    /// <summary>文字幅の計測誤差を吸収する余裕</summary>
    private const float ColumnSlack = 3f;

    /// <summary>セルの左右の内側余白</summary>
    private const float CellPadding = 3f;

    /// <summary>節タイトルの高さ</summary>
    private const int SectionTitleHeight = 36;

    /// <summary>ページ下部に予約するフッター領域の高さ</summary>
    private const int FooterHeight = 26;

    /// <summary>
    /// When null, no cover page is added, and DrawCover is never reached.
    /// </summary>
    private readonly CoverInfo? _cover;
    private readonly List<IReportPart> _sections;
    private readonly ILicenseService _license;
    private readonly string _footerText;

    /// <summary>
    /// Rebuilt by each Paginate call; _pageIndex is the cursor shared by OnQueryPageSettings,
    /// OnPrintPage and the page number in DrawFooter.
    /// </summary>
    private List<PageSpec> _pages = [];
    private int _pageIndex;

    /// <summary>
    /// These fonts belong to this document and are released in Dispose.
    /// </summary>
    private readonly Font _fontCoverTitle = new("Yu Gothic UI", 26, FontStyle.Bold);
    private readonly Font _fontCoverItem = new("Yu Gothic UI", 11);
    private readonly Font _fontCoverTotal = new("Yu Gothic UI", 16, FontStyle.Bold);
    private readonly Font _fontTitle = new("Yu Gothic UI", 13, FontStyle.Bold);
    private readonly Font _fontHeader = new("Yu Gothic UI", 8.5f, FontStyle.Bold);    // 表の見出し
    private readonly Font _font = new("Yu Gothic UI", 8.5f);                          // 表の本文
    private readonly Font _fontBold = new("Yu Gothic UI", 8.5f, FontStyle.Bold);      // 表の小計/合計
    private readonly Font _fontSmall = new("Yu Gothic UI", 7.5f);                     // フッター
    private readonly Font _fontTiny = new("Yu Gothic UI", 6);
    private readonly Font _fontTinyBold = new("Yu Gothic UI", 6, FontStyle.Bold);
    private readonly Font _fontMono = new("Consolas", 9);

    /// <summary>折り返しありの文字書式（centerで中央揃え）</summary>
    private static StringFormat WrapFormat(bool center = false) => new()
    {
        Alignment = center ? StringAlignment.Center : StringAlignment.Near,
        LineAlignment = center ? StringAlignment.Center : StringAlignment.Near,
        Trimming = StringTrimming.None
    };

    public ReportDocument(CoverInfo? cover, List<IReportPart> sections, ILicenseService license, string footerText)
    {
        _cover = cover;
        _sections = sections;
        _license = license;
        // A4 in hundredths of an inch is 827 by 1169. LayoutBounds swaps these dimensions for
        // landscape sections.
        DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169) { RawKind = (int)PaperKind.A4 };
        _footerText = footerText;
        DocumentName = "積算書";
    }

    /// <summary>この印刷で出力されるページ数</summary>
    public int CountPages()
    {
        // Re-paginates from scratch, which also clears the cached table metrics, so the count
        // reflects the current page settings.
        Paginate();
        return _pages.Count;
    }

    /// <summary>
    /// 表のセクションの印刷用の列幅（1/100インチ。合計が印字可能幅に一致）。
    /// </summary>
    public IReadOnlyList<float> ColumnWidths(int sectionIndex)
    {
        // An out-of-range index or a flow section yields an empty list.
        if (_sections.ElementAtOrDefault(sectionIndex) is not ReportSection section)
        {
            return [];
        }
        // Edges has one more entry than there are columns. Because Measure pins the last edge to
        // the right margin, the differences sum to the printable width.
        var xs = Measure(sectionIndex, section, LayoutBounds(section.Landscape)).Edges;
        return Enumerable.Range(0, section.Columns.Length).Select(i => xs[i + 1] - xs[i]).ToArray();
    }

    /// <summary>この印刷がライセンスで制限なく出力できるか（体験版はfalse）</summary>
    public bool IsPurchased => _license.IsPurchased;

    /// <summary>印刷の向きごとの出力領域（用紙サイズから余白を除いた範囲。横向きは幅と高さを入れ替える）</summary>
    private Rectangle LayoutBounds(bool landscape)
    {
        // Uses the document's default settings, not the per-page settings passed to the print
        // events.
        var ps = DefaultPageSettings;
        var margins = ps.Margins;
        var width = ps.PaperSize.Width;
        var height = ps.PaperSize.Height;
        // For example, with margins of 100 on every side, A4 gives 627 by 969 in portrait and 969
        // by 627 in landscape.
        if (landscape)
        {
            (width, height) = (height, width);
        }
        return new Rectangle(margins.Left, margins.Top,
            width - margins.Left - margins.Right, height - margins.Top - margins.Bottom);
    }

    private void Paginate()
    {
        // Clearing the metrics cache forces every table to be re-measured against the current
        // bounds.
        _pages = [];
        _metrics.Clear();
        if (_cover is not null)
        {
            // SectionIndex -1 marks the cover, which OnPrintPage detects. The cover is always
            // portrait.
            _pages.Add(new PageSpec(-1, 0, 0, false, false));
        }
        // A section that is neither a ReportSection nor a FlowSection produces no pages.
        for (var s = 0; s < _sections.Count; s++)
        {
            var bounds = LayoutBounds(_sections[s].Landscape);
            if (_sections[s] is ReportSection table)
            {
                PaginateTable(bounds, s, table);
            }
            else if (_sections[s] is FlowSection flow)
            {
                PaginateFlow(bounds, s, flow);
            }
        }
    }

    private void PaginateTable(Rectangle bounds, int sectionIndex, ReportSection section)
    {
        var metrics = Measure(sectionIndex, section, bounds);
        var rowHeights = metrics.RowHeights;
        // The leading RepeatRowCount rows are drawn under the header on every page. Their height
        // is therefore reserved on each page, and body pagination starts after them.
        var firstRowCount = Math.Min(section.RepeatRowCount, section.Rows.Count);
        var firstRowsHeight = 0;
        for (var i = 0; i < firstRowCount; i++)
        {
            firstRowsHeight += rowHeights[i];
        }

        var rowIndex = firstRowCount;
        var first = true;
        // Do-while guarantees at least one page, even for a section with no body rows, so its
        // title and header still print.
        do
        {
            // Only the first page reserves the section title. For example, with a height of 969,
            // the default header height of 22 and no repeated rows, the first page has 969 - (36 +
            // 22 + 26) = 885 available, which fits 52 rows of 17.
            var topHeight = (first ? SectionTitleHeight : 0) + metrics.HeaderHeight + FooterHeight + firstRowsHeight;
            // Keeps the available height at least one row high, even when the repeated rows or a
            // tall header use up the page.
            var available = Math.Max(RowHeight, bounds.Height - topHeight);
            var count = 0;
            var height = 0;
            // The count == 0 clause always places at least one row, even one taller than the
            // space, so rowIndex keeps advancing.
            while (rowIndex + count < section.Rows.Count && (count == 0 || height + rowHeights[rowIndex + count] <= available))
            {
                height += rowHeights[rowIndex + count];
                count++;
            }
            _pages.Add(new PageSpec(sectionIndex, rowIndex, count, first, section.Landscape));
            rowIndex += count;
            first = false;
        }
        while (rowIndex < section.Rows.Count);
    }

    /// <summary>セクションごとの計測結果（見出し行の高さ・各行の高さ・列の境界位置）</summary>
    private readonly Dictionary<int, TableMetrics> _metrics = [];

    /// <summary>
    /// Edges holds n+1 x positions for n columns, and RowHeights is indexed like section.Rows.
    /// </summary>
    private sealed record TableMetrics(int HeaderHeight, int[] RowHeights, float[] Edges);

    /// <summary>
    /// RowStart and RowCount index Rows for a table or Items for a flow section.
    /// </summary>
    private sealed record PageSpec(int SectionIndex, int RowStart, int RowCount, bool FirstOfSection, bool Landscape);

    /// <summary>
    /// The cache key is the section index only. The bounds from the first call after Paginate
    /// decide the layout, and later calls ignore their bounds argument.
    /// </summary>
    private TableMetrics Measure(int sectionIndex, ReportSection section, Rectangle bounds)
    {
        if (_metrics.TryGetValue(sectionIndex, out var cached))
        {
            return cached;
        }

        // Rows without measured wrapping, including full-width text rows whose Cells are null,
        // keep the fixed RowHeight.
        var rowHeights = new int[section.Rows.Count];
        for (var i = 0; i < rowHeights.Length; i++) rowHeights[i] = RowHeight;
        var headerHeight = HeaderRowHeight;
        var xs = ColumnEdges(section.Columns, bounds);

        // 列幅は見出しとセルの文字幅から求め、印字可能幅に合わせて広げるか縮める。
        var g = CreateMeasurer(out var measureBitmap);
        try
        {
            using var wrapped = WrapFormat();
            using var flat = new StringFormat
            {
                FormatFlags = StringFormatFlags.NoWrap,
                Trimming = StringTrimming.None
            };
            // The header font is also used for the header width and height measurements below.
            var font = section.SmallFont ? _fontTinyBold : _fontHeader;
            // Caps any single row or header height so it fits under the title, header and footer
            // on a section's first page.
            var max = Math.Max(RowHeight, bounds.Height - SectionTitleHeight - HeaderRowHeight - FooterHeight);
            var n = section.Columns.Length;
            var need = new float[n];

            // 折り返さずに1行で描いたときの幅
            float MeasureWidth(string s, Font f) => g.MeasureString(s, f, int.MaxValue, flat).Width;

            // 空白で区切った語のうち最も広い語の幅
            float WidestWord(string s, Font f)
            {
                // Returns 0 for a string with no non-space characters.
                var widest = 0f;
                foreach (var word in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    widest = Math.Max(widest, MeasureWidth(word, f));
                }
                return widest;
            }

            // 割り当てた列幅で折り返したときの最大の高さ（allがfalseなら折り返し列だけを測る）
            int WrapHeight(string[] cells, Font f, bool all = false)
            {
                var height = 0f;
                for (var i = 0; i < n && i < cells.Length; i++)
                {
                    if (!all && !section.Columns[i].Wrap)
                    {
                        continue;
                    }
                    var cell = cells[i];
                    if (cell is not { Length: > 0 })
                    {
                        continue;
                    }
                    // Subtracts 8 in total, while drawing insets each cell by 3 per side. The
                    // measured width is therefore 2 narrower than the drawn one, so measured
                    // heights err on the tall side.
                    var width = xs[i + 1] - xs[i] - 2 * CellPadding - 2f;
                    height = Math.Max(height, g.MeasureString(cell, f, new SizeF(width, max), wrapped).Height);
                }
                // Rounds up and adds 4 for breathing room. A measured height of 13.2, for example,
                // gives 18.
                return (int)Math.Ceiling(height) + 4;
            }

            // 列の要求幅
            for (var i = 0; i < n; i++)
            {
                var header = section.Columns[i].Header;
                var whole = MeasureWidth(header, font);
                // A header with spaces may break over lines, so it needs only its widest word or
                // half its single-line width, whichever is larger. With a whole width of 60 and
                // words of 25 and 30, need is 30. The result is never less than MinColumnWidth.
                need[i] = Math.Max(MinColumnWidth, header.Contains(' ') ? Math.Max(WidestWord(header, font), whole / 2f) : whole);
            }
            foreach (var row in section.Rows)
            {
                // Full-width text rows do not span columns, so they do not affect column widths.
                if (row.Cells is null)
                {
                    continue;
                }
                var dataFont = RowFont(section, row);
                for (var i = 0; i < n && i < row.Cells.Length; i++)
                {
                    var text = row.Cells[i];
                    if (text is { Length: > 0 })
                    {
                        need[i] = Math.Max(need[i], MeasureWidth(text, dataFont));
                    }
                }
            }

            // 折り返さない列は所定の桁数の数値が1行に収まる幅を確保する
            var digits = MeasureWidth(new string('0', NumberColumnDigits), section.SmallFont ? _fontTiny : _font);
            for (var i = 0; i < n; i++)
            {
                if (!section.Columns[i].Wrap)
                {
                    need[i] = Math.Max(need[i], digits);
                }
            }
            for (var i = 0; i < n; i++)
            {
                // Adds padding on both sides plus slack. A measured 50 becomes 50 + 6 + 3 = 59.
                need[i] += 2 * CellPadding + ColumnSlack;
            }
            // Need stays unchanged as the upper bound, and want becomes the final widths.
            var want = (float[])need.Clone();
            var sum = want.Sum();
            if (sum > bounds.Width)
            {
                // 印字可能幅に収まらないときは、折り返し列を下限まで縮めつつ、
                // 合計が印字可能幅に収まる列幅の上限を二分探索で求める
                var floors = new float[n];
                for (var i = 0; i < n; i++)
                {
                    // A wrap column may shrink to a third of its need, but not below MinWrapWidth
                    // and never above its need. A need of 150 gives a floor of 50, 90 gives 40,
                    // and 30 stays 30. Non-wrap columns keep their full need.
                    floors[i] = section.Columns[i].Wrap ? Math.Min(need[i], Math.Max(MinWrapWidth, need[i] / 3)) : need[i];
                }

                float FitTotal(float cap)
                {
                    // Each column is limited to the cap, but not below its floor nor above its
                    // need. The total never decreases as the cap grows, which makes the binary
                    // search valid.
                    var total = 0f;
                    for (var i = 0; i < n; i++)
                    {
                        total += Math.Min(need[i], Math.Max(cap, floors[i]));
                    }
                    return total;
                }

                var low = 0f;
                var high = need.Max();
                // Forty halvings of the range up to the widest need leave low as the largest
                // tested cap whose total still fits. If even the floors overflow, low stays 0.
                for (var it = 0; it < 40; it++)
                {
                    var mid = (low + high) / 2;
                    if (FitTotal(mid) > bounds.Width)
                    {
                        high = mid;
                    }
                    else
                    {
                        low = mid;
                    }
                }
                for (var i = 0; i < n; i++)
                {
                    // Wide columns are cut down to the common cap, and narrow columns keep their
                    // full need.
                    want[i] = Math.Min(need[i], Math.Max(low, floors[i]));
                }
                sum = want.Sum();
                if (sum > bounds.Width)
                {
                    // Reached only when the floors alone exceed the width. All columns then shrink
                    // in proportion; a sum of 1000 on a width of 800 scales each column by 0.8.
                    var shrink = bounds.Width / sum;
                    for (var i = 0; i < n; i++)
                    {
                        want[i] *= shrink;
                    }
                }
            }
            else if (sum > 0)
            {
                // Spare width is shared in proportion to need. Wants of 100 and 200 on a width of
                // 600 become 200 and 400.
                var scale = bounds.Width / sum;
                for (var i = 0; i < n; i++)
                {
                    want[i] *= scale;
                }
            }
            xs[0] = bounds.Left;
            for (var i = 0; i < n; i++)
            {
                xs[i + 1] = xs[i] + want[i];
            }
            // Pins the last edge to the right margin, so float rounding never leaves a gap or
            // overshoot.
            xs[n] = bounds.Right;

            // Headers are drawn with a wrapping centered format, so every column is measured, not
            // just wrap columns.
            headerHeight = Math.Clamp(WrapHeight(section.Columns.Select(c => c.Header).ToArray(), font, true), HeaderRowHeight, max);

            for (var r = 0; r < section.Rows.Count; r++)
            {
                var row = section.Rows[r];
                if (row.Cells is not null)
                {
                    // Data rows measure only wrap columns; the other cells are drawn on one line
                    // with an ellipsis.
                    rowHeights[r] = Math.Clamp(WrapHeight(row.Cells, RowFont(section, row)), RowHeight, max);
                }
            }
        }
        finally
        {
            // The bitmap exists only when CreateMeasurer fell back to it.
            g.Dispose();
            measureBitmap?.Dispose();
        }

        var metrics = new TableMetrics(headerHeight, rowHeights, xs);
        _metrics[sectionIndex] = metrics;
        return metrics;
    }

    /// <summary>セクションと行の設定から本文の書式を返す</summary>
    private Font RowFont(ReportSection section, ReportRow row)
    {
        // A small-font section overrides the row's Small flag. Outside such sections, a Small row
        // uses the tiny regular font even when Bold is set.
        if (section.SmallFont)
        {
            return row.Bold ? _fontTinyBold : _fontTiny;
        }
        if (row.Small)
        {
            return _fontTiny;
        }
        return row.Bold ? _fontBold : _font;
    }

    /// <summary>
    /// 列幅の計測用のGraphicsをプリンタから作る（作れないときは1x1のビットマップで代用する）
    /// </summary>
    private Graphics CreateMeasurer(out Bitmap? bitmap)
    {
        bitmap = null;
        try
        {
            // Measuring against the printer matches its text metrics. Any exception here switches
            // to the bitmap fallback.
            return PrinterSettings.CreateMeasurementGraphics(DefaultPageSettings);
        }
        catch (Exception)
        {
            bitmap = new Bitmap(1, 1);
            // At 100 dpi, one pixel matches one hundredth of an inch, the unit the layout uses.
            bitmap.SetResolution(100F, 100F);
            return Graphics.FromImage(bitmap);
        }
    }

    private void PaginateFlow(Rectangle bounds, int sectionIndex, FlowSection section)
    {
        var items = section.Items;
        var rowIndex = 0;
        var first = true;
        do
        {
            // Flow pages reserve the title only on the section's first page, and reserve no table
            // header.
            var available = bounds.Height - (first ? SectionTitleHeight : 0) - FooterHeight;
            var height = 0;
            var count = 0;
            while (rowIndex + count < items.Count)
            {
                var item = items[rowIndex + count];
                if (height + item.Height > available)
                {
                    break;
                }
                // 後に続く項目とまとめて載らないなら、このページで区切る
                if (item.KeepWithNext > 0 && height > 0)
                {
                    // Applies only once the page already holds content. It sums this item and its
                    // next KeepWithNext items, up to the list end. It breaks only if the group
                    // overflows here but would fit in this page's space on its own. With available
                    // 900, height 800, and three items of 40, the sum 920 overflows and 120 fits,
                    // so the group moves to the next page.
                    var followHeight = 0;
                    for (var f = rowIndex + count; f < Math.Min(items.Count, rowIndex + count + item.KeepWithNext + 1); f++)
                    {
                        followHeight += items[f].Height;
                    }
                    if (height + followHeight > available && followHeight <= available)
                    {
                        break;
                    }
                }
                height += item.Height;
                count++;
            }
            // An item taller than the whole page still gets a page to itself, so the loop cannot
            // stall.
            if (count == 0 && rowIndex < items.Count)
            {
                count = 1;
            }
            _pages.Add(new PageSpec(sectionIndex, rowIndex, count, first, section.Landscape));
            rowIndex += count;
            first = false;
        }
        while (rowIndex < items.Count);
    }

    /// <summary>
    /// Called before each page is printed, so _pageIndex still points at the page about to be
    /// drawn.
    /// </summary>
    protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
    {
        base.OnQueryPageSettings(e);
        if (_pageIndex < _pages.Count)
        {
            // ページごとに縦横を切り替える
            e.PageSettings.Landscape = _pages[_pageIndex].Landscape;
            // Mono のプレビューは横向きでも用紙を縦のまま描くので、用紙の縦横を入れ替えて渡す
            if (Type.GetType("Mono.Runtime") is not null && e.PageSettings.Landscape && e.PageSettings.PaperSize is { } paper)
                (e.PageSettings.Landscape, e.PageSettings.PaperSize) = (false, new PaperSize(paper.PaperName, paper.Height, paper.Width));
        }
    }

    protected override void OnBeginPrint(PrintEventArgs e)
    {
        base.OnBeginPrint(e);
        // Re-paginating on every run lets each preview or print pass start at page 0 with fresh
        // measurements.
        Paginate();
        _pageIndex = 0;
        // Preview is recognized either by the print action or by a preview controller. Only real
        // printing is cancelled when the license forbids it.
        if (e.PrintAction != PrintAction.PrintToPreview && PrintController is not { IsPreview: true } && !_license.CanPrint)
        {
            e.Cancel = true;
            MessageBox.Show("体験版では印刷できません。\nプレビューでの確認は、体験版でも制限なくお使いいただけます。", "印刷", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    protected override void OnPrintPage(PrintPageEventArgs e)
    {
        base.OnPrintPage(e);
        // Guards against a missing graphics surface or an extra call after the last page.
        if (e.Graphics is null || _pageIndex >= _pages.Count)
        {
            return;
        }

        var page = _pages[_pageIndex];
        if (page.SectionIndex < 0)
        {
            // Drawing uses the page's own MarginBounds, while table layout comes from metrics
            // measured with LayoutBounds during pagination.
            DrawCover(e.Graphics, e.MarginBounds);
        }
        else if (_sections[page.SectionIndex] is ReportSection table)
        {
            DrawTablePage(e.Graphics, e.MarginBounds, table, page);
        }
        else if (_sections[page.SectionIndex] is FlowSection flow)
        {
            DrawFlowPage(e.Graphics, e.MarginBounds, flow, page);
        }
        // Drawn on every page, including the cover.
        DrawFooter(e.Graphics, e.MarginBounds);

        _pageIndex++;
        // Stopping here relies on _pages built in OnBeginPrint.
        e.HasMorePages = _pageIndex < _pages.Count;
    }

    private void DrawCover(Graphics g, Rectangle bounds)
    {
        // Safe to dereference because a cover PageSpec exists only when _cover is set.
        var info = _cover!;
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        g.DrawString(info.Title, _fontCoverTitle, Brushes.Black, new RectangleF(bounds.Left, bounds.Top + bounds.Height * 0.12f, bounds.Width, 80), center);

        var y = bounds.Top + bounds.Height * 0.32f;
        var labelX = bounds.Left + bounds.Width * 0.18f;
        var valueX = bounds.Left + bounds.Width * 0.36f;
        var lineHeight = 34f;
        // Empty values are skipped without advancing y, so later items move up.
        void Item(string label, string value)
        {
            if (value.Length == 0)
            {
                return;
            }
            g.DrawString(label, _fontCoverItem, Brushes.Black, labelX, y);
            using var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            // The value box stops 10% of the page width short of the right margin and truncates
            // with an ellipsis.
            g.DrawString(value, _fontCoverItem, Brushes.Black, new RectangleF(valueX, y, bounds.Right - valueX - bounds.Width * 0.1f, lineHeight), format);
            y += lineHeight;
        }
        Item("物 件 名", info.ProjectName);
        Item("工事場所", info.Site);
        Item("作 成 者", info.Author);
        Item("出 力 日", info.Date);

        y += 26f;
        g.DrawString(info.Total1Label, _fontCoverItem, Brushes.Black, labelX, y + 6f);
        // Totals use thousands separators and three decimals, so 12345.6 prints as 12,345.600.
        g.DrawString($"{info.Total1:#,0.000} {info.TotalUnit}", _fontCoverTotal, Brushes.Black, valueX, y);
        y += 46f;
        g.DrawString(info.Total2Label, _fontCoverItem, Brushes.Black, labelX, y + 6f);
        g.DrawString($"{info.Total2:#,0.000} {info.TotalUnit}", _fontCoverTotal, Brushes.Black, valueX, y);

        y += 56f;
        using (var pen = new Pen(Color.Black, 1f))
        {
            g.DrawLine(pen, labelX, y, bounds.Right - bounds.Width * 0.18f, y);
        }

        if (info.Memo.Length > 0)
        {
            y += 24f;
            // The memo box ends above the reserved footer band.
            g.DrawString(info.Memo, _fontCoverItem, Brushes.Black, new RectangleF(labelX, y, bounds.Width * 0.64f, bounds.Bottom - y - FooterHeight));
        }
    }

    /// <summary>列の割合比から、印字可能幅での各列の左右の境界位置を求める</summary>
    private static float[] ColumnEdges(ReportColumn[] columns, Rectangle bounds)
    {
        // Widths are proportional to Weight. Weights 1, 2 and 1 on a width of 800 starting at 100
        // give edges 100, 300, 700 and 900.
        var total = columns.Sum(c => c.Weight);
        var xs = new float[columns.Length + 1];
        xs[0] = bounds.Left;
        for (var i = 0; i < columns.Length; i++)
        {
            xs[i + 1] = xs[i] + bounds.Width * columns[i].Weight / total;
        }
        return xs;
    }

    private void DrawTablePage(Graphics g, Rectangle bounds, ReportSection section, PageSpec page)
    {
        var y = bounds.Top;
        if (page.FirstOfSection)
        {
            g.DrawString(section.Title, _fontTitle, Brushes.Black, bounds.Left, y);
            y += SectionTitleHeight;
        }

        // Normally returns the metrics cached during pagination, so this bounds argument does not
        // change the layout.
        var metrics = Measure(page.SectionIndex, section, bounds);
        var xs = metrics.Edges;
        // With any wrap column, cells align to the top so single-line cells line up with the first
        // line of wrapped ones.
        var wrapping = section.Columns.Any(c => c.Wrap);
        using var gridPen = new Pen(Color.FromArgb(160, 160, 160), 0.5f);
        using var shadeBrush = new SolidBrush(Color.FromArgb(238, 238, 238));
        using var cellFormat = new StringFormat
        {
            LineAlignment = wrapping ? StringAlignment.Near : StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };
        using var cellFormatRight = new StringFormat(cellFormat) { Alignment = StringAlignment.Far };
        using var wrapFormat = WrapFormat();
        using var headerFormat = WrapFormat(center: true);

        void DrawRow(ReportRow row, int height)
        {
            if (row.Shade)
            {
                g.FillRectangle(shadeBrush, bounds.Left, y, bounds.Width, height);
            }
            var font = RowFont(section, row);
            if (row.Cells is null)
            {
                // A row without cells is one text line across the full width, indented 14 per
                // level.
                g.DrawString(row.Text, font, Brushes.Black, new RectangleF(bounds.Left + 4 + row.Indent * 14, y + 1, bounds.Width - 8 - row.Indent * 14, height - 2), cellFormat);
            }
            else
            {
                for (var i = 0; i < section.Columns.Length && i < row.Cells.Length; i++)
                {
                    float indent = i == 0 ? row.Indent * 14 : 0;
                    // Indent applies only to the first column. Format precedence is wrap, then
                    // right-aligned, then left-aligned.
                    g.DrawString(row.Cells[i], font, Brushes.Black, new RectangleF(xs[i] + 3 + indent, y + 1, xs[i + 1] - xs[i] - 6 - indent, height - 2), section.Columns[i].Wrap ? wrapFormat : section.Columns[i].Right ? cellFormatRight : cellFormat);
                }
            }
            y += height;
            // Each row ends with a thin grid line below it.
            g.DrawLine(gridPen, bounds.Left, y, bounds.Right, y);
        }

        var top = y;
        var headerFont = section.SmallFont ? _fontTinyBold : _fontHeader;
        g.FillRectangle(shadeBrush, bounds.Left, y, bounds.Width, metrics.HeaderHeight);
        for (var i = 0; i < section.Columns.Length; i++)
        {
            g.DrawString(section.Columns[i].Header, headerFont, Brushes.Black, new RectangleF(xs[i] + 2, y + 1, xs[i + 1] - xs[i] - 4, metrics.HeaderHeight - 2), headerFormat);
        }
        y += metrics.HeaderHeight;

        // An empty section shows a placeholder and advances y, so the border still encloses a row.
        if (section.Rows.Count == 0)
        {
            g.DrawString("（該当なし）", _font, Brushes.Black, bounds.Left + 8, y + 4);
            y += RowHeight;
        }

        // 先頭の繰り返し行は、毎ページ見出し行のすぐ下に載せる
        var repeat = Math.Min(section.RepeatRowCount, section.Rows.Count);
        // Repeated rows are drawn on every page. The first page's RowStart already skips them, so
        // they never appear twice.
        for (var r = 0; r < repeat; r++)
        {
            DrawRow(section.Rows[r], metrics.RowHeights[r]);
        }
        var end = page.RowStart + page.RowCount;
        for (var r = page.RowStart; r < end; r++)
        {
            DrawRow(section.Rows[r], metrics.RowHeights[r]);
        }
        using var pen = new Pen(Color.Black, 1f);
        // The outer border spans from the header top to the last drawn row.
        g.DrawRectangle(pen, bounds.Left, top, bounds.Width, y - top);
        g.DrawLine(pen, bounds.Left, top + metrics.HeaderHeight, bounds.Right, top + metrics.HeaderHeight);
        // Vertical grid lines are drawn only between columns; the outer edges come from the
        // border.
        for (var i = 1; i < section.Columns.Length; i++)
        {
            g.DrawLine(gridPen, xs[i], top, xs[i], y);
        }
    }

    private void DrawFlowPage(Graphics g, Rectangle bounds, FlowSection section, PageSpec page)
    {
        var y = bounds.Top;
        if (page.FirstOfSection)
        {
            g.DrawString(section.Title, _fontTitle, Brushes.Black, bounds.Left, y);
            y += SectionTitleHeight;
        }

        using var pen = new Pen(Color.Black, 1f);
        using var shadeBrush = new SolidBrush(Color.FromArgb(238, 238, 238));
        using var cellFormat = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        using var cellFormatRight = new StringFormat(cellFormat) { Alignment = StringAlignment.Far };
        using var headerFormat = new StringFormat(cellFormat) { Alignment = StringAlignment.Center };

        var end = page.RowStart + page.RowCount;
        for (var i = page.RowStart; i < end; i++)
        {
            var item = section.Items[i];
            switch (item.Kind)
            {
                case FlowItemKind.Rule:
                    g.DrawLine(pen, bounds.Left, y + item.Height / 2f, bounds.Right, y + item.Height / 2f);
                    break;
                case FlowItemKind.Text:
                    if (item.Shade)
                    {
                        g.FillRectangle(shadeBrush, bounds.Left, y, bounds.Width, item.Height);
                    }
                    // Mono wins over every other flag, then Small, then Bold.
                    var font = item.Mono ? _fontMono : item.Small ? item.Bold ? _fontTinyBold : _fontTiny : item.Bold ? _fontBold : _font;
                    g.DrawString(item.Text, font, Brushes.Black, new RectangleF(bounds.Left + 4 + item.Indent * 14, y, bounds.Width - 8 - item.Indent * 14, item.Height), cellFormat);
                    break;
                case FlowItemKind.Custom:
                    // A Custom item with no delegate draws nothing but still takes its height.
                    item.Draw?.Invoke(g, new RectangleF(bounds.Left, y, bounds.Width, item.Height));
                    break;
                case FlowItemKind.TableHeader or FlowItemKind.Cells:
                    if (item.Columns is not null && item.Cells is not null)
                    {
                        // Flow tables split the width by Weight alone, with no text measurement.
                        var xs = ColumnEdges(item.Columns, bounds);
                        var header = item.Kind == FlowItemKind.TableHeader;
                        if (header || item.Shade)
                        {
                            g.FillRectangle(shadeBrush, bounds.Left, y, bounds.Width, item.Height);
                        }
                        var rowFont = item.Small ? header || item.Bold ? _fontTinyBold : _fontTiny : header || item.Bold ? _fontHeader : _font;
                        for (var c = 0; c < item.Columns.Length && c < item.Cells.Length; c++)
                        {
                            var format = header ? headerFormat : item.Columns[c].Right ? cellFormatRight : cellFormat;
                            // First-column indent here is 10 per level, unlike the 14 used in
                            // table rows.
                            float indent = c == 0 ? item.Indent * 10 : 0;
                            g.DrawString(item.Cells[c], rowFont, Brushes.Black, new RectangleF(xs[c] + 3 + indent, y, xs[c + 1] - xs[c] - 6 - indent, item.Height), format);
                        }
                        using (var gridPen = new Pen(Color.FromArgb(160, 160, 160), 0.5f))
                        {
                            g.DrawLine(gridPen, bounds.Left, y + item.Height, bounds.Right, y + item.Height);
                        }
                    }
                    break;
            }
            // Every item kind advances y by its declared height, matching what PaginateFlow
            // summed.
            y += item.Height;
        }
    }

    private void DrawFooter(Graphics g, Rectangle bounds)
    {
        // Text starts 10 below the top of the reserved footer band.
        float baseline = bounds.Bottom - FooterHeight + 10;
        g.DrawString(_footerText, _fontSmall, Brushes.Black, bounds.Left, baseline);
        using var format = new StringFormat { Alignment = StringAlignment.Center };
        // The page total comes from _pages, so it includes the cover page.
        g.DrawString($"- {_pageIndex + 1} / {_pages.Count} -", _fontSmall, Brushes.Black, new RectangleF(bounds.Left, baseline, bounds.Width, FooterHeight), format);
        using var right = new StringFormat { Alignment = StringAlignment.Far };
        // The date is read from the clock when each page is drawn.
        g.DrawString($"出力日 {DateTime.Now:yyyy/MM/dd}", _fontSmall, Brushes.Black, new RectangleF(bounds.Left, baseline, bounds.Width, FooterHeight), right);
    }

    protected override void Dispose(bool disposing)
    {
        // Fonts are released only on an explicit dispose, not from a finalizer path.
        if (disposing)
        {
            _fontCoverTitle.Dispose();
            _fontCoverItem.Dispose();
            _fontCoverTotal.Dispose();
            _fontTitle.Dispose();
            _fontHeader.Dispose();
            _font.Dispose();
            _fontBold.Dispose();
            _fontSmall.Dispose();
            _fontTiny.Dispose();
            _fontTinyBold.Dispose();
            _fontMono.Dispose();
        }
        base.Dispose(disposing);
    }
}
