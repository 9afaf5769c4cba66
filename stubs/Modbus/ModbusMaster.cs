// Stand-in for the NModbus4 library (namespaces Modbus and Modbus.Device), which NuGet does not
// serve here. Only the members this program calls: reads of coils, discrete inputs, holding and
// input registers, as real Modbus TCP (MBAP) and Modbus RTU (CRC-16) frames.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace Modbus
{
    /// <summary>The device answered with an exception response (function code + 0x80).</summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte exceptionCode)
            : base($"Function code: {functionCode}, exception code: {exceptionCode}")
        {
        }
    }
}

namespace Modbus.Device
{
    public interface IModbusMaster
    {
        ModbusTransport Transport { get; }
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    }

    /// <summary>Sends one request PDU and returns the reply PDU (function code first).</summary>
    public abstract class ModbusTransport
    {
        /// <summary>Milliseconds; no answer within it ends in a TimeoutException.</summary>
        public abstract int ReadTimeout { get; set; }
        public abstract int WriteTimeout { get; set; }

        /// <summary>
        /// Each request is sent once, and any timeout or IO error reaches the caller at once. In
        /// NModbus4 the transport repeats a failed request, three retries by default, before
        /// throwing.
        /// </summary>
        internal abstract byte[] Exchange(byte slaveAddress, byte[] pdu);
    }

    public class ModbusMaster : IModbusMaster
    {
        public ModbusTransport Transport { get; }

        protected ModbusMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadBits(1, slaveAddress, startAddress, numberOfPoints);

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadBits(2, slaveAddress, startAddress, numberOfPoints);

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadWords(3, slaveAddress, startAddress, numberOfPoints);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadWords(4, slaveAddress, startAddress, numberOfPoints);

        private bool[] ReadBits(byte function, byte slave, ushort start, ushort count)
        {
            byte[] data = Read(function, slave, start, count, (count + 7) / 8);
            var bits = new bool[count];
            for (int i = 0; i < count; i++)
                bits[i] = (data[i / 8] >> (i % 8) & 1) == 1;
            return bits;
        }

        private ushort[] ReadWords(byte function, byte slave, ushort start, ushort count)
        {
            byte[] data = Read(function, slave, start, count, count * 2);
            var words = new ushort[count];
            for (int i = 0; i < count; i++)
                words[i] = (ushort)(data[2 * i] << 8 | data[2 * i + 1]);
            return words;
        }

        /// <summary>Returns the data bytes of the reply, after its function code and byte count.</summary>
        private byte[] Read(byte function, byte slave, ushort start, ushort count, int byteCount)
        {
            byte[] reply = Transport.Exchange(slave, new[]
            {
                function, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count
            });
            if (reply.Length == 2 && reply[0] == (function | 0x80))
                throw new SlaveException(function, reply[1]);
            if (reply.Length != byteCount + 2 || reply[0] != function || reply[1] != byteCount)
                throw new IOException($"Unexpected reply to function {function}: {BitConverter.ToString(reply)}");
            var data = new byte[byteCount];
            Array.Copy(reply, 2, data, 0, byteCount);
            return data;
        }

        internal static void ReadExactly(Func<byte[], int, int, int> read, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = read(buffer, offset, count);
                if (n <= 0)
                    throw new IOException("Connection closed by the device");
                offset += n;
                count -= n;
            }
        }
    }

    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(TcpClient client) : base(new TcpTransport(client.GetStream()))
        {
        }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient) => new ModbusIpMaster(tcpClient);

        private class TcpTransport : ModbusTransport
        {
            private readonly NetworkStream _stream;
            private ushort _transactionId;

            public TcpTransport(NetworkStream stream)
            {
                _stream = stream;
            }

            public override int ReadTimeout { get => _stream.ReadTimeout; set => _stream.ReadTimeout = value; }
            public override int WriteTimeout { get => _stream.WriteTimeout; set => _stream.WriteTimeout = value; }

            internal override byte[] Exchange(byte slaveAddress, byte[] pdu)
            {
                ushort id = ++_transactionId;
                var frame = new byte[7 + pdu.Length];
                frame[0] = (byte)(id >> 8);
                frame[1] = (byte)id;
                frame[4] = (byte)((pdu.Length + 1) >> 8);
                frame[5] = (byte)(pdu.Length + 1);
                frame[6] = slaveAddress;
                pdu.CopyTo(frame, 7);

                try
                {
                    _stream.Write(frame, 0, frame.Length);
                    var header = new byte[7];
                    ReadExactly(_stream.Read, header, 0, 7);
                    int length = header[4] << 8 | header[5];
                    if ((header[0] << 8 | header[1]) != id || header[2] != 0 || header[3] != 0 || length < 2)
                        throw new IOException($"Unexpected MBAP header: {BitConverter.ToString(header)}");
                    var reply = new byte[length - 1];
                    ReadExactly(_stream.Read, reply, 0, reply.Length);
                    return reply;
                }
                catch (IOException ex) when (ex.InnerException is SocketException se &&
                                             (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock))
                {
                    throw new TimeoutException("The device did not answer in time", ex);
                }
            }
        }
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(SerialPort port) : base(new RtuTransport(port))
        {
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort) => new ModbusSerialMaster(serialPort);

        private class RtuTransport : ModbusTransport
        {
            private readonly SerialPort _port;

            public RtuTransport(SerialPort port)
            {
                _port = port;
            }

            public override int ReadTimeout { get => _port.ReadTimeout; set => _port.ReadTimeout = value; }
            public override int WriteTimeout { get => _port.WriteTimeout; set => _port.WriteTimeout = value; }

            internal override byte[] Exchange(byte slaveAddress, byte[] pdu)
            {
                var frame = new byte[pdu.Length + 3];
                frame[0] = slaveAddress;
                pdu.CopyTo(frame, 1);
                AppendCrc(frame);
                _port.DiscardInBuffer();
                _port.Write(frame, 0, frame.Length);

                // Address and function code, then the exception code or the byte count decides
                // how much follows before the CRC.
                var head = new byte[3];
                ReadExactly(_port.Read, head, 0, 3);
                int rest = (head[1] & 0x80) != 0 ? 0 : head[2];
                var reply = new byte[3 + rest + 2];
                head.CopyTo(reply, 0);
                ReadExactly(_port.Read, reply, 3, rest + 2);

                var check = (byte[])reply.Clone();
                AppendCrc(check);
                if (check[reply.Length - 2] != reply[reply.Length - 2] || check[reply.Length - 1] != reply[reply.Length - 1])
                    throw new IOException($"Bad CRC in reply: {BitConverter.ToString(reply)}");
                if (reply[0] != slaveAddress)
                    throw new IOException($"Reply from slave {reply[0]}, expected {slaveAddress}");

                var result = new byte[reply.Length - 3];
                Array.Copy(reply, 1, result, 0, result.Length);
                return result;
            }

            /// <summary>Writes the CRC-16 (Modbus) of all but the last two bytes into them, low byte first.</summary>
            private static void AppendCrc(byte[] frame)
            {
                ushort crc = 0xFFFF;
                for (int i = 0; i < frame.Length - 2; i++)
                {
                    crc ^= frame[i];
                    for (int bit = 0; bit < 8; bit++)
                        crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
                }
                frame[frame.Length - 2] = (byte)crc;
                frame[frame.Length - 1] = (byte)(crc >> 8);
            }
        }
    }
}
