/*
 * Wires the diagram tools of the results window and runs the small dialogs they open. Those
 * dialogs cover icon scale, connector directions, canvas background and grid, icon and background
 * image import, PNG export and printing. Redraws are merged through RequestRedraw, which posts at
 * most one RefreshView to the UI thread while refreshPending is set. ShowSample moves the time
 * slider under the isLoading guard and then updates the current sample, cursor line, status
 * caption and view. Export and print do nothing without an open archive reader and stop playback
 * first. ReleaseResources raises isShuttingDown, which makes RequestRedraw ignore later calls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App.Strings;
using Charting;
using SelsaTix.GraphLib;
using SelsaTix.GraphLib.BasicShapes;

namespace App.Results
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Merges redraw requests: once a RefreshView has been posted and refreshPending is still
        /// set, further calls return at once, so a burst of sample changes costs a single repaint.
        /// This method only ever sets the flag, never clears it.
        /// </summary>
        private void RequestRedraw()
        {
            // No redraw is scheduled once shutdown has begun or the form is disposed, and none is
            // added while one is already pending.
            if (this.isShuttingDown || this.IsDisposed || this.refreshPending)
            {
                return;
            }
            // BeginInvoke needs a window handle, so before the handle exists the refresh runs
            // synchronously and refreshPending is left unchanged.
            if (!this.IsHandleCreated)
            {
                this.RefreshAll();
                return;
            }
            // The flag is raised before posting, so any call that arrives before the posted
            // RefreshView runs is dropped by the check above.
            this.refreshPending = true;
            // BeginInvoke returns immediately; RefreshView runs later on the UI thread's message
            // loop.
            this.BeginInvoke(new Action(this.RefreshView));
        }

        /// <summary>
        /// Makes frame the displayed sample. It updates the slider, the cursor strip line, the
        /// caption and the sample display, then queues a full redraw. With resetClock set during
        /// playback, it also re-anchors the play clock at this sample.
        /// </summary>
        private void ShowSample(ResultArchive.IndexedSample frame, bool resetClock)
        {
            // isLoading is true only while the slider value is assigned. The finally block lowers
            // it again even when that assignment throws.
            this.isLoading = true;
            try
            {
                this.timeRange.Value = frame.Index;
            }
            finally
            {
                this.isLoading = false;
            }
            // The current-sample fields are assigned only after the slider moves, so anything run
            // by the Value change still sees the previous sample and index.
            this.currentSample = frame.Sample;
            this.currentIndex = frame.Index;
            // The slider is set twice: Value takes the sample index, while SetPosition takes the
            // sample's time in seconds.
            this.timeRange.SetPosition(this.currentSample.TimeSeconds);
            this.UpdateCursorStripLine();
            this.UpdateStatusText();
            this.RefreshSample();
            this.RequestRedraw();
            // currentTime and playClock are reset together, so the clock's elapsed time is counted
            // from this sample's time. When paused, or when resetClock is false, the clock is left
            // alone.
            if (resetClock && this.isPlaying)
            {
                this.currentTime = this.currentSample.TimeSeconds;
                this.playClock.Restart();
            }
        }

        /// <summary>
        /// Leaves the caption untouched when no sample is shown or no archive is open.
        /// </summary>
        private void UpdateStatusText()
        {
            if (this.currentSample != null && this.archiveReader != null)
            {
                // The sample number is shown 1-based. For example, currentIndex 0 in a 250-sample
                // archive reads "sample 1 / 250".
                this.captionLabel.Text = "t=" + this.FormatTime(this.currentSample.TimeSeconds) + " / " + this.FormatTime(this.archiveReader.Manifest.DurationSeconds) + " | sample " + (this.currentIndex + 1) + " / " + this.archiveReader.Manifest.SampleCount;
            }
        }

        /// <summary>
        /// Begins teardown in a fixed order: it raises isShuttingDown, atomically increments
        /// loadGeneration and seekVersion, cancels any trend or sample load, and then releases the
        /// archive.
        /// </summary>
        private void ReleaseResources()
        {
            this.isShuttingDown = true;
            // Interlocked keeps each increment atomic when other threads read or change the same
            // counters.
            Interlocked.Increment(ref this.loadGeneration);
            Interlocked.Increment(ref this.seekVersion);
            // Each token source is read into a local before the null check, so the object that is
            // checked is the same one that is cancelled even if the field is reassigned in
            // between.
            CancellationTokenSource cancellationTokenSource = this.trendLoadCancellation;
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
            }
            CancellationTokenSource cancellationTokenSource1 = this.loadCancellation;
            if (cancellationTokenSource1 != null)
            {
                cancellationTokenSource1.Cancel();
            }
            // When an archive session exists it is retired and the method returns, so the reader
            // is not disposed here. The reader is disposed directly only when there is no session.
            ResultArchive session = this.archiveSession;
            if (session != null)
            {
                session.Retire();
                return;
            }
            FENTEVIK.Exchange.ResultArchiveReader reader = this.archiveReader;
            if (reader != null)
            {
                reader.Dispose();
            }
        }

        /// <summary>
        /// Fills the given tools drop-down, adds the signal-source button and the replay toggle to
        /// toolStrip, and attaches a context menu to Diagram. A single ContextMenuHandlers instance
        /// serves every item. Submenus it must reach later (arrangeTools, visuals, equipment,
        /// resize, streams, context) are stored on it, so its DropDownOpening and Opening handlers
        /// can update those items.
        /// </summary>
        private void BuildToolsMenu(ToolStripDropDownButton menu)
        {
            ContextMenuHandlers handlers = new ContextMenuHandlers();
            handlers.mainForm = this;
            // Inserting at indexes 2 and 3 requires the drop-down to already hold at least two
            // items; a larger index than Count makes Insert throw.
            menu.DropDownItems.Insert(2, new ToolStripMenuItem("注入连线模型（Ctrl+Shift+O）", null, new EventHandler(handlers.FitSelectionPlain)));
            menu.DropDownItems.Insert(3, new ToolStripMenuItem("选择模型输入...", null, new EventHandler(handlers.FitSelectionWithMargin)));
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add("切换全屏（F11）", null, new EventHandler(handlers.SaveLayoutClick));
            menu.DropDownItems.Add("重新载入结果（F5）", null, new EventHandler(handlers.SaveLayoutAsClick));
            menu.DropDownItems.Add("原地重演", null, new EventHandler(handlers.OpenLayoutClick));
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add("回到结果起点（Home）", null, new EventHandler(handlers.SaveCanvasImageClick));
            menu.DropDownItems.Add("运行至结果终点（End）", null, new EventHandler(handlers.PrintCanvasClick));
            ToolStripMenuItem zoomMenu = new ToolStripMenuItem("缩放");
            // graphHost is assigned inside the constructor argument, which is evaluated before the
            // object initializer reads this.graphHost.Size. The host therefore takes the view's
            // size, and AutoSize = false keeps it from resizing.
            zoomMenu.DropDownItems.Add(new ToolStripControlHost(this.graphHost = new GraphView
            {
                GraphControl = this.Diagram
            })
            {
                AutoSize = false,
                Size = this.graphHost.Size,
                Margin = new Padding(4)
            });
            menu.DropDownItems.Add(zoomMenu);
            // The source button is placed on toolStrip further down, not in the tools drop-down.
            ToolStripDropDownButton sourceButton = new ToolStripDropDownButton("信号源");
            sourceButton.DropDownItems.Add("Ground ID", null, new EventHandler(handlers.SelectEditableItems));
            sourceButton.DropDownItems.Add("Frequency", null, new EventHandler(handlers.SelectShapesOnly));
            sourceButton.DropDownItems.Add("VoltageMagnitude", null, new EventHandler(handlers.SelectConnectionsOnly));
            sourceButton.DropDownItems.Add("PhaseAngle", null, new EventHandler(handlers.InvertSelection));
            sourceButton.DropDownItems.Add("Power", null, new EventHandler(handlers.ClearSelection));
            ToolStripMenuItem arrangeMenu = new ToolStripMenuItem("排布工具");
            // Each string serves both as the item text and as the command passed to the click
            // handler. The last two entries share the same leading string.
            foreach (string command in new string[] { StringTable.StringAt641(), StringTable.StringAt642(), StringTable.StringAt639(), StringTable.StringAt640(), StringTable.StringAt644(), StringTable.StringAt648(), StringTable.StringAt643(), StringTable.StringAt647(), StringTable.StringAt1061() + StringTable.StringAt1062(), StringTable.StringAt1061() })
            {
                // A separate ArrangeHandler is created for every item, so each click carries its
                // own command string rather than the last one from the loop.
                ArrangeHandler arrange = new ArrangeHandler();
                arrange.menu = handlers;
                arrange.command = command;
                arrangeMenu.DropDownItems.Add(command, null, new EventHandler(arrange.ArrangeSelection));
            }
            // The submenu that receives the arrange items gets its icon from LoadIcon and a
            // tooltip describing its tools.
            handlers.arrangeTools = new ToolStripMenuItem("排布工具", LoadIcon("arrange"))
            {
                ToolTipText = "排布与图形编辑工具（注释/逻辑/连接点/连线）"
            };
            // Each item is removed from the temporary menu before it is added to the tools menu, so
            // index 0 is taken on every pass until the temporary menu is empty. It is then
            // disposed, since none of its items remain in it.
            while (arrangeMenu.DropDownItems.Count > 0)
            {
                ToolStripItem item = arrangeMenu.DropDownItems[0];
                arrangeMenu.DropDownItems.Remove(item);
                handlers.arrangeTools.DropDownItems.Add(item);
            }

            arrangeMenu.Dispose();
            // The enabled state of the arrange items is recomputed each time the submenu opens,
            // not when the selection changes.
            handlers.arrangeTools.DropDownOpening += new EventHandler(handlers.UpdateArrangeMenuEnabled);
            handlers.visuals = new ToolStripMenuItem("视觉效果");
            handlers.visuals.DropDownItems.Add("显示图片标签", null, new EventHandler(handlers.EditSelectionStyleClick));
            handlers.visuals.DropDownItems.Add("物理环境配置", null, new EventHandler(handlers.ResetSelectedAppearance));
            handlers.visuals.DropDownItems.Add("打开连线 XML", null, new EventHandler(handlers.ShowCanvasSettingsClick));
            handlers.visuals.DropDownItems.Add("保存连线位置", null, new EventHandler(handlers.ImportCanvasImageClick));
            handlers.visuals.DropDownItems.Add("模型兼容性检查", null, new EventHandler(handlers.ResetCanvasBackground));
            handlers.visuals.DropDownItems.Add(new ToolStripSeparator());
            handlers.equipment = new ToolStripMenuItem("设备样式");
            handlers.equipment.DropDownItems.Add("设备 Label", null, new EventHandler(handlers.FlipSelection));
            handlers.equipment.DropDownItems.Add("设置样式...", null, new EventHandler(handlers.EditIconScaleClick));
            handlers.equipment.DropDownItems.Add("节点 Pin 序号", null, new EventHandler(handlers.ImportEquipmentIconClick));
            handlers.equipment.DropDownItems.Add("注入不兼容原因", null, new EventHandler(handlers.ResetSelectedIcons));
            handlers.equipment.DropDownItems.Add("端口配置", null, new EventHandler(handlers.EditConnectorsClick));
            handlers.equipment.DropDownItems.Add("选择设备图片...", null, new EventHandler(handlers.ToggleLabels));
            handlers.equipment.DropDownItems.Add("重载原始设备图", null, new EventHandler(handlers.ToggleBufferIndicators));
            // CheckOnClick makes a click flip Checked. CheckedChanged also fires when Checked is
            // set from code, so a programmatic change runs ApplyResizableSetting too.
            handlers.resize = new ToolStripMenuItem("设备缩放")
            {
                CheckOnClick = true
            };

            handlers.resize.CheckedChanged += new EventHandler(handlers.ApplyResizableSetting);
            handlers.equipment.DropDownItems.Add(handlers.resize);
            handlers.visuals.DropDownItems.Add(handlers.equipment);
            handlers.streams = new ToolStripMenuItem("连线");
            handlers.streams.DropDownItems.Add("显示箭头指示", null, new EventHandler(handlers.AddConnectionPointToStreams));
            handlers.streams.DropDownItems.Add("显示功率热图", null, new EventHandler(handlers.RemoveConnectionPointFromStreams));
            ToolStripMenuItem lineEndMenu = new ToolStripMenuItem("线头箭头处");
            // One item is made for each ConnectionEnds value, in the order Enum.GetValues returns,
            // which is sorted by underlying value. The item text is the enum name, and each item
            // has its own LineEndHandler holding that value.
            foreach (ConnectionEnds value in Enum.GetValues(typeof(ConnectionEnds)))
            {
                LineEndHandler lineEnd = new LineEndHandler();
                lineEnd.menu = handlers;
                lineEnd.value = value;
                lineEndMenu.DropDownItems.Add(value.ToString(), null, new EventHandler(lineEnd.ApplyLineEnd));
            }

            handlers.streams.DropDownItems.Add(lineEndMenu);
            handlers.visuals.DropDownItems.Add(handlers.streams);
            // Like the arrange submenu, the visual-effects submenu refreshes its items' enabled
            // states on every opening.
            handlers.visuals.DropDownOpening += new EventHandler(handlers.UpdateMenuEnabledStates);
            ToolStripMenuItem exportMenu = new ToolStripMenuItem("导出");
            exportMenu.DropDownItems.Add("导出或公开（Ctrl+Shift+E）...", null, new EventHandler(handlers.ApplyFlyoutsClick));
            exportMenu.DropDownItems.Add("带参数注入导出（Ctrl+Shift+P）...", null, new EventHandler(handlers.ShowFlyoutWithTab));
            exportMenu.DropDownItems.Add("保存源文件（Ctrl+S）", null, new EventHandler(handlers.HideFlyoutWithTab));
            exportMenu.DropDownItems.Add("导出图片（Ctrl+Shift+I）...", null, new EventHandler(handlers.ResetFlyoutPositionsDocked));
            exportMenu.DropDownItems.Add("打印（Ctrl+P）...", null, new EventHandler(handlers.ResetFlyoutPositionsFloating));
            exportMenu.Image = LoadIcon("export");
            menu.DropDownItems.Add(exportMenu);
            // The source button becomes a toolbar item after the export submenu is built; the
            // arrange and visual submenus are appended to the tools drop-down after it.
            this.toolStrip.Items.Add(sourceButton);
            menu.DropDownItems.Add(handlers.arrangeTools);
            menu.DropDownItems.Add(handlers.visuals);
            // Starts disabled and unchecked; toggling it runs InputPaneToggled through
            // CheckedChanged.
            this.inputPaneButton = new ToolStripButton("重演")
            {
                CheckOnClick = true,
                Checked = false,
                Enabled = false,
                ToolTipText = "让结果按倍率从当前位置重新播放"
            };

            this.inputPaneButton.CheckedChanged += new EventHandler(handlers.InputPaneToggled);
            this.toolStrip.Items.Add(this.inputPaneButton);
            // The diagram's right-click menu. PrepareContextMenu runs on Opening and receives a
            // CancelEventArgs, whose Cancel flag can stop the menu from showing.
            handlers.context = new ContextMenuStrip();
            handlers.context.Items.Add("显示图片标签", null, new EventHandler(handlers.EditSelectionStyleContextClick));
            handlers.context.Items.Add("导出或公开（Ctrl+Shift+E）...", null, new EventHandler(handlers.ApplyFlyoutsContextClick));
            handlers.context.Items.Add("设置设备图片...", null, new EventHandler(handlers.MoveFlyoutToPoint));
            handlers.context.Items.Add("设备缩放", null, new EventHandler(handlers.ResetFlyoutPositionsAll));
            handlers.context.Items.Add("节点 Pin 序号", null, new EventHandler(handlers.ShowFlyoutSilently));
            handlers.context.Items.Add("注入不兼容原因", null, new EventHandler(handlers.HideFlyoutSilently));
            handlers.context.Items.Add(new ToolStripSeparator());
            handlers.context.Items.Add("显示箭头指示", null, new EventHandler(handlers.AddConnectionPointAtCursor));
            handlers.context.Items.Add("显示功率热图", null, new EventHandler(handlers.RemoveNearestPointFromStreams));
            handlers.context.Items.Add("设备 Label", null, new EventHandler(handlers.FlipSelectionCommand));
            handlers.context.Opening += new CancelEventHandler(handlers.PrepareContextMenu);

            // Assigning ContextMenuStrip makes the menu open on right-click anywhere on the
            // diagram control.
            this.Diagram.ContextMenuStrip = handlers.context;
        }

        /// <summary>
        /// Converts lastMouse from client coordinates to canvas coordinates. AutoScrollPosition is
        /// negative when scrolled, so subtracting it adds the scroll offset, and dividing by Zoom
        /// undoes the zoom. For example, X 100 with AutoScrollPosition.X -200 and Zoom 2 gives (100
        /// + 200) / 2 = 150.
        /// </summary>
        private PointF ToCanvasPoint()
        {
            return new PointF((this.lastMouse.X - this.Diagram.AutoScrollPosition.X) / this.Diagram.Zoom, (float)((double)this.lastMouse.Y - (double)this.Diagram.AutoScrollPosition.Y) / this.Diagram.Zoom);
        }

        /// <summary>
        /// Does nothing without an open archive. Otherwise it stops playback, then lets the diagram
        /// configure flyouts. Only when ConfigureFlyouts reports true is flyoutModeBox moved to
        /// entry 3; setting SelectedIndex raises SelectedIndexChanged if the index changes.
        /// </summary>
        private void ApplyFlyouts(bool enable)
        {
            if (this.archiveReader == null)
            {
                return;
            }
            this.ResetPlayback();
            if (this.Diagram.ConfigureFlyouts(this, enable))
            {
                this.flyoutModeBox.SelectedIndex = 3;
            }
        }

        /// <summary>
        /// Edits the icon scale through a small modal dialog. The spinner is pre-filled from the
        /// first selected equipment shape, but on OK the chosen value goes to every selected
        /// equipment shape. Each selected shape's Tag must be a SelsaTixWarp.EquipmentWarp for the
        /// casts to succeed.
        /// </summary>
        private void EditIconScale()
        {
            Shape shape = this.Diagram.SelectedEquipment.FirstOrDefault();
            if (shape == null)
            {
                return;
            }
            using (Form form = new Form
            {
                Text = "设置设备样式",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ClientSize = new Size(300, 95),
                MinimizeBox = false,
                MaximizeBox = false
            })
            {
                // The stored scale is clamped into 0.05–16 before it reaches the spinner, because
                // NumericUpDown.Value throws outside Minimum and Maximum. A stored scale of 20
                // opens as 16, and 0.01 opens as 0.05.
                NumericUpDown scale = new NumericUpDown
                {
                    Minimum = 0.05m,
                    Maximum = 16,
                    DecimalPlaces = 2,
                    Increment = 0.1m,
                    Value = Math.Max(0.05m, Math.Min(16, (decimal)((SelsaTixWarp.EquipmentWarp)shape.Tag).IconScale)),
                    Location = new Point(14, 12),
                    Width = 120
                };
                Button okButton = new Button
                {
                    Text = "确定",
                    DialogResult = DialogResult.OK,
                    Location = new Point(105, 55)
                };
                Button cancelButton = new Button
                {
                    Text = "取消",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(190, 55)
                };
                form.Controls.AddRange(new Control[] { scale, okButton, cancelButton });
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    foreach (Shape selected in this.Diagram.SelectedEquipment)
                    {
                        ((SelsaTixWarp.EquipmentWarp)selected.Tag).IconScale = (float)scale.Value;
                    }
                    // Only the canvas is invalidated; no redraw of the sample view is requested.
                    this.Diagram.Invalidate();
                }
            }
        }

        /// <summary>
        /// Loads an image file into a new Bitmap that the caller owns and must dispose. Files over
        /// 8 MiB are refused before any decoding. A .svg extension, matched case-insensitively, is
        /// rendered at 256 × 256; other files are decoded by Image.FromFile and refused when either
        /// side exceeds 4096 pixels.
        /// </summary>
        private static Bitmap LoadIconBitmap(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            // FileInfo.Length throws when the file does not exist, so a missing path fails here
            // before any decoding.
            if (fileInfo.Length > 8388608L)
            {
                throw new InvalidDataException("图片文件超过 8 MiB 上限。");
            }
            Bitmap bitmap;
            if (Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                using (FileStream input = File.OpenRead(path))
                {
                    bitmap = PlayerIconRenderer.RenderSvg(input, 256, 256);
                }
            }
            else
            {
                using (Image image = Image.FromFile(path))
                {
                    // The size limit is checked after the image has been decoded, so the 8 MiB
                    // file limit is what bounds the work done beforehand.
                    if (image.Width > 4096 || image.Height > 4096)
                    {
                        throw new InvalidDataException("图片尺寸不能超过 4096 x 4096。");
                    }
                    // The decoded image is copied into a new Bitmap. This lets the using block
                    // dispose the Image from FromFile, which keeps its file locked while it is
                    // alive.
                    bitmap = new Bitmap(image);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Replaces the icon of the selected equipment with an image the user picks, and returns at
        /// once when no equipment is selected. Any failure while loading or applying the file is
        /// shown through ShowError rather than thrown.
        /// </summary>
        private void ImportEquipmentIcon()
        {
            if (this.Diagram.SelectedEquipment.Count == 0)
            {
                return;
            }
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "选择设备图标",
                Filter = "图片|*.png;*.bmp;*.jpg;*.jpeg;*.gif|SVG 矢量图|*.svg"
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        using (Bitmap bitmap = LoadIconBitmap(dialog.FileName))
                        {
                            // A null result from the loader is turned into an error, so ShowError
                            // reports it like any other failure.
                            if (bitmap == null)
                            {
                                throw new InvalidDataException("无法解码所选图片文件。");
                            }
                            // The bitmap is disposed when the using block ends, right after
                            // SetSelectedIcon returns.
                            this.Diagram.SetSelectedIcon(bitmap);
                        }
                    }
                    catch (Exception exception)
                    {
                        this.ShowError(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Sets a user-chosen image as the canvas background, going through the same size and
        /// format checks as icon import.
        /// </summary>
        private void ImportCanvasImage()
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "选择背景图",
                Filter = "图片|*.png;*.bmp;*.jpg;*.jpeg;*.gif|SVG 矢量图|*.svg"
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        using (Bitmap bitmap = LoadIconBitmap(dialog.FileName))
                        {
                            if (bitmap == null)
                            {
                                throw new InvalidDataException("无法解码所选背景图。");
                            }
                            // The background type switches to Image only after SetCanvasImage
                            // returns. If loading or setting the image throws, the background type
                            // stays as it was.
                            this.Diagram.SetCanvasImage(bitmap);
                            this.Diagram.BackgroundType = CanvasBackgroundTypes.Image;
                        }
                    }
                    catch (Exception exception)
                    {
                        this.ShowError(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Edits the canvas background and grid settings in a modal dialog working on a
        /// CanvasSettings copy taken from Diagram, and applies them to Diagram only when the user
        /// confirms with OK. The background type and colours are read from setters.options as they
        /// stand after the dialog closes. Grid, snap and spacing are copied from the dialog's
        /// controls once it closes with OK.
        /// </summary>
        private void ShowCanvasSettings()
        {
            ColorSetters setters = new ColorSetters
            {
                mainForm = this,
                options = new CanvasSettings
                {
                    Background = this.Diagram.BackgroundType,
                    Color = this.Diagram.BackgroundColor,
                    Top = this.Diagram.GradientTop,
                    Bottom = this.Diagram.GradientBottom,
                    Grid = this.Diagram.ShowGrid,
                    Snap = this.Diagram.Snap,
                    Spacing = this.Diagram.GridSize
                }
            };
            BackgroundSettingsDialog settings = new BackgroundSettingsDialog();
            settings.colorSetters = setters;
            using (Form form = settings.dialog = new Form
            {
                Text = "图形设置",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(460, 400),
                MinimumSize = new Size(360, 300)
            })
            {
                // These values replace the size and minimum size given in the initializer; the
                // later assignment wins.
                form.ClientSize = new Size(590, 520); form.MinimumSize = new Size(590, 480);
                form.Font = new Font(StringTable.StringAt121(), 9f);
                form.BackColor = Color.White;
                FlowLayoutPanel section = WidgetFactory.Stack();
                section.Dock = DockStyle.Left;
                section.Width = 295;
                settings.style = WidgetFactory.Options(typeof(CanvasBackgroundTypes));
                settings.style.SelectedItem = setters.options.Background;
                settings.style.FormattingEnabled = true;
                // Format shows each list entry as its CanvasBackgroundTypes name.
                settings.style.Format += (sender, e) => e.Value = ((CanvasBackgroundTypes)e.ListItem).ToString();
                settings.background = WidgetFactory.Button("画布背景色...", false);
                settings.top = WidgetFactory.Button("渐变上方...", false);
                settings.bottom = WidgetFactory.Button("渐变下方...", false);
                WidgetFactory.ColorButton(settings.background, setters.options.Color);
                WidgetFactory.ColorButton(settings.top, setters.options.Top);
                WidgetFactory.ColorButton(settings.bottom, setters.options.Bottom);
                settings.showGrid = new CheckBox
                {
                    Text = "启用网格",
                    AutoSize = true,
                    Checked = setters.options.Grid
                };
                CheckBox snapBox = new CheckBox
                {
                    Text = "拖动设备对齐网格",
                    AutoSize = true,
                    Checked = setters.options.Snap
                };
                // The spacing spinner accepts 1 to 1000 with no decimals, the same range the value
                // is clamped to when applied.
                settings.spacing = WidgetFactory.Number(1m, 1000m, 0);
                settings.spacing.Value = setters.options.Spacing;
                section.Controls.Add(WidgetFactory.Section("背景"));
                WidgetFactory.Field(section, "底色模式", settings.style);
                WidgetFactory.Field(section, "背景色", settings.background);
                WidgetFactory.Field(section, "渐变上方...", settings.top);
                WidgetFactory.Field(section, "渐变下方...", settings.bottom);
                section.Controls.Add(WidgetFactory.Section("网格"));
                section.Controls.Add(settings.showGrid);
                section.Controls.Add(snapBox);
                WidgetFactory.Field(section, "间距（像素）", settings.spacing);
                settings.preview = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White
                };
                settings.preview.Paint += new PaintEventHandler(settings.PaintPreview);
                // choose is stored on the dialog object so the three colour-button handlers can
                // share one colour-picking routine.
                settings.choose = new Action<Button, Action<Color>>(settings.ChooseColor);
                settings.background.Click += new EventHandler(settings.ChooseBackgroundColor);
                settings.top.Click += new EventHandler(settings.ChooseTopColor);
                settings.bottom.Click += new EventHandler(settings.ChooseBottomColor);
                settings.style.SelectedIndexChanged += new EventHandler(settings.BackgroundTypeChanged);
                settings.showGrid.CheckedChanged += new EventHandler(settings.RefreshPreview);
                settings.spacing.ValueChanged += new EventHandler(settings.RefreshPreviewOnChange);
                settings.preview.AccessibleName = "背景预览";
                settings.preview.Controls.Add(new Label
                {
                    Text = "只影响图形画布；后端模型和数值结果不会改变。",
                    Dock = DockStyle.Top,
                    Height = 30,
                    Padding = new Padding(8, 7, 0, 0),
                    BackColor = Color.White,
                    ForeColor = WidgetFactory.Muted
                });
                Panel body = new Panel
                {
                    Dock = DockStyle.Fill
                };
                // WinForms docks the most recently added control first. Adding section after
                // preview lets the left column take its 295 pixels before preview fills the rest.
                // The same rule makes buttons take the bottom strip before body fills the form.
                body.Controls.Add(settings.preview);
                body.Controls.Add(section);
                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 44,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(5)
                };
                Button button = new Button
                {
                    Text = "取消",
                    DialogResult = DialogResult.Cancel
                };
                Button button2 = new Button
                {
                    Text = "确定",
                    DialogResult = DialogResult.OK
                };
                buttons.Controls.AddRange(new Control[] { button, button2 });
                form.Controls.Add(body);
                form.Controls.Add(buttons);
                form.AcceptButton = button2;
                form.CancelButton = button;
                // On Cancel or close, the method returns before anything reaches Diagram, so the
                // canvas keeps its previous settings.
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                setters.options.Grid = settings.showGrid.Checked;
                setters.options.Snap = snapBox.Checked;
                setters.options.Spacing = (int)settings.spacing.Value;
            }
            // An Image background is accepted only when the diagram already holds a canvas image;
            // otherwise FlatColor is used instead.
            this.Diagram.BackgroundType = ((setters.options.Background == CanvasBackgroundTypes.Image && this.Diagram.CanvasImage == null) ? CanvasBackgroundTypes.FlatColor : setters.options.Background);
            this.Diagram.BackgroundColor = setters.options.Color;
            this.Diagram.GradientTop = setters.options.Top;
            this.Diagram.GradientBottom = setters.options.Bottom;
            this.Diagram.ShowGrid = setters.options.Grid;
            this.Diagram.Snap = setters.options.Snap;
            // Spacing is clamped to 1–1000; for example, 0 becomes 1 and 5000 becomes 1000.
            this.Diagram.GridSize = Math.Max(1, Math.Min(1000, setters.options.Spacing));
            // SyncGridControls runs after the new grid values have been set on Diagram.
            this.SyncGridControls();
            this.Diagram.Invalidate();
        }

        /// <summary>
        /// Edits the direction of each connector on the first selected equipment shape in a
        /// two-column grid. Rows are added in the same order as the connectors array, so row i is
        /// written back to connector i when OK is pressed. Other selected shapes are not changed.
        /// </summary>
        private void EditConnectors()
        {
            Shape shape = this.Diagram.SelectedEquipment.FirstOrDefault();
            if (shape == null)
            {
                return;
            }
            using (Form form = new Form
            {
                Text = "端口配置",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(390, 320)
            })
            {
                DataGridView grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = "端口",
                    ReadOnly = true
                });
                // The combo column is bound to every ConnectorLocations value, so each cell can
                // hold only one of those values.
                grid.Columns.Add(new DataGridViewComboBoxColumn
                {
                    HeaderText = "方向",
                    DataSource = Enum.GetValues(typeof(ConnectorLocations))
                });
                Connector[] connectors = shape.Connectors.Cast<Connector>().ToArray();
                foreach (Connector connector in connectors)
                {
                    grid.Rows.Add(connector.Text, connector.ConnectorLocation);
                }
                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 42,
                    FlowDirection = FlowDirection.RightToLeft
                };
                Button button = new Button
                {
                    Text = "取消",
                    DialogResult = DialogResult.Cancel
                };
                Button button2 = new Button
                {
                    Text = "确定",
                    DialogResult = DialogResult.OK
                };
                buttons.Controls.AddRange(new Control[] { button, button2 });
                form.Controls.Add(grid);
                form.Controls.Add(buttons);
                form.AcceptButton = button2;
                form.CancelButton = button;
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // EndEdit commits a cell that is still being edited, so a direction chosen just
                // before OK is not lost.
                grid.EndEdit();
                for (int i = 0; i < connectors.Length; i++)
                {
                    // The cell value is cast back to ConnectorLocations. When the connector's Tag
                    // is a PortWarp, it receives the same direction as an int, keeping both in
                    // agreement.
                    connectors[i].ConnectorLocation = (ConnectorLocations)grid.Rows[i].Cells[1].Value;
                    SelsaTixWarp.PortWarp port = connectors[i].Tag as SelsaTixWarp.PortWarp;
                    if (port != null)
                    {
                        port.ConnectorLocation = (int)connectors[i].ConnectorLocation;
                    }
                }
                this.Diagram.Invalidate();
            }
        }

        /// <summary>
        /// Exports the whole diagram canvas as a PNG. It does nothing without an open archive and
        /// stops playback first. Path and size checks run before anything is written, and any
        /// failure is shown through ShowError.
        /// </summary>
        private void SaveCanvasImage()
        {
            if (this.archiveReader == null)
            {
                return;
            }
            this.ResetPlayback();
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "导出模型图片",
                Filter = "PNG 图片|*.png",
                FileName = "Player模型"
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // Requires the .png extension and a target different from the open
                        // archive's path, so the export cannot overwrite the session file.
                        this.ValidateSavePath(dialog.FileName, ".png");
                        // The pixel count is computed in long so large canvases cannot overflow
                        // int. For example, 10000 × 6000 = 60,000,000 exceeds 50,000,000 and is
                        // refused, while 7000 × 7000 = 49,000,000 is exported.
                        if ((long)this.Diagram.DisplayRectangle.Width * (long)this.Diagram.DisplayRectangle.Height > 50000000L)
                        {
                            throw new InvalidOperationException("模型画布超过 50 Mpx；请缩小模型范围后再导出，避免写入超大文件或中断进程。");
                        }
                        this.Diagram.SaveBitmap(dialog.FileName);
                    }
                    catch (Exception exception)
                    {
                        this.ShowError(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a print preview of the canvas in landscape, with each page drawn by
        /// Diagram.PrintCanvas. It does nothing without an open archive, and errors raised while
        /// the preview is open are shown through ShowError.
        /// </summary>
        private void PrintCanvas()
        {
            if (this.archiveReader == null)
            {
                return;
            }
            this.ResetPlayback();
            try
            {
                using (PrintDocument document = new PrintDocument
                {
                    DocumentName = "Player模型"
                })
                {
                    document.DefaultPageSettings.Landscape = true;
                    document.PrintPage += new PrintPageEventHandler(this.Diagram.PrintCanvas);
                    // Printing started from the preview window uses the same document, so pages
                    // are drawn by the same PrintPage handler as the preview.
                    using (PrintPreviewDialog preview = new PrintPreviewDialog
                    {
                        Document = document,
                        Width = 1000,
                        Height = 750
                    })
                    {
                        preview.ShowDialog(this);
                    }
                }
            }
            catch (Exception exception)
            {
                this.ShowError(exception);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the path's extension is not the expected one,
        /// compared case-insensitively. It also throws when the path resolves to the open archive
        /// session's path. Path.GetFullPath expands relative paths before that comparison. With no
        /// archive session, only the extension is checked.
        /// </summary>
        private void ValidateSavePath(string path, string extension)
        {
            if (!Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase) || (this.archiveSession != null && string.Equals(Path.GetFullPath(path), this.archiveSession.Path, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("请选择扩展名为 " + extension + " 的不同文件。");
            }
        }
    }
}
