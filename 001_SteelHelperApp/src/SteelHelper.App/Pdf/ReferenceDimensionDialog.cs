/*
 * A modal dialog that takes two points picked on a drawing, shows their separation on paper in
 * millimetres, and asks for the real length in mm and the axis it applies to. The constructor
 * picks the default axis from the rotated points and wires every input to UpdatePreview.
 * UpdatePreview recomputes the measured component, enables OK only for valid input, previews the
 * resulting scale and stores ActualMm; Axis and ActualMm are the values exposed for reading.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SteelHelper.App.Pdf;

/// <summary>
/// 図面固有の縮尺決定ダイアログ。図面上で指す区間の実寸(mm)と適用方向を入力する。
/// </summary>
public sealed class ReferenceDimensionDialog : DpiAwareForm
{
    /// <summary>ポイント → 紙面 mm。</summary>
    private const double PointsToMm = 0.35277777777777775;

    /// <summary>
    /// _a and _b are kept as the caller passed them, and both are run through _calibration.Rotate
    /// each time a length is measured.
    /// </summary>
    private readonly PageCalibration _calibration;
    private readonly PointF _a;
    private readonly PointF _b;

    private readonly RadioButton _axisX = new() { Text = "X 方向（横）", AutoSize = true };
    private readonly RadioButton _axisY = new() { Text = "Y 方向（縦）", AutoSize = true };
    private readonly TextBox _mmBox = new() { Width = 120, TextAlign = HorizontalAlignment.Right };
    private readonly Label _measured = new() { AutoSize = true };
    private readonly Label _preview = new() { AutoSize = true, ForeColor = Color.FromArgb(0x00, 0x60, 0xD2) };
    private readonly Button _ok = new() { Text = "OK", DialogResult = DialogResult.OK, Width = 88 };

    /// <summary>
    /// Returns Y only when its radio button is checked; every other state reads as X.
    /// </summary>
    public CalibrationAxis Axis => _axisY.Checked ? CalibrationAxis.Y : CalibrationAxis.X;

    /// <summary>
    /// Set only by UpdatePreview on valid input, so it is 0 until a valid value is typed and keeps
    /// the last valid value while OK is disabled for a later invalid entry.
    /// </summary>
    public double ActualMm { get; private set; }

    public ReferenceDimensionDialog(PageCalibration calibration, PointF a, PointF b)
    {
        _calibration = calibration;
        _a = a;
        _b = b;
        Text = "基準寸法の設定";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Yu Gothic UI", 9.5f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.Apply(this);

        // 区間の方向に合わせて初期値を決める（横に近ければ X、縦に近ければ Y）
        var ra = calibration.Rotate(a);
        var rb = calibration.Rotate(b);
        // A tie goes to X, so a span with equal horizontal and vertical components starts on the X
        // axis.
        bool horizontal = Math.Abs(rb.X - ra.X) >= Math.Abs(rb.Y - ra.Y);
        _axisX.Checked = horizontal;
        _axisY.Checked = !horizontal;

        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = "図面上の長さ:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(_measured, 1, 0);

        layout.Controls.Add(new Label { Text = "適用方向:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        // Both radio buttons share this panel as their parent, which is what makes them mutually
        // exclusive in WinForms.
        var axisPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        axisPanel.Controls.Add(_axisX);
        axisPanel.Controls.Add(_axisY);
        layout.Controls.Add(axisPanel, 1, 1);

        layout.Controls.Add(new Label { Text = "実寸 (mm):", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        var mmPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        mmPanel.Controls.Add(_mmBox);
        mmPanel.Controls.Add(new Label { Text = "例: 3640（＝3.64m）", AutoSize = true, ForeColor = SystemColors.GrayText, Padding = new Padding(4, 4, 0, 0) });
        layout.Controls.Add(mmPanel, 1, 2);

        layout.Controls.Add(new Label { Text = "換算:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
        layout.Controls.Add(_preview, 1, 3);

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(8) };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 88 };
        buttons.Controls.Add(cancel);
        // With right-to-left flow the first control added sits rightmost, so Cancel ends up to the
        // right of OK.
        buttons.Controls.Add(_ok);

        Controls.Add(layout);
        Controls.Add(buttons);
        AcceptButton = _ok;
        CancelButton = cancel;

        // Handlers are attached after the initial Checked values are set, so construction does not
        // trigger them; toggling the axis raises CheckedChanged on both radios and recomputes
        // twice with the same result.
        _mmBox.TextChanged += (_, _) => UpdatePreview();
        _axisX.CheckedChanged += (_, _) => UpdatePreview();
        _axisY.CheckedChanged += (_, _) => UpdatePreview();
        // This explicit call fills both labels and sets OK's initial enabled state before anything
        // is typed.
        UpdatePreview();
        _mmBox.Select();
    }

    /// <summary>区間の紙面上の長さ（ポイント）を、適用方向（X/Y）の成分から拾う。</summary>
    private double MeasuredComponent()
    {
        var ra = _calibration.Rotate(_a);
        var rb = _calibration.Rotate(_b);
        // 向きによる符号の影響を受けないよう絶対値を使う
        double component = Axis == CalibrationAxis.X ? Math.Abs(rb.X - ra.X) : Math.Abs(rb.Y - ra.Y);
        // If both points coincide the diagonal is also 0, and UpdatePreview then keeps OK
        // disabled.
        if (component < 1e-6)
        {
            // 選んだ方向に対して区間が垂直だった場合のフォールバック: 対角距離を使う
            double dx = rb.X - ra.X, dy = rb.Y - ra.Y;
            component = Math.Sqrt(dx * dx + dy * dy);
        }
        return component;
    }

    private void UpdatePreview()
    {
        double measured = MeasuredComponent();
        _measured.Text = $"{measured * PointsToMm:0.0} mm（紙面上・{(Axis == CalibrationAxis.X ? "X" : "Y")} 成分）";

        // Rejects unparsable text, zero or negative lengths and a degenerate span, any of which
        // would give a meaningless or infinite scale.
        bool ok = NumberInput.TryParse(_mmBox.Text, out double actual) && actual > 0 && measured > 1e-6;
        _ok.Enabled = ok;
        if (ok)
        {
            // The denominator is real mm divided by paper mm: a 51.6-point component is about 18.2
            // mm on paper, so entering 3640 gives 3640 / 18.2 ≈ 200 and shows 1/200.
            _preview.Text = $"縮尺 約 1/{actual / measured / PointsToMm:0.#}";
            ActualMm = actual;
        }
        else
        {
            _preview.Text = "実寸を入力してください";
        }
    }
}
