/*
 * Builds its own four-column grid from a ScanResults set and keeps the loaded records in a list
 * whose index matches the grid row index. Whichever row holds the grid's current cell is decoded
 * into hex, unsigned and signed 16-bit labels and sixteen coloured bit labels. The row is also
 * paired with the next row to fill 32-bit integer and float labels in the byte order picked in the
 * combo box. _selectedRowIndex tracks the decoded row across reloads, and Enter in the search box
 * jumps to a typed address.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RegisTrace_v2.Data;
using RegisTrace_v2.Utils;

namespace RegisTrace_v2.UI
{
    /// <summary>
    /// Декодер регистров.
    /// Левая панель: таблица №, регистр, значение с цветами.
    /// Правая панель: декодер + 16 бит (бит0 справа, бит15 слева).
    /// Независимая страница.
    /// </summary>
    public class DecoderManager
    {
        // ═══════════════════════════════════════
        // UI элементы
        // ═══════════════════════════════════════
        private readonly DataGridView _grid;
        private readonly ComboBox _comboEndian;

        // ═══════════════════════════════════════
        // ЦВЕТА — СТАРЫЙ СТИЛЬ (как в v1)
        // ═══════════════════════════════════════
        private readonly Color HEADER_BACK = Color.FromArgb(230, 235, 240);
        private readonly Color HEADER_FORE = Color.FromArgb(30, 30, 30);

        private readonly Color INDEX_BACK = Color.FromArgb(224, 224, 224);
        private readonly Color INDEX_FORE = Color.Black;

        private readonly Color REG_BACK = Color.White;
        private readonly Color REG_FORE = Color.FromArgb(0, 102, 204);

        private readonly Color VAL_OK_BACK = Color.White;
        private readonly Color VAL_OK_FORE = Color.FromArgb(0, 100, 0);
        private readonly Color VAL_ERR_BACK = Color.White;
        private readonly Color VAL_ERR_FORE = Color.FromArgb(220, 20, 60);

        private readonly Color ST_OK_BACK = Color.FromArgb(144, 238, 144);
        private readonly Color ST_OK_FORE = Color.FromArgb(0, 100, 0);
        private readonly Color ST_ERR_BACK = Color.FromArgb(255, 182, 193);
        private readonly Color ST_ERR_FORE = Color.FromArgb(139, 0, 0);

        /// <summary>
        /// Colours that replace the per-cell colours on the selected row.
        /// </summary>
        private readonly Color SEL_BACK = Color.Black;
        private readonly Color SEL_FORE = Color.White;

        // Битовая полоска (16 панелей)
        private readonly Label[] _bitPanels;
        /// <summary>
        /// Bit label colours for a set bit, a clear bit, and no value to show (nothing loaded, an
        /// error row or an out-of-range selection).
        /// </summary>
        private readonly Color _colorBitOne = Color.LimeGreen;
        private readonly Color _colorBitZero = Color.FromArgb(180, 180, 180);
        private readonly Color _colorBitNone = Color.FromArgb(100, 100, 100);
        private readonly Color _colorBitText = Color.Black;

        // Поиск по адресу
        private readonly TextBox _txtAddress;

        // ═══════════════════════════════════════
        // Отображение декодера
        // ═══════════════════════════════════════
        private readonly Label _lblHex;
        private readonly Label _lblU16;
        private readonly Label _lblI16;
        private readonly Label _lblU32;
        private readonly Label _lblI32;
        private readonly Label _lblF32;

        // Данные
        private List<RegisterData> _registers = new List<RegisterData>();
        /// <summary>
        /// Row index of the decoded register, where -1 means none. It is not reset when LoadData
        /// reloads non-empty data, so the same row can be restored.
        /// </summary>
        private int _selectedRowIndex = -1;

        // ═══════════════════════════════════════
        // ИНИЦИАЛИЗАЦИЯ
        // ═══════════════════════════════════════
        public DecoderManager(
            DataGridView grid, ComboBox comboEndian,
            TextBox txtAddress,
            Label lblHex, Label lblU16, Label lblI16,
            Label lblU32, Label lblI32, Label lblF32,
            Label[] bitPanels)
        {
            // _grid and _comboEndian are used without null checks; the bit panels and search box
            // are null-checked wherever they are used.
            _grid = grid;
            _comboEndian = comboEndian;
            _txtAddress = txtAddress;
            _lblHex = lblHex;
            _lblU16 = lblU16;
            _lblI16 = lblI16;
            _lblU32 = lblU32;
            _lblI32 = lblI32;
            _lblF32 = lblF32;
            _bitPanels = bitPanels;

            // The combo is filled and set to its first entry before the SelectedIndexChanged
            // handler below is attached, so setup does not trigger a decode.
            SetupGrid();
            SetupEndianCombo();
            SetupBitPanels();
            SetupAddressSearch();

            // Both events go to the same handler. CellClick also fires on a row that already holds
            // the cursor, and the handler ignores an unchanged row index.
            _grid.SelectionChanged += (s, e) => OnGridSelectionChanged();
            _grid.CellClick += (s, e) => OnGridSelectionChanged();
            _comboEndian.SelectedIndexChanged += (s, e) => RefreshDecoder();

            // The page starts with dashes and grey bits until LoadData supplies registers.
            ResetAllLabels();
            PaintBitsNone();
        }

        // ═══════════════════════════════════════
        // ЗАГРУЗКА ДАННЫХ
        // ═══════════════════════════════════════
        public void LoadData(ScanResults results)
        {
            // The list and the grid are emptied together to keep index i of _registers on grid row
            // i. UpdateDecoder relies on that match, so anything that reorders or removes grid
            // rows alone breaks it.
            _registers.Clear();
            _grid.Rows.Clear();

            // An empty or missing result clears the decoder and forgets the chosen row.
            if (results == null || results.TotalCount == 0)
            {
                ResetAllLabels();
                PaintBitsNone();
                _selectedRowIndex = -1;
                return;
            }

            int counter = 0;
            foreach (var reg in results.AllRegisters)
            {
                _registers.Add(reg);
                counter++;

                // Displayed numbering starts at 1, while _registers keeps zero-based indices equal
                // to the row indices.
                int rowIndex = _grid.Rows.Add(counter.ToString(), reg.Address.ToString(),
                    reg.GetValueString(), reg.GetStatusString());
                ApplyRowColors(rowIndex, reg.HasError);
            }

            // Восстановить прежний выбор, если он ещё в пределах таблицы
            if (_selectedRowIndex >= 0 && _selectedRowIndex < _grid.Rows.Count)
            {
                // Setting CurrentCell raises the selection handler, which skips a row equal to
                // _selectedRowIndex, so the decoder is refreshed explicitly to show the new data.
                // Example: with row 5 decoded, a reload of 10 rows returns to row 5 whatever
                // address it now holds, while a reload of 3 rows falls through to row 0.
                _grid.ClearSelection();
                _grid.CurrentCell = _grid.Rows[_selectedRowIndex].Cells[0];
                RefreshDecoder();
            }
            // Иначе выбрать первый регистр
            else if (_grid.Rows.Count > 0)
            {
                // Сначала очистить явное выделение всех строк
                _grid.ClearSelection();

                // Установить CurrentCell на первую строку без явного выделения строки
                // Это покажет "призрачный" курсор • но не закрасит строку
                _grid.CurrentCell = _grid.Rows[0].Cells[0];

                _selectedRowIndex = 0;
                RefreshDecoder();
            }

        }

        public void RefreshDecoder()
        {
            // The grid's current cell wins over the stored index; with no current cell the stored
            // index is decoded, and -1 or out-of-range values reset the display. The endian combo
            // calls this, so a new byte order redecodes the same row.
            if (_grid.CurrentCell != null)
                _selectedRowIndex = _grid.CurrentCell.RowIndex;
            UpdateDecoder(_selectedRowIndex);
        }

        // ═══════════════════════════════════════
        // НАСТРОЙКА ТАБЛИЦЫ
        // ═══════════════════════════════════════
        private void SetupGrid()
        {
            // Existing columns are dropped and rebuilt, so any columns made beforehand are
            // replaced by these four.
            _grid.Columns.Clear();

            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Consolas", 7f, FontStyle.Bold);

            _grid.ColumnCount = 4;
            _grid.Columns[0].Name = "N";
            _grid.Columns[0].HeaderText = "№";
            _grid.Columns[1].Name = "Reg";
            _grid.Columns[1].HeaderText = "Регистр";
            _grid.Columns[2].Name = "Val";
            _grid.Columns[2].HeaderText = "Значение";
            _grid.Columns[3].Name = "State";
            _grid.Columns[3].HeaderText = "ERR";

            // Weights 20, 35, 35 and 15 sum to 105, so the number column gets about 19 % of the
            // width and each middle column about 33 %.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Columns[0].FillWeight = 20f;
            _grid.Columns[1].FillWeight = 35f;
            _grid.Columns[2].FillWeight = 35f;
            _grid.Columns[3].FillWeight = 15f;

            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.AllowUserToResizeColumns = false;
            _grid.AllowUserToResizeRows = false;
            _grid.BackgroundColor = Color.White;

            _grid.DefaultCellStyle.BackColor = Color.White;
            _grid.DefaultCellStyle.ForeColor = Color.Black;
            _grid.DefaultCellStyle.Font = new Font("Arial", 11f);
            // Selected rows draw black with white text, covering the per-cell colours from
            // ApplyRowColors while selected.
            _grid.DefaultCellStyle.SelectionBackColor = SEL_BACK;
            _grid.DefaultCellStyle.SelectionForeColor = SEL_FORE;

            _grid.ColumnHeadersDefaultCellStyle.BackColor = HEADER_BACK;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = HEADER_FORE;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Arial", 9f, FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = HEADER_BACK;
            _grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = HEADER_FORE;
            // Needed for the header colours above to take effect instead of the system theme.
            _grid.EnableHeadersVisualStyles = false;

            _grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            _grid.GridColor = Color.LightGray;

            // Высота строк — как было в оригинале
            _grid.RowTemplate.Height = 24;
        }

        // ═══════════════════════════════════════
        // НАСТРОЙКА ПОРЯДКА БАЙТ
        // ═══════════════════════════════════════
        private void SetupEndianCombo()
        {
            _comboEndian.Items.Clear();
            _comboEndian.Items.Add("ABCD");
            _comboEndian.Items.Add("CDAB");
            _comboEndian.Items.Add("BADC");
            _comboEndian.Items.Add("DCBA");
            // Index 0 makes ABCD the default. UpdateDecoder passes the selected item's text
            // unchanged to ModbusCodec as the byte-order mode.
            _comboEndian.SelectedIndex = 0;
        }

        // ═══════════════════════════════════════
        // НАСТРОЙКА БИТОВОЙ ПОЛОСКИ
        // ═══════════════════════════════════════
        private void SetupBitPanels()
        {
            if (_bitPanels == null) return;
            // At most 16 labels are set up. Label i shows its own bit number i as text and starts
            // in the no-value colour, and null entries are skipped.
            for (int i = 0; i < _bitPanels.Length && i < 16; i++)
            {
                var p = _bitPanels[i];
                if (p == null) continue;
                p.Text = i.ToString();
                p.TextAlign = ContentAlignment.MiddleCenter;
                p.Font = new Font("Consolas", 9f, FontStyle.Bold);
                p.ForeColor = _colorBitText;
                p.BackColor = _colorBitNone;
                p.BorderStyle = BorderStyle.FixedSingle;
            }
        }

        // ═══════════════════════════════════════
        // ПОИСК ПО АДРЕСУ
        // ═══════════════════════════════════════
        private void SetupAddressSearch()
        {
            if (_txtAddress == null) return;
            _txtAddress.KeyDown += (s, e) =>
            {
                // SuppressKeyPress stops the TextBox from handling Enter itself, so Enter only
                // starts the search.
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    SearchByAddress(_txtAddress.Text.Trim());
                }
            };
        }

        private void SearchByAddress(string text)
        {
            // Text that is not a whole number from 0 to 65535 does nothing. With duplicate
            // addresses, the first matching row wins.
            if (_registers.Count == 0) return;

            if (!ushort.TryParse(text, out ushort address)) return;

            // Поиск в _registers напрямую
            for (int i = 0; i < _registers.Count; i++)
            {
                if (_registers[i].Address == address)
                {
                    // Без цветовой заливки — через CurrentCell
                    _grid.ClearSelection();
                    _grid.CurrentCell = _grid.Rows[i].Cells[0];

                    // Прокрутка с запасом сверху
                    int firstVisible = Math.Max(0, i - 2);
                    // Scrolling leaves two rows above the match when possible: a match at row 10
                    // makes row 8 the first visible row, and a match at row 1 clamps to 0.
                    if (firstVisible < _grid.Rows.Count)
                        _grid.FirstDisplayedScrollingRowIndex = firstVisible;

                    _selectedRowIndex = i;
                    // The search box still has focus while UpdateDecoder runs, so the typed text
                    // is left untouched. Focus then moves to the grid, so arrow keys continue from
                    // the found row.
                    UpdateDecoder(i);
                    _grid.Focus();
                    return;
                }
            }
        }

        private void OnGridSelectionChanged()
        {
            // Only a change of row index redecodes; moving between cells of the same row does
            // nothing.
            if (_grid.CurrentCell == null) return;
            int rowIndex = _grid.CurrentCell.RowIndex;
            if (rowIndex != _selectedRowIndex)
            {
                _selectedRowIndex = rowIndex;
                UpdateDecoder(rowIndex);
            }
        }

        // ═══════════════════════════════════════
        // ОКРАСКА СТРОК
        // ═══════════════════════════════════════
        private void ApplyRowColors(int rowIndex, bool hasError)
        {
            // Same scheme as the results table: fixed colours for the number and address columns,
            // and OK or error colours for the value and status columns.
            var row = _grid.Rows[rowIndex];

            row.Cells[0].Style.BackColor = INDEX_BACK;
            row.Cells[0].Style.ForeColor = INDEX_FORE;

            row.Cells[1].Style.BackColor = REG_BACK;
            row.Cells[1].Style.ForeColor = REG_FORE;

            if (hasError)
            {
                row.Cells[2].Style.BackColor = VAL_ERR_BACK;
                row.Cells[2].Style.ForeColor = VAL_ERR_FORE;
                row.Cells[3].Style.BackColor = ST_ERR_BACK;
                row.Cells[3].Style.ForeColor = ST_ERR_FORE;
            }
            else
            {
                row.Cells[2].Style.BackColor = VAL_OK_BACK;
                row.Cells[2].Style.ForeColor = VAL_OK_FORE;
                row.Cells[3].Style.BackColor = ST_OK_BACK;
                row.Cells[3].Style.ForeColor = ST_OK_FORE;
            }
        }

        // ═══════════════════════════════════════
        // ОБНОВЛЕНИЕ ДЕКОДЕРА
        // ═══════════════════════════════════════
        private void UpdateDecoder(int rowIndex)
        {
            // Guards every index into _registers. The -1 no-selection value and stale indices left
            // after a shorter reload end here.
            if (_registers.Count == 0 || rowIndex < 0 || rowIndex >= _registers.Count)
            {
                ResetAllLabels();
                PaintBitsNone();
                return;
            }

            var reg = _registers[rowIndex];

            // Обновляем поле поиска (не трогаем если фокус на нём)
            if (_txtAddress != null && !_txtAddress.Focused)
                _txtAddress.Text = reg.Address.ToString();

            // An error row, or one without a value, shows ERR in the hex label and grey bits, and
            // no 32-bit pair is attempted.
            if (reg.HasError || !reg.Value.HasValue)
            {
                SetLabelsError();
                PaintBitsNone();
                return;
            }

            ushort v1 = reg.Value.Value;
            _lblHex.Text = ModbusCodec.ToHexString(v1);
            _lblU16.Text = ModbusCodec.ToUInt16(v1).ToString();
            _lblI16.Text = ModbusCodec.ToInt16(v1).ToString();

            // bits[i] colours label i, so the placement of the labels on the form decides where
            // bit 0 appears.
            bool[] bits = ModbusCodec.GetBits16(v1);
            PaintBits16(bits);

            // With nothing selected in the combo, the mode falls back to ABCD.
            string endianMode = _comboEndian.SelectedItem?.ToString() ?? "ABCD";
            int nextIndex = rowIndex + 1;

            // The 32-bit pair is positional: the current row and the next row, whatever their
            // addresses, so a gap in scanned addresses pairs two non-adjacent registers. Example:
            // rows 100 = 0x1234 and 101 = 0x5678 pass v1 = 0x1234 and v2 = 0x5678 with the chosen
            // mode. The last row, or a next row with an error, gives dashes.
            if (nextIndex < _registers.Count &&
                !_registers[nextIndex].HasError &&
                _registers[nextIndex].Value.HasValue)
            {
                ushort v2 = _registers[nextIndex].Value.Value;
                _lblU32.Text = ModbusCodec.ToUInt32(v1, v2, endianMode).ToString();
                _lblI32.Text = ModbusCodec.ToInt32(v1, v2, endianMode).ToString();
                _lblF32.Text = ModbusCodec.FormatFloat(ModbusCodec.ToFloat32(v1, v2, endianMode));
            }
            else
            {
                _lblU32.Text = "—";
                _lblI32.Text = "—";
                _lblF32.Text = "—";
            }
        }

        // ═══════════════════════════════════════
        // БИТОВАЯ ПОЛОСКА
        // ═══════════════════════════════════════
        private void PaintBits16(bool[] bits)
        {
            if (_bitPanels == null) return;
            for (int i = 0; i < 16 && i < _bitPanels.Length; i++)
            {
                var p = _bitPanels[i];
                if (p == null) continue;
                // Entries missing from bits count as clear.
                p.BackColor = (i < bits.Length && bits[i]) ? _colorBitOne : _colorBitZero;
            }
        }

        private void PaintBitsNone()
        {
            if (_bitPanels == null) return;
            // Unlike PaintBits16, this greys every label in the array, not only the first 16.
            foreach (var p in _bitPanels)
            {
                if (p != null)
                    p.BackColor = _colorBitNone;
            }
        }

        private void ResetAllLabels()
        {
            // Text the user is typing is kept; otherwise the search box is emptied along with the
            // labels.
            if (_txtAddress != null && !_txtAddress.Focused)
                _txtAddress.Text = "";

            if (_lblHex != null) _lblHex.Text = "—";
            if (_lblU16 != null) _lblU16.Text = "—";
            if (_lblI16 != null) _lblI16.Text = "—";
            if (_lblU32 != null) _lblU32.Text = "—";
            if (_lblI32 != null) _lblI32.Text = "—";
            if (_lblF32 != null) _lblF32.Text = "—";
        }

        private void SetLabelsError()
        {
            // Only the hex label says ERR, and the search box keeps the error row's address set by
            // UpdateDecoder.
            if (_lblHex != null) _lblHex.Text = "ERR";
            if (_lblU16 != null) _lblU16.Text = "—";
            if (_lblI16 != null) _lblI16.Text = "—";
            if (_lblU32 != null) _lblU32.Text = "—";
            if (_lblI32 != null) _lblI32.Text = "—";
            if (_lblF32 != null) _lblF32.Text = "—";
        }
    }
}
