/*
 * Custom-drawn WinForms control that shows one PDF page and turns mouse and keyboard input into
 * pan, zoom, content clicks and point picking. Page coordinates map to the screen through _scale
 * and _origin, and every change to them goes through Changed, which clamps the view, drops the
 * cached page bitmap and raises ViewChanged. A pick starts with StartPick and ends in FinishPick
 * or CancelPick; both clear the state before calling back, so the callback can start the next
 * pick. Snapping searches the page's own vector lines, indexed lazily once per page, and the extra
 * segments supplied by the owner.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SteelHelper.App.Pdf;

/// <summary>
/// 図面ページを表示する画面部品。拡大・スクロール、打点（ラバーバンド・スナップ）、
/// 補助線の重ね描き、クリックの当たり判定の受け渡しを受け持つ。座標は page-pt（72dpi・左上原点）。
/// </summary>
public sealed class PdfCanvas : Control
{
    /// <summary>ページの周りに空ける余白（px）。</summary>
    private const int Pad = 12;

    /// <summary>これより動いたらクリックではなくドラッグ（px）。</summary>
    private const int DragPx = 4;

    /// <summary>
    /// _image caches a render of only the visible part of the page at the current scale, drawn at
    /// _imageAt; Changed disposes it.
    /// </summary>
    private readonly PdfPageTileRenderer _renderer = new();
    private Bitmap? _image;
    private Point _imageAt;
    private double _scale = 1; // 画面 px / page-pt
    private PointF _origin;    // ページ左上の画面位置
    private PageVectorIndex? _vectors;
    /// <summary>
    /// Set once TryBuild has run for the current page, so a page with no usable vectors is not
    /// parsed again on each mouse move.
    /// </summary>
    private bool _vectorsTried;
    private PageVectorIndex? _extra;
    private List<OverlaySegment> _overlays = [];
    private bool _showImage = true;

    // 打点中の状態
    private PickShape _shape;
    private Color _pickColor;
    private int _minPoints;
    /// <summary>
    /// A non-null _done is what makes IsPicking true; a null _maxPoints means the pick ends only by
    /// Enter, right click or double click.
    /// </summary>
    private int? _maxPoints;
    private Action<List<PointF>>? _done;
    private Action? _cancel;
    private readonly List<PointF> _points = [];
    private PointF? _cursor;
    private SnapResult? _snap;

    // ドラッグ（スクロール・範囲の打点）
    private Point? _dragFrom;
    private PointF _dragOrigin;
    /// <summary>
    /// _dragged becomes true once the pointer moves more than DragPx (x plus y distance) from the
    /// press; a release without it counts as a click.
    /// </summary>
    private bool _dragged;
    private bool _pickClick; // 押したボタンが打点だった

    public PdfCanvas()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Color.FromArgb(0x8A, 0x90, 0x98);
    }

    public event EventHandler? EmptyDoubleClick;
    public event EventHandler? ViewChanged;
    public event Action<PointF>? CursorPdfMoved;
    public event Action<IReadOnlyList<PointF>, PointF>? PickProgress;
    public event Action<Graphics>? PaintContent;
    public event Action<Point>? ContextMenuRequested;
    public event Action<object>? ContentClicked;
    public event Action<object>? ContentDoubleClicked;
    public event Action<int>? PageScrollRequested;

    public PdfDocumentSource? Document { get; private set; }

    public int PageIndex { get; private set; }

    /// <summary>拡大率（%）。100% は実寸（96dpi の画面で 1pt = 1/72 インチ）。</summary>
    public double ZoomPercent => _scale * 100 * 72 / 96;

    /// <summary>表示中ページの校正。打点中の長さ（mm）の表示に使う。</summary>
    public PageCalibration? Calibration { get; set; }

    public List<OverlaySegment> Overlays
    {
        set { _overlays = value ?? []; Invalidate(); }
    }

    public bool ShowPageImage
    {
        set { _showImage = value; Invalidate(); }
    }

    public bool SnapEnabled { get; set; }

    /// <summary>スナップの届く距離（画面 px）。</summary>
    public double SnapTolerancePx { get; set; } = 10;

    public bool IsPicking => _done != null;

    /// <summary>画面上の位置にある部材・通り芯など（なければ null）。</summary>
    public Func<Point, object>? ContentHitTest { get; set; }

    /// <summary>PDF の線のほかにスナップさせる線分（部材・通り芯。page-pt）。</summary>
    public Func<IReadOnlyList<(PointF, PointF)>>? ExtraSnapSegments { get; set; }

    /// <summary>
    /// Null when there is no document or when PageIndex lies beyond the known page sizes; fitting,
    /// clamping and page drawing stop in that case.
    /// </summary>
    private SizeF? PageSize => Document is { } d && PageIndex < d.PageSizes.Count ? d.PageSizes[PageIndex] : null;

    public void ShowPage(PdfDocumentSource? doc, int page, bool fit)
    {
        // Changing the document or page drops the vector index and any points picked so far, but
        // an active pick stays active.
        if (!ReferenceEquals(doc, Document) || page != PageIndex)
        {
            (_vectors, _vectorsTried) = (null, false);
            _points.Clear(); // 別のページの点とはつながない
        }
        Document = doc;
        PageIndex = doc is null ? 0 : page;
        RefreshExtraSnap();
        if (fit) FitToWindow();
        else Changed();
    }

    public void FitToWindow()
    {
        if (PageSize is { } size)
        {
            // The page is fitted inside the client area less Pad on each side, never below 0.01,
            // and centered. E.g. a 1000×800 client and an 842×595 pt page give min(976/842,
            // 776/595) ≈ 1.159.
            _scale = Math.Max(0.01, Math.Min((ClientSize.Width - 2 * Pad) / size.Width, (ClientSize.Height - 2 * Pad) / size.Height));
            _origin = new PointF((float)(ClientSize.Width - size.Width * _scale) / 2, (float)(ClientSize.Height - size.Height * _scale) / 2);
        }
        Changed();
    }

    public void ZoomBy(double factor) => ZoomAt(new Point(ClientSize.Width / 2, ClientSize.Height / 2), factor);

    /// <summary>画面上の点の下にあるページ位置を動かさずに拡大・縮小する。</summary>
    private void ZoomAt(Point at, double factor)
    {
        // The page point under at is taken before the scale changes, and the origin is solved so
        // that this point maps back to at. The scale is limited to 0.02–50, and Changed can still
        // shift the view when the page ends up centered.
        PointF p = ScreenToPage(at);
        _scale = Math.Clamp(_scale * factor, 0.02, 50);
        _origin = new PointF((float)(at.X - p.X * _scale), (float)(at.Y - p.Y * _scale));
        Changed();
    }

    public PointF PageToScreen(PointF p) => new((float)(_origin.X + p.X * _scale), (float)(_origin.Y + p.Y * _scale));

    public PointF ScreenToPage(Point p) => new((float)((p.X - _origin.X) / _scale), (float)((p.Y - _origin.Y) / _scale));

    public static float DistancePointSegment(PointF p, PointF a, PointF b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float lenSq = dx * dx + dy * dy;
        // t is the projection of p onto ab, clamped to the segment; a zero-length segment uses a.
        // E.g. p (5,5), a (0,0), b (10,0) give t 0.5, foot (5,0) and distance 5.
        float t = lenSq < 1e-9f ? 0f : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq, 0f, 1f);
        float fx = a.X + t * dx - p.X, fy = a.Y + t * dy - p.Y;
        return (float)Math.Sqrt(fx * fx + fy * fy);
    }

    /// <summary>部材・通り芯のスナップ線分を読み直す（端点は長さによらず使う）。</summary>
    public void RefreshExtraSnap() =>
        _extra = ExtraSnapSegments?.Invoke() is { Count: > 0 } segments ? new PageVectorIndex(segments.ToList(), 0f) : null;

    public void StartPick(PickShape shape, Color color, int minPoints, int? maxPoints, Action<List<PointF>> done, Action cancel)
    {
        (_shape, _pickColor, _minPoints, _maxPoints, _done, _cancel) = (shape, color, minPoints, maxPoints, done, cancel);
        _points.Clear();
        Cursor = Cursors.Cross;
        // Reports the empty point list at once, with the last known cursor, or PointF.Empty if
        // there is none.
        PickProgress?.Invoke(_points, _cursor ?? PointF.Empty);
        Invalidate();
    }

    public void StartTwoPointPick(Color color, Action<PointF, PointF> done, Action cancel) =>
        StartPick(PickShape.Line, color, 2, 2, points => done(points[0], points[1]), cancel);

    /// <summary>打点をやめる（取消の処理を呼ぶ）。</summary>
    public void CancelPick()
    {
        if (!IsPicking) return;
        // cancel is read before EndPick clears it and run after the state is reset.
        Action? cancel = _cancel;
        EndPick();
        cancel?.Invoke();
    }

    /// <summary>点が足りていれば打点を終えて結果を渡す。渡す前に状態を戻す（続けて次の打点を始められる）。</summary>
    private void FinishPick()
    {
        // With fewer than _minPoints points nothing happens and the pick continues. The points are
        // copied because EndPick clears the live list.
        if (!IsPicking || _points.Count < _minPoints) return;
        var points = new List<PointF>(_points);
        Action<List<PointF>> done = _done!;
        EndPick();
        done(points);
    }

    private void EndPick()
    {
        _done = null;
        _cancel = null;
        _points.Clear();
        _snap = null;
        Cursor = Cursors.Default;
        Invalidate();
    }

    private void AddPoint(Point screen)
    {
        PointF p = Snapped(screen);
        _points.Add(p);
        PickProgress?.Invoke(_points, p);
        // PickProgress sees the new point first; reaching _maxPoints then ends the pick
        // immediately.
        if (_maxPoints is { } max && _points.Count >= max) FinishPick();
        Invalidate();
    }

    /// <summary>スナップを効かせた page-pt。端点→交点→線上の順、同じ種類なら近いほう。</summary>
    private PointF Snapped(Point screen)
    {
        PointF p = ScreenToPage(screen);
        _snap = null;
        if (!SnapEnabled) return p;
        if (!_vectorsTried && Document is { } doc)
        {
            _vectorsTried = true;
            _vectors = PageVectorIndex.TryBuild(doc.Bytes, PageIndex);
        }
        // The tolerance is converted from screen px to page-pt, so 10 px at a scale of 2 is 5 pt
        // and snapping reach stays the same on screen at any zoom.
        float tolerance = (float)(SnapTolerancePx / _scale);
        foreach (PageVectorIndex? index in new[] { _extra, _vectors })
        {
            if (index?.Query(p, tolerance) is not { } s) continue;
            // A lower SnapKind beats a closer point of a higher kind. Within one kind the nearer
            // point wins, and on a tie the _extra hit, checked first, is kept.
            if (_snap is not { } best || s.Kind < best.Kind
                || (s.Kind == best.Kind && Distance(s.Point, p) < Distance(best.Point, p)))
                _snap = s;
        }
        return _snap?.Point ?? p;
    }

    private static float Distance(PointF a, PointF b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>ページが窓より小さい向きは中央に寄せ、大きい向きは余白を残して端で止める。</summary>
    private void Clamp()
    {
        if (PageSize is not { } size) return;
        // If the page plus both pads fits, it is centered on that axis; otherwise the origin is
        // kept between view − length − Pad and Pad. E.g. view 800 and length 1200 give an origin
        // in [−412, 12].
        static float Fit(float origin, double length, int view) => length + 2 * Pad <= view
            ? (float)(view - length) / 2
            : (float)Math.Clamp(origin, view - length - Pad, Pad);
        _origin = new PointF(Fit(_origin.X, size.Width * _scale, ClientSize.Width), Fit(_origin.Y, size.Height * _scale, ClientSize.Height));
    }

    private void Changed()
    {
        Clamp();
        // The cached bitmap matches one scale and origin only, so every pan, zoom or resize
        // re-renders the visible part on the next paint.
        _image?.Dispose();
        _image = null;
        Invalidate();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Changed();
    }

    /// <summary>
    /// Escape and Enter count as input keys, so they reach OnKeyDown instead of being consumed as
    /// dialog keys.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Escape or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || !IsPicking) return;
        if (e.KeyCode == Keys.Escape) CancelPick();
        else if (e.KeyCode == Keys.Enter) FinishPick();
        else return;
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        bool picking = IsPicking;
        _pickClick = picking && e.Button == MouseButtons.Left;
        if (_pickClick)
        {
            // ダブルクリックの 2 回目は、点が足りていれば打ち終わり
            if (e.Clicks >= 2 && _points.Count >= _minPoints) FinishPick();
            else AddPoint(e.Location);
        }
        // The middle button always starts a pan. The left button starts one when not picking;
        // during a rectangle pick it starts a drag that the move handler does not pan with.
        if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && (!picking || _shape == PickShape.Rectangle)))
            (_dragFrom, _dragOrigin, _dragged) = (e.Location, _origin, false);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragFrom is { } from && (_dragged || Math.Abs(e.X - from.X) + Math.Abs(e.Y - from.Y) > DragPx))
        {
            _dragged = true;
            // In a rectangle pick a left drag draws the rubber band instead of panning; the middle
            // button still pans.
            if (!(IsPicking && _shape == PickShape.Rectangle && e.Button != MouseButtons.Middle))
            {
                _origin = new PointF(_dragOrigin.X + e.X - from.X, _dragOrigin.Y + e.Y - from.Y);
                Changed();
            }
        }
        // While picking, the cursor position is snapped, so the rubber band and the snap marker
        // follow the snap target.
        PointF p = IsPicking ? Snapped(e.Location) : ScreenToPage(e.Location);
        _cursor = p;
        CursorPdfMoved?.Invoke(p);
        if (!IsPicking) return;
        PickProgress?.Invoke(_points, p);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        bool dragged = _dragged, pickClick = _pickClick;
        (_dragFrom, _dragged, _pickClick) = (null, false, false);
        // A release that belongs to a pick never raises ContentClicked, even when the press itself
        // completed the pick.
        if (IsPicking || pickClick)
        {
            // 範囲はドラッグでも指せる（離した所が 2 点目）
            if (dragged && IsPicking && _shape == PickShape.Rectangle && _points.Count == 1 && e.Button == MouseButtons.Left) AddPoint(e.Location);
            else if (e.Button == MouseButtons.Right) FinishPick();
            return;
        }
        if (e.Button == MouseButtons.Left && !dragged)
            ContentClicked?.Invoke(ContentHitTest?.Invoke(e.Location));
        else if (e.Button == MouseButtons.Right)
            ContextMenuRequested?.Invoke(e.Location);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // _pickClick is still set from the second press when this fires, so a double click that
        // has just finished a pick is not passed on.
        if (e.Button != MouseButtons.Left || IsPicking || _pickClick) return;
        if (Document is null) EmptyDoubleClick?.Invoke(this, EventArgs.Empty);
        else if (ContentHitTest?.Invoke(e.Location) is { } hit) ContentDoubleClicked?.Invoke(hit);
    }

    /// <summary>Ctrl+ホイールで拡大・縮小、ホイールでスクロール（Shift で横）。端まで来ていたら前後のページを求める。</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (Document is null) return;
        if (ModifierKeys.HasFlag(Keys.Control))
        {
            ZoomAt(e.Location, e.Delta > 0 ? 1.25 : 0.8);
            return;
        }
        PointF before = _origin;
        bool sideways = ModifierKeys.HasFlag(Keys.Shift);
        _origin = sideways ? new PointF(_origin.X + e.Delta, _origin.Y) : new PointF(_origin.X, _origin.Y + e.Delta);
        Clamp();
        // An unchanged origin after clamping means the page is at its edge or centered; a vertical
        // wheel then asks for a page change, with a negative Delta (wheel down) meaning the next
        // page.
        if (_origin != before) Changed();
        else if (!sideways) PageScrollRequested?.Invoke(e.Delta < 0 ? 1 : -1);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        if (PageSize is not { } size)
        {
            TextRenderer.DrawText(g, "ダブルクリックするか PDF をここへドロップして図面を追加", Font, ClientRectangle, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        var page = new RectangleF(_origin.X, _origin.Y, (float)(size.Width * _scale), (float)(size.Height * _scale));
        // Drawing order: white page, rendered image, border, overlay segments, owner content from
        // PaintContent, and the pick feedback on top.
        g.FillRectangle(Brushes.White, page);
        if (_showImage) DrawPageImage(g, page);
        g.DrawRectangle(Pens.DimGray, page.X, page.Y, page.Width, page.Height);

        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (OverlaySegment o in _overlays) DrawOverlay(g, o);
        PaintContent?.Invoke(g);
        if (IsPicking) DrawPick(g);
    }

    /// <summary>見えている部分だけを今の拡大率で描く（表示が変わるまで使い回す）。</summary>
    private void DrawPageImage(Graphics g, RectangleF page)
    {
        Rectangle visible = Rectangle.Intersect(Rectangle.Round(page), ClientRectangle);
        if (visible.Width <= 0 || visible.Height <= 0) return;
        // Renders only when no cached bitmap exists and the renderer opens the page; Document is
        // non-null here because PageSize was.
        if (_image is null && _renderer.Open(Document!, PageIndex))
        {
            _image = _renderer.Render((int)Math.Round(page.X - visible.X), (int)Math.Round(page.Y - visible.Y),
                (int)Math.Round(page.Width), (int)Math.Round(page.Height), visible.Width, visible.Height);
            _imageAt = visible.Location;
        }
        if (_image is not null) g.DrawImageUnscaled(_image, _imageAt);
    }

    private void DrawOverlay(Graphics g, OverlaySegment o)
    {
        PointF a = PageToScreen(o.A), b = PageToScreen(o.B);
        using var pen = new Pen(o.Color, o.Width);
        if (o.Dotted) pen.DashStyle = DashStyle.DashDot; // 通り芯は一点鎖線
        g.DrawLine(pen, a, b);
        if (string.IsNullOrEmpty(o.Label)) return;
        if (o.Placement == OverlayLabelPlacement.Ends)
        {
            DrawLabel(g, o.Label, a, o.Color);
            DrawLabel(g, o.Label, b, o.Color);
        }
        else DrawLabel(g, o.Label, new PointF((a.X + b.X) / 2, (a.Y + b.Y) / 2), o.Color);
    }

    private void DrawLabel(Graphics g, string text, PointF at, Color color)
    {
        SizeF size = g.MeasureString(text, Font);
        var box = new RectangleF(at.X - size.Width / 2, at.Y - size.Height / 2, size.Width, size.Height);
        using var back = new SolidBrush(Color.FromArgb(220, Color.White));
        using var fore = new SolidBrush(color);
        g.FillRectangle(back, box);
        g.DrawString(text, Font, fore, box.Location);
    }

    /// <summary>打った点・ラバーバンド・スナップ先と、校正済みなら今の長さ（mm）。</summary>
    private void DrawPick(Graphics g)
    {
        var screen = _points.Select(PageToScreen).ToList();
        PointF? cursor = _cursor is { } c ? PageToScreen(c) : null;
        using var pen = new Pen(_pickColor, 2f);
        using var band = new Pen(_pickColor, 1.5f) { DashStyle = DashStyle.Dash };
        // Rectangle picks draw no polyline, only the band between the last point and the cursor.
        if (screen.Count >= 2 && _shape != PickShape.Rectangle) g.DrawLines(pen, screen.ToArray());
        if (screen.Count > 0 && cursor is { } to)
        {
            PointF from = screen[^1];
            if (_shape == PickShape.Rectangle)
                g.DrawRectangle(band, Math.Min(from.X, to.X), Math.Min(from.Y, to.Y), Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y));
            else g.DrawLine(band, from, to);
            // The length from the last point to the cursor is shown only when a calibration
            // returns a value, placed 40 px right of and 16 px below the cursor.
            if (Calibration?.DistanceMm(_points[^1], _cursor!.Value) is { } mm)
                DrawLabel(g, $"{mm:#,0} mm", new PointF(to.X + 40, to.Y + 16), _pickColor);
        }
        foreach (PointF p in screen) g.FillRectangle(Brushes.White, p.X - 3, p.Y - 3, 6, 6);
        foreach (PointF p in screen) g.DrawRectangle(pen, p.X - 3, p.Y - 3, 6, 6);
        if (_snap is not { } snap) return;
        PointF s = PageToScreen(snap.Point);
        using var mark = new Pen(Color.FromArgb(230, 0, 160), 2f);
        // A square marks an endpoint, a cross marks an intersection and a circle marks any other
        // kind.
        switch (snap.Kind)
        {
            case SnapKind.Endpoint: g.DrawRectangle(mark, s.X - 6, s.Y - 6, 12, 12); break;
            case SnapKind.Intersection: g.DrawLine(mark, s.X - 6, s.Y - 6, s.X + 6, s.Y + 6); g.DrawLine(mark, s.X - 6, s.Y + 6, s.X + 6, s.Y - 6); break;
            default: g.DrawEllipse(mark, s.X - 6, s.Y - 6, 12, 12); break;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _renderer.Dispose();
            _image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
