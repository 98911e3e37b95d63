/*
 * Builds the form's main menu strip from seven top-level menus whose items call form methods
 * through lambdas. Most items run an action or open a dialog. The view menu's check items copy
 * their state into the shared _settings object and then refresh the overlays, the canvas or the
 * member list. The page-image item and the floor-only member-list item are kept in fields so other
 * methods can reach them. The license key entry appears only when the license service is a
 * KeyLicenseService.
 */
using SteelHelper.App.Dialogs;
using SteelHelper.App.Project;

namespace SteelHelper.App;

/// <summary>
/// メイン画面。
/// </summary>
public sealed partial class MainForm : DpiAwareForm
{
    /// <summary>
    /// Each call appends another full set of top-level menus to _menu.
    /// </summary>
    private void BuildMenu()
    {
        var file = new ToolStripMenuItem("ファイル(&F)");
        // ShortcutKeys registers the key with the item, so Ctrl+N works without opening the menu.
        file.DropDownItems.Add(new ToolStripMenuItem("新規作成", null, (_, _) => NewProject()) { ShortcutKeys = Keys.Control | Keys.N });
        file.DropDownItems.Add(new ToolStripMenuItem("開く...", null, (_, _) => OpenFile()) { ShortcutKeys = Keys.Control | Keys.O });
        file.DropDownItems.Add(new ToolStripMenuItem("上書き保存", null, (_, _) => Save()) { ShortcutKeys = Keys.Control | Keys.S });
        file.DropDownItems.Add(new ToolStripMenuItem("名前を付けて保存...", null, (_, _) => Save(true)));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("PDF 図面を追加...", null, (_, _) => AddPdf()));
        file.DropDownItems.Add(new ToolStripMenuItem("この PDF 図面を削除する", null, (_, _) => RemovePdf()));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("帳票の印刷・書き出し...", null, (_, _) => ShowReports()) { ShortcutKeys = Keys.Control | Keys.P });
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("計測図の印刷・書き出し(&M)...", null, (_, _) => ShowMeasureDrawing()));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(new ToolStripMenuItem("終了", null, (_, _) => Close()));

        var edit = new ToolStripMenuItem("編集(&E)");
        edit.DropDownItems.Add(new ToolStripMenuItem("選択モードに戻る", null, (_, _) => EnterSelectMode()));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(new ToolStripMenuItem("部材の編集...", null, (_, _) => EditSelected()) { ShortcutKeys = Keys.F2 });
        edit.DropDownItems.Add(new ToolStripMenuItem("削除（部材・通り芯）", null, (_, _) => DeleteSelected()) { ShortcutKeys = Keys.Delete });
        edit.DropDownItems.Add(new ToolStripMenuItem("すべて選択", null, (_, _) => SelectAll()) { ShortcutKeys = Keys.Control | Keys.A });
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(new ToolStripMenuItem("通り芯の交点に柱をまとめて置く...", null, (_, _) => PlaceColumnsOnGrid()));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(new ToolStripMenuItem("階の部材を複製...", null, (_, _) => CopyFloor()));
        edit.DropDownItems.Add(new ToolStripSeparator());
        // Uses the same EditSelected handler as the F2 item above.
        edit.DropDownItems.Add(new ToolStripMenuItem("選択に符号を当てる...", null, (_, _) => EditSelected()));

        var settings = new ToolStripMenuItem("設定(&S)");
        settings.DropDownItems.Add(new ToolStripMenuItem("符号リスト...", null, (_, _) => ShowMarks()));
        settings.DropDownItems.Add(new ToolStripMenuItem("階の設定...", null, (_, _) => ShowFloors()));
        settings.DropDownItems.Add(new ToolStripMenuItem("通り芯...", null, (_, _) => ShowGrids()));
        settings.DropDownItems.Add(new ToolStripMenuItem("工区...", null, (_, _) => ShowZones()));
        settings.DropDownItems.Add(new ToolStripSeparator());
        settings.DropDownItems.Add(new ToolStripMenuItem("鋼材断面・材質・継手・柱脚...", null, (_, _) => ShowMasters()));
        settings.DropDownItems.Add(new ToolStripSeparator());
        settings.DropDownItems.Add(new ToolStripMenuItem("物件情報...", null, (_, _) => ShowProjectInfo()));
        settings.DropDownItems.Add(new ToolStripMenuItem("物件設定...", null, (_, _) => ShowSettings()));
        settings.DropDownItems.Add(new ToolStripMenuItem("重量の増減...", null, (_, _) => ShowAdjustments()));

        var page = new ToolStripMenuItem("ページ(&G)");
        page.DropDownItems.Add(new ToolStripMenuItem("傾き補正（水平にする 2 点）", null, (_, _) => PickSkew()));
        page.DropDownItems.Add(new ToolStripMenuItem("傾き補正を消す", null, (_, _) => ClearSkew()));
        page.DropDownItems.Add(new ToolStripSeparator());
        page.DropDownItems.Add(new ToolStripMenuItem("基準寸法...", null, (_, _) => PickReference()));
        page.DropDownItems.Add(new ToolStripSeparator());
        // Does nothing while _gridButton is null; otherwise PickGrid is given that button.
        page.DropDownItems.Add(new ToolStripMenuItem("通り芯を図面から設定", null, (_, _) => { if (_gridButton is not null) { PickGrid(_gridButton); } }));
        page.DropDownItems.Add(new ToolStripMenuItem("建物の原点を図面で指定...", null, (_, _) => PickOrigin()));
        page.DropDownItems.Add(new ToolStripMenuItem("このページの図面種別...", null, (_, _) => ChooseDrawingKind()));

        var view = new ToolStripMenuItem("表示(&V)");
        // ShortcutKeyDisplayString only shows the key text beside the item; unlike ShortcutKeys,
        // it does not bind the key.
        view.DropDownItems.Add(new ToolStripMenuItem("先頭のページ", null, (_, _) => GoToPage(0)) { ShortcutKeyDisplayString = "Home" });
        view.DropDownItems.Add(new ToolStripMenuItem("前のページ", null, (_, _) => MovePage(-1)) { ShortcutKeyDisplayString = "PageUp" });
        view.DropDownItems.Add(new ToolStripMenuItem("次のページ", null, (_, _) => MovePage(1)) { ShortcutKeyDisplayString = "PageDown" });
        // With no current document nothing happens; otherwise it jumps to index PageCount − 1.
        view.DropDownItems.Add(new ToolStripMenuItem("末尾のページ", null, (_, _) => { if (Current is { } d) { GoToPage(d.PageCount - 1); } }) { ShortcutKeyDisplayString = "End" });
        view.DropDownItems.Add(new ToolStripSeparator());
        // 1.25 and 0.8 are reciprocals, so one zoom in followed by one zoom out returns to the
        // same scale unless the canvas's zoom limits clipped it.
        view.DropDownItems.Add(new ToolStripMenuItem("拡大", null, (_, _) => _canvas.ZoomBy(1.25)) { ShortcutKeyDisplayString = "Ctrl + +" });
        view.DropDownItems.Add(new ToolStripMenuItem("縮小", null, (_, _) => _canvas.ZoomBy(0.8)) { ShortcutKeyDisplayString = "Ctrl + -" });
        view.DropDownItems.Add(new ToolStripMenuItem("全体表示", null, (_, _) => _canvas.FitToWindow()) { ShortcutKeyDisplayString = "Ctrl + 0" });
        view.DropDownItems.Add(new ToolStripSeparator());
        view.DropDownItems.Add(new ToolStripMenuItem("軸組図...", null, (_, _) => OpenElevation()));
        view.DropDownItems.Add(new ToolStripSeparator());
        // _hideImageItem gets a real Ctrl+H binding and acts as a check item; its display string
        // replaces the generated key text.
        _hideImageItem.ShortcutKeys = Keys.Control | Keys.H;
        _hideImageItem.ShortcutKeyDisplayString = "Ctrl + H";
        _hideImageItem.CheckOnClick = true;
        // Every check change, whether by click or by shortcut, shows or hides the page image.
        _hideImageItem.CheckedChanged += (_, _) => ApplyPageImageVisibility();
        view.DropDownItems.Add(_hideImageItem);
        view.DropDownItems.Add(new ToolStripSeparator());
        // Toggle sets Checked before subscribing, so building the item does not run apply. Later
        // changes write the setting back; the grid and calibration toggles call RefreshOverlays,
        // while the other display toggles only invalidate the canvas.
        view.DropDownItems.Add(Toggle("通り芯を表示", _settings.ShowGrids, v => { _settings.ShowGrids = v; RefreshOverlays(); }));
        view.DropDownItems.Add(Toggle("符号ラベルを表示", _settings.ShowLabels, v => { _settings.ShowLabels = v; _canvas.Invalidate(); }));
        view.DropDownItems.Add(Toggle("節点マーカーを表示", _settings.ShowNodes, v => { _settings.ShowNodes = v; _canvas.Invalidate(); }));
        view.DropDownItems.Add(Toggle("付帯部材を表示", _settings.ShowAttachments, v => { _settings.ShowAttachments = v; _canvas.Invalidate(); }));
        // Kept in a field so its Enabled state can be changed later; it starts disabled when the
        // page-only scope is already on.
        _floorOnlyItem = Toggle("部材一覧をいまの階だけにする", _settings.MemberListActiveFloorOnly,
            v => { _settings.MemberListActiveFloorOnly = v; RefreshMemberScope(); });
        _floorOnlyItem.Enabled = !_settings.MemberListActivePageOnly;
        view.DropDownItems.Add(_floorOnlyItem);
        // Both scope toggles call RefreshMemberScope after storing the setting.
        view.DropDownItems.Add(Toggle("部材一覧をいまのページだけにする", _settings.MemberListActivePageOnly,
            v => { _settings.MemberListActivePageOnly = v; RefreshMemberScope(); }));
        view.DropDownItems.Add(Toggle("他の階を薄く表示", _settings.ShowOtherFloors, v => { _settings.ShowOtherFloors = v; _canvas.Invalidate(); }));
        view.DropDownItems.Add(Toggle("基準線・位置合わせを表示", _settings.ShowCalibration, v => { _settings.ShowCalibration = v; RefreshOverlays(); }));

        var check = new ToolStripMenuItem("検証(&C)");
        check.DropDownItems.Add(new ToolStripMenuItem("未割当・未確認の一覧...", null, (_, _) => ShowWarnings()) { ShortcutKeys = Keys.F5 });
        check.DropDownItems.Add(new ToolStripSeparator());
        // The four copy items differ only in unit (tonnes, pieces, square metres) and in grouping:
        // by floor and kind, or per selected member.
        check.DropDownItems.Add(new ToolStripMenuItem("集計を積算ヘルパーへコピー（t）", null, (_, _) => CopyFormula(FormulaUnit.Ton, FormulaGranularity.FloorKind)));
        check.DropDownItems.Add(new ToolStripMenuItem("選択部材を積算ヘルパーへコピー（t）", null, (_, _) => CopyFormula(FormulaUnit.Ton, FormulaGranularity.Member)));
        check.DropDownItems.Add(new ToolStripMenuItem("ボルト本数をコピー（本）", null, (_, _) => CopyFormula(FormulaUnit.Piece, FormulaGranularity.FloorKind)));
        check.DropDownItems.Add(new ToolStripMenuItem("塗装・耐火被覆をコピー（m2）", null, (_, _) => CopyFormula(FormulaUnit.Area, FormulaGranularity.FloorKind)));

        var help = new ToolStripMenuItem("ヘルプ(&H)");
        help.DropDownItems.Add(new ToolStripMenuItem("操作説明書を開く", null, (_, _) => OpenManual()));
        help.DropDownItems.Add(new ToolStripMenuItem("サンプル物件を開く", null, (_, _) => OpenSample()));
        help.DropDownItems.Add(new ToolStripSeparator());
        // The key-entry item and its separator exist only when _license is a KeyLicenseService,
        // and the dialog gets that instance.
        if (_license is KeyLicenseService key)
        {
            help.DropDownItems.Add(new ToolStripMenuItem("ライセンスキーの入力(&K)...", null, (_, _) =>
            {
                using var dialog = new LicenseKeyDialog(key);
                dialog.ShowDialog(this);
            }));
            help.DropDownItems.Add(new ToolStripSeparator());
        }
        help.DropDownItems.Add(new ToolStripMenuItem("建築鉄骨ヘルパー について...", null, (_, _) =>
        {
            using var dialog = new AboutDialog(_license);
            dialog.ShowDialog(this);
        }));

        // The order of this array is the order of the menus on the bar, and _menu is registered as
        // the form's MainMenuStrip.
        _menu.Items.AddRange([file, edit, settings, page, view, check, help]);
        MainMenuStrip = _menu;
    }

    /// <summary>
    /// 図面の画像を隠す。隠している間はステータスバーに表示する。
    /// </summary>
    private void ApplyPageImageVisibility()
    {
        // Setting ShowPageImage repaints the canvas; the status-bar label is visible exactly while
        // the image is hidden.
        var hide = _hideImageItem.Checked;
        _canvas.ShowPageImage = !hide;
        _statusNoImage.Visible = hide;
    }

    /// <summary>
    /// Shared builder for the view check items; apply receives the new Checked value on every
    /// change.
    /// </summary>
    private static ToolStripMenuItem Toggle(string text, bool initial, Action<bool> apply)
    {
        var item = new ToolStripMenuItem(text) { CheckOnClick = true, Checked = initial };
        item.CheckedChanged += (s, _) => apply(((ToolStripMenuItem)s!).Checked);
        return item;
    }
}
