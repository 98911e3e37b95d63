namespace SteelHelper.App.Project;

/// <summary>물량 집계의 단위.</summary>
public enum FormulaUnit
{
    /// <summary>
    /// Ton is value zero, so an unset unit defaults to weight.
    /// </summary>
    Ton,     //중량
    Piece,   //개수
    Area,    //전개면적
}

/// <summary>물량 집계의 묶음 단위.</summary>
public enum FormulaGranularity
{
    FloorKind,  //층/부위별
    Member,     //부재별
}
