/*
 * An immutable 2D point or vector in mm, with the arithmetic, length, dot product, perpendicular
 * and normalize operations used by the geometry code.
 */
using System;

namespace SteelHelper.Quantity;

/// <summary>平面上の点 (mm)</summary>
public readonly record struct Pt(double X, double Y)
{
    public static Pt operator +(Pt a, Pt b) => new(a.X + b.X, a.Y + b.Y);
    public static Pt operator -(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
    public static Pt operator *(Pt a, double k) => new(a.X * k, a.Y * k);
    public static Pt operator /(Pt a, double k) => new(a.X / k, a.Y / k);

    public double Length => Math.Sqrt((X * X) + (Y * Y));

    public Pt Normalized()
    {
        double l = Length;
        // A length below 1e-12 gives (0,0) instead of dividing, so callers must check for a zero
        // result.
        return l < 1e-12 ? new Pt(0, 0) : new Pt(X / l, Y / l);
    }

    /// <summary>左に直角の向き</summary>
    public Pt Perp() => new(-Y, X);

    public double Dot(Pt other) => (X * other.X) + (Y * other.Y);

    public double DistanceTo(Pt other) => (this - other).Length;

    public override string ToString() => $"({X:0.##}, {Y:0.##})";
}
