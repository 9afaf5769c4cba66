/*
 * Builds the main window in code: three left-side tabs for scanning, decoding and monitoring, with
 * a status strip below. The connection fields on the Scanner tab feed BuildSettings, which the
 * connect button and the monitor's start and single-read buttons all use. The scanner is bound to
 * the shared _connection, while the monitor receives fresh settings at each start or read. A scan
 * stores its results in _results and hands them to the decoder. The report buttons and the
 * monitor's add button read _results later and fall back to empty or default values before the
 * first scan.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using RegisTrace_v2.Data;
using RegisTrace_v2.Export;
using RegisTrace_v2.Modbus;
using RegisTrace_v2.Monitor;
using RegisTrace_v2.Settings;
using RegisTrace_v2.UI;

namespace RegisTrace_v2
{
    /// <summary>
    /// Главное окно: вкладки Сканер, Декодер и Монитор над одним подключением.
    /// </summary>
    public class Form1 : Form
    {
        #region Компоненты
        /// <summary>
        /// Internal rather than private so the tests can press buttons, set fields and read labels
        /// such as btnConnect and lblStatus directly.
        /// </summary>
        internal TabControl tabMain;
        internal ComboBox cmbMode, cmbComPort, cmbBaud, cmbParity, cmbStopBits, cmbFunction;
        internal TextBox txtIp;
        internal NumericUpDown numPort, numSlave, numDataBits, numReadTimeout, numWriteTimeout, numDelay;
        internal NumericUpDown numStart, numCount;
        internal Button btnConnect, btnScan, btnStop, btnReport;
        internal ProgressBar progressScan;
        internal Label lblProgress;
        internal DataGridView dgvScan, dgvDecoder, dgvMonitor;
        internal ComboBox cmbEndian, cmbInterval;
        internal TextBox txtAddress;
        internal Label lblHex, lblU16, lblI16, lblU32, lblI32, lblF32;
        internal Label[] bitLabels;
        internal Button btnDecoderReport;
        internal ListView lvFrames;
        internal Button btnMonAdd, btnMonStart, btnMonStop, btnMonRead, btnMonDelete, btnMonClear;
        internal ToolStripStatusLabel lblStatus;
        #endregion

        /// <summary>
        /// One connection serves the whole window: the scanner is bound to it at construction, the
        /// connect button opens and closes it, and closing the form disconnects it.
        /// </summary>
        private readonly ModbusConnection _connection = new ModbusConnection();
        private readonly ModbusScanner _scanner;
        private DataGridManager _gridManager;
        private DecoderManager _decoder;
        private MonitorManager _monitor;
        /// <summary>Результаты последнего сканирования (завершённого или остановленного).</summary>
        private ScanResults _results;

        public Form1()
        {
            // Created in the constructor because the field is readonly and the scanner needs the
            // connection instance.
            _scanner = new ModbusScanner(_connection);
            InitializeUI();

            // Each register is added to the grid as the scanner reports it, so rows appear while
            // the scan is still running.
            _scanner.RegisterRead += (s, reg) => _gridManager.AddRow(reg);
            // Progress is posted to the UI thread with BeginInvoke, so the scanner does not wait
            // for the form. PercentComplete is truncated to an int for the bar.
            _scanner.ProgressChanged += (s, p) => BeginInvoke(new Action(() =>
            {
                progressScan.Value = (int)p.PercentComplete;
                lblProgress.Text = p.ToString();
            }));
            // This must follow InitializeUI, because _gridManager is only created in
            // BuildScannerPage and this call uses it at once.
            _gridManager.SetRowClickHandler((s, reg) => lblStatus.Text = reg.ToString());

            // Размер окна уже окончательный, анимация читает его как целевой.
            Load += (s, e) => AnimeFormLoad.Start(this);
        }

        #region Построение формы

        private void InitializeUI()
        {
            Text          = "Modbus — Сканер регистров";
            // 1200 by 760 clears the 700 by 400 minimum below which OnLayout skips layout.
            Size          = new Size(1200, 760);
            StartPosition = FormStartPosition.CenterScreen;
            Font          = new Font("Segoe UI", 9f);

            tabMain = new TabControl
            {
                Dock      = DockStyle.Fill,
                Alignment = TabAlignment.Left,
                Multiline = true,
                SizeMode  = TabSizeMode.Fixed,
                DrawMode  = TabDrawMode.OwnerDrawFixed,
                ItemSize  = new Size(130, 44),
                Font      = new Font("Segoe UI", 10f)
            };
            TabStyleHelper.Apply(tabMain);
            tabMain.TabPages.Add(BuildScannerPage());
            tabMain.TabPages.Add(BuildDecoderPage());
            tabMain.TabPages.Add(BuildMonitorPage());
            // WinForms docks controls from the last added to the first. So the status strip, added
            // after tabMain, takes the bottom edge and the filled tab control gets the rest. The
            // same order puts the side panel, the decoder grid and the monitor bar and frame list
            // ahead of their filled neighbours in the page builders.
            Controls.Add(tabMain);

            // Before any connect the connection info reads "Не подключено", as the tests check.
            lblStatus = new ToolStripStatusLabel(_connection.GetConnectionInfo());
            var status = new StatusStrip();
            status.Items.Add(lblStatus);
            Controls.Add(status);
        }

        private TabPage BuildScannerPage()
        {
            var page = new TabPage("Сканер");

            dgvScan = new DataGridView { Dock = DockStyle.Fill };
            dgvScan.Columns.Add("ColNum", "№");
            dgvScan.Columns.Add("ColReg", "Регистр");
            dgvScan.Columns.Add("ColValue", "Значение");
            dgvScan.Columns.Add("ColState", "Состояние");
            dgvScan.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Created here, before the constructor sets its row-click handler and routes scanner
            // rows to it.
            _gridManager = new DataGridManager(dgvScan);
            var menu = new ContextMenuStrip();
            menu.Items.Add("Копировать", null, (s, e) => _gridManager.CopySelectedToClipboard());
            dgvScan.ContextMenuStrip = menu;
            page.Controls.Add(dgvScan);

            // Fields sit at x 150 and are 134 wide, and buttons end at x 284, so everything fits
            // inside the 300-pixel panel.
            var panel = new Panel { Dock = DockStyle.Left, Width = 300, AutoScroll = true };
            page.Controls.Add(panel);

            var defaults = new ConnectionSettings();
            int y = 8;
            AddSection(panel, "Подключение", ref y);
            cmbMode = AddField(panel, "Режим:", NewList(Enum.GetValues(typeof(ModbusMode)).Cast<object>(), defaults.Mode), ref y);
            txtIp = AddField(panel, "IP-адрес:", new TextBox { Text = defaults.TcpIpAddress }, ref y);
            numPort = AddField(panel, "Порт:", NewNumber(0, 65535, defaults.TcpPort), ref y);
            numSlave = AddField(panel, "Slave ID:", NewNumber(0, 255, defaults.SlaveId), ref y);
            // These are editable combo boxes, unlike the drop-down lists from NewList. A port
            // missing from GetPortNames or an unlisted baud rate can therefore be typed; the baud
            // text is parsed in BuildSettings.
            cmbComPort = AddField(panel, "COM-порт:", new ComboBox { Text = defaults.RtuComPort }, ref y);
            cmbComPort.Items.AddRange(SerialPort.GetPortNames());
            cmbBaud = AddField(panel, "Скорость:", new ComboBox { Text = defaults.RtuBaudRate.ToString() }, ref y);
            cmbBaud.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            cmbParity = AddField(panel, "Чётность:", NewList(Enum.GetValues(typeof(Parity)).Cast<object>(), defaults.RtuParity), ref y);
            // The box allows 0 to 16, but validation in RTU mode accepts only 5 to 8 data bits.
            numDataBits = AddField(panel, "Биты данных:", NewNumber(0, 16, defaults.RtuDataBits), ref y);
            cmbStopBits = AddField(panel, "Стоп-биты:",
                NewList(new object[] { StopBits.One, StopBits.OnePointFive, StopBits.Two }, defaults.RtuStopBits), ref y);
            // These boxes allow 0, but ValidateTimeouts refuses read and write timeouts under 100
            // ms and negative delays before any connection attempt.
            numReadTimeout = AddField(panel, "Таймаут чтения:", NewNumber(0, 60000, defaults.ReadTimeout), ref y);
            numWriteTimeout = AddField(panel, "Таймаут записи:", NewNumber(0, 60000, defaults.WriteTimeout), ref y);
            numDelay = AddField(panel, "Задержка:", NewNumber(0, 60000, defaults.DelayBetweenRequests), ref y);
            // y moves 54 past the 32-pixel button to leave a gap before the next section header.
            btnConnect = AddButton(panel, "Подключить", 8, y, 276);
            y += 54;
            btnConnect.Click += BtnConnect_Click;

            AddSection(panel, "Сканирование", ref y);
            // Order matters: BtnScan_Click turns the selected index into the function code by
            // adding one, so the third entry gives FC03.
            cmbFunction = AddField(panel, "Функция:", NewList(new object[]
            {
                "FC01 Coils", "FC02 Discrete Inputs", "FC03 Holding Registers", "FC04 Input Registers"
            }, "FC03 Holding Registers"), ref y);
            // The start address also serves as the address of the test read made when connecting.
            numStart = AddField(panel, "Начальный адрес:", NewNumber(0, 65535, 0), ref y);
            numCount = AddField(panel, "Количество:", NewNumber(0, 65535, 10), ref y);

            btnScan = AddButton(panel, "СКАН", 8, y, 88);
            btnStop = AddButton(panel, "СТОП", 102, y, 88);
            btnReport = AddButton(panel, "ОТЧЁТ", 196, y, 88);
            y += 38;
            btnScan.Click += BtnScan_Click;
            btnStop.Click += (s, e) => _scanner.StopScanning();
            // Before the first scan _results is null, so the mode, connection and slave arguments
            // are null, and FunctionText and RangeText give empty strings.
            btnReport.Click += (s, e) => ExcelExporter.Export(dgvScan,
                _results?.ConnectionMode, _results?.ConnectionInfo, _results?.SlaveId.ToString(),
                FunctionText(), RangeText());

            progressScan = new ProgressBar { Location = new Point(8, y), Size = new Size(276, 20) };
            panel.Controls.Add(progressScan);
            lblProgress = new Label { Location = new Point(8, y + 24), Size = new Size(276, 20) };
            panel.Controls.Add(lblProgress);

            return page;
        }

        private TabPage BuildDecoderPage()
        {
            var page = new TabPage("Декодер");

            var right = new Panel { Dock = DockStyle.Fill };
            page.Controls.Add(right);
            // Docked left at 420 pixels. Because it is added after the filled right panel, it
            // docks first and the panel takes the remaining width.
            dgvDecoder = new DataGridView { Dock = DockStyle.Left, Width = 420 };
            page.Controls.Add(dgvDecoder);

            int y = 12;
            cmbEndian = AddField(right, "Порядок байт:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, ref y);
            txtAddress = AddField(right, "Адрес:", new TextBox(), ref y);
            y += 8;
            // Labels are created in caption order and then assigned by index, from lblHex at
            // values[0] to lblF32 at values[5]. Reordering the captions changes which field shows
            // which value.
            var values = new Label[6];
            string[] captions = { "HEX", "UInt16", "Int16", "UInt32", "Int32", "Float32" };
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = AddField(right, captions[i] + ":",
                    new Label { Font = new Font("Consolas", 14f, FontStyle.Bold), Height = 28 }, ref y);
            }
            lblHex = values[0]; lblU16 = values[1]; lblI16 = values[2];
            lblU32 = values[3]; lblI32 = values[4]; lblF32 = values[5];

            // Бит 0 — крайний справа, бит 15 — крайний слева.
            y += 12;
            bitLabels = new Label[16];
            for (int i = 0; i < 16; i++)
            {
                // Each bit takes 36 pixels, 34 wide plus a 2-pixel gap. Bit 15 lands at x 12 and
                // bit 0 at x 12 + 15 × 36 = 552.
                bitLabels[i] = new Label { Location = new Point(12 + (15 - i) * 36, y), Size = new Size(34, 34) };
                right.Controls.Add(bitLabels[i]);
            }
            y += 50;

            btnDecoderReport = AddButton(right, "ОТЧЁТ", 12, y, 140);
            // Passes the whole results object, which is still null before the first scan, together
            // with the selected byte order.
            btnDecoderReport.Click += (s, e) => ExcelExporterDecoder.Export(_results,
                cmbEndian.SelectedItem?.ToString(),
                _results?.ConnectionMode, _results?.ConnectionInfo, _results?.SlaveId.ToString(),
                FunctionText(), RangeText());

            _decoder = new DecoderManager(dgvDecoder, cmbEndian, txtAddress,
                lblHex, lblU16, lblI16, lblU32, lblI32, lblF32, bitLabels);
            return page;
        }

        private TabPage BuildMonitorPage()
        {
            var page = new TabPage("Монитор");

            dgvMonitor = new DataGridView { Dock = DockStyle.Fill };
            page.Controls.Add(dgvMonitor);
            lvFrames = new ListView { Dock = DockStyle.Bottom, Height = 260 };
            page.Controls.Add(lvFrames);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(4) };
            page.Controls.Add(bar);
            bar.Controls.Add(new Label { Text = "Интервал:", AutoSize = true, Margin = new Padding(3, 10, 3, 3) });
            cmbInterval = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Margin = new Padding(3, 7, 12, 3) };
            bar.Controls.Add(cmbInterval);
            btnMonAdd = AddBarButton(bar, "ДОБАВИТЬ");
            btnMonStart = AddBarButton(bar, "СТАРТ");
            btnMonStop = AddBarButton(bar, "СТОП");
            btnMonRead = AddBarButton(bar, "ЧТЕНИЕ");
            btnMonDelete = AddBarButton(bar, "УДАЛИТЬ");
            btnMonClear = AddBarButton(bar, "ОЧИСТИТЬ");

            // The monitor gets its grid, frame list and interval box but no connection. Settings
            // are handed to it on each start or single read.
            _monitor = new MonitorManager(dgvMonitor, lvFrames, cmbInterval);

            btnMonAdd.Click += (s, e) =>
            {
                // Without a scan the defaults are FC03 and holding registers. Function codes 1 and
                // 2 are the bit functions, so the third argument is true for coils and discrete
                // inputs; after an FC02 scan, fc is 2 and it is true.
                byte fc = _results?.FunctionCode ?? 3;
                _monitor.LoadFromDecoder(dgvDecoder, _results?.IsInputRegisters ?? false, fc <= 2, fc);
            };
            // Settings are rebuilt from the Scanner fields on every click, so edits there apply to
            // the next start.
            btnMonStart.Click += async (s, e) => await _monitor.StartAsync(BuildSettings());
            btnMonStop.Click += (s, e) => _monitor.Stop();
            btnMonRead.Click += async (s, e) =>
            {
                try
                {
                    // Uses the current grid row, or -1 when no row is current. Any failure is
                    // shown as a warning instead of escaping the async handler.
                    await _monitor.SingleReadAsync(BuildSettings(), dgvMonitor.CurrentRow?.Index ?? -1);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            btnMonDelete.Click += (s, e) => _monitor.DeleteSelectedRow();
            btnMonClear.Click += (s, e) => _monitor.ClearAll();
            return page;
        }

        #endregion

        #region Подключение и сканирование

        /// <summary>Настройки подключения из полей вкладки «Сканер».</summary>
        private ConnectionSettings BuildSettings()
        {
            // SelectedItem is cast straight to its type, so each list needs an entry selected.
            // SlaveId fits a byte because its box stops at 255, though validation caps it lower.
            return new ConnectionSettings
            {
                Mode                 = (ModbusMode)cmbMode.SelectedItem,
                TcpIpAddress         = txtIp.Text.Trim(),
                TcpPort              = (int)numPort.Value,
                SlaveId              = (byte)numSlave.Value,
                RtuComPort           = cmbComPort.Text.Trim(),
                // Нечисловая скорость становится 0 и отклоняется проверкой настроек.
                RtuBaudRate          = int.TryParse(cmbBaud.Text, out int baud) ? baud : 0,
                RtuParity            = (Parity)cmbParity.SelectedItem,
                RtuDataBits          = (int)numDataBits.Value,
                RtuStopBits          = (StopBits)cmbStopBits.SelectedItem,
                ReadTimeout          = (int)numReadTimeout.Value,
                WriteTimeout         = (int)numWriteTimeout.Value,
                DelayBetweenRequests = (int)numDelay.Value
            };
        }

        /// <summary>
        /// Toggles the connection. When connecting, timeouts are checked before Connect is tried; a
        /// refused check returns early and leaves the button and status text unchanged. A failed
        /// Connect shows its message and falls through, so the status then reads as disconnected.
        /// </summary>
        private void BtnConnect_Click(object sender, EventArgs e)
        {
            if (_connection.IsConnected)
            {
                _connection.Disconnect();
            }
            else
            {
                var settings = BuildSettings();
                if (!settings.ValidateTimeouts(out string error))
                {
                    MessageBox.Show(error, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try
                {
                    _connection.Connect(settings);
                    // A failed test read only warns and leaves the connection open. For example, a
                    // start address of 100 on a device holding registers 0 to 9 gives the warning,
                    // while the status still reads connected.
                    if (!_connection.TestConnection((ushort)numStart.Value))
                        MessageBox.Show("Устройство не ответило на тестовый запрос.", "Предупреждение",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // Reached after a disconnect, a successful connect and a failed Connect alike, so the
            // caption and status follow IsConnected in each of these cases.
            btnConnect.Text = _connection.IsConnected ? "Отключить" : "Подключить";
            lblStatus.Text = _connection.GetConnectionInfo();
        }

        private async void BtnScan_Click(object sender, EventArgs e)
        {
            // Maps list position to function code, from index 0 to FC01 through index 3 to FC04.
            // The third argument of ScanAsync is true for FC02 and FC04.
            byte fc = (byte)(cmbFunction.SelectedIndex + 1);
            // Clearing first leaves the grid holding only the rows from this scan as they arrive
            // through RegisterRead.
            _gridManager.Clear();
            progressScan.Value = 0;
            lblProgress.Text = "";

            try
            {
                // Завершённое и остановленное сканирование одинаково передаются декодеру.
                _results = await _scanner.ScanAsync((ushort)numStart.Value, (ushort)numCount.Value,
                    fc == 2 || fc == 4, fc);
                // Reached only when ScanAsync returns; if it throws, _results and the decoder keep
                // the previous scan.
                _decoder.LoadData(_results);
                lblStatus.Text = _results.GetStatisticsSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Сканирование", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// D2 pads the code to two digits, so FunctionCode 3 gives "FC03 " followed by the function
        /// name.
        /// </summary>
        internal string FunctionText() =>
            _results == null ? "" : $"FC{_results.FunctionCode:D2} {_results.GetFunctionName()}";

        /// <summary>
        /// Empty when there is no scan or nothing was read. Otherwise it gives the addresses of the
        /// first and last entries of AllRegisters and the total count, e.g. "0–9 (10)" for ten
        /// registers listed from address 0.
        /// </summary>
        internal string RangeText() =>
            _results == null || _results.TotalCount == 0 ? ""
                : $"{_results.AllRegisters.First().Address}–{_results.AllRegisters.Last().Address} ({_results.TotalCount})";

        /// <summary>
        /// Пока анимация открытия держит окно меньше содержимого, вкладки не перекладываются:
        /// Mono не рисует элементы нулевого и отрицательного размера.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            // A window narrower than 700 or lower than 400 pixels skips layout. Once it grows past
            // both, the base layout runs as usual.
            if (ClientSize.Width >= 700 && ClientSize.Height >= 400)
                base.OnLayout(levent);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Monitor polling and the scan are stopped before the connection is closed, and then
            // normal closing continues.
            _monitor.Stop();
            _scanner.StopScanning();
            _connection.Disconnect();
            base.OnFormClosing(e);
        }

        #endregion

        #region Helpers

        private static void AddSection(Control parent, string text, ref int y)
        {
            parent.Controls.Add(new Label
            {
                Text     = text,
                Font     = new Font("Segoe UI", 10f, FontStyle.Bold),
                Location = new Point(8, y),
                Size     = new Size(276, 22)
            });
            y += 26;
        }

        /// <summary>Подпись слева и поле справа на одной строке.</summary>
        private static T AddField<T>(Control parent, string caption, T field, ref int y) where T : Control
        {
            parent.Controls.Add(new Label { Text = caption, Location = new Point(8, y + 3), Size = new Size(140, 20) });
            field.Location = new Point(150, y);
            field.Width = 134;
            parent.Controls.Add(field);
            // Row height is the field's height but at least 24, plus a 6-pixel gap, so a 28-pixel
            // decoder value label moves y by 34.
            y += Math.Max(field.Height, 24) + 6;
            return field;
        }

        private static ComboBox NewList(System.Collections.Generic.IEnumerable<object> items, object selected)
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(items.ToArray());
            // Items are matched by Equals, so a boxed enum default selects its entry. A value
            // absent from the list leaves the new box with nothing selected.
            combo.SelectedItem = selected;
            return combo;
        }

        /// <summary>
        /// Object initializer assignments run in order, so Maximum is raised before Value is set.
        /// Otherwise a default such as port 5020, above the control's standard maximum of 100,
        /// would throw ArgumentOutOfRangeException.
        /// </summary>
        private static NumericUpDown NewNumber(int min, int max, int value) =>
            new NumericUpDown { Minimum = min, Maximum = max, Value = value };

        private static Button AddButton(Control parent, string text, int x, int y, int width)
        {
            var btn = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 32) };
            parent.Controls.Add(btn);
            return btn;
        }

        private static Button AddBarButton(Control bar, string text)
        {
            var btn = new Button { Text = text, AutoSize = true, Height = 30 };
            bar.Controls.Add(btn);
            return btn;
        }

        #endregion
    }
}
