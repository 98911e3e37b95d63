/*
 * Builds a fixed-size dialog for duplicating members from one floor to others. The user picks one
 * source floor, any number of other target floors, which of the source floor's members to copy,
 * and optionally a drawing page to re-plot them onto. Changing the source refills both the target
 * list and the member list. Every change to checks, page or the replace box rewrites a preview
 * label that describes the result. On load and on show, the window is sized to fit the longest
 * possible preview. Closing with OK runs Check, and the caller then reads Source, Targets,
 * Members, Replace, TargetPage and TargetPageAligned.
 */
using System.Windows.Forms;
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>コピー元の階・コピー先の階・複製する部材を選ぶ窓。</summary>
public sealed class CopyFloorDialog : DpiAwareForm
{
    private readonly SteelProject _project;
    /// <summary>
    /// Ids that were selected when the dialog opened. They are copied into a set so that the member
    /// list can test membership quickly.
    /// </summary>
    private readonly HashSet<Guid> _selected;
    private readonly ComboBox _from;
    private readonly CheckedListBox _to;
    private readonly CheckedListBox _members;
    private readonly ComboBox _page;
    private readonly CheckBox _replace;
    private readonly Label _preview;

    /// <summary>
    /// First item of the page combo. Choosing it makes TargetPage null and TargetPageAligned true.
    /// </summary>
    private const string SamePage = "元のページのまま";

    /// <summary>複製するページのコンボの横幅の上限。96dpi。96dpi 固定では、150% の画面で実際より狭くなってしまう。</summary>
    private const int PageComboMaxWidth = 560;

    public CopyFloorDialog(SteelProject project, Floor? current,
        IReadOnlyCollection<Guid> selected, (Guid DrawingId, int Page)? currentPage = null)
    {
        _project = project;
        _from = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        _to = new CheckedListBox { Width = 220, Height = 96, CheckOnClick = true, IntegralHeight = false };
        _members = new CheckedListBox { Width = 380, Height = 170, CheckOnClick = true, IntegralHeight = false };
        _page = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        _replace = new CheckBox { Text = "コピー先の階にある部材を先に削除する", AutoSize = true };
        _preview = new Label { AutoSize = true, ForeColor = Color.FromArgb(0, 96, 210),
            MaximumSize = new Size(520, 0) };
        // Copied here, before FillMembers runs at the end of the constructor, because that method
        // reads it.
        _selected = new HashSet<Guid>(selected);
        DialogStyle.Apply(this, "階の部材を複製", resizable: false);

        var floors = project.Model.OrderedFloors;
        foreach (var floor in floors) _from.Items.Add(floor);
        // If current is null or is not one of the ordered floors, the first floor is chosen
        // instead. With no floors at all, nothing is selected and Source stays null.
        _from.SelectedItem = current is not null && floors.Any(f => f.Id == current.Id)
            ? floors.First(f => f.Id == current.Id)
            : floors.FirstOrDefault();

        _page.Items.Add(SamePage);
        foreach (var source in project.Drawings)
            for (var page = 0; page < source.PageCount; page++)
            {
                var calibration = project.CalibrationOf(source.Id, page);
                // The pattern only matches when currentPage has a value, so a null currentPage
                // never marks any page as current.
                var isCurrent = currentPage is var (drawing, p) && drawing == source.Id && p == page;
                // A page counts as usable only when it is both calibrated and aligned. The same
                // test adds the not-aligned suffix to the label and sets PageChoice.Aligned.
                _page.Items.Add(new PageChoice(source.Id, page,
                    $"{source.DisplayName}　{page + 1} / {source.PageCount}"
                    + (isCurrent ? "　★ いま表示中のページ" : "")
                    + (calibration.IsCalibrated && calibration.IsAligned ? "" : "（位置合わせ未）"),
                    calibration.IsCalibrated && calibration.IsAligned));
            }
        // Defaults to SamePage, so nothing is re-plotted unless the user picks a page.
        _page.SelectedIndex = 0;

        var rows = new FormRows(14, 12);
        rows.Add("コピー元の階", _from);
        rows.Add("コピー先の階", _to);

        var all = new Button { Text = "すべて", Width = 80 };
        all.Click += (_, _) => CheckAll(true);
        var none = new Button { Text = "解除", Width = 80 };
        none.Click += (_, _) => CheckAll(false);
        // 「選択中のものだけ」は、選んで開かれたときだけ出す。
        var selecting = new Button { Text = "選択中のものだけ", Width = 140 };
        selecting.Click += (_, _) => CheckSelected();
        var quick = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        quick.Controls.Add(all);
        quick.Controls.Add(none);
        // The button is left out when nothing was selected, since it would uncheck every member.
        if (_selected.Count > 0) quick.Controls.Add(selecting);
        rows.Add("複製する部材", _members);
        rows.Add("", quick);
        rows.AddNote("チェックしたものだけを複製します。図面や一覧で部材を選んでからこの窓を開くと、その部材だけにチェックが付きます（選んでいなければすべてに付きます）。");
        rows.Add("コピー先の図面ページ", _page);
        rows.AddNote("いま図面に出しているページには ★ が付いています。");
        rows.AddHeading("複製のしかた");
        rows.AddSpan(_replace);
        rows.AddNote("仕口・継手・柱脚は行き先の取り合いから作り直されます。手で直した付帯部材は複製しません。");
        // 長い文言は折り返す。折り返して高さが伸びた分は、下の確定欄が追い出して縦に伸ばす。
        rows.AddSpan(_preview);

        var host = rows.InScrollPanel();
        Controls.Add(host);
        DialogStyle.AddOkCancel(this);
        AutoSize = false;
        ClientSize = new Size(620, 480);

        Load += (_, _) =>
        {
            // The 96 dpi width cap is scaled here at Load, so it follows the window's real dpi.
            DialogStyle.FitToItems(_page, extra: 34, maxWidth: Dpi.Scale(PageComboMaxWidth, this));
            DialogStyle.ShowFullTextOnHover(_page);
            FitToContent();
        };
        Shown += (_, _) => FitToContent();
        Dpi.FitToWorkingArea(this);

        _from.SelectedIndexChanged += (_, _) => { FillTargets(); FillMembers(); };
        _page.SelectedIndexChanged += (_, _) => UpdatePreview();
        // チェックは ItemCheck のたびに直す。SelectedIndexChanged では、
        // スペースキーやチェック欄のクリックで変わらない。
        // 窓がまだ無いうち（項目を足しながらチェックを付けたとき）は、足し終えたあとの UpdatePreview に任せる。
        _to.ItemCheck += (_, _) => { if (IsHandleCreated) BeginInvoke(UpdatePreview); };
        _members.ItemCheck += (_, _) => { if (IsHandleCreated) BeginInvoke(UpdatePreview); };
        _replace.CheckedChanged += (_, _) => UpdatePreview();
        // Called after every handler is attached, so the preview is filled from the initial state.
        FillTargets();
        FillMembers();

        FormClosing += (_, e) =>
        {
            if (DialogResult != DialogResult.OK) return;
            // Cancelling the close keeps the dialog open after a warning. Cancel and the close box
            // skip validation.
            if (!Check()) e.Cancel = true;
        };

        // いちばん長い確定文言で幅と高さを合わせ、スクロールが出なければスクロールバー分の幅を戻す。
        void FitToContent()
        {
            var text = _preview.Text;
            // Temporarily shows the longest text so that the size fits any later preview. The real
            // text is restored at the end.
            _preview.Text = LongestPreview();
            FitWidth(SystemInformation.VerticalScrollBarWidth);
            FitHeight();
            // If the longest text still fits without a vertical scroll, the scrollbar allowance
            // added above is dropped by fitting the width again with no extra.
            if (host.DisplayRectangle.Height <= host.ClientSize.Height) FitWidth(0);
            _preview.Text = text;
        }

        void FitWidth(int extra)
        {
            PerformLayout();
            var width = rows.Panel.PreferredSize.Width + rows.Panel.Margin.Horizontal + extra;
            // The width is held between 480 and 960 at 96 dpi, each scaled for the window.
            ClientSize = new Size(Math.Clamp(width, Dpi.Scale(480, this), Dpi.Scale(960, this)), ClientSize.Height);
        }

        void FitHeight()
        {
            var maxHeight = Dpi.Scale(1000, this);
            // Up to four passes, because a taller window can change the layout and leave new
            // overflow. For example, with a height of 480 and an overflow of 120, the height
            // becomes 600, and the loop checks again.
            for (var i = 0; i < 4; i++)
            {
                PerformLayout();
                var overflow = host.DisplayRectangle.Height - host.ClientSize.Height;
                if (overflow <= 0) break;
                var height = Math.Min(ClientSize.Height + overflow, maxHeight);
                // Stops when the 1000 (scaled) cap is already reached and the height can no longer
                // grow.
                if (height == ClientSize.Height) break;
                ClientSize = new Size(ClientSize.Width, height);
            }
            Dpi.FitToWorkingArea(this);
        }
    }

    public Floor? Source => _from.SelectedItem as Floor;
    /// <summary>
    /// Built fresh from the checked items on each read.
    /// </summary>
    public List<Floor> Targets => _to.CheckedItems.Cast<Floor>().ToList();
    public List<Guid> Members => _members.CheckedItems.Cast<MemberChoice>().Select(c => c.Id).ToList();
    public bool Replace => _replace.Checked;

    /// <summary>コピー先の PDF ページ。<see cref="SamePage"/> のときは null。</summary>
    public (Guid DrawingId, int Page)? TargetPage =>
        _page.SelectedItem is PageChoice choice ? (choice.DrawingId, choice.Page) : null;

    /// <summary>選んだコピー先ページに位置合わせがあるか。<see cref="SamePage"/> は元の向きのままなので true。</summary>
    public bool TargetPageAligned =>
        _page.SelectedItem is not PageChoice choice || choice.Aligned;

    private sealed record MemberChoice(Guid Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>コピー先の PDF ページ。</summary>
    private sealed record PageChoice(Guid DrawingId, int Page, string Label, bool Aligned)
    {
        public override string ToString() => Label;
    }

    /// <summary>コピー先の階を、コピー元の階を除いて並べ直す。</summary>
    private void FillTargets()
    {
        _to.Items.Clear();
        foreach (var floor in _project.Model.OrderedFloors)
            if (Source is null || floor.Id != Source.Id) _to.Items.Add(floor);
        UpdatePreview();
    }

    private void FillMembers()
    {
        _members.Items.Clear();
        if (Source is not { } source) { UpdatePreview(); return; }
        var model = _project.Model;
        // The list is scoped to the opening selection only when at least one selected member lies
        // on this source floor. If every selected id belongs to other floors, all members are
        // checked.
        var scoped = _selected.Count > 0 && model.Members.Any(m => m.FloorId == source.Id && _selected.Contains(m.Id));
        foreach (var member in model.Members
                     .Where(m => m.FloorId == source.Id)
                     .OrderBy(m => m.Order))
        {
            var kind = model.KindById.TryGetValue(member.KindId, out var k) ? k.Name : "";
            var section = model.SectionOf(member)?.Name ?? "";
            // Each item is added already checked. When kind or section is empty, the trailing
            // full-width separators are trimmed from the label.
            _members.Items.Add(new MemberChoice(member.Id, $"{member.Name}　{kind}　{section}".TrimEnd('　')),
                !scoped || _selected.Contains(member.Id));
        }
        UpdatePreview();
    }

    private void CheckAll(bool value)
    {
        for (var i = 0; i < _members.Items.Count; i++) _members.SetItemChecked(i, value);
        UpdatePreview();
    }

    private void CheckSelected()
    {
        for (var i = 0; i < _members.Items.Count; i++)
            _members.SetItemChecked(i, _members.Items[i] is MemberChoice c && _selected.Contains(c.Id));
        UpdatePreview();
    }

    /// <summary>いちばん長くなる確定文言。折り返した高さを見るのに使う。</summary>
    private string LongestPreview()
    {
        // Takes the worst case for size: every floor other than the source and every listed
        // member, whatever is checked now.
        var targets = _project.Model.OrderedFloors.Where(f => Source is null || f.Id != Source.Id).ToList();
        var source = Source;
        if (source is null || targets.Count == 0 || _members.Items.Count == 0) return "";
        var n = _members.Items.Count;
        var existing = _project.Model.Members.Count(m => targets.Any(f => f.Id == m.FloorId));
        // Uses the longest page label, because the chosen page's text appears in the preview.
        var page = _page.Items.OfType<PageChoice>().Select(p => p.Label).OrderByDescending(l => l.Length).FirstOrDefault();
        var text = $"{source.Name} の {n} 件を {string.Join("・", targets.Select(f => f.Name))} へ複製します"
            + $"（合計 {n * targets.Count} 件）。"
            + (page is null ? "" : Environment.NewLine + $"図面は「{page}」へ引き直します。");
        var note = $"コピー先にはすでに {existing} 件あります（残したまま足します）。";
        return text + Environment.NewLine + note;
    }

    /// <summary>何が起きるかを、確定ボタンの手前に出す。</summary>
    private void UpdatePreview()
    {
        // The cases are tried in order: no source, no members on the source, none checked, no
        // targets, then the full summary.
        if (Source is not { } source) { _preview.Text = ""; return; }
        var count = _members.CheckedItems.Count;
        var targets = Targets;
        if (_members.Items.Count == 0)
        {
            _preview.Text = source.Name + " には部材がありません。";
            return;
        }
        if (count == 0)
        {
            _preview.Text = "複製する部材にチェックを付けてください。";
            return;
        }
        if (targets.Count == 0)
        {
            _preview.Text = $"{source.Name} の {count} 件を複製します。コピー先を選んでください。";
            return;
        }
        var existing = _project.Model.Members.Count(m => targets.Any(f => f.Id == m.FloorId));
        // The total is the checked count times the number of targets. For example, 5 members to 3
        // floors gives 15.
        _preview.Text = $"{source.Name} の {count} 件を {string.Join("・", targets.Select(f => f.Name))} へ複製します"
                        + $"（合計 {count * targets.Count} 件）。"
                        + (_page.SelectedItem is PageChoice page
                            ? Environment.NewLine + $"図面は「{page.Label}」へ引き直します。" : "")
                        + (existing > 0
                            ? Environment.NewLine + (Replace
                                ? $"コピー先にある {existing} 件は削除されます。"
                                : $"コピー先にはすでに {existing} 件あります（残したまま足します）。")
                            : "");
    }

    private bool Check()
    {
        if (Source is null || Targets.Count == 0)
        {
            MessageBox.Show(this, "コピー元とコピー先の階を選んでください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (Members.Count == 0)
        {
            MessageBox.Show(this, _members.Items.Count == 0
                    ? Source.Name + " には複製する部材がありません。"
                    : "複製する部材にチェックを付けてください。",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Blocks OK when a page that is not aligned is chosen. SamePage always passes this check.
        if (!TargetPageAligned)
        {
            MessageBox.Show(this,
                "行き先のページに位置合わせがありません。"
                + Environment.NewLine + "そのページを開いて、基準寸法を設定し、「建物の原点を図面で指定」か通り芯の登録で位置合わせをしてください。"
                + Environment.NewLine + "（位置合わせが無いと、建物のどこに当たるページなのかが決まらないため、打点を引き直せません）",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }
}
