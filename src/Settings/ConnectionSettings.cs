/*
 * Holds the Modbus connection parameters for both TCP and RTU modes, with defaults set in the
 * constructor. Mode decides which group applies: GetConnectionString and ToString format only the
 * TCP or only the RTU fields, and validation is split the same way, with ValidateTimeouts covering
 * both. Each validator stops at the first failing check and returns false with one message,
 * otherwise true with an empty message. Clone builds a new instance holding the same values.
 */
using System.IO.Ports;

namespace RegisTrace_v2.Settings
{
    /// <summary>
    /// Хранит все настройки подключения Modbus
    /// </summary>
    public class ConnectionSettings
    {
        // ---------------------------------------------------------------
        // ОБЩИЕ
        // ---------------------------------------------------------------
        public ModbusMode Mode { get; set; }
        /// <summary>
        /// This is the Modbus unit address, and its allowed range depends on the mode: 0-247 passes
        /// the TCP check, while the RTU check needs 1-247.
        /// </summary>
        public byte SlaveId { get; set; }

        // ---------------------------------------------------------------
        // TCP/IP ПАРАМЕТРЫ
        // ---------------------------------------------------------------
        public string TcpIpAddress { get; set; }
        public int TcpPort { get; set; }

        // ---------------------------------------------------------------
        // RTU ПАРАМЕТРЫ
        // ---------------------------------------------------------------
        public string RtuComPort { get; set; }
        public int RtuBaudRate { get; set; }
        public Parity RtuParity { get; set; }
        /// <summary>
        /// ValidateRtuSettings only accepts 5-8 here; parity and stop bits are enum values and are
        /// not validated.
        /// </summary>
        public int RtuDataBits { get; set; }
        public StopBits RtuStopBits { get; set; }

        // ---------------------------------------------------------------
        // ТАЙМАУТЫ
        // ---------------------------------------------------------------
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        /// <summary>
        /// Zero is allowed, and ValidateTimeouts rejects only negative values.
        /// </summary>
        public int DelayBetweenRequests { get; set; }

        // ---------------------------------------------------------------
        // КОНСТРУКТОР
        // ---------------------------------------------------------------
        public ConnectionSettings()
        {
            // Значения по умолчанию
            Mode = ModbusMode.TCP;
            SlaveId = 1;

            TcpIpAddress = "192.168.1.10";
            // 502 is the standard Modbus TCP port.
            TcpPort = 502;

            RtuComPort = "COM1";
            RtuBaudRate = 9600;
            RtuParity = Parity.None;
            RtuDataBits = 8;
            RtuStopBits = StopBits.One;

            // Timeouts of 1000 ms pass ValidateTimeouts, whose minimum is 100.
            ReadTimeout = 1000;
            WriteTimeout = 1000;
            DelayBetweenRequests = 20;
        }

        // ---------------------------------------------------------------
        // ВАЛИДАЦИЯ
        // ---------------------------------------------------------------

        /// <summary>
        /// Проверить корректность TCP/IP параметров
        /// </summary>
        public bool ValidateTcpSettings(out string errorMessage)
        {
            // The message is reset first so a successful run returns an empty message instead of
            // an unset out parameter; each failed check returns at once, so only the first problem
            // is reported.
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(TcpIpAddress))
            {
                errorMessage = "IP-адрес не может быть пустым";
                return false;
            }

            // Простая проверка IP-адреса
            var octets = TcpIpAddress.Split('.');
            if (octets.Length != 4)
            {
                errorMessage = "Неверный формат IP-адреса";
                return false;
            }

            // Port 0 is rejected, and the upper bound is the 16-bit port maximum.
            if (TcpPort < 1 || TcpPort > 65535)
            {
                errorMessage = "Порт должен быть в диапазоне 1-65535";
                return false;
            }

            // TCP accepts 0 here, unlike the RTU check below.
            if (SlaveId < 0 || SlaveId > 247)
            {
                errorMessage = "Slave ID должен быть в диапазоне 0-247";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Проверить корректность RTU параметров
        /// </summary>
        public bool ValidateRtuSettings(out string errorMessage)
        {
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(RtuComPort))
            {
                errorMessage = "COM-порт не может быть пустым";
                return false;
            }

            // Any positive rate passes; the value is not matched against a list of standard rates.
            if (RtuBaudRate <= 0)
            {
                errorMessage = "Скорость передачи должна быть больше 0";
                return false;
            }

            if (RtuDataBits < 5 || RtuDataBits > 8)
            {
                errorMessage = "Количество бит данных должно быть 5-8";
                return false;
            }

            // RTU requires 1-247, so the default SlaveId of 1 passes but 0 is rejected.
            if (SlaveId < 1 || SlaveId > 247)
            {
                errorMessage = "Slave ID должен быть в диапазоне 1-247";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Проверить корректность таймаутов
        /// </summary>
        public bool ValidateTimeouts(out string errorMessage)
        {
            errorMessage = string.Empty;

            // Both timeouts must be at least 100, so 99 fails and 100 passes.
            if (ReadTimeout < 100)
            {
                errorMessage = "Таймаут чтения не может быть меньше 100 мс";
                return false;
            }

            if (WriteTimeout < 100)
            {
                errorMessage = "Таймаут записи не может быть меньше 100 мс";
                return false;
            }

            if (DelayBetweenRequests < 0)
            {
                errorMessage = "Задержка между запросами не может быть отрицательной";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Получить строку подключения для отображения
        /// </summary>
        public string GetConnectionString()
        {
            if (Mode == ModbusMode.TCP)
            {
                return $"TCP {TcpIpAddress}:{TcpPort}";
            }
            else
            {
                return $"RTU {RtuComPort} {RtuBaudRate}";
            }
        }

        /// <summary>
        /// Создать копию настроек
        /// </summary>
        public ConnectionSettings Clone()
        {
            // All twelve properties are copied one by one, so a property added to the class must
            // also be added here.
            return new ConnectionSettings
            {
                Mode = Mode,
                SlaveId = SlaveId,
                TcpIpAddress = TcpIpAddress,
                TcpPort = TcpPort,
                RtuComPort = RtuComPort,
                RtuBaudRate = RtuBaudRate,
                RtuParity = RtuParity,
                RtuDataBits = RtuDataBits,
                RtuStopBits = RtuStopBits,
                ReadTimeout = ReadTimeout,
                WriteTimeout = WriteTimeout,
                DelayBetweenRequests = DelayBetweenRequests
            };
        }

        public override string ToString()
        {
            if (Mode == ModbusMode.TCP)
            {
                return $"TCP: {TcpIpAddress}:{TcpPort}, Slave: {SlaveId}, " +
                       $"ReadTimeout: {ReadTimeout}ms, WriteTimeout: {WriteTimeout}ms";
            }
            else
            {
                // With the defaults in RTU mode this gives "RTU: COM1 9600 None-8-One, Slave: 1,
                // ReadTimeout: 1000ms"; the TCP form also lists WriteTimeout.
                return $"RTU: {RtuComPort} {RtuBaudRate} {RtuParity}-{RtuDataBits}-{RtuStopBits}, " +
                       $"Slave: {SlaveId}, ReadTimeout: {ReadTimeout}ms";
            }
        }
    }
}
