/*
 * Holds the per-user preferences as public properties whose initialisers are the defaults. Load
 * reads them from a JSON file in the roaming application-data folder and Save writes every public
 * property back. Both ignore I/O and parse failures.
 */
using System.Text.Json;

namespace SteelHelper.App;

/// <summary>
/// 利用者ごとの設定（窓の位置・仕切り・表示の切り替え・前回のファイルなど）。
/// アプリケーションデータのフォルダに JSON で置く。無い・壊れているときは既定値で始める。
/// </summary>
public sealed class AppSettings
{
    public string LastFilePath { get; set; } = "";

    // スナップ
    public bool SnapEnabled { get; set; } = true;
    public int SnapDistancePx { get; set; } = 10;

    // 表示の切り替え
    public bool ShowGrids { get; set; } = true;
    public bool ShowLabels { get; set; } = true;
    public bool ShowNodes { get; set; } = true;
    public bool ShowAttachments { get; set; } = true;
    public bool ShowOtherFloors { get; set; }
    public bool ShowCalibration { get; set; } = true;
    public bool MemberListActiveFloorOnly { get; set; }
    public bool MemberListActivePageOnly { get; set; }

    // 仕切りの位置（論理 px）
    public int SidePanelWidth { get; set; } = 420;
    public int MarkListHeight { get; set; } = 220;
    public int SummaryHeight { get; set; } = 240;

    // 窓の位置と大きさ。WindowX が int.MinValue ならまだ一度も保存していないしるし（左の画面では負になる）。
    public int WindowX { get; set; } = int.MinValue;
    public int WindowY { get; set; } = -1;
    public int WindowWidth { get; set; } = 1400;
    public int WindowHeight { get; set; } = 860;
    public bool WindowMaximized { get; set; }

    /// <summary>母屋・根太の割り付けピッチ mm（前回の値）。</summary>
    public double PurlinPitch { get; set; } = 1000;

    /// <summary>
    /// Rebuilt on each access, and static, so the serializer never writes it into the file.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SteelHelper", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new AppSettings();
            // Properties missing from the file keep their initialiser values, and a file holding
            // JSON null also falls back to a fresh default object.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        try
        {
            // The folder is created first so the very first save works; any exception is
            // swallowed, so a caller cannot tell that the write failed.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
