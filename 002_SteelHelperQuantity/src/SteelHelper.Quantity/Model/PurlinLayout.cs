/*
 * Places repeated purlin or joist lines. Count gives the number of lines, Step gives one pitch as
 * a vector, Offset clamps each line's offset to PitchSpan, and Lines yields each shifted copy of
 * the start-to-end segment. Example: PitchSpan 2000 and Pitch 600 give ceil(3.33) + 1 = 5 lines.
 * The -1e-9 keeps exact multiples exact: PitchSpan 1800 gives 4 lines.
 */
using System;
using System.Collections.Generic;

namespace SteelHelper.Quantity;

/// <summary>母屋・根太の配置 (ピッチと配列)</summary>
public static class PurlinLayout
{
    /// <summary>本数。始点に 1 本目がある。</summary>
    public static int Count(Member member) =>
        member.Pitch <= 0 || member.PitchSpan <= 0 ? 1
        : (int)Math.Ceiling(member.PitchSpan / member.Pitch - 1e-9) + 1;

    /// <summary>1 ピッチ分のずれ。配列角があれば優先する。</summary>
    public static Pt Step(Pt a, Pt b, Member member)
    {
        if (member.PitchAngle is { } angle)
            return new Pt(Math.Cos(angle * Math.PI / 180), Math.Sin(angle * Math.PI / 180)) * member.Pitch;
        // With no PitchAngle, lines step to the left of a→b. If a equals b, the direction is (0,0)
        // and every line sits on the first.
        Pt direction = (b - a).Normalized();
        return direction.Perp() * member.Pitch;
    }

    /// <summary>index 番目の列の、始点からのずれ</summary>
    public static Pt Offset(Pt a, Pt b, Member member, int index)
    {
        if (member.Pitch <= 0 || index <= 0) return default;
        // Dividing by Pitch gives a unit step, and Min clamps the last line to PitchSpan. In the
        // example above the offsets are 0, 600, 1200, 1800 and 2000.
        return Step(a, b, member) / member.Pitch * Math.Min(index * member.Pitch, member.PitchSpan);
    }

    /// <summary>各列の線分 (始点, 終点)</summary>
    public static IEnumerable<(Pt Start, Pt End)> Lines(Member member)
    {
        // A member with fewer than two points yields no lines.
        if (member.Points.Count < 2) yield break;
        Pt a = member.Start, b = member.End;
        int count = Count(member);
        for (int i = 0; i < count; i++)
        {
            Pt offset = Offset(a, b, member, i);
            yield return (a + offset, b + offset);
        }
    }
}
