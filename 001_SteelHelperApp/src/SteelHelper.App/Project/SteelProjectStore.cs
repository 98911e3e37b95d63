/*
 * Saves and loads a project as a zip archive that holds one JSON entry for the model and one
 * uncompressed PDF entry per drawing, each named by the drawing's Id. Save turns the in-memory
 * project into the private DTO classes through ToDto. It copies any existing file to a backup
 * folder, writes a temporary file and then moves it over the target. Load reads the DTOs back,
 * rejects a newer format version, rebuilds the project through FromDto and then attaches each
 * drawing whose PDF entry exists. Both Save and Load end by setting FilePath and clearing Dirty,
 * and Copy reuses the member DTO round trip to clone one member.
 */
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using SteelHelper.App.Pdf;
using SteelHelper.Quantity;

namespace SteelHelper.App.Project;

/// <summary>
/// 物件ファイル（project.json と図面 PDF をまとめた zip）の保存と読み込み。
/// </summary>
public static class SteelProjectStore {
  /// <summary>
  /// Enums are written as names rather than numbers, and null properties are left out, so lists
  /// absent from the JSON come back as null and FromDto has to handle that.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new() {
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = { new JsonStringEnumConverter() },
  };

  /// <summary>
  /// Name of the single JSON entry; Load throws InvalidDataException when it is missing.
  /// </summary>
  private const string EntryProject = "project.json";
  /// <summary>
  /// Drawing entries are named as this prefix, then the Guid in "N" format (32 hex digits, no
  /// hyphens), then ".pdf"; Save and Load must build the name the same way.
  /// </summary>
  private const string DrawingFolder = "drawings/";

  public static void Save(SteelProject project, string path) {
    // Backup runs before anything is written, so the previous file is copied even if the write
    // later fails.
    if (File.Exists(path)) Backup(path);

    // Writing to path + ".tmp" leaves the existing file untouched until the new archive is
    // complete.
    string temp = path + ".tmp";
    try {
      // Disposing the zip and the stream at the end of this block finishes the archive on disk, so
      // the delete and move below must come after it.
      using (FileStream file = new(temp, FileMode.Create, FileAccess.Write)) {
        using ZipArchive zip = new(file, ZipArchiveMode.Create);
        // In Create mode ZipArchive allows only one open entry at a time, so each entry stream is
        // closed by its using before the next entry is created.
        using (StreamWriter writer = new(zip.CreateEntry(EntryProject, CompressionLevel.Optimal).Open())) {
          writer.Write(JsonSerializer.Serialize(ToDto(project), Json));
        }
        // PDFs are stored with NoCompression, while the JSON entry uses Optimal.
        foreach (PdfDocumentSource doc in project.Drawings) {
          using Stream entry = zip.CreateEntry(DrawingFolder + doc.Id.ToString("N") + ".pdf", CompressionLevel.NoCompression).Open();
          entry.Write(doc.Bytes, 0, doc.Bytes.Length);
        }
      }
      // File.Move with two arguments fails if the target exists, so the old file is deleted first;
      // from here until the move, the old content exists only in the backup.
      if (File.Exists(path)) File.Delete(path);
      File.Move(temp, path);
    } finally {
      // After a successful move the temp file is gone; this cleanup only acts when an exception
      // left it behind, and any delete error is ignored.
      if (File.Exists(temp)) TryDelete(temp);
    }
    // FilePath and Dirty change only when the move succeeded; an exception leaves both as they
    // were.
    project.FilePath = path;
    project.Dirty = false;
  }

  /// <summary>
  /// 上書き前のファイルをローカルのバックアップフォルダへ日時付きで複製し、物件ごとに新しい 10 件だけ残す。
  /// </summary>
  private static void Backup(string path) {
    // The empty catch means a failed backup never stops the save.
    try {
      // Backups go to SteelHelper\backup under the user's LocalApplicationData folder, shared by
      // all projects.
      string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SteelHelper", "backup");
      Directory.CreateDirectory(dir);
      string name = Path.GetFileNameWithoutExtension(path);
      // The copy always gets the .sthp extension, and two saves within the same second overwrite
      // one copy. The suffix "_yyyyMMdd_HHmmss" is 1+8+1+6 = 16 characters, which the filter below
      // checks. That format sorts in time order as text, so sorting descending and skipping 10
      // keeps the newest ten.
      File.Copy(path, Path.Combine(dir, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}.sthp"), true);
      // 「名前_日付_時刻」の長さのものだけ数える（「名前_…」という別の物件のバックアップは外す）
      foreach (string old in Directory.GetFiles(dir, name + "_*.sthp").Where(f => Path.GetFileNameWithoutExtension(f).Length == name.Length + 16).OrderByDescending(f => f).Skip(10))
        TryDelete(old);
    } catch {
    }
  }

  /// <summary>
  /// Errors are swallowed; a file that cannot be deleted is simply left in place.
  /// </summary>
  private static void TryDelete(string path) { try { File.Delete(path); } catch { } }

  /// <summary>
  /// A round trip through MemberDto gives a new Member with the same field values and its own
  /// RawPoints list. The new Guid keeps the clone from sharing the original's Id.
  /// </summary>
  public static Member Copy(Member member) {
    Member copy = MemberDto.From(member).ToMember();
    copy.Id = Guid.NewGuid();
    return copy;
  }

  /// <summary>
  /// Throws InvalidDataException for a missing project entry, for JSON that is a literal null and
  /// for a newer format version; the zip stays open until the method returns.
  /// </summary>
  public static SteelProject Load(string path) {
    using ZipArchive zip = ZipFile.OpenRead(path);
    ProjectDto dto;
    using (StreamReader reader = new((zip.GetEntry(EntryProject) ?? throw new InvalidDataException("物件ファイルの中身が見つかりません。")).Open())) {
      dto = JsonSerializer.Deserialize<ProjectDto>(reader.ReadToEnd(), Json) ?? throw new InvalidDataException("物件ファイルを読めません。");
    }
    // Versions equal to or lower than the current one are accepted; a file without the field reads
    // as version 0.
    if (dto.FormatVersion > SteelProject.FormatVersion) throw new InvalidDataException("この物件ファイルは、より新しいバージョンの 建築鉄骨ヘルパー で保存されています。アプリを更新してください。");

    // The model is rebuilt before the drawings, which are read from the archive afterwards.
    SteelProject project = FromDto(dto);

    // A null Drawings list adds no drawings.
    foreach (DrawingDto d in dto.Drawings ?? []) {
      var entry = zip.GetEntry(DrawingFolder + d.Id.ToString("N") + ".pdf");
      // A drawing whose PDF entry is missing is skipped without an error, while members and pages
      // that use its Id are still loaded.
      if (entry == null) continue;
      using Stream s = entry.Open();
      using MemoryStream ms = new();
      // The bytes are copied into memory because the archive is disposed when Load returns.
      s.CopyTo(ms);
      // The saved Id is restored so that the Guids in members and pages still match this drawing.
      project.Drawings.Add(new PdfDocumentSource(ms.ToArray(), d.DisplayName, d.SourcePath) { Id = d.Id });
    }
    project.FilePath = path;
    project.Dirty = false;
    return project;
  }

  /// <summary>
  /// Only non-builtin sections and only Manual attachments are saved. Grid geometry comes from the
  /// GridGeometries dictionary keyed by grid Id and is null when none exists, so it is left out of
  /// the JSON. The Pages dictionary, keyed by (drawing Id, page number), becomes a flat list.
  /// </summary>
  private static ProjectDto ToDto(SteelProject p) => new() {
    FormatVersion = SteelProject.FormatVersion,
    Info = p.Info,
    Settings = p.Settings,
    Floors = p.Model.Floors,
    Zones = p.Model.Zones,
    Kinds = p.Model.Kinds,
    Grades = p.Model.Grades,
    Sections = [.. p.Model.Sections.Where(s => !s.Builtin)],
    Marks = p.Model.Marks,
    SpliceTypes = p.Model.SpliceTypes,
    BaseTypes = p.Model.BaseTypes,
    DiaphragmTypes = p.Model.DiaphragmTypes,
    StandardSplices = p.Model.StandardSplices,
    Adjustments = p.Model.Adjustments,
    Grids = [.. p.Model.Grids.Select(g => new GridDto {
      Id = g.Id,
      Axis = g.Axis,
      Name = g.Name,
      Coordinate = g.Coordinate,
      Geometry = p.GridGeometries.GetValueOrDefault(g.Id),
    })],
    Members = [.. p.Model.Members.Select(MemberDto.From)],
    Attachments = [.. p.Model.Attachments.Where(a => a.Manual).Select(AttachmentDto.From)],
    Drawings = [.. p.Drawings.Select(d => new DrawingDto { Id = d.Id, DisplayName = d.DisplayName, SourcePath = d.SourcePath })],
    Pages = [.. p.Pages.Select(kv => new PageDto {
      Drawing = kv.Key.Item1,
      Page = kv.Key.Item2,
      Kind = kv.Value.Kind,
      Calibration = CalibrationDto.From(kv.Value.Calibration),
    })],
  };

  /// <summary>
  /// A null Info or Settings is replaced by a new default object.
  /// </summary>
  private static SteelProject FromDto(ProjectDto dto) {
    SteelProject project = new() { Info = dto.Info ?? new ProjectInfo() };
    SteelModel model = project.Model;
    model.Settings = dto.Settings ?? new ProjectSettings();
    // Floors, Kinds, Grades, SpliceTypes, BaseTypes, DiaphragmTypes and StandardSplices replace
    // the new model's lists only when saved non-empty. Zones, Marks and Adjustments always replace
    // theirs, falling back to empty.
    if (dto.Floors is { Count: > 0 }) model.Floors = dto.Floors;
    model.Zones = dto.Zones ?? [];
    if (dto.Kinds is { Count: > 0 }) model.Kinds = dto.Kinds;
    if (dto.Grades is { Count: > 0 }) model.Grades = dto.Grades;
    // Saved sections are appended to whatever Sections the new model starts with, not swapped in.
    if (dto.Sections is { Count: > 0 }) model.Sections.AddRange(dto.Sections);
    model.Marks = dto.Marks ?? [];
    if (dto.SpliceTypes is { Count: > 0 }) model.SpliceTypes = dto.SpliceTypes;
    if (dto.BaseTypes is { Count: > 0 }) model.BaseTypes = dto.BaseTypes;
    if (dto.DiaphragmTypes is { Count: > 0 }) model.DiaphragmTypes = dto.DiaphragmTypes;
    if (dto.StandardSplices is { Count: > 0 }) model.StandardSplices = dto.StandardSplices;
    model.Adjustments = dto.Adjustments ?? [];
    // Grids are reset before rebuilding, so only the saved grids remain.
    model.Grids = [];
    foreach (GridDto g in dto.Grids ?? []) {
      model.Grids.Add(new Grid { Id = g.Id, Axis = g.Axis, Name = g.Name, Coordinate = g.Coordinate });
      // Grid geometry lives in the project's dictionary, not on Grid, and is added only when it
      // was saved.
      if (g.Geometry != null) project.GridGeometries[g.Id] = g.Geometry;
    }
    model.Members = [.. (dto.Members ?? []).Select(m => m.ToMember())];
    model.Attachments = [.. (dto.Attachments ?? []).Select(a => a.ToAttachment())];
    // A page without calibration gets a new PageCalibration; if a key appears twice, the later
    // entry wins.
    foreach (PageDto p in dto.Pages ?? [])
      project.Pages[(p.Drawing, p.Page)] = new PageSetting { Kind = p.Kind, Calibration = p.Calibration?.ToCalibration() ?? new PageCalibration() };
    // Runs after every model list has been assigned.
    model.InvalidateLookups();
    return project;
  }

  /// <summary>
  /// The null! initializers are overwritten by JSON values; properties absent from the file stay
  /// null, which FromDto covers with ?? and Count checks.
  /// </summary>
  private sealed class ProjectDto {
    public int FormatVersion { get; set; }
    public ProjectInfo Info { get; set; } = null!;
    public ProjectSettings Settings { get; set; } = null!;
    public List<Floor> Floors { get; set; } = null!;
    public List<MemberKind> Kinds { get; set; } = null!;
    public List<SteelGrade> Grades { get; set; } = null!;
    public List<Section> Sections { get; set; } = null!;
    public List<MemberMark> Marks { get; set; } = null!;
    public List<SpliceType> SpliceTypes { get; set; } = null!;
    public List<BaseType> BaseTypes { get; set; } = null!;
    public List<DiaphragmType> DiaphragmTypes { get; set; } = null!;
    public List<StandardSplice> StandardSplices { get; set; } = null!;
    public List<WeightAdjustment> Adjustments { get; set; } = null!;
    public List<Zone> Zones { get; set; } = null!;
    public List<GridDto> Grids { get; set; } = null!;
    public List<MemberDto> Members { get; set; } = null!;
    public List<AttachmentDto> Attachments { get; set; } = null!;
    public List<DrawingDto> Drawings { get; set; } = null!;
    public List<PageDto> Pages { get; set; } = null!;
  }

  /// <summary>
  /// Holds a Grid's fields plus its optional geometry, so the geometry can be saved together with
  /// the grid.
  /// </summary>
  private sealed class GridDto {
    public Guid Id { get; set; }
    public GridAxis Axis { get; set; }
    public string Name { get; set; } = "";
    public double Coordinate { get; set; }
    public GridGeometry? Geometry { get; set; }
  }

  private sealed class DrawingDto {
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = "";
    public string SourcePath { get; set; } = "";
  }

  /// <summary>
  /// Drawing and Page together form the key of the project's Pages dictionary.
  /// </summary>
  private sealed class PageDto {
    public Guid Drawing { get; set; }
    public int Page { get; set; }
    public DrawingKind Kind { get; set; }
    public CalibrationDto? Calibration { get; set; }
  }

  /// <summary>
  /// PageCalibration's Alignment is stored as two separate anchors, AnchorA and AnchorB.
  /// </summary>
  private sealed class CalibrationDto {
    public double RotationRad { get; set; }
    public PointF? SkewA { get; set; }
    public PointF? SkewB { get; set; }
    public ReferenceDimension? RefX { get; set; }
    public ReferenceDimension? RefY { get; set; }
    public AlignmentAnchor? AnchorA { get; set; }
    public AlignmentAnchor? AnchorB { get; set; }

    public static CalibrationDto From(PageCalibration c) => new() {
      RotationRad = c.RotationRad, SkewA = c.SkewA, SkewB = c.SkewB, RefX = c.RefX, RefY = c.RefY,
      AnchorA = c.Alignment?.First, AnchorB = c.Alignment?.Second,
    };

    public PageCalibration ToCalibration() {
      PageCalibration c = new() { RotationRad = RotationRad, SkewA = SkewA, SkewB = SkewB, RefX = RefX, RefY = RefY };
      // Alignment is rebuilt only when both anchors are present; with one missing, it stays unset.
      if (AnchorA != null && AnchorB != null) c.Alignment = new PageAlignment(AnchorA, AnchorB);
      return c;
    }
  }

  /// <summary>
  /// Count defaults to 1 and Visible to true, so JSON without these properties still yields a
  /// counted, visible member.
  /// </summary>
  private sealed class MemberDto {
    public Guid Id { get; set; }
    public Guid DrawingId { get; set; }
    public int PageNumber { get; set; }
    public List<double> Raw { get; set; } = [];
    public string Name { get; set; } = "";
    public Guid? MarkId { get; set; }
    public Guid KindId { get; set; }
    public Guid FloorId { get; set; }
    public MemberShape Shape { get; set; }
    public Guid? SectionOverrideId { get; set; }
    public Guid? GradeOverrideId { get; set; }
    public double TopExtension { get; set; }
    public double BottomExtension { get; set; }
    public double LevelOffset { get; set; }
    public double Rotation { get; set; }
    public BraceForm Brace { get; set; }
    public double Pitch { get; set; }
    public double PitchSpan { get; set; }
    public double? PitchAngle { get; set; }
    public double LengthOverride { get; set; }
    public LengthRounding? RoundingOverride { get; set; }
    public double DirectWeight { get; set; }
    public double DirectPaintArea { get; set; }
    public double DirectFireproofArea { get; set; }
    public int Count { get; set; } = 1;
    public bool? Painted { get; set; }
    public FireproofKind? Fireproof { get; set; }
    public double WeightAdjust { get; set; }
    public string AdjustMemo { get; set; } = "";
    public Guid? ZoneId { get; set; }
    public int Color { get; set; }
    public bool Visible { get; set; } = true;
    public string Memo { get; set; } = "";
    public int Order { get; set; }

    /// <summary>
    /// RawPoints are flattened into one list of alternating X and Y values.
    /// </summary>
    public static MemberDto From(Member m) => new() {
      Id = m.Id, DrawingId = m.DrawingId, PageNumber = m.PageNumber,
      Raw = [.. m.RawPoints.SelectMany(p => new[] { p.X, p.Y })],
      Name = m.Name, MarkId = m.MarkId, KindId = m.KindId, FloorId = m.FloorId, Shape = m.Shape,
      SectionOverrideId = m.SectionOverrideId, GradeOverrideId = m.GradeOverrideId,
      TopExtension = m.TopExtension, BottomExtension = m.BottomExtension, LevelOffset = m.LevelOffset,
      Rotation = m.Rotation, Brace = m.Brace, Pitch = m.Pitch, PitchSpan = m.PitchSpan, PitchAngle = m.PitchAngle,
      LengthOverride = m.LengthOverride, RoundingOverride = m.RoundingOverride,
      DirectWeight = m.DirectWeight, DirectPaintArea = m.DirectPaintArea, DirectFireproofArea = m.DirectFireproofArea,
      Count = m.Count, Painted = m.Painted, Fireproof = m.Fireproof,
      WeightAdjust = m.WeightAdjust, AdjustMemo = m.AdjustMemo, ZoneId = m.ZoneId,
      Color = m.Color, Visible = m.Visible, Memo = m.Memo, Order = m.Order,
    };

    public Member ToMember() {
      Member m = new() {
        Id = Id, DrawingId = DrawingId, PageNumber = PageNumber, Name = Name,
        MarkId = MarkId, KindId = KindId, FloorId = FloorId, Shape = Shape,
        SectionOverrideId = SectionOverrideId, GradeOverrideId = GradeOverrideId,
        TopExtension = TopExtension, BottomExtension = BottomExtension, LevelOffset = LevelOffset,
        Rotation = Rotation, Brace = Brace, Pitch = Pitch, PitchSpan = PitchSpan, PitchAngle = PitchAngle,
        LengthOverride = LengthOverride, RoundingOverride = RoundingOverride,
        DirectWeight = DirectWeight, DirectPaintArea = DirectPaintArea, DirectFireproofArea = DirectFireproofArea,
        Count = Count, Painted = Painted, Fireproof = Fireproof,
        WeightAdjust = WeightAdjust, AdjustMemo = AdjustMemo, ZoneId = ZoneId,
        Color = Color, Visible = Visible, Memo = Memo, Order = Order,
      };
      // Values are read in pairs, so an odd trailing value is ignored; Raw [1,2,3,4,5] gives
      // points (1,2) and (3,4).
      for (int i = 0; i + 1 < Raw.Count; i += 2) m.RawPoints.Add(new Pt(Raw[i], Raw[i + 1]));
      return m;
    }
  }

  /// <summary>
  /// Only attachments with Manual set reach this DTO through ToDto.
  /// </summary>
  private sealed class AttachmentDto {
    public Guid Id { get; set; }
    public AttachmentKind Kind { get; set; }
    public Guid SourceMemberId { get; set; }
    public string NodeKey { get; set; } = "";
    public double Position { get; set; }
    public Guid? TypeId { get; set; }
    public JointClass Joint { get; set; }
    public List<PlateSpec>? PlateOverride { get; set; }
    public int? BoltOverride { get; set; }
    public bool Manual { get; set; }
    public bool Reviewed { get; set; }
    public string Memo { get; set; } = "";
    public Guid FloorId { get; set; }

    /// <summary>
    /// PlateOverride is assigned by reference, so the DTO holds the attachment's own list.
    /// </summary>
    public static AttachmentDto From(Attachment a) => new() {
      Id = a.Id, Kind = a.Kind, SourceMemberId = a.SourceMemberId, NodeKey = a.NodeKey,
      Position = a.Position, TypeId = a.TypeId, Joint = a.Joint,
      PlateOverride = a.PlateOverride, BoltOverride = a.BoltOverride,
      Manual = a.Manual, Reviewed = a.Reviewed, Memo = a.Memo, FloorId = a.FloorId,
    };

    public Attachment ToAttachment() => new() {
      Id = Id, Kind = Kind, SourceMemberId = SourceMemberId, NodeKey = NodeKey,
      Position = Position, TypeId = TypeId, Joint = Joint,
      PlateOverride = PlateOverride, BoltOverride = BoltOverride,
      Manual = Manual, Reviewed = Reviewed, Memo = Memo, FloorId = FloorId,
    };
  }
}
