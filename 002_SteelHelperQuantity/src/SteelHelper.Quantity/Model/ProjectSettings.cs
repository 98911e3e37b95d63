/*
 * Holds the quantity settings: pickup mode, length basis and rounding, stock lengths, node
 * tolerance, loss factors per category, diaphragm and beam length defaults, and plate ranks.
 * FactorFor maps a steel category to its factor. Clone gives the lists fresh copies.
 */
using System.Collections.Generic;

namespace SteelHelper.Quantity;

/// <summary>集計の設定</summary>
public sealed class ProjectSettings
{
    /// <summary>ピックアップの方針</summary>
    public PickupMode Mode { get; set; } = PickupMode.AutoAttachments;

    /// <summary>付属品の正味率</summary>
    public double AttachmentFactor { get; set; } = 1.0;

    public LengthBasis Basis { get; set; } = LengthBasis.CenterToCenter;
    public LengthRounding Rounding { get; set; } = LengthRounding.None;
    public double RoundingUnit { get; set; } = 100;

    /// <summary>
    /// A new list is made for each instance, so instances never share it.
    /// </summary>
    public List<double> StockLengths { get; set; } = [6, 8, 9, 10, 12];

    /// <summary>節点検出の許容差 (mm)</summary>
    public double Tolerance { get; set; } = 100;

    public bool UseGridDistance { get; set; }

    /// <summary>
    /// FactorFor uses these three factors. Any other category gets 1.0.
    /// </summary>
    public double ShapeFactor { get; set; } = 1.02;
    public double PlateFactor { get; set; } = 1.04;
    public double BoltFactor { get; set; } = 1.05;

    public int DiaphragmRankUp { get; set; } = 1;
    public double DiaphragmOverhang { get; set; } = 25;
    public DiaphragmForm DiaphragmForm { get; set; } = DiaphragmForm.Through;

    /// <summary>
    /// Spreading the values into a new list keeps edits here from changing
    /// SectionLibrary.DefaultPlateRanks.
    /// </summary>
    public List<int> PlateRanks { get; set; } = [.. SectionLibrary.DefaultPlateRanks];

    public double BracketLength { get; set; } = 50;
    public double MinBeamLength { get; set; } = 800;
    public double MaxBeamLength { get; set; } = 6000;

    /// <summary>付属品を作るか</summary>
    public bool GenerateAttachments => Mode != PickupMode.BodyOnly;

    /// <summary>付属品を検討対象として表示するか</summary>
    public bool AttachmentsNeedReview => Mode == PickupMode.ReviewAttachments;

    /// <summary>部材の分類ごとの正味率</summary>
    public double FactorFor(SteelCategory category) => category switch
    {
        SteelCategory.Shape => ShapeFactor,
        SteelCategory.Plate => PlateFactor,
        SteelCategory.Bolt => BoltFactor,
        _ => 1.0,
    };

    /// <summary>
    /// A memberwise copy would share StockLengths and PlateRanks, so both are rebuilt below.
    /// </summary>
    public ProjectSettings Clone()
    {
        var clone = (ProjectSettings)MemberwiseClone();
        clone.StockLengths = [.. StockLengths];
        clone.PlateRanks = [.. PlateRanks];
        return clone;
    }
}
