/*
 * Polls a list of Modbus registers or coils over a dedicated connection and shows each reading in
 * a six-column grid and a dark frame log. LoadFromDecoder fills _registers and the grid row by
 * row, so list index and grid row index stay equal; DeleteSelectedRow and ClearAll keep that
 * pairing, and the read paths rely on it. StartAsync clones the settings, connects, then awaits
 * MonitorLoopAsync until Stop cancels the token, and its finally block closes the connection.
 * SingleReadAsync reads one register over a temporary connection and is refused while monitoring
 * runs. Each request is logged with a hex frame assembled here from slave id, function code and
 * address, and grid and log updates are marshalled to the UI thread when needed.
 */
using RegisTrace_v2.Modbus;
using RegisTrace_v2.Settings;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RegisTrace_v2.Monitor
{
    /// <summary>
    /// Менеджер вкладки Монитор.
    /// Опрашивает регистры в цикле, обновляет таблицу и лог пакетов.
    /// Поддерживает одиночное чтение каждого регистра.
    /// </summary>
    public class MonitorManager
    {
        /// <summary>
        /// Column indexes into the grid; they must match the order in which SetupMonitorGrid adds
        /// the columns, since every cell access and the renumbering in DeleteSelectedRow use them.
        /// </summary>
        private const int COL_NUM = 0;
        private const int COL_TIME = 1;
        private const int COL_NAME = 2;
        private const int COL_OLD = 3;
        private const int COL_NEW = 4;
        private const int COL_DELTA = 5;

        // === Ссылки на UI-элементы ===
        private readonly DataGridView _grid;
        /// <summary>
        /// Receives one line per request, response, error and start/stop marker, numbered by
        /// _frameCounter.
        /// </summary>
        private readonly ListView _frameLog;
        private readonly ComboBox _comboInterval;

        // === Внутреннее состояние ===
        private List<MonitorRegister> _registers = new List<MonitorRegister>();
        /// <summary>
        /// Exists only during a monitoring session: created in StartAsync, disconnected and set
        /// back to null in CleanupConnection or after a failed connect.
        /// </summary>
        private ModbusConnection _monitorConnection;
        /// <summary>
        /// The log builders read SlaveId and Mode from here, so it must be set before any
        /// LogTxFrame or LogRxFrame call; StartAsync and SingleReadAsync both assign it.
        /// </summary>
        private ConnectionSettings _settings;
        /// <summary>
        /// Replaced on every start; Stop cancels it and CleanupConnection disposes it and sets it
        /// to null.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool _isMonitoring;
        /// <summary>
        /// Numbers the log lines; LoadFromDecoder and ClearAll reset it to 0, and LogFrame
        /// increments it on the UI thread, so the first line after a reset is 1.
        /// </summary>
        private int _frameCounter;
        /// <summary>
        /// Incremented once per request just before LogTxFrame, so the logged TCP request and
        /// response frames share the same value; as a ushort it wraps from 65535 to 0 in the
        /// default unchecked context.
        /// </summary>
        private ushort _transactionId;

        // === Цвета ===
        private readonly Color ROW_NORMAL_BACK = Color.White;
        /// <summary>
        /// Pale yellow marks a row whose value changed on the last read, pale red marks a failed
        /// read, and the two value colours show whether the delta was positive or negative.
        /// </summary>
        private readonly Color ROW_CHANGED_BACK = Color.FromArgb(255, 255, 200);
        private readonly Color ROW_ERROR_BACK = Color.FromArgb(255, 220, 220);
        private readonly Color NAME_FORE = Color.FromArgb(0, 102, 204);
        private readonly Color VALUE_UP_FORE = Color.FromArgb(0, 140, 0);
        private readonly Color VALUE_DOWN_FORE = Color.FromArgb(200, 0, 0);
        private readonly Color VALUE_SAME_FORE = Color.FromArgb(60, 60, 60);
        private readonly Color FRAME_TX_COLOR = Color.FromArgb(0, 160, 0);
        private readonly Color FRAME_RX_COLOR = Color.FromArgb(200, 180, 0);
        private readonly Color HEADER_BACK = Color.FromArgb(230, 235, 240);
        private readonly Color HEADER_FORE = Color.FromArgb(30, 30, 30);

        /// <summary>
        /// Мониторинг запущен
        /// </summary>
        public bool IsMonitoring => _isMonitoring;

        /// <summary>
        /// Количество регистров
        /// </summary>
        public int RegisterCount => _registers.Count;

        /// <summary>
        /// Создаёт менеджер мониторинга
        /// </summary>
        public MonitorManager(
            DataGridView grid,
            ListView frameLog,
            ComboBox comboInterval)
        {
            // Each control is required, because the setup methods below use all three at once.
            _grid = grid ?? throw new ArgumentNullException(nameof(grid));
            _frameLog = frameLog ?? throw new ArgumentNullException(nameof(frameLog));
            _comboInterval = comboInterval ?? throw new ArgumentNullException(nameof(comboInterval));

            _isMonitoring = false;
            _monitorConnection = null;
            _frameCounter = 0;
            _transactionId = 0;

            // Builds the grid columns, the log columns and the interval list, in that order,
            // before any register can be loaded.
            SetupMonitorGrid();
            SetupFrameLog();
            FillIntervalCombo();
        }

        // ============================================================
        // Настройка таблицы мониторинга
        // ============================================================

        /// <summary>
        /// Настраивает внешний вид таблицы мониторинга (6 колонок)
        /// </summary>
        private void SetupMonitorGrid()
        {
            // Clearing columns and rows first means a repeated call rebuilds the grid rather than
            // adding a second set of columns.
            _grid.Columns.Clear();
            _grid.Rows.Clear();

            // Колонки
            _grid.Columns.Add("ColNum", "№");
            _grid.Columns.Add("ColTime", "Время");
            _grid.Columns.Add("ColName", "Имя регистра");
            _grid.Columns.Add("ColOld", "Старое");
            _grid.Columns.Add("ColNew", "Новое");
            _grid.Columns.Add("ColDelta", "Дельта");

            // Ширины
            _grid.Columns[COL_NUM].Width = 40;
            _grid.Columns[COL_TIME].Width = 75;
            _grid.Columns[COL_NAME].Width = 110;
            _grid.Columns[COL_OLD].Width = 75;
            _grid.Columns[COL_NEW].Width = 75;
            _grid.Columns[COL_DELTA].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            // Только чтение для системных колонок
            _grid.Columns[COL_NUM].ReadOnly = true;
            _grid.Columns[COL_TIME].ReadOnly = true;
            // Only the name can be edited; OnCellEndEdit copies the new text back into the
            // matching MonitorRegister.
            _grid.Columns[COL_NAME].ReadOnly = false; // Имя — редактируемое
            _grid.Columns[COL_OLD].ReadOnly = true;
            _grid.Columns[COL_NEW].ReadOnly = true;
            _grid.Columns[COL_DELTA].ReadOnly = true;

            // Стили
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.AllowUserToResizeColumns = false;
            _grid.AllowUserToResizeRows = false;
            // Without turning header visual styles off, WinForms ignores the custom header colours
            // set below.
            _grid.EnableHeadersVisualStyles = false;

            _grid.ColumnHeadersDefaultCellStyle.BackColor = HEADER_BACK;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = HEADER_FORE;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Arial", 9f, FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = HEADER_BACK;
            _grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = HEADER_FORE;

            _grid.BackgroundColor = Color.White;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            _grid.GridColor = Color.LightGray;
            _grid.DefaultCellStyle.Font = new Font("Consolas", 9f);

            // Subscribed once, from the constructor, because this method runs only there.
            _grid.CellEndEdit += OnCellEndEdit;
        }

        /// <summary>
        /// Настраивает ListView для лога пакетов
        /// </summary>
        private void SetupFrameLog()
        {
            _frameLog.View = View.Details;
            _frameLog.FullRowSelect = true;
            _frameLog.GridLines = false;
            _frameLog.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            // Dark background with white default text; each log line then gets its own colour in
            // LogFrame.
            _frameLog.BackColor = Color.FromArgb(30, 30, 30);
            _frameLog.ForeColor = Color.White;
            _frameLog.Font = new Font("Consolas", 11f);
            _frameLog.Columns.Clear();
            // Three columns: running number, time and the frame text built by the Log methods.
            _frameLog.Columns.Add("№", 40);
            _frameLog.Columns.Add("Время", 75);
            _frameLog.Columns.Add("Пакет", 500);
        }

        /// <summary>
        /// Заполняет ComboBox с интервалами опроса
        /// </summary>
        private void FillIntervalCombo()
        {
            _comboInterval.Items.Clear();
            // Label and poll period in milliseconds; GetSelectedInterval reads the milliseconds
            // back from the selected IntervalItem.
            var intervals = new[]
            {
                ("0.1 сек", 100),
                ("0.5 сек", 500),
                ("1 сек", 1000),
                ("2 сек", 2000),
                ("5 сек", 5000)
            };

            foreach (var (text, ms) in intervals)
            {
                _comboInterval.Items.Add(new IntervalItem(text, ms));
            }

            // The fastest rate, 100 ms, is selected by default.
            _comboInterval.SelectedIndex = 0; // 0.1 сек
        }

        // ============================================================
        // Загрузка регистров из декодера
        // ============================================================

        /// <summary>
        /// Загружает регистры из таблицы декодера в мониторинг
        /// </summary>
        public void LoadFromDecoder(DataGridView dgvDecoder, bool isInputRegisters, bool isCoil = false, byte functionCode = 3)
        {
            // A missing or empty decoder table shows a warning and leaves the current registers,
            // grid and log untouched.
            if (dgvDecoder == null || dgvDecoder.Rows.Count == 0)
            {
                MessageBox.Show("Таблица декодера пуста!\nСначала выполните сканирование.",
                    "Нет данных", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A successful load replaces everything: registers, grid rows and log lines, and the
            // log numbering restarts at 1.
            _registers.Clear();
            _grid.Rows.Clear();
            _frameLog.Items.Clear();
            _frameCounter = 0;

            int num = 0;
            foreach (DataGridViewRow row in dgvDecoder.Rows)
            {
                // Skips the grid's placeholder row for new entries, which holds no data.
                if (row.IsNewRow) continue;

                // Column 1 of the decoder row holds the address; a row whose text does not parse
                // as 0 to 65535 (for example "abc" or "70000") is skipped and gets no number.
                string addrStr = row.Cells[1].Value?.ToString();
                if (!ushort.TryParse(addrStr, out ushort addr)) continue;

                // Column 2 holds the last value; empty text or the "XXX" marker leaves
                // initialValue null, meaning the register has not been read yet.
                string valueStr = row.Cells[2].Value?.ToString()?.Trim();
                ushort? initialValue = null; // null = ещё не читали

                // Если значение не "XXX" и не пустое — парсим
                if (!string.IsNullOrEmpty(valueStr) && valueStr != "XXX")
                {
                    // For coils, "ON" or "on" becomes 1 and "OFF" becomes 0, with case ignored,
                    // while a numeric text such as "1" is parsed as is; any other text stays null.
                    if (isCoil)
                    {
                        if (valueStr.Equals("ON", StringComparison.OrdinalIgnoreCase))
                            initialValue = 1;
                        else if (valueStr.Equals("OFF", StringComparison.OrdinalIgnoreCase))
                            initialValue = 0;
                        else if (ushort.TryParse(valueStr, out ushort oc))
                            initialValue = oc;
                    }
                    else
                    {
                        if (ushort.TryParse(valueStr, out ushort rv))
                            initialValue = rv;
                    }
                }

                // All registers from one load share the same isInputRegisters, isCoil and
                // functionCode values passed by the caller.
                var reg = new MonitorRegister(
                    addr,
                    initialValue,
                    isInputRegisters,
                    isCoil,
                    functionCode);

                _registers.Add(reg);

                // Both the old and new columns start with the same text: ON/OFF for a coil with a
                // value, the number for a register, or XXX when nothing was read.
                string valueText = initialValue.HasValue
                    ? (isCoil ? (initialValue == 1 ? "ON" : "OFF") : initialValue.ToString())
                    : "XXX";

                num++;
                // The grid was cleared above and rows are added in the same order as _registers,
                // so gridRow always equals the index of reg in the list.
                int gridRow = _grid.Rows.Add(new object[]
                {
                    num.ToString(),         // №
                    "—",                    // Время
                    reg.Name,               // Имя
                    valueText,              // Старое
                    valueText,              // Новое
                    "—"                     // Дельта
                });

                // New rows start with white backgrounds, a blue name and a grey value.
                ApplyRowNormalColors(gridRow);
            }
        }

        // ============================================================
        // Старт / Стоп мониторинга
        // ============================================================

        /// <summary>
        /// Асинхронный запуск мониторинга
        /// </summary>
        public async Task StartAsync(ConnectionSettings settings)
        {
            // A second start while one session is running is refused, so there is only ever one
            // loop and one monitoring connection.
            if (_isMonitoring)
            {
                MessageBox.Show("Мониторинг уже запущен!",
                    "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Without registers there is nothing to poll, and no connection is opened.
            if (_registers.Count == 0)
            {
                MessageBox.Show("Нет регистров для мониторинга!\n" +
                    "Нажмите «ДОБАВИТЬ» для загрузки данных из декодера.",
                    "Нет данных", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Cloning means later changes to the caller's settings do not affect the running
            // session; a null argument throws instead of showing a message.
            _settings = settings?.Clone() ?? throw new ArgumentNullException(nameof(settings));
            // Monitoring uses its own connection, separate from the temporary ones made by
            // SingleReadAsync.
            _monitorConnection = new ModbusConnection();

            try
            {
                // A false result shows an error, and the half-open connection is closed and
                // dropped so the manager stays in the stopped state.
                bool connected = _monitorConnection.Connect(_settings);
                if (!connected)
                {
                    MessageBox.Show("Не удалось подключиться!",
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    _monitorConnection.Disconnect();
                    _monitorConnection = null;
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка подключения для мониторинга:\n{ex.Message}",
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The null-conditional covers an exception thrown while _monitorConnection is
                // still null.
                _monitorConnection?.Disconnect();
                _monitorConnection = null;
                return;
            }

            // The flag is set only after a successful connect, and the transaction id is reset so
            // each session's logged TCP frames start at 1.
            _cts = new CancellationTokenSource();
            _isMonitoring = true;
            _transactionId = 0;

            // Marks the start of the session in the frame log.
            LogFrame("--- МОНИТОРИНГ ЗАПУЩЕН ---", Color.Cyan);

            try
            {
                // StartAsync does not return until the loop ends, so a caller that awaits it waits
                // for the whole session.
                await MonitorLoopAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Нормальное завершение
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка мониторинга:\n{ex.Message}",
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every exit path, whether cancelled, failed or otherwise, so the
                // connection is closed and IsMonitoring returns to false.
                CleanupConnection();
            }
        }

        /// <summary>
        /// Останавливает мониторинг
        /// </summary>
        public void Stop()
        {
            // Stop does nothing when no session is running.
            if (!_isMonitoring) return;

            try
            {
                // Stop only asks for cancellation; the loop ends at its next token check, and the
                // connection is closed later by StartAsync's finally block.
                _cts?.Cancel();
            }
            catch { }

            // Logged at once, before the loop has observed the cancellation.
            LogFrame("--- МОНИТОРИНГ ОСТАНОВЛЕН ---", Color.Cyan);
        }

        // ============================================================
        // Одиночное чтение
        // ============================================================

        /// <summary>
        /// Читает один регистр
        /// </summary>
        public async Task SingleReadAsync(ConnectionSettings settings, int rowIndex)
        {
            // rowIndex is a grid row index and, by the pairing with the grid, also an index into
            // _registers.
            if (rowIndex < 0 || rowIndex >= _registers.Count)
                throw new ArgumentOutOfRangeException(nameof(rowIndex));

            // A one-off read while the monitoring loop runs is refused with an exception instead
            // of a message box.
            if (_isMonitoring)
                throw new InvalidOperationException("Нельзя читать во время мониторинга!");

            var reg = _registers[rowIndex];
            // A fresh connection for this call only; the finally block below disconnects it
            // whatever happens.
            var tempConnection = new ModbusConnection();

            // Создаём копию настроек для текущего вызова
            var tempSettings = settings.Clone();

            try
            {
                // A failed connect is turned into an exception so that the catch below reports it
                // in the row and the log like any other read failure.
                bool connected = tempConnection.Connect(tempSettings);
                if (!connected)
                    throw new Exception("Не удалось подключиться!");

                // The id is incremented before logging so that the TX and RX frames of this call
                // carry the same value.
                _transactionId++;
                // Replaces the monitoring settings so that the log builders use this call's slave
                // id and mode.
                _settings = tempSettings; // сохраняем для логирования

                // Логируем TX
                LogTxFrame(reg);

                // The blocking Modbus read runs on a pool thread so the UI stays responsive; a
                // coil with function code 1 is read as a coil, any other coil code as a discrete
                // input, and a register is read as an input or holding register depending on
                // IsInputRegister.
                ushort[] data = await Task.Run(() =>
                {
                    byte slaveId = tempSettings.SlaveId;

                    if (reg.IsCoil)
                    {
                        bool[] coils = reg.FunctionCode == 1
                            ? tempConnection.Master.ReadCoils(slaveId, reg.Address, 1)
                            : tempConnection.Master.ReadInputs(slaveId, reg.Address, 1);

                        if (coils == null || coils.Length == 0)
                            return null;

                        // A single coil state is stored as 1 for on and 0 for off, so coils and
                        // registers go through the same update path.
                        return new ushort[] { (ushort)(coils[0] ? 1 : 0) };
                    }
                    else
                    {
                        return reg.IsInputRegister
                            ? tempConnection.Master.ReadInputRegisters(slaveId, reg.Address, 1)
                            : tempConnection.Master.ReadHoldingRegisters(slaveId, reg.Address, 1);
                    }
                });

                // A null or empty answer counts as an error with the text "Нет данных" and is not
                // stored as a value.
                if (data != null && data.Length > 0)
                {
                    ushort newValue = data[0];
                    reg.Update(newValue);

                    LogRxFrame(reg, newValue);
                    UpdateGridRow(rowIndex, reg);
                }
                else
                {
                    reg.SetError("Нет данных");
                    LogRxFrameError(reg, "Нет данных");
                    UpdateGridRowError(rowIndex, reg);
                }
            }
            catch (Exception ex) when (
                !(ex is ArgumentOutOfRangeException) &&
                !(ex is InvalidOperationException))
            {
                // The filter above lets ArgumentOutOfRangeException and InvalidOperationException
                // reach the caller; anything else becomes a row error. The inner message is
                // preferred, and text longer than 50 characters is cut to its first 47 plus "...",
                // so a 60-character message becomes exactly 50.
                string errorMsg = ex.InnerException?.Message ?? ex.Message;
                if (errorMsg.Length > 50)
                    errorMsg = errorMsg.Substring(0, 47) + "...";

                reg.SetError(errorMsg);
                LogRxFrameError(reg, errorMsg);
                UpdateGridRowError(rowIndex, reg);
            }
            finally
            {
                // Runs even when connecting failed, because the temporary connection is not kept
                // between calls.
                tempConnection.Disconnect();
            }
        }

        // ============================================================
        // Удаление и очистка
        // ============================================================

        /// <summary>
        /// Удаляет выбранную строку из мониторинга
        /// </summary>
        public void DeleteSelectedRow()
        {
            // Deleting during a session is refused, since it would change which grid row each loop
            // index refers to.
            if (_isMonitoring)
            {
                MessageBox.Show("Остановите мониторинг перед удалением!",
                    "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // With no current row there is nothing to delete.
            if (_grid.CurrentRow == null)
            {
                MessageBox.Show("Выберите строку для удаления!",
                    "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The current row's index is also the register's index; an index outside the list is
            // ignored without a message.
            int rowIndex = _grid.CurrentRow.Index;
            if (rowIndex < 0 || rowIndex >= _registers.Count) return;

            // Removing the same index from both the list and the grid keeps them paired.
            _registers.RemoveAt(rowIndex);
            _grid.Rows.RemoveAt(rowIndex);

            // Перенумеровываем
            for (int i = 0; i < _grid.Rows.Count; i++)
            {
                // Numbers are rewritten 1-based after every delete, so deleting row 2 of 4 leaves
                // the rows numbered 1, 2 and 3.
                _grid.Rows[i].Cells[COL_NUM].Value = (i + 1).ToString();
            }
        }

        /// <summary>
        /// Очищает все регистры и лог
        /// </summary>
        public void ClearAll()
        {
            // Stop only requests cancellation; StartAsync's cleanup closes the connection after
            // the loop ends.
            if (_isMonitoring) Stop();

            // Unlike LoadFromDecoder, clearing needs no decoder data and always empties the grid
            // and log.
            _registers.Clear();
            _grid.Rows.Clear();
            _frameLog.Items.Clear();
            _frameCounter = 0;
        }

        // ============================================================
        // Цикл опроса
        // ============================================================

        /// <summary>
        /// Основной цикл опроса регистров
        /// </summary>
        private async Task MonitorLoopAsync(CancellationToken token)
        {
            // Each outer pass goes through every register once; the token is checked here and
            // again before each read.
            while (!token.IsCancellationRequested)
            {
                // A list emptied by a reload waits one interval per pass instead of spinning.
                if (_registers.Count == 0)
                    await Task.Delay(GetSelectedInterval(), token);

                // The count is read again on every step, so the loop follows any change to
                // _registers made between steps.
                for (int i = 0; i < _registers.Count; i++)
                {
                    // Throws OperationCanceledException in the middle of a pass, which ends the
                    // loop the same way as a cancelled delay.
                    token.ThrowIfCancellationRequested();

                    var reg = _registers[i];

                    // One transaction id per request, matching the id placed in the logged TCP
                    // frames.
                    _transactionId++;

                    // Логируем TX
                    LogTxFrame(reg);

                    // Reads run one at a time, so the shared monitoring connection never carries
                    // two requests at once.
                    await ReadAndUpdateRegisterAsync(reg, i, token);

                    // The interval is read again on every step, so changing the combo takes effect
                    // on the next register without a restart; the delay comes after each register,
                    // not after each pass.
                    // Cancelling during the delay throws OperationCanceledException, which
                    // StartAsync treats as a normal stop.
                    await Task.Delay(GetSelectedInterval(), token);
                }
            }
        }

        /// <summary>
        /// Читает один регистр и обновляет таблицу + лог
        /// </summary>
        private async Task ReadAndUpdateRegisterAsync(
            MonitorRegister reg, int gridRowIndex, CancellationToken token)
        {
            try
            {
                // The token only stops the task if it is cancelled before the task starts; a read
                // already in progress runs to the end. If the task is cancelled before it starts,
                // the resulting exception lands in the catch below and is shown as a row error.
                ushort[] data = await Task.Run(() =>
                {
                    // Uses the settings cloned by StartAsync, or replaced by the most recent
                    // SingleReadAsync.
                    byte slaveId = _settings.SlaveId;

                    if (reg.IsCoil)
                    {
                        bool[] coils = reg.FunctionCode == 1
                            ? _monitorConnection.Master.ReadCoils(slaveId, reg.Address, 1)
                            : _monitorConnection.Master.ReadInputs(slaveId, reg.Address, 1);

                        if (coils == null || coils.Length == 0)
                            return null;

                        return new ushort[] { (ushort)(coils[0] ? 1 : 0) };
                    }
                    else
                    {
                        return reg.IsInputRegister
                            ? _monitorConnection.Master.ReadInputRegisters(slaveId, reg.Address, 1)
                            : _monitorConnection.Master.ReadHoldingRegisters(slaveId, reg.Address, 1);
                    }
                }, token);

                // A successful read updates the register, then logs RX, then refreshes the grid
                // row; the row shows values from the register after Update.
                if (data != null && data.Length > 0)
                {
                    ushort newValue = data[0];
                    reg.Update(newValue);

                    // Лог RX
                    LogRxFrame(reg, newValue);

                    // Обновляем таблицу
                    UpdateGridRow(gridRowIndex, reg);
                }
                else
                {
                    reg.SetError("Нет данных");
                    LogRxFrameError(reg, "Нет данных");
                    UpdateGridRowError(gridRowIndex, reg);
                }
            }
            catch (Exception ex)
            {
                // Same 50-character limit as in SingleReadAsync, so long messages fit the log line
                // and the register's error text.
                string errorMsg = ex.InnerException?.Message ?? ex.Message;
                if (errorMsg.Length > 50)
                    errorMsg = errorMsg.Substring(0, 47) + "...";

                reg.SetError(errorMsg);
                LogRxFrameError(reg, errorMsg);
                UpdateGridRowError(gridRowIndex, reg);
            }
        }

        // ============================================================
        // Обновление таблицы мониторинга
        // ============================================================

        /// <summary>
        /// Обновляет строку таблицы регистром (с выделением цветом)
        /// </summary>
        private void UpdateGridRow(int rowIndex, MonitorRegister reg)
        {
            // When called off the UI thread, the update is re-posted to it with BeginInvoke and
            // this call returns at once without waiting.
            if (_grid.InvokeRequired)
            {
                _grid.BeginInvoke(new Action(() => UpdateGridRow(rowIndex, reg)));
                return;
            }

            // The row may be gone by the time a posted update runs, so out-of-range indexes are
            // ignored.
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return;

            var row = _grid.Rows[rowIndex];

            // Время
            row.Cells[COL_TIME].Value = reg.LastUpdateTime.ToString("HH:mm:ss");

            // Старое значение
            row.Cells[COL_OLD].Value = FormatRegValue(reg.OldValue, reg.IsCoil);

            // Новое значение
            row.Cells[COL_NEW].Value = FormatRegValue(reg.NewValue, reg.IsCoil);

            // Дельта
            string deltaText;
            // Coils show only whether the state changed; registers use the register's own delta
            // text.
            if (reg.IsCoil)
                deltaText = reg.HasChanged ? "ИЗМЕНЁН" : "—";
            else
                deltaText = reg.GetDeltaString();
            row.Cells[COL_DELTA].Value = deltaText;

            // Цветовое выделение
            if (reg.HasChanged)
            {
                // The sign of DeltaAbsolute picks the colour: a delta of 5 gives green and -5
                // gives red; 0 keeps the grey.
                Color valueColor = VALUE_SAME_FORE;
                if (reg.DeltaAbsolute > 0) valueColor = VALUE_UP_FORE;
                else if (reg.DeltaAbsolute < 0) valueColor = VALUE_DOWN_FORE;

                // Вся строка жёлтая
                for (int c = 0; c < _grid.Columns.Count; c++)
                    row.Cells[c].Style.BackColor = ROW_CHANGED_BACK;

                // Only the new value and the delta take the colour; the rest of the changed row
                // keeps its default text colour on the yellow background.
                row.Cells[COL_NEW].Style.ForeColor = valueColor;
                row.Cells[COL_DELTA].Style.ForeColor = valueColor;
            }
            else
            {
                // An unchanged reading clears any yellow or red left from an earlier change or
                // error.
                ApplyRowNormalColors(rowIndex);
            }
        }

        /// <summary>
        /// Обновляет строку таблицы ошибкой
        /// </summary>
        private void UpdateGridRowError(int rowIndex, MonitorRegister reg)
        {
            // Marshals to the UI thread in the same way as UpdateGridRow.
            if (_grid.InvokeRequired)
            {
                _grid.BeginInvoke(new Action(() => UpdateGridRowError(rowIndex, reg)));
                return;
            }

            // Ignores rows that no longer exist.
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return;

            var row = _grid.Rows[rowIndex];
            row.Cells[COL_TIME].Value = reg.LastUpdateTime.ToString("HH:mm:ss");
            // The old value is shown as a plain number even for coils, or a dash if there is none.
            row.Cells[COL_OLD].Value = reg.OldValue?.ToString() ?? "—";
            // XXX marks the failed reading, the same marker that LoadFromDecoder treats as not yet
            // read.
            row.Cells[COL_NEW].Value = "XXX";
            row.Cells[COL_DELTA].Value = "ошибка";

            // The whole row is painted pale red until a later successful read resets it.
            for (int c = 0; c < _grid.Columns.Count; c++)
                row.Cells[c].Style.BackColor = ROW_ERROR_BACK;

            row.Cells[COL_NEW].Style.ForeColor = Color.Red;
        }

        /// <summary>
        /// Применяет нормальные цвета строки
        /// </summary>
        private void ApplyRowNormalColors(int rowIndex)
        {
            // Also called from LoadFromDecoder, where the index is always a row that was just
            // added.
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return;

            var row = _grid.Rows[rowIndex];
            for (int c = 0; c < _grid.Columns.Count; c++)
            {
                // Resets every cell first, then sets the name and value colours on top.
                row.Cells[c].Style.BackColor = ROW_NORMAL_BACK;
                row.Cells[c].Style.ForeColor = Color.Black;
            }

            // Имя — синее всегда
            row.Cells[COL_NAME].Style.ForeColor = NAME_FORE;
            // Новое — серое по умолчанию
            row.Cells[COL_NEW].Style.ForeColor = VALUE_SAME_FORE;
        }

        // ============================================================
        // Лог пакетов
        // ============================================================

        /// <summary>
        /// Логирует отправляемый пакет
        /// </summary>
        private void LogTxFrame(MonitorRegister reg)
        {
            // Needs _settings to be set, which StartAsync and SingleReadAsync both do before
            // logging.
            byte slaveId = _settings.SlaveId;
            byte fc = reg.FunctionCode;
            ushort addr = reg.Address;
            // Every read asks for one item, so the logged quantity is always 1.
            ushort qty = 1;

            // The function code is padded to two digits: 3 becomes "FC03".
            string funcCode = $"FC{fc:D2}";
            string reqText = $"Запрос: {funcCode} Slave={slaveId} Addr={addr} Qty={qty}";

            string hexFrame;
            // TCP mode gets an MBAP-framed request and any other mode an RTU frame with CRC.
            if (_settings.Mode == ModbusMode.TCP)
            {
                hexFrame = BytesToHex(BuildTcpRequestFrame(slaveId, fc, addr, qty));
            }
            else
            {
                hexFrame = BytesToHex(BuildRtuRequestFrame(slaveId, fc, addr, qty));
            }

            // Readable fields come first, then the hex frame in brackets.
            string fullText = $"{reqText}  [{hexFrame}]";
            LogFrame(fullText, FRAME_TX_COLOR);
        }

        /// <summary>
        /// Логирует принятый пакет (успешный)
        /// </summary>
        private void LogRxFrame(MonitorRegister reg, ushort value)
        {
            // Uses the same settings and register as the matching LogTxFrame call.
            byte slaveId = _settings.SlaveId;
            byte fc = reg.FunctionCode;

            string funcCode = $"FC{fc:D2}";
            // Coil value 1 shows as ON and any other value as OFF.
            string valStr = reg.IsCoil
                ? (value == 1 ? "ON" : "OFF")
                : value.ToString();

            // The byte count text is the fixed value 2 for every reply.
            string respText = $"Ответ: {funcCode} Slave={slaveId} Bytes=2 Val={valStr}";

            string hexFrame;
            // Same mode choice as the request, so the log shows a TCP or RTU reply frame to match.
            if (_settings.Mode == ModbusMode.TCP)
            {
                hexFrame = BytesToHex(BuildTcpResponseFrame(slaveId, fc, value));
            }
            else
            {
                hexFrame = BytesToHex(BuildRtuResponseFrame(slaveId, fc, value));
            }

            string fullText = $"{respText}  [{hexFrame}]";
            LogFrame(fullText, FRAME_RX_COLOR);
        }

        /// <summary>
        /// Логирует принятый пакет (ошибка)
        /// </summary>
        private void LogRxFrameError(MonitorRegister reg, string error)
        {
            // Error lines show the address in place of the slave id, and no hex frame.
            string funcCode = $"FC{reg.FunctionCode:D2}";
            string respText = $"Ответ: {funcCode} Addr={reg.Address} ОШИБКА: {error}";
            LogFrame(respText, Color.Red);
        }

        /// <summary>
        /// Добавляет запись в лог пакетов
        /// </summary>
        private void LogFrame(string text, Color color)
        {
            // Re-posts to the UI thread, so _frameCounter is only ever changed there and the
            // numbers stay in order.
            if (_frameLog.InvokeRequired)
            {
                _frameLog.BeginInvoke(new Action(() => LogFrame(text, color)));
                return;
            }

            // The counter is incremented before use, so the first line after a reset is numbered
            // 1.
            _frameCounter++;
            var item = new ListViewItem(_frameCounter.ToString());
            item.SubItems.Add(DateTime.Now.ToString("HH:mm:ss"));
            item.SubItems.Add(text);
            item.ForeColor = color;
            _frameLog.Items.Add(item);
            // Scrolls the log so the newest line is visible.
            item.EnsureVisible();
        }

        // ============================================================
        // Форматирование пакетов
        // ============================================================

        /// <summary>
        /// Форматирует значение регистра
        /// </summary>
        private string FormatRegValue(ushort? value, bool isCoil)
        {
            // No value gives a dash; for a coil 1 gives ON and any other value, 0 or 2 alike,
            // gives OFF.
            if (!value.HasValue) return "—";
            if (isCoil)
                return value.Value == 1 ? "ON" : "OFF";
            // A nullable with a value formats as its plain number, such as "42".
            return value.ToString();
        }

        /// <summary>
        /// Формирует кадр запроса RTU: [ID][FC][Addr_Hi][Addr_Lo][Qty_Hi][Qty_Lo][CRC_Lo][CRC_Hi]
        /// </summary>
        private byte[] BuildRtuRequestFrame(byte slaveId, byte fc, ushort addr, ushort qty)
        {
            // Address and quantity are written high byte first: slave 1, FC 3, address 16,
            // quantity 1 gives 01 03 00 10 00 01 before the CRC.
            byte[] frame = new byte[6];
            frame[0] = slaveId;
            frame[1] = fc;
            frame[2] = (byte)(addr >> 8);
            frame[3] = (byte)(addr & 0xFF);
            frame[4] = (byte)(qty >> 8);
            frame[5] = (byte)(qty & 0xFF);

            // The CRC covers all six bytes written above.
            ushort crc = CalculateCRC16(frame, 0, frame.Length);

            byte[] full = new byte[8];
            Array.Copy(frame, full, 6);
            // Modbus RTU sends the CRC low byte first, the opposite of the address and quantity
            // fields.
            full[6] = (byte)(crc & 0xFF);      // CRC Lo
            full[7] = (byte)((crc >> 8) & 0xFF); // CRC Hi

            return full;
        }

        /// <summary>
        /// Формирует кадр ответа RTU: [ID][FC][ByteCount=2][Val_Hi][Val_Lo][CRC_Lo][CRC_Hi]
        /// </summary>
        private byte[] BuildRtuResponseFrame(byte slaveId, byte fc, ushort value)
        {
            // Five bytes: slave, function, byte count 2, then the value high byte first.
            byte[] frame = new byte[5];
            frame[0] = slaveId;
            frame[1] = fc;
            // Two data bytes, because one 16-bit value is returned.
            frame[2] = 2; // ByteCount
            frame[3] = (byte)(value >> 8);
            frame[4] = (byte)(value & 0xFF);

            ushort crc = CalculateCRC16(frame, 0, frame.Length);

            // Two extra bytes for the CRC, stored low byte first as in the request.
            byte[] full = new byte[7];
            Array.Copy(frame, full, 5);
            full[5] = (byte)(crc & 0xFF);
            full[6] = (byte)((crc >> 8) & 0xFF);

            return full;
        }

        /// <summary>
        /// Формирует кадр запроса TCP: [TID][Proto][Len][UnitID][FC][Addr_Hi][Addr_Lo][Qty_Hi][Qty_Lo]
        /// </summary>
        private byte[] BuildTcpRequestFrame(byte slaveId, byte fc, ushort addr, ushort qty)
        {
            // TCP frames carry no CRC. The length field 6 counts the unit id (1), the function
            // code (1), the address (2) and the quantity (2).
            byte[] frame = new byte[12];
            // MBAP header
            frame[0] = (byte)(_transactionId >> 8);
            frame[1] = (byte)(_transactionId & 0xFF);
            frame[2] = 0x00; // Protocol ID
            frame[3] = 0x00;
            frame[4] = 0x00; // Length Hi
            frame[5] = 0x06; // Length Lo (6 bytes PDU)

            // PDU
            frame[6] = slaveId;
            frame[7] = fc;
            frame[8] = (byte)(addr >> 8);
            frame[9] = (byte)(addr & 0xFF);
            frame[10] = (byte)(qty >> 8);
            frame[11] = (byte)(qty & 0xFF);

            return frame;
        }

        /// <summary>
        /// Формирует кадр ответа TCP
        /// </summary>
        private byte[] BuildTcpResponseFrame(byte slaveId, byte fc, ushort value)
        {
            // Eleven bytes; the length 5 counts the unit id, the function code, the byte count and
            // the two value bytes.
            byte[] frame = new byte[11];
            // MBAP header
            frame[0] = (byte)(_transactionId >> 8);
            frame[1] = (byte)(_transactionId & 0xFF);
            frame[2] = 0x00; // Protocol ID
            frame[3] = 0x00;
            frame[4] = 0x00; // Length Hi
            frame[5] = 0x05; // Length Lo (5 bytes PDU)

            // PDU
            frame[6] = slaveId;
            frame[7] = fc;
            frame[8] = 0x02; // ByteCount
            frame[9] = (byte)(value >> 8);
            frame[10] = (byte)(value & 0xFF);

            return frame;
        }

        /// <summary>
        /// Вычисляет CRC16 (Modbus)
        /// </summary>
        private ushort CalculateCRC16(byte[] data, int offset, int length)
        {
            // The standard Modbus CRC-16: start at 0xFFFF, XOR each byte into the low bits, then
            // shift right eight times, XORing in the reflected polynomial 0xA001 whenever a 1 bit
            // falls off.
            ushort crc = 0xFFFF;

            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    // The bit being shifted out decides whether the polynomial is applied.
                    if ((crc & 0x0001) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc >>= 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// Преобразует массив байт в hex-строку
        /// </summary>
        private string BytesToHex(byte[] bytes)
        {
            // Two uppercase hex digits per byte, joined with spaces: {1, 171} becomes "01 AB".
            return string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }

        // ============================================================
        // Вспомогательные
        // ============================================================

        /// <summary>
        /// Получает выбранный интервал опроса (мс)
        /// </summary>
        private int GetSelectedInterval()
        {
            // Called from the polling loop, possibly off the UI thread, so it reads the combo
            // through Invoke, which blocks until the UI thread returns the value.
            if (_comboInterval.InvokeRequired)
                return (int)_comboInterval.Invoke(new Func<int>(GetSelectedInterval));

            // Falls back to 1000 ms when nothing is selected or the item is not an IntervalItem.
            if (_comboInterval.SelectedItem is IntervalItem item)
                return item.Milliseconds;

            return 1000;
        }

        /// <summary>
        /// Закрывает соединение мониторинга
        /// </summary>
        private void CleanupConnection()
        {
            // The flag goes false before the teardown, so Stop and the guards on other methods see
            // the session as ended.
            _isMonitoring = false;
            _monitorConnection?.Disconnect();
            _monitorConnection = null;
            // Disposing here is why Stop wraps Cancel in a try block and checks _cts for null.
            _cts?.Dispose();
            _cts = null;
        }

        /// <summary>
        /// Обработчик редактирования имени регистра
        /// </summary>
        private void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Only edits to the name column matter; the other columns are read-only anyway.
            if (e.ColumnIndex != COL_NAME) return;
            // Grid row index and list index are the same, so the bounds check uses the register
            // count.
            if (e.RowIndex < 0 || e.RowIndex >= _registers.Count) return;

            string newName = _grid.Rows[e.RowIndex].Cells[COL_NAME].Value?.ToString();
            // A blank or whitespace name is ignored, and the register keeps its old name even
            // though the cell keeps the edited text.
            if (!string.IsNullOrWhiteSpace(newName))
            {
                _registers[e.RowIndex].Name = newName;
            }
        }
    }

    /// <summary>
    /// Элемент для ComboBox с интервалами
    /// </summary>
    public class IntervalItem
    {
        /// <summary>
        /// The label shown in the combo box and the poll delay in milliseconds that it stands for.
        /// </summary>
        public string DisplayText { get; }
        public int Milliseconds { get; }

        public IntervalItem(string text, int ms)
        {
            DisplayText = text;
            Milliseconds = ms;
        }

        /// <summary>
        /// The combo box displays items through ToString, so this makes it show the label instead
        /// of the type name.
        /// </summary>
        public override string ToString() => DisplayText;
    }
}
