/*
 * Opens the floor, zone, warning and elevation dialogs non-modally and drives them through their
 * buttons and grids. Find searches the control tree depth first. Type edits and commits the first
 * cell of a row. PressOk clicks OK while a 300 ms timer closes any other form, such as a refusal
 * box, then closes the dialog so the FormClosing write-back runs. The tests check that edits reach
 * the project only on a valid OK, that a warning row jumps to its member and goes away after
 * reload, and that the elevation view draws members or says the cut is empty.
 */
using System.Reflection;
using SteelHelper.App;
using SteelHelper.App.Dialogs;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.Tests;

[Collection("UI")]
public class WindowTests
{
    /// <summary>
    /// Children are visited in Controls order and each is searched before its next sibling, so the
    /// first match in that order wins. Null is returned when nothing matches.
    /// </summary>
    static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t && (match is null || match(t))) return t;
            if (Find(c, match) is { } inner) return inner;
        }
        return null!;
    }

    // 欄に打ち込んで確定する
    static void Type(DataGridView grid, int row, string text)
    {
        grid.CurrentCell = grid.Rows[row].Cells[0];
        // BeginEdit creates the EditingControl that receives the text. Marking the cell dirty
        // makes EndEdit commit that text as the cell's value.
        grid.BeginEdit(true);
        grid.EditingControl.Text = text;
        grid.NotifyCurrentCellDirty(true);
        grid.EndEdit();
    }

    static void Click(Form dialog, string text) => Find<Button>(dialog, b => b.Text == text).PerformClick();

    // ShowDialog の代わりに、開いて OK を押して閉じる（FormClosing で書き戻す道を通る）。断りの MessageBox は出たところで閉じる。
    static void PressOk(Form dialog)
    {
        if (!dialog.Visible) dialog.Show();
        using var closer = new System.Windows.Forms.Timer { Interval = 300 };
        // Every open form other than the dialog is closed, visible or not. This can happen only
        // while a modal loop started by the OK click pumps messages.
        closer.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != dialog).ToList()) f.Close(); };
        closer.Start();
        Click(dialog, "OK");
        // When OK was refused, the test expects the dialog to be still undisposed after this
        // Close.
        dialog.Close();
    }

    [Fact]
    public void FloorsAndZonesAreWrittenBackOnOk()
    {
        var project = new SteelProject();
        using (var floors = new FloorsDialog(project))
        {
            floors.Show();
            var grid = Find<DataGridView>(floors);
            Click(floors, "追加");                         // RF の上に 4F
            grid.CurrentCell = grid.Rows[2].Cells[0];
            Click(floors, "削除");                         // RF を消す
            Type(grid, 0, " ");
            PressOk(floors);                               // 空の階名は断る
            Assert.False(floors.IsDisposed);
            // The refused OK leaves the floors and the dirty flag unchanged; the added floor and
            // the deleted RF apply only on the later OK.
            Assert.Equal(["1F", "2F", "RF"], project.Model.OrderedFloors.Select(f => f.Name));
            Assert.False(project.Dirty);

            Type(grid, 0, "1階");
            PressOk(floors);
        }
        Assert.Equal(["1階", "2F", "4F"], project.Model.OrderedFloors.Select(f => f.Name));
        Assert.Equal(8500, project.Model.OrderedFloors[2].Level);
        // FloorById returns the same instance as the ordered list, so the lookups were rebuilt
        // after the write-back.
        Assert.Same(project.Model.OrderedFloors[2], project.Model.FloorById[project.Model.OrderedFloors[2].Id]);
        Assert.True(project.Dirty);

        using (var zones = new ZonesDialog(project))
        {
            zones.Show();
            var grid = Find<DataGridView>(zones);
            Click(zones, "追加");
            Click(zones, "追加");
            Type(grid, 0, "A工区");
            grid.CurrentCell = grid.Rows[1].Cells[0];
            Click(zones, "↑ 上へ");
            PressOk(zones);
        }
        // The first added zone was renamed, and the second kept its default name but was moved up,
        // so it now comes first.
        Assert.Equal(["2工区", "A工区"], project.Model.OrderedZones.Select(z => z.Name));
    }

    [Fact]
    public void WarningsListUnmarkedMemberAndJumpToIt()
    {
        var project = new SteelProject();
        var model = project.Model;
        var member = new Member
        {
            Name = "G-x", KindId = model.Kinds.First(k => k.Role == KindRole.Girder).Id, FloorId = model.Floors[1].Id,
            Shape = MemberShape.Line, RawPoints = [new Pt(0, 0), new Pt(6000, 0)],
        };
        project.AddMember(member);
        Guid? jumped = null;
        var refreshed = 0;
        // The dialog gets the recalculation to run, a callback that receives the id of the member
        // to jump to, and a callback counted on each reload.
        using var dialog = new WarningsDialog(project, project.Calculate, id => jumped = id, () => refreshed++);
        dialog.Show();
        var grid = Find<DataGridView>(dialog);
        var row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "符号の未割当");
        Assert.Contains("G-x", (string)row.Cells[1].Value);
        // OnCellDoubleClick is protected, so it is called by reflection to act as a double-click
        // on the message cell of that row.
        typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(grid, [new DataGridViewCellEventArgs(1, row.Index)]);
        Assert.Equal(member.Id, jumped);

        // 符号を当てて再読込すると消える
        var mark = new MemberMark { Name = "G1", KindId = member.KindId, SectionId = model.Sections[0].Id };
        model.Marks.Add(mark);
        // The new mark is added and the lookups are rebuilt before the member points to it, so the
        // recalculation on reload can resolve it.
        model.InvalidateLookups();
        member.MarkId = mark.Id;
        Click(dialog, "再読込");
        Assert.DoesNotContain(grid.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[0].Value == "符号の未割当");
        // The reload button called the refresh callback exactly once.
        Assert.Equal(1, refreshed);
    }

    [Fact]
    public void ElevationIsDrawnAndEmptyCutIsSaid()
    {
        var model = SteelModel.CreateDefault();
        Guid Kind(KindRole role) => model.Kinds.First(k => k.Role == role).Id;
        void Add(KindRole role, Floor floor, MemberShape shape, params Pt[] points) => model.Members.Add(new Member
        {
            Name = role.ToString(), KindId = Kind(role), FloorId = floor.Id, Shape = shape, Points = [.. points],
        });
        // Two columns at x 0 and 6000, each with its own X grid line, and a girder between them on
        // the next floor.
        foreach (var x in new[] { 0.0, 6000 })
        {
            Add(KindRole.Column, model.Floors[0], MemberShape.Point, new Pt(x, 0));
            model.Grids.Add(new Grid { Axis = GridAxis.X, Name = x == 0 ? "X1" : "X2", Coordinate = x });
        }
        Add(KindRole.Girder, model.Floors[1], MemberShape.Line, new Pt(0, 0), new Pt(6000, 0));
        var result = QuantityEngine.Calculate(model);
        var y = 0.0;
        var picked = 0;
        // The builder closure reads y each time it runs, so changing y and pressing the update
        // button cuts along the new line. The cut runs from x -1000 to 7000, past both columns.
        using var dialog = new ElevationDialog(t => ElevationBuilder.Build(model, result, new Pt(-1000, y), new Pt(7000, y), t),
            () => picked++, new AppSettings());
        dialog.Show();
        var canvas = Find<Panel>(dialog, p => p.GetType().Name == "DrawingPanel");
        Assert.True(canvas.Visible);
        using var bitmap = new Bitmap(canvas.Width, canvas.Height);
        canvas.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        // 柱（赤）と大梁（青）の色の点がある
        int Inked(Func<Color, bool> match) =>
            Enumerable.Range(0, bitmap.Width * bitmap.Height).Count(i => match(bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width)));
        // A pixel counts as red when its red channel beats green and blue by more than 60. Over
        // 100 such pixels shows the columns were drawn.
        Assert.True(Inked(c => c.R > c.G + 60 && c.R > c.B + 60) > 100);
        Assert.True(Inked(c => c.B > c.R + 60 && c.B > c.G + 30) > 100);

        // 部材から離れた線で切ると、描くものが無いと書く
        y = 20000;
        Click(dialog, "更新");
        // With nothing cut, the canvas hides and the label that holds the tolerance text reports
        // that there are no members.
        Assert.False(canvas.Visible);
        Assert.Contains("部材がありません", Find<Label>(dialog, l => l.Visible && l.Text.Contains("許容差")).Text);
        Click(dialog, "切る線を引き直す");
        // The re-pick button calls its callback once.
        Assert.Equal(1, picked);
    }
}
