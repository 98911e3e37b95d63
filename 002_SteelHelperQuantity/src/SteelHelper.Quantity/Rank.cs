/*
 * Snaps a dimension to a list of standard integer ranks, allowing 1e-9 of floating error; an empty
 * list returns the value unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SteelHelper.Quantity;

// 寸法を定番ランクに丸める。
public static class Rank
{
    // value 以上の最小ランク。なければ最大
    public static double AtOrAbove(double value, IReadOnlyList<int> ranks)
    {
        if (ranks.Count == 0) return value;
        // With ranks {9,12,16}, 10 gives 12 and 20 gives the maximum, 16.
        foreach (var r in ranks.OrderBy(r => r)) if (r >= value - 1e-9) return r;
        return ranks.Max();
    }

    // value 以下の最大ランク。なければ最小
    public static double AtOrBelow(double value, IReadOnlyList<int> ranks)
    {
        if (ranks.Count == 0) return value;
        double best = double.MinValue;
        // With ranks {9,12,16}, 10 gives 9, and 5, below every rank, gives the minimum, 9.
        foreach (var r in ranks) if (r <= value + 1e-9 && r > best) best = r;
        if (best != double.MinValue) return best;
        return ranks.Min();
    }

    // 指定段数だけ上のランクへ
    public static double Up(double value, int up, IReadOnlyList<int> ranks)
    {
        if (ranks.Count == 0) return value;
        var sorted = ranks.OrderBy(r => r).ToList();
        // With value 10 and up 1, the index of 12 is 1, and adding 1 gives 16; the result is
        // capped at the largest rank.
        int index = sorted.FindIndex(r => r >= value - 1e-9);
        if (index < 0) index = sorted.Count - 1;
        return sorted[Math.Min(index + up, sorted.Count - 1)];
    }
}
