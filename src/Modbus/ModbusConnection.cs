/*
 * Holds one Modbus master over either a TCP client or a serial port, chosen by
 * ConnectionSettings.Mode. Connect first tears down any existing link, then validates the
 * settings, opens the transport, wraps it in a master and copies the timeouts onto that master's
 * transport. If any step fails, the partial objects are released and the error is rethrown
 * wrapped. IsConnected, TestConnection and GetConnectionInfo read this state, other classes issue
 * reads through Master, and Disconnect or Dispose release everything.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using Modbus.Device;
using RegisTrace_v2.Settings;

namespace RegisTrace_v2.Modbus
{
    /// <summary>
    /// Управление подключением к устройству Modbus.
    /// Поддерживает TCP/IP и RTU (Serial).
    /// </summary>
    public class ModbusConnection : IDisposable
    {
        private IModbusMaster _master;
        private TcpClient _tcpClient;
        private SerialPort _serialPort;
        /// <summary>
        /// The settings are kept after Disconnect, so GetConnectionInfo can still describe the last
        /// target.
        /// </summary>
        private ConnectionSettings _settings;

        public bool IsConnected
        {
            get
            {
                // Checking _master first also covers the state before the first Connect, when
                // _settings is still null and would otherwise be dereferenced below.
                if (_master == null)
                    return false;

                if (_settings.Mode == ModbusMode.TCP)
                {
                    return _tcpClient != null && _tcpClient.Connected;
                }
                else
                {
                    return _serialPort != null && _serialPort.IsOpen;
                }
            }
        }

        public IModbusMaster Master => _master;
        public ConnectionSettings Settings => _settings;

        public ModbusConnection()
        {
            _master = null;
            _tcpClient = null;
            _serialPort = null;
            _settings = null;
        }

        /// <summary>
        /// Подключиться к устройству
        /// </summary>
        public bool Connect(ConnectionSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            // Reconnecting tears down any link still held, whatever its mode or state, so only one
            // transport is held at a time.
            if (_master != null)
            {
                Disconnect();
            }

            try
            {
                if (_settings.Mode == ModbusMode.TCP)
                {
                    return ConnectTcp();
                }
                else
                {
                    return ConnectRtu();
                }
            }
            catch (Exception ex)
            {
                // Validation errors also land here, because they are thrown inside the try.
                // Disconnect releases half-built objects, such as a TcpClient whose Connect
                // failed, and the original exception is kept as InnerException.
                Disconnect();
                throw new Exception($"Ошибка подключения: {ex.Message}", ex);
            }
        }

        private bool ConnectTcp()
        {
            if (!_settings.ValidateTcpSettings(out string error))
            {
                throw new Exception($"Неверные настройки TCP: {error}");
            }

            _tcpClient = new TcpClient();
            _tcpClient.ReceiveTimeout = _settings.ReadTimeout;
            _tcpClient.SendTimeout = _settings.WriteTimeout;

            // TcpClient.Connect blocks until the socket is connected or throws, so the master is
            // only created over an open socket.
            _tcpClient.Connect(_settings.TcpIpAddress, _settings.TcpPort);
            _master = ModbusIpMaster.CreateIp(_tcpClient);
            
            // The timeouts are also set on the master's transport, so library-level reads and
            // writes use the same limits as the socket.
            _master.Transport.ReadTimeout = _settings.ReadTimeout;
            _master.Transport.WriteTimeout = _settings.WriteTimeout;

            return true;
        }

        private bool ConnectRtu()
        {
            if (!_settings.ValidateRtuSettings(out string error))
            {
                throw new Exception($"Неверные настройки RTU: {error}");
            }

            _serialPort = new SerialPort
            {
                PortName = _settings.RtuComPort,
                BaudRate = _settings.RtuBaudRate,
                DataBits = _settings.RtuDataBits,
                Parity = _settings.RtuParity,
                StopBits = _settings.RtuStopBits,
                ReadTimeout = _settings.ReadTimeout,
                WriteTimeout = _settings.WriteTimeout
            };

            // Open throws if the port is missing or busy, which sends control to Connect's catch
            // block before any master exists.
            _serialPort.Open();
            _master = ModbusSerialMaster.CreateRtu(_serialPort);
            
            _master.Transport.ReadTimeout = _settings.ReadTimeout;
            _master.Transport.WriteTimeout = _settings.WriteTimeout;

            return true;
        }

        /// <summary>
        /// Отключиться от устройства
        /// </summary>
        public void Disconnect()
        {
            // Releases the master, then the TCP client, then the serial port, nulling each field.
            // Any exception is swallowed, so Connect and Dispose can call this without checking
            // the current state.
            try
            {
                if (_master != null)
                {
                    (_master as IDisposable)?.Dispose();
                    _master = null;
                }

                if (_tcpClient != null)
                {
                    _tcpClient.Close();
                    _tcpClient.Dispose();
                    _tcpClient = null;
                }

                if (_serialPort != null)
                {
                    if (_serialPort.IsOpen)
                    {
                        _serialPort.Close();
                    }
                    _serialPort.Dispose();
                    _serialPort = null;
                }
            }
            catch
            {
                // Игнорируем ошибки при отключении
            }
        }

        /// <summary>
        /// Проверить подключение
        /// </summary>
        public bool TestConnection(ushort testAddress = 0)
        {
            // Reads one holding register at testAddress from the configured slave. Any exception
            // returns false, including a device reply rejecting that address while the link itself
            // is up.
            if (!IsConnected)
                return false;

            try
            {
                var result = _master.ReadHoldingRegisters(_settings.SlaveId, testAddress, 1);
                return result != null && result.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Получить текст статуса подключения
        /// </summary>
        public string GetConnectionInfo()
        {
            // Null settings only occur before the first Connect.
            if (_settings == null)
                return "Не подключено";

            string status = IsConnected ? "Подключено" : "Отключено";
            return $"{status}: {_settings.GetConnectionString()}";
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
