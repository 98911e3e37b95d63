/*
 * Builds a new PDF in memory through direct pdfium calls, with one image per page, and writes it
 * to a file. The constructor creates the empty document. AddPage appends a page of the given point
 * size with the image stretched over it. Save streams the document out through a managed write
 * callback. Dispose closes the native document and clears the handle.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Docnet.Core;

namespace SteelHelper.App.Pdf;

/// <summary>画像ページから新規 PDF を生成する（pdfium）。ページサイズはポイント単位。</summary>
[SupportedOSPlatform("windows")]
public sealed class PdfPageExport : IDisposable
{
    /// <summary>
    /// Native document handle, which is zero after Dispose.
    /// </summary>
    private nint _doc;
    /// <summary>
    /// Count of pages added successfully, used as the insertion index so that each new page goes at
    /// the end.
    /// </summary>
    private int _pageCount;

    public PdfPageExport()
    {
        _ = DocLib.Instance;
        _doc = FPDF_CreateNewDocument();
        if (_doc == IntPtr.Zero)
            throw new InvalidOperationException("PDF ドキュメントを作成できません。");
    }

    public void AddPage(Bitmap image, SizeF pagePt)
    {
        // 透明度を除いた 24bit RGB で持つ。
        nint page = FPDFPage_New(_doc, _pageCount, pagePt.Width, pagePt.Height);
        if (page == IntPtr.Zero)
            throw new InvalidOperationException("PDF ページを作成できません。");

        try
        {
            nint imageObj = FPDFPageObj_NewImageObj(_doc);
            using Bitmap opaque = To24bpp(image);
            var rect = new Rectangle(0, 0, opaque.Width, opaque.Height);
            BitmapData data = opaque.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                // The pdfium bitmap wraps the locked pixel memory instead of copying it. It is
                // therefore set on the image object and destroyed before UnlockBits runs in the
                // outer finally.
                nint bitmap = FPDFBitmap_CreateEx(opaque.Width, opaque.Height, FPDFBitmap_BGR,
                    data.Scan0, data.Stride);
                if (bitmap == IntPtr.Zero)
                    throw new InvalidOperationException("画像を変換できません。");
                try
                {
                    if (FPDFImageObj_SetBitmap(0, 0, imageObj, bitmap) == 0)
                        throw new InvalidOperationException("画像を埋め込めません。");
                }
                finally
                {
                    FPDFBitmap_Destroy(bitmap);
                }
            }
            finally
            {
                opaque.UnlockBits(data);
            }

            // Scales the image object's unit square to the full page width and height, with its
            // origin at the bottom-left.
            FPDFPageObj_Transform(imageObj, pagePt.Width, 0, 0, pagePt.Height, 0, 0);
            FPDFPage_InsertObject(page, imageObj);

            // Writes the inserted object into the page content stream, which pdfium needs before
            // the change is saved.
            if (FPDFPage_GenerateContent(page) == 0)
                throw new InvalidOperationException("ページを構成できません。");

            // Counted only after the page content has been generated.
            _pageCount++;
        }
        finally
        {
            // The page handle is closed whether or not building succeeded.
            FPDF_ClosePage(page);
        }
    }

    /// <summary>
    /// Returns true only when pdfium reports success and no write threw. FileMode.Create overwrites
    /// an existing file.
    /// </summary>
    public bool Save(string path)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        bool writeFailed = false;
        // pdfium calls this for each chunk of output. It copies the native bytes into a managed
        // buffer and appends them to the stream, returning 1 to continue or 0 after an exception.
        WriteBlockFn writeBlock = (_, data, size) =>
        {
            try
            {
                if (size == 0)
                    return 1;
                var buf = new byte[(int)size];
                Marshal.Copy(data, buf, 0, (int)size);
                fs.Write(buf, 0, buf.Length);
                return 1;
            }
            catch
            {
                writeFailed = true;
                return 0;
            }
        };

        // Matches pdfium's FPDF_FILEWRITE layout: version 1 followed by the callback pointer.
        var fileWrite = new FileWrite
        {
            Version = 1,
            WriteBlock = Marshal.GetFunctionPointerForDelegate(writeBlock),
        };

        nint ptr = Marshal.AllocHGlobal(Marshal.SizeOf<FileWrite>());
        try
        {
            Marshal.StructureToPtr(fileWrite, ptr, false);
            int ok = FPDF_SaveAsCopy(_doc, ptr, 0);
            // Keeps the delegate reachable until the native save returns, because native code
            // holds only its function pointer.
            GC.KeepAlive(writeBlock);
            return ok != 0 && !writeFailed;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Images that are already 24-bit are cloned; others are drawn over white so that transparent
    /// areas become white.
    /// </summary>
    private static Bitmap To24bpp(Bitmap source)
    {
        if (source.PixelFormat == PixelFormat.Format24bppRgb)
            return (Bitmap)source.Clone();
        var opaque = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
        using Graphics g = Graphics.FromImage(opaque);
        g.Clear(Color.White);
        g.DrawImageUnscaled(source, 0, 0);
        return opaque;
    }

    public void Dispose()
    {
        if (_doc != IntPtr.Zero)
        {
            FPDF_CloseDocument(_doc);
            _doc = IntPtr.Zero;
        }
    }

    /// <summary>
    /// pdfium's 3-byte-per-pixel BGR format, which matches the memory order of GDI+ Format24bppRgb.
    /// </summary>
    private const int FPDFBitmap_BGR = 2;

    private delegate int WriteBlockFn(nint self, nint data, uint size);

    [StructLayout(LayoutKind.Sequential)]
    private struct FileWrite
    {
        public int Version;
        public nint WriteBlock;
    }

    [DllImport("pdfium.dll")]
    private static extern nint FPDF_CreateNewDocument();

    [DllImport("pdfium.dll")]
    private static extern void FPDF_CloseDocument(nint document);

    [DllImport("pdfium.dll")]
    private static extern nint FPDFPage_New(nint document, int pageIndex, double width, double height);

    [DllImport("pdfium.dll")]
    private static extern void FPDF_ClosePage(nint page);
    
    [DllImport("pdfium.dll")]
    private static extern nint FPDFPageObj_NewImageObj(nint document);

    [DllImport("pdfium.dll")]
    private static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

    [DllImport("pdfium.dll")]
    private static extern void FPDFBitmap_Destroy(nint bitmap);

    [DllImport("pdfium.dll")]
    private static extern int FPDFImageObj_SetBitmap(nint pages, int count, nint imageObject, nint bitmap);

    [DllImport("pdfium.dll")]
    private static extern void FPDFPageObj_Transform(nint pageObject, double a, double b, double c, double d, double e, double f);

    [DllImport("pdfium.dll")]
    private static extern void FPDFPage_InsertObject(nint page, nint pageObject);

    [DllImport("pdfium.dll")]
    private static extern int FPDFPage_GenerateContent(nint page);

    [DllImport("pdfium.dll")]
    private static extern int FPDF_SaveAsCopy(nint document, nint fileWrite, uint flags);
}
