/*
 * Holds a PDF's bytes in memory together with its page count and per-page sizes in points, and
 * renders whole pages to bitmaps through Docnet. The constructor reads the sizes through Docnet at
 * scale 1.0. It then prefers the sizes from PdfPageTileRenderer.TryGetPageSizes when that call
 * succeeds with the same page count. Each instance gets its own Id, which the tile renderer uses
 * to tell documents apart.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace SteelHelper.App.Pdf;

public sealed class PdfDocumentSource
{
    private readonly byte[] _bytes;

    /// <summary>
    /// A fresh Guid for each instance unless an initializer sets one. PdfPageTileRenderer.Open
    /// compares it to decide whether its open page can be reused.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public string DisplayName { get; set; }

    public string SourcePath { get; }

    public byte[] Bytes => _bytes;

    public int PageCount { get; }

    /// <summary>ページ方向を反映した表示寸法（PDF ポイント）。</summary>
    public IReadOnlyList<SizeF> PageSizes { get; }

    public PdfDocumentSource(string path)
        : this(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path), path)
    {
    }

    public PdfDocumentSource(byte[] bytes, string displayName, string sourcePath)
    {
        SourcePath = sourcePath;
        DisplayName = displayName;
        _bytes = bytes;

        // Docnet の page.Width/Height は向き未適用。/Rotate 90/270 では縦横が反転するため、
        // pdfium で取得した寸法を優先する。
        using IDocReader reader = DocLib.Instance.GetDocReader(_bytes, new PageDimensions(1.0));
        PageCount = reader.GetPageCount();

        var sizes = new List<SizeF>(PageCount);
        for (int i = 0; i < PageCount; i++)
        {
            using IPageReader page = reader.GetPageReader(i);
            sizes.Add(new SizeF(page.GetPageWidth(), page.GetPageHeight()));
        }

        // Keeps the Docnet sizes when pdfium fails or reports a different number of pages.
        IReadOnlyList<SizeF>? normalized = PdfPageTileRenderer.TryGetPageSizes(_bytes);
        if (normalized is not null && normalized.Count == PageCount)
            sizes = normalized.ToList();

        PageSizes = sizes;
    }

    /// <summary>Docnet でページ全体をレンダリングし、白背景の 24bit 画像で返す。</summary>
    [SupportedOSPlatform("windows")]
    public Bitmap RenderPage(int pageIndex, double scale)
    {
        using IDocReader reader = DocLib.Instance.GetDocReader(_bytes, new PageDimensions(scale));
        using IPageReader page = reader.GetPageReader(pageIndex);
        int w = page.GetPageWidth();
        int h = page.GetPageHeight();
        byte[] bgr = page.GetImage();

        using var raw = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var rect = new Rectangle(0, 0, w, h);
        BitmapData data = raw.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            // The copy length is capped at Stride × h, which is the size of the locked buffer.
            Marshal.Copy(bgr, 0, data.Scan0, Math.Min(bgr.Length, data.Stride * h));
        }
        finally
        {
            raw.UnlockBits(data);
        }

        // Drawing the ARGB image onto a white 24-bit bitmap turns any transparency white. The
        // caller owns the result and must dispose it.
        var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.DrawImageUnscaled(raw, 0, 0);
        }

        return bmp;
    }
}
