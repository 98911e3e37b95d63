/*
 * Rebuilds a model's attachment list after a calculation: diaphragm plates at beam-column joints,
 * beam splices, column bases and brace gussets. Generate sorts the existing attachments into
 * manual ones whose source member is still in the result and automatic ones keyed by IdentityKey.
 * When the settings allow, it then runs the four generators. Generated items whose key matches a
 * manual item are dropped. The others inherit Reviewed from the previous automatic item with the
 * same key. Manual items are refreshed through Fill, and the sorted list is written back to both
 * result and model. Fill is shared by the splice and base generators and by manual items, so their
 * contents follow the source member.
 */
#nullable enable

namespace SteelHelper.Quantity;

/// <summary>附属部材（ダイア・継手・柱脚・ガセット）の自動生成</summary>
internal static class AttachmentEngine
{
    public static void Generate(SteelModel model, CalcResult result)
    {
        var settings = model.Settings;
        // 手動ものと求め直した結果をぶつける。同じ名前のキーで手動かを測る——
        // 位置が重なるとは限らないので名前キー
        var manual = model.Attachments.Where(a => a.Manual && SourceAlive(model, result, a)).ToList();
        // Grouping first means duplicate keys among old automatic items keep only the first one,
        // so ToDictionary cannot throw on a repeated key.
        var auto = model.Attachments.Where(a => !a.Manual)
            .GroupBy(IdentityKey).ToDictionary(g => g.Key, g => g.First());
        var manualKeys = manual.Select(IdentityKey).ToHashSet();

        var generated = new List<Attachment>();
        if (settings.GenerateAttachments)
        {
            generated.AddRange(Joints(model, result));
            generated.AddRange(Splices(model, result));
            generated.AddRange(ColumnBases(model, result));
            generated.AddRange(Gussets(model, result));
        }

        foreach (var attachment in generated)
        {
            // 同じキーの手動があれば手動を優先する
            if (manualKeys.Contains(IdentityKey(attachment))) continue;
            // A key seen in the previous run keeps its Reviewed flag. A new key starts reviewed
            // only when the settings do not require review.
            attachment.Reviewed = auto.TryGetValue(IdentityKey(attachment), out var old)
                ? old.Reviewed : !settings.AttachmentsNeedReview;
            result.Attachments.Add(attachment);
        }

        // Manual items are kept even when GenerateAttachments is off. They are re-filled so their
        // plates, bolts and location match the current member.
        foreach (var attachment in manual)
        {
            Fill(model, result, attachment);
            result.Attachments.Add(attachment);
        }

        // Order is by Kind, then by Description compared ordinally, so the list order is stable
        // across runs with the same data.
        result.Attachments.Sort((a, b) => a.Kind == b.Kind
            ? string.CompareOrdinal(a.Description, b.Description)
            : a.Kind.CompareTo(b.Kind));
        // The model now holds the very list in the result, so the next Generate call reads these
        // attachments as the previous ones.
        model.Attachments = result.Attachments;
    }

    /// <summary>同じ算定を繰り返したときに同じキーになる名前</summary>
    private static string IdentityKey(Attachment a) => a.Kind switch
    {
        AttachmentKind.Joint => "J:" + a.NodeKey,
        AttachmentKind.Splice => $"S:{a.SourceMemberId:N}:{a.Position:0.###}",
        AttachmentKind.ColumnBase => $"B:{a.SourceMemberId:N}",
        _ => $"G:{a.SourceMemberId:N}",
    };

    /// <summary>元部材が算定結果に残っているか。消えた部材の手動は次の算定から外れる</summary>
    private static bool SourceAlive(SteelModel model, CalcResult result, Attachment a)
        => a.SourceMemberId != Guid.Empty && result.Members.ContainsKey(a.SourceMemberId);

    // ---- 柱梁接合部（ダイア・コンチ） ----

    private static IEnumerable<Attachment> Joints(SteelModel model, CalcResult result)
    {
        var settings = model.Settings;
        // Type choice: the first type whose form matches the setting, else the first type of any
        // form, else none. Without a type, the rank-up, overhang and grade fall back to settings
        // or the named grade.
        var type = model.DiaphragmTypes.FirstOrDefault(t => t.Form == settings.DiaphragmForm)
            ?? model.DiaphragmTypes.FirstOrDefault();
        var gradeId = type?.GradeId ?? model.GradeByName("SN490B")?.Id;
        foreach (var joint in result.Joints)
        {
            // Joints with no column depth produce no diaphragm.
            if (joint.ColumnDepth <= 0) continue;
            var rankUp = type?.RankUp ?? settings.DiaphragmRankUp;
            var overhang = type?.Overhang ?? settings.DiaphragmOverhang;
            // Thickness comes from the thickest beam flange at the joint, passed through Rank.Up
            // with the rank-up count and the settings' plate ranks.
            var thickness = Rank.Up(joint.MaxFlangeThickness, rankUp, settings.PlateRanks);
            double width, length;
            // Example: a 400 wide column with 25 thick plates gives an inner diaphragm 350 wide
            // (400 − 2×25), clamped at 0. With a 50 overhang, the other forms give 450, because
            // the overhang is added once to each dimension.
            if (settings.DiaphragmForm == DiaphragmForm.Inner)
            {
                // 内ダイアは柱の内法に収める
                width = Math.Max(0, joint.ColumnWidth - thickness * 2);
                length = Math.Max(0, joint.ColumnDepth - thickness * 2);
            }
            else
            {
                width = joint.ColumnWidth + overhang;
                length = joint.ColumnDepth + overhang;
            }
            var name = settings.DiaphragmForm switch
            {
                DiaphragmForm.Through => "通しダイア",
                DiaphragmForm.Inner => "内ダイア",
                _ => "外ダイア",
            };
            // One spec with Count 2 per joint. Circular follows the column shape, and the grade
            // may be null when neither the type nor the named grade resolves.
            var spec = new PlateSpec
            {
                Name = name, Thickness = thickness,
                Width = width, Length = length, Count = 2,
                Circular = joint.ColumnIsRound, GradeId = gradeId,
            };
            var floor = model.FloorById.TryGetValue(joint.FloorId, out var f) ? f : null;
            var column = result.Members.TryGetValue(joint.ColumnId, out var c) ? c : null;
            // NodeKey is the joint key, so IdentityKey gives "J:" plus that key. The description
            // appends the grid label after "・" only when the label is non-empty.
            yield return new Attachment
            {
                Kind = AttachmentKind.Joint, SourceMemberId = joint.ColumnId,
                NodeKey = joint.Key, TypeId = type?.Id, Plates = [spec],
                Location = joint.Location, FloorId = joint.FloorId,
                Description = $"{column?.Member.Name ?? "柱"}（{floor?.Name ?? ""}" +
                    $"{(column?.GridLabel.Length > 0 ? "・" + column.GridLabel : "")}）" +
                    $" {name} PL-{thickness:0.#} x2",
            };
        }
    }

    // ---- 梁継手 ----

    private static IEnumerable<Attachment> Splices(SteelModel model, CalcResult result)
    {
        foreach (var beam in result.Ordered)
        {
            // Only beams and girders that take part in nodes and have a section get splices.
            if (beam.Role is not (KindRole.Beam or KindRole.Girder)
                || !beam.Member.ParticipatesInNodes || beam.Section is null) continue;
            // Beam roles default to Pin and girders to Rigid. The class feeds both the type lookup
            // and the splice description.
            var joint = DefaultJointClass(beam.Role);
            var splice = ResolveSpliceType(model, beam, joint);
            if (splice is null) continue;   // 設定の継手もなければ出さない
            // PositionsFor returns two ratios, start side then end side, so each beam yields up to
            // two splices.
            foreach (var position in PositionsFor(model.Settings, beam))
            {
                // The interpolated point is projected back onto the member segment. Fill then
                // recomputes Location from the ratio when the member has at least two points.
                var location = beam.Member.Start
                    + (beam.Member.End - beam.Member.Start) * position;
                var attachment = new Attachment
                {
                    Kind = AttachmentKind.Splice, SourceMemberId = beam.Member.Id,
                    Position = position, TypeId = splice.Id, Joint = splice.Joint,
                    Location = Geo.ClosestOnSegment(location, beam.Member.Start, beam.Member.End),
                    FloorId = beam.Member.FloorId,
                };
                Fill(model, result, attachment);
                yield return attachment;
            }
        }
    }

    /// <summary>区分ごとの既定。梁はピン、それ以外は剛</summary>
    internal static JointClass DefaultJointClass(KindRole role)
        => role == KindRole.Beam ? JointClass.Pin : JointClass.Rigid;

    /// <summary>材に付けた継手を優先、なければ場所から既定を引く</summary>
    internal static SpliceType? ResolveSpliceType(SteelModel model, MemberResult beam, JointClass joint)
    {
        // A splice type on the member's mark wins when its id resolves in SpliceById. Otherwise
        // the standard splice for the section and joint class is used, and a beam with no section
        // gets null.
        var mark = model.MarkOf(beam.Member);
        if (mark?.SpliceTypeId is { } id && model.SpliceById.TryGetValue(id, out var type))
            return type;
        return beam.Section is null
            ? null
            : model.StandardSpliceFor(beam.Section.Id, joint);
    }

    /// <summary>継手位置の比（梁芯長に対する0〜1）。柱に取り付く端はブラケット長だけ内側に寄せる
    /// （最大で梁長の1/3）</summary>
    internal static IReadOnlyList<double> PositionsFor(ProjectSettings settings, MemberResult beam)
    {
        // Example: a 6000 centre length with a 900 bracket gives 0.15, and both ends on columns
        // give [0.15, 0.85]. A 2000 length gives 0.45, which is clamped to 1/3. An end with no
        // column stays at 0 or 1, and a near-zero length gives no positions.
        var length = beam.CenterLength;
        if (length <= 1e-6) return Array.Empty<double>();
        var bracket = Math.Clamp(settings.BracketLength / length, 0, 1.0 / 3);
        double start = beam.StartNode?.ColumnId is not null ? bracket : 0;
        double end = beam.EndNode?.ColumnId is not null ? 1 - bracket : 1;
        return [start, end];
    }

    // ---- 柱脚 ----

    private static IEnumerable<Attachment> ColumnBases(SteelModel model, CalcResult result)
    {
        // Column bases are made only for participating columns on the lowest floor, and none at
        // all when the model has no lowest floor.
        var lowest = model.LowestFloor;
        if (lowest is null) yield break;
        foreach (var column in result.Ordered)
        {
            if (column.Role != KindRole.Column || !column.Member.ParticipatesInNodes
                || column.Member.FloorId != lowest.Id) continue;
            var attachment = new Attachment
            {
                Kind = AttachmentKind.ColumnBase, SourceMemberId = column.Member.Id,
                Location = column.Member.Start, FloorId = column.Member.FloorId,
            };
            Fill(model, result, attachment);
            // Fill leaves TypeId null when no base type resolves, and such columns are skipped.
            if (attachment.TypeId is not null) yield return attachment;
        }
    }

    // ---- ブレースのガセット ----

    private static IEnumerable<Attachment> Gussets(SteelModel model, CalcResult result)
    {
        // Gusset plates use the grade named SN400B, or no grade when that name is absent.
        var gradeId = model.GradeByName("SN400B")?.Id;
        foreach (var brace in result.Ordered)
        {
            if (brace.Role != KindRole.Brace || !brace.Member.ParticipatesInNodes) continue;
            var plate = StandardLibrary.CreateGusset(brace.Section, model.Settings, gradeId);
            // The count is 2 for a single brace and 4 for a cross brace.
            plate.Count = (brace.Member.Brace == BraceForm.Cross ? 2 : 1) * 2;
            yield return new Attachment
            {
                Kind = AttachmentKind.Gusset, SourceMemberId = brace.Member.Id, Plates = [plate],
                Location = brace.Member.Start, FloorId = brace.Member.FloorId,
                Description = $"{brace.Member.Name} ガセット PL-{plate.Thickness:0.#} x{plate.Count}",
            };
        }
    }

    /// <summary>材の移動・断面替えに追従して中身を算定し直す。上書きしたプレート・ボルト数は
    /// そのまま使う</summary>
    internal static void Fill(SteelModel model, CalcResult result, Attachment attachment)
    {
        // Source and floor may be missing. The descriptions then fall back to generic names and an
        // empty floor name.
        var source = result.Members.TryGetValue(attachment.SourceMemberId, out var s) ? s : null;
        var floor = model.FloorById.TryGetValue(attachment.FloorId, out var f) ? f : null;
        switch (attachment.Kind)
        {
            case AttachmentKind.Splice:
                // An existing TypeId is kept if it still resolves. Otherwise the type is looked up
                // again from the source member with the attachment's own joint class. If neither
                // works, the attachment is left unchanged.
                var type = attachment.TypeId is { } sid && model.SpliceById.TryGetValue(sid, out var st)
                    ? st : source is null ? null : ResolveSpliceType(model, source, attachment.Joint);
                if (type is null) return;
                attachment.TypeId = type.Id;
                // Override plates and the type's plates are both cloned, so editing an attachment
                // never alters the type or the override list.
                attachment.Plates = attachment.PlateOverride?.Select(p => p.Clone()).ToList()
                    ?? type.Plates.Select(p => p.Clone()).ToList();
                attachment.Bolts = attachment.BoltOverride ?? type.TotalBolts;
                attachment.BoltName = type.BoltName;
                // 位置の比から梁芯線上の座標を出す
                if (source is { Member.Points.Count: >= 2 } beam)
                {
                    var start = beam.Member.Start;
                    var end = beam.Member.End;
                    attachment.Location = start + (end - start) * attachment.Position;
                    attachment.FloorId = beam.Member.FloorId;
                }
                var jointName = attachment.Joint == JointClass.Rigid ? "剛" : "ピン";
                attachment.Description = $"{source?.Member.Name ?? "梁"} 継手 {attachment.Position:0.##} 位置" +
                    $" {jointName} {type.BoltName} x{attachment.Bolts}本";
                break;

            case AttachmentKind.ColumnBase:
                // The same pattern as splices: an existing base TypeId first, then a resolution
                // from the column's mark or section.
                var @base = attachment.TypeId is { } bid && model.BaseById.TryGetValue(bid, out var bt)
                    ? bt : ResolveBaseType(model, source);
                if (@base is null) return;
                attachment.TypeId = @base.Id;
                attachment.Plates = attachment.PlateOverride?.Select(p => p.Clone()).ToList()
                    ?? [@base.BasePlate.Clone(), @base.RibPlate.Clone()];
                attachment.Bolts = attachment.BoltOverride ?? @base.AnchorCount;
                attachment.BoltName = @base.AnchorName;
                attachment.Description = $"{source?.Member.Name ?? "柱"}（{floor?.Name ?? ""}）" +
                    $"柱脚 {@base.Name} BPL-{@base.BasePlate.Thickness:0.#} {@base.AnchorName}" +
                    $" x{attachment.Bolts}本";
                break;

            // Joint and gusset contents are not derived from a type, so only a plate override
            // replaces their plates. Otherwise the generated or stored plates stay.
            case AttachmentKind.Joint:
            case AttachmentKind.Gusset:
                if (attachment.PlateOverride is not null)
                    attachment.Plates = attachment.PlateOverride.Select(p => p.Clone()).ToList();
                break;
        }
    }

    /// <summary>
    /// With no column the result is null. The mark's base type wins when it resolves, and otherwise
    /// a standard type is chosen from the section and the model's base types.
    /// </summary>
    private static BaseType? ResolveBaseType(SteelModel model, MemberResult? column)
    {
        if (column is null) return null;
        var mark = model.MarkOf(column.Member);
        if (mark?.BaseTypeId is { } id && model.BaseById.TryGetValue(id, out var type)) return type;
        return StandardLibrary.BaseTypeFor(column.Section, model.BaseTypes);
    }

}
