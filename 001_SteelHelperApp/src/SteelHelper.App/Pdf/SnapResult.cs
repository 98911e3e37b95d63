using System.Drawing;

namespace SteelHelper.App.Pdf;

/// <summary>ベクトル・スナップの結果。Point はページ座標（72dpi・左上原点）。</summary>
/// <param name="Point">スナップ後の座標（page-pt）。</param>
/// <param name="Kind">スナップの種類。</param>
public readonly record struct SnapResult(PointF Point, SnapKind Kind);
