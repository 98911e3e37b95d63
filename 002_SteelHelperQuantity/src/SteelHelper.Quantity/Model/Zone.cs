/*
 * Holds a named zone or work section with a memo and a sort order.
 */
using System;

namespace SteelHelper.Quantity;

/// <summary>ゾーン・工区</summary>
public sealed class Zone
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Memo { get; set; } = "";
    public int Order { get; set; }

    public override string ToString() => Name;
}
