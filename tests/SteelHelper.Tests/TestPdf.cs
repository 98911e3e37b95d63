/*
 * Writes a minimal PDF 1.4 by hand: a catalog, a page tree, one page object for each rotation, and
 * a single content stream that every page shares. Objects are numbered in list order, so for n
 * pages the pages are objects 3 to 2+n and the stream is 3+n. Byte offsets recorded while
 * appending feed the cross-reference table and startxref.
 */
using System.Text;

namespace SteelHelper.Tests;

/// <summary>テスト用の小さな PDF。同じ内容のページを、回転の数だけ並べる（既定は回転なしの 1 ページ）。</summary>
internal static class TestPdf
{
    public static byte[] Make(int width, int height, string content, params int[] rotations)
    {
        if (rotations.Length == 0) rotations = [0];
        int pages = rotations.Length, contentId = 3 + pages;
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(3, pages).Select(i => $"{i} 0 R"))}] /Count {pages} >>",
        };
        objects.AddRange(rotations.Select(r =>
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Rotate {r} /Contents {contentId} 0 R >>"));
        objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        // Each xref entry is a ten-digit byte offset, generation 00000 and "n"; an object starting
        // at byte 9 is written as 0000000009.
        foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
