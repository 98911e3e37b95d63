/*
 * Opens each settings and input dialog the way the program does, fills its fields, presses OK and
 * checks what reached the project or settings. Dialogs are shown modelessly and reached through
 * reflection on their private fields and methods. WhenOpened watches Application.OpenForms on a
 * timer, so a modal warning or sub-dialog raised during a click can be read and closed from inside
 * its own message loop. PressOk uses it to return the refusal text, or null when the dialog
 * closed.
 */
using System.Reflection;
using SteelHelper.App;
using SteelHelper.App.Dialogs;
using SteelHelper.App.Pdf;
using SteelHelper.App.Printing;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.Tests;

/// <summary>設定・入力の窓を、プログラムが開くとおりに開き、欄を埋めて OK を押し、物件に何が入ったかを見る。</summary>
[Collection("UI")]
public class DialogTests
{
    // ---- 窓を扱う手だて ----------------------------------------------------

    /// <summary>internal の窓（通り芯の登録など）を作る。</summary>
    private static Form Make(string type, params object?[] args) =>
        (Form)Activator.CreateInstance(typeof(MarksDialog).Assembly.GetType("SteelHelper.App." + type, true)!,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null)!;

    /// <summary>
    /// Reads a private instance field by name, such as a dialog's _grid. A wrong name throws
    /// instead of returning null.
    /// </summary>
    private static T Field<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>
    /// Reads a public property, used for the values the program reads off a dialog after OK.
    /// </summary>
    private static T Prop<T>(object form, string name) => (T)form.GetType().GetProperty(name)!.GetValue(form)!;

    private static Button ButtonOf(Control root, string text) =>
        All(root).OfType<Button>().First(b => b.Text == text);

    /// <summary>
    /// Walks the control tree depth first, each parent before its children, so First finds the
    /// earliest match in that order.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>表の欄に値を入れる（編集中の欄があれば先に終える。そのままだと編集前の値で上書きされる）。</summary>
    private static void Set(DataGridView grid, int row, int column, object value)
    {
        grid.CurrentCell = null;
        grid.Rows[row].Cells[column].Value = value;
    }

    private static T Shown<T>(T form) where T : Form
    {
        // Show does not block the test. DoEvents lets Load and the first layout run before any
        // field is touched.
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>開いている間に出たモーダルの窓（警告やサブの窓）を、出たところで act に渡す。</summary>
    private static void WhenOpened(Func<Form, bool> which, Action<Form> act, Action run)
    {
        using var timer = new System.Windows.Forms.Timer { Interval = 30 };
        // Forms already open before run starts are remembered, so a timeout closes only the ones
        // opened afterwards.
        var before = Application.OpenForms.Cast<Form>().ToList();
        var ticks = 0;
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f));
            // 思わぬ窓で止まったままにならないよう、しばらく待って来なければ新しく開いた窓を閉じる
            if (form is null && ++ticks > 200)
                foreach (var other in Application.OpenForms.Cast<Form>().Except(before).ToList()) other.Close();
            if (form is null) return;
            // Stopping before act makes the handler fire once, even if act itself opens another
            // form.
            timer.Stop();
            act(form);
        };
        timer.Start();
        // run may block in a modal loop. The timer's ticks are dispatched inside that loop, which
        // is how act reaches the modal form.
        run();
        timer.Stop();
    }

    /// <summary>OK を押す。窓は非モーダルで開いているので、閉じる処理は押したあとに起こす。
    /// 断られたときは警告の文面を返し、閉じたときは null を返す。</summary>
    private static string? PressOk(Form dialog)
    {
        string? warning = null;
        // MessageBoxForm is matched by type name, and its warning text is gathered from every
        // private string field it holds.
        WhenOpened(f => f.GetType().Name == "MessageBoxForm", box =>
        {
            warning = string.Join("\n", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box)));
            box.Close();
        }, () =>
        {
            ((Button)dialog.AcceptButton!).PerformClick();
            // A modeless form is not closed just by setting DialogResult, so the close the program
            // would do after OK happens here.
            if (!dialog.IsDisposed && dialog.Visible) dialog.Close();
        });
        // With no warning, the dialog must have closed or been hidden.
        if (warning is null) Assert.True(dialog.IsDisposed || !dialog.Visible, "OK で閉じない");
        return warning;
    }

    /// <summary>断られたら、その文面に key が入っているかを見て、文面を返す。</summary>
    private static string Warning(string? text, string key)
    {
        Assert.NotNull(text);
        // The warning joins several strings. Only the first line containing key is returned.
        var line = text!.Split('\n').FirstOrDefault(l => l.Contains(key));
        Assert.NotNull(line);
        return line!;
    }

    /// <summary>
    /// Two girders of length 100 on the first floor, at y = 0 and y = 50. A G1 mark is added, but
    /// neither member is given it.
    /// </summary>
    private static SteelProject ProjectWithMembers()
    {
        var project = new SteelProject();
        var m = project.Model;
        var floor = m.OrderedFloors[0];
        var kind = m.Kinds.First(k => k.Role == KindRole.Girder);
        m.Marks.Add(new MemberMark { Name = "G1", KindId = kind.Id });
        for (var y = 0; y < 2; y++)
            project.AddMember(new Member { Name = "G1-" + y, KindId = kind.Id, FloorId = floor.Id,
                RawPoints = [new Pt(0, y * 50), new Pt(100, y * 50)] });
        m.InvalidateLookups();
        return project;
    }

    // ---- 設定（符号・通り芯・マスタ・物件） ---------------------------------

    [Fact]
    public void MarksDialog_MarkGetsSectionSpliceAndFloors()
    {
        var project = new SteelProject();
        var m = project.Model;
        using var dialog = Shown(new MarksDialog(project));
        var grid = Field<DataGridView>(dialog, "_grid");
        ButtonOf(dialog, "追加").PerformClick();
        // Row 0 is the row just added. An empty mark name is refused.
        Set(grid, 0, 0, "");
        Assert.Equal("符号が空の行があります。", Warning(PressOk(dialog), "符号が空"));

        var section = m.Sections.First(s => s.Name.StartsWith("H-200"));
        var splice = m.SpliceTypes[0];
        Set(grid, 0, 0, "G1");
        // Column 0 is the mark, 2 the section, 4 the floors and 5 the splice, as the assertions
        // below read them back.
        Set(grid, 0, 2, section.Name);
        grid.CurrentCell = grid.Rows[0].Cells[2];
        grid.BeginEdit(false); // 断面のコンボを開いて閉じても値は残る
        Set(grid, 0, 5, splice.Name);
        // 適用階の欄をクリックすると階を選ぶ窓が開く。2F だけにチェックを付けて OK。
        grid.CurrentCell = grid.Rows[0].Cells[4];
        grid.BeginEdit(false); // クリックした欄は編集中になっている
        WhenOpened(f => f.GetType().Name == "FloorPickDialog", pick =>
        {
            // Item 1 is the second floor, which the cell then shows as 2F.
            Field<CheckedListBox>(pick, "_list").SetItemChecked(1, true);
            ((Button)pick.AcceptButton!).PerformClick();
        }, () => typeof(MarksDialog).GetMethod("EditFloors", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(dialog, [0]));
        grid.CurrentCell = null;
        Assert.Equal("2F", grid.Rows[0].Cells[4].Value);
        Assert.Null(PressOk(dialog));

        var mark = Assert.Single(m.Marks);
        Assert.Equal(("G1", section.Id, splice.Id), (mark.Name, mark.SectionId, mark.SpliceTypeId));
        // Only the checked floor is stored, by its id.
        Assert.Equal(new[] { m.OrderedFloors[1].Id }, mark.FloorIds);
        Assert.True(project.Dirty);
    }

    [Fact]
    public void GridsDialog_GridsFromPitch()
    {
        var project = new SteelProject();
        using var dialog = Shown(new GridsDialog(project));
        WhenOpened(f => f.GetType().Name == "GridPitchDialog", pitch =>
        {
            Field<TextBox>(pitch, "_name").Text = "X1";
            // A full-width comma and full-width digits are accepted. Pitches 6000 and 7200 give X1
            // at 0, X2 at 6000 and X3 at 13200.
            Field<TextBox>(pitch, "_pitches").Text = "6000，７２００";
            ((Button)pitch.AcceptButton!).PerformClick();
        }, () => ButtonOf(dialog, "ピッチで一括生成...").PerformClick());
        Assert.Null(PressOk(dialog));

        Assert.Equal(new[] { ("X1", 0.0), ("X2", 6000.0), ("X3", 13200.0) },
            project.Model.Grids.Select(g => (g.Name, g.Coordinate)));
        Assert.All(project.Model.Grids, g => Assert.Equal(GridAxis.X, g.Axis));
    }

    [Fact]
    public void GridsAndPitch_MistakesRefused()
    {
        // The pitch dialog also opens on its own. A token that is not a number is refused and
        // named in the warning.
        using (var pitch = Shown(Make("Dialogs.GridPitchDialog")))
        {
            Field<TextBox>(pitch, "_pitches").Text = "6000, x";
            Assert.Equal("ピッチとして読めません：x", Warning(PressOk(pitch), "ピッチ"));
        }

        var project = new SteelProject();
        project.Model.Grids.Add(new Grid { Name = "Y1", Axis = GridAxis.Y });
        using var dialog = Shown(new GridsDialog(project));
        ButtonOf(dialog, "追加").PerformClick();
        // Column 1 is the name, and blank text counts as empty.
        Set(Field<DataGridView>(dialog, "_grid"), 0, 1, " ");
        Warning(PressOk(dialog), "名称が空の通り芯があります。");
        Assert.Equal("Y1", Assert.Single(project.Model.Grids).Name); // OK するまで物件の通り芯は変わらない
    }

    [Theory]
    [InlineData("根巻き", BaseForm.Wrapped)]
    [InlineData("埋込み", BaseForm.Embedded)]
    [InlineData("露出型", BaseForm.Exposed)]
    public void MastersDialog_BaseFormFollowsItsLabel(string label, BaseForm form)
    {
        var project = new SteelProject();
        using var dialog = Shown(new MastersDialog(project));
        // Column 1 of the first base type holds the form label. The theory checks that each label
        // maps to its enum value and back again.
        Set(Field<DataGridView>(dialog, "_bases"), 0, 1, label);
        Assert.Null(PressOk(dialog));
        Assert.Equal(form, project.Model.BaseTypes[0].Form);

        // 開き直すと、同じ見出しで出る
        using var again = Shown(new MastersDialog(project));
        Assert.Equal(label, Field<DataGridView>(again, "_bases").Rows[0].Cells[1].Value);
    }

    [Fact]
    public void MastersDialog_CancelKeepsTheModelAndOkStoresTheEdits()
    {
        var project = new SteelProject();
        var m = project.Model;
        // 材質の単価、継手の接合・ボルト・本数・板、柱脚のアンカー本数を直した窓
        MastersDialog Edited()
        {
            var dialog = Shown(new MastersDialog(project));
            var splices = Field<DataGridView>(dialog, "_splices");
            Set(splices, 0, 1, "ピン");
            Set(splices, 0, 2, "F10T");
            // Full-width digits read as 10 flange bolts.
            Set(splices, 0, 4, "１０");
            // 板の欄をクリックすると板の構成の窓が開く。1 枚目の板厚を 12 にする。
            WhenOpened(f => f.GetType().Name == "PlatesDialog", plates =>
            {
                Set(Field<DataGridView>(plates, "_grid"), 0, 1, "12");
                ((Button)plates.AcceptButton!).PerformClick();
            }, () => typeof(MastersDialog).GetMethod("EditPlates", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(dialog, [0]));
            Set(Field<DataGridView>(dialog, "_grades"), 0, 1, "999");
            // Column 11 of the base types is the anchor count, per the assertion below.
            Set(Field<DataGridView>(dialog, "_bases"), 0, 11, "6");
            return dialog;
        }
        (double, JointClass, BoltKind, int, double, int) Values() => (m.Grades[0].UnitPrice, m.SpliceTypes[0].Joint,
            m.SpliceTypes[0].Bolt, m.SpliceTypes[0].FlangeBolts, m.SpliceTypes[0].Plates[0].Thickness, m.BaseTypes[0].AnchorCount);
        // Snapshot of every edited value, taken before any dialog touches the model.
        var before = Values();

        using (var dialog = Edited())
        {
            Set(Field<DataGridView>(dialog, "_grades"), 0, 0, "");
            Warning(PressOk(dialog), "名称が空の材質があります。");
            // 断られたあと（表は読み込み済み）キャンセルしても、物件は元のまま
            dialog.CancelButton!.PerformClick();
            dialog.Close();
        }
        Assert.Equal(before, Values());

        using (var dialog = Edited()) Assert.Null(PressOk(dialog));
        // After the accepted run, the price 999, pin joint, F10T bolts, 10 bolts, plate thickness
        // 12 and 6 anchors are all stored.
        Assert.Equal((999.0, JointClass.Pin, BoltKind.F10T, 10, 12.0, 6), Values());
    }

    [Fact]
    public void ProjectInfoDialog_NameAndSite()
    {
        var project = new SteelProject();
        using var dialog = Shown(new ProjectInfoDialog(project));
        // Spaces around the name are trimmed on OK.
        Field<TextBox>(dialog, "_name").Text = " 〇〇倉庫新築工事 ";
        Field<TextBox>(dialog, "_site").Text = "東京都";
        Assert.Null(PressOk(dialog));
        Assert.Equal(("〇〇倉庫新築工事", "東京都"), (project.Info.Name, project.Info.Site));
        Assert.True(project.Dirty);
    }

    [Fact]
    public void ProjectSettingsDialog_ModeAndFactors()
    {
        var project = new SteelProject();
        using var dialog = Shown(new ProjectSettingsDialog(project));
        // Index 0 is body-only mode, per the assertion after the second OK.
        Field<ComboBox>(dialog, "_mode").SelectedIndex = 0;
        Field<TextBox>(dialog, "_shapeFactor").Text = "abc";
        Assert.Equal("形鋼の割増率は 1〜2 の数値で入れてください。", Warning(PressOk(dialog), "形鋼の割増率"));
        // The refused OK stored nothing, so the mode is still AutoAttachments.
        Assert.Equal(PickupMode.AutoAttachments, project.Settings.Mode);

        // Full-width digits with a full-width point read as 1.05, inside the allowed 1 to 2 range.
        Field<TextBox>(dialog, "_shapeFactor").Text = "１.０５";
        Field<TextBox>(dialog, "_stock").Text = "6, 9, 12";
        Field<TextBox>(dialog, "_maxLength").Text = "20";
        Assert.Null(PressOk(dialog));
        Assert.Equal((PickupMode.BodyOnly, 1.05), (project.Settings.Mode, project.Settings.ShapeFactor));
        Assert.Equal(new[] { 6.0, 9.0, 12.0 }, project.Settings.StockLengths);
        Assert.Equal(20000, project.Settings.MaxBeamLength); // 欄は m、物件は mm
    }

    [Fact]
    public void AdjustmentsDialog_ExpressionAndWeight()
    {
        var project = new SteelProject();
        var floor = project.Model.OrderedFloors[1];
        using var dialog = Shown(new AdjustmentsDialog(project));
        ButtonOf(dialog, "追加").PerformClick();
        var grid = Field<DataGridView>(dialog, "_grid");
        Set(grid, 0, 0, "手すり");
        // An unclosed parenthesis is refused with the row number in the warning, and no adjustment
        // is stored.
        Set(grid, 0, 1, "12*(3+");
        Set(grid, 0, 3, "広幅平鋼・鋼板");
        Set(grid, 0, 4, floor.Name);
        Warning(PressOk(dialog), "1 行目の式が正しくありません。");
        Assert.Empty(project.Model.Adjustments);

        // Full-width digits, × and parentheses are read as 12 * (3 + 2) = 60, which becomes the
        // stored weight.
        Set(grid, 0, 1, "１２×（３＋２）");
        Assert.Null(PressOk(dialog));
        var a = Assert.Single(project.Model.Adjustments);
        Assert.Equal(("手すり", 60.0, SteelCategory.Plate, (Guid?)floor.Id), (a.Name, a.Weight, a.Category, a.FloorId));
    }

    // ---- 編集（部材・階の複製・母屋） ---------------------------------------

    [Fact]
    public void MemberDialog_MarkAndOverrides()
    {
        var project = ProjectWithMembers();
        var m = project.Model;
        var member = m.Members[0];
        using var dialog = Shown(new MemberDialog(project, [member]));
        var section = m.Sections.First(s => s.Name.StartsWith("H-300"));
        Field<ComboBox>(dialog, "_mark").SelectedItem = "G1";
        Field<ComboBox>(dialog, "_section").SelectedItem = section.Name;
        Field<ComboBox>(dialog, "_fireproof").SelectedItem = "吹付ロックウール";
        // A count written in kanji is refused, and nothing, not even the mark, is stored.
        Field<TextBox>(dialog, "_count").Text = "二";
        Assert.Equal("本数を数値として読めません。", Warning(PressOk(dialog), "本数"));
        Assert.Null(member.MarkId);

        Field<TextBox>(dialog, "_count").Text = "2";
        Assert.Null(PressOk(dialog));
        Assert.Equal((m.Marks[0].Id, section.Id, FireproofKind.SprayedRockwool, 2),
            (member.MarkId!.Value, member.SectionOverrideId!.Value, member.Fireproof!.Value, member.Count));

        // 符号のない部材は、符号の欄に触れずに OK しても符号のないまま
        using var other = Shown(new MemberDialog(project, [m.Members[1]]));
        Assert.Null(PressOk(other));
        Assert.Null(m.Members[1].MarkId);
    }

    [Fact]
    public void CopyFloorDialog_ChosenMembersToChosenFloors()
    {
        var project = ProjectWithMembers();
        var m = project.Model;
        var (from, to) = (m.OrderedFloors[0], m.OrderedFloors[2]);
        var chosen = m.Members[1];
        using var dialog = Shown(new CopyFloorDialog(project, from, [chosen.Id]));
        // No target floor is checked yet, so OK is refused.
        Warning(PressOk(dialog), "コピー元とコピー先の階を選んでください。");

        var targets = Field<CheckedListBox>(dialog, "_to");
        targets.SetItemChecked(targets.Items.IndexOf(to), true);
        Assert.Null(PressOk(dialog));
        // プログラムは、選ばれた階へ選ばれた部材だけを複製する
        var dlg = dialog;
        foreach (var f in dlg.Targets)
            project.CopyMembersToFloor(dlg.Source!, f, dlg.TargetPage, out _, dlg.Members);
        var copy = Assert.Single(m.Members, x => x.FloorId == to.Id);
        Assert.Equal(chosen.RawPoints, copy.RawPoints);
    }

    [Fact]
    public void PurlinPitchDialog_PitchKeptInSettings()
    {
        var settings = new AppSettings();
        using var dialog = Shown(new PurlinPitchDialog(settings, 7200));
        // Zero is refused, and the 1000 held by a new AppSettings stays.
        Field<TextBox>(dialog, "_pitch").Text = "0";
        Warning(PressOk(dialog), "ピッチを入れてください。");
        Assert.Equal(1000, settings.PurlinPitch);

        // A full-width 900 is accepted.
        Field<TextBox>(dialog, "_pitch").Text = "９００";
        Assert.Null(PressOk(dialog));
        Assert.Equal(900, settings.PurlinPitch);
    }

    // ---- ページ（基準寸法・通り芯・原点・種別） -----------------------------

    [Fact]
    public void ReferenceDimensionDialog_LengthSetsScale()
    {
        var calibration = new PageCalibration();
        // The two points are 100 apart in x and 2 apart in y.
        var (a, b) = (new PointF(10, 20), new PointF(110, 22));
        using var dialog = Shown(new ReferenceDimensionDialog(calibration, a, b));
        var ok = (Button)dialog.AcceptButton!;
        // A value with a comma and a unit leaves OK disabled, while a plain number enables it.
        Field<TextBox>(dialog, "_mmBox").Text = "3,640mm";
        Assert.False(ok.Enabled);
        Field<TextBox>(dialog, "_mmBox").Text = "5000";
        Assert.True(ok.Enabled);
        Assert.Null(PressOk(dialog));
        // プログラムは選んだ向きの基準寸法として入れる
        Assert.Equal(CalibrationAxis.X, dialog.Axis);
        calibration.RefX = new ReferenceDimension(a, b, dialog.ActualMm);
        // 5000 mm over the 100 pt x difference gives 50 mm per point, so the 2 pt y offset does
        // not enter.
        Assert.Equal(50.0, calibration.MmPerPointX!.Value, 6);
    }

    [Fact]
    public void GridInputDialog_NameAndCoordinateFromBase()
    {
        var project = new SteelProject();
        project.Model.Grids.Add(new Grid { Axis = GridAxis.Y, Name = "Y1", Coordinate = 1000 });
        using var dialog = Shown(Make("GridInputDialog", project.Model, GridAxis.Y, "", null, null));
        // The distance is measured from Y1 at 1000, so 7200 in full-width digits gives the
        // coordinate 8200.
        Field<TextBox>(dialog, "_distance").Text = "７２００";
        Assert.Equal("名称を入れてください。", Warning(PressOk(dialog), "名称"));

        Field<TextBox>(dialog, "_name").Text = "Y2";
        Assert.Null(PressOk(dialog));
        // The dialog only returns values. The test adds the grid from its Axis, GridName and
        // Coordinate.
        var grid = project.AddGrid(Prop<GridAxis>(dialog, "Axis"), Prop<string>(dialog, "GridName"),
            Prop<double>(dialog, "Coordinate"), new GridGeometry());
        Assert.Equal((GridAxis.Y, "Y2", 8200.0), (grid.Axis, grid.Name, grid.Coordinate));
    }

    [Fact]
    public void OriginAndDrawingKindDialogs()
    {
        // Make builds these internal dialogs. With no arguments, the parameterless constructor is
        // used.
        using var origin = Shown(Make("OriginDialog"));
        // A full-width minus sign and full-width digits read as -1200.
        Field<TextBox>(origin, "_x").Text = "－１２００";
        Field<TextBox>(origin, "_y").Text = "3400";
        Assert.Null(PressOk(origin));
        Assert.Equal((-1200.0, 3400.0), (Prop<double>(origin, "X"), Prop<double>(origin, "Y")));

        var page = new SteelProject().PageOf(Guid.NewGuid(), 0);
        using var kind = Shown(Make("DrawingKindDialog", page.Kind));
        // Index 3 in the kind list is DrawingKind.Reference.
        Field<ComboBox>(kind, "_kind").SelectedIndex = 3;
        Assert.Null(PressOk(kind));
        page.Kind = Prop<DrawingKind>(kind, "Kind");
        Assert.Equal(DrawingKind.Reference, page.Kind);
    }

    // ---- 計測図 ---------------------------------------------------------------

    [Fact]
    public void MeasureDrawingDialog_CountsByFloorAndPrintNeedsKey()
    {
        var doc = new PdfDocumentSource(PdfPrintTests.TestPdf(), "test", "test.pdf");
        var project = new SteelProject();
        project.Drawings.Add(doc);
        var kind = project.Model.Kinds.First(k => k.Role == KindRole.Girder);
        project.AddMember(new Member { DrawingId = doc.Id, PageNumber = 0, KindId = kind.Id,
            FloorId = project.Model.OrderedFloors[0].Id, RawPoints = [new Pt(20, 50), new Pt(180, 50)] });
        using var dialog = Shown(new MeasureDrawingDialog(project, project.Calculate(), doc, 0, null, new KeyLicenseService()));
        var count = Field<Label>(dialog, "_count");
        Assert.Equal("1 ページ・部材 1 件を出します。", count.Text);
        // The only member sits on the first floor, so the count drops to 0 when the second floor
        // is picked.
        Field<ComboBox>(dialog, "_floor").SelectedItem = project.Model.OrderedFloors[1];
        Assert.Equal("1 ページ・部材 0 件を出します。", count.Text);

        string? reason = null;
        // Printing needs the product licence. Without one the key dialog opens, and its first
        // label gives the reason.
        WhenOpened(f => f is LicenseKeyDialog, key => { reason = All(key).OfType<Label>().First().Text; key.Close(); },
            () => ButtonOf(dialog, "印刷...").PerformClick());
        Assert.EndsWith("計測図の印刷は製品版の機能です。", reason);
    }

    // ---- ライセンス・設定ファイル --------------------------------------------

    [Fact]
    public void FreeEdition_KeyDialogFromPurchaseOfferRefusesKey()
    {
        var license = new KeyLicenseService();
        string? state = null, reason = null;
        WhenOpened(f => f is LicenseKeyDialog, dialog =>
        {
            reason = All(dialog).OfType<Label>().First().Text;
            // This key is refused: the state label says it cannot be read, and the service stays
            // unpurchased.
            All(dialog).OfType<TextBox>().Single().Text = "SF01-1234-5678-9ABC";
            ButtonOf(dialog, "OK").PerformClick();
            state = Field<Label>(dialog, "_state").Text;
            dialog.Close();
        }, () => LicenseUi.OfferPurchaseAsync(null, license, "印刷", "無料版では印刷できません。").Wait());
        // The reason is the caller's message, followed on a new line by the feature name and a
        // fixed sentence.
        Assert.Equal("無料版では印刷できません。" + Environment.NewLine + "印刷は製品版の機能です。", reason);
        Assert.StartsWith("このキーは読み取れません。", state);
        Assert.False(license.IsPurchased);
    }

    [Fact]
    public void AboutDialog_OpensKeyDialogForFreeEdition()
    {
        using var about = Shown(new AboutDialog(new KeyLicenseService()));
        // Without a purchased key, the about box shows the free edition.
        Assert.Contains(All(about).OfType<Label>(), l => l.Text == "無料版");
        var opened = false;
        WhenOpened(f => f is LicenseKeyDialog, dialog => { opened = true; dialog.Close(); },
            () => ButtonOf(about, "ライセンスキー...").PerformClick());
        Assert.True(opened);
    }

    [Fact]
    public void AppSettings_SavedAndLoadedBack()
    {
        // This is the real per-user settings file. Its text is saved first and, in finally, put
        // back, or the file is deleted if there was none.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SteelHelper", "settings.json");
        var before = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            var settings = AppSettings.Load();
            settings.WindowX = 120;
            settings.PurlinPitch = 455;
            settings.LastFilePath = @"C:\物件\倉庫.sthp";
            settings.ShowOtherFloors = !settings.ShowOtherFloors;
            settings.Save();
            // Loading back must restore each value written, including the toggled flag.
            var loaded = AppSettings.Load();
            Assert.Equal((120, 455.0, @"C:\物件\倉庫.sthp", settings.ShowOtherFloors),
                (loaded.WindowX, loaded.PurlinPitch, loaded.LastFilePath, loaded.ShowOtherFloors));

            // Unreadable JSON does not throw. Load returns settings whose WindowX is negative.
            File.WriteAllText(path, "{ 壊れた");
            Assert.True(AppSettings.Load().WindowX < 0);
        }
        finally
        {
            if (before is null) File.Delete(path);
            else File.WriteAllText(path, before);
        }
    }
}
