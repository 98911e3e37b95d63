/*
 * Shows an elevation of the structural frame along a cut line and redraws it on demand. The caller
 * supplies a build function that turns a tolerance in millimetres into an ElevationView, or null
 * when there is no cut line. Reload reads the tolerance box, calls that function, and shows either
 * the canvas or an explanatory label. Draw fits the view's distance and level ranges into the
 * canvas with one uniform scale. It then paints level lines, grid bubbles, members and splices in
 * that order, so later items sit on top.
 */
using System.Drawing.Drawing2D;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>
/// 軸組図。図面に引いた切る線に沿って、柱・梁・ブレース・継手を階の高さと通り芯の上に描く。
/// 開いたまま図面で作業を続けられる窓。
/// </summary>
public sealed class ElevationDialog : DpiAwareForm
{
    /// <summary>
    /// Called on every Reload with the tolerance in mm; a null result means no cut line exists.
    /// </summary>
    private readonly Func<double, ElevationView?> _build;
    private readonly AppSettings _settings;
    private readonly TextBox _tolerance = new() { Width = 70, TextAlign = HorizontalAlignment.Right };
    private readonly Panel _canvas = new DrawingPanel { Dock = DockStyle.Fill, BackColor = Color.White };
    private readonly Label _empty = new()
    {
        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Color.DimGray, BackColor = Color.White, Visible = false,
    };
    /// <summary>
    /// The last built view. Draw reads only this field, so painting never rebuilds the view.
    /// </summary>
    private ElevationView? _view;

    public ElevationDialog(Func<double, ElevationView?> build, Action pickAgain, AppSettings settings)
    {
        _build = build;
        _settings = settings;
        DialogStyle.Apply(this, "軸組図", wide: true);
        ClientSize = new Size(900, 560);

        _tolerance.Text = ElevationBuilder.DefaultTolerance.ToString("0.###");
        _tolerance.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Swallows the Enter key so the text box neither beeps nor inserts anything.
            e.SuppressKeyPress = true;
            Reload();
        };
        // Leaving the box also reloads, so an edited value applies without pressing Enter or 更新.
        _tolerance.Leave += (_, _) => Reload();
        var pick = new Button { Text = "切る線を引き直す", AutoSize = true };
        pick.Click += (_, _) => pickAgain();
        var update = new Button { Text = "更新", Width = 80 };
        update.Click += (_, _) => Reload();
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(8, 6, 8, 2),
        };
        bar.Controls.Add(new Label { Text = "軸線からの許容差", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
        bar.Controls.Add(_tolerance);
        bar.Controls.Add(new Label { Text = "mm", AutoSize = true, Margin = new Padding(2, 7, 16, 0) });
        bar.Controls.Add(update);
        bar.Controls.Add(pick);

        _canvas.Paint += (_, e) => Draw(e.Graphics, _canvas.ClientSize);
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 4, 10, 4) };
        host.Controls.Add(_canvas);
        // The canvas and the label fill the same host; Reload makes exactly one of them visible.
        host.Controls.Add(_empty);
        Controls.Add(host);
        // The fill host is added before the top bar and the button row, so docking lays those out
        // first and the host takes the space that remains.
        Controls.Add(bar);
        var close = new Button { Text = "閉じる", Width = 88 };
        close.Click += (_, _) => Close();
        Controls.Add(DialogButtons.Row([], close));
        CancelButton = close;
        Reload();
    }

    /// <summary>いまの切る線と許容差で組み直して描く。</summary>
    public void Reload()
    {
        // An entry that fails to parse, or is negative, falls back to the default. The box is then
        // rewritten to show the value actually used, so "2.50" becomes "2.5".
        var tolerance = NumberInput.TryParse(_tolerance.Text, out var t) && t >= 0 ? t : ElevationBuilder.DefaultTolerance;
        _tolerance.Text = tolerance.ToString("0.###");
        _view = _build(tolerance);
        // 描くものが無ければ、そのわけをはっきり書く
        _empty.Text = _view is null
            ? "切る線がありません。「切る線を引き直す」で図面に線を引いてください。"
            : $"切る線から {tolerance:0.###} mm 以内に部材がありません。許容差を広げるか、切る線を引き直してください。";
        // The view counts as empty when it is null or has IsEmpty set; in either case the label
        // explains why.
        var empty = _view is not { IsEmpty: false };
        _empty.Visible = empty;
        _canvas.Visible = !empty;
        _canvas.Invalidate();
    }

    private void Draw(Graphics g, Size size)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (_view is not { IsEmpty: false } view) return;

        // 余白：左に階名、上に通り芯の丸
        const int left = 64, top = 44, right = 24, bottom = 24;
        // A floor of 1 keeps a view with one grid or one level from giving a zero span and
        // dividing by zero.
        var spanD = Math.Max(1, view.MaxDistance - view.MinDistance);
        var spanH = Math.Max(1, view.MaxLevel - view.MinLevel);
        // One scale serves both axes, and the smaller fit wins. Example: 800 px for 16000 mm gives
        // 0.05, and 480 px for 8000 mm gives 0.06, so 0.05 px per mm is used.
        var scale = Math.Min((size.Width - left - right) / spanD, (size.Height - top - bottom) / spanH);
        // A canvas smaller than its margins gives a scale of zero or less, and nothing is drawn.
        if (scale <= 0) return;
        // Centres the drawing along whichever axis has room to spare.
        var x0 = left + (size.Width - left - right - spanD * scale) / 2;
        var y0 = top + (size.Height - top - bottom - spanH * scale) / 2;
        float X(double d) => (float)(x0 + (d - view.MinDistance) * scale);
        // Y is flipped, so the highest level maps to y0 at the top.
        float Y(double h) => (float)(y0 + (view.MaxLevel - h) * scale);

        using var small = new Font(Font.FontFamily, Font.Size * 0.85f);
        using (var levelPen = new Pen(Color.Gray) { DashStyle = DashStyle.Dash })
            foreach (var level in view.Levels)
            {
                var y = Y(level.Level);
                // Level lines start past half the left margin, which leaves room for each level
                // name drawn just above its line at the left edge.
                g.DrawLine(levelPen, 4 + left / 2, y, size.Width - 4, y);
                g.DrawString(level.Name, small, Brushes.DimGray, 4, y - small.Height - 1);
            }
        using (var gridPen = new Pen(Color.FromArgb(120, 120, 160)) { DashStyle = DashStyle.DashDot })
            foreach (var grid in view.Grids)
            {
                var x = X(grid.Distance);
                g.DrawLine(gridPen, x, top - 6, x, size.Height - 4);
                // Grid bubbles are 28 px circles in the top margin, centred on the grid line.
                var circle = new RectangleF(x - 14, 4, 28, 28);
                g.FillEllipse(Brushes.White, circle);
                g.DrawEllipse(Pens.DimGray, circle);
                TextRenderer.DrawText(g, grid.Name, small, Rectangle.Round(circle), Color.Black,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

        foreach (var m in view.Members)
        {
            // Colour 0 means none is set and is drawn black; any other colour has its alpha
            // replaced by 255.
            var color = m.Color == 0 ? Color.Black : Color.FromArgb(255, Color.FromArgb(m.Color));
            using var pen = new Pen(color, 1.5f);
            using var fill = new SolidBrush(Color.FromArgb(90, color));
            RectangleF box;
            switch (m.Shape)
            {
                case ElevationShape.Column:
                    // A column is drawn at its real width for the current scale, but never
                    // narrower than 3 px.
                    var w = Math.Max(3f, (float)(m.Width * scale));
                    box = new RectangleF(X(m.From) - w / 2, Y(m.Top), w, Y(m.Bottom) - Y(m.Top));
                    break;
                case ElevationShape.Beam:
                    // A beam's depth runs from Top to Bottom and is likewise at least 3 px.
                    var h = Math.Max(3f, Y(m.Bottom) - Y(m.Top));
                    box = new RectangleF(X(m.From), Y(m.Top), X(m.To) - X(m.From), h);
                    break;
                // Braces and any other shape draw a diagonal from bottom-left to top-right, plus
                // the opposite diagonal when Cross is set. Here the box serves only for placing
                // the label.
                default:
                    pen.Width = 2f;
                    g.DrawLine(pen, X(m.From), Y(m.Bottom), X(m.To), Y(m.Top));
                    if (m.Cross) g.DrawLine(pen, X(m.From), Y(m.Top), X(m.To), Y(m.Bottom));
                    box = RectangleF.FromLTRB(X(m.From), Y(m.Top), X(m.To), Y(m.Bottom));
                    break;
            }
            // Braces are drawn as lines only; every other shape gets a filled and outlined box.
            if (m.Shape != ElevationShape.Brace)
            {
                g.FillRectangle(fill, box);
                g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
            }
            if (!_settings.ShowLabels) continue;
            // The mark name is preferred; the member name is used when the mark is empty.
            var label = m.MarkName.Length > 0 ? m.MarkName : m.Name;
            // Beam labels start at the beam's centre just above it; other labels start 4 px right
            // of centre at mid-height.
            var at = m.Shape == ElevationShape.Beam
                ? new PointF(box.X + box.Width / 2, box.Y - small.Height)
                : new PointF(box.X + box.Width / 2 + 4, box.Y + box.Height / 2 - small.Height / 2);
            g.DrawString(label, small, Brushes.Black, at.X, at.Y);
        }

        // 継手：梁を横切る短い線（剛は赤、ピンは青）
        foreach (var splice in view.Splices)
        {
            using var pen = new Pen(splice.Rigid ? Color.Firebrick : Color.RoyalBlue, 2f);
            var x = X(splice.Distance);
            // Splice ticks extend 5 px past the member depth at both ends, so they show across the
            // beam.
            g.DrawLine(pen, x, Y(splice.Top) - 5, x, Y(splice.Bottom) + 5);
        }
    }

    /// <summary>ちらつかない描き場所。</summary>
    private sealed class DrawingPanel : Panel
    {
        public DrawingPanel()
        {
            // ResizeRedraw repaints the whole panel on every resize, which the size-dependent
            // scale needs.
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }
}
