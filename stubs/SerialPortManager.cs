/*
 * Stand-in for the serial line and the sensor string on it, which is a device and is not rebuilt
 * (Mono's SerialPort cannot open a pseudo-terminal here). The port name is the path of a plain
 * text file that lists the string's sensors, one a line, fields apart by blanks:
 *   address model serial-number version-word(hex) baud value1 value2 value3 value4
 * The version word holds the firmware in its low 16 bits and the hardware in its high 16 bits,
 * major in each high byte. Lines that start with # are skipped. Each request frame written is
 * answered as that sensor would: register 512 its address, 513-520 its model text zero-padded,
 * 521-522 its serial number and 523-524 its version word (low word first), 256 and 257 its four
 * values as floats. Only a sensor at the port's baud rate answers, and only a good frame
 * addressed to it; a silent address times out at once, without waiting the time-out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ProtocolHelper.Serial;

namespace ProtocolHelper
{
    public class SerialPortManager : IPortManager
    {
        private readonly SerialPortParameters _parameters;
        private readonly Queue<byte> _received = new Queue<byte>();
        private string[][] _sensors = null;

        public SerialPortManager(SerialPortParameters parameters)
        {
            _parameters = parameters;
        }

        public string Name { get { return _parameters.Name; } }
        public bool IsOpen { get { return _sensors != null; } }

        /// <summary>Reads the sensor file; a file that does not exist cannot be opened.</summary>
        public void Open()
        {
            _sensors = File.ReadAllLines(Name)
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length > 0 && !fields[0].StartsWith("#"))
                .ToArray();
        }

        public void Close()
        {
            lock (_received)
            {
                _sensors = null;
                _received.Clear();
            }
        }

        public void DiscardInBuffer()
        {
            lock (_received) _received.Clear();
        }

        public void Write(byte[] frame)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The port is closed.");
            string[] sensor = _sensors.FirstOrDefault(s => byte.Parse(s[0]) == frame[0] && int.Parse(s[4]) == _parameters.BaudRate);
            if (sensor == null || frame.Length != 8 || !Crc16.Check(frame))
                return;

            int start = frame[2] << 8 | frame[3];
            int count = frame[4] << 8 | frame[5];
            ushort[] registers = Registers(sensor, start);
            byte[] reply;
            if (frame[1] != 3)
                reply = new byte[] { frame[0], (byte)(frame[1] | 0x80), 1 };    // illegal function
            else if (registers == null || registers.Length < count)
                reply = new byte[] { frame[0], 0x83, 2 };                       // illegal data address
            else
            {
                reply = new byte[3 + 2 * count];
                reply[0] = frame[0];
                reply[1] = 3;
                reply[2] = (byte)(2 * count);
                for (int i = 0; i < count; i++)
                {
                    reply[3 + 2 * i] = (byte)(registers[i] >> 8);
                    reply[4 + 2 * i] = (byte)registers[i];
                }
            }
            lock (_received)
                foreach (byte b in Crc16.Append(reply))
                    _received.Enqueue(b);
        }

        public byte[] Read(int count)
        {
            lock (_received)
            {
                if (_received.Count < count)
                    throw new TimeoutException("The operation has timed out.");
                var bytes = new byte[count];
                for (int i = 0; i < count; i++)
                    bytes[i] = _received.Dequeue();
                return bytes;
            }
        }

        /// <summary>The sensor's registers from start on, or null where it has none.</summary>
        private static ushort[] Registers(string[] sensor, int start)
        {
            var registers = new List<ushort>();
            if (start == 256 || start == 257)
            {
                // Each float in two registers, high word first.
                foreach (string value in sensor.Skip(5).Take(4))
                {
                    uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(float.Parse(value, CultureInfo.InvariantCulture)), 0);
                    registers.Add((ushort)(bits >> 16));
                    registers.Add((ushort)bits);
                }
                return registers.ToArray();
            }
            if (start < 512)
                return null;

            registers.Add(byte.Parse(sensor[0]));
            var model = new byte[16];
            Encoding.ASCII.GetBytes(sensor[1], 0, Math.Min(sensor[1].Length, 16), model, 0);
            for (int i = 0; i < 16; i += 2)
                registers.Add((ushort)(model[i] << 8 | model[i + 1]));
            foreach (uint word in new[] { uint.Parse(sensor[2]), Convert.ToUInt32(sensor[3], 16) })
            {
                registers.Add((ushort)word);
                registers.Add((ushort)(word >> 16));
            }
            return registers.Skip(start - 512).ToArray();
        }
    }
}
