/*
 * An immutable warning whose text form is only its message.
 */
#nullable enable

namespace SteelHelper.Quantity;

/// <summary>算定時の警告</summary>
public sealed record Warning(WarningKind Kind, string Message, Guid? MemberId = null)
{
    public override string ToString() => Message;
}
