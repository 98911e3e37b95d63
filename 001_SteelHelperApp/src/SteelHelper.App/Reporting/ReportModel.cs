/*
 * Holds the data a report is built from: two IReportPart kinds, a table section with columns and
 * rows and a flow section with an ordered FlowItem list, plus the fields for a cover page. The
 * types hold only properties, with empty-string, empty-array or numeric defaults, so a new
 * instance can be used without setting every field.
 */
namespace SteelHelper.App.Reporting;

/// <summary>表ひとつの帳票。列と行を持ち、行単位で改ページされる。</summary>
public sealed class ReportSection : IReportPart
{
    public string Title { get; set; } = "";

    public bool Landscape { get; set; }

    /// <summary>本文を小さい文字で組む。</summary>
    public bool SmallFont { get; set; }

    /// <summary>毎ページ見出しの下に繰り返す先頭の行数。</summary>
    public int RepeatRowCount { get; set; }

    /// <summary>
    /// Starts as an empty array and is replaced as a whole rather than grown.
    /// </summary>
    public ReportColumn[] Columns { get; set; } = [];

    /// <summary>
    /// Get-only and created empty, so callers add rows to this list instead of assigning a new one.
    /// </summary>
    public List<ReportRow> Rows { get; } = [];
}

/// <summary>表の列。幅は割合で持つ。</summary>
public sealed class ReportColumn
{
    public string Header { get; set; } = "";

    /// <summary>列幅の割合。</summary>
    public float Weight { get; set; } = 1f;

    /// <summary>右寄せ（数値）。</summary>
    public bool Right { get; set; }

    /// <summary>折り返す。</summary>
    public bool Wrap { get; set; }
}

/// <summary>表の行。Cells が null なら Text を一行で書く。</summary>
public sealed class ReportRow
{
    public string[]? Cells { get; set; }

    public string Text { get; set; } = "";

    public bool Bold { get; set; }

    /// <summary>網掛け（小計など）。</summary>
    public bool Shade { get; set; }

    public bool Small { get; set; }

    /// <summary>字下げの段数。</summary>
    public int Indent { get; set; }
}

/// <summary>表紙に載せる項目。</summary>
public sealed class CoverInfo
{
    public string Title { get; set; } = "";

    public string ProjectName { get; set; } = "";

    public string Site { get; set; } = "";

    public string Author { get; set; } = "";

    public string Date { get; set; } = "";

    public string Memo { get; set; } = "";

    public string Total1Label { get; set; } = "";

    public double Total1 { get; set; }

    public string Total2Label { get; set; } = "";

    public double Total2 { get; set; }

    /// <summary>
    /// One unit string serves both Total1 and Total2.
    /// </summary>
    public string TotalUnit { get; set; } = "";
}

/// <summary>表に収まらない帳票。FlowItem を上から順に流し込む。</summary>
public sealed class FlowSection : IReportPart
{
    public string Title { get; set; } = "";

    public bool Landscape { get; set; }

    /// <summary>
    /// Get-only and created empty; items are appended here, and list order is the order they flow
    /// in.
    /// </summary>
    public List<FlowItem> Items { get; } = [];
}
