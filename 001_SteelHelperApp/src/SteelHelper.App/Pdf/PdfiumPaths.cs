/*
 * Pins a PDF byte array, opens it with pdfium, walks one page's objects and returns the outlines
 * of its path objects as straight segments in display coordinates. ExtractSegments owns the native
 * document and page handles and releases them in reverse order. WalkObject recurses through form
 * objects, composing their matrices, and turns each path's move, line, curve and close segments
 * into calls on a shared ExtractState. ExtractState maps points to display coordinates, drops
 * near-zero segments and enforces the segment cap, while AddBezier flattens each cubic curve into
 * BezierSteps chords.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace SteelHelper.App.Pdf;

/// <summary>
/// pdfium（Docnet 同梱の pdfium.dll）で PDF から線分を抽出する。
/// 返す線分は表示座標（ページ回転済み）。曲線は細かく折れ線に分解する。
/// </summary>
internal static class PdfiumPaths
{
    // --- FPDF 列挙値 ---
    private const int FPDF_PAGEOBJ_PATH = 2;
    private const int FPDF_PAGEOBJ_FORM = 5;
    /// <summary>
    /// WalkObject compares the raw ints returned by FPDFPathSegment_GetType against these values,
    /// so they must equal pdfium's native segment type codes.
    /// </summary>
    private const int FPDF_SEGMENT_LINETO = 0;
    private const int FPDF_SEGMENT_BEZIERTO = 1;
    private const int FPDF_SEGMENT_MOVETO = 2;

    /// <summary>曲線の分解数。丸み部分の測定を精密にするため PDF.js 版の 6 から増やす。</summary>
    private const int BezierSteps = 8;

    /// <summary>ピクセル換算のスケール（PDF.js の描画スケール 64 と揃えて一致検証しやすくする）。</summary>
    private const int DeviceScale = 64;

    // --- P/Invoke（pdfium.dll は Docnet がネイティブ展開したものを使う / EntryPoint で解決）---
    [DllImport("pdfium.dll", EntryPoint = "FPDF_LoadMemDocument")] private static extern nint FPDF_LoadMemDocument(nint data, int size, nint password);

    [DllImport("pdfium.dll", EntryPoint = "FPDF_CloseDocument")] private static extern void FPDF_CloseDocument(nint document);

    [DllImport("pdfium.dll", EntryPoint = "FPDF_LoadPage")] private static extern nint FPDF_LoadPage(nint document, int pageIndex);

    [DllImport("pdfium.dll", EntryPoint = "FPDF_ClosePage")] private static extern void FPDF_ClosePage(nint page);

    [DllImport("pdfium.dll", EntryPoint = "FPDF_GetPageWidth")] private static extern double FPDF_GetPageWidth(nint page);

    [DllImport("pdfium.dll", EntryPoint = "FPDF_GetPageHeight")] private static extern double FPDF_GetPageHeight(nint page);

    [DllImport("pdfium.dll", EntryPoint = "FPDF_PageToDevice")]
    private static extern void FPDF_PageToDevice(
        nint page, int startX, int startY, int sizeX, int sizeY,
        int rotate, double pageX, double pageY, out int deviceX, out int deviceY);

    [DllImport("pdfium.dll", EntryPoint = "FPDFPage_CountObjects")] private static extern int FPDFPage_CountObjects(nint page);

    [DllImport("pdfium.dll", EntryPoint = "FPDFPage_GetObject")] private static extern nint FPDFPage_GetObject(nint page, int index);

    [DllImport("pdfium.dll", EntryPoint = "FPDFPageObj_GetType")] private static extern int FPDFPageObj_GetType(nint pageObject);

    [DllImport("pdfium.dll", EntryPoint = "FPDFPageObj_GetMatrix")] private static extern int FPDFPageObj_GetMatrix(nint pageObject, out FS_MATRIX matrix);

    [DllImport("pdfium.dll", EntryPoint = "FPDFFormObj_CountObjects")] private static extern int FPDFFormObj_CountObjects(nint formObject);

    [DllImport("pdfium.dll", EntryPoint = "FPDFFormObj_GetObject")] private static extern nint FPDFFormObj_GetObject(nint formObject, int index);

    [DllImport("pdfium.dll", EntryPoint = "FPDFPath_CountSegments")] private static extern int FPDFPath_CountSegments(nint pathObject);

    [DllImport("pdfium.dll", EntryPoint = "FPDFPath_GetPathSegment")] private static extern nint FPDFPath_GetPathSegment(nint pathObject, int index);

    [DllImport("pdfium.dll", EntryPoint = "FPDFPathSegment_GetPoint")]
    private static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);

    [DllImport("pdfium.dll", EntryPoint = "FPDFPathSegment_GetType")] private static extern int FPDFPathSegment_GetType(nint segment);

    [DllImport("pdfium.dll", EntryPoint = "FPDFPathSegment_GetClose")] private static extern int FPDFPathSegment_GetClose(nint segment);

    /// <summary>
    /// The field order A to F follows the native layout of six floats that FPDFPageObj_GetMatrix
    /// fills through its out parameter, so the fields must not be reordered.
    /// </summary>
    private struct FS_MATRIX
    {
        public float A, B, C, D, E, F;

        /// <summary>
        /// Applies the affine map x' = A·x + C·y + E, y' = B·x + D·y + F; for example, with A = D =
        /// 2 and E = 10 the point (1, 3) becomes (12, 6).
        /// </summary>
        public readonly PointF Transform(PointF p) => new(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);

        /// <summary>this の後に outer を適用する（PDF.js の constructPath と同じ乗算順）。</summary>
        public readonly FS_MATRIX Multiply(in FS_MATRIX outer) => new()
        {
            A = A * outer.A + B * outer.C,
            B = A * outer.B + B * outer.D,
            C = C * outer.A + D * outer.C,
            D = C * outer.B + D * outer.D,
            E = E * outer.A + F * outer.C + outer.E,
            F = E * outer.B + F * outer.D + outer.F,
        };

        /// <summary>
        /// Only A and D are set and the other four floats default to 0, giving the unit matrix used
        /// as the parent for top-level page objects.
        /// </summary>
        public static FS_MATRIX Identity => new() { A = 1, D = 1 };
    }

    /// <summary>
    /// PDF バイト列からページの線分を抽出する。
    /// 戻り値: 文書またはページを読み込めなかったとき null。
    /// </summary>
    public static List<(PointF A, PointF B)>? ExtractSegments(byte[] pdfBytes, int pageIndex, int maxSegments)
    {
        // Pinned so the garbage collector cannot move the array while pdfium reads from its
        // address; it is unpinned only after the document has been closed.
        var handle = GCHandle.Alloc(pdfBytes, GCHandleType.Pinned);
        try
        {
            var document = FPDF_LoadMemDocument(handle.AddrOfPinnedObject(), pdfBytes.Length, IntPtr.Zero);
            // A zero handle returns null, which tells a load failure apart from a page with no
            // segments, since that case returns an empty list.
            if (document == IntPtr.Zero)
                return null;
            try
            {
                var page = FPDF_LoadPage(document, pageIndex);
                if (page == IntPtr.Zero)
                    return null;
                try
                {
                    var state = new ExtractState(page, maxSegments);
                    int count = FPDFPage_CountObjects(page);
                    // The loop stops as soon as the cap is reached; each top-level object starts
                    // from the identity matrix at depth 0.
                    for (int i = 0; i < count && !state.Full; i++)
                        WalkObject(FPDFPage_GetObject(page, i), FS_MATRIX.Identity, state, depth: 0);
                    // The managed list is returned while the finally blocks close the page, then
                    // the document, and then unpin the bytes, so no native handle outlives the
                    // call.
                    return state.Segments;
                }
                finally
                {
                    FPDF_ClosePage(page);
                }
            }
            finally
            {
                FPDF_CloseDocument(document);
            }
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// A single instance is shared by every WalkObject call for one page; it fixes the device size
    /// once and accumulates segments.
    /// </summary>
    private sealed class ExtractState
    {
        private readonly int _maxSegments;
        private readonly IntPtr _page;
        private readonly int _deviceW;
        private readonly int _deviceH;
        public readonly List<(PointF A, PointF B)> Segments;

        public ExtractState(IntPtr page, int maxSegments)
        {
            _maxSegments = maxSegments;
            Segments = new List<(PointF, PointF)>();
            _page = page;
            // For example, a page 595 points wide becomes 38080 device units, so the integer
            // device coordinates keep a precision of 1/64 unit.
            _deviceW = (int)Math.Round(FPDF_GetPageWidth(page) * DeviceScale);
            _deviceH = (int)Math.Round(FPDF_GetPageHeight(page) * DeviceScale);
        }

        /// <summary>
        /// Callers check this only between path segments, so one curve or closing edge can still
        /// append entries and leave Count slightly above maxSegments; a cap of 0 or less stops the
        /// walk before any object is read.
        /// </summary>
        public bool Full => Segments.Count >= _maxSegments;

        /// <summary>PDF ユーザー単位座標 → 表示座標（PDF.js の Util.applyTransform + viewBox 原点差し引きと等価）。</summary>
        public PointF ToDisplay(PointF user)
        {
            // The int outputs are divided back by DeviceScale, so every result lands on a grid of
            // 1/64 (0.015625) display units.
            FPDF_PageToDevice(_page, 0, 0, _deviceW, _deviceH, 0, user.X, user.Y, out int dx, out int dy);
            return new PointF(dx / (float)DeviceScale, dy / (float)DeviceScale);
        }

        public void Add(PointF a, PointF b)
        {
            float ux = a.X - b.X, uy = a.Y - b.Y;
            // Comparing squared length avoids a square root: a segment 0.04 long gives 0.0016,
            // which is below 0.0025, so it is dropped, as are zero-length segments.
            if (ux * ux + uy * uy < 0.0025f) // 約 0.05 表示ユニット未満は捨てる
                return;
            Segments.Add((a, b));
        }
    }

    /// <summary>
    /// ページ直下のフォーム XObject まで潜る。
    /// 深さ 8 で打ち切り（無限ネスト防止）。
    /// </summary>
    private static void WalkObject(IntPtr obj, FS_MATRIX parent, ExtractState state, int depth)
    {
        // Because the test is depth > 8, levels 0 through 8 are visited, nine in all; null handles
        // are ignored.
        if (obj == IntPtr.Zero || depth > 8 || state.Full)
            return;
        int type = FPDFPageObj_GetType(obj);
        if (type == FPDF_PAGEOBJ_FORM)
        {
            FPDFPageObj_GetMatrix(obj, out var m);
            // The form's own matrix is applied first and then the parent's, and the result is
            // passed to every child, so nested forms compose from the inside out.
            var combined = m.Multiply(in parent);
            int n = FPDFFormObj_CountObjects(obj);
            for (int i = 0; i < n && !state.Full; i++)
                WalkObject(FPDFFormObj_GetObject(obj, i), combined, state, depth + 1);
            return;
        }
        // Any object that is neither a form nor a path contributes nothing.
        if (type != FPDF_PAGEOBJ_PATH)
            return;

        FPDFPageObj_GetMatrix(obj, out var pm);
        var toPage = pm.Multiply(in parent);

        // Points arrive in the path's own space: toPage brings them into page user space, and
        // ToDisplay then converts them to display coordinates.
        PointF Map(float x, float y) => state.ToDisplay(toPage.Transform(new PointF(x, y)));

        int count = FPDFPath_CountSegments(obj);
        PointF start = default, current = default;
        bool started = false;
        // Holds the pending control points and end point of one cubic curve, which pdfium reports
        // as three consecutive BEZIERTO segments.
        var bezier = new List<PointF>(3);

        for (int i = 0; i < count && !state.Full; i++)
        {
            var seg = FPDFPath_GetPathSegment(obj, i);
            // A segment whose point cannot be read is skipped entirely, including any close flag
            // it carries.
            if (seg == IntPtr.Zero || FPDFPathSegment_GetPoint(seg, out float sx, out float sy) == 0)
                continue;
            int st = FPDFPathSegment_GetType(seg);
            var p = Map(sx, sy);

            switch (st)
            {
                case FPDF_SEGMENT_MOVETO:
                    // start records the subpath origin for a later close, and any incomplete
                    // pending curve is discarded.
                    start = current = p;
                    started = true;
                    bezier.Clear();
                    break;
                case FPDF_SEGMENT_LINETO:
                    // A line with no earlier point only sets the pen position, so the first point
                    // of a path never produces a segment by itself.
                    if (started)
                        state.Add(current, p);
                    current = p;
                    started = true;
                    break;
                case FPDF_SEGMENT_BEZIERTO:
                    bezier.Add(p);
                    // The curve runs from current through bezier[0] and bezier[1] to bezier[2],
                    // and current then moves to that end point.
                    if (bezier.Count == 3)
                    {
                        if (started)
                            AddBezier(state, current, bezier[0], bezier[1], bezier[2]);
                        current = bezier[2];
                        started = true;
                        bezier.Clear();
                    }
                    break;
            }

            // CLOSE フラグは現在の実セグメントに付く（started で守る）
            if (FPDFPathSegment_GetClose(seg) != 0 && started)
            {
                // Draws the closing edge back to the subpath origin; if current already equals
                // start, Add drops it as zero length.
                state.Add(current, start);
                current = start;
            }
        }
    }

    /// <summary>
    /// Evaluates the Bernstein form at t = 1/8 through 8/8 and joins consecutive points; at t = 0.5
    /// the weights are 0.125, 0.375, 0.375 and 0.125, and at t = 1 the point is exactly p3. Each
    /// chord passes through Add, so very short chords on tight curves are dropped.
    /// </summary>
    private static void AddBezier(ExtractState state, PointF p0, PointF c1, PointF c2, PointF p3)
    {
        // 3 次ベジェ曲線を BezierSteps 本の線分に分解する
        var prev = p0;
        const int n = BezierSteps;
        for (int i = 1; i <= n; i++)
        {
            float t = i / (float)n, s = 1 - t;
            var cur = new PointF(
                s * s * s * p0.X + 3 * s * s * t * c1.X + 3 * s * t * t * c2.X + t * t * t * p3.X,
                s * s * s * p0.Y + 3 * s * s * t * c1.Y + 3 * s * t * t * c2.Y + t * t * t * p3.Y);
            state.Add(prev, cur);
            prev = cur;
        }
    }
}
