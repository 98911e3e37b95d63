namespace SteelHelper.App.Reporting;

/// <summary>쪽 범위 안에서 흐르는 조각의 종류.</summary>
public enum FlowItemKind
{
    Text,         //줄글
    Rule,         //구분선
    TableHeader,  //표 머리줄
    Cells,        //표 행
    Spacer,       //여백
    Custom,       //찍는 쪽이 알아서 그리는 조각
}
