/*
 * Shared WinForms building blocks for settings and input dialogs. DialogStyle sets a form's title,
 * font, border and sizing, adds the OK/Cancel row, builds the editable master grid and its
 * columns, and sizes combo boxes. ListEditor and MoveRow work as a pair: after each swap the
 * caller's fill callback rebuilds the grid from the list. FormRows lays out label-and-field rows
 * in an auto-sized two-column TableLayoutPanel, which the caller places through Panel or
 * InScrollPanel.
 */
namespace SteelHelper.App.Dialogs;

/// <summary>
/// 設定・入力の窓に共通する見た目（字体・枠・OK/キャンセル・表の列）。
/// </summary>
internal static class DialogStyle
{
    /// <summary>
    /// 題名・字体・枠を当てる。寸法を変えられる窓にするかは、呼ぶ側によって
    /// resizable（位置で渡す bool も同じ）・sizable・wide のどれかで渡してくる。
    /// dpiAware: false は DPI に合わせた拡大をしない。
    /// </summary>
    public static void Apply(Form form, string title, bool resizable = false,
        bool sizable = false, bool wide = false, bool dpiAware = true)
    {
        // Any one of the three flags gives a resizable window with a maximize box and a minimum
        // size; none of them gives a fixed dialog that auto-sizes to its contents.
        var canResize = resizable || sizable || wide;
        form.Text = title;
        form.Font = new Font("Yu Gothic UI", 9.5f);
        form.StartPosition = FormStartPosition.CenterParent;
        form.ShowInTaskbar = false;
        form.MinimizeBox = false;
        form.MaximizeBox = canResize;
        form.FormBorderStyle = canResize ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
        // 固定の窓は中身に合わせて伸び縮みさせる。寸法を変えられる窓は呼ぶ側が ClientSize を決める。
        form.AutoSize = !canResize;
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // wide only raises the minimum width, from 480 to 640; the minimum height is 320 either
        // way.
        if (canResize) form.MinimumSize = new Size(wide ? 640 : 480, 320);
        if (!dpiAware) form.AutoScaleMode = AutoScaleMode.None;
        AppIcon.Apply(form);
    }

    /// <summary>印刷プレビューを、親ウィンドウと同じ位置・大きさで開く（親がなければ既定の大きさ）。</summary>
    public static void ShowPreview(Form form, System.Drawing.Printing.PrintDocument document)
    {
        using var dialog = new PrintPreviewDialog { Document = document };
        var owner = form.Owner;
        // Without an owner the preview opens at the form's location with a DPI-scaled 1000×750.
        // With an owner it copies the owner's normal-state rectangle, using RestoreBounds when the
        // owner is maximized or minimized.
        var target = owner is null
            ? new Rectangle(form.Location, Dpi.Scale(new Size(1000, 750), form))
            : owner.WindowState == FormWindowState.Normal ? owner.Bounds : owner.RestoreBounds;
        bool maximized = owner?.WindowState == FormWindowState.Maximized;
        // Position and size are applied in Load, and maximizing comes after Bounds, so restoring
        // the preview returns it to the owner's rectangle.
        dialog.Load += (_, _) =>
        {
            dialog.StartPosition = FormStartPosition.Manual;
            dialog.Bounds = target;
            if (maximized) dialog.WindowState = FormWindowState.Maximized;
        };
        // The wait cursor covers building the preview and is reset in finally even if ShowDialog
        // throws.
        form.Cursor = Cursors.WaitCursor;
        try { dialog.ShowDialog(owner ?? form); }
        finally { form.Cursor = Cursors.Default; }
    }

    /// <summary>下端に OK / キャンセルを置く。extra は左に寄せて並べるボタン。</summary>
    public static void AddOkCancel(Form form, params Control[]? extra)
    {
        // Each button's DialogResult closes the modal form with that result, and AcceptButton and
        // CancelButton map Enter and Escape to them.
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 88 };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 88 };
        form.Controls.Add(DialogButtons.Row(extra ?? [], cancel, ok));
        form.AcceptButton = ok;
        form.CancelButton = cancel;
    }

    /// <summary>一覧を編集する窓：説明の下に表、下に「追加・削除・上へ・下へ」と OK・キャンセル。</summary>
    public static void ListEditor(Form form, MasterGrid grid, string memo, Action add, Action remove, Action<int> move)
    {
        var addButton = new Button { Text = "追加", Width = 80 };
        addButton.Click += (_, _) => add();
        var removeButton = new Button { Text = "削除", Width = 80 };
        removeButton.Click += (_, _) => remove();
        var up = new Button { Text = "↑ 上へ", Width = 70 };
        up.Click += (_, _) => move(-1);
        var down = new Button { Text = "↓ 下へ", Width = 70 };
        down.Click += (_, _) => move(+1);
        var note = new Label
        {
            Text = memo, Dock = DockStyle.Top, AutoSize = false, Height = 40,
            ForeColor = SystemColors.GrayText, Padding = new Padding(4, 6, 4, 4),
        };
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 4) };
        host.Controls.Add(grid);
        // The note is added after the grid, so in WinForms docking order it claims the top strip
        // first and the filled grid gets the rest.
        host.Controls.Add(note);
        form.Controls.Add(host);
        AddOkCancel(form, addButton, removeButton, up, down);
    }

    /// <summary>今の行を delta だけ動かし、表を作り直して同じ欄に戻る。</summary>
    public static void MoveRow<T>(MasterGrid grid, List<T> rows, int delta, Action fill)
    {
        // Does nothing when there is no current row, when the grid has more rows than the list, or
        // when the target falls outside the list. E.g. with 3 rows, row 0 and delta −1, to = −1
        // and nothing moves.
        if (grid.CurrentRow is not { } row) return;
        var from = row.Index;
        var to = from + delta;
        if (from >= rows.Count || to < 0 || to >= rows.Count) return;
        var column = grid.CurrentCell?.ColumnIndex ?? 0;
        (rows[from], rows[to]) = (rows[to], rows[from]);
        // fill must rebuild the grid so that grid row i shows rows[i]; the cursor is then put back
        // on the moved item, in the same column.
        fill();
        grid.CurrentCell = grid.Rows[to].Cells[column];
    }

    /// <summary>マスタを編集する表。</summary>
    public static MasterGrid Grid(int height)
    {
        var grid = new MasterGrid
        {
            Dock = DockStyle.Fill,
            Height = height,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersWidth = 24,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.FixedSingle,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            EditMode = DataGridViewEditMode.EditOnEnter,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
        };
        // 一覧に無い値（未設定の断面など）が入った欄は、空として見せる（既定では一行ごとに警告窓が出る）。
        grid.DataError += (_, e) => e.ThrowException = false;
        // Mono は初めてコンボの欄を編集するときに窓の BindingContext を作り、表を結び直して編集中の欄を空で閉じる。先に作っておく。
        grid.HandleCreated += (_, _) => _ = grid.BindingContext;
        return grid;
    }

    /// <summary>
    /// Columns made here are not sortable, so clicking a header cannot reorder rows away from the
    /// list order that MoveRow relies on.
    /// </summary>
    public static DataGridViewColumn Text(string header, int width) =>
        new DataGridViewTextBoxColumn { HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable };

    /// <summary>数の列（右寄せ）。</summary>
    public static DataGridViewColumn Number(string header, int width)
    {
        var column = Text(header, width);
        column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return column;
    }

    public static DataGridViewComboBoxColumn Combo(string header, int width = 100) =>
        new()
        {
            HeaderText = header, Width = width, FlatStyle = FlatStyle.Flat,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };

    public static DataGridViewColumn Check(string header) =>
        new DataGridViewCheckBoxColumn { HeaderText = header, Width = 50, SortMode = DataGridViewColumnSortMode.NotSortable };

    /// <summary>コンボの幅を、いちばん長い項目が読める幅にする（extra は下向き矢印のぶん）。</summary>
    public static void FitToItems(ComboBox combo, int extra = 0, int maxWidth = int.MaxValue)
    {
        // Each item is measured in the combo's own font; with no items the width is just extra.
        // E.g. longest 150, extra 20, Width 100, maxWidth 140 gives DropDownWidth 170 and Width
        // 140.
        var longest = 0;
        foreach (var item in combo.Items)
            longest = Math.Max(longest, TextRenderer.MeasureText(combo.GetItemText(item), combo.Font).Width);
        var width = longest + extra;
        // The drop-down list never gets narrower than the box, and the box grows to fit but stops
        // at maxWidth.
        combo.DropDownWidth = Math.Max(width, combo.Width);
        combo.Width = Math.Min(maxWidth, Math.Max(combo.Width, width));
    }

    /// <summary>幅に収まらない項目も読めるよう、選んでいる項目の全文をツールチップに出す。</summary>
    public static void ShowFullTextOnHover(ComboBox combo)
    {
        // The tooltip follows SelectedIndexChanged, is set once now for the initial selection, and
        // is disposed together with the combo.
        var tip = new ToolTip();
        void Update() => tip.SetToolTip(combo, combo.Text);
        combo.SelectedIndexChanged += (_, _) => Update();
        combo.Disposed += (_, _) => tip.Dispose();
        Update();
    }
}

/// <summary>
/// 「見出し｜入力欄」を縦に並べる表。注記・小見出し・2 列ぶち抜きの行も置ける。
/// </summary>
internal sealed class FormRows
{
    private readonly TableLayoutPanel _table;

    public FormRows() : this(12, 10) { }

    /// <param name="horizontal">左右の余白。</param>
    /// <param name="vertical">上下の余白。</param>
    public FormRows(int horizontal, int vertical)
    {
        _table = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Padding = new Padding(horizontal, vertical, horizontal, vertical),
        };
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    }

    /// <summary>窓に置く表そのもの。</summary>
    public Control Panel => _table;

    public void Add(string label, Control control)
    {
        // RowCount++ yields the new row's index, and one AutoSize RowStyle is added per row to
        // keep the styles aligned with the rows.
        var row = _table.RowCount++;
        _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // An empty label leaves the left cell blank.
        if (label.Length > 0)
            _table.Controls.Add(new Label
            {
                Text = label, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top,
                Margin = new Padding(0, 7, 12, 3),
            }, 0, row);
        control.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        // Only the control's default 3 px margin is replaced; a margin the caller set is kept.
        if (control.Margin == new Padding(3))
            control.Margin = new Padding(0, 3, 0, 3);
        _table.Controls.Add(control, 1, row);
    }

    /// <summary>灰色の注記（折り返す）。</summary>
    public void AddNote(string text) =>
        AddSpan(new Label
        {
            Text = text, AutoSize = true, ForeColor = SystemColors.GrayText,
            MaximumSize = new Size(560, 0), Margin = new Padding(0, 2, 0, 8),
        });

    public void AddHeading(string text)
    {
        var heading = new Label { Text = text, AutoSize = true, Margin = new Padding(0, 10, 0, 4) };
        // 字体は窓のものを継がせたいので、窓に載って表示されるときに太字にする。
        heading.HandleCreated += (_, _) => heading.Font = new Font(heading.Parent!.Font, FontStyle.Bold);
        AddSpan(heading);
    }

    /// <summary>見出しを付けず、2 列ぶち抜きで置く。</summary>
    public void AddSpan(Control control)
    {
        var row = _table.RowCount++;
        _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        // Goes into column 0 and spans both columns, so it can be as wide as the label and field
        // columns together.
        _table.Controls.Add(control, 0, row);
        _table.SetColumnSpan(control, 2);
    }

    /// <summary>縦に長い表を、スクロールできる入れ物に入れて返す（タブや寸法を変えられる窓に置く）。</summary>
    public Control InScrollPanel()
    {
        // Undocked so the auto-sized table keeps its natural size at the top-left, and the panel
        // scrolls when the table overflows.
        _table.Dock = DockStyle.None;
        _table.Location = Point.Empty;
        var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        host.Controls.Add(_table);
        return host;
    }
}
