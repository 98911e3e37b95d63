/*
 * Runs a fixed series of estimate checks over a finished CalcResult and its SteelModel, adding a
 * Warning to result.Warnings for each problem instead of throwing or stopping. Most checks walk
 * result.Ordered and filter members by role, by the IsDirect and ParticipatesInNodes flags and by
 * point count. The grid check instead builds X/Y intersections from model.Grids and tests column
 * start points and girder segments against them, floor by floor. The checks share only the
 * warnings list, so the call order sets only the order in which warnings appear.
 */
using SteelHelper.Quantity;

namespace SteelHelper.Quantity
{
    /// <summary>
    /// 見積チェック。通り芯との関係を組み込んだルール集。
    /// </summary>
    internal static class Validation
    {
        // ---- 実行 ------------------------------------------------------

        public static void Run(SteelModel model, CalcResult result)
        {
            UnassignedMarks(model, result);
            OrphanBeams(model, result);
            BeamsAcrossColumns(model, result);
            OddLengths(model, result);
            Duplicates(model, result);
            NegativeWeights(result);
            // Runs before UnreviewedAttachments, so the single summary warning about unreviewed
            // attachments always comes last.
            GridChecks(model, result);
            UnreviewedAttachments(model, result);
        }

        // ---- 個別チェック ----------------------------------------------

        /// <summary>符号が未割当</summary>
        private static void UnassignedMarks(SteelModel model, CalcResult result)
        {
            foreach (var b in result.Ordered)
            {
                if (b.Member.IsDirect) continue;
                if (b.Member.MarkId == null)
                {
                    result.Warnings.Add(new Warning(
                        WarningKind.NoMark,
                        $"「{Label(b)}」に符号が割り当てられていません",
                        b.Member.Id));
                }
                else if (b.Section == null)
                {
                    result.Warnings.Add(new Warning(
                        WarningKind.NoSection,
                        $"「{Label(b)}」の符号に断面が設定されていません",
                        b.Member.Id));
                }
            }
        }

        /// <summary>取り付き先が欠ける梁。</summary>
        private static void OrphanBeams(SteelModel model, CalcResult result)
        {
            foreach (var b in result.Ordered)
            {
                // Only girders and beams that take part in node resolution are checked. The
                // else-if chain gives each beam at most one Orphan warning, and the both-ends case
                // is tested first.
                if ((b.Role is KindRole.Girder or KindRole.Beam) == false) continue;
                if (!b.Member.ParticipatesInNodes) continue;

                if (b.StartNode == null && b.EndNode == null)
                {
                    result.Warnings.Add(new Warning(
                        WarningKind.Orphan,
                        $"「{Label(b)}」は両端とも取り付き先が見つかりません",
                        b.Member.Id));
                }
                else if (b.StartNode == null)
                {
                    result.Warnings.Add(new Warning(
                        WarningKind.Orphan,
                        $"「{Label(b)}」の始点に取り付き先が見つかりません",
                        b.Member.Id));
                }
                else if (b.EndNode == null)
                {
                    result.Warnings.Add(new Warning(
                        WarningKind.Orphan,
                        $"「{Label(b)}」の終点に取り付き先が見つかりません",
                        b.Member.Id));
                }
            }
        }

        /// <summary>
        /// 梁が柱をまたぐ。
        /// </summary>
        private static void BeamsAcrossColumns(SteelModel model, CalcResult result)
        {
            foreach (var b in result.Ordered)
            {
                if (b.Role is not (KindRole.Girder or KindRole.Beam)) continue;
                if (!b.Member.ParticipatesInNodes) continue;
                // Start and End need at least two points; shorter beams are skipped rather than
                // risk a bad split test.
                if (b.Member.Points.Count < 2) continue;

                double level = NodeEngine.BeamLevel(model, b);
                // The ratios are computed at the beam's own level and space. One warning is raised
                // per beam, carrying the count of columns crossed rather than one warning per
                // column.
                var splits = BeamSplitter.SplitRatios(model, b.Member.Start, b.Member.End, level, b.Member.SpaceId);
                if (splits.Count == 0) continue;

                result.Warnings.Add(new Warning(
                    WarningKind.BeamAcrossColumn,
                    $"「{Label(b)}」が柱を {splits.Count} 本またいでいます" +
                    "（柱の位置で分けてください）",
                    b.Member.Id));
            }
        }

        /// <summary>長さが極端。</summary>
        private static void OddLengths(SteelModel model, CalcResult result)
        {
            var s = model.Settings;
            foreach (var b in result.Ordered)
            {
                if (b.Role is not (KindRole.Girder or KindRole.Beam)) continue;
                double len = b.LengthM;
                // LengthM is in metres and the settings limits are compared in millimetres. For
                // example, a 0.15 m beam becomes 150 and is flagged as short if MinBeamLength were
                // 300. Zero or negative lengths are skipped here.
                if (len <= 0) continue;

                if (len * 1000 < s.MinBeamLength)
                {
                    result.Warnings.Add(new Warning(
                        WarningKind.OddLength,
                        $"「{Label(b)}」の長さが {len:0.000}m と極端に短いです",
                        b.Member.Id));
                }
                else if (len * 1000 > s.MaxBeamLength)
                {
                    result.Warnings.Add(new Warning(
                        WarningKind.OddLength,
                        $"「{Label(b)}」の長さが {len:0.000}m と極端に長いです",
                        b.Member.Id));
                }
            }
        }

        /// <summary>階・役割が同じで位置も同じ部材</summary>
        private static void Duplicates(SteelModel model, CalcResult result)
        {
            // The tolerance is never below 1.0. Members are grouped by floor and by
            // PlacementGroup, so a column and a girder at the same spot are not compared, while
            // Girder, Beam and Purlin are compared with each other.
            double tol = Math.Max(1.0, model.Settings.Tolerance);
            var groups = result.Ordered
                .Where(r => !r.Member.IsDirect && r.Member.Points.Count > 0)
                .GroupBy(r => (r.Member.FloorId, PlacementGroup(r.Role)));

            foreach (var g in groups)
            {
                // 重複が 3 本以上でも 1 本ごとに知らせる。
                // 先に見つけた部材を代表にして残りを警告する。いずれかの向きに
                // 重なっていれば同じ位置とみなす。
                var representatives = new List<MemberResult>();
                foreach (var r in g)
                {
                    // Each member is compared only with earlier representatives, never with
                    // earlier duplicates. A member within tolerance of a duplicate but not of its
                    // representative becomes a new representative.
                    var representative = representatives.FirstOrDefault(s => SamePlace(s, r, tol));
                    if (representative == null)
                    {
                        representatives.Add(r);
                        continue;
                    }
                    result.Warnings.Add(new Warning(
                        WarningKind.Duplicate,
                        $"{r.Floor?.Name} の「{Label(r)}」は「{Label(representative)}」と同じ位置に" +
                        "重なっています",
                        r.Member.Id));
                }
            }
        }

        /// <summary>役割を群にまとめる（柱、横架材、ほかは自分同士）。</summary>
        private static int PlacementGroup(KindRole role) => role switch
        {
            KindRole.Column or KindRole.Post => 0,
            KindRole.Girder or KindRole.Beam or KindRole.Purlin => 1,
            KindRole.Brace => 2,
            KindRole.Deck => 3,
            _ => 4,
        };

        /// <summary>同じ置き方か。点列が同じか、向きだけ反対か。</summary>
        private static bool SamePlace(MemberResult a, MemberResult b, double tol)
        {
            var p = a.Member.Points;
            var q = b.Member.Points;
            // The point counts must match exactly, and the level offsets must agree within tol,
            // before any point is compared.
            if (p.Count != q.Count) return false;
            if (Math.Abs(a.Member.LevelOffset - b.Member.LevelOffset) > tol) return false;

            // Both orders are tracked in one pass. For example, p=(0,0),(5,0) and q=(5,0),(0,0)
            // fail forward at i=0 but stay reverse, so the result is true. The loop exits as soon
            // as both orders have failed.
            bool forward = true;
            bool reverse = true;
            for (int i = 0; i < p.Count; i++)
            {
                if (p[i].DistanceTo(q[i]) > tol) forward = false;
                if (p[i].DistanceTo(q[q.Count - 1 - i]) > tol) reverse = false;
                if (!forward && !reverse) return false;
            }
            return true;
        }

        /// <summary>マイナス重量。</summary>
        private static void NegativeWeights(CalcResult result)
        {
            foreach (var b in result.Ordered)
            {
                // Only strictly negative design weights are reported; zero passes.
                if (b.DesignWeight >= 0) continue;
                result.Warnings.Add(new Warning(
                    WarningKind.NegativeWeight,
                    $"「{Label(b)}」の重量が {b.DesignWeight:0.0}kg とマイナスです",
                    b.Member.Id));
            }
        }

        /// <summary>未確認の付帯部材があれば件数を知らせる。</summary>
        private static void UnreviewedAttachments(SteelModel model, CalcResult result)
        {
            // Nothing is reported unless the settings ask for review. Otherwise one summary
            // warning with a null member id carries the count.
            if (!model.Settings.AttachmentsNeedReview) return;
            int n = result.UnreviewedCount;
            if (n <= 0) return;
            result.Warnings.Add(new Warning(
                WarningKind.Unreviewed,
                $"未確認の付帯部材が {n} 件あります",
                null));
        }

        /// <summary>
        /// 通り芯との関係によるチェック。
        /// 交点ごとに階を登って柱を調べ、柱間の全スパンに大梁があるかを調べる。
        /// </summary>
        private static void GridChecks(SteelModel model, CalcResult result)
        {
            var xGrids = model.Grids.Where(g => g.Axis == GridAxis.X).OrderBy(g => g.Coordinate).ToList();
            var yGrids = model.Grids.Where(g => g.Axis == GridAxis.Y).OrderBy(g => g.Coordinate).ToList();
            // Without grid lines on both axes there are no intersections, so every grid check is
            // skipped.
            if (xGrids.Count == 0 || yGrids.Count == 0) return;

            // The tolerance is the larger of the model tolerance and the engine's grid snap
            // tolerance.
            double tol = Math.Max(model.Settings.Tolerance, QuantityEngine.GridSnapTolerance);
            var floors = model.OrderedFloors;
            if (floors.Count == 0) return;

            // Columns are matched by their start point only. Girders need two points so that their
            // Start–End segment exists.
            var columns = result.Ordered
                .Where(r => r.Role == KindRole.Column && r.Member.Points.Count > 0).ToList();
            var girders = result.Ordered
                .Where(r => r.Role == KindRole.Girder && r.Member.Points.Count >= 2).ToList();

            // 交点に柱がない。最上階は無いのが普通なので調べない。
            foreach (var gx in xGrids)
            foreach (var gy in yGrids)
            {
                var cross = new Pt(gx.Coordinate, gy.Coordinate);
                var hit = columns.Where(c => (c.Member.Start - cross).Length <= tol)
                                 .Select(c => c.Member.FloorId).ToHashSet();
                // The hit set holds the floors that have a column at this intersection.
                // Intersections with no column on any floor are not checked at all.
                if (hit.Count == 0) continue;

                foreach (var f in floors)
                {
                    // The last entry of OrderedFloors is the floor skipped here.
                    if (f.Id == floors[floors.Count - 1].Id) continue;
                    if (!hit.Contains(f.Id))
                    {
                        result.Warnings.Add(new Warning(
                            WarningKind.EmptyGridCross,
                            $"{f.Name} の {gx.Name}-{gy.Name} に柱がありません",
                            null));
                    }
                }
            }

            // スパンに梁がない
            void SpanCheck(List<Grid> along, List<Grid> across, GridAxis axis, Floor floor)
            {
                // Each pair of adjacent grid lines along the axis is crossed with every grid line
                // on the other axis. For example, X lines at 0 and 6000 with a Y line at 0 give
                // a=(0,0) and b=(6000,0).
                for (int i = 0; i + 1 < along.Count; i++)
                foreach (var cg in across)
                {
                    Pt a = axis == GridAxis.X
                        ? new Pt(along[i].Coordinate, cg.Coordinate)
                        : new Pt(cg.Coordinate, along[i].Coordinate);
                    Pt b = axis == GridAxis.X
                        ? new Pt(along[i + 1].Coordinate, cg.Coordinate)
                        : new Pt(cg.Coordinate, along[i + 1].Coordinate);

                    // The column presence test ignores floors. A span is checked on every floor
                    // once columns stand at both ends on any floor.
                    bool hasA = columns.Any(c => (c.Member.Start - a).Length <= tol);
                    bool hasB = columns.Any(c => (c.Member.Start - b).Length <= tol);
                    if (!hasA || !hasB) continue;

                    bool covered = girders.Any(g =>
                        g.Member.FloorId == floor.Id && Covers(g, a, b, tol));
                    // One girder on this floor must pass within tol of both ends; pieces that each
                    // reach only one end do not count. The first entry of floors is never
                    // reported.
                    if (!covered && floor.Id != floors[0].Id)
                    {
                        result.Warnings.Add(new Warning(
                            WarningKind.EmptySpan,
                            $"{floor.Name} の {cg.Name}通り {along[i].Name}〜{along[i + 1].Name} " +
                            "に大梁がありません",
                            null));
                    }
                }
            }

            foreach (var floor in floors)
            {
                // Each floor is checked in both directions: spans along X lines, then spans along
                // Y lines.
                SpanCheck(xGrids, yGrids, GridAxis.X, floor);   // X 通りに沿ったスパン
                SpanCheck(yGrids, xGrids, GridAxis.Y, floor);
            }
        }

        /// <summary>梁の線が 2 点を通っているか（許容差つき）。</summary>
        private static bool Covers(MemberResult girder, Pt a, Pt b, double tol)
        {
            return Geo.DistanceToSegment(a, girder.Member.Start, girder.Member.End) <= tol
                && Geo.DistanceToSegment(b, girder.Member.Start, girder.Member.End) <= tol;
        }

        /// <summary>
        /// Uses the member name, then the kind name, then the literal fallback "部材".
        /// </summary>
        private static string Label(MemberResult r) =>
            string.IsNullOrEmpty(r.Member.Name) ? r.Kind?.Name ?? "部材" : r.Member.Name;
    }
}
