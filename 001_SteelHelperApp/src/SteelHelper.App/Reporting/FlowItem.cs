namespace SteelHelper.App.Reporting;

/// <summary>쪽 범위 안에서 흐르는 조각의 종류.</summary>
public enum FlowItemKind
{
    Text,         //줄글
    Rule,         //구분선
    TableHeader,  //표 머리줄
    Cells,        //표 행
    Spacer,       //여백
    Custom,       //찍는 쪽이 알아서 그리는 조각
}

/// <summary>FlowSection に流し込む一片。</summary>
public sealed class FlowItem
{
    /// <summary>
    /// Text is value zero, so an item left unset is a text piece.
    /// </summary>
    public FlowItemKind Kind { get; set; }

    /// <summary>高さ（1/100インチ）。</summary>
    public int Height { get; set; }

    /// <summary>同じページに続けて載せる後続の項目数。</summary>
    public int KeepWithNext { get; set; }

    /// <summary>
    /// Starts empty rather than null, unlike the nullable members below.
    /// </summary>
    public string Text { get; set; } = "";

    public bool Shade { get; set; }

    public bool Mono { get; set; }

    public bool Small { get; set; }

    public bool Bold { get; set; }

    /// <summary>字下げの段数。</summary>
    public int Indent { get; set; }

    /// <summary>Custom のときに描く処理。</summary>
    public Action<Graphics, RectangleF>? Draw { get; set; }

    public ReportColumn[]? Columns { get; set; }

    public string[]? Cells { get; set; }
}
