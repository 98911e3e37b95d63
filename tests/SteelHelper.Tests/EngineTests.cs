/*
 * Checks the quantity engine and its helpers against a small steel frame built in code rather than
 * loaded from a file. Frame builds a default model, adds five marks and their members on 1F and
 * 2F, and returns the members keyed by name so each test can look up its result by member Id. Most
 * tests call QuantityEngine.Calculate and check lengths, weights, areas, attachments, bolts and
 * warnings. Others call BeamSplitter, Formula or Rank directly. Some tests change model.Settings
 * before calculating, because length basis, rounding and pickup mode take effect through the model
 * passed to Calculate.
 */
using SteelHelper.Quantity;

namespace SteelHelper.Tests;

public class EngineTests
{
    /// <summary>
    /// Every member in Frame gets this space Id. The splitter test passes it, or a fresh Guid, to
    /// show that columns in another space do not split a beam.
    /// </summary>
    private static readonly Guid Space = Guid.NewGuid();

    /// <summary>2 スパン × 1 スパン、1F・2F の柱と 2F 床の大梁・小梁・ブレース・デッキ。</summary>
    private static (SteelModel Model, Dictionary<string, Member> Members) Frame()
    {
        // The default model supplies the floors, kinds and sections. Floors[0] and Floors[1] stand
        // for 1F and 2F, and the floor name is part of each column key.
        var model = SteelModel.CreateDefault();
        Floor f1 = model.Floors[0], f2 = model.Floors[1];
        // First throws if the default model has no kind with that name, so a renamed default kind
        // fails here and not in an assertion.
        Guid Kind(string name) => model.Kinds.First(k => k.Name == name).Id;
        MemberMark Mark(string name, string kind, string section, FireproofKind fire = FireproofKind.None)
        {
            // The null-forgiving SectionByName makes a section name missing from the defaults
            // throw as soon as the mark is made.
            var mark = new MemberMark { Name = name, KindId = Kind(kind), SectionId = model.SectionByName(section)!.Id, Fireproof = fire };
            model.Marks.Add(mark);
            return mark;
        }
        var c1 = Mark("C1", "柱", "□-300x300x12", FireproofKind.SprayedRockwool);
        var g1 = Mark("G1", "大梁", "H-400x200x8x13");
        var b1 = Mark("B1", "小梁", "H-250x125x6x9");
        var v1 = Mark("V1", "ブレース", "L-65x65x6");
        // The deck mark takes the name of the first deck-shaped section instead of a fixed name.
        var d1 = Mark("D1", "デッキ", model.Sections.First(s => s.Shape == SectionShape.Deck).Name);
        var members = new Dictionary<string, Member>();
        // Add captures this counter, so members get Order 0, 1, 2… in the sequence they are added.
        int order = 0;
        Member Add(string key, MemberMark? mark, Guid kind, Floor floor, MemberShape shape, params Pt[] points)
        {
            var m = new Member
            {
                Name = key, MarkId = mark?.Id, KindId = kind, FloorId = floor.Id, SpaceId = Space,
                Shape = shape, Points = points.ToList(), Order = order++,
            };
            model.Members.Add(m);
            // Keys are the names the assertions use. A repeated key would replace the dictionary
            // entry while the model kept both members.
            members[key] = m;
            return m;
        }
        // This is a 3 × 2 grid of columns (x 0, 6000, 12000; y 0, 8000) on both floors, 12 members
        // in all, with keys such as "C1F0/0".
        foreach (var floor in new[] { f1, f2 })
            foreach (double x in new[] { 0.0, 6000, 12000 })
                foreach (double y in new[] { 0.0, 8000 })
                    Add($"C{floor.Name}{x}/{y}", c1, c1.KindId, floor, MemberShape.Point, new Pt(x, y));
        // The 2F girders run 0 → 6000 along y 0 and y 8000. The sub-beam spans 8000 at x 3000, and
        // the 1F brace spans 6000 → 12000 as a cross.
        Add("G-a", g1, g1.KindId, f2, MemberShape.Line, new Pt(0, 0), new Pt(6000, 0));
        Add("G-b", g1, g1.KindId, f2, MemberShape.Line, new Pt(0, 8000), new Pt(6000, 8000));
        Add("B-a", b1, b1.KindId, f2, MemberShape.Line, new Pt(3000, 0), new Pt(3000, 8000));
        Add("V-a", v1, v1.KindId, f1, MemberShape.Line, new Pt(6000, 0), new Pt(12000, 0)).Brace = BraceForm.Cross;
        Add("D-a", d1, d1.KindId, f2, MemberShape.Area, new Pt(0, 0), new Pt(6000, 0), new Pt(6000, 8000), new Pt(0, 8000));
        // This girder has a kind but no mark, so it should raise the NoMark warning.
        Add("no-mark", null, g1.KindId, f2, MemberShape.Line, new Pt(6000, 0), new Pt(12000, 0));
        return (model, members);
    }

    [Fact]
    public void FrameIsTakenOff()
    {
        var (model, m) = Frame();
        // Calculate returns results keyed by member Id, plus attachments, bolts, weights and
        // warnings for the whole model.
        var r = QuantityEngine.Calculate(model);

        // 柱: 階高が長さ、断面の単位質量 × 長さが重量、耐火被覆は符号の指定から
        var col = r.Members[m["C1F0/0"].Id];
        var box = model.SectionByName("□-300x300x12")!;
        // Column length is taken from the story height: 4000 mm on 1F and 3500 mm on 2F. Weight is
        // therefore MassPerMeter × 4 m.
        Assert.Equal(4000, col.Length, 3);
        Assert.Equal(box.MassPerMeter * 4, col.BodyWeight, 6);
        Assert.Equal(box.FireproofPerMeter * 4, col.FireproofArea, 6);
        Assert.Equal(3500, r.Members[m["C2F0/0"].Id].Length, 3);
        Assert.Equal(box.SurfacePerMeter * 3.5, r.Members[m["C2F0/0"].Id].PaintArea, 6);

        // 大梁: 芯々 6000、両端が柱の節点
        var girder = r.Members[m["G-a"].Id];
        Assert.Equal(6000, girder.Length, 3);
        Assert.NotNull(girder.StartNode?.ColumnId);
        Assert.NotNull(girder.EndNode?.ColumnId);
        // The product length deducts the column depth at both ends, so it is shorter than the 6000
        // centre-to-centre length.
        Assert.True(girder.ProductLength < girder.CenterLength);

        // ブレース: 斜長 × 2 本 (たすき)
        var brace = r.Members[m["V-a"].Id];
        // 6000 is the horizontal span and 4000 is the 1F height, so the slope length is √(6000² +
        // 4000²) ≈ 7211.1. The cross form counts it twice.
        Assert.Equal(Math.Sqrt(6000.0 * 6000 + 4000.0 * 4000), brace.Length, 3);
        Assert.Equal(2, brace.Multiplier);

        // デッキ: 面積
        Assert.Equal(48, r.Members[m["D-a"].Id].Area, 6);

        // 付帯部材: 柱梁接合部のダイア、梁の継手、1F 柱の柱脚、ブレースのガセット
        Assert.Contains(r.Attachments, a => a.Kind == AttachmentKind.Joint && a.SourceMemberId == m["C1F0/0"].Id && a.Plates[0].Thickness == 22);
        Assert.Equal(2, r.Attachments.Count(a => a.Kind == AttachmentKind.Splice && a.SourceMemberId == m["G-a"].Id));
        // Each 1F column gets a base, three x positions × two y positions = 6. The 2F columns get
        // none.
        Assert.Equal(6, r.Attachments.Count(a => a.Kind == AttachmentKind.ColumnBase));
        Assert.Contains(r.Attachments, a => a.Kind == AttachmentKind.Gusset && a.SourceMemberId == m["V-a"].Id);
        Assert.True(r.Bolts.Values.Sum() > 0);
        Assert.True(r.TotalRequiredWeight > r.BodyWeight);

        // 符号のない部材は警告。長さの警告は最大 6 m を超える 8 m の小梁だけ
        Assert.Contains(r.Warnings, w => w.Kind == WarningKind.NoMark && w.MemberId == m["no-mark"].Id);
        // Only B-a is flagged, at 8000 mm against the 6 m maximum. G-a and no-mark are 6000 mm and
        // pass.
        Assert.Equal([m["B-a"].Id], r.Warnings.Where(w => w.Kind == WarningKind.OddLength).Select(w => w.MemberId!.Value));
    }

    [Fact]
    public void CutTeeIsHalfOfItsH()
    {
        var sections = SectionLibrary.CreateDefaults();
        var h = sections.Single(s => s.Name == "H-300x150x6.5x9");
        var tee = sections.Single(s => s.Name == "CT-150x150x6.5x9");
        // Nine decimal places of tolerance, so the cut tee's surface is treated as exactly half of
        // its parent H section.
        Assert.Equal(h.SurfacePerMeter / 2, tee.SurfacePerMeter, 9);
    }

    [Theory]
    [InlineData("2500+2800", 5300)]
    [InlineData("４．２×４", 16.8)]
    [InlineData("（1+2）*3-4/2", 7)]
    [InlineData("-5400/6", -900)]
    [InlineData("", 0)]
    public void FormulaEvaluates(string text, double expected)
    {
        // The parser accepts full-width digits, points, × and parentheses. "（1+2）*3-4/2" is 9 − 2
        // = 7, so * and / bind before + and −. A leading minus gives −900, and empty text succeeds
        // with 0.
        Assert.True(Formula.TryEvaluate(text, out double value, out _));
        Assert.Equal(expected, value, 9);
    }

    [Theory]
    [InlineData("1/0")]
    [InlineData("(1+2")]
    [InlineData("2+")]
    [InlineData("3a")]
    public void FormulaRefusesBrokenText(string text)
    {
        // A failure must also set a non-empty message. A WeightAdjustment whose expression fails
        // weighs 0 instead of throwing.
        Assert.False(Formula.TryEvaluate(text, out _, out string? error));
        Assert.False(string.IsNullOrEmpty(error));
        Assert.Equal(0, new WeightAdjustment { Expression = text }.Weight);
    }

    [Fact]
    public void BeamIsSplitWhereItCrossesAColumn()
    {
        var (model, _) = Frame();
        var level = model.Floors[1].Level;
        // 0 → 12000 は中間の柱 (6000) で切れる。端の柱は切らない
        var ratios = BeamSplitter.SplitRatios(model, new Pt(0, 0), new Pt(12000, 0), level, Space);
        Assert.Equal(new[] { 0.5 }, ratios.Select(r => Math.Round(r, 6)));
        // Segments turns [0.5] into the two ranges (0, 0.5) and (0.5, 1).
        Assert.Equal(new[] { (0.0, 0.5), (0.5, 1.0) }, BeamSplitter.Segments(ratios));
        // 柱のない通り・別の空間では切らない
        Assert.Empty(BeamSplitter.SplitRatios(model, new Pt(0, 4000), new Pt(12000, 4000), level, Space));
        Assert.Empty(BeamSplitter.SplitRatios(model, new Pt(0, 0), new Pt(12000, 0), level, Guid.NewGuid()));
    }

    [Theory]
    [InlineData(LengthRounding.None, LengthBasis.CenterToCenter, 6000)]
    [InlineData(LengthRounding.Stock, LengthBasis.CenterToCenter, 6000)]
    [InlineData(LengthRounding.Millimeter, LengthBasis.Product, 5750)]
    [InlineData(LengthRounding.Stock, LengthBasis.Product, 6000)]
    public void GirderLengthFollowsBasisAndRounding(LengthRounding rounding, LengthBasis basis, double expected)
    {
        // Centre length is 6000 and product length 5700, which is 150 deducted at each end for the
        // 300 column. With a unit of 250, Millimeter rounding turns 5700 into 5750, and Stock
        // rounding gives 6000 on either basis.
        var (model, m) = Frame();
        model.Settings.Rounding = rounding;
        model.Settings.Basis = basis;
        model.Settings.RoundingUnit = 250;
        var girder = QuantityEngine.Calculate(model).Members[m["G-a"].Id];
        Assert.Equal(expected, girder.Length, 3);
        // 製品長は柱せいの半分ずつ控除。芯々では控除の項を出さない
        Assert.Equal(5700, girder.ProductLength, 3);
        // A negative term, the deduction, appears only when the basis is Product.
        Assert.Equal(basis == LengthBasis.Product, girder.Terms.Any(t => t.Millimeters < 0));
    }

    [Fact]
    public void AttachmentsCarryOverReviewAndManualOnes()
    {
        var (model, m) = Frame();
        // In ReviewAttachments mode each generated attachment starts unreviewed.
        model.Settings.Mode = PickupMode.ReviewAttachments;
        var first = QuantityEngine.Calculate(model);
        Assert.All(first.Attachments, a => Assert.False(a.Reviewed));
        var reviewed = first.Attachments.First(a => a.Kind == AttachmentKind.ColumnBase);
        // The flag is set on the result object. The second Calculate is expected to carry it over
        // to the same column's base.
        reviewed.Reviewed = true;
        // This manual splice sits halfway along G-a (0 → 6000), so its Location should be (3000,
        // 0), and BoltOverride replaces the computed bolt count.
        model.Attachments.Add(new Attachment
        {
            Kind = AttachmentKind.Splice, SourceMemberId = m["G-a"].Id, Position = 0.5,
            Joint = JointClass.Pin, Manual = true, BoltOverride = 99,
        });

        var again = QuantityEngine.Calculate(model);
        Assert.True(again.Attachments.Single(a => a.Kind == AttachmentKind.ColumnBase && a.SourceMemberId == reviewed.SourceMemberId).Reviewed);
        var manual = again.Attachments.Single(a => a.Manual);
        Assert.Equal(99, manual.Bolts);
        Assert.Equal(new Pt(3000, 0), manual.Location);

        // 元部材を消すと手動の付帯部材も外れる。本体のみなら自動生成しない
        model.Members.Remove(m["G-a"]);
        model.Settings.Mode = PickupMode.BodyOnly;
        model.Settings.AttachmentFactor = 1.1;
        var bodyOnly = QuantityEngine.Calculate(model);
        Assert.Empty(bodyOnly.Attachments);
        // With no attachments generated, a factor of 1.1 adds 10 % of body weight as the
        // allowance.
        Assert.Equal(bodyOnly.BodyWeight * 0.1, bodyOnly.AttachmentAllowance, 6);
    }

    [Theory]
    [InlineData(13, 12, 16, 19)]
    [InlineData(16, 16, 16, 19)]
    [InlineData(50, 40, 40, 40)]
    [InlineData(5, 9, 9, 12)]
    public void RankRoundsToThePlateRanks(double value, double below, double above, double up)
    {
        // The default ranks include 9, 12, 16, 19 and 40 as their largest. 13 lies between 12 and
        // 16, and Up by one from 13 gives 19. Values outside the range clamp: 50 gives 40
        // everywhere, and 5 gives 9, 9 and then 12.
        int[] ranks = SectionLibrary.DefaultPlateRanks;
        Assert.Equal(below, Rank.AtOrBelow(value, ranks));
        Assert.Equal(above, Rank.AtOrAbove(value, ranks));
        Assert.Equal(up, Rank.Up(value, 1, ranks));
    }
}
