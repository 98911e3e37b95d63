/*
 * Checks and buys the app's license through the Windows StoreContext. RefreshAsync caches in
 * _isPurchased whether the license is active and not a trial. IsPurchased, CanPrint and CanExport
 * read that cached value, so they stay false until RefreshAsync has run. PurchaseAsync ties the
 * store UI to a window, looks up the app's Store ID, requests the purchase and maps the returned
 * status to a PurchaseOutcome, refreshing the cache when the app turns out to be owned.
 */
using System.Runtime.Versioning;
using System.Windows.Forms;
using Windows.Services.Store;
using WinRT.Interop;

namespace SteelHelper.App;

/// <summary>
/// ライセンス照合。
///
/// すべてWindows標準の流儀で動く — 自前の鍵・試用期間のロジックは無い。
///   - 購入: StoreContext.RequestPurchaseAsync（Microsoft Storeの標準ダイアログ）
///   - 照合: GetAppLicenseAsync（Store経由の購入の有無。Microsoft公式の方法）
///
/// 製品情報の取得（GetStoreProductForCurrentAppAsync）は「実際に購入する」瞬間に
/// だけ行い、照合はGetAppLicenseAsyncで行う。
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class StoreLicenseService : ILicenseService
{
    private readonly StoreContext _context = StoreContext.GetDefault();

    private bool _isPurchased;
    public bool IsPurchased => _isPurchased;
    public bool CanPurchase => true;
    public bool CanPrint => _isPurchased;
    public bool CanExport => _isPurchased;
    public string? LastError { get; private set; }

    public async Task RefreshAsync()
    {
        try
        {
            var license = await _context.GetAppLicenseAsync();
            // A trial license can also be active, so IsTrial has to be excluded. A null license
            // counts as not purchased.
            _isPurchased = license is not null && license.IsActive && !license.IsTrial;
            LastError = null;
        }
        catch (Exception ex)
        {
            // Any failure clears the flag instead of keeping the earlier value, and the message is
            // kept in LastError.
            _isPurchased = false;
            LastError = ex.Message;
        }
    }

    public async Task<PurchaseOutcome> PurchaseAsync(IntPtr ownerHandle)
    {
        try
        {
            // A desktop process must give the store dialogs an owner window, so the context is
            // bound to ownerHandle before any request.
            InitializeWithWindow.Initialize(_context, ownerHandle);

            var product = await _context.GetStoreProductForCurrentAppAsync();
            var storeId = product?.Product?.StoreId;
            if (string.IsNullOrEmpty(storeId))
            {
                return new PurchaseOutcome(false,
                    "ストアで製品の情報を取得できませんでした。時間をおいて試してください。");
            }

            var result = await _context.RequestPurchaseAsync(storeId);
            switch (result.Status)
            {
                case StorePurchaseStatus.Succeeded:
                    // Re-reads the license so that IsPurchased reflects the purchase before the
                    // outcome is returned.
                    await RefreshAsync();
                    return new PurchaseOutcome(true, "ご購入ありがとうございます。すべての機能が使えるようになりました。");
                case StorePurchaseStatus.AlreadyPurchased:
                    await RefreshAsync();
                    return new PurchaseOutcome(true, "すでにご購入済みです。すべての機能が使えます。");
                case StorePurchaseStatus.NotPurchased:
                    return new PurchaseOutcome(false, "購入は完了しませんでした。");
                case StorePurchaseStatus.NetworkError:
                    return new PurchaseOutcome(false, "ネットワークに接続できませんでした。");
                case StorePurchaseStatus.ServerError:
                    return new PurchaseOutcome(false, "ストアのサーバーに接続できませんでした。");
                default:
                    return new PurchaseOutcome(false, "購入できませんでした。");
            }
        }
        catch (Exception ex)
        {
            return new PurchaseOutcome(false, "購入処理でエラーが発生しました。" + Environment.NewLine + ex.Message);
        }
    }
}
