/*
 * Builds the built-in catalogue of steel sections from fixed dimension tables, turning each row
 * into a Section with cross-section area, mass per metre and surface areas. CreateDefaults chains
 * one iterator per section family, then marks every result as built-in and gives it an Id derived
 * from its name through StableId. Most families go through Shaped, which converts mm² to cm²,
 * multiplies by 0.785 to get kg/m and divides perimeters by 1000 to get m²/m. Flats, plates and
 * decks build their Section directly. Names are formatted with Dim, so whole numbers print without
 * decimals.
 */
namespace SteelHelper.Quantity;

/// <summary>建材 JIS 主要形鋼,単位: mm・mm²・kg・m²。</summary>
public static class SectionLibrary
{
    /// <summary>
    /// A cross-section in cm² times 0.785 gives kg per metre, because 1 cm² × 1 m of steel at 7.85
    /// g/cm³ weighs 785 g.
    /// </summary>
    public const double MassFactor = 0.785;
    /// <summary>
    /// This is the same density applied per mm², so area × 0.001 × 7.85 in Flats equals cm² × 0.785
    /// in Shaped; for 300 mm² both give 2.355 kg/m.
    /// </summary>
    public const double PlateDensity = 7.85;

    /// <summary>
    /// T1 multiplies the full depth H (the web) and T2 the width B (the flanges). R is the root
    /// fillet radius. HSections makes one section from each row.
    /// </summary>
    internal static readonly (double H, double B, double T1, double T2, double R)[] HTable =
    {
        (100, 50, 5, 7, 8), (125, 60, 6, 8, 9), (150, 75, 5, 7, 8), (175, 90, 5, 8, 8),
        (198, 99, 4.5, 7, 11), (200, 100, 5.5, 8, 8), (248, 124, 5, 8, 12), (250, 125, 6, 9, 12),
        (298, 149, 5.5, 8, 13), (300, 150, 6.5, 9, 13), (346, 174, 6, 9, 14), (350, 175, 7, 11, 14),
        (396, 199, 7, 11, 16), (400, 200, 8, 13, 16), (446, 199, 8, 12, 18), (450, 200, 9, 14, 18),
        (496, 199, 9, 14, 20), (500, 200, 10, 16, 20), (596, 199, 10, 15, 22), (600, 200, 11, 17, 22),
        (606, 201, 12, 20, 22), (612, 202, 13, 23, 22), (692, 300, 13, 20, 28), (700, 300, 13, 24, 28),
        (792, 300, 14, 22, 28), (800, 300, 14, 26, 28), (890, 299, 15, 23, 28), (900, 300, 16, 28, 28),
        (148, 100, 6, 9, 11), (150, 100, 6, 9, 11), (194, 150, 6, 9, 13), (200, 150, 6, 9, 13),
        (244, 175, 7, 11, 16), (250, 175, 7, 11, 16), (294, 200, 8, 12, 18), (300, 200, 9, 14, 18),
        (340, 250, 9, 14, 20), (350, 250, 9, 14, 20), (390, 300, 10, 16, 22), (400, 300, 10, 16, 22),
        (440, 300, 11, 18, 24), (450, 300, 11, 18, 24), (482, 300, 11, 15, 26), (488, 300, 11, 18, 26),
        (500, 300, 11, 18, 26), (582, 300, 12, 17, 28), (588, 300, 12, 20, 28), (594, 302, 14, 23, 28),
        (600, 300, 12, 20, 28),
        (100, 100, 6, 8, 8), (125, 125, 6.5, 9, 8), (150, 150, 7, 10, 11), (175, 175, 7.5, 11, 13),
        (200, 200, 8, 12, 13), (200, 204, 12, 12, 13), (208, 202, 10, 16, 13), (250, 250, 9, 14, 13),
        (250, 255, 14, 14, 13), (294, 302, 12, 12, 18), (300, 300, 10, 15, 18), (300, 305, 15, 15, 18),
        (304, 301, 11, 17, 18), (338, 351, 13, 13, 20), (344, 348, 10, 16, 20), (344, 354, 16, 16, 20),
        (350, 350, 12, 19, 20), (350, 357, 19, 19, 20), (388, 402, 15, 15, 22), (394, 398, 11, 18, 22),
        (394, 405, 18, 18, 22), (400, 400, 13, 21, 22), (400, 408, 21, 21, 22), (414, 405, 18, 28, 22),
        (428, 407, 20, 35, 22), (458, 417, 30, 50, 22), (498, 432, 45, 70, 22)
    };

    /// <summary>
    /// Each (A, B) pair expands into one section per listed thickness, and rows with A ≠ B give
    /// rectangular tubes.
    /// </summary>
    internal static readonly (double A, double B, double[] Thickness)[] SquareTable =
    {
        (100, 100, new[] { 3.2, 4.5, 6.0, 9.0 }), (125, 125, new[] { 3.2, 4.5, 6.0, 9.0 }),
        (150, 150, new[] { 4.5, 6.0, 9.0, 12.0 }), (175, 175, new[] { 4.5, 6.0, 9.0, 12.0 }),
        (200, 200, new[] { 6.0, 8.0, 9.0, 12.0, 16.0 }), (250, 250, new[] { 6.0, 8.0, 9.0, 12.0, 16.0, 19.0 }),
        (300, 300, new[] { 6.0, 9.0, 12.0, 16.0, 19.0, 22.0 }), (350, 350, new[] { 9.0, 12.0, 16.0, 19.0, 22.0 }),
        (400, 400, new[] { 9.0, 12.0, 16.0, 19.0, 22.0, 25.0 }), (450, 450, new[] { 12.0, 16.0, 19.0, 22.0, 25.0 }),
        (500, 500, new[] { 12.0, 16.0, 19.0, 22.0, 25.0 }), (550, 550, new[] { 16.0, 19.0, 22.0, 25.0 }),
        (600, 600, new[] { 16.0, 19.0, 22.0, 25.0, 28.0 }), (700, 700, new[] { 19.0, 22.0, 25.0, 28.0 }),
        (800, 800, new[] { 22.0, 25.0, 28.0, 32.0 }),
        (150, 100, new[] { 4.5, 6.0, 9.0 }), (200, 100, new[] { 4.5, 6.0, 9.0 }),
        (250, 150, new[] { 6.0, 9.0, 12.0 }), (300, 200, new[] { 6.0, 9.0, 12.0, 16.0 })
    };

    /// <summary>
    /// Each outer diameter expands into one round tube per listed wall thickness.
    /// </summary>
    internal static readonly (double OuterDiameter, double[] Thickness)[] RoundTable =
    {
        (89.1, new[] { 3.2, 4.2 }), (101.6, new[] { 3.2, 4.2, 5.0 }), (114.3, new[] { 3.5, 4.5, 6.0 }),
        (139.8, new[] { 4.5, 6.0 }), (165.2, new[] { 4.5, 5.0, 6.0, 7.1 }),
        (190.7, new[] { 5.3, 6.0, 7.0, 8.2 }), (216.3, new[] { 5.8, 6.0, 7.0, 8.0 }),
        (267.4, new[] { 6.0, 6.6, 7.0, 8.0, 9.0 }), (318.5, new[] { 6.0, 6.9, 8.0, 9.0, 10.3 }),
        (355.6, new[] { 6.4, 7.9, 9.0, 9.5, 12.0 }), (406.4, new[] { 7.9, 9.0, 9.5, 12.0, 12.7 }),
        (457.2, new[] { 9.0, 9.5, 12.0, 12.7 }), (508.0, new[] { 9.0, 9.5, 12.0, 12.7, 14.0 }),
        (609.6, new[] { 9.5, 12.0, 12.7, 16.0 })
    };

    /// <summary>
    /// Channels adds the root radius R and subtracts the toe radius C12.
    /// </summary>
    internal static readonly (double H, double B, double T1, double T2, double R, double C12)[] ChannelTable =
    {
        (75, 40, 5, 7, 8, 4), (100, 50, 5, 7.5, 8, 4), (125, 65, 6, 8, 8, 4), (150, 75, 6.5, 10, 10, 5),
        (150, 75, 9, 12.5, 15, 7.5), (180, 75, 7, 10.5, 11, 5.5), (200, 80, 7.5, 11, 12, 6),
        (200, 90, 8, 13.5, 14, 7), (250, 90, 9, 13, 14, 7), (250, 90, 11, 14.5, 17, 8.5),
        (300, 90, 9, 13, 14, 7), (300, 90, 10, 15.5, 19, 9.5), (300, 90, 12, 16, 19, 9.5),
        (380, 100, 10.5, 16, 18, 9), (380, 100, 13, 16.5, 18, 9), (380, 100, 13, 20, 24, 12)
    };

    /// <summary>
    /// Angles adds one root fillet of radius R1 and subtracts two toe rounds of radius R2.
    /// </summary>
    internal static readonly (double A, double B, double T, double R1, double R2)[] AngleTable =
    {
        (25, 25, 3, 4, 2), (30, 30, 3, 4, 2), (40, 40, 3, 4.5, 2), (40, 40, 5, 4.5, 3),
        (45, 45, 4, 6.5, 3), (50, 50, 4, 6.5, 3), (50, 50, 6, 6.5, 4.5), (60, 60, 4, 6.5, 3),
        (60, 60, 5, 6.5, 3), (65, 65, 6, 8.5, 4), (65, 65, 8, 8.5, 6), (70, 70, 6, 8.5, 4),
        (75, 75, 6, 8.5, 4), (75, 75, 9, 8.5, 6), (80, 80, 6, 8.5, 4), (90, 90, 7, 10, 5),
        (90, 90, 10, 10, 7), (100, 100, 7, 10, 5), (100, 100, 10, 10, 7), (100, 100, 13, 10, 7),
        (120, 120, 8, 12, 5), (130, 130, 9, 12, 6), (130, 130, 12, 12, 8.5), (130, 130, 15, 12, 8.5),
        (150, 150, 12, 14, 7), (150, 150, 15, 14, 10), (150, 150, 19, 14, 10), (175, 175, 12, 15, 11),
        (175, 175, 15, 15, 11), (200, 200, 15, 17, 12), (200, 200, 20, 17, 12), (250, 250, 25, 24, 12),
        (250, 250, 35, 24, 18), (90, 75, 9, 8.5, 6), (100, 75, 7, 10, 5), (125, 75, 7, 10, 5),
        (125, 90, 10, 10, 7), (150, 90, 9, 12, 6), (150, 90, 12, 12, 8.5), (150, 100, 9, 12, 6), (150, 100, 12, 12, 8.5)
    };

    /// <summary>
    /// Columns are depth H, flange B, lip C and sheet thickness T, all fed to LipDevelopedLength.
    /// </summary>
    internal static readonly (double H, double B, double C, double T)[] LipTable =
    {
        (60, 30, 10, 1.6), (60, 30, 10, 2.3), (75, 45, 15, 1.6), (75, 45, 15, 2.3),
        (100, 50, 20, 1.6), (100, 50, 20, 2.3), (100, 50, 20, 3.2), (120, 40, 20, 2.3),
        (120, 60, 25, 2.3), (120, 60, 25, 3.2), (125, 50, 20, 2.3), (125, 50, 20, 3.2),
        (150, 50, 20, 2.3), (150, 50, 20, 3.2), (150, 65, 20, 2.3), (150, 65, 20, 3.2),
        (150, 75, 20, 3.2), (150, 75, 20, 4.5), (200, 75, 20, 3.2), (200, 75, 25, 4.5),
        (250, 75, 25, 4.5), (300, 90, 30, 4.5)
    };

    /// <summary>
    /// Every row repeats an HTable row, and Tees halves each one into a cut tee.
    /// </summary>
    private static readonly (double H, double B, double T1, double T2, double R)[] TeeSources =
    {
        (200, 100, 5.5, 8, 8), (250, 125, 6, 9, 12), (300, 150, 6.5, 9, 13), (350, 175, 7, 11, 14),
        (400, 200, 8, 13, 16), (450, 200, 9, 14, 18), (500, 200, 10, 16, 20), (600, 200, 11, 17, 22),
        (200, 150, 6, 9, 13), (250, 175, 7, 11, 16), (300, 200, 9, 14, 18), (350, 250, 9, 14, 20),
        (400, 300, 10, 16, 22), (450, 300, 11, 18, 24),
        (200, 200, 8, 12, 13), (250, 250, 9, 14, 13), (300, 300, 10, 15, 18), (350, 350, 12, 19, 20),
        (400, 400, 13, 21, 22)
    };
    /// <summary>
    /// Flats crosses these thicknesses with FlatWidth and skips widths under twice the thickness.
    /// </summary>
    private static readonly double[] FlatThickness = [4.5, 6, 9, 12, 16, 19, 22, 25];
    private static readonly double[] FlatWidth = [25, 32, 38, 44, 50, 65, 75, 90, 100, 125, 150];
    public static readonly int[] DefaultPlateRanks = [9, 12, 16, 19, 22, 25, 28, 32, 36, 40];
    /// <summary>
    /// Plates yields one PL section per entry, 15 in all.
    /// </summary>
    private static readonly double[] PlateThickness = [4.5, 6, 9, 12, 16, 19, 22, 25, 28, 32, 36, 40, 45, 50, 60];

    /// <summary>既定鋼材を生成する。</summary>
    public static List<Section> CreateDefaults()
    {
        // The spread order fixes the catalogue order: H, square, round, channel, angle, tee, flat,
        // plate, lip channel, deck.
        List<Section> result =
        [
            .. HSections(), .. SquareTubes(), .. RoundTubes(), .. Channels(),
            .. Angles(), .. Tees(), .. Flats(), .. Plates(), .. LipChannels(), .. Decks()
        ];
        // Ids depend only on the name, so a built-in section gets the same Guid on every run; two
        // sections sharing a name would share an Id.
        foreach (Section section in result) { section.Builtin = true; section.Id = StableId.From("section", section.Name); }
        return result;
    }

    private static IEnumerable<Section> HSections()
    {
        foreach ((double H, double B, double T1, double T2, double R) in HTable)
        {
            // Web plus two flange outstands plus four root fillets, each adding r²(1−π/4), which
            // gives the 0.858 ≈ 4−π factor. For 200×100×5.5×8 with R 8: 1100 + 1512 + 54.9 =
            // 2666.9 mm², i.e. 26.67 cm² and 20.94 kg/m.
            double area = H * T1 + 2 * T2 * (B - T1) + .858 * R * R;
            // Surface is the sharp-cornered outline of the H: 2·200 + 4·100 − 2·5.5 = 789 mm,
            // stored as 0.789. Fireproofing uses the boxed perimeter 2(H+B).
            yield return Shaped(SectionShape.H, $"H-{Dim(H)}x{Dim(B)}x{Dim(T1)}x{Dim(T2)}",
                H, B, T1, T2, R, area, 2 * H + 4 * B - 2 * T1, 2 * (H + B));
        }
    }

    private static IEnumerable<Section> SquareTubes()
    {
        foreach ((double A, double B, double[] ts) in SquareTable)
            foreach (double t in ts)
            {
                double area = SquareTubeArea(A, B, t);
                // R is passed as 2t, the outer corner radius SquareTubeArea assumes. Surface and
                // fireproofing both use the plain outer perimeter.
                yield return Shaped(SectionShape.SquareTube, $"□-{Dim(A)}x{Dim(B)}x{Dim(t)}",
                    A, B, t, t, 2 * t, area, 2 * (A + B), 2 * (A + B));
            }
    }

    /// <summary>内外R部を控除した角形鋼管の概略断面積(mm²)。</summary>
    internal static double SquareTubeArea(double a, double b, double t)
    {
        double corner = 2 * t;
        // 2t(a+b−2t) equals a·b − (a−2t)(b−2t), the ring with sharp corners. Rounding the outer
        // corners at radius 2t and the inner ones at radius t removes (4−π)(4t² − t²). For
        // 100×100×3.2: 1239.04 − 26.37 ≈ 1212.7 mm², about 9.52 kg/m.
        return 2 * t * (a + b - 2 * t) - 0.8584073464102069 * (2 * corner * t - t * t);
    }

    private static IEnumerable<Section> RoundTubes()
    {
        foreach ((double d, double[] ts) in RoundTable)
            foreach (double t in ts)
            {
                // The annulus area π/4·(d² − (d−2t)²) simplifies to πt(d−t); 89.1×3.2 gives about
                // 863.6 mm².
                double area = Math.PI * t * (d - t);
                // B stays 0, and both surface values are the circumference πd.
                yield return Shaped(SectionShape.RoundTube, $"○-{Dim(d)}x{Dim(t)}", d, 0, t, t, 0, area, Math.PI * d, Math.PI * d);
            }
    }

    private static IEnumerable<Section> Channels()
    {
        foreach ((double H, double B, double T1, double T2, double R, double C12) in ChannelTable)
        {
            // Web between the flanges, plus two full flanges, plus two root fillets minus two toe
            // rounds, each pair worth (4−π)/2 ≈ 0.4292 per r². For 75×40×5×7 with R 8 and C12 4:
            // 305 + 560 + 20.6 ≈ 885.6 mm².
            double area = T1 * (H - 2 * T2) + 2 * B * T2 + .4292 * (R * R - C12 * C12);
            yield return Shaped(SectionShape.Channel, $"[-{Dim(H)}x{Dim(B)}x{Dim(T1)}x{Dim(T2)}",
                H, B, T1, T2, R, area, 2 * H + 4 * B - 2 * T1, 2 * (H + B));
        }
    }

    private static IEnumerable<Section> Angles()
    {
        foreach ((double H, double B, double T, double R1, double R2) in AngleTable)
        {
            // Both legs are summed with the corner square counted once. One root fillet is added
            // and two toe rounds are subtracted, each r²(1−π/4) ≈ 0.215r². For 50×50×4 with R1 6.5
            // and R2 3: 384 + 5.2 ≈ 389.2 mm².
            double area = T * (H + B - T) + .215 * (R1 * R1 - 2 * R2 * R2);
            // Both thickness fields carry T and R carries R1; the surface 2(H+B) − 2T for 50×50×4
            // is 192 mm.
            yield return Shaped(SectionShape.Angle, $"L-{Dim(H)}x{Dim(B)}x{Dim(T)}",
                H, B, T, T, R1, area, 2 * (H + B) - 2 * T, 2 * (H + B));
        }
    }

    private static IEnumerable<Section> Tees()
    {
        foreach ((double H, double B, double T1, double T2, double R) in TeeSources)
        {
            // Area is computed on the parent H-section and halved when passed to Shaped, so the
            // tee gets exactly half the parent area.
            double area = H * T1 + 2 * T2 * (B - T1) + .858 * R * R;
            // Depth and the CT name use half the parent depth, so 200×100 becomes
            // CT-100x100x5.5x8.
            double depth = H / 2;
            // For CT-100x100x5.5x8 the surface is 2·100 + 2·100 − 5.5 = 394.5 mm.
            yield return Shaped(SectionShape.Tee, $"CT-{Dim(depth)}x{Dim(B)}x{Dim(T1)}x{Dim(T2)}",
                depth, B, T1, T2, R, area / 2, 2 * depth + 2 * B - T1, 2 * (depth + B));
        }
    }

    private static IEnumerable<Section> Flats()
    {
        foreach (double t in FlatThickness)
            foreach (double width in FlatWidth)
            {
                // The strict comparison keeps a width equal to 2t: at t 19 the widths 25 and 32
                // drop but 38 stays.
                if (width < t * 2) continue;
                double area = t * width;
                // Only width 150 exceeds 125, so only those flats are classed as plate. Surfaces
                // are 2(width+t) in metres, e.g. 0.112 for 6×50.
                yield return new Section
                {
                    Shape = SectionShape.Flat,
                    Category = width > 125 ? SteelCategory.Plate : SteelCategory.Shape,
                    Name = $"FB-{Dim(t)}x{Dim(width)}",
                    A = t, B = width, T1 = t, T2 = t, MassPerMeter = area * 0.001 * PlateDensity,
                    SurfacePerMeter = 2 * (width + t) / 1000, FireproofPerMeter = 2 * (width + t) / 1000,
                    AreaCm2 = area / 100
                };
            }
    }

    private static IEnumerable<Section> Plates()
    {
        // Mass is t × 7.85, the weight of one square metre of t mm plate (9 mm gives 70.65 kg).
        // Surfaces of 2 are the two faces of that square metre, and AreaCm2 stays 0.
        foreach (double t in PlateThickness)
            yield return new Section
            {
                Shape = SectionShape.Plate,
                Category = SteelCategory.Plate,
                Name = $"PL-{Dim(t)}", A = t, T1 = t, T2 = t,
                MassPerMeter = t * PlateDensity,
                SurfacePerMeter = 2, FireproofPerMeter = 2, AreaCm2 = 0
            };
    }

    private static IEnumerable<Section> LipChannels()
    {
        foreach ((double H, double B, double C, double T) in LipTable)
        {
            double length = LipDevelopedLength(H, B, C, T);
            // Sheet area is thickness times centreline length: 100×50×20×2.3 develops to about
            // 224.9 mm, giving 517.2 mm² and 4.06 kg/m.
            double area = T * length;
            // Surface 2·length counts both faces of the sheet, and R carries T.
            yield return Shaped(SectionShape.LipChannel, $"C-{Dim(H)}x{Dim(B)}x{Dim(C)}x{Dim(T)}",
                H, B, T, T, T, area, 2 * length, 2 * (H + B));
        }
    }

    /// <summary>内角半径・先端半径・板厚中心を用いたリップ部が鋼板断面積を求める展開長(mm)。</summary>
    internal static double LipDevelopedLength(double h, double b, double c, double t)
    {
        // Centreline corner radius is the inner radius t plus half the thickness, i.e. 1.5t.
        double inner = t + t / 2;
        // Straight centreline runs of the web, two flanges and two lips, each shortened where a
        // corner begins, plus four quarter arcs totalling 2π·1.5t. For 100×50×20×2.3: 90.8 + 81.6
        // + 30.8 + 21.7 ≈ 224.9 mm.
        return h - t - 2 * inner + 2 * (b - t - 2 * inner) + 2 * (c - t / 2 - inner)
            + 2 * Math.PI * inner;
    }

    private static IEnumerable<Section> Decks()
    {
        (string Name, double Height, double Thickness, double MassPerM)[] deckTable =
        {
            ("デッキ 山高50-1.2", 50, 1.2, 13.5),
            ("デッキ 山高75-1.2", 75, 1.2, 15),
            ("フラットデッキ FD-1.2", 50, 1.2, 12.6),
            ("合成デッキ 75-1.2", 75, 1.2, 16.3)
        };
        // Deck masses come straight from the table, not from an area. A holds the rib height, and
        // surface 1.35 and fireproofing 1 are fixed for every deck.
        foreach ((string Name, double Height, double Thickness, double MassPerM) row in deckTable)
            yield return new Section
            {
                Shape = SectionShape.Deck, Category = SteelCategory.Plate, Name = row.Name,
                A = row.Height, T1 = row.Thickness, T2 = row.Thickness,
                MassPerMeter = row.MassPerM, SurfacePerMeter = 1.35,
                FireproofPerMeter = 1, AreaCm2 = 0
            };
    }

    /// <summary>
    /// Converts mm² to cm² for AreaCm2 and for mass via MassFactor, and mm perimeters to m²/m.
    /// Every section built here is classed as shape.
    /// </summary>
    private static Section Shaped(SectionShape shape, string name, double a, double b, double t1, double t2, double r,
        double areaMm2, double surface, double fireproof) => new()
    {
        Shape = shape, Name = name, A = a, B = b, T1 = t1, T2 = t2, R = r,
        AreaCm2 = areaMm2 / 100, MassPerMeter = areaMm2 / 100 * MassFactor,
        SurfacePerMeter = surface / 1000, FireproofPerMeter = fireproof / 1000,
        Category = SteelCategory.Shape
    };

    /// <summary>
    /// Whole numbers print as integers and others with at most one decimal in invariant culture, so
    /// names use '.' in any locale: 200 gives "200" and 5.5 gives "5.5".
    /// </summary>
    private static string Dim(double value) => value == Math.Floor(value) ? ((int)value).ToString() : value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
}
