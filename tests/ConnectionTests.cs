/*
 * Checks connecting both through the main window and through ModbusConnection directly, against
 * the device at Device.Ip and Device.Port. It also checks the exact messages produced by refused
 * settings and timeouts. The assertions compare literal status-bar, button and message texts, so
 * rewording any of them in the form or the settings class breaks these tests.
 */
using System;
using RegisTrace_v2.Modbus;
using RegisTrace_v2.Settings;
using Xunit;

namespace Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void WindowConnectsOverTcpAndShowsTheConnectionInfo()
        {
            using (var form = Ui.OpenMainWindow())
            {
                Assert.Empty(Ui.MessagesOf(form.btnConnect.PerformClick));
                Assert.Equal("Подключено: TCP 127.0.0.1:5020", form.lblStatus.Text);
                Assert.Equal("Отключить", form.btnConnect.Text);

                // The second click toggles back, and the status keeps the endpoint with
                // "Отключено".
                form.btnConnect.PerformClick();
                Assert.Equal("Отключено: TCP 127.0.0.1:5020", form.lblStatus.Text);
                Assert.Equal("Подключить", form.btnConnect.Text);
            }
        }

        [Fact]
        public void WindowReportsBadTimeoutsRefusedSettingsAndASilentDevice()
        {
            using (var form = Ui.OpenMainWindow())
            {
                // 99 is one below the 100 ms minimum. The timeout check runs before Connect, so no
                // connection is attempted.
                form.numReadTimeout.Value = 99;
                Assert.Equal(new[] { "Таймаут чтения не может быть меньше 100 мс" }, Ui.MessagesOf(form.btnConnect.PerformClick));
                form.numReadTimeout.Value = 1000;

                // A three-part address fails the format check. The message shown is the connect
                // error prefixed with "Ошибка подключения: ", and the status still names the
                // attempted endpoint.
                form.txtIp.Text = "127.0.1";
                Assert.Equal(new[] { "Ошибка подключения: Неверные настройки TCP: Неверный формат IP-адреса" },
                    Ui.MessagesOf(form.btnConnect.PerformClick));
                Assert.Equal("Отключено: TCP 127.0.1:5020", form.lblStatus.Text);

                // The stand-in holds 10 holding registers, so the test read at 100 is refused.
                form.txtIp.Text = Device.Ip;
                form.numStart.Value = 100;
                // A failing test read only warns; the connection stays open.
                Assert.Equal(new[] { "Устройство не ответило на тестовый запрос." }, Ui.MessagesOf(form.btnConnect.PerformClick));
                Assert.StartsWith("Подключено", form.lblStatus.Text);
            }
        }

        [Fact]
        public void ConnectionTestsTheDeviceAndDisconnects()
        {
            using (var connection = new ModbusConnection())
            {
                Assert.Equal("Не подключено", connection.GetConnectionInfo());
                // Before Connect, TestConnection returns false rather than throwing.
                Assert.False(connection.TestConnection());

                Assert.True(connection.Connect(new ConnectionSettings { TcpIpAddress = Device.Ip, TcpPort = Device.Port }));
                Assert.True(connection.IsConnected);
                // 9 is the last readable address and 10 is one past it.
                Assert.True(connection.TestConnection(9));
                Assert.False(connection.TestConnection(10));

                connection.Disconnect();
                Assert.False(connection.IsConnected);
                Assert.Equal("Отключено: TCP 127.0.0.1:5020", connection.GetConnectionInfo());
            }
        }

        [Fact]
        public void SettingsAreRefusedWithTheirOwnMessages()
        {
            // Each case changes one field of otherwise valid settings, so the message belongs to
            // that field. The cases without a Mode change rely on the default mode being TCP.
            // Slave 0 passes the TCP range of 0 to 247 but is refused by the RTU range of 1 to
            // 247.
            var cases = new (Action<ConnectionSettings> change, string message)[]
            {
                (s => s.TcpIpAddress = " ", "Неверные настройки TCP: IP-адрес не может быть пустым"),
                (s => s.TcpIpAddress = "10.0.0", "Неверные настройки TCP: Неверный формат IP-адреса"),
                (s => s.TcpPort = 0, "Неверные настройки TCP: Порт должен быть в диапазоне 1-65535"),
                (s => s.SlaveId = 248, "Неверные настройки TCP: Slave ID должен быть в диапазоне 0-247"),
                (s => { s.Mode = ModbusMode.RTU; s.RtuComPort = ""; }, "Неверные настройки RTU: COM-порт не может быть пустым"),
                (s => { s.Mode = ModbusMode.RTU; s.RtuBaudRate = 0; }, "Неверные настройки RTU: Скорость передачи должна быть больше 0"),
                (s => { s.Mode = ModbusMode.RTU; s.RtuDataBits = 9; }, "Неверные настройки RTU: Количество бит данных должно быть 5-8"),
                (s => { s.Mode = ModbusMode.RTU; s.SlaveId = 0; }, "Неверные настройки RTU: Slave ID должен быть в диапазоне 1-247"),
            };
            foreach (var (change, message) in cases)
            {
                var settings = new ConnectionSettings { TcpIpAddress = Device.Ip, TcpPort = Device.Port, RtuComPort = Device.RtuPort };
                change(settings);
                using (var connection = new ModbusConnection())
                {
                    // Assert.Throws requires the exact type Exception, so a derived exception type
                    // would fail this check.
                    var ex = Assert.Throws<Exception>(() => connection.Connect(settings));
                    Assert.Equal("Ошибка подключения: " + message, ex.Message);
                    Assert.False(connection.IsConnected);
                }
            }

            // The boundaries checked: a write timeout of 99 and a delay of -1 fail, while 100, 100
            // and 0 pass.
            var timeouts = new ConnectionSettings { WriteTimeout = 99 };
            Assert.False(timeouts.ValidateTimeouts(out string error));
            Assert.Equal("Таймаут записи не может быть меньше 100 мс", error);
            timeouts = new ConnectionSettings { DelayBetweenRequests = -1 };
            Assert.False(timeouts.ValidateTimeouts(out error));
            Assert.Equal("Задержка между запросами не может быть отрицательной", error);
            Assert.True(new ConnectionSettings { ReadTimeout = 100, WriteTimeout = 100, DelayBetweenRequests = 0 }.ValidateTimeouts(out _));
        }
    }
}
