/*
 * Defines what is drawn over a drawing: a fixed palette with one RGB colour per kind of guide
 * line, and an immutable segment record holding its endpoints, colour, label and drawing options.
 * A second record pairs a point in PDF coordinates with the millimetre coordinates it corresponds
 * to.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using SteelHelper.Quantity;

namespace SteelHelper.App.Pdf;

/// <summary>
/// 図面に描き足す補助線の色の一覧。
/// </summary>
public static class OverlayColors
{
    public static readonly Color Skew = Color.FromArgb(0, 165, 90);
    public static readonly Color RefX = Color.FromArgb(222, 60, 50);
    public static readonly Color RefY = Color.FromArgb(40, 110, 230);
    public static readonly Color Reference = Color.FromArgb(200, 120, 0);
    public static readonly Color Alignment = Color.FromArgb(140, 70, 190);
    public static readonly Color Section = Color.FromArgb(235, 120, 20);
    public static readonly Color GridPicked = Color.FromArgb(64, 122, 186);
    public static readonly Color GridFromMaster = Color.FromArgb(214, 45, 45);
}

/// <summary>
/// 図面に描き足す線。両端・色・ラベルと、ラベルの置き方・点線かどうか・太さを持つ。
/// </summary>
public sealed record OverlaySegment(
    PointF A, PointF B, Color Color, string Label,
    OverlayLabelPlacement Placement = OverlayLabelPlacement.Middle,
    bool Dotted = false, float Width = 2f);

/// <summary>
/// 図面上の点（PDF 座標）と、それに対応する座標（mm）の組。
/// </summary>
public sealed record AlignmentAnchor(PointF Pdf, double XMm, double YMm)
{
    /// <summary>
    /// Both values use the "0.#" format, so they show at most one decimal and drop a trailing ".0".
    /// For example, XMm 1200 and YMm 12.34 give "X 1200 / Y 12.3".
    /// </summary>
    public string Label => $"X {XMm:0.#} / Y {YMm:0.#}";
    /// <summary>
    /// Returns the same text as Label, so anything that turns the anchor into a string shows its
    /// coordinates.
    /// </summary>
    public override string ToString() => Label;
}
