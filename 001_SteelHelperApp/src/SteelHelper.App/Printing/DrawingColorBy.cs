/*
 * Chooses whether drawing colors follow an item's kind or its zone.
 */
using SteelHelper.App.Pdf;
using System.Drawing.Drawing2D;

namespace SteelHelper.App.Printing;

/// <summary>
/// 図面の色分けをどの基準で行うか。
/// </summary>
public enum DrawingColorBy
{
    Kind,
    Zone,
}
