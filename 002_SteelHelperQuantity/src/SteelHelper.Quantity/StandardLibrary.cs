/*
 * Generates standard splice and column base specs for a model and picks base and gusset specs for
 * single members. For each H section at least 150 deep, Populate sizes a rigid and a pin splice
 * from the section's dimensions, appends both to the model's splice types and records the pair in
 * StandardSplices; it then appends six column base bands, without clearing earlier entries. Bolt
 * counts come from section area times F divided by the shear capacity of a bolt whose diameter
 * depends on depth, and plate thicknesses snap to the settings' plate ranks through Rank.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SteelHelper.Quantity;

// 金物・柱脚の定番仕様。
// 定番のジョイント・柱脚は鋼材(断面)ごと・部位ごとに決まる。
public static class StandardLibrary
{
    private const double F = 325d; // N/mm2
    /// <summary>
    /// Capacity in kN for each diameter; any other diameter gets 157.
    /// </summary>
    private static double BoltCapacityKn(int diameter) => diameter switch
    {
        20 => 126, 22 => 157, 24 => 182, 27 => 230, _ => 157,
    };

    // 鋼材ごとに 剛/ピン継ぎ手を作り、鋼材→[剛型, ピン型] の定番表に登録する。
    // 梁断面（せい150以上）に用意する。
    public static void Populate(SteelModel model)
    {
        // When no grade named SN490B exists, gradeId is null and every generated plate carries no
        // grade.
        var gradeId = model.GradeByName("SN490B")?.Id;
        foreach (var section in model.Sections.Where(IsBeamSection))
        {
            var rigid = CreateSplice(section, JointClass.Rigid, model.Settings, gradeId);
            var pin = CreateSplice(section, JointClass.Pin, model.Settings, gradeId);
            model.SpliceTypes.Add(rigid);
            model.SpliceTypes.Add(pin);
            model.StandardSplices.Add(new StandardSplice { SectionId = section.Id, RigidTypeId = rigid.Id, PinTypeId = pin.Id });
        }
        foreach (var bt in CreateBaseTypes(gradeId)) model.BaseTypes.Add(bt); // 柱脚は柱せい別
        // Clears cached lookups so SpliceById and BaseById include the entries just appended.
        model.InvalidateLookups();
    }

    private static bool IsBeamSection(Section section) => section.Shape == SectionShape.H && section.A >= 150;

    public static SpliceType CreateSplice(Section section, JointClass joint, ProjectSettings settings, Guid? gradeId)
    {
        double depth = section.A, flangeWidth = section.B, tw = section.T1, tf = section.T2;
        int bolt = BoltDiameter(depth);
        // Converted to N, so that area (mm2) times F (N/mm2) divided by it gives a bolt count.
        double boltF = BoltCapacityKn(bolt) * 1000;
        // Pitch and end distance are 3 and 2 bolt diameters rounded to 10 mm: 60 and 40 for M20,
        // and for M22, 66 rounds to 70 and 44 rounds to 40.
        double gauge = Math.Round(3d * bolt / 10) * 10;
        double end = Math.Round(2d * bolt / 10) * 10;
        // 必要ボルト本数（断面積 × F をボルト許容せん断 boltF で割る。最低2本）
        int boltCount(double sectionArea) => Math.Max(2, (int)Math.Ceiling(sectionArea * F / boltF));
        // Bolts sit in two rows, and the plate length covers both sides of the joint, each side
        // being the end distance plus the pitches between columns.
        int cols(int n) => (int)Math.Ceiling(n / 2d);
        double plateL(int n) => 2d * (end + (cols(n) - 1) * gauge);

        // Web bolts carry 0.6 of the clear web area. For A=300, B=150, T1=6.5, T2=9: the bolt is
        // 20 and boltF is 126000 N; 282 x 6.5 x 0.6 = 1099.8 mm2, and 1099.8 x 325 / 126000 =
        // 2.84, giving 3 bolts, a plate length of 2 x (40 + 60) = 200 and a web width of 182.
        int webN = boltCount((depth - 2 * tf) * tw * 0.6);
        double webW = Math.Max(100, depth - 2 * tf - 100);
        double webT = Rank.AtOrBelow(Math.Max(tw, 9), settings.PlateRanks);

        if (joint == JointClass.Rigid)
        {
            // For the same section, 150 x 9 = 1350 mm2 gives 3.48, so 4 bolts; with 2 inside rows
            // (flange under 250 wide), that is 2 columns and a plate length of 200.
            int flangeN = boltCount(flangeWidth * tf);
            int insideRows = flangeWidth >= 250 ? 4 : 2;
            int flangeCols = (int)Math.Ceiling((double)flangeN / insideRows);
            var flangePL = 2d * (end + (flangeCols - 1) * gauge);
            var flangeOuterT = Rank.AtOrBelow(tf, settings.PlateRanks);
            var flangeInnerT = Rank.AtOrBelow(Math.Max(tf * 0.6, 6), settings.PlateRanks);
            var innerWidth = Math.Max(40, (flangeWidth - tw) / 2 - 10);
            var rigidSplice = new SpliceType { Joint = joint, Bolt = BoltKind.S10T, BoltDiameter = bolt };
            rigidSplice.Name = section.Name + " 剛";
            // Flange bolts count both flanges on both sides of the joint (4 x 2 x 2 = 16 in the
            // example), and web bolts count both sides (3 x 2 = 6).
            rigidSplice.FlangeBolts = flangeN * 2 * 2; rigidSplice.WebBolts = webN * 2;
            rigidSplice.Plates = new List<PlateSpec>
            {
                new PlateSpec { Name = "フランジ外SPL", Thickness = flangeOuterT, Width = flangeWidth, Length = flangePL, Count = 2, GradeId = gradeId },
                new PlateSpec { Name = "フランジ内SPL", Thickness = flangeInnerT, Width = innerWidth, Length = flangePL, Count = 4, GradeId = gradeId },
                new PlateSpec { Name = "ウェブSPL", Thickness = webT, Width = webW, Length = plateL(webN), Count = 2, GradeId = gradeId }
            };
            return rigidSplice;
        }

        // The pin joint takes half the web shear: 549.9 mm2 in the example gives 1.42, which is
        // raised to the two-bolt minimum.
        int pinN = boltCount((depth - 2 * tf) * tw * 0.6 * 0.5);
        var pinSplice = new SpliceType { Joint = joint, Bolt = BoltKind.S10T, BoltDiameter = bolt };
        pinSplice.Name = section.Name + " ピン";
        pinSplice.FlangeBolts = 0; pinSplice.WebBolts = pinN * 2;
        pinSplice.Plates = new List<PlateSpec> { new PlateSpec { Name = "ガセットPL", Thickness = webT, Width = webW, Length = plateL(pinN), Count = 2, GradeId = gradeId } };
        return pinSplice;
    }

    // 部材せいに応じた定番ボルト径
    private static int BoltDiameter(double depth) => depth <= 400 ? 20 : depth <= 700 ? 22 : 24;

    // 柱せい帯ごとの定番の柱脚（露出柱脚 柱せい別）。
    // {帯名, 帯の上限せい(mm), ベースPL厚, マージン, アンカー径, 本数, 長さ}
    public static List<BaseType> CreateBaseTypes(Guid? gradeId)
    {
        (string Name, double Upper, double Plate, double Margin, int Dia, int Count, double Len)[] bands =
        {
            ("柱脚 〜200", 200, 19, 100, 20, 4, 400),
            ("柱脚 〜300", 300, 22, 100, 24, 4, 500),
            ("柱脚 〜400", 400, 28, 100, 30, 4, 600),
            ("柱脚 〜500", 500, 32, 125, 30, 8, 700),
            ("柱脚 〜600", 600, 36, 125, 33, 8, 800),
            ("柱脚 600超", 9999, 40, 150, 36, 8, 900),
        };
        var list = new List<BaseType>();
        foreach (var b in bands)
        {
            // The open-ended top band is sized as if the column were 700 deep.
            double depth = b.Upper >= 9999 ? 700 : b.Upper;
            // The base plate is a square of depth plus margin on both sides, e.g. 300 + 2 x 100 =
            // 500 for the 〜300 band. The rib is half the base plate thick but at least 12, so 19
            // gives 12 and 40 gives 20.
            double pl = depth + b.Margin * 2;
            list.Add(new BaseType
            {
                Name = b.Name, Form = BaseForm.Exposed,
                BasePlate = new PlateSpec { Name = "ベースPL", Thickness = b.Plate, Width = pl, Length = pl, Count = 1, GradeId = gradeId },
                RibPlate = new PlateSpec { Name = "リブPL", Thickness = Math.Max(12, b.Plate / 2), Width = b.Margin + 50, Length = 300, Count = 4, GradeId = gradeId },
                Anchor = AnchorKind.ABR400, AnchorDiameter = b.Dia, AnchorCount = b.Count, AnchorLength = b.Len, MortarThickness = 50,
                Memo = $"柱せい {(b.Upper >= 9999 ? "600 超" : $"〜{b.Upper:0}")} の標準",
            });
        }
        return list;
    }

    // 柱(せい)から柱脚の帯を返す。
    public static BaseType BaseTypeFor(Section column, IReadOnlyList<BaseType> types)
    {
        // Matches by band name, so names must equal those built in CreateBaseTypes. A column 350
        // deep selects 柱脚 〜400, and when no name matches, the first type is returned.
        if (column == null || types.Count == 0) return null;
        double d = column.A;
        var band = d <= 200 ? "柱脚 〜200" : d <= 300 ? "柱脚 〜300" : d <= 400 ? "柱脚 〜400"
            : d <= 500 ? "柱脚 〜500" : d <= 600 ? "柱脚 〜600" : "柱脚 600超";
        return types.FirstOrDefault(t => t.Name == band) ?? types[0];
    }

    // ブレース接合部のガセットPL: 板厚はブレース厚(最小9)以上のランク、寸法はブレースせいの2.5倍(250〜600)。
    public static PlateSpec CreateGusset(Section brace, ProjectSettings settings, Guid? gradeId)
    {
        // Without a brace, the gusset is 9 thick and 300 square. Otherwise the size is clamped,
        // then rounded to 10 mm: A = 150 gives 375, and Math.Round rounds 37.5 to even, 38, giving
        // 380.
        double t = brace == null ? 9 : Rank.AtOrAbove(Math.Max(brace.T1, 9), settings.PlateRanks);
        double size = brace == null ? 300 : Math.Clamp(brace.A * 2.5, 250, 600);
        return new PlateSpec { Name = "ガセットPL", Thickness = t, Width = Math.Round(size / 10) * 10, Length = Math.Round(size / 10) * 10, Count = 1, GradeId = gradeId };
    }
}
