/*
 * Wires the diagram's menus, context menus and canvas background dialog to actions on the main
 * form and its Diagram. It also runs the workspace close and open confirmation and the playback
 * timer. Small holder classes keep the references an event handler needs, such as mainForm, dialog
 * controls or a command value, and expose methods that are attached as event handlers. Most
 * handlers forward to mainForm.Diagram and then call Invalidate so the change repaints.
 * BackgroundSettingsDialog and ColorSetters share one CanvasSettings object: colour picks are
 * written into it and the preview repaints from it. The flags isConfirmingDiscard,
 * isOpeningWorkspace and closeConfirmed keep prompts, loads and closes from overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using SelsaTix.GraphLib;
using FENTEVIK.Player;
using App.Strings;
using Charting;

namespace App.Results
{
	internal sealed partial class MainForm : Form
	{
		/// <summary>
		/// Predicate that matches a sample whose tag id equals SelectedTag in the held snapshot;
		/// snapshot must be assigned before MatchesSelectedTag is used.
		/// </summary>
		private sealed class TagMatcher
		{
			public PlotSessionState snapshot;

			public TagMatcher()
			{
			}

			internal bool MatchesSelectedTag(SampleValue sample)
			{
				if (sample.Tag.Id == snapshot.SelectedTag)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Holds the controls of the canvas background dialog. Colour buttons go through the choose
		/// delegate, each change repaints the preview, and colorSetters supplies the CanvasSettings
		/// being edited plus the form whose diagram owns the canvas image.
		/// </summary>
		private sealed class BackgroundSettingsDialog
		{
			public Form dialog;

			public Panel preview;

			public CheckBox showGrid;

			public NumericUpDown spacing;

			public Action<Button, Action<Color>> choose;

			public Button background;

			public Button top;

			public Button bottom;

			public ComboBox style;

			public ColorSetters colorSetters;

			/// <summary>
			/// Paints the background first and the grid second, so the grid always lies on top. The
			/// size guard stops the method for a collapsed panel, because a gradient brush cannot
			/// be built over an empty rectangle.
			/// </summary>
			internal void PaintPreview(object sender, PaintEventArgs e)
			{
				Rectangle clientRectangle = preview.ClientRectangle;
				if (clientRectangle.Width < 1 || clientRectangle.Height < 1)
				{
					return;
				}
				// An Image setting with no canvas image loaded is not handled here; it falls
				// through to the flat-colour fill with options.Color.
				if (colorSetters.options.Background == CanvasBackgroundTypes.Image && colorSetters.mainForm.Diagram.CanvasImage != null)
				{
					e.Graphics.DrawImage(colorSetters.mainForm.Diagram.CanvasImage, clientRectangle);
				}
				else if (colorSetters.options.Background == CanvasBackgroundTypes.Gradient)
				{
					// The 90 degree angle makes the gradient run vertically, from options.Top at
					// the upper edge to options.Bottom at the lower edge.
					using (LinearGradientBrush linearGradientBrush = new LinearGradientBrush(clientRectangle, colorSetters.options.Top, colorSetters.options.Bottom, 90f))
					{
						e.Graphics.FillRectangle(linearGradientBrush, clientRectangle);
					}
				}
				else
				{
					using (SolidBrush solidBrush = new SolidBrush(colorSetters.options.Color))
					{
						e.Graphics.FillRectangle(solidBrush, clientRectangle);
					}
				}
				if (showGrid.Checked)
				{
					// The spacing value is truncated to whole pixels, so a spacing of 20 gives a
					// 20 by 20 grid. DrawGrid receives the background colour and uses it to pick a
					// dot colour that contrasts with it.
					ControlPaint.DrawGrid(e.Graphics, clientRectangle, new System.Drawing.Size((int)spacing.Value, (int)spacing.Value), colorSetters.options.Color);
				}
			}

			/// <summary>
			/// Seeds the dialog with the button's current colour. Only on OK does it write the
			/// colour through apply, recolour the button and repaint the preview, so PaintPreview
			/// reads the updated options. Cancel changes nothing.
			/// </summary>
			internal void ChooseColor(Button button, Action<Color> apply)
			{
				ColorDialog colorDialog = new ColorDialog();
				colorDialog.Color = button.BackColor;
				colorDialog.FullOpen = true;
				using (ColorDialog colorDialog2 = colorDialog)
				{
					if (colorDialog2.ShowDialog(dialog) == DialogResult.OK)
					{
						apply(colorDialog2.Color);
						WidgetFactory.ColorButton(button, colorDialog2.Color);
						preview.Invalidate();
					}
				}
			}

			/// <summary>
			/// Each setter delegate is created on the first click and cached in colorSetters, so
			/// later clicks reuse the same instance.
			/// </summary>
			internal void ChooseBackgroundColor(object sender, EventArgs e)
			{
				choose(background, colorSetters.backgroundSetter ?? (colorSetters.backgroundSetter = colorSetters.SetColor));
			}

			internal void ChooseTopColor(object sender, EventArgs e)
			{
				choose(top, colorSetters.topSetter ?? (colorSetters.topSetter = colorSetters.SetTopColor));
			}

			internal void ChooseBottomColor(object sender, EventArgs e)
			{
				choose(bottom, colorSetters.bottomSetter ?? (colorSetters.bottomSetter = colorSetters.SetBottomColor));
			}

			internal void BackgroundTypeChanged(object sender, EventArgs e)
			{
				// Every item in style must be a CanvasBackgroundTypes value and one must be
				// selected, otherwise this unboxing cast throws.
				colorSetters.options.Background = (CanvasBackgroundTypes)style.SelectedItem;
				preview.Invalidate();
			}

			/// <summary>
			/// A repaint alone is enough for controls that PaintPreview reads directly, such as
			/// showGrid and spacing, because their values are never copied into options.
			/// </summary>
			internal void RefreshPreview(object sender, EventArgs e)
			{
				preview.Invalidate();
			}

			internal void RefreshPreviewOnChange(object sender, EventArgs e)
			{
				preview.Invalidate();
			}
		}

		private sealed class SeriesCopyContext
		{
			public ComparedTrend item;

			public SeriesCopyContext()
			{
			}

			/// <summary>
			/// Matches a saved series whose VariableId equals the id of the held trend's variable;
			/// item must be set first.
			/// </summary>
			internal bool MatchesItemVariable(SavedPlotSeries series)
			{
				if (series.VariableId == item.Variable.Id)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Holds the main form and the menu items whose enabled or checked state the handlers read
		/// or set; most handlers forward straight to mainForm or its Diagram.
		/// </summary>
		private sealed class ContextMenuHandlers
		{
			public MainForm mainForm;

			public ToolStripMenuItem arrangeTools;

			public ToolStripMenuItem resize;

			public ToolStripMenuItem equipment;

			public ToolStripMenuItem streams;

			public ToolStripMenuItem visuals;

			public ContextMenuStrip context;

			internal void FitSelectionPlain(object sender, EventArgs e)
			{
				mainForm.Diagram.FitSelection(false);
			}

			internal void FitSelectionWithMargin(object sender, EventArgs e)
			{
				mainForm.Diagram.FitSelection(true);
			}

			internal void SaveLayoutClick(object sender, EventArgs e)
			{
				mainForm.SaveLayout(false);
			}

			internal void SaveLayoutAsClick(object sender, EventArgs e)
			{
				mainForm.SaveLayout(true);
			}

			internal void OpenLayoutClick(object sender, EventArgs e)
			{
				mainForm.OpenLayout();
			}

			internal void SaveCanvasImageClick(object sender, EventArgs e)
			{
				mainForm.SaveCanvasImage();
			}

			internal void PrintCanvasClick(object sender, EventArgs e)
			{
				mainForm.PrintCanvas();
			}

			internal void SelectEditableItems(object sender, EventArgs e)
			{
				mainForm.Diagram.SelectEditableItems();
			}

			internal void SelectShapesOnly(object sender, EventArgs e)
			{
				mainForm.Diagram.SelectShapesOnly();
			}

			internal void SelectConnectionsOnly(object sender, EventArgs e)
			{
				mainForm.Diagram.SelectConnectionsOnly();
			}

			internal void InvertSelection(object sender, EventArgs e)
			{
				mainForm.Diagram.InvertSelection();
			}

			internal void ClearSelection(object sender, EventArgs e)
			{
				// The selection is cleared first and then repainted, so the selection highlight
				// disappears at once.
				mainForm.Diagram.Deselect();
				mainForm.Diagram.Invalidate();
			}

			internal void UpdateArrangeMenuEnabled(object sender, EventArgs e)
			{
				// For example, with two shapes selected the items with the prefix are disabled and
				// the rest are enabled; with one shape selected every item is disabled.
				int selectedCount = mainForm.Diagram.SelectedEquipment.Count;
				foreach (ToolStripItem dropDownItem in arrangeTools.DropDownItems)
				{
					// Items whose text starts with the distribute prefix (the one ArrangeSelection
					// tests) need at least three selected shapes, the others at least two.
					dropDownItem.Enabled = selectedCount >= ((!dropDownItem.Text.StartsWith(StringTable.StringAt1061())) ? 2 : 3);
				}
			}

			internal void EditSelectionStyleClick(object sender, EventArgs e)
			{
				mainForm.EditSelectionStyle();
			}

			internal void ResetSelectedAppearance(object sender, EventArgs e)
			{
				mainForm.Diagram.ResetSelectedAppearance();
			}

			internal void ShowCanvasSettingsClick(object sender, EventArgs e)
			{
				mainForm.ShowCanvasSettings();
			}

			internal void ImportCanvasImageClick(object sender, EventArgs e)
			{
				mainForm.ImportCanvasImage();
			}

			internal void ResetCanvasBackground(object sender, EventArgs e)
			{
				// Clears the image and then sets the type, leaving the canvas on a flat colour.
				mainForm.Diagram.SetCanvasImage(null);
				mainForm.Diagram.BackgroundType = CanvasBackgroundTypes.FlatColor;
			}

			internal void FlipSelection(object sender, EventArgs e)
			{
				mainForm.Diagram.FlipSelection();
			}

			internal void EditIconScaleClick(object sender, EventArgs e)
			{
				mainForm.EditIconScale();
			}

			internal void ImportEquipmentIconClick(object sender, EventArgs e)
			{
				mainForm.ImportEquipmentIcon();
			}

			internal void ResetSelectedIcons(object sender, EventArgs e)
			{
				mainForm.Diagram.ResetSelectedIcons();
			}

			internal void EditConnectorsClick(object sender, EventArgs e)
			{
				mainForm.EditConnectors();
			}

			internal void ToggleLabels(object sender, EventArgs e)
			{
				List<Shape> selectedEquipment = mainForm.Diagram.SelectedEquipment;
				// The new state is the opposite of the first selected shape's state and is applied
				// to all of them, so a mixed selection becomes uniform. If the first is shown and
				// the others are hidden, all become hidden. With nothing selected, only the
				// repaint happens.
				bool showLabel = selectedEquipment.Count > 0 && !selectedEquipment[0].ShowLabel;
				foreach (Shape item in selectedEquipment)
				{
					item.ShowLabel = showLabel;
				}
				mainForm.Diagram.Invalidate();
			}

			internal void ToggleBufferIndicators(object sender, EventArgs e)
			{
				List<Shape> selectedEquipment = mainForm.Diagram.SelectedEquipment;
				// Uses the same first-shape rule as ToggleLabels, applied to buffer indicators.
				bool showBufferIndicator = selectedEquipment.Count > 0 && !selectedEquipment[0].ShowBufferIndicator;
				foreach (Shape item in selectedEquipment)
				{
					item.ShowBufferIndicator = showBufferIndicator;
				}
				mainForm.Diagram.Invalidate();
			}

			internal void ApplyResizableSetting(object sender, EventArgs e)
			{
				// Applies resize.Checked to every equipment shape on the diagram, not only to the
				// selected ones.
				foreach (Shape equipmentShape in mainForm.Diagram.EquipmentShapes)
				{
					equipmentShape.Resizable = resize.Checked;
				}
				mainForm.Diagram.Invalidate();
			}

			internal void AddConnectionPointToStreams(object sender, EventArgs e)
			{
				foreach (Connection selectedStream in mainForm.Diagram.SelectedStreams)
				{
					selectedStream.AddConnectionPointAtLongestSegment();
				}
				mainForm.Diagram.Invalidate();
			}

			internal void RemoveConnectionPointFromStreams(object sender, EventArgs e)
			{
				foreach (Connection selectedStream in mainForm.Diagram.SelectedStreams)
				{
					selectedStream.RemoveConnectionPointNearestCenter();
				}
				mainForm.Diagram.Invalidate();
			}

			internal void UpdateMenuEnabledStates(object sender, EventArgs e)
			{
				equipment.Enabled = mainForm.Diagram.SelectedEquipment.Count > 0;
				streams.Enabled = mainForm.Diagram.SelectedStreams.Count > 0;
				// Both of the first two visuals items are enabled when any equipment or stream is
				// selected; visuals must hold at least two drop-down items.
				visuals.DropDownItems[0].Enabled = (visuals.DropDownItems[1].Enabled = equipment.Enabled || streams.Enabled);
			}

			internal void ApplyFlyoutsClick(object sender, EventArgs e)
			{
				mainForm.ApplyFlyouts(true);
			}

			internal void ShowFlyoutWithTab(object sender, EventArgs e)
			{
				// Each of the four visibility handlers sets flyoutModeBox to index 3 after
				// changing flyouts directly, so the box needs at least four entries.
				mainForm.Diagram.SetFlyoutVisibility(true, true);
				mainForm.flyoutModeBox.SelectedIndex = 3;
			}

			internal void HideFlyoutWithTab(object sender, EventArgs e)
			{
				mainForm.Diagram.SetFlyoutVisibility(false, true);
				mainForm.flyoutModeBox.SelectedIndex = 3;
			}

			internal void ResetFlyoutPositionsDocked(object sender, EventArgs e)
			{
				mainForm.Diagram.ResetFlyoutPositions(false);
			}

			internal void ResetFlyoutPositionsFloating(object sender, EventArgs e)
			{
				mainForm.Diagram.ResetFlyoutPositions(true);
			}

			internal void InputPaneToggled(object sender, EventArgs e)
			{
				mainForm.SetComponentsVisible(mainForm.inputPaneButton.Checked);
			}

			internal void EditSelectionStyleContextClick(object sender, EventArgs e)
			{
				mainForm.EditSelectionStyle();
			}

			internal void ApplyFlyoutsContextClick(object sender, EventArgs e)
			{
				mainForm.ApplyFlyouts(true);
			}

			internal void MoveFlyoutToPoint(object sender, EventArgs e)
			{
				// lastMouse was recorded by PrepareContextMenu when the menu opened, so the flyout
				// moves to the right-click point rather than to where the menu item was clicked.
				mainForm.Diagram.MoveSelectedFlyout(mainForm.lastMouse);
			}

			internal void ResetFlyoutPositionsAll(object sender, EventArgs e)
			{
				mainForm.Diagram.ResetFlyoutPositions(false);
			}

			internal void ShowFlyoutSilently(object sender, EventArgs e)
			{
				mainForm.Diagram.SetFlyoutVisibility(true, false);
				mainForm.flyoutModeBox.SelectedIndex = 3;
			}

			internal void HideFlyoutSilently(object sender, EventArgs e)
			{
				mainForm.Diagram.SetFlyoutVisibility(false, false);
				mainForm.flyoutModeBox.SelectedIndex = 3;
			}

			internal void AddConnectionPointAtCursor(object sender, EventArgs e)
			{
				foreach (Connection selectedStream in mainForm.Diagram.SelectedStreams)
				{
					selectedStream.AddConnectionPoint(mainForm.ToCanvasPoint());
				}
				mainForm.Diagram.Invalidate();
			}

			internal void RemoveNearestPointFromStreams(object sender, EventArgs e)
			{
				foreach (Connection selectedStream in mainForm.Diagram.SelectedStreams)
				{
					selectedStream.RemoveConnectionPointNearestCenter();
				}
				mainForm.Diagram.Invalidate();
			}

			internal void FlipSelectionCommand(object sender, EventArgs e)
			{
				mainForm.Diagram.FlipSelection();
			}

			internal void PrepareContextMenu(object sender, CancelEventArgs e)
			{
				// Handles the menu's opening. It records the cursor in diagram client coordinates
				// before the menu shows, for the handlers that act at the click point.
				mainForm.lastMouse = mainForm.Diagram.PointToClient(System.Windows.Forms.Cursor.Position);
				bool hasSelectedStreams = mainForm.Diagram.SelectedStreams.Count > 0;
				// Items 1 to 5, 7 and 8 need a selected stream, item 9 needs selected equipment,
				// item 0 needs either, and item 6 is left unchanged. Item 9 is set before item 0
				// because item 0 reads it.
				int[] array = new int[7] { 1, 2, 3, 4, 5, 7, 8 };
				foreach (int num in array)
				{
					context.Items[num].Enabled = hasSelectedStreams;
				}
				context.Items[9].Enabled = mainForm.Diagram.SelectedEquipment.Count > 0;
				context.Items[0].Enabled = hasSelectedStreams || context.Items[9].Enabled;
			}
		}

		/// <summary>
		/// One instance per arrange menu item; command is the string passed to
		/// Diagram.ArrangeSelection when that item is clicked.
		/// </summary>
		private sealed class ArrangeHandler
		{
			public string command;

			public ContextMenuHandlers menu;

			internal void ArrangeSelection(object sender, EventArgs e)
			{
				menu.mainForm.Diagram.ArrangeSelection(command);
			}
		}

		/// <summary>
		/// One instance per line-end choice; sets LineEnd to value on every selected stream and
		/// repaints once.
		/// </summary>
		private sealed class LineEndHandler
		{
			public ConnectionEnds value;

			public ContextMenuHandlers menu;

			internal void ApplyLineEnd(object sender, EventArgs e)
			{
				foreach (Connection selectedStream in menu.mainForm.Diagram.SelectedStreams)
				{
					selectedStream.LineEnd = value;
				}
				menu.mainForm.Diagram.Invalidate();
			}
		}

		/// <summary>
		/// Writes picked colours into the shared options object that PaintPreview reads; the three
		/// delegate fields cache the setter delegates built in BackgroundSettingsDialog.
		/// </summary>
		private sealed class ColorSetters
		{
			public CanvasSettings options;

			public MainForm mainForm;

			public Action<Color> backgroundSetter;

			public Action<Color> topSetter;

			public Action<Color> bottomSetter;

			internal void SetColor(Color color)
			{
				options.Color = color;
			}

			internal void SetTopColor(Color color)
			{
				options.Top = color;
			}

			internal void SetBottomColor(Color color)
			{
				options.Bottom = color;
			}
		}

		/// <summary>
		/// Keeps the chosen label and stream colours. Each value and its button's BackColor change
		/// only when the colour dialog, owned by dialog, returns OK.
		/// </summary>
		private sealed class ColorPickers
		{
			public Form dialog;

			public Color selectedLabelColor;

			public Button labelColor;

			public Color selectedStreamColor;

			public Button streamColor;

			internal void PickLabelColor(object sender, EventArgs e)
			{
				ColorDialog colorDialog = new ColorDialog();
				colorDialog.Color = selectedLabelColor;
				using (ColorDialog colorDialog2 = colorDialog)
				{
					if (colorDialog2.ShowDialog(dialog) == DialogResult.OK)
					{
						selectedLabelColor = colorDialog2.Color;
						labelColor.BackColor = colorDialog2.Color;
					}
				}
			}

			internal void PickStreamColor(object sender, EventArgs e)
			{
				ColorDialog colorDialog = new ColorDialog();
				colorDialog.Color = selectedStreamColor;
				using (ColorDialog colorDialog2 = colorDialog)
				{
					if (colorDialog2.ShowDialog(dialog) == DialogResult.OK)
					{
						selectedStreamColor = colorDialog2.Color;
						streamColor.BackColor = colorDialog2.Color;
					}
				}
			}
		}

		private sealed class ViewRefreshHandler
		{
			public FlowsheetView view;

			public MainForm mainForm;

			internal void OnDiagramSelectionChanged(string text)
			{
				// Selection events from any view other than the current mainForm.Diagram are
				// ignored.
				if (view == mainForm.Diagram)
				{
					mainForm.SelectUnit(text);
					mainForm.RequestRedraw();
				}
			}
		}

		/// <summary>
		/// Returns true only when the current workspace may be discarded: nothing unsaved, the user
		/// declined to save, or the save succeeded and left nothing unsaved. isConfirmingDiscard guards
		/// against re-entry, so a second caller during the prompt gets false.
		/// </summary>
		private async Task<bool> ConfirmUnsavedChangesAsync()
		{
			if (isConfirmingDiscard)
			{
				return false;
			}
			isConfirmingDiscard = true;
			try
			{
				// A save already in progress is awaited first; if it fails, discarding is refused.
				if (pendingSave != null && !await pendingSave)
				{
					return false;
				}
				if (isBusy || isOnlineBusy)
				{
					statusLabel2.Text = StringTable.Nk();
					return false;
				}
				if (!HasUnsavedChanges())
				{
					return true;
				}
				// Only No discards without saving and only Yes goes on to save; any other result,
				// such as Cancel, keeps the workspace.
				DialogResult dialogResult = ShowSaveConfirmation();
				if (dialogResult == DialogResult.No)
				{
					return true;
				}
				if (dialogResult != DialogResult.Yes)
				{
					return false;
				}
				if (!await SaveSharedAsync())
				{
					return false;
				}
				// Checked again because a successful save may still leave unsaved changes.
				if (HasUnsavedChanges())
				{
					statusLabel2.Text = StringTable.NL();
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				// Any exception becomes a refusal with its message shown, so callers receive false
				// instead of an exception.
				statusLabel2.Text = StringTable.Nl() + ex.Message;
				return false;
			}
			finally
			{
				// Runs on every return path, including the early ones, so later confirmations are
				// not blocked.
				isConfirmingDiscard = false;
			}
		}

		/// <summary>
		/// A confirmation that has already finished (nothing unsaved, or the user declined to save)
		/// decides the close inside this event. One that awaits a save returns before the await
		/// finishes, so the close is cancelled and the form is closed later through CloseForm.
		/// </summary>
		private async void HandleFormClosingAsync(object sender, FormClosingEventArgs e)
		{
			// Once closeConfirmed is set, the following close request goes straight through, which
			// avoids prompting again for the close started below.
			if (closeConfirmed)
			{
				e.Cancel = false;
				return;
			}
			// Set before any await, because WinForms reads e.Cancel as soon as this async void
			// handler yields.
			e.Cancel = true;
			if (isOpeningWorkspace)
			{
				statusLabel2.Text = StringTable.NM();
				return;
			}
			Task<bool> confirmation = ConfirmUnsavedChangesAsync();
			// When the task has already finished, the await continues synchronously inside the
			// event, so clearing e.Cancel still takes effect. Otherwise the event is over by then.
			bool decidedNow = confirmation.IsCompleted;
			if (await confirmation)
			{
				closeConfirmed = true;
				// Plots are closed before the form is allowed to close. A false result leaves
				// e.Cancel true and the form stays open.
				CloseAllPlots();
				ClosePlotWindow();
				if (decidedNow)
				{
					e.Cancel = false;
				}
				else if (!IsDisposed)
				{
					// Queued through BeginInvoke to run after the continuation; skipped if the
					// form was disposed while waiting.
					BeginInvoke(new Action(CloseForm));
				}
			}
		}

		/// <summary>
		/// isOpeningWorkspace blocks overlapping opens and also makes the closing handler refuse to close
		/// meanwhile; it is reset in finally so a failed load does not leave it set.
		/// </summary>
		private async Task OpenWorkspaceAsync(string path, bool workspaceAlreadySaved)
		{
			if (isOpeningWorkspace)
			{
				return;
			}
			isOpeningWorkspace = true;
			try
			{
				// When workspaceAlreadySaved is true the prompt is skipped; otherwise the file
				// loads only if discarding is confirmed.
				if (workspaceAlreadySaved || await ConfirmUnsavedChangesAsync())
				{
					await LoadPathAsync(path);
				}
			}
			finally
			{
				isOpeningWorkspace = false;
			}
		}

		/// <summary>
		/// Does nothing without an open archive or with an empty chart. Otherwise it captures the
		/// chart over the current time range into an editor dialog. On OK the main chart is updated
		/// through ApplyDraftPlotAsync, and any other chart is re-rendered directly. Cancellation
		/// is ignored silently and other errors are shown.
		/// </summary>
		private async Task EditChartAsync(Chart target, int tab, ChartElementEventArgs request)
		{
			if (archiveReader == null || target.Series.Count == 0)
			{
				return;
			}
			ResetPlayback();
			try
			{
				SavedPlot defaults = SavedPlot.Capture(target, StringTable.LH(), timeRange.RangeStart, timeRange.RangeEnd);
				using (PlotEditorForm2 editor = new PlotEditorForm2(defaults, tab, request))
				{
					if (editor.ShowDialog(this) != DialogResult.OK)
					{
						return;
					}
					if (target == mainChart)
					{
						await ApplyDraftPlotAsync(editor.Plot);
					}
					else
					{
						PlotRenderer.Render(target, editor.Plot);
					}
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception exception)
			{
				ShowError(exception);
			}
		}

		private async void OnPlaybackTick(object sender, EventArgs e)
		{
			// A tick is skipped while any seek runs, when not playing, without a session or during
			// shutdown. isTickSeeking stops a new tick from overlapping one still awaiting
			// SeekAsync.
			if (seekCount > 0 || isTickSeeking || !isPlaying || archiveSession == null || isShuttingDown)
			{
				return;
			}
			// The speed item must be a string ending in ×, for example 2× becomes 2.0; the
			// invariant culture makes 0.5× parse the same under any locale.
			double speed = double.Parse(((string)speedBox.SelectedItem).TrimEnd('×'), CultureInfo.InvariantCulture);
			// The position is currentTime plus elapsed clock time scaled by speed: currentTime 10,
			// 1.5 s elapsed and speed 2 give 13.
			double time = currentTime + playClock.Elapsed.TotalSeconds * speed;
			isTickSeeking = true;
			try
			{
				await SeekAsync(null, time, false);
				// isPlaying is checked again because playback may have stopped during the seek.
				if (time >= archiveReader.Manifest.DurationSeconds && isPlaying)
				{
					// Looping needs a positive duration; with zero, every tick would reach the end
					// and seek back to 0 again.
					if (loopCheck.Checked && archiveReader.Manifest.DurationSeconds > 0.0)
					{
						await SeekAsync(0, null, false);
						// Resetting currentTime and restarting the clock makes the next tick
						// measure from the start.
						currentTime = 0.0;
						playClock.Restart();
					}
					else
					{
						ResetPlayback();
					}
				}
			}
			finally
			{
				isTickSeeking = false;
			}
		}
	}
}
