/*
 * Stores an attachment's kind, source, type, plates, bolts and user state. CarryOverFrom moves
 * user state from an earlier instance, and Clone makes a copy with its own id and plate lists.
 */
#nullable enable

namespace SteelHelper.Quantity;

/// <summary>附属部材。ダイアフラム・梁継手・柱脚・ブレースのガセット。
/// 算定で自動生成し、手動のものは生成で置き換えずに残す</summary>
public sealed class Attachment
{
    /// <summary>
    /// Each instance, including each Clone, gets a fresh id, so identity across runs relies on
    /// kind, member and position rather than Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public AttachmentKind Kind { get; set; }
    /// <summary>元部材（柱なら柱、梁・ブレースなら元材）</summary>
    public Guid SourceMemberId { get; set; }
    /// <summary>柱梁接合部のキー</summary>
    public string NodeKey { get; set; } = "";
    /// <summary>梁の端点からの位置。0〜1</summary>
    public double Position { get; set; }

    /// <summary>型式（ダイアフラムはDiaphragmType、継手はSpliceType、柱脚はBaseType）</summary>
    public Guid? TypeId { get; set; }
    /// <summary>継手の剛ピン。接合種別を見るので型とは別に持つ</summary>
    public JointClass Joint { get; set; }

    /// <summary>プレート。継手は型のコピー、柱脚はベース＋リブ、他は生成値</summary>
    public List<PlateSpec> Plates { get; set; } = [];
    /// <summary>
    /// A null override means Fill takes the count and plates from the resolved type. A non-null one
    /// replaces them on each refill.
    /// </summary>
    public int? BoltOverride { get; set; }
    public List<PlateSpec>? PlateOverride { get; set; }

    /// <summary>手動は生成で置き換えない。元部材の移動・断面替えには追従する</summary>
    public bool Manual { get; set; }
    /// <summary>確認済み。再算定では同じキーの前回の値を引き継ぐ</summary>
    public bool Reviewed { get; set; } = true;
    public string Memo { get; set; } = "";

    public int Bolts { get; set; }
    /// <summary>
    /// Computed from the current plates, so it is 0 with no plates.
    /// </summary>
    public double Weight => Plates.Sum(p => p.Weight);

    /// <summary>生成した配置</summary>
    public Pt Location { get; set; }
    public Guid FloorId { get; set; }
    /// <summary>表示・目録用</summary>
    public string Description { get; set; } = "";
    public string BoltName { get; set; } = "";

    /// <summary>前の附属部材から手動・確認済み・メモを引き継ぐ。手動なら型・剛ピン・上書き値も引き継ぐ</summary>
    public void CarryOverFrom(Attachment old)
    {
        Manual = old.Manual;
        Reviewed = old.Reviewed;
        Memo = old.Memo;
        // Type, joint class and overrides are copied only for manual items, because automatic
        // items get them from generation. The override plates are cloned, not shared.
        if (old.Manual)
        {
            TypeId = old.TypeId;
            Joint = old.Joint;
            PlateOverride = old.PlateOverride?.Select(p => p.Clone()).ToList();
            BoltOverride = old.BoltOverride;
        }
    }

    public Attachment Clone()
    {
        // MemberwiseClone shares the lists, so both plate lists are replaced with clones. Edits to
        // the copy's plates then leave the source untouched.
        var c = (Attachment)MemberwiseClone();
        c.Id = Guid.NewGuid();
        c.PlateOverride = PlateOverride?.Select(p => p.Clone()).ToList();
        c.Plates = Plates.Select(p => p.Clone()).ToList();
        return c;
    }

    public override string ToString() => Description;
}
