/*
 * Base form that declares its layout in 96-dpi units, so WinForms scales it to the screen DPI, and
 * that holds auto-sized forms to at least MinimumSize.
 */
namespace SteelHelper.App;

/// <summary>
/// すべての窓の土台。寸法は 96dpi の論理 px で書き、画面の DPI に合わせて拡大させる。
/// </summary>
public class DpiAwareForm : Form
{
    public DpiAwareForm()
    {
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    /// <summary>中身に合わせて縮む窓でも、MinimumSize より狭くはしない（Mono はこれを守らない）。</summary>
    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        // Only auto-sized forms are clamped; all other bounds pass through unchanged.
        if (AutoSize)
        {
            width = Math.Max(width, MinimumSize.Width);
            height = Math.Max(height, MinimumSize.Height);
        }
        base.SetBoundsCore(x, y, width, height, specified);
    }
}
