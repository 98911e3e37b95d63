/*
 * Pairs a drawing kind with a page calibration, which is created fresh by default.
 */
using SteelHelper.App.Pdf;

namespace SteelHelper.App.Project;

/// <summary>ページ設定（キャリブレーションを含む）</summary>
public sealed class PageSetting
{
    public DrawingKind Kind { get; set; }
    public PageCalibration Calibration { get; set; } = new();
}
