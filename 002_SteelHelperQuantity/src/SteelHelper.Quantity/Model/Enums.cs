/*
 * Declares the enumerations shared across the quantity model, covering member roles, section
 * shapes, attachment and pickup options, length handling, grid axes and the kinds of warning that
 * validation reports.
 */
namespace SteelHelper.Quantity;

/// <summary>
/// The explicit values keep these numbers fixed even if the members are reordered.
/// </summary>
public enum SteelCategory
{
    Shape = 0,
    Plate = 1,
    Bolt = 2,
}

/// <summary>
/// Validation places Column and Post in one duplicate group, and Girder, Beam and Purlin in
/// another. Brace and Deck each form their own group, and every other role falls into a shared last
/// group.
/// </summary>
public enum KindRole
{
    Column,
    Girder,
    Beam,
    Post,
    Brace,
    Purlin,
    Deck,
    Other,
}

public enum MemberRank
{
    Primary,
    Secondary,
    Misc,
}

public enum SectionShape
{
    H,
    SquareTube,
    RoundTube,
    Channel,
    Angle,
    Tee,
    Flat,
    Plate,
    /// <summary>リップ溝形鋼</summary>
    LipChannel,
    /// <summary>鉄骨デッキ。</summary>
    Deck,
}

public enum AttachmentKind
{
    Joint,
    Splice,
    ColumnBase,
    Gusset,
}

public enum MemberShape
{
    Point,
    Line,
    Area,
    Direct,
}

public enum JointClass { Rigid, Pin }
public enum DiaphragmForm { Through, Inner, Outer }
public enum BoltKind { S10T, F10T }
public enum AnchorKind { ABR400, ABM400 }
public enum BaseForm { Exposed, Wrapped, Embedded }
public enum BraceForm { Single, Cross, Horizontal }
public enum FireproofKind { None, SprayedRockwool, Board }

public enum PickupMode
{
    BodyOnly,
    AutoAttachments,
    ReviewAttachments,
}

public enum LengthRounding
{
    None,
    Millimeter,
    Stock,
}

public enum LengthBasis
{
    CenterToCenter,
    Product,
}

public enum GridAxis { X, Y }
public enum ElevationShape { Column, Beam, Brace }

/// <summary>
/// Each Warning carries one of these values together with a message and an optional member id.
/// </summary>
public enum WarningKind
{
    NoMark,
    Orphan,
    EmptyGridCross,
    ColumnNotStacked,
    OddLength,
    EmptySpan,
    Unreviewed,
    NoSection,
    NegativeWeight,
    BeamAcrossColumn,
    AlignmentMismatch,
    Duplicate,
}
