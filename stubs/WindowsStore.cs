// Stand-in for the Microsoft Store (Windows.Services.Store) and WinRT.Interop members that
// StoreLicenseService calls: no store is reachable here, so the app is never purchased.
namespace Windows.Services.Store
{
    public enum StorePurchaseStatus { Succeeded, AlreadyPurchased, NotPurchased, NetworkError, ServerError }

    public sealed class StoreAppLicense
    {
        public bool IsActive => false;
        public bool IsTrial => true;
    }

    public sealed class StoreProduct
    {
        public string StoreId { get; } = "";
    }

    public sealed class StoreProductResult
    {
        public StoreProduct? Product => null;
    }

    public sealed class StorePurchaseResult
    {
        public StorePurchaseStatus Status => StorePurchaseStatus.NotPurchased;
    }

    public sealed class StoreContext
    {
        public static StoreContext GetDefault() => new();
        public Task<StoreAppLicense> GetAppLicenseAsync() => Task.FromResult(new StoreAppLicense());
        public Task<StoreProductResult> GetStoreProductForCurrentAppAsync() => Task.FromResult(new StoreProductResult());
        public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId) => Task.FromResult(new StorePurchaseResult());
    }
}

namespace WinRT.Interop
{
    public static class InitializeWithWindow
    {
        /// <summary>
        /// This stub does nothing, whereas the real call ties the Store object to the given window
        /// handle so that Store dialogs have an owner window.
        /// </summary>
        public static void Initialize(object target, IntPtr hwnd) { }
    }
}
