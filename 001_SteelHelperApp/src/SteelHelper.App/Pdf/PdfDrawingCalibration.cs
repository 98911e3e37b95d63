/*
 * Names which axis a calibration point fixes, and the kinds of snap targets.
 */
namespace SteelHelper.App.Pdf;

/// <summary>校正で指す座標の軸。</summary>
public enum CalibrationAxis
{
    X,
    Y,
}

/// <summary>スナップの種類。</summary>
public enum SnapKind
{
    Endpoint,
    Intersection,
    OnLine,
}
