using SteelHelper.Quantity;

namespace SteelHelper.App.Pdf;

/// <summary>
/// 평면도 정렬 기준: 설계 그림 위의 <b>두 지점(건물축)</b>이 도면 위 어디에 그려 있는지.
/// 먼저 돌리고(<see cref="PageCalibration"/>), 그 다음 두 지점으로 건물 좌표계를 정한다.
///
/// 실척(도면에 쓴 실제 치수)은 비례 검산의 기준값으로 쓴다:
/// 도면 위의 두 지점 사이 거리가 설계 위의 같은 두 지점 사이 거리와 얼마나 다른지(<see cref="DistanceErrorMm"/>).
/// </summary>
public sealed class PageAlignment
{
    public PageAlignment(AlignmentAnchor first, AlignmentAnchor second)
    {
        First = first;
        Second = second;
    }

    public AlignmentAnchor First { get; }
    public AlignmentAnchor Second { get; }

    /// <summary>설계 위의 두 지점 사이 거리 (mm).</summary>
    public double BuildingDistanceMm
    {
        get
        {
            double dx = Second.XMm - First.XMm;
            double dy = Second.YMm - First.YMm;

            // Example: anchors at (0,0) and (6000,8000) give 10000 mm.
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }

    /// <summary>도면에 쓴 실척으로 재 본 두 지점 사이 거리 — 비례가 맞는지 검산하는 기준값.</summary>
    public double? DrawingDistanceMm(PageCalibration cal) => cal.DistanceMm(First.Pdf, Second.Pdf);

    /// <summary>
    /// 설계 위의 거리에서 도면 실척으로 잰 거리를 뺀 값. 실척을 모르면 null.
    /// </summary>
    public double? DistanceErrorMm(PageCalibration cal) =>
        DrawingDistanceMm(cal) is { } drawing ? BuildingDistanceMm - drawing : null;

    /// <summary>
    /// 두 지점의 위치로 건물 좌표계를 세운다 — 도면 위 두 지점을 실제 mm로 바꾼 뒤,
    /// 설계 위의 두 지점과 짝지어 변환을 만든다. 어느 한 지점이라도 mm로 바꿀 수 없으면 null.
    /// </summary>
    public BuildingTransform? TryBuild(PageCalibration cal)
    {
        // Both anchors must convert. With no scale reference this returns null, and the
        // calibration falls back to the identity transform.
        if (cal.ToMm(First.Pdf) is not { } firstMm || cal.ToMm(Second.Pdf) is not { } secondMm)
            return null;

        // Measured and design points go in the same First/Second order, so swapping the anchors
        // swaps the pairing.
        return BuildingTransform.FromAnchors(new Pt(firstMm.X, firstMm.Y), new Pt(secondMm.X, secondMm.Y),
            new Pt(First.XMm, First.YMm), new Pt(Second.XMm, Second.YMm));
    }
}
