using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using RegisTrace_v2.Data;
using RegisTrace_v2.Modbus;
using RegisTrace_v2.Settings;
using Xunit;

namespace Tests
{
    public class ScannerTests
    {
        private static ModbusConnection Connect(ConnectionSettings settings = null)
        {
            var connection = new ModbusConnection();
            // Only the address and port are set, so every other setting keeps its
            // ConnectionSettings default.
            connection.Connect(settings ?? new ConnectionSettings { TcpIpAddress = Device.Ip, TcpPort = Device.Port, DelayBetweenRequests = 0 });
            return connection;
        }

        /// <summary>
        /// A register that failed has no value, so it shows up here as null.
        /// </summary>
        private static ushort?[] Values(ScanResults results) => results.AllRegisters.Select(r => r.Value).ToArray();

        [Fact]
        public async Task ScansEachFunctionOverTcp()
        {
            using (var connection = Connect())
            {
                var scanner = new ModbusScanner(connection);
                var expected = new[] { Device.Coils, Device.Inputs, Device.Holding, Device.InputRegisters };
                for (byte fc = 1; fc <= 4; fc++)
                {
                    // The third argument is true exactly for FC02 and FC04, the two functions that
                    // read input-only data.
                    var results = await scanner.ScanAsync(0, 10, fc == 2 || fc == 4, fc);
                    Assert.Equal(expected[fc - 1].Select(v => (ushort?)v), Values(results));
                    Assert.Equal(fc, results.FunctionCode);
                    // Only FC01 and FC02 return bits, so only their entries are marked as coils.
                    Assert.All(results.AllRegisters, r => Assert.Equal(fc <= 2, r.IsCoil));
                }
            }
        }

        [Fact]
        public async Task AddressesPastTheDeviceBecomeErrorEntries()
        {
            using (var connection = Connect())
            {
                // With no function code given, the values 20 and 30 match holding registers 8 and
                // 9, which is the FC03 data.
                var results = await new ModbusScanner(connection).ScanAsync(8, 4);
                Assert.Equal(new ushort?[] { 20, 30, null, null }, Values(results));
                // Modbus exception code 2 is the illegal data address reply; the scanner stores
                // the slave's message as it arrives.
                Assert.Equal("Slave: Function code: 3, exception code: 2", results.AllRegisters[2].ErrorMessage);
                Assert.Equal("XXX", results.AllRegisters[3].GetValueString());
                // Two reads out of four gives 50.0%.
                Assert.Equal("Успешно: 2/4 (50.0%), Ошибок: 2", results.GetStatisticsSummary());
            }
        }

        [Fact]
        public async Task ASilentDeviceGivesTimeoutEntries()
        {
            // Port 0 lets the OS pick a free port. The listener never accepts the connection, so
            // requests sent to it get no reply.
            var silent = new TcpListener(System.Net.IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                int port = ((System.Net.IPEndPoint)silent.LocalEndpoint).Port;
                // A 200 ms read timeout keeps the wait for the silent device short.
                using (var connection = Connect(new ConnectionSettings { TcpIpAddress = Device.Ip, TcpPort = port, ReadTimeout = 200 }))
                {
                    var results = await new ModbusScanner(connection).ScanAsync(0, 1);
                    Assert.Equal("Timeout", results.AllRegisters.Single().ErrorMessage);
                }
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public async Task ScannerKeepsItsArgumentChecks()
        {
            var idle = new ModbusScanner(new ModbusConnection());
            // With a connection that was never opened, the scan throws before any argument is
            // checked.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => idle.ScanAsync(0, 1));
            Assert.Equal("Нет подключения к устройству", ex.Message);

            using (var connection = Connect())
            {
                var scanner = new ModbusScanner(connection);
                var zero = await Assert.ThrowsAsync<ArgumentException>(() => scanner.ScanAsync(0, 0));
                Assert.StartsWith("Количество регистров должно быть больше 0", zero.Message);
                // A count of 5001 is refused, just as zero is.
                await Assert.ThrowsAsync<ArgumentException>(() => scanner.ScanAsync(0, 5001));
                // Starting at 65535 with two registers would reach 65536, past the last Modbus
                // address.
                var range = await Assert.ThrowsAsync<ArgumentException>(() => scanner.ScanAsync(65535, 2));
                Assert.Equal("Диапазон адресов выходит за пределы 0-65535", range.Message);
                // A single register at 65535 ends exactly on the limit, so it is accepted and
                // yields one entry even though the device has nothing there.
                Assert.Single((await scanner.ScanAsync(65535, 1)).AllRegisters);
            }
        }

        [Fact]
        public async Task StopMidScanReturnsThePartialResults()
        {
            using (var connection = Connect(new ConnectionSettings { TcpIpAddress = Device.Ip, TcpPort = Device.Port, DelayBetweenRequests = 300 }))
            {
                var scanner = new ModbusScanner(connection);
                // RegisterRead fires after each register; stopping at address 1 during the 300 ms
                // gap before the next request leaves only addresses 0 and 1.
                scanner.RegisterRead += (s, r) => { if (r.Address == 1) scanner.StopScanning(); };
                var results = await scanner.ScanAsync(0, 10);
                Assert.Equal(new ushort?[] { 16256, 0 }, Values(results));
                // After a stop the scanner reports itself idle, and the scan still returns what it
                // had read.
                Assert.False(scanner.IsScanning);
            }
        }

        [Fact]
        public async Task ScansOverRtu()
        {
            var settings = new ConnectionSettings { Mode = ModbusMode.RTU, RtuComPort = Device.RtuPort, DelayBetweenRequests = 0 };
            using (var connection = Connect(settings))
            {
                // The info string includes the mode, the port and the baud rate.
                Assert.Equal("Подключено: RTU /tmp/modbus-rtu0 9600", connection.GetConnectionInfo());
                // Eleven FC04 reads against a device with ten input registers: the last one fails
                // with a slave exception.
                var results = await new ModbusScanner(connection).ScanAsync(0, 11, true, 4);
                Assert.Equal(Device.InputRegisters.Select(v => (ushort?)v).Concat(new ushort?[] { null }), Values(results));
                Assert.StartsWith("Slave: ", results.AllRegisters[10].ErrorMessage);
            }
        }
    }
}
