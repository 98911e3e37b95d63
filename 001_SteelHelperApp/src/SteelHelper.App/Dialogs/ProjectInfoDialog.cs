/*
 * Lets the user edit the project's cover-sheet details (name, site, author, creation date and
 * memo) in a modal form. The constructor copies the current values of project.Info into the
 * controls. The closing handler writes them back only when the form closes with OK, so Cancel
 * leaves the project untouched.
 */
using SteelHelper.App.Project;

namespace SteelHelper.App.Dialogs;

/// <summary>
/// 物件情報（名称・工事場所・作成者・作成日・メモ）。
/// 帳票の表紙に刷る。メモは複数行。
/// </summary>
public sealed class ProjectInfoDialog : DpiAwareForm
{
    private readonly SteelProject _project;
    private readonly TextBox _name;
    private readonly TextBox _site;
    private readonly TextBox _author;
    private readonly DateTimePicker _created;
    private readonly TextBox _memo;

    public ProjectInfoDialog(SteelProject project)
    {
        _project = project;
        _name = new TextBox { Width = 340 };
        _site = new TextBox { Width = 340 };
        _author = new TextBox { Width = 340 };
        _created = new DateTimePicker
        {
            Width = 180,
            Format = DateTimePickerFormat.Short
        };
        _memo = new TextBox
        {
            Width = 340,
            Multiline = true,
            Height = 90,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true
        };

        DialogStyle.Apply(this, "物件情報");
        _name.Text = project.Info.Name;
        _site.Text = project.Info.Site;
        _author.Text = project.Info.Author;
        // A Created value equal to default(DateTime) counts as never set, so the picker shows
        // today instead of year 1.
        _created.Value = project.Info.Created == default ? DateTime.Today : project.Info.Created;
        _memo.Text = project.Info.Memo;

        var rows = new FormRows(14, 12);
        rows.Add("物件名", _name);
        rows.Add("工事場所", _site);
        rows.Add("作成者", _author);
        rows.Add("作成日", _created);
        rows.Add("メモ", _memo);
        rows.AddNote("ここに入れた内容は帳票の表紙に出ます。空欄のままでも使えます。");
        Controls.Add(rows.Panel);

        DialogStyle.AddOkCancel(this);

        FormClosing += (_, _) =>
        {
            // Any result other than OK, including the window's close box, keeps every edit out of
            // the project.
            if (DialogResult != DialogResult.OK) return;
            // Name, site and author are trimmed, so text that is only spaces is stored as an empty
            // string.
            project.Info.Name = _name.Text.Trim();
            project.Info.Site = _site.Text.Trim();
            project.Info.Author = _author.Text.Trim();
            // Only the date part is kept, with the time of day dropped.
            project.Info.Created = _created.Value.Date;
            // The memo is stored untrimmed, so its line breaks and leading spaces survive.
            project.Info.Memo = _memo.Text;
            // Set on every OK, even when nothing was changed.
            project.Dirty = true;
        };
    }
}
