/*
 * A modal WinForms dialog for editing a stream flyout: which fields are shown, in what order, with
 * how many decimals, and its font, padding, colours, border, background opacity and visibility. An
 * ordered token list is the single record of chosen fields. The checked list of standard fields,
 * the particle-size and recovery tabs, and the ordered list box all read or change that token list
 * through AddToken, RemoveToken and RefreshSelectedFields. Two preview panels are repainted from
 * the current control values. Only the OK path copies the appearance controls and the token list
 * into the config exposed by ResultConfig; decimal places are written to it as they are edited.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SelsaTix.GraphLib.UI
{
    /// <summary>
    /// Lets the user build an ordered list of flyout field tokens, set the flyout's look, and
    /// preview the result before accepting it.
    /// </summary>
    internal sealed class StreamFlyoutConfigurationForm : Form
    {
        /// <summary>
        /// Config edited by the dialog and returned through ResultConfig; it is the object returned
        /// by Clone on the passed config, or on a new one when null was passed.
        /// </summary>
        private readonly StreamFlyoutConfig resultConfig;
        /// <summary>
        /// Ordered field tokens in display order. Index i here always matches item i in
        /// selectedFields, which the decimal-place and move handlers rely on. Tokens are compared
        /// ignoring case.
        /// </summary>
        private readonly List<string> selectedTokens;
        /// <summary>
        /// Reference streams keyed by stream GUID, ignoring case; it feeds the reference combo and
        /// turns recovery tokens back into readable labels.
        /// </summary>
        private readonly Dictionary<string, ReferenceStreamItem> referencesByGuid;

        private readonly CheckedListBox standardFields;
        private readonly ListBox selectedFields;
        private readonly NumericUpDown fieldDecimals;
        /// <summary>
        /// True while the selection handler loads a field's decimal count into fieldDecimals, so
        /// the ValueChanged handler does not write that loaded value back to the config.
        /// </summary>
        private bool updatingFieldDecimals;
        private readonly NumericUpDown dxInput;
        private readonly NumericUpDown passingSizeInput;
        private readonly ComboBox passingUnit;
        private readonly ComboBox recoveryType;
        private readonly ComboBox referenceStream;
        private readonly ComboBox recoveryComponent;
        private readonly Label particleStatus;
        private readonly Label recoveryStatus;
        private readonly Label formStatus;
        private readonly Panel previewPanel;
        private readonly Panel hiddenPreviewPanel;
        private readonly NumericUpDown fontSizeInput;
        private readonly NumericUpDown paddingInput;
        private readonly NumericUpDown opacityInput;
        private readonly CheckBox showLabels;
        private readonly RadioButton visible;
        private readonly RadioButton hidden;
        private readonly CheckBox showBorder;
        private readonly Button textColorButton;
        private readonly Button backgroundColorButton;
        private readonly Button borderColorButton;

        /// <summary>
        /// True while check states are set from code, so StandardFieldItemCheck ignores the
        /// resulting ItemCheck events instead of adding or removing tokens.
        /// </summary>
        private bool updatingChecks;

        public StreamFlyoutConfigurationForm(
            StreamFlyoutConfig config,
            SelsaTixWarp.StreamWarp currentStream,
            IEnumerable<SelsaTixWarp.StreamWarp> referenceStreams,
            IEnumerable<string> componentNames,
            bool applyToAllConnections)
        {
            // A null config starts from defaults. Every later edit goes to the cloned object, not
            // to the argument itself.
            resultConfig = (config ?? new StreamFlyoutConfig()).Clone();
            // Takes the tokens as a list the dialog can reorder. The config only receives them
            // back in AcceptConfiguration.
            selectedTokens = new List<string>(resultConfig.GetFieldTokens());
            referencesByGuid = BuildReferenceItems(referenceStreams);

            Text = applyToAllConnections ? "Default stream flyouts" : "Stream flyout";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            MinimumSize = new Size(790, 650);
            ClientSize = new Size(820, 675);
            AutoScaleMode = AutoScaleMode.None;
            Font = SystemFonts.MessageBoxFont;

            Label help = new Label
            {
                Text = applyToAllConnections
                    ? "Choose the default information shown beside streams."
                    : "Choose the information shown beside the selected stream.",
                Location = new Point(14, 12),
                Size = new Size(790, 20),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            TabControl tabs = new TabControl
            {
                Location = new Point(14, 42),
                Size = new Size(455, 458),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
            };

            standardFields = new CheckedListBox { CheckOnClick = true, Dock = DockStyle.Fill };
            Button selectAll = new Button { Text = "Select all", Size = new Size(90, 27) };
            Button clearFields = new Button { Text = "Clear", Size = new Size(80, 27) };
            FlowLayoutPanel standardButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.LeftToRight,
                Height = 39,
                Padding = new Padding(0, 6, 0, 0),
                WrapContents = false
            };
            standardButtons.Controls.Add(selectAll);
            standardButtons.Controls.Add(clearFields);
            TabPage standardTab = new TabPage("Stream data") { Padding = new Padding(8) };
            standardTab.Controls.Add(standardFields);
            standardTab.Controls.Add(standardButtons);
            tabs.TabPages.Add(standardTab);

            // Inputs are created with their ranges first. D(x) is a passing percentage from 0.1 to
            // 99.9 with one decimal, and the aperture runs from 0.01 to 1e9 with two decimals.
            dxInput = CreateDecimalInput(80m, 0.1m, 99.9m, 1);
            dxInput.Location = new Point(132, 47);
            Button addDx = new Button { Text = "Add D(x)", Location = new Point(280, 45), Size = new Size(100, 28) };
            passingSizeInput = CreateDecimalInput(1000m, 0.01m, 1000000000m, 2);
            passingSizeInput.Location = new Point(132, 137);
            passingUnit = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(258, 137),
                Size = new Size(70, 24)
            };
            passingUnit.Items.AddRange(new object[] { "um", "mm" });
            // Index 1 is "mm". The addPassing handler multiplies by 1000 only for this index.
            passingUnit.SelectedIndex = 1;
            Button addPassing = new Button { Text = "Add passing", Location = new Point(280, 176), Size = new Size(100, 28) };
            particleStatus = CreateStatusLabel(new Point(20, 230), new Size(385, 55));
            TabPage particleTab = new TabPage("Particle size");
            particleTab.Controls.Add(CreateLabel("Passing percentage for D(x)", new Point(20, 20), new Size(250, 20)));
            particleTab.Controls.Add(dxInput);
            particleTab.Controls.Add(CreateLabel("%", new Point(236, 50), new Size(30, 20)));
            particleTab.Controls.Add(addDx);
            particleTab.Controls.Add(CreateLabel("Aperture for cumulative passing", new Point(20, 108), new Size(270, 20)));
            particleTab.Controls.Add(passingSizeInput);
            particleTab.Controls.Add(passingUnit);
            particleTab.Controls.Add(addPassing);
            particleTab.Controls.Add(particleStatus);
            tabs.TabPages.Add(particleTab);

            recoveryType = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(132, 47),
                Size = new Size(245, 24)
            };
            recoveryType.Items.AddRange(new object[] { "Mass recovery", "Metallurgical recovery" });
            recoveryType.SelectedIndex = 0;
            referenceStream = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(132, 107),
                Size = new Size(275, 24)
            };
            // Lists reference streams by numeric stream id, whatever order they were passed in.
            foreach (ReferenceStreamItem item in referencesByGuid.Values.OrderBy(item => item.StreamId))
            {
                referenceStream.Items.Add(item);
            }
            if (referenceStream.Items.Count > 0)
            {
                referenceStream.SelectedIndex = 0;
            }
            // Disabled at start because the default recovery type, index 0, is mass recovery,
            // which needs no component; the recoveryType handler turns it on for index 1.
            recoveryComponent = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(132, 167),
                Size = new Size(275, 24),
                Enabled = false
            };
            foreach (string name in BuildComponentNames(currentStream, componentNames))
            {
                recoveryComponent.Items.Add(name);
            }
            if (recoveryComponent.Items.Count > 0)
            {
                recoveryComponent.SelectedIndex = 0;
            }
            Button addRecovery = new Button { Text = "Add recovery", Location = new Point(280, 214), Size = new Size(127, 28) };
            recoveryStatus = CreateStatusLabel(new Point(20, 260), new Size(387, 55));
            TabPage recoveryTab = new TabPage("Recovery");
            recoveryTab.Controls.Add(CreateLabel("Recovery type", new Point(20, 50), new Size(105, 20)));
            recoveryTab.Controls.Add(recoveryType);
            recoveryTab.Controls.Add(CreateLabel("Reference stream", new Point(20, 110), new Size(110, 20)));
            recoveryTab.Controls.Add(referenceStream);
            recoveryTab.Controls.Add(CreateLabel("Component", new Point(20, 170), new Size(105, 20)));
            recoveryTab.Controls.Add(recoveryComponent);
            recoveryTab.Controls.Add(addRecovery);
            recoveryTab.Controls.Add(recoveryStatus);
            tabs.TabPages.Add(recoveryTab);

            Label visibilityLabel = CreateLabel("Flyout visibility", new Point(485, 43), new Size(300, 20));
            // Both radio buttons sit directly on the form, so they form one group and checking
            // either one clears the other.
            hidden = new RadioButton
            {
                Text = "Hide",
                Checked = !resultConfig.Visible,
                Location = new Point(493, 65),
                AutoSize = true
            };
            visible = new RadioButton
            {
                Text = "Show",
                Checked = resultConfig.Visible,
                Location = new Point(657, 65),
                AutoSize = true
            };
            hiddenPreviewPanel = new Panel
            {
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Location = new Point(485, 87),
                Size = new Size(154, 123),
                AccessibleName = "Hide stream flyouts"
            };
            hiddenPreviewPanel.Paint += HiddenPreviewPanel_Paint;
            // Clicking a preview picture works the same as choosing its radio button.
            hiddenPreviewPanel.Click += delegate { hidden.Checked = true; };
            previewPanel = new Panel
            {
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Location = new Point(651, 87),
                Size = new Size(154, 123),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                AccessibleName = "Show stream flyouts"
            };
            previewPanel.Paint += PreviewPanel_Paint;
            previewPanel.Click += delegate { visible.Checked = true; };
            Label selectedLabel = CreateLabel("Displayed fields and order", new Point(485, 220), new Size(300, 20));
            selectedFields = new ListBox
            {
                Location = new Point(485, 242),
                Size = new Size(320, 173),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Button up = new Button
            {
                Text = "Up",
                Location = new Point(485, 423),
                Size = new Size(70, 28),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            Button down = new Button
            {
                Text = "Down",
                Location = new Point(561, 423),
                Size = new Size(70, 28),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            Button remove = new Button
            {
                Text = "Remove",
                Location = new Point(637, 423),
                Size = new Size(82, 28),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            Label fieldDecimalsLabel = CreateLabel("Decimal places", new Point(485, 461), new Size(95, 20));
            fieldDecimalsLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Range 0 to 8 decimals. It stays disabled until a field other than StreamId is
            // selected in the list.
            fieldDecimals = CreateDecimalInput(2m, 0m, 8m, 0);
            fieldDecimals.Location = new Point(585, 457);
            fieldDecimals.Size = new Size(65, 24);
            fieldDecimals.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            fieldDecimals.Enabled = false;
            Button applyFieldDecimals = new Button
            {
                Text = "Set",
                Location = new Point(658, 455),
                Size = new Size(61, 27),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            GroupBox appearance = new GroupBox
            {
                Text = "Appearance",
                Location = new Point(14, 510),
                Size = new Size(790, 108),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            appearance.Controls.Add(CreateLabel("Font size", new Point(12, 23), new Size(70, 20)));
            // A stored font size of zero or less falls back to 8.25. CreateDecimalInput then
            // clamps the value to 4–40.
            fontSizeInput = CreateDecimalInput(
                Convert.ToDecimal(resultConfig.FontSize <= 0 ? 8.25f : resultConfig.FontSize),
                4m,
                40m,
                1);
            fontSizeInput.Increment = 0.5m;
            fontSizeInput.Location = new Point(82, 19);
            showLabels = new CheckBox { Text = "Show labels", Checked = resultConfig.ShowLabels, Location = new Point(185, 21), AutoSize = true };
            showBorder = new CheckBox { Text = "Show border", Checked = resultConfig.ShowBorder, Location = new Point(296, 21), AutoSize = true };
            appearance.Controls.Add(CreateLabel("Padding", new Point(407, 23), new Size(55, 20)));
            paddingInput = CreateDecimalInput(Math.Max(0, resultConfig.Padding), 0, 20, 0);
            paddingInput.Location = new Point(464, 19);
            paddingInput.Size = new Size(55, 24);
            appearance.Controls.Add(CreateLabel("Background %", new Point(535, 23), new Size(92, 20)));
            // Converts stored alpha (0–255) to a percentage after clamping. For example, 128 gives
            // 128*100/255 = 50.2, rounded to 50. The input's 5% minimum then raises very low
            // values, so an alpha of 0 opens as 5%.
            decimal opacityPercentage = decimal.Round(Math.Max(0, Math.Min(255, resultConfig.BackgroundOpacity)) * 100m / 255m);
            opacityInput = CreateDecimalInput(opacityPercentage, 5m, 100m, 0);
            opacityInput.Location = new Point(630, 19);
            opacityInput.Size = new Size(55, 24);
            appearance.Controls.Add(CreateLabel("Text", new Point(12, 69), new Size(34, 20)));
            // The stored ARGB colours seed the colour buttons. CreateColorButton drops their
            // alpha, because transparency is kept separately as the background percentage.
            textColorButton = CreateColorButton(new Point(50, 64), Color.FromArgb(resultConfig.TextColorArgb));
            appearance.Controls.Add(CreateLabel("Background", new Point(113, 69), new Size(82, 20)));
            backgroundColorButton = CreateColorButton(new Point(198, 64), Color.FromArgb(resultConfig.BackgroundColorArgb));
            appearance.Controls.Add(CreateLabel("Border", new Point(261, 69), new Size(45, 20)));
            borderColorButton = CreateColorButton(new Point(310, 64), Color.FromArgb(resultConfig.BorderColorArgb));
            appearance.Controls.Add(fontSizeInput);
            appearance.Controls.Add(showLabels);
            appearance.Controls.Add(showBorder);
            appearance.Controls.Add(paddingInput);
            appearance.Controls.Add(opacityInput);
            appearance.Controls.Add(textColorButton);
            appearance.Controls.Add(backgroundColorButton);
            appearance.Controls.Add(borderColorButton);

            formStatus = CreateStatusLabel(new Point(14, 635), new Size(500, 28));
            formStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // OK has no DialogResult of its own, so the dialog stays open when AcceptConfiguration
            // rejects an empty selection.
            Button okButton = new Button
            {
                Text = "OK",
                Location = new Point(648, 639),
                Size = new Size(75, 28),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            Button cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(730, 639),
                Size = new Size(75, 28),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };

            Controls.Add(help);
            Controls.Add(tabs);
            Controls.Add(visibilityLabel);
            Controls.Add(hidden);
            Controls.Add(visible);
            Controls.Add(hiddenPreviewPanel);
            Controls.Add(previewPanel);
            Controls.Add(selectedLabel);
            Controls.Add(selectedFields);
            Controls.Add(up);
            Controls.Add(down);
            Controls.Add(remove);
            Controls.Add(fieldDecimalsLabel);
            Controls.Add(fieldDecimals);
            Controls.Add(applyFieldDecimals);
            Controls.Add(appearance);
            Controls.Add(formStatus);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // At load the minimum size is raised to fit a 790x700 client area, and the client
            // height is grown to 720 if it is smaller. The 675 set above therefore becomes 720,
            // keeping the bottom-anchored controls clear of the appearance group.
            Load += delegate
            {
                MinimumSize = SizeFromClientSize(new Size(790, 700));
                if (ClientSize.Height < 720)
                {
                    ClientSize = new Size(Math.Max(820, ClientSize.Width), 720);
                }
            };

            // Runs before the ItemCheck handler is attached, and also under updatingChecks.
            // Setting the initial checks therefore never edits selectedTokens.
            PopulateStandardFields(currentStream, componentNames);
            RefreshSelectedFields();

            // From here on, ticking a standard field appends its token and unticking removes it.
            standardFields.ItemCheck += StandardFieldItemCheck;
            // Each SetItemChecked call raises ItemCheck, so Select all appends every missing
            // standard token in list order. Clear removes only standard tokens; D(x), passing and
            // recovery tokens stay.
            selectAll.Click += delegate { SetAllStandardFields(true); };
            clearFields.Click += delegate { SetAllStandardFields(false); };
            addDx.Click += delegate { AddToken(StreamFlyoutConfig.CreateDxToken((double)dxInput.Value), particleStatus); };
            addPassing.Click += delegate
            {
                // Converts the aperture to micrometres when mm is chosen. For example, 1 mm
                // becomes 1000 and 150 um stays 150.
                double aperture = (double)passingSizeInput.Value * (passingUnit.SelectedIndex == 1 ? 1000.0 : 1.0);
                AddToken(StreamFlyoutConfig.CreatePassingToken(aperture), particleStatus);
            };
            recoveryType.SelectedIndexChanged += delegate
            {
                recoveryComponent.Enabled = recoveryType.SelectedIndex == 1;
            };
            addRecovery.Click += delegate { AddRecoveryToken(); };
            up.Click += delegate { MoveSelected(-1); };
            down.Click += delegate { MoveSelected(1); };
            remove.Click += delegate { RemoveSelectedToken(); };
            // Loads the selected field's stored decimal count, or 2 when none is stored. StreamId
            // gets no decimals control. The flag keeps this load from counting as a user edit.
            selectedFields.SelectedIndexChanged += delegate
            {
                int selectedIndex = selectedFields.SelectedIndex;
                fieldDecimals.Enabled = selectedIndex >= 0
                    && selectedIndex < selectedTokens.Count
                    && selectedTokens[selectedIndex] != "StreamId";
                updatingFieldDecimals = true;
                fieldDecimals.Value = selectedIndex >= 0 && selectedIndex < selectedTokens.Count
                    ? (resultConfig.GetDecimalPlaces(selectedTokens[selectedIndex]) ?? 2)
                    : 2;
                updatingFieldDecimals = false;
            };
            // Writes decimal places straight to the config as the spinner changes. Fields
            // therefore keep their decimals even if the list is later reordered, as long as the
            // token stays the same.
            fieldDecimals.ValueChanged += delegate
            {
                int selectedIndex = selectedFields.SelectedIndex;
                if (!updatingFieldDecimals && selectedIndex >= 0 && selectedIndex < selectedTokens.Count)
                {
                    resultConfig.SetDecimalPlaces(selectedTokens[selectedIndex], (int)fieldDecimals.Value);
                }
            };
            // The Set button writes the same value again, but only when the control is enabled.
            applyFieldDecimals.Click += delegate
            {
                int selectedIndex = selectedFields.SelectedIndex;
                if (fieldDecimals.Enabled && selectedIndex >= 0 && selectedIndex < selectedTokens.Count)
                {
                    resultConfig.SetDecimalPlaces(selectedTokens[selectedIndex], (int)fieldDecimals.Value);
                }
            };
            textColorButton.Click += delegate { SelectColor(textColorButton, "Flyout text color"); };
            backgroundColorButton.Click += delegate { SelectColor(backgroundColorButton, "Flyout background color"); };
            borderColorButton.Click += delegate { SelectColor(borderColorButton, "Flyout border color"); };
            // The preview reads the control values on every paint, so any appearance change only
            // needs to invalidate it.
            fontSizeInput.ValueChanged += delegate { previewPanel.Invalidate(); };
            paddingInput.ValueChanged += delegate { previewPanel.Invalidate(); };
            opacityInput.ValueChanged += delegate { previewPanel.Invalidate(); };
            showLabels.CheckedChanged += delegate { previewPanel.Invalidate(); };
            // CheckedChanged fires on visible whenever either radio button flips, so this one
            // handler refreshes the selection border on both previews.
            visible.CheckedChanged += delegate
            {
                previewPanel.Invalidate();
                hiddenPreviewPanel.Invalidate();
            };
            showBorder.CheckedChanged += delegate { previewPanel.Invalidate(); };
            okButton.Click += delegate { AcceptConfiguration(); };
        }

        public StreamFlyoutConfig ResultConfig
        {
            get { return resultConfig; }
        }

        /// <summary>
        /// Fills the checklist with every StreamFlyoutField except ComponentGrades, then adds one
        /// grade entry per distinct component name. Each entry is pre-checked when its token is
        /// already selected.
        /// </summary>
        private void PopulateStandardFields(
            SelsaTixWarp.StreamWarp currentStream,
            IEnumerable<string> componentNames)
        {
            updatingChecks = true;
            try
            {
                foreach (StreamFlyoutField field in Enum.GetValues(typeof(StreamFlyoutField)))
                {
                    if (field != StreamFlyoutField.ComponentGrades)
                    {
                        AddStandardItem(field.ToString(), StreamFlyoutConfig.GetLabel(field));
                    }
                }

                foreach (string componentName in BuildComponentNames(currentStream, componentNames))
                {
                    string token = StreamFlyoutConfig.CreateComponentGradeToken(componentName);
                    // Uses the stream's own grade label when a current stream is given. Otherwise
                    // the raw component name is shown.
                    string displayName = currentStream == null
                        ? componentName
                        : currentStream.GetComponentGradeLabel(componentName);
                    AddStandardItem(token, displayName + " Grade");
                }
            }
            finally
            {
                updatingChecks = false;
            }
        }

        /// <summary>
        /// The index returned by Add is used to set the check state of the new item only.
        /// </summary>
        private void AddStandardItem(string token, string label)
        {
            int index = standardFields.Items.Add(new FlyoutFieldItem(token, label));
            standardFields.SetItemChecked(
                index,
                selectedTokens.Any(value => string.Equals(value, token, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// ItemCheck fires before the check state changes, so the new state is read from e.NewValue
        /// rather than from the list. Checking appends the token only when it is not already
        /// present, which keeps tokens unique.
        /// </summary>
        private void StandardFieldItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (updatingChecks)
            {
                return;
            }

            FlyoutFieldItem item = standardFields.Items[e.Index] as FlyoutFieldItem;
            if (item == null)
            {
                return;
            }

            if (e.NewValue == CheckState.Checked)
            {
                if (!ContainsToken(item.Token))
                {
                    selectedTokens.Add(item.Token);
                }
            }
            else
            {
                RemoveToken(item.Token);
            }

            RefreshSelectedFields();
        }

        private void SetAllStandardFields(bool isChecked)
        {
            for (int i = 0; i < standardFields.Items.Count; i++)
            {
                standardFields.SetItemChecked(i, isChecked);
            }
        }

        /// <summary>
        /// Builds a mass-recovery token from the reference GUID alone, or a metallurgical token
        /// from the GUID plus a component. Any missing choice is reported in the recovery tab's
        /// status label.
        /// </summary>
        private void AddRecoveryToken()
        {
            ReferenceStreamItem reference = referenceStream.SelectedItem as ReferenceStreamItem;
            if (reference == null)
            {
                SetStatus(recoveryStatus, "Select a reference stream.");
                return;
            }

            string token;
            if (recoveryType.SelectedIndex == 0)
            {
                token = StreamFlyoutConfig.CreateMassRecoveryToken(reference.Guid);
            }
            else
            {
                string componentName = recoveryComponent.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(componentName))
                {
                    SetStatus(recoveryStatus, "Select a component for metallurgical recovery.");
                    return;
                }
                token = StreamFlyoutConfig.CreateMetallurgicalRecoveryToken(reference.Guid, componentName);
            }

            AddToken(token, recoveryStatus);
        }

        /// <summary>
        /// Duplicate tokens, matched ignoring case, are rejected with a message. A new token goes
        /// to the end, the status is cleared, and the new last row is selected so it can be moved
        /// or given decimals straight away.
        /// </summary>
        private void AddToken(string token, Label status)
        {
            if (ContainsToken(token))
            {
                SetStatus(status, "This field is already displayed.");
                return;
            }

            selectedTokens.Add(token);
            RefreshSelectedFields();
            SetStatus(status, string.Empty);
            selectedFields.SelectedIndex = selectedFields.Items.Count - 1;
        }

        /// <summary>
        /// Moves the selected token one place. For example, index 2 with direction -1 removes it
        /// and inserts it at 1. Moves past either end, or with nothing selected, do nothing. The
        /// moved row stays selected after the refresh.
        /// </summary>
        private void MoveSelected(int direction)
        {
            int index = selectedFields.SelectedIndex;
            int target = index + direction;
            if (index < 0 || target < 0 || target >= selectedTokens.Count)
            {
                return;
            }

            string token = selectedTokens[index];
            selectedTokens.RemoveAt(index);
            selectedTokens.Insert(target, token);
            RefreshSelectedFields();
            selectedFields.SelectedIndex = target;
        }

        /// <summary>
        /// Removes the row's token, then unticks any matching standard entry so the checklist stays
        /// in step. The guard flag stops that untick from running a second removal and refresh
        /// through StandardFieldItemCheck.
        /// </summary>
        private void RemoveSelectedToken()
        {
            int index = selectedFields.SelectedIndex;
            if (index < 0 || index >= selectedTokens.Count)
            {
                return;
            }

            string token = selectedTokens[index];
            selectedTokens.RemoveAt(index);
            updatingChecks = true;
            try
            {
                for (int i = 0; i < standardFields.Items.Count; i++)
                {
                    FlyoutFieldItem item = standardFields.Items[i] as FlyoutFieldItem;
                    if (item != null && string.Equals(item.Token, token, StringComparison.OrdinalIgnoreCase))
                    {
                        standardFields.SetItemChecked(i, false);
                    }
                }
            }
            finally
            {
                updatingChecks = false;
            }
            RefreshSelectedFields();
        }

        /// <summary>
        /// Rebuilds the list box from selectedTokens and then selects the old index again, clamped
        /// to the new length. For example, removing row 2 of 3 leaves index min(2, 1) = 1 selected.
        /// Setting the index raises SelectedIndexChanged, which reloads the decimals control.
        /// </summary>
        private void RefreshSelectedFields()
        {
            // The null guards make the method safe to call before the list box or preview panel
            // exist.
            int selectedIndex = selectedFields == null ? -1 : selectedFields.SelectedIndex;
            if (selectedFields == null) return;
            selectedFields.BeginUpdate();
            try
            {
                selectedFields.Items.Clear();
                foreach (string token in selectedTokens)
                {
                    selectedFields.Items.Add(new FlyoutFieldItem(token, DescribeToken(token)));
                }
            }
            finally
            {
                selectedFields.EndUpdate();
            }

            if (selectedFields.Items.Count > 0 && selectedIndex >= 0)
            {
                selectedFields.SelectedIndex = Math.Min(selectedIndex, selectedFields.Items.Count - 1);
            }
            if (previewPanel != null) previewPanel.Invalidate();
        }

        /// <summary>
        /// Recovery tokens are checked first because their labels need the reference lookup. Any
        /// other token is labelled by StreamFlyoutConfig.GetLabel.
        /// </summary>
        private string DescribeToken(string token)
        {
            string guid;
            if (StreamFlyoutConfig.TryGetMassRecoveryReference(token, out guid))
            {
                return "Mass recovery vs " + GetReferenceLabel(guid);
            }

            string componentName;
            if (StreamFlyoutConfig.TryGetMetallurgicalRecovery(token, out guid, out componentName))
            {
                return componentName + " metallurgical recovery vs " + GetReferenceLabel(guid);
            }

            return StreamFlyoutConfig.GetLabel(token);
        }

        /// <summary>
        /// A token can name a GUID that is not among the passed reference streams. Its label then
        /// reads "missing stream" instead of failing.
        /// </summary>
        private string GetReferenceLabel(string guid)
        {
            ReferenceStreamItem item;
            if (!referencesByGuid.TryGetValue(guid, out item))
            {
                return "missing stream";
            }
            return item.ToString();
        }

        /// <summary>
        /// Requires at least one field. It copies the token order and every appearance control into
        /// the config, then closes with OK. Opacity goes back to 0–255, for example 50% * 255 / 100
        /// = 127.5, which Math.Round with its default to-even midpoint rounding turns into 128.
        /// </summary>
        private void AcceptConfiguration()
        {
            if (selectedTokens.Count == 0)
            {
                SetStatus(formStatus, "Select at least one field.");
                return;
            }

            resultConfig.SetFieldTokens(selectedTokens);
            resultConfig.ShowLabels = showLabels.Checked;
            resultConfig.Visible = visible.Checked;
            resultConfig.FontSize = (float)fontSizeInput.Value;
            resultConfig.TextColorArgb = textColorButton.BackColor.ToArgb();
            resultConfig.BackgroundColorArgb = backgroundColorButton.BackColor.ToArgb();
            resultConfig.BorderColorArgb = borderColorButton.BackColor.ToArgb();
            resultConfig.ShowBorder = showBorder.Checked;
            resultConfig.Padding = (int)paddingInput.Value;
            resultConfig.BackgroundOpacity = (int)Math.Round(opacityInput.Value * 255m / 100m);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Forces full alpha on the button colour. ToArgb on the button's BackColor at accept time
        /// therefore stores opaque text, background and border colours.
        /// </summary>
        private static Button CreateColorButton(Point location, Color color)
        {
            return new Button
            {
                BackColor = Color.FromArgb(255, color.R, color.G, color.B),
                FlatStyle = FlatStyle.Flat,
                Location = location,
                Size = new Size(48, 27),
                UseVisualStyleBackColor = false
            };
        }

        /// <summary>
        /// Opens the colour picker with the button's current colour. The button's BackColor is only
        /// changed when the user confirms, so the button itself stores the chosen colour.
        /// </summary>
        private void SelectColor(Button button, string title)
        {
            using (ColorDialog dialog = new ColorDialog())
            {
                dialog.Color = button.BackColor;
                dialog.FullOpen = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                button.BackColor = dialog.Color;
                button.AccessibleName = title;
                previewPanel.Invalidate();
            }
        }

        /// <summary>
        /// Draws a sample flyout above a sample stream using the current settings. The size is
        /// worked out from the text, and the text brush and background alpha come from the
        /// controls.
        /// </summary>
        private void PreviewPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle client = ((Panel)sender).ClientRectangle;

            graphics.Clear(Color.White);
            DrawPreviewGrid(graphics, client);
            int streamY = DrawPreviewStream(graphics, client);

            List<string> lines = BuildPreviewLines();
            float fontSize = (float)fontSizeInput.Value;
            // The preview font is clamped to 6–14 pt so large settings still fit the small panel.
            // A font size of 40 is therefore previewed at 14.
            using (Font previewFont = new Font(
                SystemFonts.MessageBoxFont.FontFamily,
                Math.Max(6f, Math.Min(14f, fontSize)),
                FontStyle.Regular,
                GraphicsUnit.Point))
            {
                // Adds 2 px to the chosen padding. For example, padding 4 draws 6 px of inner
                // margin, and padding 0 draws 2.
                int padding = Math.Max(1, (int)paddingInput.Value + 2);
                float lineHeight = previewFont.GetHeight(graphics);
                float contentWidth = 0f;
                foreach (string line in lines)
                {
                    contentWidth = Math.Max(contentWidth, graphics.MeasureString(line, previewFont).Width);
                }
                // Width is the widest line plus both paddings, at least 90 and at most the panel
                // width minus 24. Height is line count times line height plus paddings, at least
                // 38, and capped at 30 px above the stream line.
                float flyoutWidth = Math.Min(client.Width - 24f, Math.Max(90f, contentWidth + padding * 2f));
                float flyoutHeight = Math.Min(streamY - 30f, Math.Max(38f, lines.Count * lineHeight + padding * 2f));
                RectangleF flyout = new RectangleF(10f, 9f, flyoutWidth, flyoutHeight);

                using (Pen connector = new Pen(Color.Gray, 1f))
                {
                    connector.DashStyle = DashStyle.Dash;
                    // Dashed leader from near the flyout's lower right corner to 58% of the way
                    // along the stream.
                    graphics.DrawLine(connector, Math.Min(client.Width - 55f, flyout.Right - 18f), flyout.Bottom, client.Width * .58f, streamY);
                }

                Color background = backgroundColorButton.BackColor;
                // The background alpha comes from the percentage input, so 100% draws alpha 255
                // and 5% draws alpha 13 (12.75 rounded).
                using (Brush backgroundBrush = new SolidBrush(Color.FromArgb(
                    (int)Math.Round((double)opacityInput.Value * 255.0 / 100.0),
                    background.R,
                    background.G,
                    background.B)))
                {
                    graphics.FillRectangle(backgroundBrush, flyout);
                }
                if (showBorder.Checked)
                {
                    using (Pen borderPen = new Pen(borderColorButton.BackColor, 1f))
                    {
                        graphics.DrawRectangle(borderPen, flyout.X, flyout.Y, flyout.Width, flyout.Height);
                    }
                }
                using (Brush textBrush = new SolidBrush(textColorButton.BackColor))
                {
                    float y = flyout.Y + padding;
                    foreach (string line in lines)
                    {
                        // Lines that would cross the flyout's bottom edge are dropped, so a height
                        // capped by the stream position shows fewer rows.
                        if (y + lineHeight > flyout.Bottom)
                        {
                            break;
                        }
                        graphics.DrawString(line, previewFont, textBrush, flyout.X + padding, y);
                        y += lineHeight;
                    }
                }
            }

            DrawSelectionBorder(graphics, client, visible.Checked);
        }

        /// <summary>
        /// Shows the same grid and stream with no flyout, and gets a highlight border when Hide is
        /// chosen.
        /// </summary>
        private void HiddenPreviewPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle client = ((Panel)sender).ClientRectangle;
            graphics.Clear(Color.White);
            DrawPreviewGrid(graphics, client);
            DrawPreviewStream(graphics, client);
            DrawSelectionBorder(graphics, client, hidden.Checked);
        }

        /// <summary>
        /// Dotted light grey lines every 24 px, starting 12 px in, on both axes.
        /// </summary>
        private static void DrawPreviewGrid(Graphics graphics, Rectangle client)
        {
            using (Pen gridPen = new Pen(Color.FromArgb(232, 232, 232)))
            {
                gridPen.DashStyle = DashStyle.Dot;
                for (int x = 12; x < client.Width; x += 24)
                {
                    graphics.DrawLine(gridPen, x, 0, x, client.Height);
                }
                for (int y = 12; y < client.Height; y += 24)
                {
                    graphics.DrawLine(gridPen, 0, y, client.Width, y);
                }
            }
        }

        /// <summary>
        /// Draws the stream 21 px above the panel bottom, with an arrowhead at the right and a
        /// hollow circle at the left end. It returns the line's y so the flyout can be sized and
        /// connected above it.
        /// </summary>
        private static int DrawPreviewStream(Graphics graphics, Rectangle client)
        {
            int streamY = client.Height - 21;
            using (Pen streamPen = new Pen(Color.FromArgb(45, 45, 45), 2f))
            {
                graphics.DrawLine(streamPen, 14, streamY, client.Width - 17, streamY);
                graphics.DrawLine(streamPen, client.Width - 27, streamY - 6, client.Width - 17, streamY);
                graphics.DrawLine(streamPen, client.Width - 27, streamY + 6, client.Width - 17, streamY);
            }
            graphics.FillEllipse(Brushes.White, 8, streamY - 6, 12, 12);
            graphics.DrawEllipse(Pens.DimGray, 8, streamY - 6, 12, 12);
            return streamY;
        }

        /// <summary>
        /// Draws a 3 px highlight rectangle inset 1 px, only for the chosen option.
        /// </summary>
        private static void DrawSelectionBorder(Graphics graphics, Rectangle client, bool selected)
        {
            if (!selected)
            {
                return;
            }
            using (Pen selectedPen = new Pen(SystemColors.Highlight, 3f))
            {
                graphics.DrawRectangle(selectedPen, 1, 1, client.Width - 3, client.Height - 3);
            }
        }

        /// <summary>
        /// Uses at most the first six tokens and adds "..." when there are more. A placeholder line
        /// is shown when nothing is selected, so the preview is never empty.
        /// </summary>
        private List<string> BuildPreviewLines()
        {
            List<string> lines = new List<string>();
            foreach (string token in selectedTokens.Take(6))
            {
                string description = DescribeToken(token);
                string value = GetPreviewValue(token);
                lines.Add(showLabels.Checked ? description + ": " + value : value);
            }
            if (lines.Count == 0)
            {
                lines.Add("No fields selected");
            }
            else if (selectedTokens.Count > 6)
            {
                lines.Add("...");
            }
            return lines;
        }

        /// <summary>
        /// Returns a fixed sample value per token kind; the values show layout only, not real
        /// stream data. Standard fields are matched by enum name ignoring case, then D(x), passing,
        /// recovery and grade tokens. Anything else shows "--".
        /// </summary>
        private static string GetPreviewValue(string token)
        {
            StreamFlyoutField field;
            if (Enum.TryParse(token, true, out field))
            {
                switch (field)
                {
                    case StreamFlyoutField.StreamId: return "S12";
                    case StreamFlyoutField.GlobalTPH: return "1,245 t/h";
                    case StreamFlyoutField.SolidTPH: return "980 t/h";
                    case StreamFlyoutField.WaterM3H: return "265 m3/h";
                    case StreamFlyoutField.PulpM3H: return "505 m3/h";
                    case StreamFlyoutField.SolidsPct: return "78.7%";
                    case StreamFlyoutField.SolidSG: return "3.85 t/m3";
                    case StreamFlyoutField.PulpSG: return "2.47 t/m3";
                    case StreamFlyoutField.SolidVolumetricFraction: return "50.5%";
                    case StreamFlyoutField.P80: return "850 um";
                    case StreamFlyoutField.Passing1mm: return "82.4%";
                }
            }
            double value;
            if (StreamFlyoutConfig.TryGetDxPercent(token, out value)) return "850 um";
            if (StreamFlyoutConfig.TryGetPassingSizeMicrometers(token, out value)) return "82.4%";
            string referenceGuid, componentName;
            if (StreamFlyoutConfig.TryGetMassRecoveryReference(token, out referenceGuid) ||
                StreamFlyoutConfig.TryGetMetallurgicalRecovery(token, out referenceGuid, out componentName))
            {
                return "91.6%";
            }
            if (StreamFlyoutConfig.TryGetComponentGradeName(token, out componentName))
            {
                return "47.3%";
            }
            return "--";
        }

        /// <summary>
        /// Token matching ignores case everywhere, so tokens differing only in case count as one
        /// field.
        /// </summary>
        private bool ContainsToken(string token)
        {
            return selectedTokens.Any(value => string.Equals(value, token, StringComparison.OrdinalIgnoreCase));
        }

        private void RemoveToken(string token)
        {
            selectedTokens.RemoveAll(value => string.Equals(value, token, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Skips null streams, streams with a blank GUID, and later streams whose GUID repeats an
        /// earlier one ignoring case, so the first occurrence wins. A null sequence gives an empty
        /// map.
        /// </summary>
        private static Dictionary<string, ReferenceStreamItem> BuildReferenceItems(
            IEnumerable<SelsaTixWarp.StreamWarp> streams)
        {
            Dictionary<string, ReferenceStreamItem> result =
                new Dictionary<string, ReferenceStreamItem>(StringComparer.OrdinalIgnoreCase);
            if (streams == null)
            {
                return result;
            }
            foreach (SelsaTixWarp.StreamWarp stream in streams)
            {
                if (stream == null || string.IsNullOrWhiteSpace(stream.StreamGuid) || result.ContainsKey(stream.StreamGuid))
                {
                    continue;
                }
                result.Add(stream.StreamGuid, new ReferenceStreamItem(stream));
            }
            return result;
        }

        /// <summary>
        /// When a current stream is given, its own component list is used and componentNames is
        /// ignored. Names are trimmed, blank ones dropped, case-insensitive duplicates merged
        /// (first spelling kept), and the result sorted.
        /// </summary>
        private static IEnumerable<string> BuildComponentNames(
            SelsaTixWarp.StreamWarp currentStream,
            IEnumerable<string> componentNames)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IEnumerable<string> source = currentStream != null
                ? currentStream.GetComponentGradeComponentNames()
                : componentNames;
            if (source == null)
            {
                return names;
            }
            foreach (string name in source)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    names.Add(name.Trim());
                }
            }
            return names.OrderBy(name => name).ToArray();
        }

        /// <summary>
        /// The object initializer sets Minimum and Maximum before Value, and Value is clamped into
        /// that range. NumericUpDown throws on out-of-range values, and its default 0–100 range
        /// would otherwise reject a starting value such as 1000.
        /// </summary>
        private static NumericUpDown CreateDecimalInput(
            decimal value, decimal minimum, decimal maximum, int decimalPlaces)
        {
            return new NumericUpDown
            {
                DecimalPlaces = decimalPlaces,
                Minimum = minimum,
                Maximum = maximum,
                Value = Math.Max(minimum, Math.Min(maximum, value)),
                Size = new Size(100, 24),
                ThousandsSeparator = true
            };
        }

        private static Label CreateLabel(string text, Point location, Size size)
        {
            return new Label { Text = text, Location = location, Size = size };
        }

        private static Label CreateStatusLabel(Point location, Size size)
        {
            return new Label { Location = location, Size = size, ForeColor = Color.Firebrick };
        }

        /// <summary>
        /// A null text clears the label. A null label is ignored.
        /// </summary>
        private static void SetStatus(Label label, string text)
        {
            if (label != null)
            {
                label.Text = text ?? string.Empty;
            }
        }

        /// <summary>
        /// A list entry pairing a token with its display text. ToString supplies the text that the
        /// list controls show.
        /// </summary>
        private sealed class FlyoutFieldItem
        {
            public FlyoutFieldItem(string token, string label)
            {
                Token = token;
                Label = label;
            }

            public string Token { get; private set; }
            public string Label { get; private set; }
            public override string ToString()
            {
                return Label;
            }
        }

        /// <summary>
        /// A combo entry for a reference stream holding its GUID and numeric id. It is labelled
        /// "Stream &lt;id&gt;", followed by " - &lt;name&gt;" when the display name is not blank.
        /// </summary>
        private sealed class ReferenceStreamItem
        {
            private readonly string label;

            public ReferenceStreamItem(SelsaTixWarp.StreamWarp stream)
            {
                Guid = stream.StreamGuid;
                StreamId = stream.FlowsheetStreamId;
                string name = stream.StreamDisplayName;
                // The id is formatted with the invariant culture, so the label is the same under
                // every regional setting.
                label = "Stream " + StreamId.ToString(CultureInfo.InvariantCulture) +
                    (string.IsNullOrWhiteSpace(name) ? string.Empty : " - " + name);
            }

            public string Guid { get; private set; }
            public int StreamId { get; private set; }
            public override string ToString()
            {
                return label;
            }
        }
    }
}
