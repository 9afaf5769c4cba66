/*
 * Reads a range of Modbus addresses one at a time through ModbusConnection.Master and adds each
 * result to ScanResults. RegisterRead and ProgressChanged fire for every address, and
 * ScanCompleted fires after a full run. ScanAsync validates its inputs, creates the cancellation
 * source and runs ScanLoopAsync. StopScanning cancels that source, and a cancelled scan returns
 * its partial results without raising ScanCompleted. Each read runs through Task.Run, and read
 * errors become RegisterData entries carrying text, so a failing address does not end the scan.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RegisTrace_v2.Data;

namespace RegisTrace_v2.Modbus
{
    /// <summary>
    /// Сканер Modbus-регистров (HR/IR) и битов (DO/DI).
    /// </summary>
    public class ModbusScanner
    {
        private readonly ModbusConnection _connection;
        /// <summary>
        /// This flag is set only for the duration of a ScanAsync call, and it makes a second call
        /// during that time throw.
        /// </summary>
        private bool _isScanning;
        private CancellationTokenSource _cancellationTokenSource;

        public event EventHandler<RegisterData> RegisterRead;
        public event EventHandler<ScanProgressEventArgs> ProgressChanged;
        public event EventHandler<ScanResults> ScanCompleted;

        public bool IsScanning => _isScanning;

        public ModbusScanner(ModbusConnection connection)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _isScanning = false;
            _cancellationTokenSource = null;
        }

        /// <summary>
        /// Асинхронное сканирование диапазона
        /// </summary>
        public async Task<ScanResults> ScanAsync(ushort startAddress, ushort count, bool isInputRegisters = false, byte functionCode = 0)
        {
            if (_isScanning)
            {
                throw new InvalidOperationException("Сканирование уже выполняется");
            }

            if (!_connection.IsConnected)
            {
                throw new InvalidOperationException("Нет подключения к устройству");
            }

            if (count == 0)
            {
                throw new ArgumentException("Количество регистров должно быть больше 0", nameof(count));
            }

            // Any count above 5000 is rejected.
            if (count > 5000)
            {
                throw new ArgumentException("Количество регистров не может быть больше 50000", nameof(count));
            }

            // The sum is done in int to avoid ushort wrap-around. Start 65000 with count 1000
            // gives 66000 and is rejected, while start 65535 with count 1 gives 65536 and passes,
            // with its last address 65535.
            if ((int)startAddress + count > 65536)
            {
                throw new ArgumentException("Диапазон адресов выходит за пределы 0-65535");
            }

            _cancellationTokenSource = new CancellationTokenSource();
            // A function code of 0 means choose from the flag: 4 for input registers, 3 for
            // holding registers. An explicit 1 or 2 selects bit reads instead.
            if (functionCode == 0) functionCode = isInputRegisters ? (byte)4 : (byte)3;

            // The connection metadata is captured from the settings once, at scan start.
            var results = new ScanResults
            {
                ScanStartTime = DateTime.Now,
                ConnectionMode = _connection.Settings.Mode.ToString(),
                ConnectionInfo = _connection.Settings.GetConnectionString(),
                SlaveId = _connection.Settings.SlaveId,
                IsInputRegisters = isInputRegisters,
                FunctionCode = functionCode
            };

            _isScanning = true;

            try
            {
                // ScanCompleted is raised only when the loop finishes without cancellation. Any
                // other exception propagates after the finally block resets the state.
                await ScanLoopAsync(startAddress, count, functionCode, results, _cancellationTokenSource.Token);
                results.ScanEndTime = DateTime.Now;
                ScanCompleted?.Invoke(this, results);
                return results;
            }
            catch (OperationCanceledException)
            {
                // On cancellation, the caller gets the registers read so far, stamped with the
                // time the scan stopped.
                results.ScanEndTime = DateTime.Now;
                return results;
            }
            finally
            {
                // Clearing the flag and the source allows a new scan to start and turns
                // StopScanning into a no-op.
                _isScanning = false;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private async Task ScanLoopAsync(ushort startAddress, ushort count, byte functionCode,
            ScanResults results, CancellationToken token)
        {
            // The slave ID and delay are read once, so changing the settings mid-scan does not
            // affect this run.
            byte slaveId = _connection.Settings.SlaveId;
            int delayMs = _connection.Settings.DelayBetweenRequests;

            for (int i = 0; i < count; i++)
            {
                // Cancellation is checked before each read, so a read already in progress
                // completes and is recorded first.
                token.ThrowIfCancellationRequested();

                // This cannot wrap, because ScanAsync has already checked that startAddress +
                // count is at most 65536.
                ushort currentAddress = (ushort)(startAddress + i);

                RegisterData registerData = await ReadSingleAddressAsync(
                    slaveId,
                    currentAddress,
                    functionCode);

                results.AddRegister(registerData);
                RegisterRead?.Invoke(this, registerData);

                // Прогресс
                int currentIndex = i + 1;
                // For example, with count 200 and i = 49, currentIndex is 50 and the percentage is
                // 25.0.
                double percent = (double)currentIndex / count * 100.0;
                ProgressChanged?.Invoke(this, new ScanProgressEventArgs
                {
                    CurrentIndex = currentIndex,
                    TotalCount = count,
                    CurrentAddress = currentAddress,
                    PercentComplete = percent
                });

                // Задержка
                if (delayMs > 0)
                {
                    // Passing the token lets cancellation interrupt the pause. Task.Delay then
                    // throws an OperationCanceledException, which ScanAsync catches.
                    await Task.Delay(delayMs, token);
                }
            }
        }

        /// <summary>
        /// Async чтение одного адреса
        /// </summary>
        private async Task<RegisterData> ReadSingleAddressAsync(byte slaveId, ushort address, byte functionCode)
        {
            // The blocking library calls run on the thread pool, so the caller's thread is not
            // held during each request.
            return await Task.Run(() =>
            {
                // isInput is computed outside the try so that the catch blocks can also use it:
                // true for discrete inputs (2) and input registers (4).
                bool isInput = (functionCode == 2 || functionCode == 4);
                try
                {
                    // Codes 1 and 2 read a single bit, stored as 0 or 1. Every other code takes
                    // the register branch, where anything except 4 reads a holding register.
                    bool isBit = (functionCode == 1 || functionCode == 2);

                    if (isBit)
                    {
                        bool[] bits = functionCode == 1
                            ? _connection.Master.ReadCoils(slaveId, address, 1)
                            : _connection.Master.ReadInputs(slaveId, address, 1);

                        if (bits == null || bits.Length == 0)
                            return new RegisterData(address, "Нет данных", isInput, true);

                        ushort bitVal = (ushort)(bits[0] ? 1 : 0);
                        return new RegisterData(address, bitVal, isInput, true);
                    }
                    else
                    {
                        ushort[] values = isInput
                            ? _connection.Master.ReadInputRegisters(slaveId, address, 1)
                            : _connection.Master.ReadHoldingRegisters(slaveId, address, 1);

                        if (values == null || values.Length == 0)
                            return new RegisterData(address, "Нет данных", isInput, false);

                        return new RegisterData(address, values[0], isInput, false);
                    }
                }
                catch (TimeoutException)
                {
                    // Each failure becomes a RegisterData carrying text instead of a value. Its
                    // last argument marks a bit read for codes up to 2, and the more specific
                    // catches come before the general Exception.
                    return new RegisterData(address, "Timeout", isInput, functionCode <= 2);
                }
                catch (System.IO.IOException ioEx)
                {
                    return new RegisterData(address, $"IO ошибка: {ioEx.Message}", isInput, functionCode <= 2);
                }
                catch (global::Modbus.SlaveException slaveEx)
                {
                    return new RegisterData(address, $"Slave: {slaveEx.Message}", isInput, functionCode <= 2);
                }
                catch (Exception ex)
                {
                    return new RegisterData(address, $"Ошибка: {ex.Message}", isInput, functionCode <= 2);
                }
            });
        }

        public void StopScanning()
        {
            // Nothing happens when no scan is running, and exceptions from Cancel are swallowed.
            if (_isScanning && _cancellationTokenSource != null)
            {
                try
                {
                    _cancellationTokenSource.Cancel();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Аргументы события прогресса сканирования
    /// </summary>
    public class ScanProgressEventArgs : EventArgs
    {
        public int CurrentIndex { get; set; }
        public int TotalCount { get; set; }
        public ushort CurrentAddress { get; set; }
        public double PercentComplete { get; set; }
        
        public override string ToString()
        {
            // For example, this gives "50/200 (25.0%)", with the decimal separator following the
            // current culture.
            return $"{CurrentIndex}/{TotalCount} ({PercentComplete:F1}%)";
        }
    }
}
