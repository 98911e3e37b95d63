/*
 * Evaluates simple arithmetic text. Normalize first maps full-width digits, operators and every
 * bracket kind to ASCII. A recursive-descent Parser then reads the result with the usual
 * precedence: + and - bind loosest, * and / tighter, and unary signs and parentheses tightest.
 * Errors travel as FormatException, which TryEvaluate turns into false plus a message. Evaluate
 * and IsValid both wrap TryEvaluate.
 */
using System.Globalization;
using System.Text;

namespace SteelHelper.Quantity;

/// <summary>部材設定で使う式。「2500+2800」「4.2×4」「5400/6」のような四則だけを扱う。</summary>
public static class Formula
{
    /// <summary>式を計算する。式として成り立たないときは false を返し、理由を <paramref name="error"/> に出す。
    /// 空欄は 0 として扱う。全角の数字・括弧・記号も読む。</summary>
    public static bool TryEvaluate(string? text, out double value, out string? error)
    {
        value = 0;
        error = null;

        string normalized = Normalize(text ?? "").Trim();
        // Empty or whitespace-only text is valid and gives 0.
        if (normalized.Length == 0) return true;

        var parser = new Parser(normalized);
        try
        {
            value = parser.Parse();
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return false;
        }

        // Division by zero is already rejected in Term, so this check catches any other non-finite
        // result, such as one from multiplying very large numbers.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            error = "計算できません（0 で割っていませんか）。";
            return false;
        }
        return true;
    }

    /// <summary>計算が成り立てば値、成り立たなければ null。</summary>
    public static double? Evaluate(string? text)
        => TryEvaluate(text, out double value, out _) ? value : null;

    public static bool IsValid(string? text) => TryEvaluate(text, out _, out _);

    /// <summary>全角の数字と記号を半角に直す。</summary>
    public static string ToHalfWidth(string? text) => Normalize(text ?? "");

    private static string Normalize(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            // Several dash characters all become '-', and every bracket kind becomes round, so
            // "[2+3]×4" reads as (2+3)*4 = 20.
            char mapped = c switch
            {
                >= '０' and <= '９' => (char)(c - '０' + '0'),
                '．' => '.',
                '，' => ',',
                '＋' => '+',
                '−' or 'ー' or '－' => '-',
                '×' or '＊' => '*',
                '÷' or '／' => '/',
                '（' or '(' or '［' or '[' or '｛' or '{' or '【' or '〔' => '(',
                '）' or ')' or '］' or ']' or '｝' or '}' or '】' or '〕' => ')',
                _ => c
            };
            // Tabs and ideographic spaces become ASCII spaces, which are the only whitespace Skip
            // passes over.
            result.Append(mapped is '\t' or '\u3000' ? ' ' : mapped);
        }
        return result.ToString();
    }

    /// <summary>数値、カッコ、+ - * / の再帰下降。</summary>
    private sealed class Parser
    {
        private readonly string _text;
        private int _at;

        public Parser(string text) => _text = text;

        public double Parse()
        {
            double value = Expression();
            Skip();
            // Anything left over after a complete expression, such as the "3" in "2 3", is
            // rejected.
            if (_at < _text.Length) throw new FormatException($"「{_text[_at]}」は式に使えません。");
            return value;
        }

        private void Skip()
        {
            while (_at < _text.Length && _text[_at] == ' ') _at++;
        }

        private double Expression()
        {
            double value = Term();
            Skip();
            // The loop is left-associative, so "10-2-3" gives (10-2)-3 = 5.
            while (_at < _text.Length && (_text[_at] == '+' || _text[_at] == '-'))
            {
                char op = _text[_at++];
                double right = Term();
                Skip();
                value = op == '+' ? value + right : value - right;
            }
            return value;
        }

        private double Term()
        {
            double value = Factor();
            Skip();
            while (_at < _text.Length && (_text[_at] == '*' || _text[_at] == '/'))
            {
                char op = _text[_at++];
                double right = Factor();
                Skip();
                if (op == '/' && right == 0) throw new FormatException("0 で割ることはできません。");
                value = op == '*' ? value * right : value / right;
            }
            return value;
        }

        private double Factor()
        {
            Skip();
            if (_at >= _text.Length) throw new FormatException("式が途中で終わっています。");

            // Unary signs recurse, so "--5" reads as 5 and "-2*3" reads as (-2)*3.
            if (_text[_at] == '+') { _at++; return Factor(); }
            if (_text[_at] == '-') { _at++; return -Factor(); }

            if (_text[_at] == '(')
            {
                _at++;
                double inner = Expression();
                Skip();
                if (_at >= _text.Length || _text[_at] != ')') throw new FormatException("カッコが閉じていません。");
                _at++;
                return inner;
            }

            // A number is a run of digits and dots only, with no exponent or separators. A run
            // such as "1.2.3" fails TryParse and is reported.
            int start = _at;
            while (_at < _text.Length && (char.IsAsciiDigit(_text[_at]) || _text[_at] == '.')) _at++;
            if (start == _at) throw new FormatException($"「{_text[_at]}」は式に使えません。");

            string number = _text[start.._at];
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                throw new FormatException($"「{number}」を数値として読めません。");
            return value;
        }
    }
}
