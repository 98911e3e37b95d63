/*
 * Places one splice on a beam near a picked point. It yields nothing unless the beam has two
 * points, nonzero length and a splice type from its mark or the section's standard one. Otherwise
 * it runs the quantity calculation to learn which ends meet a column and cuts the beam into spans
 * at column positions. It then returns the end of the picked span nearer the point, moved inward
 * by the bracket length.
 */
using SteelHelper.Quantity;

namespace SteelHelper.App;

/// <summary>種類の決まった Id（MemberKindLibrary の標準の種類）</summary>
public static class KindRoles
{
    /// <summary>継手を置く鉄骨梁（大梁）</summary>
    public static readonly Guid SteelBeamKindId = StableId.From("kind", "大梁");
}

/// <summary>継手の位置（梁芯長に対する 0〜1）と、それが入る区間（柱で区切った梁の区間の比）</summary>
public sealed record SpliceSpot(double Position, (double Start, double End) Span);

/// <summary>
/// 梁の上で指した点に継手の位置を出す。梁を柱で区切った区間（BeamSplitter）のうち指した区間の両端で、
/// 柱に取り付く端はブラケット長だけ内側に寄せる（AttachmentEngine.PositionsFor と同じ決め方）。
/// 指した点に近い方の 1 か所を返す。継手の型が引けなければ返さない。
/// </summary>
public static class SpliceLocator
{
    public static IEnumerable<SpliceSpot> FindSpots(SteelModel model, Member beam, Pt at)
    {
        var a = beam.Start;
        var b = beam.End;
        var length = (b - a).Length;
        if (beam.Points.Count < 2 || length <= 1e-6) yield break;

        // 継手の型（符号の継手、なければ断面の定番）がなければ置けない
        var section = model.SectionOf(beam);
        var joint = model.RoleOf(beam) == KindRole.Beam ? JointClass.Pin : JointClass.Rigid;
        var hasType = model.MarkOf(beam)?.SpliceTypeId is { } id && model.SpliceById.ContainsKey(id)
            || section is not null && model.StandardSpliceFor(section.Id, joint) is not null;
        if (!hasType) yield break;

        // 端が柱に取り付くかは算定の節点で見る
        var result = QuantityEngine.Calculate(model);
        if (!result.Members.TryGetValue(beam.Id, out var r)) yield break;

        var level = model.FloorOf(beam)?.Level ?? 0;
        var spans = BeamSplitter.Segments(BeamSplitter.SplitRatios(model, a, b, level, beam.SpaceId));
        var t = Math.Clamp(Geo.ParameterOnSegment(at, a, b), 0, 1);
        var span = spans.First(s => t <= s.End + 1e-9);

        // 途中の区切りは柱の位置。ブラケットは区間の 1/3 まで
        var bracket = Math.Clamp(model.Settings.BracketLength / length, 0, (span.End - span.Start) / 3);
        var start = span.Start + (span.Start > 0 || r.StartNode?.ColumnId is not null ? bracket : 0);
        var end = span.End - (span.End < 1 || r.EndNode?.ColumnId is not null ? bracket : 0);
        // A point exactly midway between the two ends takes the start end.
        yield return new SpliceSpot(Math.Abs(t - start) <= Math.Abs(end - t) ? start : end, span);
    }
}
