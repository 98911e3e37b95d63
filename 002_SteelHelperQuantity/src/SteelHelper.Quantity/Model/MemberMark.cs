/*
 * Holds a mark that ties a member to its kind, section, grade, splice type and base type by Id.
 * Any nullable Id may be unset, and FloorIds lists the floors the mark applies to.
 */
using System;
using System.Collections.Generic;

namespace SteelHelper.Quantity;

/// <summary>符号。種類・断面・材質・継手・柱脚の ID を持つ。</summary>
public sealed class MemberMark
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    public Guid KindId { get; set; }
    public Guid? SectionId { get; set; }
    public Guid? GradeId { get; set; }
    public Guid? SpliceTypeId { get; set; }
    public Guid? BaseTypeId { get; set; }

    public List<Guid> FloorIds { get; set; } = [];

    public FireproofKind Fireproof { get; set; }
    public bool Painted { get; set; } = true;
    public string Memo { get; set; } = "";

    public override string ToString() => Name;
}
