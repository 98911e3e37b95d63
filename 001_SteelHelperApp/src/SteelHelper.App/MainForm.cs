/*
 * The main window keeps one SteelProject and its latest CalcResult, and lays out menus, toolbar,
 * the page bar under the drawing, list panes and status labels around a central PdfCanvas. The
 * constructor builds these in a fixed order. The result is calculated first. The canvas is wired
 * before the snap settings are pushed into it, and a mode is selected before the first full
 * refresh. The canvas's current document and page choose which calibration applies, and the floor
 * combo box index maps directly onto the model's ordered floor list. Closing is cancelled unless
 * ConfirmDiscard agrees, and only then is window state saved.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using SteelHelper.App.Dialogs;
using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App;

/// <summary>
/// メイン画面。4 領域 — メニュー / PDF が表示領域 / 配置図 / 部材データ。
/// </summary>
public sealed partial class MainForm : DpiAwareForm
{
    // ---- state ------------------------------------------------------------
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly ILicenseService _license = LicenseFactory.Current;
    private SteelProject _project = new();
    /// <summary>
    /// Holds the output of _project.Calculate(). The constructor sets it before any UI is built.
    /// </summary>
    private CalcResult _result;

    private readonly PdfCanvas _canvas = new() { Dock = DockStyle.Fill };
    private readonly MenuStrip _menu = new();
    private readonly ToolStrip _toolbar = new()
    {
        ImageScalingSize = new Size(32, 32),
        GripStyle = ToolStripGripStyle.Hidden,
        TextDirection = ToolStripTextDirection.Horizontal,
    };
    private readonly StatusStrip _status = new();
    private readonly ToolStripStatusLabel _statusMode = new() { AutoSize = true, Font = new Font("Yu Gothic UI", 9f, FontStyle.Bold) };
    private readonly ToolStripStatusLabel _statusScale = new() { AutoSize = true };
    private readonly ToolStripStatusLabel _statusCursor = new() { AutoSize = true };
    private readonly ToolStripStatusLabel _statusPick = new() { AutoSize = true };
    /// <summary>
    /// Starts hidden. Its text names Ctrl + H as the key that brings the drawing back.
    /// </summary>
    private readonly ToolStripStatusLabel _statusNoImage = new()
    {
        AutoSize = true,
        Visible = false,
        ForeColor = Color.FromArgb(0x96, 0x28, 0x28),
        Font = new Font("Yu Gothic UI", 9f, FontStyle.Bold),
        Text = "図面を隠しています（Ctrl + H で戻す）",
    };
    private readonly ToolStripStatusLabel _statusTotal = new()
    {
        Spring = true,
        TextAlign = System.Drawing.ContentAlignment.MiddleRight,
    };

    // 表示領域の下に敷くバー。左から右へ「図面（資料）を選ぶ → ページを選ぶ」の順に並べる。
    private readonly StatusStrip _navBar = new()
    {
        SizingGrip = false,
        Dock = DockStyle.Bottom,
        BackColor = Color.FromArgb(0xF0, 0xF3, 0xF7),
    };
    private readonly ToolStripComboBox _drawingBox = new()
    {
        Width = 190,
        DropDownStyle = ComboBoxStyle.DropDownList,
    };
    private readonly ToolStripLabel _pageLabel = new("- / -");
    private readonly ToolStripLabel _zoomLabel = new() { Text = "-", Margin = new Padding(6, 0, 0, 0) };
    private ToolStripButton _firstPage;
    private ToolStripButton _prevPage;
    private ToolStripButton _nextPage;
    private ToolStripButton _lastPage;
    private readonly ToolStripComboBox _floorBox = new()
    {
        Width = 90,
        DropDownStyle = ComboBoxStyle.DropDownList,
    };
    private readonly ToolStripButton _snapButton = new() { CheckOnClick = true };

    /// <summary>
    /// Single selection, so ActiveMark reads at most one item. The member list below allows several
    /// rows at once.
    /// </summary>
    private readonly ListView _marks = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
    };
    private readonly ListView _members = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = true,
    };
    private readonly TabControl _summaryTabs = new() { Dock = DockStyle.Fill };
    private readonly ListView _summary = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
    private Font? _summaryBold; // 総計行の太字（集計を出し直すたびに作らない）
    private readonly ListView _attachments = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };

    private readonly ToolStripMenuItem _zoneMenu = new("工区を当てる");
    private readonly ToolStripMenuItem _canvasZoneMenu = new("工区を当てる");
    private ContextMenuStrip _canvasMenu;
    private ToolStripMenuItem _canvasHeader;
    private ToolStripMenuItem _canvasEdit;
    private ToolStripMenuItem _canvasElevation;
    private ToolStripMenuItem _canvasDelete;
    private ContextMenuStrip _canvasEmptyMenu;
    private ToolStripMenuItem _canvasHideImage;
    private WarningsDialog _warningsWindow;
    private ElevationDialog _elevationWindow;
    /// <summary>軸組図を切る線（図面・頁・図面上の両端と、その建物座標）。</summary>
    private (Guid DrawingId, int Page, PointF Start, PointF End, Pt BuildingStart, Pt BuildingEnd)? _elevationCut;
    /// <summary>
    /// A set of ids, so adding an id that is already selected changes nothing.
    /// </summary>
    private readonly HashSet<Guid> _selection = new();
    private (Guid Id, int Page)? _listedPage;   // 部材一覧が並べている設計図の頁
    private ToolStripMenuItem _floorOnlyItem;
    private Func<int, string> _pickHint;

    private Guid? _selectedGrid;
    private readonly Dictionary<PdfDocumentSource, int> _lastPages = new();
    private bool _syncing;

    /// <summary>モードのボタン（選択と各配置）。</summary>
    private readonly List<ToolStripButton> _modeButtons = new();
    private ToolStripButton _selectButton;
    private ToolStripButton _gridButton;

    private readonly ToolStripMenuItem _hideImageItem = new("図面を隠す（部材だけ表示）");

    /// <summary>ページ送りのバーに出すアイコン寸法。</summary>
    private const int NavIconSize = 16;

    /// <summary>画面を分ける仕切りの幅（掴みどころなので、見た目が払う幅より広くする）。</summary>
    private const int SplitterPx = 8;
    /// <summary>継ぎ手箇所のバツ印の寸法。</summary>
    private const float SpliceTickPx = 7f;
    /// <summary>通り芯線の太さ。</summary>
    private const float GridLinePx = 1.5f;
    /// <summary>選択中の通り芯線の太さ。</summary>
    private const float GridSelectedPx = 3.5f;

    // ---- ctor -------------------------------------------------------------
    public MainForm(string openPath = null)
    {
        Text = AppInfo.WindowTitle(null, false);
        Font = new Font("Yu Gothic UI", 9.5f);
        MinimumSize = new Size(1000, 640);
        AppIcon.Apply(this);

        // Computes a result for the new, empty project right away, so _result is filled before the
        // build and refresh steps below run.
        _result = _project.Calculate();

        BuildMenu();
        BuildToolbar();
        BuildNavBar();
        BuildLayout();
        WireCanvas();
        RestoreWindow();

        // Applied after WireCanvas, from the loaded settings. The toolbar toggle is set to the
        // same value so button and canvas start in agreement.
        _canvas.SnapTolerancePx = _settings.SnapDistancePx;
        _canvas.SnapEnabled = _settings.SnapEnabled;
        _snapButton.Checked = _settings.SnapEnabled;

        // The window always opens in select mode, before RefreshAll draws anything.
        SetMode(_selectButton);
        RefreshZoneMenu();
        RefreshAll();

        // Shown fires once, after the window is on screen. So the button widths are aligned then,
        // and a file passed on the command line is opened only after the window appears.
        Shown += (_, _) =>
        {
            ToolbarStyle.AlignButtonWidths(_toolbar);
            if (openPath != null)
                OpenFile(openPath);
        };
        FormClosing += (_, e) =>
        {
            // If the user declines to discard changes, closing is cancelled and window placement
            // is not saved.
            if (!ConfirmDiscard())
            {
                e.Cancel = true;
                return;
            }

            SaveWindow();
        };
    }

    // ---- model accessors --------------------------------------------------
    private PdfDocumentSource Current => _canvas.Document;

    /// <summary>
    /// Maps the floor combo box index onto OrderedFloors. With three floors and index 1 it returns
    /// the second floor. With no selection (index -1) or an index past the end it falls back to the
    /// first floor, and with no floors at all it returns null.
    /// </summary>
    private Floor ActiveFloor
    {
        get
        {
            if (_floorBox.SelectedIndex >= 0 && _floorBox.SelectedIndex < _project.Model.OrderedFloors.Count)
                return _project.Model.OrderedFloors[_floorBox.SelectedIndex];

            return _project.Model.OrderedFloors.FirstOrDefault();
        }
    }

    private MemberMark ActiveMark
    {
        get
        {
            // Returns null when nothing is selected, and also when the selected item's Tag is not
            // a MemberMark.
            if (_marks.SelectedItems.Count == 0)
                return null;

            return _marks.SelectedItems[0].Tag as MemberMark;
        }
    }

    /// <summary>
    /// Null when no document is open. Otherwise the calibration is looked up by the document's id
    /// together with the canvas's current page index, so each page of each drawing has its own.
    /// </summary>
    private PageCalibration Calibration => Current is null
        ? null
        : _project.CalibrationOf(Current.Id, _canvas.PageIndex);

}
