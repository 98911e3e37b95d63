using SteelHelper.Quantity;

namespace SteelHelper.App;

/// <summary>
/// 数値欄の文字を数に直す。全角は半角に直してから読む。
/// </summary>
public static class NumberInput
{
    /// <summary>整数を数へするときの扱いを、ここだけに置く。</summary>
    public static bool TryParseInt(string text, out int value) =>
        int.TryParse(Formula.ToHalfWidth(text).Trim(), out value);

    /// <summary>小数を数へするときの扱いを、ここだけに置く。</summary>
    public static bool TryParse(string text, out double value) =>
        double.TryParse(Formula.ToHalfWidth(text).Trim(), out value);

    /// <summary>未入力なら 0 として返す形でよい欄は、解釈だけここに集める。</summary>
    public static double Value(string text) =>
        TryParse(text, out double v) ? v : 0;
}
