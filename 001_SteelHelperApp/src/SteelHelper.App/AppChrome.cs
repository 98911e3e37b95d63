/*
 * Small shared helpers for window chrome: a cached window icon, the title text, toolbar styling,
 * and DPI conversion. Dpi converts between logical 96-dpi pixels and device pixels. It reads the
 * DPI from a Graphics for the control, or for the whole screen when the control has no handle yet.
 * It also pulls forms back inside their screen's working area. AlignButtonWidths relies on
 * measured preferred sizes, so it runs after the toolbar is shown.
 */
namespace SteelHelper.App;

/// <summary>窓のアイコン。プログラムの横に SteelHelper.ico が無ければ、無地のアイコンで代える。</summary>
public static class AppIcon
{
    private static Icon? _icon;

    /// <summary>
    /// The icon is loaded on the first call and cached; every later form reuses the same instance.
    /// </summary>
    public static void Apply(Form form) => form.Icon = _icon ??= Load();

    private static Icon Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "SteelHelper.ico");
        try
        {
            // A missing file, or one that fails to load, falls through to the blank icon, because
            // the exception is swallowed.
            if (File.Exists(path)) return new Icon(path);
        }
        catch { }
        // 絵がまだ無いので、透明な 32×32 を仮に置く。
        using var blank = new Bitmap(32, 32);
        return Icon.FromHandle(blank.GetHicon());
    }
}

/// <summary>製品名と、窓の題名。</summary>
public static class AppInfo
{
    public const string ProductName = "建築鉄骨ヘルパー";

    /// <summary>「ファイル名 * - 建築鉄骨ヘルパー」。ファイルが無く未変更なら製品名だけ。</summary>
    public static string WindowTitle(string? fileName, bool dirty)
    {
        // Example: ("a.steel", true) gives "a.steel * - 建築鉄骨ヘルパー", and (null, true) gives "無題 * -
        // 建築鉄骨ヘルパー".
        if (fileName is null && !dirty) return ProductName;
        return (fileName ?? "無題") + (dirty ? " *" : "") + " - " + ProductName;
    }
}

/// <summary>ツールバーの見た目をそろえる。</summary>
public static class ToolbarStyle
{
    public static void Apply(ToolStrip toolbar)
    {
        toolbar.RenderMode = ToolStripRenderMode.System;
        toolbar.Padding = new Padding(4, 2, 4, 2);
        foreach (ToolStripItem item in toolbar.Items)
            if (item is ToolStripButton) item.Margin = new Padding(1, 1, 1, 2);
    }

    /// <summary>絵の下に文字を置くボタンを、いちばん広いものの幅にそろえる（表示後に呼ぶ）。</summary>
    public static void AlignButtonWidths(ToolStrip toolbar)
    {
        var buttons = toolbar.Items.OfType<ToolStripButton>()
            .Where(b => b.DisplayStyle == ToolStripItemDisplayStyle.ImageAndText
                        && b.TextImageRelation == TextImageRelation.ImageAboveText)
            .ToList();
        if (buttons.Count == 0) return;
        // The widest preferred width wins, so one long label sets the width of every matching
        // button.
        var width = buttons.Max(b => b.GetPreferredSize(Size.Empty).Width);
        toolbar.SuspendLayout();
        foreach (var button in buttons)
        {
            // AutoSize has to be off, or the strip would size each button back to its own
            // preferred width.
            button.AutoSize = false;
            button.Size = new Size(width, button.Height);
        }
        toolbar.ResumeLayout();
    }
}

/// <summary>96dpi の論理 px と画面の px の換算。</summary>
public static class Dpi
{
    /// <summary>
    /// Example: 10 logical px on a 144-dpi screen gives round(10 * 144 / 96) = 15.
    /// </summary>
    public static int Scale(int value, Control control) =>
        (int)Math.Round(value * DpiOf(control) / 96f);

    public static Size Scale(Size size, Control control) =>
        new(Scale(size.Width, control), Scale(size.Height, control));

    public static int Unscale(int value, Control control) =>
        (int)Math.Round(value * 96f / DpiOf(control));

    /// <summary>窓を、いる画面の作業領域に収める（大きすぎれば縮め、はみ出せば戻す）。</summary>
    public static void FitToWorkingArea(Form form)
    {
        var area = Screen.FromRectangle(form.Bounds).WorkingArea;
        var width = Math.Min(form.Width, area.Width);
        var height = Math.Min(form.Height, area.Height);
        if (width != form.Width || height != form.Height) form.Size = new Size(width, height);
        // Only manually placed windows are moved; others keep the position the system chose.
        if (form.StartPosition != FormStartPosition.Manual) return;
        // Width is already at most the area width, so the clamp bounds never cross, and the right
        // edge ends up no further than area.Right.
        var x = Math.Clamp(form.Left, area.Left, area.Right - width);
        var y = Math.Clamp(form.Top, area.Top, area.Bottom - height);
        form.Location = new Point(x, y);
    }

    private static float DpiOf(Control control)
    {
        using var g = control.IsHandleCreated ? control.CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero);
        return g.DpiX;
    }
}
