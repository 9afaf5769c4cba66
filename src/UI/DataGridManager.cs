/*
 * Fills a four-column WinForms results grid (running number, register address, display value,
 * status) from RegisterData records and colours each row by its error flag. The constructor styles
 * the grid and requires at least four columns to exist already. AddRow, Clear and LoadResults keep
 * a running row number that restarts at one after each clear. Public methods that touch the grid
 * marshal themselves onto the grid's UI thread when called from another thread, so a scanning
 * thread may call them directly. Selected rows can be copied to the clipboard or turned back into
 * a RegisterData rebuilt from the cell text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RegisTrace_v2.Data;

namespace RegisTrace_v2.UI
{
    /// <summary>
    /// Управление таблицей результатов.
    /// Цветовая схема — оригинальная палитра (из v1).
    /// </summary>
    public class DataGridManager
    {
        private readonly DataGridView _grid;
        /// <summary>
        /// Running number written to column 0. It counts rows added since the last Clear and is
        /// separate from the grid's zero-based row index, so the first row shows 1.
        /// </summary>
        private int _rowCounter;

        // ═══════════════════════════════════════
        // ЦВЕТА — ОРИГИНАЛЬНАЯ ПАЛИТРА
        // ═══════════════════════════════════════
        private readonly Color HEADER_BACK_COLOR = Color.FromArgb(230, 235, 240);
        private readonly Color HEADER_FORE_COLOR = Color.FromArgb(30, 30, 30);

        /// <summary>
        /// Columns 0 and 1 get the same colours on every row, while the value and status cells
        /// switch between the OK pair and the error pair in ApplyRowColors.
        /// </summary>
        private readonly Color INDEX_BACK_COLOR = Color.FromArgb(224, 224, 224);
        private readonly Color INDEX_FORE_COLOR = Color.Black;

        private readonly Color REGISTER_BACK_COLOR = Color.White;
        private readonly Color REGISTER_FORE_COLOR = Color.FromArgb(0, 102, 204);

        private readonly Color VALUE_OK_BACK_COLOR = Color.White;
        private readonly Color VALUE_OK_FORE_COLOR = Color.FromArgb(0, 100, 0);

        private readonly Color VALUE_ERROR_BACK_COLOR = Color.White;
        private readonly Color VALUE_ERROR_FORE_COLOR = Color.FromArgb(220, 20, 60);

        private readonly Color STATUS_OK_BACK_COLOR = Color.FromArgb(144, 238, 144);
        private readonly Color STATUS_OK_FORE_COLOR = Color.FromArgb(0, 100, 0);

        private readonly Color STATUS_ERROR_BACK_COLOR = Color.FromArgb(255, 182, 193);
        private readonly Color STATUS_ERROR_FORE_COLOR = Color.FromArgb(139, 0, 0);

        // ═══════════════════════════════════════
        // КОНСТРУКТОР
        // ═══════════════════════════════════════
        public DataGridManager(DataGridView grid)
        {
            // A null grid fails here rather than on first use, since every method dereferences
            // _grid.
            _grid = grid ?? throw new ArgumentNullException("grid");
            _rowCounter = 0;
            SetupGridAppearance();
        }

        // ═══════════════════════════════════════
        // НАСТРОЙКА ВНЕШНЕГО ВИДА
        // ═══════════════════════════════════════
        private void SetupGridAppearance()
        {
            // Invoke blocks until the UI thread has applied the styling, so the constructor
            // returns with the grid fully set up.
            if (_grid.InvokeRequired)
            {
                _grid.Invoke(new Action(() => SetupGridAppearance()));
                return;
            }

            _grid.ColumnHeadersDefaultCellStyle.BackColor = HEADER_BACK_COLOR;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = HEADER_FORE_COLOR;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Arial", 11F, FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = HEADER_BACK_COLOR;
            _grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = HEADER_FORE_COLOR;

            // With visual styles left on, the themed header renderer would ignore the header back
            // and fore colours set above.
            _grid.EnableHeadersVisualStyles = false;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.ReadOnly = true;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.BackgroundColor = Color.White;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            _grid.GridColor = Color.LightGray;

            // Columns must already exist before construction. With fewer than four, Columns[3]
            // below and the Cells[3] writes in ApplyRowColors would fail, so construction throws
            // instead.
            if (_grid.Columns.Count < 4)
            {
                throw new InvalidOperationException(
                    "DataGridView должен содержать 4 колонки: №, Регистр, Значение, Состояние");
            }

            // Fill weights are relative: 5, 30, 35 and 5 sum to 75, so in Fill auto-size mode the
            // number column gets 5/75, about 7 % of the width. The weights have no effect on
            // columns that are not in Fill mode, and this class does not set that mode.
            _grid.Columns[0].FillWeight = 5F;
            _grid.Columns[1].FillWeight = 30F;
            _grid.Columns[2].FillWeight = 35F;
            _grid.Columns[3].FillWeight = 5F;

            _grid.AllowUserToResizeColumns = false;
            _grid.AllowUserToResizeRows = false;
        }

        // ═══════════════════════════════════════
        // ДОБАВЛЕНИЕ СТРОКИ С ЦВЕТАМИ
        // ═══════════════════════════════════════
        public void AddRow(RegisterData registerData)
        {
            // BeginInvoke only queues the call and returns at once, so a caller on another thread
            // does not wait for the row to appear. The row counter is then changed only on the UI
            // thread.
            if (_grid.InvokeRequired)
            {
                _grid.BeginInvoke(new Action(() => AddRow(registerData)));
                return;
            }

            // Incremented before the add so the first row after construction or Clear is numbered
            // 1.
            _rowCounter++;

            // Rows.Add returns the new row's index, which ApplyRowColors uses to style exactly
            // that row. The value text comes from GetValueString, so errors show XXX and coils
            // show ON or OFF.
            int rowIndex = _grid.Rows.Add(_rowCounter.ToString(), registerData.Address.ToString(),
                registerData.GetValueString(), registerData.GetStatusString());

            ApplyRowColors(rowIndex, registerData.HasError);
            AutoScrollToBottom();
        }

        // ═══════════════════════════════════════
        // ПРИМЕНЕНИЕ ЦВЕТОВ К СТРОКЕ
        // ═══════════════════════════════════════
        private void ApplyRowColors(int rowIndex, bool hasError)
        {
            // Colours are set on each cell's own style, so they stay with that row. Only the value
            // and status cells depend on hasError.
            DataGridViewRow row = _grid.Rows[rowIndex];

            // Колонка 0: №
            row.Cells[0].Style.BackColor = INDEX_BACK_COLOR;
            row.Cells[0].Style.ForeColor = INDEX_FORE_COLOR;

            // Колонка 1: Регистр
            row.Cells[1].Style.BackColor = REGISTER_BACK_COLOR;
            row.Cells[1].Style.ForeColor = REGISTER_FORE_COLOR;

            if (hasError)
            {
                row.Cells[2].Style.BackColor = VALUE_ERROR_BACK_COLOR;
                row.Cells[2].Style.ForeColor = VALUE_ERROR_FORE_COLOR;
                row.Cells[3].Style.BackColor = STATUS_ERROR_BACK_COLOR;
                row.Cells[3].Style.ForeColor = STATUS_ERROR_FORE_COLOR;
            }
            else
            {
                row.Cells[2].Style.BackColor = VALUE_OK_BACK_COLOR;
                row.Cells[2].Style.ForeColor = VALUE_OK_FORE_COLOR;
                row.Cells[3].Style.BackColor = STATUS_OK_BACK_COLOR;
                row.Cells[3].Style.ForeColor = STATUS_OK_FORE_COLOR;
            }
        }

        // ═══════════════════════════════════════
        // ОЧИСТКА ТАБЛИЦЫ
        // ═══════════════════════════════════════
        public void Clear()
        {
            // Invoke is synchronous here, so when Clear returns to a background caller the rows
            // are gone and the counter is back to zero.
            if (_grid.InvokeRequired)
            {
                _grid.Invoke(new Action(() => Clear()));
                return;
            }

            _grid.Rows.Clear();
            _rowCounter = 0;
        }

        // ═══════════════════════════════════════
        // ЗАГРУЗКА РЕЗУЛЬТАТОВ СКАНИРОВАНИЯ
        // ═══════════════════════════════════════
        public void LoadResults(ScanResults results)
        {
            // A null result leaves the current rows in place. Otherwise the table is rebuilt from
            // scratch, rows appear in the order of AllRegisters, and numbering restarts at 1.
            if (results == null) return;
            Clear();

            foreach (var register in results.AllRegisters)
            {
                AddRow(register);
            }
        }

        // ═══════════════════════════════════════
        // АВТОПРОКРУТКА
        // ═══════════════════════════════════════
        private void AutoScrollToBottom()
        {
            // Skipped on an empty grid, where there is no last row to scroll to.
            if (_grid.Rows.Count == 0) return;

            // Any exception from reading or setting the scroll position is swallowed, so a scroll
            // failure never stops a row from being added.
            try
            {
                // Partially shown rows are counted too, so a half-visible last row still counts as
                // being at the bottom.
                int visibleRows = _grid.DisplayedRowCount(true);
                int firstVisibleRow = _grid.FirstDisplayedScrollingRowIndex;

                // Прокручиваем вниз, только если видимая часть у конца таблицы (запас 2 строки)
                if (firstVisibleRow + visibleRows >= _grid.Rows.Count - 2)
                {
                    // Example: with 20 rows, first visible row 5 and 13 rows shown, 18 >= 18, so
                    // the view jumps to row 19. If the user has scrolled up to row 0, the sum 13
                    // is below 18 and the view stays put.
                    _grid.FirstDisplayedScrollingRowIndex = _grid.Rows.Count - 1;
                }
            }
            catch
            {
                // Игнорируем ошибки прокрутки
            }
        }

        // ═══════════════════════════════════════
        // ВСПОМОГАТЕЛЬНЫЕ МЕТОДЫ
        // ═══════════════════════════════════════
        public int GetRowCount()
        {
            // Invoke returns the delegate's result boxed as object, hence the cast back to int.
            if (_grid.InvokeRequired)
                return (int)_grid.Invoke(new Func<int>(() => GetRowCount()));
            return _grid.Rows.Count;
        }

        public void SelectRow(int rowIndex)
        {
            if (_grid.InvokeRequired)
            {
                _grid.Invoke(new Action(() => SelectRow(rowIndex)));
                return;
            }

            // Out-of-range indices, including -1, are ignored silently.
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return;

            _grid.ClearSelection();
            _grid.Rows[rowIndex].Selected = true;
            // Moving CurrentCell to the row's first cell scrolls it into view and makes keyboard
            // navigation continue from the selected row.
            _grid.CurrentCell = _grid.Rows[rowIndex].Cells[0];
        }

        public void CopySelectedToClipboard()
        {
            if (_grid.InvokeRequired)
            {
                _grid.Invoke(new Action(() => CopySelectedToClipboard()));
                return;
            }

            // With no row selected nothing is copied, and the clipboard keeps its old contents.
            if (_grid.SelectedRows.Count == 0) return;

            try
            {
                // The header row is included in the copied text, so a pasted block starts with the
                // column titles.
                _grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
                DataObject clipboardData = _grid.GetClipboardContent();

                if (clipboardData != null)
                {
                    Clipboard.SetDataObject(clipboardData);
                }
            }
            catch (Exception ex)
            {
                // Clipboard failures are reported to the user in a message box instead of
                // propagating to the caller.
                MessageBox.Show(
                    "Ошибка копирования: " + ex.Message,
                    "Ошибка",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        public RegisterData GetSelectedRegister()
        {
            if (_grid.InvokeRequired)
                return (RegisterData)_grid.Invoke(new Func<RegisterData>(() => GetSelectedRegister()));

            // Only the first selected row is used; MultiSelect is off, so there is at most one.
            if (_grid.SelectedRows.Count == 0) return null;

            DataGridViewRow row = _grid.SelectedRows[0];

            string regText = row.Cells[1].Value?.ToString();
            string valueText = row.Cells[2].Value?.ToString();
            string statusText = row.Cells[3].Value?.ToString();

            // The record is rebuilt from the displayed text, not looked up; a non-numeric address
            // cell yields null.
            if (!ushort.TryParse(regText, out ushort address)) return null;

            // Only an OK row whose value text parses as a number gives a value record. A coil
            // shown as ON or OFF fails that parse and, like error rows, comes back as an error
            // record with the text Ошибка. Input and coil flags and the original timestamp are not
            // carried over.
            if (statusText == "OK" && ushort.TryParse(valueText, out ushort value))
            {
                return new RegisterData(address, value);
            }
            else
            {
                return new RegisterData(address, "Ошибка");
            }
        }

        public void SetRowClickHandler(EventHandler<RegisterData> handler)
        {
            // Each call adds a new subscription and none is ever removed, so calling this twice
            // invokes both handlers on every selection change.
            _grid.SelectionChanged += (s, e) =>
            {
                RegisterData selected = GetSelectedRegister();
                // Selection changes that leave nothing selected, such as a Clear, give null and do
                // not reach the handler.
                if (selected != null)
                {
                    handler?.Invoke(this, selected);
                }
            };
        }
    }
}
