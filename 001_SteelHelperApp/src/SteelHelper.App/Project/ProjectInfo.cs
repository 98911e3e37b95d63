/*
 * Holds the calculation sheet's header text fields, empty by default, and a creation date set to
 * today when the object is constructed.
 */
namespace SteelHelper.App.Project;

/// <summary>計算書ヘッダ情報</summary>
public sealed class ProjectInfo
{
    public string Name { get; set; } = "";
    public string Site { get; set; } = "";
    public string Author { get; set; } = "";
    public string Memo { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Today;
}
