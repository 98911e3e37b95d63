/*
 * Builds the main window's controls: the toolbar of commands and placement modes, the page and
 * zoom bar over the drawing, the list views and splitters around the canvas, and the canvas
 * right-click menus. Placement buttons are made through ModeButton, which records them in
 * _modeButtons. SetMode then checks only the active one and updates the status text. BuildLayout
 * restores the splitter positions from _settings once the form is shown and writes them back,
 * unscaled for DPI, when the form closes. ShowCanvasMenu first adjusts the selection to what lies
 * under the cursor, then shows either the item menu or the empty-area menu.
 */
using System.Runtime.InteropServices;
using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App;

public sealed partial class MainForm : DpiAwareForm
{
    private void BuildToolbar()
    {
        // Items appear in the order they are added, with separators marking off the file, drawing,
        // calibration, floor, placement, dialog and snap groups.
        _toolbar.Dock = DockStyle.Top;
        _toolbar.AutoSize = true;
        _toolbar.Items.Add(Button("開く", SteelIcons.Open, () => OpenFile()));
        _toolbar.Items.Add(Button("保存", SteelIcons.Save, () => Save()));
        // Kept in a local so its tooltip can mention the Ctrl + P shortcut instead of repeating
        // the label.
        var print = Button("印刷", SteelIcons.Print, ShowReports);
        print.ToolTipText = "帳票の印刷・書き出し（Ctrl + P）";
        _toolbar.Items.Add(print);
        var addPdf = Button("図面", SteelIcons.Pages, AddPdf);
        addPdf.ToolTipText = "PDF 図面を追加";
        _toolbar.Items.Add(addPdf);
        _toolbar.Items.Add(new ToolStripSeparator());

        // The handler is attached before the box joins the toolbar, so selection changes from the
        // start reach ShowSelectedDrawing.
        _drawingBox.SelectedIndexChanged += (_, _) => ShowSelectedDrawing();
        _toolbar.Items.Add(_drawingBox);
        _toolbar.Items.Add(new ToolStripSeparator());

        _toolbar.Items.Add(Button("補正", SteelIcons.Angle, PickSkew));
        _toolbar.Items.Add(Button("基準寸法", SteelIcons.Ruler, PickReference));
        // The grid button is made with ModeButton, so it joins the mode group and stays pressed
        // like a placement mode; the field keeps it reachable elsewhere.
        _gridButton = ModeButton("通り芯", SteelIcons.GridLines, PickGrid);
        _toolbar.Items.Add(_gridButton);
        _toolbar.Items.Add(new ToolStripSeparator());

        _toolbar.Items.Add(new ToolStripLabel("階") { Margin = new Padding(4, 0, 2, 0) });
        _floorBox.SelectedIndexChanged += (_, _) => OnFloorChanged();
        _toolbar.Items.Add(_floorBox);
        _toolbar.Items.Add(new ToolStripSeparator());

        // 配置の種類（図面モードでのクリック・ドラッグの挙動を決める）
        _selectButton = ModeButton("選択", SteelIcons.Select, button => EnterSelectMode());
        _selectButton.ToolTipText = "選択モードに戻る（Esc）";
        _toolbar.Items.Add(_selectButton);
        _toolbar.Items.Add(ModeButton("柱", SteelIcons.Column, b => StartPoint(KindRole.Column, b)));
        _toolbar.Items.Add(ModeButton("間柱", SteelIcons.Post, b => StartPoint(KindRole.Post, b)));
        _toolbar.Items.Add(ModeButton("大梁", SteelIcons.Girder, b => StartLine(KindRole.Girder, b)));
        _toolbar.Items.Add(ModeButton("小梁", SteelIcons.Beam, b => StartLine(KindRole.Beam, b)));
        _toolbar.Items.Add(ModeButton("継手", SteelIcons.Splice, StartSplice));
        _toolbar.Items.Add(ModeButton("デッキ", SteelIcons.Deck, StartDeck));
        _toolbar.Items.Add(ModeButton("ブレース", SteelIcons.Brace, b => StartLine(KindRole.Brace, b)));
        _toolbar.Items.Add(ModeButton("母屋", SteelIcons.Purlin, StartPurlin));
        _toolbar.Items.Add(new ToolStripSeparator());

        _toolbar.Items.Add(Button("符号", SteelIcons.Marks, ShowMarks));
        _toolbar.Items.Add(Button("階設定", SteelIcons.Floors, ShowFloors));
        _toolbar.Items.Add(Button("軸組図", SteelIcons.Elevation, OpenElevation));
        _toolbar.Items.Add(Button("検証", SteelIcons.Warning, ShowWarnings));
        _toolbar.Items.Add(new ToolStripSeparator());
        // Styled by hand to match Button: a 32-pixel icon above the text.
        _snapButton.Image = SteelIcons.Snap(32);
        _snapButton.Text = "スナップ";
        _snapButton.TextImageRelation = TextImageRelation.ImageAboveText;
        _snapButton.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        // The canvas behaviour and the saved setting both follow the button, so they cannot drift
        // apart.
        _snapButton.CheckedChanged += (_, _) =>
        {
            _canvas.SnapEnabled = _snapButton.Checked;
            _settings.SnapEnabled = _snapButton.Checked;
        };
        _toolbar.Items.Add(_snapButton);
        // Applied last so the style reaches every item added above.
        ToolbarStyle.Apply(_toolbar);
    }

    /// <summary>配置モードに入るボタン（押されたまま保つことで、いま何を配置中かを示す）。</summary>
    private ToolStripButton ModeButton(string text, Func<int, System.Drawing.Bitmap> icon,
        Action<ToolStripButton> click)
    {
        // Declared first so the click lambda can capture the variable; it is assigned before the
        // button can ever be clicked.
        ToolStripButton? button = null;
        button = Button(text, icon, () => click(button!));
        _modeButtons.Add(button);
        return button;
    }

    private void SetMode(ToolStripButton? active)
    {
        // Only the active button stays checked; passing null unchecks every mode button.
        foreach (var b in _modeButtons) b.Checked = ReferenceEquals(b, active);
        // For example, the column button gives "柱 を配置中（Esc で選択に戻る）", while null or the select
        // button gives "選択".
        _statusMode.Text = active == null || ReferenceEquals(active, _selectButton)
            ? "選択"
            : active.Text + " を配置中（Esc で選択に戻る）";
    }

    /// <summary>選択モードへ戻す（配置中だったクリック待ちも取り消す）。</summary>
    private void EnterSelectMode()
    {
        // The pending canvas pick, the hint and the pick status are cleared before the mode
        // changes, so no half-finished placement remains.
        _canvas.CancelPick();
        _pickHint = null;
        _statusPick.Text = "";
        SetMode(_selectButton);
    }

    /// <summary>
    /// 画像表示部分の、ページ送りと全体表示と倍率を集めたバー。
    /// </summary>
    private void BuildNavBar()
    {
        // Icon-only buttons at NavIconSize, unlike Button, which shows text under a 32-pixel icon.
        ToolStripButton NavButton(string tip, Func<int, System.Drawing.Bitmap> icon, Action click)
        {
            var button = new ToolStripButton
            {
                ToolTipText = tip,
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                Image = icon(NavIconSize),
            };
            button.Click += (_, _) => click();
            return button;
        }
        _firstPage = NavButton("先頭のページ (Home)", SteelIcons.FirstPage, () => GoToPage(0));
        _prevPage = NavButton("前のページ (PageUp)", SteelIcons.PrevPage, () => MovePage(-1));
        _nextPage = NavButton("次のページ (PageDown)", SteelIcons.NextPage, () => MovePage(1));
        // Does nothing when no drawing is current; with 5 pages it goes to index 4.
        _lastPage = NavButton("末尾のページ (End)", SteelIcons.LastPage, () =>
        {
            if (Current is { } cur) GoToPage(cur.PageCount - 1);
        });

        _navBar.ImageScalingSize = new Size(NavIconSize, NavIconSize);
        // 両側を空けて（余白にして）中央に並べる
        _navBar.Items.Add(new ToolStripStatusLabel { Spring = true });
        _navBar.Items.Add(_firstPage);
        _navBar.Items.Add(_prevPage);
        _navBar.Items.Add(_pageLabel);
        _navBar.Items.Add(_nextPage);
        _navBar.Items.Add(_lastPage);
        // 0.8 and 1.25 are reciprocals, so one zoom out followed by one zoom in returns to the
        // same scale.
        _navBar.Items.Add(NavButton("縮小 (Ctrl+-)", SteelIcons.ZoomOut,
            () => _canvas.ZoomBy(0.8)));
        _navBar.Items.Add(NavButton("拡大 (Ctrl++)", SteelIcons.ZoomIn,
            () => _canvas.ZoomBy(1.25)));
        _navBar.Items.Add(NavButton("ページ全体を表示 (Ctrl+0)", SteelIcons.Fit,
            () => _canvas.FitToWindow()));
        _navBar.Items.Add(_zoomLabel);
        _navBar.Items.Add(new ToolStripStatusLabel { Spring = true });
    }

    private static ToolStripButton Button(string text, Func<int, System.Drawing.Bitmap> icon, Action click)
    {
        // Icons are always requested at 32 pixels here, whatever the DPI.
        var button = new ToolStripButton(text, icon(32))
        {
            TextImageRelation = TextImageRelation.ImageAboveText,
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = text,
        };
        button.Click += (_, _) => click();
        return button;
    }

    private void BuildLayout()
    {
        // Widths are in pixels; numeric columns in the lists below are right-aligned.
        _marks.Columns.Add("符号", 70);
        _marks.Columns.Add("部位", 70);
        _marks.Columns.Add("断面", 150);
        _marks.Columns.Add("材質", 70);
        _marks.DoubleClick += (_, _) => ShowMarks();
        _marks.ContextMenuStrip = BuildMarkMenu();

        _members.Columns.Add("名称", 90);
        _members.Columns.Add("符号", 60);
        _members.Columns.Add("部位", 65);
        _members.Columns.Add("階", 50);
        _members.Columns.Add("断面", 130);
        _members.Columns.Add("材質", 65);
        _members.Columns.Add("長さ m", 70, HorizontalAlignment.Right);
        _members.Columns.Add("本数", 45, HorizontalAlignment.Right);
        _members.Columns.Add("設計 t", 65, HorizontalAlignment.Right);
        _members.Columns.Add("所要 t", 65, HorizontalAlignment.Right);
        _members.Columns.Add("通り", 130);
        _members.Columns.Add("工区", 80);
        _members.SelectedIndexChanged += (_, _) => OnMemberListSelection();
        _members.DoubleClick += (_, _) => EditSelected();
        _members.ContextMenuStrip = BuildMemberMenu();

        _summary.Columns.Add("区分", 140);
        _summary.Columns.Add("内訳", 170);
        _summary.Columns.Add("本数", 55, HorizontalAlignment.Right);
        _summary.Columns.Add("総長 m", 75, HorizontalAlignment.Right);
        _summary.Columns.Add("面積 m2", 70, HorizontalAlignment.Right);
        _summary.Columns.Add("コン止め m", 80, HorizontalAlignment.Right);
        _summary.Columns.Add("設計 t", 75, HorizontalAlignment.Right);
        _summary.Columns.Add("所要 t", 75, HorizontalAlignment.Right);

        _attachments.Columns.Add("種別", 110);
        _attachments.Columns.Add("内容", 420);
        _attachments.Columns.Add("重量 kg", 80, HorizontalAlignment.Right);
        _attachments.Columns.Add("自動/手動", 90);
        _attachments.ContextMenuStrip = BuildAttachmentMenu();

        _summaryTabs.TabPages.Add(new TabPage("集計") { Padding = new Padding(2) });
        _summaryTabs.TabPages[0].Controls.Add(_summary);
        _summaryTabs.TabPages.Add(new TabPage("付帯部材") { Padding = new Padding(2) });
        _summaryTabs.TabPages[1].Controls.Add(_attachments);

        // The splitters nest: members above the summary tabs (lower), marks above that (side), and
        // the drawing viewer left of side (main).
        var lower = Splitter(Orientation.Horizontal);
        lower.Panel1.Controls.Add(_members);
        lower.Panel2.Controls.Add(_summaryTabs);

        var side = Splitter(Orientation.Horizontal);
        side.Panel1.Controls.Add(_marks);
        side.Panel2.Controls.Add(lower);

        // 図面本体。この中に、ページを送るバーが乗る
        var viewer = new Panel { Dock = DockStyle.Fill };
        viewer.Controls.Add(_canvas);
        viewer.Controls.Add(_navBar);
        _canvas.BringToFront(); // ナビバーの分を除いた残りを図面が埋める

        var main = Splitter(Orientation.Vertical);
        main.Panel1.Controls.Add(viewer);
        main.Panel2.Controls.Add(side);

        _status.Items.AddRange([_statusMode, _statusNoImage, _statusScale, _statusCursor, _statusPick, _statusTotal]);

        // WinForms docks from the end of the collection backwards, so the status bar and menu
        // claim their edges first, the toolbar docks under the menu, and main fills what is left.
        Controls.Add(main);
        Controls.Add(_toolbar);
        Controls.Add(_menu);
        Controls.Add(_status);

        // Restored only on Shown, when the containers have their real sizes.
        Shown += (_, _) =>
        {
            // 前回のスプリッタ位置を戻す
            FitSplit(main, main.Width - Dpi.Scale(_settings.SidePanelWidth, this), 320, 280);
            FitSplit(side, Dpi.Scale(_settings.MarkListHeight, this), 90, 200);
            // The summary height is measured up from the bottom of side's lower panel, so it is
            // subtracted from that panel's height.
            FitSplit(lower, side.Panel2.Height - Dpi.Scale(_settings.SummaryHeight, this), 120, 120);
        };

        // A local function, usable above its declaration; every splitter fills its parent and uses
        // SplitterPx.
        SplitContainer Splitter(Orientation orientation) => new()
        {
            Dock = DockStyle.Fill,
            Orientation = orientation,
            SplitterWidth = SplitterPx,
            BackColor = SystemColors.Control,
        };

        // The inverse of the Shown handler. Sizes are stored after Dpi.Unscale so that restoring
        // with Dpi.Scale reproduces them at another DPI.
        FormClosing += (_, _) =>
        {
            _settings.SidePanelWidth = Dpi.Unscale(main.Width - main.SplitterDistance, this);
            _settings.MarkListHeight = Dpi.Unscale(side.SplitterDistance, this);
            _settings.SummaryHeight = Dpi.Unscale(side.Panel2.Height - lower.SplitterDistance, this);
        };
    }

    /// <summary>
    /// ShortcutKeyDisplayString only shows the text beside the item; it does not bind the keys.
    /// </summary>
    private ContextMenuStrip BuildMarkMenu() => new()
    {
        Items =
        {
            new ToolStripMenuItem("符号リストを開く...", null, (_, _) => ShowMarks()),
            new ToolStripSeparator(),
            new ToolStripMenuItem("上へ移動", null, (_, _) => MoveMark(-1)) { ShortcutKeyDisplayString = "Alt+↑" },
            new ToolStripMenuItem("下へ移動", null, (_, _) => MoveMark(1)) { ShortcutKeyDisplayString = "Alt+↓" },
        },
    };

    private ContextMenuStrip BuildCanvasMenu()
    {
        var menu = new ContextMenuStrip();
        // Disabled so it acts as a title; ShowCanvasMenu fills in its text each time the menu
        // opens.
        _canvasHeader = new ToolStripMenuItem("") { Enabled = false };
        _canvasEdit = new ToolStripMenuItem("符号を当てる / 編集...", null,
            (_, _) => EditSelected()) { ShortcutKeyDisplayString = "F2" };
        _canvasElevation = new ToolStripMenuItem("この部材の通りで軸組図", null,
            (_, _) => ElevationFromMember());
        _canvasDelete = new ToolStripMenuItem("削除", null,
            (_, _) => DeleteSelected()) { ShortcutKeyDisplayString = "Delete" };

        menu.Items.Add(_canvasHeader);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_canvasEdit);
        // The zone menu goes in as is; ShowCanvasMenu enables it only when members are selected.
        menu.Items.Add(_canvasZoneMenu);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_canvasElevation);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_canvasDelete);
        return menu;
    }

    private ContextMenuStrip BuildCanvasEmptyMenu()
    {
        var menu = new ContextMenuStrip();
        // Flips _hideImageItem, not this item; ShowCanvasMenu copies that state here before
        // showing the menu.
        _canvasHideImage = new ToolStripMenuItem("図面を隠す（部材だけ表示）",
            null, (_, _) => _hideImageItem.Checked = !_hideImageItem.Checked)
        { ShortcutKeyDisplayString = "Ctrl + H" };
        menu.Items.Add(_canvasHideImage);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("全体表示", null,
            (_, _) => _canvas.FitToWindow()) { ShortcutKeyDisplayString = "Ctrl + 0" });
        menu.Items.Add(new ToolStripMenuItem("軸組図...", null, (_, _) => OpenElevation()));
        return menu;
    }

    /// <summary>
    /// その位置にあるものに合わせて、右クリックメニューの中身を出し分ける。
    /// 部材・通り芯は先に選択してから開く。
    /// </summary>
    private void ShowCanvasMenu(System.Drawing.Point at)
    {
        // The selection is updated to match the hit first, because the menu below is chosen from
        // the selection, not from the hit.
        var hit = HitContent(at);
        // If a right-clicked member is already selected, the selection is kept so the menu acts on
        // all of it; otherwise it replaces the selection.
        if (hit is Member hitMember)
        {
            // 複数選択中の部材なら選択を崩さず、それに対して操作する
            if (!_selection.Contains(hitMember.Id)) SelectMember(hitMember, add: false);
        }
        else if (hit is Grid hitGrid) SelectGrid(hitGrid);
        else if (hit == null) ClearSelection();
        var members = SelectedMembers();
        var grid = SelectedGrid();

        // With nothing selected, the empty-area menu is shown instead, with its hide-image check
        // synced.
        if (members.Count == 0 && grid == null)
        {
            _canvasHideImage.Checked = _hideImageItem.Checked;
            _canvasEmptyMenu.Show(_canvas, at);
            return;
        }
        // A grid takes priority. One member shows "name（kind）", with empty parentheses when KindOf
        // returns null. Several members show a count such as "3 件を選択中".
        _canvasHeader.Text = grid != null
            ? "通り芯 " + grid.Name
            : members.Count == 1
                ? $"{members[0].Name}（{_project.Model.KindOf(members[0])?.Name}）"
                : $"{members.Count} 件を選択中";
        _canvasEdit.Enabled = members.Count > 0;
        _canvasZoneMenu.Enabled = members.Count > 0;
        // The list pattern matches only when exactly one member is selected and it has at least
        // two raw points.
        _canvasElevation.Enabled = members is [{ RawPoints.Count: >= 2 }];
        _canvasMenu.Show(_canvas, at);
    }
}
