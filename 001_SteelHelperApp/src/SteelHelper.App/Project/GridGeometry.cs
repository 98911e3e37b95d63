/*
 * Stores a grid line as end points A and B on a drawing page, defaulting to page 1.
 */
using System.Drawing;

namespace SteelHelper.App.Project;

/// <summary>通り芯</summary>
public sealed class GridGeometry
{
    public Guid DrawingId { get; set; }
    public PointF A { get; set; }
    public PointF B { get; set; }
    public int PageNumber { get; set; } = 1;
}
