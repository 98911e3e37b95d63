using System.Drawing;
using SteelHelper.Quantity;

namespace SteelHelper.App.Pdf;

/// <summary>
/// 기준 치수: 도면 위 두 점 사이가 실제로 몇 mm인지 사용자가 알려준 한 축의 값.
/// 두 점은 기울여 보기로 돌리기 전 페이지 좌표로 저장하고, 실제 치수만 밀리미터로 둔다.
/// </summary>
/// <param name="A">측정한 한 점 (페이지 좌표, 포인트)</param>
/// <param name="B">측정한 다른 한 점 (페이지 좌표, 포인트)</param>
/// <param name="ActualMm">도면에 쓰인 실제 거리 (mm)</param>
public sealed record ReferenceDimension(PointF A, PointF B, double ActualMm);

/// <summary>
/// 도면 페이지의 보정값: 수평을 맞추는 회전 각도, 가로·세로 축척 기준, 그리고 건물축 정렬.
/// 건물축(<see cref="Alignment"/>)이 있으면 그것으로 건물 좌표계를 세우고, 없으면 항등 변환을 쓴다.
/// </summary>
public sealed class PageCalibration
{
    /// <summary>평면도를 수평으로 만들기 위해 도면 좌표를 돌리는 각도(라디안).</summary>
    public double RotationRad { get; set; }

    /// <summary>각도를 정할 때 찍은 수평 기준 위 두 점의 페이지 좌표 (포인트).</summary>
    public PointF? SkewA { get; set; }
    public PointF? SkewB { get; set; }

    /// <summary>가로(X) 축척 기준.</summary>
    public ReferenceDimension? RefX { get; set; }

    /// <summary>세로(Y) 축척 기준.</summary>
    public ReferenceDimension? RefY { get; set; }

    /// <summary>축척이 적어도 한쪽은 정해져 있는 상태인가 — 돌리기만으로는 축척이 없다.</summary>
    public bool IsCalibrated => RefX is not null || RefY is not null;

    /// <summary>도면이 가진 건물축.</summary>
    public PageAlignment? Alignment { get; set; }

    /// <summary>도면 모양을 건물축에 얹는 데 쓸 건물 좌표계 — 세울 수 없으면 항등 변환.</summary>
    public BuildingTransform Transform => Alignment?.TryBuild(this) ?? BuildingTransform.Identity;

    /// <summary>건물축으로 정해져 있는가.</summary>
    public bool IsAligned => Transform.IsAligned;

    /// <summary>
    /// 도면 위 두 점을 잇는 선이 수평이 되도록 회전 각도를 정한다.
    /// </summary>
    public void SetHorizontalBy(PointF a, PointF b)
    {
        (SkewA, SkewB) = (a, b);

        // Negated so the rotation cancels the picked line's slope. Example: a=(0,0), b=(100,100)
        // gives -45°, and Rotate(b) lands at about (141.4, 0).
        RotationRad = -Math.Atan2(b.Y - a.Y, b.X - a.X);

        // 가까운 쪽으로 접어 ±90°를 넘지 않게 한다(그 이상은 도면으로 도는 게 되니 의미가 없다).
        if (RotationRad > Math.PI / 2) RotationRad -= Math.PI;
        // Folding makes pick order irrelevant: b directly left of a gives -π, which folds to 0,
        // the same as picking left to right.
        if (RotationRad < -Math.PI / 2) RotationRad += Math.PI;
    }

    public void ClearSkew()
    {
        RotationRad = 0;
        SkewA = SkewB = null;
    }

    public double RotationDeg => RotationRad * 180.0 / Math.PI;

    /// <summary>페이지 좌표를 회전 각도만큼 돌려 수평이 맞는 도면 좌표로 바꾼다.</summary>
    public PointF Rotate(PointF p)
    {
        double c = Math.Cos(RotationRad), s = Math.Sin(RotationRad);

        return new PointF((float)(p.X * c - p.Y * s), (float)(p.X * s + p.Y * c));
    }

    /// <summary>돌린 도면 좌표를 다시 돌려 페이지 좌표로 되돌린다.</summary>
    public PointF RotateBack(PointF p)
    {
        double c = Math.Cos(-RotationRad), s = Math.Sin(-RotationRad);

        return new PointF((float)(p.X * c - p.Y * s), (float)(p.X * s + p.Y * c));
    }

    /// <summary>도면 한 포인트가 실제로 몇 mm인지(가로) — 가로 기준이 없으면 세로 기준을 쓴다.</summary>
    public double? MmPerPointX =>
        Derive(RefX, CalibrationAxis.X) ?? Derive(RefY, CalibrationAxis.Y);

    /// <summary>
    /// Each axis falls back to the other reference, so one reference alone gives the same scale on
    /// both axes.
    /// </summary>
    public double? MmPerPointY =>
        Derive(RefY, CalibrationAxis.Y) ?? Derive(RefX, CalibrationAxis.X);

    /// <summary>
    /// 기준 치수의 두 점을 돌린 뒤 해당 축 방향 거리로 mm/포인트 비를 낸다.
    /// 그 축 방향 거리가 거의 0이면 두 점 사이 직선 거리를 쓴다.
    /// </summary>
    private double? Derive(ReferenceDimension? reference, CalibrationAxis axis)
    {
        if (reference is null) return null;

        // References are stored unrotated, so changing the rotation changes the derived scale.
        var a = Rotate(reference.A);
        var b = Rotate(reference.B);

        double points = Math.Abs(axis == CalibrationAxis.X ? b.X - a.X : b.Y - a.Y);

        // A reference drawn across the axis has no extent along it, so its straight length is used
        // instead.
        if (points < 1e-6) points = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
        // Coincident points leave nothing to divide by, so this axis counts as unknown.
        if (points < 1e-6) return null;

        return reference.ActualMm / points;
    }

    /// <summary>도면 좌표 하나를 실제 mm로 — 축척을 모르면 null.</summary>
    public PointF? ToMm(PointF raw)
    {
        if (MmPerPointX is not { } sx || MmPerPointY is not { } sy) return null;

        var p = Rotate(raw);

        return new PointF((float)(p.X * sx), (float)(p.Y * sy));
    }

    /// <summary>
    /// 도면 위 두 지점 사이 거리를 실제 mm로 냄. 축척을 모르면 null.
    /// </summary>
    public double? DistanceMm(PointF rawA, PointF rawB)
    {
        if (ToMm(rawA) is not { } a || ToMm(rawB) is not { } b) return null;

        double dx = a.X - b.X, dy = a.Y - b.Y;

        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// 한 축의 축척 분모. 도면 한 포인트는 1/72인치(약 0.3528mm)이므로
    /// mm/포인트 비를 그 값으로 나눈다.
    /// </summary>
    public double? ScaleDenominator(CalibrationAxis axis)
    {
        double? factor = axis == CalibrationAxis.X ? MmPerPointX : MmPerPointY;

        // This is 25.4/72 mm per point. Example: 35.28 mm per point gives a denominator of 100,
        // i.e. 1:100.
        return factor is { } f ? f / 0.35277777777777775 : null;
    }

    /// <summary>
    /// 실제 mm 좌표를 페이지 좌표로 역변환한다. 축척을 모르거나 0에 가까우면 null.
    /// </summary>
    public PointF? FromMm(PointF mm)
    {
        if (MmPerPointX is not { } sx || MmPerPointY is not { } sy
            || Math.Abs(sx) < 1e-12 || Math.Abs(sy) < 1e-12)
            return null;

        // This reverses ToMm: it undoes the scale first, then the rotation.
        return RotateBack(new PointF((float)(mm.X / sx), (float)(mm.Y / sy)));
    }
}
