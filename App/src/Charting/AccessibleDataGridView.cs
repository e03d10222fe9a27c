/*
 * A DataGridView that publishes its own accessibility tree. The grid is a table whose children are
 * a column-header row followed by one row object per data row, and each row's children are cells
 * for the visible columns. Data cell values come from the CellValueGetter delegate, not from the
 * grid's cells. Row and cell objects are created lazily and cached, so repeated queries return the
 * same objects. Visibility and screen bounds are estimated from the first displayed row and the
 * row template height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Charting
{
    sealed class AccessibleDataGridView : DataGridView
    {
        /// <summary>
        /// Called with (row index, column index) for data cells; when it is null, data cells report
        /// an empty string.
        /// </summary>
        internal Func<int, int, string> CellValueGetter;

        public AccessibleDataGridView()
        {
            // Reduces repaint flicker.
            DoubleBuffered = true;
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new GridAccessibleObject(this);
        }

        /// <summary>
        /// Row -1 (the header) counts as displayed whenever the grid is shown. For data rows the
        /// window is first row plus client height divided by template height, plus two rows of
        /// slack. Example: height 200, row height 22, first row 10 gives 200/22 = 9, plus 2 = 11,
        /// so rows 10 through 20 count as displayed. Math.Max keeps a zero row height from dividing
        /// by zero.
        /// </summary>
        private static bool IsRowDisplayed(AccessibleDataGridView grid, int row)
        {
            if (!grid.IsHandleCreated || !grid.Visible)
                return false;
            if (row < 0)
                return true;
            var first = grid.FirstDisplayedScrollingRowIndex;
            return first >= 0 && row >= first
                && row < (first + grid.ClientSize.Height / Math.Max(1, grid.RowTemplate.Height) + 2);
        }

        /// <summary>
        /// Uses the same row window as IsRowDisplayed and returns Empty outside it. Column -1 asks
        /// for the whole row, row -1 with column -1 is the header strip across the client width,
        /// and row -1 with a column is that column's header cell.
        /// </summary>
        private static Rectangle GetScreenBounds(AccessibleDataGridView grid, int row, int column)
        {
            if (!grid.IsHandleCreated || !grid.Visible)
                return Rectangle.Empty;
            var first = grid.FirstDisplayedScrollingRowIndex;
            var visibleRows = grid.ClientSize.Height / Math.Max(1, grid.RowTemplate.Height) + 2;
            if (row >= 0 && (first < 0 || row < first || row >= first + visibleRows))
                return Rectangle.Empty;
            var r = row < 0 && column < 0
                ? new Rectangle(0, 0, grid.ClientSize.Width, grid.ColumnHeadersHeight)
                : column < 0
                    ? grid.GetRowDisplayRectangle(row, true)
                    : grid.GetCellDisplayRectangle(column, row, true);
            return r.IsEmpty ? Rectangle.Empty : grid.RectangleToScreen(r);
        }

        private sealed class GridAccessibleObject : Control.ControlAccessibleObject
        {
            internal readonly AccessibleDataGridView Grid;
            /// <summary>
            /// Indexed by child index, so slot 0 holds the header row and slot n holds grid row
            /// n-1.
            /// </summary>
            private GridRowAccessibleObject[] rows = new GridRowAccessibleObject[0];

            public GridAccessibleObject(AccessibleDataGridView grid) : base(grid)
            {
                Grid = grid;
            }

            public override AccessibleRole Role
            {
                get { return AccessibleRole.Table; }
            }

            public override string Name
            {
                get { return Grid.AccessibleName ?? "Grid"; }
                set { Grid.AccessibleName = value; }
            }

            public override int GetChildCount()
            {
                // The extra child is the column-header row.
                return Grid.RowCount + 1;
            }

            public override AccessibleObject GetChild(int index)
            {
                int count = GetChildCount();
                if (index < 0 || index >= count)
                    return null;
                // Array.Resize keeps the entries that still fit, so cached rows survive a change
                // in row count and new slots are filled on demand.
                if (rows.Length != count)
                    Array.Resize(ref rows, count);
                // Child index minus one gives the grid row index, so child 0 becomes row -1, the
                // header.
                return rows[index] ?? (rows[index] = new GridRowAccessibleObject(this, index - 1));
            }

            public override AccessibleObject GetFocused()
            {
                var cell = Grid.CurrentCell;
                // Only reports a focused cell while the grid itself has focus; the +1 converts the
                // grid row to a child index.
                return Grid.Focused && cell != null
                    ? ((GridRowAccessibleObject)GetChild(cell.RowIndex + 1)).GetCell(cell.ColumnIndex)
                    : null;
            }

            public override AccessibleObject GetSelected()
            {
                var cell = Grid.CurrentCell;
                // Reports the row that holds the current cell, not the cell itself.
                return cell != null ? GetChild(cell.RowIndex + 1) : null;
            }
        }

        private sealed class GridRowAccessibleObject : AccessibleObject
        {
            internal readonly GridAccessibleObject gridAccessible;
            internal readonly int rowIndex;
            /// <summary>
            /// Cached by grid column index, not by visible position, so hiding a column does not
            /// change which object a column maps to.
            /// </summary>
            internal GridCellAccessibleObject GetCell(int column)
            {
                GridCellAccessibleObject cell;
                if (!cells.TryGetValue(column, out cell))
                    cells.Add(column, cell = new GridCellAccessibleObject(this, column));
                return cell;
            }
            private readonly Dictionary<int, GridCellAccessibleObject> cells =
                new Dictionary<int, GridCellAccessibleObject>();

            internal GridRowAccessibleObject(GridAccessibleObject parent, int row)
            {
                gridAccessible = parent;
                rowIndex = row;
            }

            public override AccessibleObject Parent
            {
                get { return gridAccessible; }
            }

            public override AccessibleRole Role
            {
                get { return AccessibleRole.Row; }
            }

            public override string Name
            {
                // Data rows are named one-based, so grid row 0 is "Row1".
                get { return rowIndex >= 0 ? "Row" + (rowIndex + 1) : "ColumnHeader"; }
            }

            public override int GetChildCount()
            {
                return gridAccessible.Grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible);
            }

            public override AccessibleObject GetChild(int index)
            {
                // Maps a visible position to the real column index. Example: with columns 0, 1, 2
                // and column 1 hidden, child 1 is column 2.
                var visible = gridAccessible.Grid.Columns.Cast<DataGridViewColumn>()
                    .Where(c => c.Visible).ToArray();
                return index < 0 || index >= visible.Length ? null : GetCell(visible[index].Index);
            }

            public override AccessibleStates State
            {
                get
                {
                    // The literal 0 adds no flag, so Offscreen is set only when the row falls
                    // outside the estimated visible window.
                    return AccessibleStates.Selectable | AccessibleStates.ReadOnly
                        | (AccessibleDataGridView.IsRowDisplayed(gridAccessible.Grid, rowIndex) ? 0 : AccessibleStates.Offscreen);
                }
            }

            public override Rectangle Bounds
            {
                get { return AccessibleDataGridView.GetScreenBounds(gridAccessible.Grid, rowIndex, -1); }
            }

            public override AccessibleObject Navigate(AccessibleNavigation direction)
            {
                // Child index is rowIndex + 1, so rowIndex + 2 is the next row and rowIndex is the
                // previous one. Past either end, GetChild returns null.
                if (direction == AccessibleNavigation.Next)
                    return gridAccessible.GetChild(rowIndex + 2);
                if (direction == AccessibleNavigation.Previous)
                    return gridAccessible.GetChild(rowIndex);
                return base.Navigate(direction);
            }
        }

        private sealed class GridCellAccessibleObject : AccessibleObject
        {
            readonly GridRowAccessibleObject row;
            readonly int columnIndex;

            internal GridCellAccessibleObject(GridRowAccessibleObject row, int column)
            {
                this.row = row;
                columnIndex = column;
            }

            public override AccessibleObject Parent
            {
                get { return row; }
            }

            public override AccessibleRole Role
            {
                // Cells of the header row take the column-header role.
                get { return row.rowIndex >= 0 ? AccessibleRole.Cell : AccessibleRole.ColumnHeader; }
            }

            public override string Value
            {
                get
                {
                    AccessibleDataGridView grid = row.gridAccessible.Grid;
                    // Header cells report their column's header text, while data cells go through
                    // CellValueGetter.
                    return row.rowIndex >= 0
                        ? grid.CellValueGetter != null ? grid.CellValueGetter(row.rowIndex, columnIndex) : ""
                        : grid.Columns[columnIndex].HeaderText;
                }
            }

            public override string Name
            {
                // Data cells prefix the value with the column header, for example "Time, 12";
                // header cells use only their text.
                get { return row.rowIndex >= 0 ? row.gridAccessible.Grid.Columns[columnIndex].HeaderText + ", " + Value : Value; }
            }

            public override Rectangle Bounds
            {
                get { return AccessibleDataGridView.GetScreenBounds(row.gridAccessible.Grid, row.rowIndex, columnIndex); }
            }

            public override AccessibleStates State
            {
                get
                {
                    var grid = row.gridAccessible.Grid;
                    var current = grid.CurrentCell;
                    var state = AccessibleStates.ReadOnly | AccessibleStates.Focusable;
                    // Only the grid's current cell is reported as selected.
                    if (current != null && current.RowIndex == row.rowIndex && current.ColumnIndex == columnIndex)
                        state |= AccessibleStates.Selected;
                    if (!AccessibleDataGridView.IsRowDisplayed(grid, row.rowIndex))
                        state |= AccessibleStates.Offscreen;
                    return state;
                }
            }

            public override void Select(AccessibleSelection flags)
            {
                var grid = row.gridAccessible.Grid;
                // Header cells and rows past RowCount are ignored. Otherwise the cell becomes
                // current and the grid takes focus. The flags argument is not used.
                if (row.rowIndex >= 0 && row.rowIndex < grid.RowCount)
                {
                    grid.CurrentCell = grid[columnIndex, row.rowIndex];
                    grid.Focus();
                }
            }
        }
    }
}
