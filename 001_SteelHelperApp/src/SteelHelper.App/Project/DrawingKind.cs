namespace SteelHelper.App.Project;

/// <summary>도면의 성격.</summary>
public enum DrawingKind
{
    /// <summary>
    /// Plan is value zero, so an unset DrawingKind reads as Plan.
    /// </summary>
    Plan,       //평면도
    Elevation,  //입면도
    List,       //주각/가새 같은 리스트형
    Reference,  //참고도
}
