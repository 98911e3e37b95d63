/*
 * Links one section Id to the Ids of its rigid and pin splice types.
 */
using System;

namespace SteelHelper.Quantity;

// 鋼材ごとの定番ジョイント（剛型・ピン型）
public sealed class StandardSplice
{
    public Guid SectionId { get; set; }
    public Guid RigidTypeId { get; set; }
    public Guid PinTypeId { get; set; }
}
