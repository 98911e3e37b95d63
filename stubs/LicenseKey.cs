// Stand-in: the maker's licence key check is not part of this source. This one refuses every key.
namespace SteelHelper.App;

/// <summary>ライセンスキーの照合（代用品: どのキーも通さない）。</summary>
public static class LicenseKey
{
    public static bool TryParse(string? key, out int serial)
    {
        serial = 0;
        return false;
    }

    public static bool IsValid(string key) => false;

    public static string Pretty(string key) => key.Trim().ToUpperInvariant();
}
