namespace SteelHelper.App;

/// <summary>
/// 購入済みかを決める。
/// </summary>
public sealed class KeyLicenseService : ILicenseService
{
    private string? _key;

    public KeyLicenseService()
    {
        _key = Read();
    }

    public bool IsPurchased => _key is not null;

    public bool CanPurchase => false;

    public bool CanPrint => IsPurchased;

    public bool CanExport => IsPurchased;

    /// <summary>キー版に購入の経路はない。</summary>
    public Task<PurchaseOutcome> PurchaseAsync(IntPtr ownerHandle) =>
        Task.FromResult(new PurchaseOutcome(false, "ライセンスキーを入力してください。"));

    public string? Key => _key;

    public int? Serial => LicenseKey.TryParse(_key, out int s) ? s : null;

    public bool Apply(string input)
    {
        if (!LicenseKey.IsValid(input)) return false;
        _key = LicenseKey.Pretty(input);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, _key);
        }
        catch { }
        return true;
    }

    /// <summary>保管したキーを消して、効力も切る。</summary>
    public void Clear()
    {
        _key = null;
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SteelHelper", "license.txt");

    private static string? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            string txt = File.ReadAllText(FilePath);
            return LicenseKey.IsValid(txt) ? LicenseKey.Pretty(txt) : null;
        }
        catch { return null; }
    }
}
