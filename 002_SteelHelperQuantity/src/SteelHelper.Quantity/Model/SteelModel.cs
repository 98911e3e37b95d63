/*
 * Holds every list that makes up a steel quantity model and resolves a member's references by Guid
 * through lazily built dictionaries. Resolution falls back along a chain: the member's own
 * override first, then its mark, then the section default, and last a fixed default value. Floor
 * and zone order come from sorting by Order (floors then by Level), and the sort is redone on each
 * access. After any list behind a dictionary is replaced or edited, InvalidateLookups must run
 * before the next lookup, as CreateDefault does before StandardLibrary.Populate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SteelHelper.Quantity;

// 鋼材モデルの親。
public sealed class SteelModel
{
    public ProjectSettings Settings { get; set; } = new();
    public List<Floor> Floors { get; set; } = new();
    public List<Grid> Grids { get; set; } = new();
    public List<Zone> Zones { get; set; } = new();
    public List<MemberKind> Kinds { get; set; } = new();
    public List<Section> Sections { get; set; } = new();
    public List<SteelGrade> Grades { get; set; } = new();
    public List<MemberMark> Marks { get; set; } = new();
    public List<SpliceType> SpliceTypes { get; set; } = new();
    public List<BaseType> BaseTypes { get; set; } = new();
    public List<DiaphragmType> DiaphragmTypes { get; set; } = new();
    public List<StandardSplice> StandardSplices { get; set; } = new();
    public List<WeightAdjustment> Adjustments { get; set; } = new();
    public List<Member> Members { get; set; } = new();
    public List<Attachment> Attachments { get; set; } = new();

    // ---- ID 引きの参照辞書（遅延生成。一覧を変えたら InvalidateLookups）----
    private Dictionary<Guid, Floor> _floors;
    private Dictionary<Guid, MemberKind> _kinds;
    private Dictionary<Guid, Section> _sections;
    private Dictionary<Guid, SteelGrade> _grades;
    private Dictionary<Guid, MemberMark> _marks;
    private Dictionary<Guid, SpliceType> _splices;
    private Dictionary<Guid, Zone> _zones;
    private Dictionary<Guid, BaseType> _bases;

    /// <summary>
    /// Each dictionary is built from its list on first access and then reused. ToDictionary throws
    /// if two entries share an Id, and later edits to the list are not seen until InvalidateLookups
    /// clears the cache.
    /// </summary>
    public Dictionary<Guid, Floor> FloorById => _floors ??= Floors.ToDictionary(f => f.Id);
    public Dictionary<Guid, MemberKind> KindById => _kinds ??= Kinds.ToDictionary(k => k.Id);
    public Dictionary<Guid, Section> SectionById => _sections ??= Sections.ToDictionary(s => s.Id);
    public Dictionary<Guid, SteelGrade> GradeById => _grades ??= Grades.ToDictionary(g => g.Id);
    public Dictionary<Guid, MemberMark> MarkById => _marks ??= Marks.ToDictionary(m => m.Id);
    public Dictionary<Guid, SpliceType> SpliceById => _splices ??= SpliceTypes.ToDictionary(s => s.Id);
    public Dictionary<Guid, Zone> ZoneById => _zones ??= Zones.ToDictionary(z => z.Id);
    public Dictionary<Guid, BaseType> BaseById => _bases ??= BaseTypes.ToDictionary(b => b.Id);

    /// <summary>
    /// Resets only the eight cached dictionaries and leaves the lists untouched, so the next access
    /// to any ById property rebuilds from the current list.
    /// </summary>
    public void InvalidateLookups()
    {
        _floors = null;
        _kinds = null;
        _sections = null;
        _grades = null;
        _marks = null;
        _splices = null;
        _bases = null;
        _zones = null;
    }

    /// <summary>
    /// Builds a new sorted copy on each access; ties in Order are broken by Level.
    /// </summary>
    public List<Floor> OrderedFloors => Floors.OrderBy(f => f.Order).ThenBy(f => f.Level).ToList();
    public List<Zone> OrderedZones => Zones.OrderBy(z => z.Order).ToList();

    // 部材の区画と、Zone.Order 順での位置（該当なしは -1）
    public Zone ZoneOf(Member member) =>
        member.ZoneId is { } id && ZoneById.TryGetValue(id, out var zone) ? zone : null;
    /// <summary>
    /// Returns -1 both when the member has no zone and when its ZoneId matches no zone in the list.
    /// </summary>
    public int ZoneIndexOf(Member member)
    {
        if (member.ZoneId is not { } id) return -1;
        return OrderedZones.FindIndex(z => z.Id == id);
    }

    /// <summary>
    /// Null when there are no floors.
    /// </summary>
    public Floor LowestFloor => OrderedFloors.FirstOrDefault();

    /// <summary>
    /// Returns null for the topmost floor or for a floor whose Id is not in the list; with the
    /// default floors, FloorAbove(1F) is 2F and FloorAbove(RF) is null.
    /// </summary>
    public Floor FloorAbove(Floor floor)
    {
        var ordered = OrderedFloors;
        int i = ordered.FindIndex(f => f.Id == floor.Id);
        return i >= 0 && i + 1 < ordered.Count ? ordered[i + 1] : null;
    }

    // 一つ下の階
    public Floor FloorBelow(Floor floor)
    {
        var ordered = OrderedFloors;
        int i = ordered.FindIndex(f => f.Id == floor.Id);
        // Index 0 (the lowest floor) and -1 (not found) both yield null.
        return i > 0 ? ordered[i - 1] : null;
    }

    /// <summary>
    /// Uses the level difference to the next floor up, and the topmost floor, having none, uses its
    /// own DefaultHeight. With the default floors, 1F gives 4000 - 0 = 4000, 2F gives 7500 - 4000 =
    /// 3500, and RF gives 1000.
    /// </summary>
    public double StoryHeight(Floor floor)
    {
        var above = FloorAbove(floor);
        return above != null ? above.Level - floor.Level : floor.DefaultHeight;
    }

    // ---- 参照解決（見つからなければ親を辿る）----

    public MemberKind KindOf(Member member) => KindById.TryGetValue(member.KindId, out var k) ? k : null;
    /// <summary>
    /// A member whose KindId is unknown gets KindRole.Other rather than null.
    /// </summary>
    public KindRole RoleOf(Member member) => KindOf(member)?.Role ?? KindRole.Other;
    public MemberMark MarkOf(Member member) => member.MarkId is { } id && MarkById.TryGetValue(id, out var m) ? m : null;

    /// <summary>
    /// An override Id that resolves to no section falls through to the mark's section; the result
    /// is null only when neither resolves.
    /// </summary>
    public Section SectionOf(Member member)
    {
        if (member.SectionOverrideId is { } o && SectionById.TryGetValue(o, out var s)) return s;
        if (MarkOf(member)?.SectionId is { } m && SectionById.TryGetValue(m, out var t)) return t;
        return null;
    }

    /// <summary>
    /// Uses three steps in order: member override, then mark grade, then the default grade of the
    /// resolved section. Each step is skipped when its Id is absent or unknown.
    /// </summary>
    public SteelGrade GradeOf(Member member)
    {
        if (member.GradeOverrideId is { } o && GradeById.TryGetValue(o, out var g)) return g;
        if (MarkOf(member)?.GradeId is { } m && GradeById.TryGetValue(m, out var mg)) return mg;
        if (SectionOf(member)?.DefaultGradeId is { } d && GradeById.TryGetValue(d, out var dg)) return dg;
        return null;
    }

    public Floor FloorOf(Member member) => FloorById.TryGetValue(member.FloorId, out var f) ? f : null;

    // 部材個別の上書きに未設定 null があれば、符号から引く
    public bool PaintedOf(Member member) => member.Painted ?? MarkOf(member)?.Painted ?? false;
    /// <summary>
    /// Same fallback as PaintedOf: member value, then mark value, then FireproofKind.None.
    /// </summary>
    public FireproofKind FireproofOf(Member member) => member.Fireproof ?? MarkOf(member)?.Fireproof ?? FireproofKind.None;
    /// <summary>
    /// Rank and category fall back to Misc and Shape when the kind or section cannot be resolved.
    /// </summary>
    public MemberRank RankOf(Member member) => KindOf(member)?.Rank ?? MemberRank.Misc;
    public SteelCategory CategoryOf(Member member) => SectionOf(member)?.Category ?? SteelCategory.Shape;

    // 鋼材の定番ジョイント（剛/ピンは継ぎ手の種類から引く）。無ければ null
    public SpliceType StandardSpliceFor(Guid sectionId, JointClass joint)
    {
        // Only the first entry for a section is used, so a later entry for the same section has no
        // effect.
        var ss = StandardSplices.FirstOrDefault(s => s.SectionId == sectionId);
        if (ss == null) return null;
        // Any joint other than Rigid selects the pin type.
        var id = joint == JointClass.Rigid ? ss.RigidTypeId : ss.PinTypeId;
        return SpliceById.TryGetValue(id, out var t) ? t : null;
    }

    /// <summary>
    /// Linear search with case-insensitive matching, where the first match wins; no cached
    /// dictionary is involved.
    /// </summary>
    public Section SectionByName(string name) =>
        Sections.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    public SteelGrade GradeByName(string name) =>
        Grades.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));

    public static SteelModel CreateDefault()
    {
        // Grades and sections are filled before the loop below because each section's default
        // grade is picked from the grade list by shape.
        var model = new SteelModel
        {
            Grades = GradeLibrary.CreateDefaults(),
            Sections = SectionLibrary.CreateDefaults(),
            Kinds = MemberKindLibrary.CreateDefaults()
        };
        // 鋼材ごとに、その断面形状を扱う最初の鋼種を既定にする（上書きは部材ごと）
        foreach (var section in model.Sections)
        {
            // A section whose shape no grade lists gets a null DefaultGradeId, which GradeOf then
            // skips.
            var grade = model.Grades.FirstOrDefault(g => g.Shapes.Contains(section.Shape));
            section.DefaultGradeId = grade?.Id;
        }
        model.DiaphragmTypes = new List<DiaphragmType>
        {
            new() { Name = "通しダイア", Form = DiaphragmForm.Through, RankUp = 2, Overhang = 25 },
            new() { Name = "内ダイア", Form = DiaphragmForm.Inner, RankUp = 2, Overhang = 0 },
            new() { Name = "外ダイア", Form = DiaphragmForm.Outer, RankUp = 2, Overhang = 50 }
        };
        model.Floors = new List<Floor>
        {
            new() { Name = "1F", Level = 0, DefaultHeight = 4000, Order = 0 },
            new() { Name = "2F", Level = 4000, DefaultHeight = 3500, Order = 1 },
            new() { Name = "RF", Level = 7500, DefaultHeight = 1000, Order = 2 }
        };
        // The lists were replaced wholesale above, so caches are cleared before Populate appends
        // splice and base types.
        model.InvalidateLookups();
        StandardLibrary.Populate(model);
        return model;
    }
}
