/*
 * Edits the attributes of one or more members in a four-tab dialog and writes the changes back
 * when OK is pressed. The constructor fills each drop-down from the project model and seeds every
 * field from the selected members. A field shows a value only when all members share it; otherwise
 * it is blank or set to the keep choice. On close with OK, Commit first parses every numeric field
 * and then applies only the fields the user set to each member. If any check fails, the close is
 * cancelled and no member is changed.
 */
using SteelHelper.App.Project;
using SteelHelper.Quantity;

namespace SteelHelper.App.Dialogs;

/// <summary>
/// 部材の調書属性を編集する。複数選択のときは一括で変更する操作で、「変更しない」を選べば元から持つ値を
/// 残す（1 件ずつ開き直して付け替えなくてよい）。
/// </summary>
public sealed class MemberDialog : DpiAwareForm
{
    /// <summary>
    /// The model supplies the drop-down lists and the id lookups, and receives the Dirty flag after
    /// a successful commit.
    /// </summary>
    private readonly SteelProject _project;
    /// <summary>
    /// A list copied from the one passed in; the constructor reads element 0, so at least one
    /// member is required.
    /// </summary>
    private readonly List<Member> _members;
    /// <summary>
    /// Decides whether each drop-down gets a leading Keep entry, whether the name field is enabled,
    /// and whether a blank field clears or keeps a value.
    /// </summary>
    private readonly bool _multiple;

    /// <summary>
    /// These three strings are compared as plain text against the selected item in Commit, so a
    /// model item with one of these names would be read as the sentinel.
    /// </summary>
    private const string Keep = "（変更しない）";
    private const string NoZone = "（工区なし）";
    private const string Inherit = "（符号に従う）";

    /// <summary>
    /// Only enabled and shown for a single member; Commit trims it and requires it to be non-empty.
    /// </summary>
    private readonly TextBox _name = new() { Width = 220 };
    private readonly ComboBox _mark = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _floor = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _zone = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _section = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _grade = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly TextBox _count = new() { Width = 90 };
    private readonly TextBox _top = new() { Width = 90 };
    private readonly TextBox _bottom = new() { Width = 90 };
    private readonly TextBox _level = new() { Width = 90 };
    private readonly TextBox _rotation = new() { Width = 90 };
    private readonly ComboBox _brace = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly TextBox _pitchAngle = new() { Width = 90 };
    private readonly TextBox _pitch = new() { Width = 90 };
    private readonly TextBox _pitchSpan = new() { Width = 90 };
    private readonly TextBox _lengthOverride = new() { Width = 90 };
    private readonly TextBox _directWeight = new() { Width = 90 };
    private readonly TextBox _directPaint = new() { Width = 90 };
    private readonly ComboBox _painted = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _fireproof = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly TextBox _adjust = new() { Width = 90 };
    private readonly TextBox _adjustMemo = new() { Width = 260 };
    private readonly TextBox _memo = new() { Width = 260 };

    /// <summary>
    /// Each drop-down must be filled before Select runs, because Select looks up the index of the
    /// display text among the items already added.
    /// </summary>
    public MemberDialog(SteelProject project, IReadOnlyList<Member> members)
    {
        _project = project;
        _members = members.ToList();
        _multiple = members.Count > 1;

        DialogStyle.Apply(this, _multiple ? $"部材の編集（{members.Count} 件）" : "部材の編集", false);
        var model = project.Model;
        // For a multiple selection, the first member is only a sample: its value is shown only
        // where Same finds that every member agrees.
        var first = _members[0];

        FillCombo(_mark, model.Marks.Select(m => m.Name), _multiple);
        FillCombo(_kind, model.Kinds.OrderBy(k => k.Order).Select(k => k.Name), _multiple);
        FillCombo(_floor, model.OrderedFloors.Select(f => f.Name), _multiple);
        // For zones, Keep goes before NoZone, so Select's fallback index 0 means Keep in multiple
        // mode and NoZone in single mode.
        if (_multiple)
        {
            _zone.Items.Add(Keep);
        }

        _zone.Items.Add(NoZone);
        foreach (var zone in model.OrderedZones)
        {
            _zone.Items.Add(zone.Name);
        }

        _section.Items.Add(_multiple ? Keep : Inherit);
        foreach (var name in MarksDialog.SectionNames(model))
        {
            _section.Items.Add(name);
        }

        _grade.Items.Add(_multiple ? Keep : Inherit);
        foreach (var grade in model.Grades)
        {
            _grade.Items.Add(grade.Name);
        }

        // In single mode the brace list has no neutral entry, so a brace value with no matching
        // text leaves the selection at -1 and Commit leaves the member's brace alone.
        _brace.Items.AddRange(_multiple
            ? [Keep, "片流し", "たすき掛け（2 本）", "水平ブレース"]
            : ["片流し", "たすき掛け（2 本）", "水平ブレース"]);
        _painted.Items.AddRange(_multiple
            ? [Keep, Inherit, "する", "しない"]
            : [Inherit, "する", "しない"]);
        _fireproof.Items.AddRange(_multiple
            ? [Keep, Inherit, "不要", "吹付ロックウール", "耐火板"]
            : [Inherit, "不要", "吹付ロックウール", "耐火板"]);

        // 既定値は先頭の 1 件。複数で揃っていればその値、揃っていなければ空欄（= 変更しない）にする。
        _name.Text = _multiple ? "" : first.Name;
        _name.Enabled = !_multiple;
        // A shared id that no longer resolves gives a null name, and Select then falls back to
        // Keep for several members or to no selection for one.
        Select(_mark, Same(m => m.MarkId) ? MarkName(first.MarkId) : null);
        Select(_kind, Same(m => m.KindId) ? KindName(first.KindId) : null);
        Select(_floor, Same(m => m.FloorId) ? FloorName(first.FloorId) : null);
        // When all members share a null zone, ZoneName returns null and the ?? turns it into
        // NoZone, so the dialog shows "no zone" instead of falling back.
        Select(_zone, Same(m => m.ZoneId) ? ZoneName(first.ZoneId) ?? NoZone : null);
        Select(_section, Same(m => m.SectionOverrideId) ? SectionName(first.SectionOverrideId) ?? Inherit : null);
        Select(_grade, Same(m => m.GradeOverrideId) ? GradeName(first.GradeOverrideId) ?? Inherit : null);
        Select(_brace, Same(m => m.Brace) ? BraceName(first.Brace) : null);
        // Unlike the Set fields, the pitch angle is nullable, so a shared null also shows as
        // blank.
        _pitchAngle.Text = Same(m => m.PitchAngle) && first.PitchAngle is double angle
            ? angle.ToString("0.###") : "";
        // The nested conditional maps a shared null to Inherit, true to "する" and false to "しない";
        // if the members differ, null sends Select to its fallback.
        Select(_painted, Same(m => m.Painted) ? first.Painted is null ? Inherit : first.Painted.Value ? "する" : "しない" : null);
        Select(_fireproof, Same(m => m.Fireproof) ? first.Fireproof is null ? Inherit : FireproofName(first.Fireproof.Value) : null);
        // Set formats with "0.###": a shared count of 2 shows "2", and an extension of 12.34567
        // shows "12.346".
        Set(_count, Same(m => m.Count), first.Count);
        Set(_top, Same(m => m.TopExtension), first.TopExtension);
        Set(_bottom, Same(m => m.BottomExtension), first.BottomExtension);
        Set(_level, Same(m => m.LevelOffset), first.LevelOffset);
        Set(_rotation, Same(m => m.Rotation), first.Rotation);
        Set(_pitch, Same(m => m.Pitch), first.Pitch);
        Set(_pitchSpan, Same(m => m.PitchSpan), first.PitchSpan);
        Set(_lengthOverride, Same(m => m.LengthOverride), first.LengthOverride);
        Set(_directWeight, Same(m => m.DirectWeight), first.DirectWeight);
        Set(_directPaint, Same(m => m.DirectPaintArea), first.DirectPaintArea);
        Set(_adjust, Same(m => m.WeightAdjust), first.WeightAdjust);
        _adjustMemo.Text = Same(m => m.AdjustMemo) ? first.AdjustMemo : "";
        _memo.Text = Same(m => m.Memo) ? first.Memo : "";

        var basic = new FormRows(14, 12);
        // The name row is left out for several members, because Commit never renames a multiple
        // selection.
        if (!_multiple)
        {
            basic.Add("名称", _name);
        }
        basic.Add("符号", _mark);
        basic.Add("部位種別", _kind);
        basic.Add("階", _floor);
        basic.Add("工区", _zone);
        basic.Add("本数 N", _count);
        basic.AddNote("本数 N が 2 以上の部材は、節点判定と付帯部材の自動生成の対象外になります（実際の位置が 1 か所に定まらないため）。");
        basic.Add("メモ", _memo);

        var finish = new FormRows(14, 12);
        finish.AddNote("符号と違うときだけ入れてください。空（符号に従う）のままなら、符号リストを直すだけで全部材に反映されます。");
        finish.Add("断面の上書き", _section);
        finish.Add("材質の上書き", _grade);
        finish.Add("塗装", _painted);
        finish.Add("耐火被覆", _fireproof);

        var shape = new FormRows(14, 12);
        shape.AddHeading("柱");
        shape.Add("上端の伸縮 mm", _top);
        shape.Add("下端の伸縮 mm", _bottom);
        shape.Add("断面の向き 度", _rotation);
        shape.AddHeading("梁");
        shape.Add("レベル mm（天端）", _level);
        shape.AddHeading("ブレース・母屋");
        shape.Add("ブレースの形式", _brace);
        shape.Add("ピッチ mm（母屋・根太）", _pitch);
        shape.Add("割り付け範囲 mm", _pitchSpan);
        shape.Add("割り付けの向き 度", _pitchAngle);
        shape.AddNote("母屋・根太は 1 本打つと、ピッチのぶんだけ図面にも並べて描きます。" + Environment.NewLine
            + "向きは図面で 3〜4 点目に指した方向です（建物座標の X 軸から反時計回りの角度）。" + Environment.NewLine
            + "空にすると、打った線に直角へ並べます。");
        shape.AddHeading("共通");
        shape.Add("長さの上書き mm", _lengthOverride);

        var direct = new FormRows(14, 12);
        direct.AddHeading("直接入力（形状を持たない部材）");
        direct.Add("重量 kg", _directWeight);
        direct.Add("塗装面積 m2", _directPaint);
        direct.AddHeading("重量の手動増減（§11.4）");
        direct.Add("増減 kg", _adjust);
        direct.Add("理由", _adjustMemo);
        direct.AddNote("マイナスも受けます。本数 N は掛けません。");

        // Each FormRows group is wrapped by Page into a scrolling tab, so long forms still fit the
        // minimum size.
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(Page("基本", basic));
        tabs.TabPages.Add(Page("断面・仕上げ", finish));
        tabs.TabPages.Add(Page("形状", shape));
        tabs.TabPages.Add(Page("直接入力・増減", direct));

        // ダイアログは縦長の方が編集しやすい。サイズ固定だと入力欄を細く詰めざるを得ないため、
        // 拡大を許し、入力欄側を大きくしたうえで画面の作業領域に合わせる。
        AutoSize = false;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = new Size(600, 520);
        MinimumSize = new Size(480, 400);
        Controls.Add(tabs);
        // OK で確定するのは入力チェックを通った場合だけ。通らないときに意図せず閉じて変更を失わない。
        DialogStyle.AddOkCancel(this, null);
        // Runs after the client and minimum sizes are set, so it adjusts the final requested size
        // to the screen.
        Dpi.FitToWorkingArea(this);
        // Closing with OK runs Commit, and a false result cancels the close so that the entered
        // values stay on screen for correction.
        FormClosing += (_, e) =>
        {
            if (DialogResult == DialogResult.OK && !Commit())
            {
                e.Cancel = true;
            }
        };
    }

    /// <summary>
    /// Puts the rows inside a scroll panel on a padded tab page with visual-style background.
    /// </summary>
    private static TabPage Page(string text, FormRows rows) => new(text)
    {
        UseVisualStyleBackColor = true,
        Padding = new Padding(6, 4, 6, 4),
        Controls = { rows.InScrollPanel() },
    };

    // ---- 表示名 ---------------------------------------------------------------

    private string? MarkName(Guid? id) => id is { } v && _project.Model.MarkById.TryGetValue(v, out var m) ? m.Name : null;

    /// <summary>
    /// Returns null when the id is missing from the model; Select treats that like a mixed value.
    /// </summary>
    private string? KindName(Guid id) => _project.Model.KindById.TryGetValue(id, out var k) ? k.Name : null;

    private string? FloorName(Guid id) => _project.Model.FloorById.TryGetValue(id, out var f) ? f.Name : null;

    /// <summary>
    /// A null id or an unknown id both give null, which the caller turns into NoZone.
    /// </summary>
    private string? ZoneName(Guid? id) => id is { } v && _project.Model.ZoneById.TryGetValue(v, out var z) ? z.Name : null;

    /// <summary>
    /// Resolves only the member's override id; a null override is shown by the caller as Inherit.
    /// </summary>
    private string? SectionName(Guid? id) => id is { } v && _project.Model.SectionById.TryGetValue(v, out var s) ? s.Name : null;

    private string? GradeName(Guid? id) => id is { } v && _project.Model.GradeById.TryGetValue(v, out var g) ? g.Name : null;

    /// <summary>
    /// Any value other than Cross or Horizontal, including Single, shows as "片流し", matching the
    /// reverse mapping in Commit.
    /// </summary>
    private static string BraceName(BraceForm form) => form switch
    {
        BraceForm.Cross => "たすき掛け（2 本）",
        BraceForm.Horizontal => "水平ブレース",
        _ => "片流し",
    };

    /// <summary>
    /// Every kind other than the two coverings shows as "不要", which Commit maps back to None.
    /// </summary>
    private static string FireproofName(FireproofKind kind) => kind switch
    {
        FireproofKind.SprayedRockwool => "吹付ロックウール",
        FireproofKind.Board => "耐火板",
        _ => "不要",
    };

    /// <summary>選択したすべての部材で値が揃っているか。揃っていればその値を初期値にする。</summary>
    private bool Same<T>(Func<Member, T> get) => _members.Select(get).Distinct().Count() == 1;

    // ---- 値の取り出し ---------------------------------------------------------

    private void FillCombo(ComboBox combo, IEnumerable<string> items, bool allowKeep)
    {
        // Adds Keep first so that it sits at index 0, the index Select falls back to in multiple
        // mode.
        if (allowKeep)
        {
            combo.Items.Add(Keep);
        }

        foreach (var item in items)
        {
            combo.Items.Add(item);
        }
    }

    /// <summary>
    /// Example: for several members with mixed marks, the value is null, so the index is -1 and
    /// becomes 0 (Keep); for one member, it stays -1 and nothing is selected.
    /// </summary>
    private void Select(ComboBox combo, string? value)
    {
        var index = value is null ? -1 : combo.Items.IndexOf(value);
        combo.SelectedIndex = index >= 0 ? index : (_multiple ? 0 : -1);
    }

    /// <summary>
    /// A blank box means the members differ, and ReadOptional later reads blank as "do not change".
    /// </summary>
    private void Set(TextBox box, bool same, double value) =>
        box.Text = same ? value.ToString("0.###") : "";

    /// <summary>編集内容を部材へ書き戻す。変えていない欄は触らない。</summary>
    private bool Commit()
    {
        // All input is checked before any member is written, so a rejected value leaves every
        // member unchanged.
        var model = _project.Model;
        if (!_multiple && _name.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "名称を入れてください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // The || chain stops at the first field that fails, and that field's error is shown and
        // its box focused. Count requires at least 1; pitch, span, length and paint area require
        // at least 0.
        if (!ReadOptional(_count, "本数", out var count, 1)
            || !ReadOptional(_top, "上端の伸縮", out var top)
            || !ReadOptional(_bottom, "下端の伸縮", out var bottom)
            || !ReadOptional(_level, "レベル", out var level)
            || !ReadOptional(_rotation, "断面の向き", out var rotation)
            || !ReadOptional(_pitch, "ピッチ", out var pitch, min: 0)
            || !ReadOptional(_pitchSpan, "割り付け範囲", out var pitchSpan, min: 0)
            || !ReadOptional(_pitchAngle, "割り付けの向き", out var pitchAngle)
            || !ReadOptional(_lengthOverride, "長さの上書き", out var lengthOverride, min: 0)
            || !ReadOptional(_directWeight, "直接入力の重量", out var directWeight)
            || !ReadOptional(_directPaint, "直接入力の塗装面積", out var directPaint, min: 0)
            || !ReadOptional(_adjust, "重量の手動増減", out var adjust))
        {
            return false;
        }

        // Every member in the selection gets the same new values; only fields with a value or a
        // non-Keep selection are written.
        foreach (var member in _members)
        {
            // 名前は 1 件の編集でだけ触る（複数で一度に書き換えられても困る）。
            if (!_multiple)
            {
                member.Name = _name.Text.Trim();
            }

            // A mark name that no longer exists sets MarkId to null, whereas kind and floor below
            // keep their old id.
            if (Chosen(_mark) is { } markName)
            {
                member.MarkId = model.Marks.FirstOrDefault(m => m.Name == markName)?.Id;
            }

            if (Chosen(_kind) is { } kindName)
            {
                // KindId and FloorId are not nullable, so a name that cannot be found falls back
                // to the member's current id.
                member.KindId = model.Kinds.FirstOrDefault(k => k.Name == kindName)?.Id ?? member.KindId;
            }

            if (Chosen(_floor) is { } floorName)
            {
                member.FloorId = model.Floors.FirstOrDefault(f => f.Name == floorName)?.Id ?? member.FloorId;
            }

            if (Chosen(_zone) is { } zoneName)
            {
                // Choosing NoZone clears the zone; an unknown zone name also ends up as null.
                member.ZoneId = zoneName == NoZone ? null : model.Zones.FirstOrDefault(z => z.Name == zoneName)?.Id;
            }

            if (Chosen(_section) is { } sectionName)
            {
                member.SectionOverrideId = sectionName == Inherit ? null : model.SectionByName(sectionName)?.Id;
            }

            if (Chosen(_grade) is { } gradeName)
            {
                member.GradeOverrideId = gradeName == Inherit ? null : model.GradeByName(gradeName)?.Id;
            }

            if (Chosen(_painted) is { } paintedName)
            {
                member.Painted = paintedName == Inherit ? null : paintedName == "する";
            }

            if (Chosen(_fireproof) is { } fireproofName)
            {
                member.Fireproof = fireproofName == Inherit ? null : fireproofName switch
                {
                    "吹付ロックウール" => FireproofKind.SprayedRockwool,
                    "耐火板" => FireproofKind.Board,
                    _ => FireproofKind.None,
                };
            }

            // For a single member, blanking the angle clears it to null. For several members, a
            // blank angle leaves each member's own angle unchanged.
            if (pitchAngle is { } checkedAngle)
            {
                member.PitchAngle = checkedAngle;
            }
            else if (!_multiple && _pitchAngle.Text.Trim().Length == 0)
            {
                member.PitchAngle = null;
            }

            if (Chosen(_brace) is { } braceName)
            {
                member.Brace = braceName switch
                {
                    "たすき掛け（2 本）" => BraceForm.Cross,
                    "水平ブレース" => BraceForm.Horizontal,
                    _ => BraceForm.Single,
                };
            }

            // The count is read as a double and rounded to an int: 2.6 becomes 3, and 1.4 becomes
            // 1. Values below 1 were already rejected.
            if (count is { } checkedCount)
            {
                member.Count = (int)Math.Round(checkedCount);
            }

            if (top is { } checkedTop)
            {
                member.TopExtension = checkedTop;
            }

            if (bottom is { } checkedBottom)
            {
                member.BottomExtension = checkedBottom;
            }

            if (level is { } checkedLevel)
            {
                member.LevelOffset = checkedLevel;
            }

            if (rotation is { } checkedRotation)
            {
                member.Rotation = checkedRotation;
            }

            if (pitch is { } checkedPitch)
            {
                member.Pitch = checkedPitch;
            }

            if (pitchSpan is { } checkedSpan)
            {
                member.PitchSpan = checkedSpan;
            }

            if (lengthOverride is { } checkedLength)
            {
                member.LengthOverride = checkedLength;
            }

            if (directWeight is { } checkedDirectWeight)
            {
                member.DirectWeight = checkedDirectWeight;
            }

            if (directPaint is { } checkedDirectPaint)
            {
                member.DirectPaintArea = checkedDirectPaint;
            }

            if (adjust is { } checkedAdjust)
            {
                member.WeightAdjust = checkedAdjust;
            }

            // For several members, only non-empty text is written, so a blank memo keeps each
            // member's own memo; for one member, blank clears it.
            if (_adjustMemo.Text.Length > 0 || !_multiple)
            {
                member.AdjustMemo = _adjustMemo.Text;
            }

            if (_memo.Text.Length > 0 || !_multiple)
            {
                member.Memo = _memo.Text;
            }
        }

        // Set only after at least one member has been written, so a cancelled or rejected commit
        // does not mark the project as changed.
        _project.Dirty = true;
        return true;
    }

    /// <summary>「変更しない」を選んでいれば null（= 編集しない）。それ以外は選んだ項目の文字列。</summary>
    private string? Chosen(ComboBox combo) => combo.SelectedItem?.ToString() switch
    {
        null or Keep => null,
        var v => v,
    };

    /// <summary>空欄なら null。数値として読めなければ入力欄へ戻す。下限を下回るのも弾く。</summary>
    private bool ReadOptional(TextBox box, string label, out double? value, double min = double.MinValue)
    {
        // Starts as null so that a blank field reports success with no value, which callers read
        // as "leave unchanged".
        value = null;
        // Whitespace-only input counts as blank.
        if (box.Text.Trim().Length == 0)
        {
            return true;
        }

        // A value below min is rejected with the same "cannot read as a number" message as text
        // that does not parse. For example, a count of 0 fails because its min is 1.
        if (!NumberInput.TryParse(box.Text, out var parsed) || parsed < min)
        {
            MessageBox.Show(this, label + "を数値として読めません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            box.Focus();
            return false;
        }

        value = parsed;
        return true;
    }
}
