/*
 * Builds a modal "about" dialog that lists the product name, version, license edition and a
 * description, then offers buttons to close it, enter a license key or buy the product edition.
 * The version comes from the entry assembly, preferring the informational version with anything
 * after '+' cut off. The key and purchase buttons depend on the concrete license service and its
 * state, and each closes the dialog once its action succeeds.
 */
using System.Reflection;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>「バージョン情報」。製品名・版・ライセンス・引用を一か所に束ねる。</summary>
public sealed class AboutDialog : DpiAwareForm
{
    public AboutDialog(ILicenseService license)
    {
        Text = "バージョン情報";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 9.5f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        string version = Assembly.GetEntryAssembly()
                             ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                         ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "-";
        // Only a '+' after the first character is cut, so "1.2.0+abc" becomes "1.2.0", while a
        // string starting with '+' stays whole rather than becoming empty.
        int plus = version.IndexOf('+');
        if (plus > 0) version = version[..plus];

        // A KeyLicenseService with a serial reports the product edition with its number, one
        // without a serial reports the free edition, and any other license service shows "-".
        string edition = (license is KeyLicenseService { Serial: int n }) ? $"製品版（No.{n}）"
            : license is KeyLicenseService ? "無料版" : "-";

        var layout = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            MinimumSize = new Size(480, 0),
            Padding = new Padding(16, 14, 16, 8),
            Dock = DockStyle.Fill
        };
        int row = 0;
        // Each call adds a label/value pair on the current row and then advances the shared row
        // counter, so the order of calls below sets the order of rows.
        void Add(string label, string value, bool bold = false)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            layout.Controls.Add(new Label
            {
                Text = value,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = bold ? new Font(Font, FontStyle.Bold) : Font
            }, 1, row);
            row++;
        }

        Add("製品名:", "建築鉄骨ヘルパー", bold: true);
        Add("バージョン:", version);
        Add("ライセンス:", edition);
        Add("発行元:", "Example Works");
        layout.Controls.Add(new Label
        {
            Text = "PDF の伏図をなぞって、鉄骨造の躯体数量を拾うデスクトップアプリです。\n" +
                   "柱を打点し梁を線で引くだけで、柱の長さは階高から決まり、\n" +
                   "節点から仕口（ダイアフラム）・継手・柱脚が自動で作られます。\n" +
                   "鋼材重量・高力ボルト本数・塗装／耐火被覆面積を、設計数量と所要数量で出します。",
            AutoSize = true,
            Margin = new Padding(3, 10, 3, 6)
        }, 0, row);
        // The label just placed in column 0 is looked up again so it can span both columns.
        layout.SetColumnSpan(layout.GetControlFromPosition(0, row), 2);
        row++;
        layout.Controls.Add(new Label
        {
            Text = "PDF の表示には PDFium（BSD ライセンス）と\nDocnet.Core（MIT ライセンス）を使用しています。",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(3, 6, 3, 3)
        }, 0, row);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, row), 2);

        // With right-to-left flow, the close button added first sits at the far right, and the key
        // and purchase buttons line up to its left.
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Padding = new Padding(8)
        };
        var ok = new Button { Text = "閉じる", DialogResult = DialogResult.OK, Width = 92 };
        buttons.Controls.Add(ok);

        if (license is KeyLicenseService simple)
        {
            var keyButton = new Button { Text = "ライセンスキー...", Width = 140 };
            keyButton.Click += (_, _) =>
            {
                // The dialog is opened with no feature, and this dialog closes only when the key
                // dialog returns OK.
                using var dialog = new LicenseKeyDialog(simple, feature: null);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    Close();
            };
            buttons.Controls.Add(keyButton);
        }

        if (!license.IsPurchased && license.CanPurchase)
        {
            var buy = new Button { Text = "製品版を購入...", Width = 128 };
            buy.Click += async (_, _) =>
            {
                // The button stays disabled while the purchase is pending, so a second click
                // cannot start another purchase.
                buy.Enabled = false;
                var outcome = await license.PurchaseAsync(Handle);
                // The form may have been closed during the await, so it is touched only while it
                // still exists.
                if (!IsDisposed && !Disposing)
                {
                    LicenseUi.ShowResult(this, outcome, "製品版の購入");
                    // The button comes back only when nothing was bought.
                    buy.Enabled = !outcome.Purchased;
                    if (outcome.Purchased) Close();
                }
            };
            buttons.Controls.Add(buy);
        }

        // The fill layout is added before the bottom-docked buttons, so it takes only the space
        // left above them.
        Controls.Add(layout);
        Controls.Add(buttons);
        // Both Enter and Esc go to the close button.
        AcceptButton = ok;
        CancelButton = ok;
    }
}
