/*
 * Renders rectangular regions of a PDF page to GDI+ bitmaps through pdfium, keeping one document
 * and one page open between calls. Open loads the document from the source's bytes along with the
 * requested page, or returns at once when that source Id and page are already loaded. Render then
 * draws into a pdfium bitmap and copies the pixels out. Close releases the page, the document and
 * the pinned buffer together and resets the cache key; Dispose just calls it. TryGetPageSizes is a
 * separate static path that opens its own document only to read page sizes.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Docnet.Core;

namespace SteelHelper.App.Pdf;

/// <summary>pdfium でページの指定範囲をタイル画像としてレンダリングする。</summary>
[SupportedOSPlatform("windows")]
internal sealed class PdfPageTileRenderer : IDisposable
{
    private const int FPDFBitmap_BGRx = 3;

    /// <summary>
    /// Pins the source byte array for as long as the pdfium document reads from it.
    /// </summary>
    private GCHandle _pin;
    private nint _doc;
    private nint _page;
    /// <summary>
    /// Together with _pageIndex this is the cache key for the open page; Guid.Empty and -1 mean
    /// nothing is open.
    /// </summary>
    private Guid _docId = Guid.Empty;
    private int _pageIndex = -1;

    public bool Open(PdfDocumentSource source, int pageIndex)
    {
        // Only a loaded page counts as a hit, so an earlier Open that failed is tried again.
        if (_page != IntPtr.Zero && _docId == source.Id && _pageIndex == pageIndex)
            return true;

        Close();

        _ = DocLib.Instance; // ネイティブ初期化
        byte[] bytes = source.Bytes;
        // FPDF_LoadMemDocument reads the caller's memory in place, so the array is pinned to stop
        // the GC from moving it.
        _pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        _doc = FPDF_LoadMemDocument(_pin.AddrOfPinnedObject(), bytes.Length, IntPtr.Zero);
        if (_doc == IntPtr.Zero)
        {
            // Close also frees the pin taken above.
            Close();
            return false;
        }

        _page = FPDF_LoadPage(_doc, pageIndex);
        if (_page == IntPtr.Zero)
        {
            Close();
            return false;
        }

        _docId = source.Id;
        _pageIndex = pageIndex;
        return true;
    }

    /// <summary>全ページの寸法（PDF ポイント。<see cref="FPDF_GetPageSizeByIndex"/> は /Rotate を反映）。</summary>
    public static IReadOnlyList<SizeF>? TryGetPageSizes(byte[] bytes)
    {
        _ = DocLib.Instance;
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            nint doc = FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), bytes.Length, IntPtr.Zero);
            if (doc == IntPtr.Zero)
                return null;
            try
            {
                int n = FPDF_GetPageCount(doc);
                var sizes = new List<SizeF>(n);
                for (int i = 0; i < n; i++)
                {
                    // A failed lookup or a non-positive side on any page rejects the whole list,
                    // so the caller keeps its own sizes.
                    if (FPDF_GetPageSizeByIndex(doc, i, out double w, out double h) == 0 || w <= 0 || h <= 0)
                        return null;
                    sizes.Add(new SizeF((float)w, (float)h));
                }

                return sizes;
            }
            finally
            {
                FPDF_CloseDocument(doc);
            }
        }
        catch
        {
            // On every path, including exceptions, the document is closed in the inner finally and
            // the pin is freed in the outer one.
            return null;
        }
        finally
        {
            pin.Free();
        }
    }

    /// <summary>
    /// Renders the page into a width × height tile. The page fills the rectangle that starts at
    /// (pageLeft, pageTop) with size sizeX × sizeY in tile pixels, so negative offsets bring later
    /// parts of the page into view. For example, a tile at (512, 256) of a page drawn 2048 px wide
    /// uses pageLeft −512, pageTop −256 and sizeX 2048. Returns null unless Open has succeeded and
    /// both sizes are positive; the caller owns the bitmap.
    /// </summary>
    public Bitmap? Render(int pageLeft, int pageTop, int sizeX, int sizeY, int width, int height)
    {
        if (_page == IntPtr.Zero || width <= 0 || height <= 0)
            return null;

        // A null scan pointer with stride 0 makes pdfium allocate and own the buffer, which
        // FPDFBitmap_Destroy frees.
        nint bitmap = FPDFBitmap_CreateEx(width, height, FPDFBitmap_BGRx, IntPtr.Zero, 0);
        if (bitmap == IntPtr.Zero)
            return null;

        try
        {
            // Fills the tile with opaque white first, so areas the page does not cover stay white.
            FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
            // Renders with no rotation and no flags.
            FPDF_RenderPageBitmap(bitmap, _page, pageLeft, pageTop, sizeX, sizeY, 0, 0);

            nint src = FPDFBitmap_GetBuffer(bitmap);
            int stride = FPDFBitmap_GetStride(bitmap);
            var bmp = new Bitmap(width, height, PixelFormat.Format32bppRgb);
            var rect = new Rectangle(0, 0, width, height);
            BitmapData data = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try
            {
                // Copies row by row because pdfium's stride and the GDI+ stride can differ. Each
                // row carries width × 4 bytes of BGRx, which Format32bppRgb reads while ignoring
                // the fourth byte.
                var row = new byte[width * 4];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(src + y * stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }

            return bmp;
        }
        finally
        {
            FPDFBitmap_Destroy(bitmap);
        }
    }

    /// <summary>
    /// The page closes before its document, and the pin is freed last, once pdfium no longer reads
    /// the bytes.
    /// </summary>
    private void Close()
    {
        if (_page != IntPtr.Zero)
            FPDF_ClosePage(_page);
        if (_doc != IntPtr.Zero)
            FPDF_CloseDocument(_doc);
        _page = IntPtr.Zero;
        _doc = IntPtr.Zero;
        if (_pin.IsAllocated)
            _pin.Free();
        _docId = Guid.Empty;
        _pageIndex = -1;
    }

    public void Dispose() => Close();

    [DllImport("pdfium.dll")]
    private static extern nint FPDF_LoadMemDocument(nint data, int size, nint password);

    [DllImport("pdfium.dll")]
    private static extern void FPDF_CloseDocument(nint document);

    [DllImport("pdfium.dll")]
    private static extern nint FPDF_LoadPage(nint document, int pageIndex);

    [DllImport("pdfium.dll")]
    private static extern void FPDF_ClosePage(nint page);

    [DllImport("pdfium.dll")]
    private static extern int FPDF_GetPageCount(nint document);

    [DllImport("pdfium.dll")]
    private static extern int FPDF_GetPageSizeByIndex(nint document, int pageIndex, out double width, out double height);

    [DllImport("pdfium.dll")]
    private static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

    [DllImport("pdfium.dll")]
    private static extern void FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

    [DllImport("pdfium.dll")]
    private static extern nint FPDFBitmap_GetBuffer(nint bitmap);

    [DllImport("pdfium.dll")]
    private static extern int FPDFBitmap_GetStride(nint bitmap);

    [DllImport("pdfium.dll")]
    private static extern void FPDFBitmap_Destroy(nint bitmap);

    [DllImport("pdfium.dll")]
    private static extern void FPDF_RenderPageBitmap(
        nint bitmap,
        nint page,
        int startX,
        int startY,
        int sizeX,
        int sizeY,
        int rotate,
        int flags);
}
