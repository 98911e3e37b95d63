/*
 * Handles MainForm's drawing and project commands. Grid and origin picks on the canvas call back
 * into delegates that record grids or origins in _project and update the page calibration, then
 * redraw through RefreshData and RefreshOverlays. Drawing and page navigation, adding PDFs and
 * copying formulas check _license first. New, open and save go through ConfirmDiscard and the
 * Dirty flag. A page needs a reference scale before grids or an origin can be picked, and a page's
 * alignment is built automatically from the grids only while it has none.
 */
using SteelHelper.App.Project;
using SteelHelper.Quantity;
using SteelHelper.App.Pdf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace SteelHelper.App;

public sealed partial class MainForm : DpiAwareForm
{
	/// <summary>
	/// Picks one grid line per pass, then calls itself again so the user can keep picking grids
	/// until a pick or the dialog is cancelled. The page must already be calibrated.
	/// </summary>
	private void PickGrid(ToolStripButton button)
	{
		if (Current == null)
		{
			EnterSelectMode();
			return;
		}
		// Captured now, so the grid is recorded against the drawing that was current when picking
		// began; the page index is read later, inside the callback.
		PdfDocumentSource drawing = Current;
		PageCalibration c = Calibration;
		if (c == null || !c.IsCalibrated)
		{
			MessageBox.Show(this, "先に基準寸法を設定してください。", "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
			EnterSelectMode();
			return;
		}
		SetMode(button);
		_canvas.StartTwoPointPick(OverlayColors.GridPicked, delegate(System.Drawing.PointF a, System.Drawing.PointF b)
		{
			Grid grid = _project.Model.Grids.LastOrDefault();
			// A line that is more vertical than horizontal is an X grid. For example, a=(100,0)
			// and b=(102,500) give dx=2 < dy=500, so the axis is X.
			GridAxis axis = ((Math.Abs(b.X - a.X) < Math.Abs(b.Y - a.Y)) ? GridAxis.X : GridAxis.Y);
			// The name defaults to "X1" when no grid exists yet, otherwise to the one after the
			// last grid's name. The coordinate is prefilled when the page is aligned, and the
			// lambda lets the dialog measure the spacing from a base grid chosen there.
			using (GridInputDialog gridInputDialog = new GridInputDialog(_project.Model, axis, (grid == null) ? "X1" : Dialogs.GridsDialog.NextName(grid.Name), MeasureGridCoordinate(a, b, axis), (Grid baseGrid) => MeasureGridSpacing(a, b, baseGrid)))
			{
				if (gridInputDialog.ShowDialog(this) != DialogResult.OK)
				{
					EnterSelectMode();
					return;
				}
				_project.AddGrid(gridInputDialog.Axis, gridInputDialog.GridName, gridInputDialog.Coordinate, new GridGeometry
				{
					DrawingId = drawing.Id,
					PageNumber = _canvas.PageIndex,
					A = a,
					B = b
				});
				// Runs before the refresh, so an alignment derived from the new grid is already
				// shown in the overlays.
				TryAutoAlign(drawing.Id, _canvas.PageIndex);
				RefreshData();
				RefreshOverlays();
				PickGrid(button);
			}
		}, EnterSelectMode);
	}

	/// <summary>
	/// Maps the midpoint of the picked segment into building coordinates and keeps the component
	/// that matches the axis. Returns null unless the page is both calibrated and aligned.
	/// </summary>
	private double? MeasureGridCoordinate(System.Drawing.PointF a, System.Drawing.PointF b, GridAxis axis)
	{
		PageCalibration c = Calibration;
		if (c == null || !c.IsCalibrated || !c.IsAligned)
		{
			return null;
		}
		Pt building = SteelProject.ToBuilding(c, new Pt((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0));
		return (axis == GridAxis.X) ? building.X : building.Y;
	}

	/// <summary>
	/// Gives the picked line's distance from a base grid, but only when that grid was drawn on this
	/// same drawing and page. On an aligned page the result is a signed difference of building
	/// coordinates. Otherwise it is the unsigned perpendicular distance in mm from the picked
	/// midpoint to the base line.
	/// </summary>
	private double? MeasureGridSpacing(System.Drawing.PointF a, System.Drawing.PointF b, Grid baseGrid)
	{
		PageCalibration c = Calibration;
		if (c == null || !c.IsCalibrated)
		{
			return null;
		}
		if (!_project.GridGeometries.TryGetValue(baseGrid.Id, out GridGeometry baseGeometry))
		{
			return null;
		}
		PdfDocumentSource current = Current;
		if (current == null)
		{
			return null;
		}
		if (baseGeometry.DrawingId != current.Id || baseGeometry.PageNumber != _canvas.PageIndex)
		{
			return null;
		}
		Pt p = new Pt((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
		if (c.IsAligned)
		{
			Pt pickedAt = SteelProject.ToBuilding(c, p);
			Pt baseAt = SteelProject.ToBuilding(c, new Pt((baseGeometry.A.X + baseGeometry.B.X) / 2.0, (baseGeometry.A.Y + baseGeometry.B.Y) / 2.0));
			return (baseGrid.Axis == GridAxis.X) ? pickedAt.X - baseAt.X : pickedAt.Y - baseAt.Y;
		}
		// Any point outside the calibration's mm conversion makes the spacing unknown.
		if (!c.ToMm(new System.Drawing.PointF((float)p.X, (float)p.Y)).HasValue || !c.ToMm(baseGeometry.A).HasValue || !c.ToMm(baseGeometry.B).HasValue)
		{
			return null;
		}
		System.Drawing.PointF picked = c.ToMm(new System.Drawing.PointF((float)p.X, (float)p.Y)).Value;
		System.Drawing.PointF baseA = c.ToMm(baseGeometry.A).Value;
		System.Drawing.PointF baseB = c.ToMm(baseGeometry.B).Value;
		Pt baseDirection = new Pt(baseB.X - baseA.X, baseB.Y - baseA.Y);
		// A zero-length base line has no direction to measure from.
		if (baseDirection.Length < 1E-06)
		{
			return null;
		}
		// Projects the picked point onto the base line and measures the remaining offset. For
		// example, baseA=(0,0), baseB=(0,1000) and picked=(6000,300) give unit (0,1), along=300,
		// foot (0,300) and a distance of 6000.
		Pt toPicked = new Pt(picked.X - baseA.X, picked.Y - baseA.Y);
		Pt unit = baseDirection.Normalized();
		double along = toPicked.Dot(unit);
		Pt foot = new Pt(baseA.X + unit.X * along, baseA.Y + unit.Y * along);
		return (new Pt(picked.X, picked.Y) - foot).Length;
	}

	/// <summary>
	/// Picks a single point and asks which building coordinates it has. Like PickGrid, it needs the
	/// page to be calibrated first.
	/// </summary>
	private void PickOrigin()
	{
		PdfDocumentSource drawing = Current;
		if (drawing == null)
		{
			return;
		}
		PageCalibration pageCalibration = Calibration;
		if (pageCalibration == null || !pageCalibration.IsCalibrated)
		{
			MessageBox.Show(this, "先に基準寸法を設定してください。", "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		SetMode(null);
		_canvas.StartPick(PickShape.Polyline, OverlayColors.Alignment, 1, 1, delegate(List<System.Drawing.PointF> points)
		{
			using (OriginDialog originDialog = new OriginDialog())
			{
				if (originDialog.ShowDialog(this) != DialogResult.OK)
				{
					EnterSelectMode();
				}
				else
				{
					// Marks the project dirty and redraws only when an origin was actually set.
					if (SetOrigin(_project.CalibrationOf(drawing.Id, _canvas.PageIndex), points[0], originDialog.X, originDialog.Y))
					{
						_project.Dirty = true;
						RefreshData();
						RefreshOverlays();
					}
					EnterSelectMode();
				}
			}
		}, EnterSelectMode);
	}

	/// <summary>
	/// Builds an alignment from two anchors. The picked point becomes (x,y), and the point 1000 mm
	/// to its right in calibrated mm space becomes (x+1000,y), so building X follows the calibrated
	/// mm X direction. Returns false and leaves the calibration unchanged if either conversion
	/// fails.
	/// </summary>
	private static bool SetOrigin(PageCalibration calibration, System.Drawing.PointF pdf, double x, double y)
	{
		if (!calibration.ToMm(pdf).HasValue)
		{
			return false;
		}
		System.Drawing.PointF mm = calibration.ToMm(pdf).Value;
		if (!calibration.FromMm(new System.Drawing.PointF((float)(mm.X + 1000.0), mm.Y)).HasValue)
		{
			return false;
		}
		System.Drawing.PointF xPdf = calibration.FromMm(new System.Drawing.PointF((float)(mm.X + 1000.0), mm.Y)).Value;
		calibration.Alignment = new PageAlignment(new AlignmentAnchor(pdf, x, y), new AlignmentAnchor(xPdf, x + 1000.0, y));
		return true;
	}

	/// <summary>
	/// Sets a page alignment from grid intersections, but only when the page has none yet. It needs
	/// at least one X and one Y grid drawn on this page, plus a second grid on either axis.
	/// </summary>
	private void TryAutoAlign(Guid drawingId, int page)
	{
		PageCalibration pageCalibration = _project.CalibrationOf(drawingId, page);
		if (pageCalibration.Alignment != null)
		{
			return;
		}
		List<Grid> onPage = (from g in _project.Model.Grids
			where _project.GridGeometries.TryGetValue(g.Id, out var geo) && geo.DrawingId == drawingId && geo.PageNumber == page
			select g).ToList();
		List<Grid> xs = onPage.Where((Grid g) => g.Axis == GridAxis.X).ToList();
		List<Grid> ys = onPage.Where((Grid g) => g.Axis == GridAxis.Y).ToList();
		if (xs.Count == 0 || ys.Count == 0 || (xs.Count < 2 && ys.Count < 2))
		{
			return;
		}
		Grid anchorX = xs[0];
		Grid anchorY = ys[0];
		// With a single X grid, ys must hold at least two grids, so the second anchor is X1∩Y2;
		// otherwise it is X2∩Y1. For example, xs=[X1,X2] and ys=[Y1] give the anchors X1∩Y1 and
		// X2∩Y1, and each anchor's building point comes from the two grids' coordinates.
		Grid otherX = ((xs.Count < 2) ? xs[0] : xs[1]);
		Grid otherY = ((xs.Count < 2) ? ys[1] : ys[0]);
		System.Drawing.PointF? anchorPdf = PdfPointOf(anchorX, anchorY);
		System.Drawing.PointF? otherPdf = PdfPointOf(otherX, otherY);
		// If either intersection cannot be found, no alignment is set and the project stays
		// unchanged.
		if (anchorPdf.HasValue && otherPdf.HasValue)
		{
			pageCalibration.Alignment = new PageAlignment(new AlignmentAnchor(anchorPdf.Value, anchorX.Coordinate, anchorY.Coordinate), new AlignmentAnchor(otherPdf.Value, otherX.Coordinate, otherY.Coordinate));
			_project.Dirty = true;
		}
	}

	/// <summary>2 本の通り芯を図面で引いた線の交点（PDF 座標）。どちらかが図面で引いたものでなければ null</summary>
	private System.Drawing.PointF? PdfPointOf(Grid a, Grid b)
	{
		if (!_project.GridGeometries.TryGetValue(a.Id, out GridGeometry ga) || !_project.GridGeometries.TryGetValue(b.Id, out GridGeometry gb))
		{
			return null;
		}
		// Each line is passed as its start point A and its direction B−A. A null from
		// Geo.LineIntersection is passed on as null.
		Pt? p = Geo.LineIntersection(new Pt(ga.A.X, ga.A.Y), new Pt(ga.B.X - ga.A.X, ga.B.Y - ga.A.Y), new Pt(gb.A.X, gb.A.Y), new Pt(gb.B.X - gb.A.X, gb.B.Y - gb.A.Y));
		return p.HasValue ? new System.Drawing.PointF((float)p.Value.X, (float)p.Value.Y) : null;
	}

	/// <summary>
	/// Edits the kind stored in the page setting of the current drawing and page. Cancelling
	/// changes nothing.
	/// </summary>
	private void ChooseDrawingKind()
	{
		PdfDocumentSource current = Current;
		if (current == null)
		{
			return;
		}
		PageSetting pageSetting = _project.PageOf(current.Id, _canvas.PageIndex);
		using DrawingKindDialog drawingKindDialog = new DrawingKindDialog(pageSetting.Kind);
		if (drawingKindDialog.ShowDialog(this) == DialogResult.OK)
		{
			pageSetting.Kind = drawingKindDialog.Kind;
			_project.Dirty = true;
			UpdateStatus();
		}
	}

	/// <summary>
	/// Null when no drawing is open or the page index is past the known page sizes.
	/// </summary>
	private System.Drawing.SizeF? CurrentPageSize
	{
		get
		{
			PdfDocumentSource current = Current;
			if (current == null || _canvas.PageIndex >= current.PageSizes.Count)
			{
				return null;
			}
			return current.PageSizes[_canvas.PageIndex];
		}
	}

	/// <summary>
	/// Rebuilds the whole overlay list on every call and hands the current page's calibration to
	/// the canvas. With no drawing open, the overlays are cleared.
	/// </summary>
	private void RefreshOverlays()
	{
		_canvas.RefreshExtraSnap();
		List<OverlaySegment> overlays = new List<OverlaySegment>();
		PdfDocumentSource current = Current;
		if (current != null)
		{
			PageCalibration pageCalibration = (_canvas.Calibration = _project.CalibrationOf(current.Id, _canvas.PageIndex));
			if (_settings.ShowCalibration)
			{
				if (pageCalibration.SkewA.HasValue && pageCalibration.SkewB.HasValue)
				{
					overlays.Add(new OverlaySegment(pageCalibration.SkewA.Value, pageCalibration.SkewB.Value, OverlayColors.Skew, "傾き補正", OverlayLabelPlacement.Middle, false, 2f));
				}
				if (pageCalibration.RefX != null)
				{
					overlays.Add(new OverlaySegment(pageCalibration.RefX.A, pageCalibration.RefX.B, OverlayColors.RefX, $"基準X {pageCalibration.RefX.ActualMm:0} mm", OverlayLabelPlacement.Middle, false, 2f));
				}
				if (pageCalibration.RefY != null)
				{
					overlays.Add(new OverlaySegment(pageCalibration.RefY.A, pageCalibration.RefY.B, OverlayColors.RefY, $"基準Y {pageCalibration.RefY.ActualMm:0} mm", OverlayLabelPlacement.Middle, false, 2f));
				}
			}
			if (_elevationCut.HasValue)
			{
				// The elevation cut is shown only on the drawing and page where it was made.
				var (drawingId, page, start, end, _, _) = _elevationCut.Value;
				if (drawingId == current.Id && page == _canvas.PageIndex)
				{
					overlays.Add(new OverlaySegment(start, end, OverlayColors.Section, "軸組図", OverlayLabelPlacement.Middle, false, 2f));
				}
			}
			if (_settings.ShowGrids)
			{
				foreach (Grid grid in _project.Model.Grids)
				{
					// A grid drawn on this page is shown as its picked line, drawn thicker when
					// selected. Grids drawn elsewhere or only typed in are projected from their
					// coordinates further down.
					if (_project.GridGeometries.TryGetValue(grid.Id, out var geometry) && geometry.DrawingId == current.Id && geometry.PageNumber == _canvas.PageIndex)
					{
						overlays.Add(new OverlaySegment(geometry.A, geometry.B, OverlayColors.GridPicked, grid.Name, OverlayLabelPlacement.Middle, true, _selectedGrid == grid.Id ? GridSelectedPx : GridLinePx));
						// Skips the projected line, so a picked grid is not drawn twice.
						continue;
					}
					System.Drawing.SizeF? currentPageSize = CurrentPageSize;
					if (currentPageSize.HasValue)
					{
						System.Drawing.SizeF pageSize = currentPageSize.GetValueOrDefault();
						(System.Drawing.PointF, System.Drawing.PointF)? line = SteelProject.GridLineOnPage(pageCalibration, grid, pageSize);
						if (line.HasValue)
						{
							var (a, b) = line.Value;
							overlays.Add(new OverlaySegment(a, b, OverlayColors.GridFromMaster, grid.Name, OverlayLabelPlacement.Ends, true, GridLinePx));
						}
					}
				}
			}
		}
		_canvas.Overlays = overlays;
	}

	private void AddPdf()
	{
		AddPdf(null);
	}

	/// <summary>
	/// A null path opens a multi-select file dialog and adds each chosen file through this same
	/// method.
	/// </summary>
	private void AddPdf(string path)
	{
		if (path == null)
		{
			using OpenFileDialog openFileDialog = new OpenFileDialog
			{
				Title = "PDF 図面を追加",
				Filter = "PDF ファイル (*.pdf)|*.pdf",
				Multiselect = true
			};
			if (openFileDialog.ShowDialog(this) != DialogResult.OK)
			{
				return;
			}
			{
				// Each file is checked against the license on its own, so with the free version
				// every file after the first meets the one-drawing limit.
				foreach (string file in openFileDialog.FileNames)
				{
					AddPdf(file);
				}
				return;
			}
		}
		// The free version allows only one drawing; further files bring up the purchase offer
		// instead.
		if (!_license.IsPurchased && _project.Drawings.Count >= 1)
		{
			LicenseUi.OfferPurchaseAsync(this, _license, "複数の図面", "無料版で登録できる図面は 1 ファイル・1 ページ目までです。" + Environment.NewLine + "拾いと集計は制限なくお使いいただけます。");
			return;
		}
		try
		{
			// A PDF that cannot be opened throws here, and the project is left unchanged.
			PdfDocumentSource pdfDocumentSource = new PdfDocumentSource(path);
			_project.Drawings.Add(pdfDocumentSource);
			_project.Dirty = true;
			RefreshAll();
			_canvas.ShowPage(pdfDocumentSource, 0, true);
			RefreshDrawings();
			RefreshOverlays();
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "この PDF は開けません: " + ex.Message, "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}

	/// <summary>
	/// After confirmation, removes the members picked on this drawing, the drawing itself and every
	/// page setting keyed by its id. It then shows the first remaining drawing, or none.
	/// </summary>
	private void RemovePdf()
	{
		PdfDocumentSource drawing = Current;
		if (drawing == null)
		{
			return;
		}
		int memberCount = _project.Model.Members.Count((Member m) => m.DrawingId == drawing.Id);
		if (MessageBox.Show(this, "「" + drawing.DisplayName + "」を物件から削除します。" + ((memberCount > 0) ? $"{Environment.NewLine}この図面で拾った部材 {memberCount} 件も消えます。" : ""), "建築鉄骨ヘルパー", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
		{
			return;
		}
		_project.Model.Members.RemoveAll((Member m) => m.DrawingId == drawing.Id);
		_project.Drawings.Remove(drawing);
		foreach (var key in _project.Pages.Keys.Where(k => k.DrawingId == drawing.Id).ToList())
		{
			_project.Pages.Remove(key);
		}
		_project.Dirty = true;
		_canvas.ShowPage(_project.Drawings.FirstOrDefault(), 0, true);
		RefreshAll();
	}

	private void ShowSelectedDrawing()
	{
		// Ignores selection changes while _syncing is set.
		if (_syncing)
		{
			return;
		}
		int selectedIndex = _drawingBox.SelectedIndex;
		if (selectedIndex >= 0 && selectedIndex < _project.Drawings.Count)
		{
			PdfDocumentSource pdfDocumentSource = _project.Drawings[selectedIndex];
			// Reopens the page last viewed in this drawing, or page 0 if none was recorded.
			_canvas.ShowPage(pdfDocumentSource, _lastPages.GetValueOrDefault(pdfDocumentSource), true);
			RefreshOverlays();
			UpdateStatus();
		}
	}

	private void MovePage(int delta)
	{
		GoToPage(_canvas.PageIndex + delta);
	}

	/// <summary>
	/// Ignores pages out of range and the page already shown. The free version may only view page
	/// 0.
	/// </summary>
	private void GoToPage(int page)
	{
		PdfDocumentSource current = Current;
		if (current != null && page >= 0 && page < current.PageCount && page != _canvas.PageIndex)
		{
			if (!_license.IsPurchased && page > 0)
			{
				LicenseUi.OfferPurchaseAsync(this, _license, "2 ページ目以降", "無料版で拾えるのは 1 ページ目までです。");
				return;
			}
			// Records the page so ShowSelectedDrawing can return to it later.
			_lastPages[current] = page;
			_canvas.ShowPage(current, page, true);
			RefreshOverlays();
			UpdateStatus();
			_canvas.Invalidate();
		}
	}

	private void NewProject()
	{
		if (!ConfirmDiscard())
		{
			return;
		}
		_project = new SteelProject();
		_selection.Clear();
		_lastPages.Clear();
		_canvas.ShowPage(null, 0, false);
		RefreshAll();
	}

	/// <summary>
	/// If loading throws, the current project and view are kept as they were.
	/// </summary>
	private void OpenFile(string path = null)
	{
		if (!ConfirmDiscard())
		{
			return;
		}
		if (path == null)
		{
			using OpenFileDialog openFileDialog = new OpenFileDialog
			{
				Title = "物件を開く",
				Filter = "建築鉄骨ヘルパー物件 (*.sthp)|*.sthp"
			};
			if (openFileDialog.ShowDialog(this) != DialogResult.OK)
			{
				return;
			}
			path = openFileDialog.FileName;
		}
		try
		{
			_project = SteelProjectStore.Load(path);
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "開けません: " + ex.Message, "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return;
		}
		_selection.Clear();
		_lastPages.Clear();
		_settings.LastFilePath = path;
		_canvas.ShowPage(_project.Drawings.FirstOrDefault(), 0, true);
		RefreshAll();
	}

	/// <summary>
	/// Returns true only when the project was written. A cancelled dialog or a failed save returns
	/// false, which ConfirmDiscard relies on.
	/// </summary>
	private bool Save(bool saveAs = false)
	{
		string path = _project.FilePath;
		if (saveAs || path == null)
		{
			using SaveFileDialog saveFileDialog = new SaveFileDialog
			{
				Title = "物件を保存",
				Filter = "建築鉄骨ヘルパー物件 (*.sthp)|*.sthp",
				DefaultExt = "sthp",
				FileName = _project.DisplayName + ".sthp"
			};
			if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
			{
				return false;
			}
			path = saveFileDialog.FileName;
		}
		try
		{
			SteelProjectStore.Save(_project, path);
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "保存できません: " + ex.Message, "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return false;
		}
		_settings.LastFilePath = path;
		UpdateTitle();
		return true;
	}

	/// <summary>
	/// Yes goes on only if the save succeeds, No goes on without saving, and Cancel stops the
	/// caller.
	/// </summary>
	private bool ConfirmDiscard()
	{
		if (!_project.Dirty)
		{
			return true;
		}
		return MessageBox.Show(this, "保存していない変更があります。保存しますか？", "建築鉄骨ヘルパー", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation) switch
		{
			DialogResult.Yes => Save(saveAs: false), 
			DialogResult.No => true, 
			_ => false, 
		};
	}

	private void ShowMarks()
	{
		using Dialogs.MarksDialog marksDialog = new Dialogs.MarksDialog(_project);
		if (marksDialog.ShowDialog(this) == DialogResult.OK)
		{
			RefreshMarks();
			RefreshData();
		}
	}

	private void ShowFloors()
	{
		using Dialogs.FloorsDialog floorsDialog = new Dialogs.FloorsDialog(_project);
		if (floorsDialog.ShowDialog(this) == DialogResult.OK)
		{
			RefreshFloors();
			RefreshData();
		}
	}

	private void ShowGrids()
	{
		using Dialogs.GridsDialog gridsDialog = new Dialogs.GridsDialog(_project);
		if (gridsDialog.ShowDialog(this) == DialogResult.OK)
		{
			RefreshData();
			RefreshOverlays();
		}
	}

	private void ShowMasters()
	{
		using Dialogs.MastersDialog mastersDialog = new Dialogs.MastersDialog(_project);
		if (mastersDialog.ShowDialog(this) == DialogResult.OK)
		{
			RefreshMarks();
			RefreshData();
		}
	}

	private void ShowSettings()
	{
		using Dialogs.ProjectSettingsDialog projectSettingsDialog = new Dialogs.ProjectSettingsDialog(_project);
		if (projectSettingsDialog.ShowDialog(this) == DialogResult.OK)
		{
			RefreshData();
		}
	}

	private void ShowAdjustments()
	{
		using Dialogs.AdjustmentsDialog adjustmentsDialog = new Dialogs.AdjustmentsDialog(_project);
		if (adjustmentsDialog.ShowDialog(this) == DialogResult.OK)
		{
			RefreshData();
		}
	}

	private void ShowProjectInfo()
	{
		using Dialogs.ProjectInfoDialog projectInfoDialog = new Dialogs.ProjectInfoDialog(_project);
		projectInfoDialog.ShowDialog(this);
		UpdateTitle();
	}

	/// <summary>
	/// Keeps a single modeless warnings window. A call while it is open reloads and activates it
	/// rather than opening a second one.
	/// </summary>
	private void ShowWarnings()
	{
		Dialogs.WarningsDialog warningsWindow = _warningsWindow;
		if (warningsWindow != null && !warningsWindow.IsDisposed)
		{
			_warningsWindow.Reload();
			_warningsWindow.Activate();
			return;
		}
		// The callback recalculates before returning _result, so the window always reads fresh
		// totals.
		_warningsWindow = new Dialogs.WarningsDialog(_project, delegate
		{
			Recalculate();
			return _result;
		}, ShowMember, RefreshData);
		// Clearing the field on close lets the next call create a new window.
		_warningsWindow.FormClosed += delegate
		{
			_warningsWindow = null;
		};
		_warningsWindow.Show(this);
	}

	private void ShowReports()
	{
		Recalculate();
		using Reporting.ReportDialog reportDialog = new Reporting.ReportDialog(_project, _result, _license);
		reportDialog.ShowDialog(this);
	}

	private void CopyFormula(Project.FormulaUnit unit, Project.FormulaGranularity granularity)
	{
		if (!_license.CanExport)
		{
			LicenseUi.OfferPurchaseAsync(this, _license, "集計のコピー", "集計を積算ヘルパーの計算式欄へ貼れる形でコピーする機能です。");
			return;
		}
		Recalculate();
		// Only member granularity is limited to the selected members; other granularities pass
		// null.
		HashSet<Guid> memberIds = ((granularity == Project.FormulaGranularity.Member) ? _selection : null);
		string text = Project.FormulaExport.Build(_result, unit, granularity, memberIds);
		if (text.Trim().Length == 0)
		{
			MessageBox.Show(this, "コピーするものがありません。", "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		System.Windows.Forms.Clipboard.SetText(text);
		// The count is of non-empty lines split on '\n'.
		MessageBox.Show(this, $"{text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length} 行をコピーしました。" + Environment.NewLine + "積算ヘルパーの計算式欄へ貼り付けてください。", "建築鉄骨ヘルパー", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
	}
}
