namespace SteelHelper.App;

/// <summary>
/// 製品の販売先 (Vector) と問い合わせ先。
/// </summary>
public static class SiteInfo
{
    /// <summary>販売先。</summary>
    public const string PurchaseUrl = "https://www.vector.co.jp/";

    /// <summary>問い合わせ先。</summary>
    public const string SupportMail = "support@helpdesk.example";
}
