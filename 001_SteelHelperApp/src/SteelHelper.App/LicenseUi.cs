/*
 * Shows license-related message boxes and leads the user from a locked feature toward unlocking
 * it. OfferPurchaseAsync returns at once when the license is already purchased and opens the
 * key-entry dialog for a KeyLicenseService. When CanPurchase is false it only says that buying
 * isn't possible. Otherwise it asks for confirmation, calls PurchaseAsync and reports the
 * PurchaseOutcome through ShowResult.
 */
using System.Windows.Forms;

namespace SteelHelper.App;

/// <summary>
/// ライセンス関連のダイアログ表示をひとまとめにしたもの。
/// </summary>
public static class LicenseUi
{
    public const string TrialName = "無料版";

    public static void Show(Form? owner, string text, string caption, MessageBoxIcon icon)
    {
        // A disposed or disposing form can't parent a dialog, so the box falls back to having no
        // owner.
        if (owner is not null && !owner.IsDisposed && !owner.Disposing)
        {
            MessageBox.Show(owner, text, caption, MessageBoxButtons.OK, icon);
        }
        else
        {
            MessageBox.Show(text, caption, MessageBoxButtons.OK, icon);
        }
    }

    public static void ShowResult(Form? owner, PurchaseOutcome result, string caption)
    {
        Show(owner, result.Message, caption,
            result.Purchased ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// 製品版の機能を購入するか尋ねる。
    ///
    /// StoreのビルドはWindows標準の購入画面（<see cref="ILicenseService.PurchaseAsync"/>）、
    /// Directのビルドは自前のライセンスキー入力窓（<see cref="Dialogs.LicenseKeyDialog"/>）。
    /// </summary>
    public static async Task OfferPurchaseAsync(Form? owner, ILicenseService license, string feature, string detail)
    {
        if (license.IsPurchased)
        {
            return;
        }

        // Builds the shared explanation: the detail text, a blank line, then the feature name
        // followed by the product-only notice.
        var lead = detail
            + Environment.NewLine + Environment.NewLine
            + feature + "は製品版の機能です。";

        // Directビルド: 購入は行わず、ライセンスキーの入力へ案内する。
        if (license is KeyLicenseService keyLicense)
        {
            using var dialog = new Dialogs.LicenseKeyDialog(keyLicense, feature, detail);
            dialog.ShowDialog(owner);
            return;
        }

        // 購入の経路のない環境では、購入できない旨だけを伝える。
        if (!license.CanPurchase)
        {
            MessageBox.Show(owner, lead + Environment.NewLine
                + "（このビルドはストアから起動していないため、購入手続きはできません）",
                feature, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var answer = MessageBox.Show(
            owner,
            lead + Environment.NewLine + "ストアで製品版を購入しますか？",
            feature,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        // Passes a zero handle when the owner is null or disposed, so the purchase window gets no
        // parent instead of reading a dead form's handle.
        var result = await license.PurchaseAsync(owner?.IsDisposed == false ? owner.Handle : IntPtr.Zero);
        ShowResult(owner, result, feature);
    }
}
