/*
 * Lists the shapes a user can pick and where overlay labels go.
 */
namespace SteelHelper.App.Pdf;

/// <summary>選ぶ図形の種類。</summary>
public enum PickShape
{
    Line,
    Rectangle,
    Polyline,
}

/// <summary>重ねて示すラベルの置き場所。</summary>
public enum OverlayLabelPlacement
{
    Middle,
    Ends,
}
