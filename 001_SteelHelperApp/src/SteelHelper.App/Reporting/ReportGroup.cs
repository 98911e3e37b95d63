namespace SteelHelper.App.Reporting;

/// <summary>보고서를 묶음으로 펼칠 때의 묶음 이름. 목차에 이 순서대로 선다.</summary>
public enum ReportGroup
{
    /// <summary>
    /// Declaration order is contents order, so inserting a member reorders the contents.
    /// </summary>
    Summary,     //첫 쪽 바로 다음에 서는 부재 집계표
    Detail,      //목록, 정척표, 품셈별
    Attachment,  //정산표, F.C.U.
    Record,      //치수유지, 누락 대조
}
