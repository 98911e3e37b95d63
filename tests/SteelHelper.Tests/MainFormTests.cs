/*
 * Drives MainForm the way a user would, through toolbar buttons, menu items and simulated mouse
 * and key events on the canvas. Private fields and methods are reached by reflection to read the
 * project and controls. Project files are built in code and saved to the temp folder. Start shows
 * the form and pumps messages so it opens the file named in its constructor. Modal windows block
 * the test, so Answer queues replies that a WinForms timer gives from inside the modal message
 * loop. An empty queue afterwards proves every expected window appeared. The "UI" collection keeps
 * xUnit from running these tests in parallel with PdfPrintTests.
 */
using System.Reflection;
using SteelHelper.App;
using SteelHelper.App.Pdf;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.Tests;

/// <summary>メイン画面の仕事を、Program と同じく MainForm を作って画面の操作から通す。</summary>
[Collection("UI")]
public class MainFormTests
{
    /// <summary>
    /// Includes non-public instance members so private fields such as _project and protected
    /// handlers can be reached.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private static T Get<T>(MainForm f, string field) => Field<T>(f, field);

    /// <summary>
    /// A wrong field name makes GetField return null, and the null-forgiving call then throws, so a
    /// renamed field fails loudly.
    /// </summary>
    private static T Field<T>(object o, string field) => (T)o.GetType().GetField(field, Any)!.GetValue(o)!;

    private static SteelProject Project(MainForm f) => Get<SteelProject>(f, "_project");

    /// <summary>
    /// The method is matched by name and argument count. Single throws if two overloads share that
    /// count.
    /// </summary>
    private static object? Call(MainForm f, string name, params object?[] args) =>
        typeof(MainForm).GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(f, args);

    /// <summary>図面 1 枚（PdfPrintTests の 200×100pt の 2 ページ）と、柱・大梁の符号、工区 1 つの物件ファイル。</summary>
    private static string ProjectFile(bool withGirder)
    {
        var project = new SteelProject();
        var doc = new PdfDocumentSource(PdfPrintTests.TestPdf(), "図面", "図面.pdf");
        project.Drawings.Add(doc);
        var m = project.Model;
        MemberMark Mark(string name, KindRole role, SectionShape shape)
        {
            // Each mark takes the first section of the given shape with A ≥ 300.
            var mark = new MemberMark { Name = name, KindId = m.Kinds.First(k => k.Role == role).Id, SectionId = m.Sections.First(s => s.Shape == shape && s.A >= 300).Id };
            m.Marks.Add(mark);
            return mark;
        }
        Mark("C1", KindRole.Column, SectionShape.SquareTube);
        var g1 = Mark("G1", KindRole.Girder, SectionShape.H);
        m.Zones.Add(new Zone { Name = "A工区" });
        if (withGirder)
        {
            // 8000 mm over the 160 pt between (20, 50) and (180, 50) calibrates page 0 at 50 mm
            // per pt. The girder then lies on that same line.
            project.CalibrationOf(doc.Id, 0).RefX = new ReferenceDimension(new PointF(20, 50), new PointF(180, 50), 8000);
            project.AddMember(new Member { DrawingId = doc.Id, KindId = g1.KindId, MarkId = g1.Id, FloorId = m.Floors[0].Id, PageNumber = 0, RawPoints = [new Pt(20, 50), new Pt(180, 50)] });
        }
        // A random name keeps parallel or repeated runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), $"mainform-{Guid.NewGuid():N}.sthp");
        SteelProjectStore.Save(project, path);
        return path;
    }

    /// <summary>Program.Main と同じく作って出す（Shown で引数のファイルを開く）。</summary>
    private static MainForm Start(string? path = null)
    {
        var form = new MainForm(path);
        // DoEvents lets the Shown handler run, and so open the file, before the caller continues.
        form.Show();
        Application.DoEvents();
        return form;
    }

    private static void Close(MainForm f)
    {
        // Dirty is cleared first so the form sees no unsaved changes when closed.
        Project(f).Dirty = false;
        f.Close();
        f.Dispose();
    }

    /// <summary>次々に開くモーダルの窓（型名で見分ける。Mono の MessageBox も窓）に順に答える。</summary>
    private static Queue<(string Type, Action<Form> Act)> Answer(params (string Type, Action<Form> Act)[] steps)
    {
        var queue = new Queue<(string Type, Action<Form> Act)>(steps);
        // A WinForms timer ticks on the UI thread, including while ShowDialog is running its own
        // loop. That is how a reply reaches a modal window the test itself opened.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (queue.Count == 0) { timer.Stop(); return; }
            // Only the front step is tried. A later window that appears early waits until the
            // steps before it have run.
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(w => w.GetType().Name == queue.Peek().Type && w.Visible);
            if (form is null) return;
            // A step whose window never appears stays queued, and the timer keeps ticking. Callers
            // then find the queue non-empty.
            queue.Dequeue().Act(form);
        };
        timer.Start();
        return queue;
    }

    /// <summary>窓のボタンのうち、その結果を返すものを押す</summary>
    private static void Press(Form form, DialogResult result)
    {
        // This walks every nested control, not just direct children, because buttons often sit
        // inside panels.
        IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        if (All(form).OfType<Button>().FirstOrDefault(b => b.DialogResult == result && b.Enabled) is { } button) button.PerformClick();
        else form.DialogResult = result;
    }

    private static (string, Action<Form>) Ok(string type, Action<Form>? fill = null) =>
        (type, f => { fill?.Invoke(f); Press(f, DialogResult.OK); });

    /// <summary>
    /// The licence dialog is closed without a key, which counts as refusing it.
    /// </summary>
    private static readonly (string, Action<Form>) RefuseLicence = ("LicenseKeyDialog", f => f.Close());

    private static void Mouse(PdfCanvas c, string what, Point p, int clicks = 1) =>
        typeof(PdfCanvas).GetMethod("OnMouse" + what, Any)!.Invoke(c, [new MouseEventArgs(MouseButtons.Left, clicks, p.X, p.Y, 0)]);

    /// <summary>ページの点（pt）を画面でクリックする</summary>
    private static void Click(MainForm f, float x, float y)
    {
        var c = Get<PdfCanvas>(f, "_canvas");
        // Page points are converted to screen pixels through the canvas's current zoom and scroll,
        // then rounded.
        var p = Point.Round(c.PageToScreen(new PointF(x, y)));
        Mouse(c, "Down", p);
        Mouse(c, "Up", p);
        Application.DoEvents();
    }

    private static void Key(MainForm f, Keys key) =>
        typeof(PdfCanvas).GetMethod("OnKeyDown", Any)!.Invoke(Get<PdfCanvas>(f, "_canvas"), [new KeyEventArgs(key)]);

    private static void Tool(MainForm f, string text) =>
        Get<ToolStrip>(f, "_toolbar").Items.OfType<ToolStripButton>().First(b => b.Text == text).PerformClick();

    private static void Menu(MainForm f, string text)
    {
        IEnumerable<ToolStripMenuItem> All(ToolStripItemCollection items) =>
            items.OfType<ToolStripMenuItem>().SelectMany(i => All(i.DropDownItems).Prepend(i));
        // Menu items are searched through every dropdown level by their visible text. First throws
        // if no item has it.
        All(Get<MenuStrip>(f, "_menu").Items).First(i => i.Text == text).PerformClick();
    }

    [Fact]
    public void OpensTheProjectNamedOnTheCommandLineZoomsAndHidesTheImage()
    {
        var path = ProjectFile(withGirder: true);
        var f = Start(path);
        try
        {
            var canvas = Get<PdfCanvas>(f, "_canvas");
            Assert.Contains(Path.GetFileName(path), f.Text);
            Assert.Equal("図面", canvas.Document!.DisplayName);
            Assert.Equal(2, Get<ListView>(f, "_marks").Items.Count);
            var member = Assert.Single(Get<ListView>(f, "_members").Items.Cast<ListViewItem>());
            // The 160 pt girder at 50 mm/pt is 8000 mm, shown in metres in column 6.
            Assert.Equal("8.000", member.SubItems[6].Text);   // 160pt × 50mm/pt

            var fit = canvas.ZoomPercent;
            Menu(f, "拡大");
            // One zoom-in step multiplies the fit zoom by 1.25, and fit-to-page returns to the
            // same value.
            Assert.Equal(fit * 1.25, canvas.ZoomPercent, 3);
            Menu(f, "全体表示");
            Assert.Equal(fit, canvas.ZoomPercent, 3);

            Menu(f, "図面を隠す（部材だけ表示）");
            Assert.False((bool)typeof(PdfCanvas).GetField("_showImage", Any)!.GetValue(canvas)!);
            Assert.True(Get<ToolStripStatusLabel>(f, "_statusNoImage").Visible);
        }
        finally { Close(f); }
    }

    [Fact]
    public void CalibratesPicksColumnsAndAGirderSplitAtThemThenEditsTheMembers()
    {
        var f = Start(ProjectFile(withGirder: false));
        try
        {
            var project = Project(f);
            // 基準寸法: 2 点と実寸
            var answers = Answer(Ok("ReferenceDimensionDialog", d => Field<TextBox>(d, "_mmBox").Text = "8000"));
            Tool(f, "基準寸法");
            Click(f, 20, 50);
            Click(f, 180, 50);
            Assert.Empty(answers);
            var calibration = project.CalibrationOf(project.Drawings[0].Id, 0);
            Assert.Equal(8000, calibration.RefX!.ActualMm);

            // 柱 3 本、Esc で選択に戻る
            Tool(f, "柱");
            // Clicks at 20, 100 and 180 pt place columns at 0, 4000 and 8000 mm.
            foreach (var x in new[] { 20f, 100f, 180f }) Click(f, x, 50);
            Key(f, Keys.Escape);
            Assert.Equal(3, project.Model.Members.Count);

            // 大梁 1 本を柱の芯から芯へ引いて Enter で終えると、中の柱で 2 本に分かれる
            Tool(f, "大梁");
            Click(f, 20, 50);
            Click(f, 180, 50);
            Key(f, Keys.Enter);
            Key(f, Keys.Escape);
            var girders = project.Model.Members.Where(m => project.Model.RoleOf(m) == KindRole.Girder).ToList();
            // The girder drawn from 20 to 180 pt is split at the column at 100 pt. That leaves 3
            // columns + 2 girders = 5 rows.
            Assert.Equal(2, girders.Count);
            Assert.Equal(100, girders[0].RawPoints[1].X, 1);
            Assert.Equal(5, Get<ListView>(f, "_members").Items.Count);

            // 継手: 大梁を 1 本選んで柱の近くを指すと、柱からブラケット長だけ離れた所に手動の継手が付く
            Click(f, 60, 50);
            Tool(f, "継手");
            Click(f, 30, 50);
            Key(f, Keys.Escape);
            var splice = Assert.Single(project.Model.Attachments, a => a.Manual);
            Assert.Equal((girders[0].Id, AttachmentKind.Splice), (splice.SourceMemberId, splice.Kind));
            // The first girder is 80 pt × 50 = 4000 mm, so the expected Position is 50 mm / 4000 =
            // 0.0125 from its start.
            Assert.Equal(50.0 / 4000, splice.Position, 6);

            // クリックで選んで Delete、確かめて消す
            answers = Answer(Ok("MessageBoxForm"));
            Click(f, 60, 50);
            Key(f, Keys.Delete);
            Assert.Empty(answers);
            Assert.Equal(4, project.Model.Members.Count);
            Assert.DoesNotContain(project.Model.Members, m => m.Id == girders[0].Id);

            // 1F の部材を 2F へ複製する
            var floors = project.Model.OrderedFloors;
            answers = Answer(
                Ok("CopyFloorDialog", d => Field<CheckedListBox>(d, "_to").SetItemChecked(0, true)),
                Ok("MessageBoxForm"));
            Menu(f, "階の部材を複製...");
            Assert.Empty(answers);
            Assert.Equal(4, project.Model.Members.Count(m => m.FloorId == floors[1].Id));
            // 一覧をいまの階だけにすると、状態欄が一覧の件数を添える
            Menu(f, "部材一覧をいまの階だけにする");
            // 4 members on 1F plus 4 copies gives 8, of which the filtered list shows 4. The
            // second toggle below turns the filter off again.
            Assert.Contains("部材 8 件（一覧 4 件）", Get<ToolStripStatusLabel>(f, "_statusTotal").Text);
            Menu(f, "部材一覧をいまの階だけにする");

            // すべて選んで工区を当てる
            Menu(f, "すべて選択");
            Get<ToolStripMenuItem>(f, "_zoneMenu").DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "A工区").PerformClick();
            var zone = project.Model.Zones[0];
            Assert.All(project.Model.Members.Where(m => m.FloorId == floors[0].Id), m => Assert.Equal(zone.Id, m.ZoneId));
        }
        finally { Close(f); }
    }

    [Fact]
    public void FreeEditionRefusesASecondDrawingTheSecondPageAndCopyingFormulas()
    {
        var pdf = Path.Combine(Path.GetTempPath(), $"mainform-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(pdf, PdfPrintTests.TestPdf());
        var f = Start();
        try
        {
            Call(f, "AddPdf", pdf);
            // One licence refusal each for the second drawing, the page turn and the formula copy.
            // The first AddPdf above needs none.
            var answers = Answer(RefuseLicence, RefuseLicence, RefuseLicence);
            Call(f, "AddPdf", pdf);
            Assert.Single(Project(f).Drawings);

            Get<ToolStripButton>(f, "_nextPage").PerformClick();
            // Page 0 stays current because the free edition refuses the second page.
            Assert.Equal(0, Get<PdfCanvas>(f, "_canvas").PageIndex);

            Menu(f, "集計を積算ヘルパーへコピー（t）");
            Assert.Empty(answers);
        }
        finally { Close(f); }
    }

    [Fact]
    public void HelpOpensTheSampleFromTheDocumentsFolderAndAsksTheSecondTime()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "建築鉄骨ヘルパー");
        var target = Path.Combine(folder, "サンプル.sthp");
        // An existing sample in the user's Documents folder is kept and removed, so the first open
        // counts as the first time. The finally block restores it.
        var kept = File.Exists(target) ? File.ReadAllBytes(target) : null;
        if (kept is not null) File.Delete(target);
        var f = Start();
        try
        {
            Menu(f, "サンプル物件を開く");
            var project = Project(f);
            Assert.Equal(target, project.FilePath);
            Assert.True(File.Exists(Path.Combine(folder, "サンプル構造図.pdf")));
            Assert.NotEmpty(project.Model.Members);
            Assert.True(Get<CalcResult>(f, "_result").TotalDesignWeight > 0);

            // 二度目は聞く。「はい」で最初の状態に戻して開き直す
            File.WriteAllBytes(target, []);
            var answers = Answer(("MessageBoxForm", m => Press(m, DialogResult.Yes)));
            Menu(f, "サンプル物件を開く");
            Assert.Empty(answers);
            Assert.NotSame(project, Project(f));
            Assert.Equal(project.Model.Members.Count, Project(f).Model.Members.Count);
        }
        finally
        {
            Close(f);
            if (kept is not null) File.WriteAllBytes(target, kept);
        }
    }
}
