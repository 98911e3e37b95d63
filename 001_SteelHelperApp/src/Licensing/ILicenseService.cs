/*
 * Declares the licensing contract the app checks before paid features such as printing and export,
 * along with the record that a purchase attempt returns.
 */
namespace SteelHelper.App;

/// <summary>購入の有無と、製品版の機能を使えるかを答える。</summary>
public interface ILicenseService
{
    bool IsPurchased { get; }
    bool CanPurchase { get; }
    /// <summary>印刷できるか（製品版の機能）。</summary>
    bool CanPrint { get; }
    /// <summary>書き出し・コピーできるか（製品版の機能）。</summary>
    bool CanExport { get; }
    Task<PurchaseOutcome> PurchaseAsync(IntPtr ownerHandle);
}

/// <summary>購入手続きの結果。</summary>
public sealed record PurchaseOutcome(bool Purchased, string Message);
