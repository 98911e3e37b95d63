/*
 * Holds a named weight adjustment given as a formula string and tagged by category, floor and
 * kind. Weight evaluates the formula each time it is read, and gives 0 when Formula.Evaluate
 * returns null.
 */
using System;

namespace SteelHelper.Quantity;

/// <summary>加減項目。名前と式で登録する。</summary>
public sealed class WeightAdjustment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public SteelCategory Category { get; set; } = SteelCategory.Shape;
    public Guid? FloorId { get; set; }
    public Guid? KindId { get; set; }
    public string Expression { get; set; } = "";
    public string Memo { get; set; } = "";

    /// <summary>式の評価結果 (kg)</summary>
    public double Weight => Formula.Evaluate(Expression) ?? 0;

    public bool IsValid => Formula.IsValid(Expression);
}
