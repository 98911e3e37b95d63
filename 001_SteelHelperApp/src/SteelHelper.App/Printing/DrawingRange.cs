using SteelHelper.App.Project;
using SteelHelper.App.Reporting;

namespace SteelHelper.App.Printing;

/// <summary>어느 범위를 출력할 것인가.</summary>
public enum DrawingRange
{
    /// <summary>화면에 펼쳐진 도면만.</summary>
    CurrentPage,

    /// <summary>부재 리스트가 있는 도면 전부.</summary>
    PagesWithMembers,

    /// <summary>현재 도면의 분할 그룹 전부.</summary>
    CurrentDrawing,
}
