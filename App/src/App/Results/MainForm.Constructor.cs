/*
 * Builds and drives the results viewer window. The constructor creates every control, lays them
 * out and routes each event to one shared FormHandlers object. The layout puts toolbar rows on
 * top, the timeline and a status line at the bottom, and a split in the middle with the diagram on
 * the left and tabbed grids on the right. Once an archive reader is open, ApplySample resets the
 * timeline to the archive's sample range and refills the selection list, indexes, event list and
 * manifest summary, then shows the sample and applies any saved layout. RebuildScripts derives two
 * plot options per connection from matching variables and configured inputs. Small static helpers
 * resolve units, format values and snap the playback speed to the sample interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace App.Results
{
	internal sealed partial class MainForm : global::System.Windows.Forms.Form
	{
		/// <summary>
		/// Every field is created before any layout or event wiring, because the layout code and
		/// the Build methods called at the end read these fields. Event handlers are attached only
		/// after the initial control values are set, so setting those values raises no handler.
		/// </summary>
		public MainForm(string initialPath)
		{
			// Emptied again at the start of every ApplySample, so saved plots never carry over
			// from one archive to the next.
			this.savedPlots = new global::System.Collections.Generic.List<global::FENTEVIK.Player.SavedPlot>();
			this.Diagram = new global::Charting.FlowsheetView
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill
			};
			// The columns are added further down, after the grid has been placed in the chart tab.
			// Only one full row can be selected at a time.
			this.sampleGrid = new global::Charting.AccessibleDataGridView
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill,
				ReadOnly = true,
				AllowUserToAddRows = false,
				AllowUserToDeleteRows = false,
				RowHeadersVisible = false,
				AutoSizeColumnsMode = global::System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,
				SelectionMode = global::System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect,
				MultiSelect = false,
				BackgroundColor = global::System.Drawing.Color.White,
				GridColor = global::System.Drawing.Color.FromArgb(225, 231, 238),
				EnableHeadersVisualStyles = false
			};
			// Shares one Fill panel with sampleGrid and starts hidden, so the grid shows until the
			// label is made visible.
			this.emptyLabel = new global::System.Windows.Forms.Label
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill,
				TextAlign = global::System.Drawing.ContentAlignment.MiddleCenter,
				BackColor = global::System.Drawing.Color.White,
				ForeColor = global::System.Drawing.Color.DimGray,
				Visible = false,
				Text = global::App.Strings.StringTable.StringAt395()
			};
			// Docked to the top, but it is hidden further down before the form is shown.
			this.selectionLabel = new global::System.Windows.Forms.Label
			{
				Dock = global::System.Windows.Forms.DockStyle.Top,
				Height = 30,
				AutoEllipsis = true,
				Text = global::App.Strings.StringTable.StringAt396(),
				Padding = new global::System.Windows.Forms.Padding(7, 7, 4, 0),
				Font = new global::System.Drawing.Font(global::System.Drawing.SystemFonts.MessageBoxFont, global::System.Drawing.FontStyle.Bold)
			};
			this.filterBox = new global::System.Windows.Forms.TextBox
			{
				Width = 160
			};
			this.filterLabel = new global::System.Windows.Forms.Label
			{
				AutoSize = true,
				Padding = new global::System.Windows.Forms.Padding(6, 5, 0, 0)
			};
			this.eventList = new global::System.Windows.Forms.ListBox
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill,
				HorizontalScrollbar = true
			};
			this.manifestGrid = new global::System.Windows.Forms.DataGridView
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill,
				ReadOnly = true,
				AllowUserToAddRows = false,
				AllowUserToDeleteRows = false,
				RowHeadersVisible = false,
				AutoSizeColumnsMode = global::System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,
				SelectionMode = global::System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect,
				BackgroundColor = global::System.Drawing.Color.White,
				GridColor = global::System.Drawing.Color.FromArgb(225, 231, 238),
				EnableHeadersVisualStyles = false
			};
			this.statusLabel2 = new global::System.Windows.Forms.Label
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill,
				TextAlign = global::System.Drawing.ContentAlignment.MiddleLeft,
				Padding = new global::System.Windows.Forms.Padding(6)
			};
			this.captionLabel = new global::System.Windows.Forms.Label
			{
				AutoSize = true,
				Padding = new global::System.Windows.Forms.Padding(6)
			};
			// The range 0..0 holds until ApplySample sets Maximum from the archive's sample count.
			this.timeRange = new global::App.Results.TimelineControl
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill,
				Minimum = 0,
				Maximum = 0
			};
			this.playPauseButton = new global::System.Windows.Forms.Button
			{
				Text = global::App.Strings.StringTable.StringAt397(),
				AutoSize = true
			};
			this.stepBackButton = new global::System.Windows.Forms.Button
			{
				Text = global::App.Strings.StringTable.StringAt398(),
				AutoSize = true
			};
			this.nextButton = new global::System.Windows.Forms.Button
			{
				Text = global::App.Strings.StringTable.StringAt399(),
				AutoSize = true
			};
			// The five items added below must keep the same order as the five presets in
			// SelectSpeedForInterval, because that method selects by index.
			this.speedBox = new global::System.Windows.Forms.ComboBox
			{
				DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList,
				Width = 85
			};
			// The four entries are added below. Index 3 is the default here and again in
			// ApplySample.
			this.flyoutModeBox = new global::System.Windows.Forms.ComboBox
			{
				DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList,
				Width = 88
			};
			// The editable style with SuggestAppend over ListItems lets typing complete to unit
			// and connection entries. Those entries are filled only by RebuildUnitList.
			this.selectionBox = new global::System.Windows.Forms.ComboBox
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill,
				DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDown,
				AutoCompleteMode = global::System.Windows.Forms.AutoCompleteMode.SuggestAppend,
				AutoCompleteSource = global::System.Windows.Forms.AutoCompleteSource.ListItems,
				AccessibleName = global::App.Strings.StringTable.StringAt400()
			};
			// At a 100 ms interval, PlaybackTimerTick runs about ten times a second while the
			// timer is enabled.
			this.playbackTimer = new global::System.Windows.Forms.Timer
			{
				Interval = 100
			};
			this.playClock = new global::System.Diagnostics.Stopwatch();
			// Maps a connection Id to its plot options. RebuildScripts fills it, and the ordinal
			// comparer makes Id lookups exact and case-sensitive.
			this.cachedSeries = new global::System.Collections.Generic.Dictionary<string, global::App.Results.MainForm.PlotOption[]>(global::System.StringComparer.Ordinal);
			this.decimalPlaces = 6;
			this.timeUnitBox = new global::System.Windows.Forms.ComboBox
			{
				DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList,
				Width = 100,
				AccessibleName = global::App.Strings.StringTable.StringAt401()
			};
			this.disposables = new global::System.Collections.Generic.List<global::System.IDisposable>();
			this.panelList = new global::System.Collections.Generic.List<global::Charting.HistogramForm>();
			this.overviewChart = MainForm.CreateTrendChart(global::App.Strings.StringTable.StringAt306(), global::App.Strings.StringTable.StringAt310(), true);
			this.mainChart = MainForm.CreateTrendChart(global::App.Strings.StringTable.StringAt402(), global::App.Strings.StringTable.StringAt403(), false);
			this.hintLabel = new global::System.Windows.Forms.Label
			{
				Dock = global::System.Windows.Forms.DockStyle.Bottom,
				Height = 22,
				AutoEllipsis = true,
				TextAlign = global::System.Drawing.ContentAlignment.MiddleLeft
			};
			this.legendIcons = new global::System.Collections.Generic.List<global::System.Drawing.Image>();
			this.activeRows = new global::System.Collections.Generic.List<global::App.Results.MainForm.GridRow>();
			// -1 lies outside every column index, so no column counts as the sort column at start.
			this.sortColumn = -1;
			// All of these lookups use ordinal comparers, so owner, group and key ids match only
			// on exact, case-sensitive text.
			this.variablesByOwner = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::App.Results.MainForm.ResultEntry>>(global::System.StringComparer.Ordinal);
			this.inputsByGroup = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::FENTEVIK.Exchange.ResultConfiguredInput>>(global::System.StringComparer.Ordinal);
			this.sizesByGroup = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::App.Results.MainForm.SizeEntry>>(global::System.StringComparer.Ordinal);
			this.connectionsByGroup = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::FENTEVIK.Exchange.ResultConnection>>(global::System.StringComparer.Ordinal);
			this.labelsByKey = new global::System.Collections.Generic.Dictionary<string, string>(global::System.StringComparer.Ordinal);
			this.overlays = new global::System.Collections.Generic.List<global::App.Results.MainForm.SampleValue>();
			this.annotations = new global::System.Collections.Generic.List<global::App.Results.MainForm.SampleValue>();
			this.gridView = MainForm.CreateGrid(global::App.Strings.StringTable.StringAt404());
			this.tagValuesGrid = MainForm.CreateGrid(global::App.Strings.StringTable.StringAt405());
			this.detailChart = MainForm.CreateTrendChart(global::App.Strings.StringTable.StringAt402(), global::App.Strings.StringTable.StringAt406(), false);
			this.searchBox = new global::System.Windows.Forms.TextBox
			{
				Width = 160
			};
			this.searchLabel = new global::System.Windows.Forms.Label
			{
				Dock = global::System.Windows.Forms.DockStyle.Bottom,
				Height = 36,
				AutoEllipsis = true
			};
			// Starts at -1, below the first valid sample index 0.
			this.currentIndex = -1;
			// Records the managed id of the thread that builds the form, which is the thread the
			// form's controls belong to.
			this.uiThreadId = global::System.Threading.Thread.CurrentThread.ManagedThreadId;
			this.plotSeries = new global::System.Collections.Generic.List<global::App.Results.MainForm.ComparedTrend>();
			// StripWidth 0 draws the strip as a single 2-pixel line instead of a band, so it can
			// mark one position on a chart axis.
			this.cursorLine = new global::System.Windows.Forms.DataVisualization.Charting.StripLine
			{
				StripWidth = 0.0,
				BorderWidth = 2,
				BorderColor = global::System.Drawing.Color.FromArgb(224, 117, 30),
				BorderDashStyle = global::System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.Solid
			};
			// Button appearance turns the check box into a toggle that looks pushed in while
			// checked.
			this.loopCheck = new global::System.Windows.Forms.CheckBox
			{
				Text = global::App.Strings.StringTable.StringAt407(),
				Appearance = global::System.Windows.Forms.Appearance.Button,
				AutoSize = true,
				TextAlign = global::System.Drawing.ContentAlignment.MiddleCenter,
				AccessibleName = global::App.Strings.StringTable.StringAt408(),
				Margin = new global::System.Windows.Forms.Padding(6, 2, 6, 2)
			};
			// The recent-files store sits in a nested folder under the user's local application
			// data, so it belongs to this user on this machine.
			this.recentFiles = new global::Charting.RecentFiles(global::System.IO.Path.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData), global::App.Strings.StringTable.StringAt12(), global::App.Strings.StringTable.StringAt216(), global::App.Strings.StringTable.StringAt409()));
			// One handler object holds the state the event handlers share: the initial path, the
			// form and the split container. Its fields must be set before any event can fire.
			global::App.Results.MainForm.FormHandlers handlers = new global::App.Results.MainForm.FormHandlers();
			handlers.initialPath = initialPath;
			handlers.mainForm = this;
			handlers.playerForm = this;
			// Size is the restore size. The window opens maximized and falls back to 1200×760,
			// centered, when restored, and never shrinks below 800×550.
			base.Text = global::App.Strings.StringTable.StringAt410();
			this.MinimumSize = new global::System.Drawing.Size(800, 550);
			base.Size = new global::System.Drawing.Size(1200, 760);
			base.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
			base.WindowState = global::System.Windows.Forms.FormWindowState.Maximized;
			// These four buttons are locals. After construction they are reachable only through
			// the panels they are placed in.
			global::System.Windows.Forms.Button button = new global::System.Windows.Forms.Button
			{
				Text = global::App.Strings.StringTable.StringAt411(),
				AutoSize = true
			};
			global::System.Windows.Forms.Button button2 = new global::System.Windows.Forms.Button
			{
				Text = global::App.Strings.StringTable.StringAt412(),
				AutoSize = true
			};
			global::System.Windows.Forms.Button button3 = new global::System.Windows.Forms.Button
			{
				Text = global::App.Strings.StringTable.StringAt413(),
				AutoSize = true
			};
			global::System.Windows.Forms.Button button4 = new global::System.Windows.Forms.Button
			{
				Text = global::App.Strings.StringTable.StringAt414(),
				AutoSize = true
			};
			// The icon file is resolved against the application's base directory, not the working
			// directory.
			this.Diagram.Icons = global::Charting.EmbeddedImageLoader.Load(global::System.IO.Path.Combine(global::System.AppDomain.CurrentDomain.BaseDirectory, global::App.Strings.StringTable.StringAt415()));
			button.Click += new global::System.EventHandler(handlers.RefreshView);
			button2.Click += new global::System.EventHandler(handlers.FitDiagramClick);
			button3.Click += new global::System.EventHandler(handlers.ZoomOutClick);
			button4.Click += new global::System.EventHandler(handlers.ZoomInClick);
			this.stepBackButton.Click += new global::System.EventHandler(handlers.StepBackClick);
			this.nextButton.Click += new global::System.EventHandler(handlers.StepForwardClick);
			this.playPauseButton.Click += new global::System.EventHandler(handlers.PlayPauseClick);
			this.speedBox.Items.AddRange(new object[]
			{
				global::App.Strings.StringTable.StringAt416(),
				global::App.Strings.StringTable.StringAt417(),
				global::App.Strings.StringTable.StringAt418(),
				global::App.Strings.StringTable.StringAt419(),
				global::App.Strings.StringTable.StringAt420()
			});
			// Index 0 is set before SpeedChanged is attached on the next line, so this initial
			// choice raises no handler.
			this.speedBox.SelectedIndex = 0;
			this.speedBox.SelectedIndexChanged += new global::System.EventHandler(handlers.SpeedChanged);
			this.flyoutModeBox.Items.AddRange(new object[]
			{
				global::App.Strings.StringTable.StringAt421(),
				global::App.Strings.StringTable.StringAt422(),
				global::App.Strings.StringTable.StringAt423(),
				global::App.Strings.StringTable.StringAt148()
			});
			this.flyoutModeBox.SelectedIndex = 3;
			this.flyoutModeBox.SelectedIndexChanged += new global::System.EventHandler(handlers.ViewOptionsChanged);
			// Two rows: the first holds the playback controls and the second holds the diagram
			// view controls.
			global::System.Windows.Forms.TableLayoutPanel tableLayoutPanel = new global::System.Windows.Forms.TableLayoutPanel
			{
				Dock = global::System.Windows.Forms.DockStyle.Top,
				AutoSize = true,
				ColumnCount = 1,
				RowCount = 2,
				Padding = new global::System.Windows.Forms.Padding(6, 4, 6, 3)
			};
			global::System.Windows.Forms.FlowLayoutPanel flowLayoutPanel = new global::System.Windows.Forms.FlowLayoutPanel
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill,
				AutoSize = true,
				WrapContents = false
			};
			// Controls appear left to right in this array's order, because the flow panel does not
			// wrap.
			global::System.Windows.Forms.Control[] value = new global::System.Windows.Forms.Control[]
			{
				button,
				this.stepBackButton,
				this.playPauseButton,
				this.nextButton,
				new global::System.Windows.Forms.Label
				{
					Text = global::App.Strings.StringTable.StringAt424(),
					AutoSize = true,
					Padding = new global::System.Windows.Forms.Padding(3, 7, 0, 0)
				},
				this.speedBox,
				this.captionLabel
			};
			flowLayoutPanel.Controls.AddRange(value);
			global::System.Windows.Forms.FlowLayoutPanel flowLayoutPanel2 = new global::System.Windows.Forms.FlowLayoutPanel
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill,
				AutoSize = true,
				WrapContents = false
			};
			global::System.Windows.Forms.Control[] value2 = new global::System.Windows.Forms.Control[]
			{
				new global::System.Windows.Forms.Label
				{
					Text = global::App.Strings.StringTable.StringAt425(),
					AutoSize = true,
					Padding = new global::System.Windows.Forms.Padding(3, 7, 0, 0)
				},
				button2,
				button3,
				button4,
				new global::System.Windows.Forms.Label
				{
					Text = global::App.Strings.StringTable.StringAt426(),
					AutoSize = true,
					Padding = new global::System.Windows.Forms.Padding(12, 7, 0, 0)
				},
				this.flyoutModeBox
			};
			flowLayoutPanel2.Controls.AddRange(value2);
			tableLayoutPanel.Controls.Add(flowLayoutPanel, 0, 0);
			tableLayoutPanel.Controls.Add(flowLayoutPanel2, 0, 1);
			// Vertical orientation puts the panels side by side, with a splitter 690 pixels from
			// the left and the diagram in the left panel.
			handlers.split = new global::System.Windows.Forms.SplitContainer
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill,
				Orientation = global::System.Windows.Forms.Orientation.Vertical,
				SplitterDistance = 690
			};
			handlers.split.Panel1.Controls.Add(this.Diagram);
			global::System.Windows.Forms.TabControl dock = new global::System.Windows.Forms.TabControl
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill
			};
			// The chained assignment stores the same tab page in the chartTab field and in the
			// local used below.
			global::System.Windows.Forms.TabPage tabPage = this.chartTab = new global::System.Windows.Forms.TabPage(global::App.Strings.StringTable.StringAt427());
			global::System.Windows.Forms.Panel panel = new global::System.Windows.Forms.Panel
			{
				Dock = global::System.Windows.Forms.DockStyle.Fill
			};
			// The grid and the status label both fill the same panel. The label starts hidden, and
			// visibility decides which one shows.
			panel.Controls.Add(this.sampleGrid);
			panel.Controls.Add(this.emptyLabel);
			tabPage.Controls.Add(panel);
			this.selectionLabel.Visible = false;
			// The Controls collection initializer calls Add on the page's existing collection. It
			// does not replace that collection.
			global::System.Windows.Forms.TabPage tabPage2 = new global::System.Windows.Forms.TabPage(global::App.Strings.StringTable.StringAt428())
			{
				Controls = 
				{
					this.eventList
				}
			};
			global::System.Windows.Forms.TabPage tabPage3 = new global::System.Windows.Forms.TabPage(global::App.Strings.StringTable.StringAt429())
			{
				Controls = 
				{
					this.manifestGrid
				}
			};
			dock.TabPages.Add(tabPage);
			dock.TabPages.Add(tabPage2);
			dock.TabPages.Add(tabPage3);
			// Five columns: a label, the selection box at 60% of the spare width, a second label,
			// the filter box at 40%, and the auto-sized filter label.
			global::System.Windows.Forms.TableLayoutPanel tableLayoutPanel2 = new global::System.Windows.Forms.TableLayoutPanel
			{
				Dock = global::System.Windows.Forms.DockStyle.Top,
				Height = 36,
				ColumnCount = 5,
				Padding = new global::System.Windows.Forms.Padding(5, 5, 5, 4),
				BackColor = global::System.Drawing.Color.FromArgb(245, 247, 250)
			};
			tableLayoutPanel2.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.AutoSize));
			tableLayoutPanel2.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 60f));
			tableLayoutPanel2.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.AutoSize));
			tableLayoutPanel2.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 40f));
			tableLayoutPanel2.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.AutoSize));
			tableLayoutPanel2.Controls.Add(new global::System.Windows.Forms.Label
			{
				Text = global::App.Strings.StringTable.StringAt430(),
				AutoSize = true,
				Anchor = global::System.Windows.Forms.AnchorStyles.Left
			}, 0, 0);
			tableLayoutPanel2.Controls.Add(this.selectionBox, 1, 0);
			tableLayoutPanel2.Controls.Add(new global::System.Windows.Forms.Label
			{
				Text = global::App.Strings.StringTable.StringAt431(),
				AutoSize = true,
				Anchor = global::System.Windows.Forms.AnchorStyles.Left,
				Margin = new global::System.Windows.Forms.Padding(8, 0, 3, 0)
			}, 2, 0);
			this.filterBox.Dock = global::System.Windows.Forms.DockStyle.Fill;
			tableLayoutPanel2.Controls.Add(this.filterBox, 3, 0);
			this.filterLabel.Anchor = global::System.Windows.Forms.AnchorStyles.Left;
			this.filterLabel.Padding = new global::System.Windows.Forms.Padding(3, 0, 0, 0);
			tableLayoutPanel2.Controls.Add(this.filterLabel, 4, 0);
			handlers.split.Panel2.Controls.Add(dock);
			// This strip is added after the Fill panel, so it takes the top edge of the tab and
			// the grid panel fills the rest.
			tabPage.Controls.Add(tableLayoutPanel2);
			// The five fill weights add up to 100, so each one reads as a percentage share of the
			// width, with columns 1 and 4 kept at their minimum widths.
			this.sampleGrid.Columns.Add(global::App.Strings.StringTable.StringAt432(), global::App.Strings.StringTable.StringAt433());
			this.sampleGrid.Columns.Add(global::App.Strings.StringTable.StringAt196(), global::App.Strings.StringTable.StringAt434());
			this.sampleGrid.Columns.Add(global::App.Strings.StringTable.StringAt435(), global::App.Strings.StringTable.StringAt403());
			this.sampleGrid.Columns.Add(global::App.Strings.StringTable.StringAt436(), global::App.Strings.StringTable.StringAt437());
			this.sampleGrid.Columns.Add(global::App.Strings.StringTable.StringAt438(), global::App.Strings.StringTable.StringAt439());
			this.sampleGrid.Columns[0].FillWeight = 35f;
			this.sampleGrid.Columns[1].FillWeight = 20f;
			this.sampleGrid.Columns[2].FillWeight = 18f;
			this.sampleGrid.Columns[3].FillWeight = 9f;
			this.sampleGrid.Columns[4].FillWeight = 18f;
			this.sampleGrid.Columns[1].MinimumWidth = 100;
			this.sampleGrid.Columns[4].MinimumWidth = 90;
			this.sampleGrid.AlternatingRowsDefaultCellStyle.BackColor = global::System.Drawing.Color.FromArgb(248, 250, 252);
			this.manifestGrid.AlternatingRowsDefaultCellStyle.BackColor = global::System.Drawing.Color.FromArgb(248, 250, 252);
			// The nested assignment gives both grids' header cells the same background color.
			this.sampleGrid.ColumnHeadersDefaultCellStyle.BackColor = (this.manifestGrid.ColumnHeadersDefaultCellStyle.BackColor = global::System.Drawing.Color.FromArgb(239, 243, 248));
			this.sampleGrid.Columns[2].ToolTipText = global::App.Strings.StringTable.StringAt440();
			this.sampleGrid.Columns[1].HeaderCell.ToolTipText = global::App.Strings.StringTable.StringAt441();
			this.sampleGrid.Columns[4].HeaderCell.ToolTipText = global::App.Strings.StringTable.StringAt442();
			// Two columns, name and value, in a 35:65 width split.
			this.manifestGrid.Columns.Add(global::App.Strings.StringTable.StringAt443(), global::App.Strings.StringTable.StringAt444());
			this.manifestGrid.Columns.Add(global::App.Strings.StringTable.StringAt445(), global::App.Strings.StringTable.StringAt403());
			this.manifestGrid.Columns[0].FillWeight = 35f;
			this.manifestGrid.Columns[1].FillWeight = 65f;
			this.AttachView(this.Diagram);
			this.selectionBox.SelectedIndexChanged += new global::System.EventHandler(handlers.ItemSelected);
			this.selectionBox.KeyDown += new global::System.Windows.Forms.KeyEventHandler(handlers.SearchKeyDown);
			this.selectionBox.Leave += new global::System.EventHandler(handlers.SelectionBoxLeave);
			this.filterBox.TextChanged += new global::System.EventHandler(handlers.FilterTextChanged);
			this.eventList.DoubleClick += new global::System.EventHandler(handlers.SeekToSelectedTime);
			this.timeRange.AddValueChanged(new global::System.EventHandler(handlers.TimelineValueChanged));
			this.playbackTimer.Tick += new global::System.EventHandler(handlers.PlaybackTimerTick);
			// Height 90: the timeline row is fixed at 40 pixels and the status label takes the
			// remaining 50.
			global::System.Windows.Forms.TableLayoutPanel tableLayoutPanel3 = new global::System.Windows.Forms.TableLayoutPanel
			{
				Dock = global::System.Windows.Forms.DockStyle.Bottom,
				Height = 90,
				ColumnCount = 1,
				RowCount = 2
			};
			tableLayoutPanel3.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 40f));
			tableLayoutPanel3.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 100f));
			tableLayoutPanel3.Controls.Add(this.timeRange, 0, 0);
			tableLayoutPanel3.Controls.Add(this.statusLabel2, 0, 1);
			// WinForms docks controls in reverse order of addition. The Fill split container is
			// added first, so it gets whatever space the later Bottom and Top panels leave.
			base.Controls.Add(handlers.split);
			base.Controls.Add(tableLayoutPanel3);
			base.Controls.Add(tableLayoutPanel);
			// These calls run after all panels are in the form. Each one receives the panels and
			// controls it extends.
			this.BuildAnalysisTabs(tabPage, flowLayoutPanel2);
			this.BuildToolbar(tableLayoutPanel, flowLayoutPanel, flowLayoutPanel2, button, handlers.split);
			this.BuildInspector(dock);
			this.BuildLayout(tableLayoutPanel3, tableLayoutPanel, flowLayoutPanel);
			// Every control stays disabled until an archive has been applied.
			this.SetControlsEnabled(false);
			// Initial work is tied to Shown, not to the constructor, so it runs once the window is
			// on screen.
			base.Shown += new global::System.EventHandler(handlers.FormShown);
			// Runs after the window has closed, once for the life of the form.
			base.FormClosed += new global::System.Windows.Forms.FormClosedEventHandler(handlers.OnPlotWindowClosed);
		}

		/// <summary>
		/// Only an OK result passes the chosen path on. Cancel does nothing, and the using block
		/// disposes the dialog either way.
		/// </summary>
		private void OpenResultDialog()
		{
			using (global::System.Windows.Forms.OpenFileDialog openFileDialog = new global::System.Windows.Forms.OpenFileDialog())
			{
				openFileDialog.Filter = global::App.Strings.StringTable.StringAt446();
				if (openFileDialog.ShowDialog(this) == global::System.Windows.Forms.DialogResult.OK)
				{
					this.LoadResultAsync(openFileDialog.FileName);
				}
			}
		}

		/// <summary>
		/// Rebuilds every view from one archive sample. resetView false leaves the diagram's
		/// manifest and fitted view as they are. notify controls only the three progress messages.
		/// </summary>
		private void ApplySample(global::Charting.ResultArchive.IndexedSample package, global::FENTEVIK.Player.PlayerLayout selectedLayout, string selectionId, bool notify, bool resetView = true)
		{
			// Holds the owner set that the MatchesUnit and MatchesConnection predicates below test
			// against.
			global::App.Results.MainForm.OwnerFilter ownerFilter = new global::App.Results.MainForm.OwnerFilter();
			// Per-run plot state is cleared before the timeline is reset, so nothing from the
			// previous archive stays in the charts.
			this.composition2 = null;
			this.savedPlots.Clear();
			this.layoutPath = null;
			this.currentSample = package.Sample;
			this.mainChart.Series.Clear();
			((global::Charting.CustomChart)this.mainChart).independentPlot = null;
			((global::Charting.CustomChart)this.mainChart).areaBindings.Clear();
			this.selectedVariable = null;
			this.plotData = null;
			this.plotSeries.Clear();
			this.keepComparison = false;
			// Runs after plotSeries is cleared, so the series drop-down is rebuilt from an empty
			// list.
			this.UpdateSeriesDropDown();
			this.independentScales = false;
			if (this.stackedLayoutButton != null)
			{
				this.stackedLayoutButton.Checked = false;
			}
			this.trendAppearance = null;
			// The flag stays true while lists, grids and selection are refilled. It is cleared
			// before ShowSample, so that call runs with it false.
			this.isLoading = true;
			// Maximum is the last valid sample index. A SampleCount of 0 makes it -1.
			this.timeRange.Maximum = this.archiveReader.Manifest.SampleCount - 1;
			// The timeline span comes from the manifest's duration. The recorded times passed next
			// are null when no archive session exists.
			this.timeRange.Reset(this.archiveReader.Manifest.DurationSeconds);
			this.timeRange.SetRecordedTimes(this.archiveReader.Manifest.StepSeconds, (this.archiveSession != null) ? this.archiveSession.RecordedTimes : null);
			// Value is assigned after Maximum and Reset, so the index is checked against the new
			// range.
			this.timeRange.Value = package.Index;
			// This can change speedBox.SelectedIndex and so raise SpeedChanged. That happens while
			// isLoading is still true.
			this.SelectSpeedForInterval(this.archiveReader.Manifest.SampleIntervalSeconds);
			if (resetView)
			{
				this.Diagram.SetManifest(this.archiveReader.Manifest, package.Sample);
			}
			if (notify)
			{
				if (this.ReportStatus != null)
				{
					this.ReportStatus(global::App.Strings.StringTable.StringAt447());
				}
			}
			if (resetView)
			{
				// The diagram is refitted only when there is no stored presentation, or when there
				// are negative coordinates and no saved layout will position things afterwards.
				if (this.archiveReader.Manifest.Presentation == null || (selectedLayout == null && this.Diagram.HasNegativePresentationCoordinates))
				{
					this.Diagram.FitDiagram();
				}
			}
			// The grid controls, unit list, indexes, component toggle and tags are rebuilt in this
			// order, before any selection is made from them.
			this.SyncGridControls();
			this.RebuildUnitList();
			// Back to the same default connection view the constructor sets.
			this.flyoutModeBox.SelectedIndex = 3;
			this.RebuildIndexes();
			this.UpdateComponentsToggle();
			this.LoadTags();
			// Default selection is the first unit that owns a variable or configured input.
			// Failing that, it is the first such connection, then the first unit, and it is null
			// for an empty manifest. Any selectionId passed in overrides this.
			ownerFilter.owners = new global::System.Collections.Generic.HashSet<string>(from v in this.archiveReader.Manifest.Variables
			select v.OwnerId, global::System.StringComparer.Ordinal);
			ownerFilter.owners.UnionWith(from i in this.archiveReader.Manifest.ConfiguredInputs
			select i.OwnerId);
			// The null-conditional yields null when no unit matches, which moves the search on to
			// connections.
			string text = this.archiveReader.Manifest.Units.FirstOrDefault(ownerFilter.MatchesUnit)?.Id;
			if (text == null)
			{
				text = this.archiveReader.Manifest.Connections.FirstOrDefault(ownerFilter.MatchesConnection)?.Id ?? this.archiveReader.Manifest.Units.FirstOrDefault<global::FENTEVIK.Exchange.ResultUnit>()?.Id;
			}
			string selection = text;
			// The diagram and the selection box receive the same id, so both show the same
			// selection.
			this.Diagram.SetSelection(selectionId ?? selection);
			this.SelectUnit(selectionId ?? selection);
			this.eventList.Items.Clear();
			// Warnings carry no time, so they cannot be used to seek. Events are sorted by time
			// before they are listed.
			foreach (string text2 in this.archiveReader.Manifest.Warnings)
			{
				// Each warning is prefixed with a fixed label and stored with a null time.
				this.eventList.Items.Add(new global::App.Results.MainForm.TimeItem(global::App.Strings.StringTable.StringAt448() + text2, null));
			}
			foreach (global::FENTEVIK.Exchange.ResultEvent resultEvent in from e in this.archiveReader.Manifest.Events
			orderby e.TimeSeconds
			select e)
			{
				// Each line is the formatted time, then the severity, then the message, joined by
				// fixed separators. The numeric time is kept on the item for seeking.
				this.eventList.Items.Add(new global::App.Results.MainForm.TimeItem(this.FormatTime(resultEvent.TimeSeconds) + global::App.Strings.StringTable.StringAt449() + resultEvent.Severity + global::App.Strings.StringTable.StringAt450() + resultEvent.Message, new double?(resultEvent.TimeSeconds)));
			}
			this.FillManifestRows();
			this.UpdateSummaryLabel();
			// The window title becomes a fixed prefix plus the project name. A null name adds only
			// the prefix.
			this.Text = global::App.Strings.StringTable.StringAt451() + this.archiveReader.Manifest.ProjectName;
			this.isLoading = false;
			this.ShowSample(package, false);
			if (notify)
			{
				if (this.ReportStatus != null)
				{
					this.ReportStatus(global::App.Strings.StringTable.StringAt452());
				}
			}
			if (selectedLayout != null)
			{
				// The layout is applied last, so it overrides the selection and fit chosen above.
				this.ApplyLayoutOptionally(selectedLayout, resetView);
			}
			if (notify)
			{
				if (this.ReportStatus != null)
				{
					this.ReportStatus(global::App.Strings.StringTable.StringAt453());
				}
			}
		}

		/// <summary>
		/// Playback is reset before the position moves, so the new index is not overridden by a
		/// running playback.
		/// </summary>
		private void SetSampleIndex(int index)
		{
			if (this.archiveReader != null)
			{
				this.ResetPlayback();
				// The index is clamped into [0, Maximum]. With Maximum 99, 150 becomes 99 and -3
				// becomes 0. Nothing happens when no archive is open.
				this.timeRange.Value = global::System.Math.Max(0, global::System.Math.Min(this.timeRange.Maximum, index));
			}
		}

		/// <summary>
		/// Units are listed first and connections after them, each with its own text prefix.
		/// SelectUnit searches in this same order.
		/// </summary>
		private void RebuildUnitList()
		{
			// BeginUpdate pairs with EndUpdate in finally, so an exception cannot leave the box
			// frozen.
			this.selectionBox.BeginUpdate();
			try
			{
				this.selectionBox.Items.Clear();
				foreach (global::FENTEVIK.Exchange.ResultUnit resultUnit in this.archiveReader.Manifest.Units)
				{
					// The display name falls back from Name to ModelKey to Id, so every entry has
					// text.
					this.selectionBox.Items.Add(new global::App.Results.MainForm.IdItem(resultUnit.Id, global::App.Strings.StringTable.StringAt454() + ((resultUnit.Name ?? resultUnit.ModelKey) ?? resultUnit.Id)));
				}
				foreach (global::FENTEVIK.Exchange.ResultConnection resultConnection in this.archiveReader.Manifest.Connections)
				{
					// Connections fall back only from Name to Id.
					this.selectionBox.Items.Add(new global::App.Results.MainForm.IdItem(resultConnection.Id, global::App.Strings.StringTable.StringAt455() + (resultConnection.Name ?? resultConnection.Id)));
				}
			}
			finally
			{
				this.selectionBox.EndUpdate();
			}
		}

		/// <summary>
		/// Returns the first entry whose id matches. Changing the selected item raises
		/// SelectedIndexChanged, which reaches the ItemSelected handler.
		/// </summary>
		private void SelectUnit(string id)
		{
			global::App.Results.MainForm.IdFilter idFilter = new global::App.Results.MainForm.IdFilter();
			idFilter.id = id;
			// The Cast holds because RebuildUnitList adds only IdItem entries.
			global::App.Results.MainForm.IdItem item = this.selectionBox.Items.Cast<global::App.Results.MainForm.IdItem>().FirstOrDefault(idFilter.MatchesId);
			if (item != null)
			{
				this.selectionBox.SelectedItem = item;
				return;
			}
			// An unknown or null id clears the selection instead of keeping a stale one.
			this.selectionBox.SelectedIndex = -1;
		}

		private void RebuildScripts()
		{
			// Every connection gets exactly two plot options, keyed by Id with ordinal comparison.
			this.cachedSeries.Clear();
			foreach (global::FENTEVIK.Exchange.ResultConnection resultConnection in this.archiveReader.Manifest.Connections)
			{
				// New PlotOption objects are built on every rebuild, so indexes and start values
				// from an earlier archive cannot leak into this one.
				this.cachedSeries[resultConnection.Id] = new global::App.Results.MainForm.PlotOption[]
				{
					new global::App.Results.MainForm.PlotOption
					{
						Label = global::App.Strings.StringTable.StringAt456(),
						ScriptId = global::App.Strings.StringTable.StringAt457(),
						Unit = global::App.Strings.StringTable.StringAt458()
					},
					new global::App.Results.MainForm.PlotOption
					{
						Label = global::App.Strings.StringTable.StringAt459(),
						ScriptId = global::App.Strings.StringTable.StringAt460(),
						Unit = global::App.Strings.StringTable.StringAt461()
					}
				};
			}
			// An index loop is used because the stored OutputIndex is the variable's position in
			// Manifest.Variables.
			for (int i = 0; i < this.archiveReader.Manifest.Variables.Count; i++)
			{
				global::FENTEVIK.Exchange.ResultVariable resultVariable = this.archiveReader.Manifest.Variables[i];
				global::App.Results.MainForm.PlotOption[] array;
				// A null owner is looked up under a fixed fallback key. Only variables whose
				// canonical kind matches are considered.
				if (this.cachedSeries.TryGetValue(resultVariable.OwnerId ?? global::App.Strings.StringTable.StringAt23(), out array) && string.Equals(MainForm.CanonicalName(resultVariable.Kind), global::App.Strings.StringTable.StringAt462(), global::System.StringComparison.OrdinalIgnoreCase))
				{
					foreach (global::App.Results.MainForm.PlotOption plotOption in array)
					{
						// The OutputIndex < 0 check keeps the first matching variable when several
						// match the same option.
						if (global::App.Results.MainForm.IsMatchingVariable(resultVariable.Id, plotOption.ScriptId, global::App.Strings.StringTable.StringAt463()) && plotOption.OutputIndex < 0)
						{
							plotOption.OutputIndex = i;
							// A resolved unit from the variable replaces the preset unit. A blank
							// unit keeps the preset.
							plotOption.Unit = global::App.Results.MainForm.ResolveUnit(resultVariable.Unit, plotOption.Unit);
						}
					}
				}
			}
			foreach (global::FENTEVIK.Exchange.ResultConfiguredInput resultConfiguredInput in this.archiveReader.Manifest.ConfiguredInputs)
			{
				global::App.Results.MainForm.PlotOption[] array;
				if (this.cachedSeries.TryGetValue(resultConfiguredInput.OwnerId ?? global::App.Strings.StringTable.StringAt23(), out array))
				{
					foreach (global::App.Results.MainForm.PlotOption plotOption2 in array)
					{
						// No such guard exists here, so when several configured inputs match, the
						// last one sets the start value and unit.
						if (global::App.Results.MainForm.IsMatchingVariable(resultConfiguredInput.Id, plotOption2.ScriptId, global::App.Strings.StringTable.StringAt464()))
						{
							plotOption2.HasStartValue = true;
							plotOption2.StartValue = resultConfiguredInput.Value;
							plotOption2.Unit = global::App.Results.MainForm.ResolveUnit(resultConfiguredInput.Unit, plotOption2.Unit);
						}
					}
				}
			}
		}

		/// <summary>
		/// Redraws the diagram from the stored current sample and leaves the sample index
		/// unchanged.
		/// </summary>
		private void RefreshSample()
		{
			this.Diagram.UpdateSample(this.archiveReader.Manifest, this.currentSample);
		}

		private static bool IsMatchingVariable(string qualifiedName, string objectName, string propertyName)
		{
			// A name matches only if it contains the marker and ends with separator, object,
			// separator, property, all compared ordinally. Null never matches.
			return qualifiedName != null && qualifiedName.IndexOf(global::App.Strings.StringTable.StringAt291(), global::System.StringComparison.Ordinal) >= 0 && qualifiedName.EndsWith(global::App.Strings.StringTable.StringAt223() + objectName + global::App.Strings.StringTable.StringAt223() + propertyName, global::System.StringComparison.Ordinal);
		}

		private static string ResolveUnit(string unit, string fallback)
		{
			// A blank unit keeps the fallback, two known spellings map to canonical units, and
			// anything else passes through unchanged.
			if (string.IsNullOrWhiteSpace(unit))
			{
				// Null, an empty string and all-whitespace text all return the fallback.
				return fallback;
			}
			if (string.Equals(unit, global::App.Strings.StringTable.StringAt465(), global::System.StringComparison.OrdinalIgnoreCase))
			{
				return global::App.Strings.StringTable.StringAt458();
			}
			if (string.Equals(unit, global::App.Strings.StringTable.StringAt466(), global::System.StringComparison.OrdinalIgnoreCase))
			{
				return global::App.Strings.StringTable.StringAt461();
			}
			return unit;
		}

		private static string FormatValue(string value)
		{
			if (value == null)
			{
				// Null returns a fixed placeholder string instead of an empty cell.
				return global::App.Strings.StringTable.StringAt164();
			}
			double num;
			// Text that does not parse, NaN and infinity are returned as they are. Only finite
			// numbers are reformatted, with invariant culture on both parse and output.
			if (!double.TryParse(value, global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out num) || double.IsNaN(num) || double.IsInfinity(num))
			{
				return value;
			}
			// Finite values are rewritten with one fixed format string, so every row shows numbers
			// the same way whatever their source formatting.
			return num.ToString(global::App.Strings.StringTable.StringAt467(), global::System.Globalization.CultureInfo.InvariantCulture);
		}

		private void RefreshAll()
		{
			// Rows are refreshed before the cursor, so the cursor is placed over the new data.
			this.RefreshRows();
			this.UpdateCursor();
		}

		/// <summary>
		/// Rows are added in a fixed order, one label and one value per row. Null name, engine and
		/// model versions get placeholders, while ProjectId and RunId go in as they are.
		/// </summary>
		private void FillManifestRows()
		{
			this.manifestGrid.Rows.Clear();
			global::FENTEVIK.Exchange.ResultManifest manifest = this.archiveReader.Manifest;
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt148(),
				manifest.ProjectName ?? global::App.Strings.StringTable.StringAt23()
			});
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt468(),
				manifest.ProjectId
			});
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt469(),
				manifest.RunId
			});
			// An empty or null hash shows a placeholder instead of a blank cell.
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt470(),
				string.IsNullOrEmpty(manifest.SourceStudySha256) ? global::App.Strings.StringTable.StringAt471() : manifest.SourceStudySha256
			});
			// array and array2 refer to the same two-element array, so the completion text written
			// at index 1 ends up in the row added below.
			global::System.Windows.Forms.DataGridViewRowCollection rows = this.manifestGrid.Rows;
			object[] array = new object[2];
			array[0] = global::App.Strings.StringTable.StringAt472();
			object[] array2 = array;
			int num = 1;
			string text;
			// DateTime.MinValue stands for an unset completion time.
			if (!(manifest.CompletedUtc == global::System.DateTime.MinValue))
			{
				DateTime completedUtc = manifest.CompletedUtc;
				// ToUniversalTime reads the value according to its Kind, so an Unspecified value
				// is treated as local time.
				completedUtc = completedUtc.ToUniversalTime();
				text = completedUtc.ToString(global::App.Strings.StringTable.StringAt473(), global::System.Globalization.CultureInfo.InvariantCulture);
			}
			else
			{
				text = global::App.Strings.StringTable.StringAt474();
			}
			array2[num] = text;
			rows.Add(array);
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt475(),
				manifest.EngineVersion ?? global::App.Strings.StringTable.StringAt474()
			});
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt476(),
				manifest.ModelVersions ?? global::App.Strings.StringTable.StringAt474()
			});
			// Step, duration and interval share one format string, invariant culture and a common
			// suffix, so the three values line up.
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt477(),
				manifest.StepSeconds.ToString(global::App.Strings.StringTable.StringAt478(), global::System.Globalization.CultureInfo.InvariantCulture) + global::App.Strings.StringTable.StringAt479()
			});
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt480(),
				manifest.DurationSeconds.ToString(global::App.Strings.StringTable.StringAt478(), global::System.Globalization.CultureInfo.InvariantCulture) + global::App.Strings.StringTable.StringAt479()
			});
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt481(),
				manifest.SampleIntervalSeconds.ToString(global::App.Strings.StringTable.StringAt478(), global::System.Globalization.CultureInfo.InvariantCulture) + global::App.Strings.StringTable.StringAt479()
			});
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt482(),
				manifest.SampleCount.ToString(global::System.Globalization.CultureInfo.InvariantCulture)
			});
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt483(),
				manifest.Variables.Count.ToString(global::System.Globalization.CultureInfo.InvariantCulture)
			});
			this.manifestGrid.Rows.Add(new object[]
			{
				global::App.Strings.StringTable.StringAt484(),
				manifest.ConfiguredInputs.Count.ToString(global::System.Globalization.CultureInfo.InvariantCulture)
			});
			// Tooltips repeat the full value because Fill-sized columns can cut long text short.
			foreach (global::System.Windows.Forms.DataGridViewRow dataGridViewRow in this.manifestGrid.Rows)
			{
				if (!dataGridViewRow.IsNewRow)
				{
					// Convert.ToString returns an empty string for a null cell value, so every row
					// gets a tooltip.
					dataGridViewRow.Cells[1].ToolTipText = global::System.Convert.ToString(dataGridViewRow.Cells[1].Value, global::System.Globalization.CultureInfo.InvariantCulture);
				}
			}
			// Leaves the summary grid without a highlighted row after it is refilled.
			this.manifestGrid.ClearSelection();
		}

		private void SelectSpeedForInterval(double sourceStepSeconds)
		{
			double[] array = new double[]
			{
				1.0,
				10.0,
				60.0,
				300.0,
				3600.0
			};
			// Snap the sample interval to the closest of five presets by comparing ratios on a log
			// scale, so 10 s and 60 s sit equally far from 24.5 s. The step is raised to at least
			// 1 s first, so zero, negative and sub-second intervals all pick the 1 s preset.
			// Example: 45 s gives |ln(60/45)| ≈ 0.29 and |ln(10/45)| ≈ 1.50, so index 2 (60 s)
			// wins.
			double num = global::System.Math.Max(1.0, sourceStepSeconds);
			int num2 = 0;
			double num3 = double.PositiveInfinity;
			for (int i = 0; i < array.Length; i++)
			{
				// With a 3 s interval, |ln(1/3)| ≈ 1.10 beats |ln(10/3)| ≈ 1.20, so 1 s is chosen.
				// A 7200 s interval gives |ln(3600/7200)| ≈ 0.69 and selects the largest preset.
				double num4 = global::System.Math.Abs(global::System.Math.Log(array[i] / num));
				// Strict less-than means an exact tie keeps the smaller preset.
				if (num4 < num3)
				{
					num3 = num4;
					num2 = i;
				}
			}
			// The five presets line up with the five entries added to speedBox in the
			// constructor. Setting SelectedIndex here also raises its SelectedIndexChanged
			// handler.
			this.speedBox.SelectedIndex = num2;
		}
	}
}
