namespace SteelHelper.App.Reporting;

/// <summary>
/// 보고서 하나에 실려 한 덩이로 인쇄되는 표 하나. 종목(부재표, F.C.U., 강재중량표)을 가리지 않는다.
/// </summary>
public interface IReportPart
{
    /// <summary>표제.</summary>
    string Title { get; }

    /// <summary>가로쓰기 쪽인가.</summary>
    bool Landscape { get; }
}
