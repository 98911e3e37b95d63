/*
 * Defines a member kind (role, shape, rank, color, order) and builds the default list of kinds.
 * CreateDefaults gives each default kind an Id from StableId.From using its name, instead of a new
 * random Guid.
 */
using System;
using System.Collections.Generic;

namespace SteelHelper.Quantity;

/// <summary>部材の種類</summary>
public sealed class MemberKind
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    public KindRole Role { get; set; } = KindRole.Other;

    public MemberShape Shape { get; set; }

    public MemberRank Rank { get; set; }

    public int Color { get; set; }

    public int Order { get; set; }

    public override string ToString() => Name;
}

/// <summary>標準の種類</summary>
public static class MemberKindLibrary
{
    public static List<MemberKind> CreateDefaults()
    {
        int order = 0;
        // The local function increments the captured order, so the defaults get Order 0 to 7 in
        // the order listed.
        MemberKind Kind(string name, MemberShape shape, MemberRank rank, int color, KindRole role)
            => new() { Id = StableId.From("kind", name), Name = name, Shape = shape, Rank = rank, Color = color, Role = role, Order = order++ };
        return
        [
            Kind("柱", MemberShape.Point, MemberRank.Primary, -3130318, KindRole.Column),
            Kind("大梁", MemberShape.Line, MemberRank.Primary, -14127386, KindRole.Girder),
            Kind("小梁", MemberShape.Line, MemberRank.Primary, -12474148, KindRole.Beam),
            Kind("間柱", MemberShape.Point, MemberRank.Secondary, -1539554, KindRole.Post),
            Kind("ブレース", MemberShape.Line, MemberRank.Primary, -13722033, KindRole.Brace),
            Kind("母屋・根太", MemberShape.Line, MemberRank.Secondary, -2575072, KindRole.Purlin),
            Kind("デッキ", MemberShape.Area, MemberRank.Secondary, -7566196, KindRole.Deck),
            Kind("その他", MemberShape.Line, MemberRank.Misc, -7584066, KindRole.Other),
        ];
    }
}
