namespace SteelHelper.App.Reporting;

/// <summary>보고서 한 줄(표 하나)을 어떤 종류가 그릴지.</summary>
public enum ReportKind
{
    //부재 집계
    MarkSummary,     //마크별 산출집계표 - 마크 하나에 행 하나
    /// <summary>
    /// Numeric values follow declaration order, so inserting a kind shifts every later value; the
    /// headed groups are comments only.
    /// </summary>
    GradeSummary,    //강종별 조립부재 중량현황표 - 강종 하나에 행 하나
    FloorSummary,    //층별 부위별 중량표
    PlateSummary,    //판재별 중량표

    //부재 목록
    MemberList,      //부재 리스트
    WeightBreakdown, //강재 중량표 (단중이 열로 선다)
    LengthSheet,     //강재 정척표

    //품셈별
    JointList,       //접합부 리스트
    SpliceList,      //이음부 리스트
    BaseList,        //주각부 리스트
    BoltSummary,     //볼트 집계표
    CoatingSummary,  //도장표면적표
    DeckSummary,     //Deck plate 물량표

    //외장
    ZoneSummary,     //구간별 중량표

    //현황
    MarkList,        //마크 리스트
}
