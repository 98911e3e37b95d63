using System.Diagnostics;
using SteelHelper.App.Dialogs;
using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App;

/// <summary>
/// 画面の本体。
/// </summary>
public sealed partial class MainForm : DpiAwareForm
{
    /// <summary>
    /// サンプル物件を開く。
    /// サンプルはインストール先にあるので、そのまま開くと製品と同じフォルダへ
    /// 保存が走る。ユーザのドキュメントへ写してから開く。二度目は聞く。
    /// </summary>
    private void OpenSample()
    {
        // The check is on the installed copy. Without it, a missing sample would surface as a
        // generic copy failure instead of this clearer message.
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "サンプル.sthp")))
        {
            MessageBox.Show(this, "サンプル.sthp が見つかりません。", "サンプル物件を開く",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "建築鉄骨ヘルパー");
        string target = Path.Combine(folder, "サンプル.sthp");

        // With no earlier copy in the documents folder, the sample is copied without asking.
        bool copy = true;
        if (File.Exists(target))
        {
            DialogResult r = MessageBox.Show(this,
                "サンプル物件はすでにあります。" + Environment.NewLine + target
                + Environment.NewLine + Environment.NewLine
                + "最初の状態に戻して開きますか？" + Environment.NewLine
                + "「いいえ」を選ぶと、いまの内容のまま開きます。",
                "サンプル物件を開く",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2);
            // Cancel opens nothing. No, the default button, keeps the user's edited copy as it is.
            if (r == DialogResult.Cancel) return;
            copy = r == DialogResult.Yes;
        }

        try
        {
            if (copy)
            {
                Directory.CreateDirectory(folder);
                // Copy overwrites, so answering Yes discards any edits made to the earlier copy.
                Copy("サンプル.sthp", target);
                // The drawing PDF is optional; if it is absent, the open goes ahead without it.
                if (File.Exists(Path.Combine(AppContext.BaseDirectory, "サンプル構造図.pdf")))
                    Copy("サンプル構造図.pdf", Path.Combine(folder, "サンプル構造図.pdf"));
            }
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "サンプルを複写できません。" + Environment.NewLine + e.Message,
                "サンプル物件を開く", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Reached only when the target exists, either freshly copied or kept at the user's choice.
        OpenFile(target);
    }

    /// <summary>操作説明書を、既定のビューアで開く。</summary>
    private void OpenManual()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "操作説明書.pdf");
        if (!File.Exists(path))
        {
            MessageBox.Show(this, "操作説明書が見つかりません。", "建築鉄骨ヘルパー",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // Mono はシェル実行で文書を開けないので、Unix では xdg-open に渡す
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false }
                : new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "開けません: " + e.Message, "建築鉄骨ヘルパー",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void RestoreWindow()
    {
        // 復元で配置を変える。最初に Manual へ退避しておかないと、
        // コンストラクタで取った中央寄せを CenterScreen が上書きする。
        StartPosition = FormStartPosition.Manual;

        Size size = Dpi.Scale(new Size(_settings.WindowWidth, _settings.WindowHeight), this);
        // int.MinValue in WindowX means no position was ever saved. The window then opens 40 px in
        // from the corner of the primary screen's working area.
        Bounds = _settings.WindowX == int.MinValue
            ? new Rectangle(Screen.PrimaryScreen!.WorkingArea.X + 40,
                            Screen.PrimaryScreen.WorkingArea.Y + 40, size.Width, size.Height)
            : new Rectangle(_settings.WindowX, _settings.WindowY, size.Width, size.Height);

        // 取った時点の画面に合った大きさへ直す。こうしないと高 DPI の画面で
        // 画面からはみ出し、図面領域が横に消える。
        Dpi.FitToWorkingArea(this);

        // Maximized is applied last, so the bounds set above become the size the window returns to
        // when it is restored.
        if (_settings.WindowMaximized) WindowState = FormWindowState.Maximized;
    }

    private void SaveWindow()
    {
        _settings.WindowMaximized = WindowState == FormWindowState.Maximized;
        // While maximized or minimized, Bounds is not the normal window rectangle. RestoreBounds
        // is, and that is the one to reopen with.
        Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings.WindowX = b.X;
        _settings.WindowY = b.Y;

        // サイズは論理 px にして持つ。物理 px のまま保存すると、DPI の違う画面で
        // 起動するたびに大きさが積み上がる。
        _settings.WindowWidth = Dpi.Unscale(b.Width, this);
        _settings.WindowHeight = Dpi.Unscale(b.Height, this);
        _settings.Save();
    }

    /// <summary>
    /// 左右の比を当てたうえで、各面の最小幅を守る。
    ///
    /// 入りきる場合だけ先に MinSize を置き、そのあと比を枠の中へ収めて当てる。
    /// 逆の順にすると、枠を外れた値が入って WinForms の検査で落ちる。
    /// </summary>
    internal static void FitSplit(SplitContainer split, int distance, int first, int second)
    {
        int dim = split.Orientation == Orientation.Horizontal
            ? split.Height : split.Width;

        // This comparison is strict. Example: width 500, splitter 4, minimums 200 and 250: 496 >
        // 450, so both are set.
        if (dim - split.SplitterWidth > first + second)
        {
            split.Panel1MinSize = first;
            split.Panel2MinSize = second;
        }

        int min = split.Panel1MinSize;
        int max = dim - split.Panel2MinSize - split.SplitterWidth;
        // If the container is too small for the current minimums, no distance is valid, so the
        // splitter is left where it is.
        if (max <= min) return;

        // Example: width 800, splitter 4, minimums 200 and 300: max is 496, so a requested 600
        // becomes 496.
        split.SplitterDistance = Math.Clamp(distance, min, max);
    }

    private PointF ScreenPt(Pt p) => _canvas.PageToScreen(new PointF((float)p.X, (float)p.Y));

    /// <summary>AppContext.BaseDirectory から名前で複写する。</summary>
    internal static void Copy(string name, string target)
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, name), target, true);
        var info = new FileInfo(target);
        // The copy keeps the read-only attribute that installed files may carry. Clearing it lets
        // the sample be saved over.
        if (info.IsReadOnly) info.IsReadOnly = false;
    }
}
