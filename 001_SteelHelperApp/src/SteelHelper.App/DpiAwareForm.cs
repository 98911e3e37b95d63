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
}
