/*
 * Shows a dialog for picking up to 64 entries from a supplied list of series candidates, using a
 * category tree, a search box and a paged virtual grid. BuildTree groups the candidates into tree
 * nodes and tags each node with a scope. ApplyFilter turns the selected node's tag, the search
 * text and the two check boxes into the filtered list. ShowPage cuts that list into pages of 100,
 * and the grid draws each page on demand. The chosen entries live in selectedIds, keyed by
 * Variable.Id, so ticks survive paging and refiltering. Selection gives the chosen entries back
 * after the dialog closes with OK.
 */
using App.Strings;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Results;

namespace Charting {
  sealed class SelectionDialog : Form {
    /// <summary>
    /// rebuildingTree silences AfterSelect while BuildTree runs. Selection filters candidates
    /// rather than walking the set, so it returns entries in source-list order, not in the order
    /// they were ticked.
    /// </summary>
    readonly List<SeriesCandidate> candidates; bool rebuildingTree; int pageIndex, filteredCount; public List<SeriesCandidate> Selection => candidates.Where(e => selectedIds.Contains(e.Variable.Id)).ToList();
    /// <summary>
    /// Holds ids rather than rows, so a tick stays set when its row leaves the current page or
    /// filter. Comparison is ordinal and case-sensitive.
    /// </summary>
    readonly HashSet<string> selectedIds = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// The grid runs in VirtualMode and stores no data. It reads rows from pageItems through
    /// CellValueNeeded and writes ticks back through CellValuePushed. filtered holds every match
    /// and pageItems holds the current slice of at most 100.
    /// </summary>
    readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, BorderStyle = BorderStyle.None, FullRowSelect = true, ShowLines = false, ShowNodeToolTips = true, ItemHeight = 24 }; readonly TextBox searchBox = new TextBox { Dock = DockStyle.Fill }; readonly CheckBox includeExpCheck = new CheckBox { Text = StringTable.StringAt817(), AutoSize = true }; readonly CheckBox selectedOnlyCheck = new CheckBox { Text = StringTable.StringAt818(), Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(8, 3, 0, 0), AccessibleName = StringTable.StringAt819() }; readonly DoubleBufferedGrid grid = new DoubleBufferedGrid { Dock = DockStyle.Fill, ReadOnly = false, VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true }; readonly Label selectionLabel = new Label { AutoSize = true, Padding = new Padding(6, 8, 6, 0) }; readonly Button okButton = new Button { Text = StringTable.StringAt820(), AutoSize = true, BackColor = Color.FromArgb(35, 104, 181), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Height = 32 }; List<SeriesCandidate> pageItems = new List<SeriesCandidate>(), filtered = new List<SeriesCandidate>(); readonly Label pageLabel = new Label { AutoSize = true, Padding = new Padding(6, 6, 6, 0) }; readonly Button previousButton = new Button { Text = StringTable.StringAt821(), Width = 86, Height = 26 }, nextButton = new Button { Text = StringTable.StringAt822(), Width = 86, Height = 26 };
    /// <summary>
    /// The source list is kept as given, not copied. from and to are divided by the Seconds of
    /// TimeUnit.All[unit] for the footer, so from 3600 with a unit of 60 seconds displays 60.
    /// </summary>
    public SelectionDialog(List<SeriesCandidate> source, bool includeExp, double from, double to, int unit) {
      candidates = source; Text = StringTable.StringAt823(); Font = new Font(StringTable.StringAt121(), 9f); Size = new Size(1000, 690); MinimumSize = new Size(820, 540); StartPosition = FormStartPosition.CenterParent; BackColor = Color.White;
      Panel head = new Panel { Dock = DockStyle.Top, Height = 78, Padding = new Padding(16), BackColor = Color.FromArgb(237, 243, 250) }; head.Controls.Add(new Label { Text = StringTable.StringAt824(), Font = new Font(Font, FontStyle.Bold), Dock = DockStyle.Top, Height = 24 }); head.Controls.Add(new Label { Text = StringTable.StringAt825(), Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.FromArgb(75, 91, 112) });
      var search = new TableLayoutPanel { Dock = DockStyle.Top, Height = 40, ColumnCount = 3, Padding = new Padding(8) }; search.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52)); search.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); search.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115)); search.Controls.Add(new Label { Text = StringTable.StringAt826(), AutoSize = true, Padding = new Padding(0, 3, 0, 0) }, 0, 0); search.Controls.Add(searchBox, 1, 0);
      // The box is enabled only when some candidate has Kind StringAt509, because otherwise
      // toggling it changes nothing.
      search.Controls.Add(includeExpCheck, 2, 0); includeExpCheck.Checked = includeExp; includeExpCheck.Enabled = candidates.Any(e => e.Kind == StringTable.StringAt509());
      // Fixing Panel1 means that resizing the form widens only the grid side.
      var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(950, 470), SplitterDistance = 285, Panel1MinSize = 210, Panel2MinSize = 400, FixedPanel = FixedPanel.Panel1 }; split.Panel1.Controls.Add(tree); split.Panel2.Controls.Add(grid); var navigation = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 1, 8, 1), WrapContents = false, BackColor = Color.FromArgb(248, 250, 253) };
      // A docked control added later claims its edge first, so search sits above navigation and
      // the Fill grid takes the remaining space.
      navigation.Controls.Add(previousButton); navigation.Controls.Add(pageLabel); navigation.Controls.Add(nextButton); split.Panel2.Controls.Add(navigation); split.Panel2.Controls.Add(search); split.Panel1.Controls.Add(selectedOnlyCheck); selectedOnlyCheck.CheckedChanged += OnSelectedOnlyChanged; previousButton.Click += OnPreviousClick; nextButton.Click += OnNextClick;
      // Only column 0 is editable. Committing on the dirty-state event makes CellValuePushed fire
      // on the click itself instead of when the cell loses focus.
      grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = StringTable.StringAt827(), HeaderText = StringTable.StringAt23(), Width = 36, AutoSizeMode = DataGridViewAutoSizeColumnMode.None }); grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.StringAt828(), HeaderText = StringTable.StringAt829(), ReadOnly = true, FillWeight = 35 }); grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.StringAt830(), HeaderText = StringTable.StringAt433(), ReadOnly = true, FillWeight = 50 }); grid.Columns.Add(new DataGridViewTextBoxColumn { Name = StringTable.StringAt436(), HeaderText = StringTable.StringAt437(), ReadOnly = true, FillWeight = 15 }); grid.RowTemplate.Height = 26; grid.ColumnHeadersHeight = 30; grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(237, 243, 250); grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 253); grid.CellValueNeeded += OnCellValueNeeded; grid.CurrentCellDirtyStateChanged += OnDirtyStateChanged; grid.CellContentClick += OnContentClick; grid.CellValuePushed += OnCellValuePushed;
      var foot = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 84, ColumnCount = 1, RowCount = 2, Padding = new Padding(8) }; var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft }; var cancel = new Button { Text = StringTable.StringAt683(), DialogResult = DialogResult.Cancel, Height = 32, Width = 85 }; actions.Controls.Add(cancel); actions.Controls.Add(okButton); actions.Controls.Add(selectionLabel); var addSelected = new Button { Text = StringTable.StringAt831(), AutoSize = true, Height = 32 }; addSelected.Click += OnAddSelectedRowsClick; actions.Controls.Add(addSelected); var clearAll = new Button { Text = StringTable.StringAt637(), AutoSize = true, Height = 32 }; clearAll.Click += OnClearClick; actions.Controls.Add(clearAll); foot.Controls.Add(new Label { Text = StringTable.StringAt832() + (from / TimeUnit.All[unit].Seconds).ToString(StringTable.StringAt467()) + StringTable.StringAt833() + (to / TimeUnit.All[unit].Seconds).ToString(StringTable.StringAt467()) + StringTable.StringAt497() + TimeUnit.All[unit].Symbol + StringTable.StringAt834(), Dock = DockStyle.Fill, AutoEllipsis = true }, 0, 0); foot.Controls.Add(actions, 0, 1); foot.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); foot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      // Handlers are attached before BuildTree runs, and BuildTree ends with ApplyFilter, which
      // fills the grid for the first time.
      Controls.Add(split); Controls.Add(foot); Controls.Add(head); AcceptButton = okButton; CancelButton = cancel; okButton.Click += OnOkClick; searchBox.TextChanged += OnSearchTextChanged; includeExpCheck.CheckedChanged += OnIncludeExpChanged; tree.AfterSelect += OnTreeAfterSelect; BuildTree(); UpdateSelectionInfo(); WindowIconHelper.ApplyIcon(this);
    }
    /// <summary>
    /// Rebuilds the tree from scratch. Clearing the nodes and setting SelectedNode would each raise
    /// AfterSelect, so the flag suppresses those and a single ApplyFilter runs after the finally
    /// block has reset it.
    /// </summary>
    void BuildTree() {
      rebuildingTree = true; tree.BeginUpdate();
      try {
        // ApplyFilter treats the root's tag, StringAt836, as meaning every category.
        tree.Nodes.Clear(); TreeNode root = tree.Nodes.Add(StringTable.StringAt835()); root.Tag = StringTable.StringAt836();
        // Only these three categories get nodes. A candidate in any other category is reachable
        // only through the root.
        foreach (string category in new[] { StringTable.StringAt657(), StringTable.StringAt666(), StringTable.StringAt612() }) {
          TreeNode node = root.Nodes.Add(category); node.Tag = category;
          // This query is lazy and drops Kind StringAt509 unless the box is checked. A category
          // with no matches still gets a node, just with no children.
          var group = candidates.Where(e => e.Category == category && (includeExpCheck.Checked || e.Kind != StringTable.StringAt509()));
          if (category == StringTable.StringAt666()) {
            // Category StringAt666 gets two levels: equipment, then port. A null equipment id
            // groups under StringAt23, and groups are ordered by the name of their first member.
            foreach (var equipment in group.GroupBy(e => e.StreamEquipmentId ?? StringTable.StringAt23()).OrderBy(g => g.First().StreamEquipmentName)) {
              // The equipment node's tag is the set of all its owner ids, and ApplyFilter matches
              // any owner in that set.
              TreeNode ownerNode = node.Nodes.Add(equipment.First().StreamEquipmentName ?? StringTable.StringAt837()); ownerNode.Tag = new HashSet<string>(equipment.Select(e => e.Variable.OwnerId), StringComparer.Ordinal);
              // Each port node stands for one owner id. The port name is appended after
              // StringAt508 only when it is non-empty and differs from Owner.
              foreach (var port in equipment.GroupBy(e => e.Variable.OwnerId).OrderBy(g => g.First().Owner)) { SeriesCandidate row = port.First(); string portName = row.StreamPort; TreeNode portNode = ownerNode.Nodes.Add(row.Owner + (string.IsNullOrEmpty(portName) || portName == row.Owner ? StringTable.StringAt23() : StringTable.StringAt508() + portName)); portNode.Tag = Tuple.Create(category, port.Key); portNode.ToolTipText = row.StreamEquipmentName + StringTable.StringAt175() + portNode.Text; }
            }
          } else foreach (var owner in group.GroupBy(e => e.Variable.OwnerId).OrderBy(g => g.First().Owner)) node.Nodes.Add(owner.First().Owner).Tag = Tuple.Create(category, owner.Key);
        }
        // The previous node choice is lost on every rebuild, and the filter restarts at the root.
        root.Expand(); tree.SelectedNode = root;
      } finally { tree.EndUpdate(); rebuildingTree = false; } ApplyFilter();
    }
    /// <summary>
    /// The tag's type decides the scope: a HashSet matches owners in the set, a Tuple matches one
    /// exact owner id, and a string matches either everything (the root) or a single category. A
    /// null selected node is treated as the root.
    /// </summary>
    void ApplyFilter() {
      string q = searchBox.Text.Trim(); object tag = tree.SelectedNode == null ? StringTable.StringAt836() : tree.SelectedNode.Tag; var owner = tag as Tuple<string, string>; var streamOwners = tag as HashSet<string>;
      // In selected-only mode the selected set is the only criterion, and the tree, search and
      // Kind rules are ignored. Otherwise the search is a case-insensitive substring test on Label
      // or Unit, and an empty query matches everything.
      filtered = (selectedOnlyCheck.Checked ? candidates.Where(e => selectedIds.Contains(e.Variable.Id)) : candidates.Where(e => includeExpCheck.Checked || e.Kind != StringTable.StringAt509()).Where(e => (streamOwners != null ? streamOwners.Contains(e.Variable.OwnerId) : owner != null ? e.Variable.OwnerId == owner.Item2 : (string)tag == StringTable.StringAt836() || e.Category == (string)tag)).Where(e => q.Length == 0 || e.Label.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || e.Unit.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
      // Any change to the filter returns to the first page.
      filteredCount = filtered.Count; pageIndex = 0; ShowPage();
    }
    void ShowPage() {
      // pages is count/100 rounded up, with a minimum of 1. For example, 250 matches give
      // (250+99)/100 = 3 pages, the last holding 50 rows, and 0 matches give one empty page.
      // Clamping keeps the Previous and Next clicks in range. Setting RowCount and invalidating
      // makes the grid query its cells again.
      int pages = Math.Max(1, (filteredCount + 99) / 100); pageIndex = Math.Max(0, Math.Min(pages - 1, pageIndex)); pageItems = filtered.Skip(pageIndex * 100).Take(100).ToList(); grid.RowCount = pageItems.Count; grid.Invalidate(); pageLabel.Text = StringTable.StringAt838() + (pageIndex + 1).ToString() + StringTable.StringAt175() + pages.ToString() + StringTable.StringAt839() + filteredCount.ToString() + StringTable.StringAt840(); previousButton.Enabled = pageIndex > 0; nextButton.Enabled = pageIndex + 1 < pages; UpdateSelectionInfo();
    }
    /// <summary>
    /// The extra StringAt842 text appears only when the cap of 64 is reached. OK stays disabled
    /// until at least one entry is selected.
    /// </summary>
    void UpdateSelectionInfo() { selectionLabel.Text = selectedIds.Count.ToString() + StringTable.StringAt841() + (selectedIds.Count == 64 ? StringTable.StringAt842() : StringTable.StringAt23()); okButton.Enabled = selectedIds.Count > 0; }
    /// <summary>
    /// DoubleBuffered is protected on DataGridView, so it can be set only from a subclass. It
    /// reduces flicker when the grid redraws.
    /// </summary>
    sealed class DoubleBufferedGrid : DataGridView { public DoubleBufferedGrid() { DoubleBuffered = true; } }
    /// <summary>
    /// The controls that ApplyFilter ignores in selected-only mode are disabled. When the mode is
    /// turned off, the Kind box comes back only under the same condition the constructor uses.
    /// </summary>
    void OnSelectedOnlyChanged(object e, EventArgs f) { searchBox.Enabled = tree.Enabled = includeExpCheck.Enabled = !selectedOnlyCheck.Checked; if (!selectedOnlyCheck.Checked) includeExpCheck.Enabled = candidates.Any(v => v.Kind == StringTable.StringAt509()); ApplyFilter(); }
    void OnPreviousClick(object e, EventArgs f) { pageIndex--; ShowPage(); }
    void OnNextClick(object e, EventArgs f) { pageIndex++; ShowPage(); }
    /// <summary>
    /// Column 0 reads its tick from the set, and column 1 prefixes the equipment name for category
    /// StringAt666. Column 2 appends a suffix chosen by Kind, and column 3 shows Unit. The bounds
    /// check guards queries made while RowCount is changing.
    /// </summary>
    void OnCellValueNeeded(object e, DataGridViewCellValueEventArgs f) { if (f.RowIndex < 0 || f.RowIndex >= pageItems.Count) return; SeriesCandidate r = pageItems[f.RowIndex]; f.Value = f.ColumnIndex == 0 ? (object)selectedIds.Contains(r.Variable.Id) : f.ColumnIndex == 1 ? (r.Category == StringTable.StringAt666() ? r.StreamEquipmentName + StringTable.StringAt175() + r.Owner : r.Owner) : f.ColumnIndex == 2 ? TextTranslator.TranslateWithContext(r.Variable.Id, r.Kind, r.Variable.Name) + (r.Kind == StringTable.StringAt509() ? StringTable.StringAt844() : r.Kind == StringTable.StringAt462() ? StringTable.StringAt843() : StringTable.StringAt23()) : (object)r.Unit; }
    void OnDirtyStateChanged(object e, EventArgs f) { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); }
    /// <summary>
    /// Mono raises no CurrentCellDirtyStateChanged for a checkbox click, so the click commits the box as well.
    /// </summary>
    void OnContentClick(object e, DataGridViewCellEventArgs f) { if (f.ColumnIndex == 0) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); }
    /// <summary>
    /// A tick past the cap of 64 is dropped, and InvalidateRow redraws the box unchecked because
    /// CellValueNeeded reads the set. In selected-only mode, refiltering is posted with BeginInvoke
    /// so the grid is not rebuilt inside its own commit. BeginInvoke requires a handle.
    /// </summary>
    void OnCellValuePushed(object e, DataGridViewCellValueEventArgs f) { if (f.ColumnIndex != 0 || f.RowIndex < 0 || f.RowIndex >= pageItems.Count) return; string id = pageItems[f.RowIndex].Variable.Id; if (Convert.ToBoolean(f.Value)) { if (selectedIds.Count < 64) selectedIds.Add(id); } else selectedIds.Remove(id); UpdateSelectionInfo(); grid.InvalidateRow(f.RowIndex); if (selectedOnlyCheck.Checked && IsHandleCreated) BeginInvoke(new Action(RefilterIfOpen)); }
    /// <summary>
    /// The form may already be disposed by the time the posted call runs.
    /// </summary>
    void RefilterIfOpen() { if (!IsDisposed) ApplyFilter(); }
    /// <summary>
    /// Adds the highlighted rows of the current page and stops at 64. Rows past the cap are
    /// silently skipped.
    /// </summary>
    void OnAddSelectedRowsClick(object e, EventArgs f) { foreach (DataGridViewRow r in grid.SelectedRows) if (selectedIds.Count < 64) selectedIds.Add(pageItems[r.Index].Variable.Id); grid.Invalidate(); UpdateSelectionInfo(); }
    /// <summary>
    /// In selected-only mode, refiltering after the clear leaves an empty list.
    /// </summary>
    void OnClearClick(object e, EventArgs f) { selectedIds.Clear(); grid.Invalidate(); UpdateSelectionInfo(); if (selectedOnlyCheck.Checked) ApplyFilter(); }
    /// <summary>
    /// The caller reads Selection after the dialog closes with OK.
    /// </summary>
    void OnOkClick(object e, EventArgs f) { if (selectedIds.Count > 0) { DialogResult = DialogResult.OK; Close(); } }
    /// <summary>
    /// Every keystroke refilters and jumps back to page 1.
    /// </summary>
    void OnSearchTextChanged(object e, EventArgs f) { ApplyFilter(); }
    /// <summary>
    /// The box changes which nodes exist, so the whole tree is rebuilt, and BuildTree then
    /// refilters.
    /// </summary>
    void OnIncludeExpChanged(object e, EventArgs f) { BuildTree(); }
    /// <summary>
    /// AfterSelect raised during BuildTree is ignored.
    /// </summary>
    void OnTreeAfterSelect(object e, TreeViewEventArgs f) { if (!rebuildingTree) ApplyFilter(); }
  }
}
