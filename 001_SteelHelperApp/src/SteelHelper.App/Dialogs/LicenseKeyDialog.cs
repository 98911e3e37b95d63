/*
 * Runs a fixed-size dialog where the user enters a product license key and passes the text to
 * KeyLicenseService.Apply. An accepted key shows a confirmation and closes the dialog with OK. A
 * rejected key leaves the dialog open with a red error line. When opened for a feature, the dialog
 * first explains why it appeared. A key the service already holds is filled in with its
 * registration status. A side button opens the purchase page and reports any failure instead of
 * throwing.
 */
using System.Diagnostics;

namespace SteelHelper.App.Dialogs;

/// <summary>
/// 製品版のライセンスキーを入力する小さな窓。
/// </summary>
public sealed class LicenseKeyDialog : DpiAwareForm
{
    private readonly KeyLicenseService _license;
    /// <summary>
    /// Typed letters are forced to upper case, so the user can type in either case.
    /// </summary>
    private readonly TextBox _key = new() { Width = 260, CharacterCasing = CharacterCasing.Upper };
    /// <summary>
    /// This is the status line shared by ShowState, which writes gray text, and Apply, which writes
    /// red errors.
    /// </summary>
    private readonly Label _state = new() { AutoSize = true, Margin = new Padding(0, 10, 0, 0) };

    /// <param name="license">開いた側が使っている受け渡し。</param>
    /// <param name="feature">
    /// 理由として示す機能名（「印刷」「図形」)。右上のボタンから開いたときは null。
    /// </param>
    /// <param name="detail">補足 (省略できる)。</param>
    public LicenseKeyDialog(KeyLicenseService license, string? feature = null, string? detail = null)
    {
        _license = license;
        Text = "製品版のライセンスキー";
        Font = new Font("Yu Gothic UI", 9.5f);

        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        var body = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 10, 14, 6),
        };
        int row = 0;
        // Each call puts the control in the single column at the next row, so the order of calls
        // is the order on screen.
        void Row(Control control) => body.Controls.Add(control, 0, row++);

        // 開いた側が「なぜこれが要るか」を示せるよう、理由は詳細に続ける。
        if (!string.IsNullOrEmpty(feature))
            Row(new Label { Text = (string.IsNullOrEmpty(detail) ? "" : detail + Environment.NewLine) + feature + "は製品版の機能です。", AutoSize = true, Margin = new Padding(0, 0, 0, 8) });

        Row(new Label
        {
            Text = "ご購入時にお送りしたライセンスキーを入力してください。" + Environment.NewLine + "（SF01-XXXX-XXXX-XXXX の形。小文字・区切りの有無は問いません）",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6),
        });
        Row(_key);
        Row(_state);

        var buy = new Button { Text = "購入ページを開く", AutoSize = true };
        buy.Click += (_, _) => OpenPurchasePage();
        var ok = new Button { Text = "OK", Width = 88 };
        ok.Click += (_, _) => Apply();
        var close = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel, Width = 88 };

        Controls.Add(body);
        Controls.Add(DialogButtons.Row(new Control[] { buy }, close, ok));
        // ok has no DialogResult, so Enter only runs Apply, and the form closes only when the key
        // is accepted.
        AcceptButton = ok;
        // close carries Cancel, so Esc or the button closes without changing the license.
        CancelButton = close;

        // 入っているキーは、開いた時点で結果の表示まで済ませる。
        if (license.Key is { } key)
        {
            _key.Text = key;
            // If a key is stored but Serial is null, the status line stays empty.
            ShowState();
        }
    }

    private void Apply()
    {
        if (_license.Apply(_key.Text))
        {
            MessageBox.Show(this,
                "ライセンスキーを登録しました。ありがとうございます。" + Environment.NewLine +
                "図面の枚数・ページ数と、印刷・書き出しの制限が解除されました。",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Returning OK tells the ShowDialog caller that the key was registered.
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        _state.ForeColor = Color.FromArgb(0xB4, 0x28, 0x28);
        _state.Text = "このキーは読み取れません。打ち間違いがないか確かめてください。";
        // Selecting the text and focusing the box lets the next typing replace the rejected key.
        _key.SelectAll();
        _key.Focus();
    }

    private void ShowState()
    {
        _state.ForeColor = SystemColors.GrayText;
        _state.Text = _license.Serial is { } no ? $"登録済みです（No.{no}）。" : "";
    }

    private void OpenPurchasePage()
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser instead of trying
            // to run it as a program.
            Process.Start(new ProcessStartInfo(SiteInfo.PurchaseUrl) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            // The URL is shown with the error so the user can still open it by hand.
            MessageBox.Show(this,
                "購入ページを開けませんでした。" + Environment.NewLine + SiteInfo.PurchaseUrl + Environment.NewLine + Environment.NewLine + exception.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
