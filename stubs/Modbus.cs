/*
 * Stand-in for the maker's transport library, which can't be had: Modbus RTU queries that read
 * holding registers (function 3), and the responses that decode the replies the transport has
 * checked.
 */
using System;
using ProtocolHelper;
using ProtocolHelper.DataFieldTypes;
using TransportReadWrite.Models;

namespace Modbus
{
    /// <summary>Reads count holding registers from start on, at one address.</summary>
    public class ReadHoldingRegistersQuery
    {
        public const byte Function = 3;

        public ReadHoldingRegistersQuery(byte address, ushort start, ushort count)
        {
            Address = address;
            Start = start;
            Count = count;
        }

        public byte Address { get; }
        public ushort Start { get; }
        public ushort Count { get; }

        /// <summary>Address, function, start and count high byte first, then the CRC.</summary>
        public byte[] ToFrame()
        {
            return Crc16.Append(new byte[] { Address, Function, (byte)(Start >> 8), (byte)Start, (byte)(Count >> 8), (byte)Count });
        }
    }

    /// <summary>Reads the two registers of a long value: 512 + index and the next.</summary>
    public class ReadLongRegisterQuery : ReadHoldingRegistersQuery
    {
        public ReadLongRegisterQuery(byte address, ushort index) : base(address, (ushort)(512 + index), 2) { }
    }

    /// <summary>Reads a sensor's common data: a register of its own, or a channel's four floats.</summary>
    public class CommonDataQuery : ReadHoldingRegistersQuery
    {
        public CommonDataQuery(byte address, ushort register, ushort count = 8) : base(address, register, count) { }
    }

    /// <summary>The reply to a query, decoded from a frame whose address, function, length and CRC the transport has checked.</summary>
    public abstract class ModbusResponse
    {
        protected internal abstract void Decode(byte[] frame);

        /// <summary>The register at index of the frame's data, high byte first.</summary>
        protected static ushort Register(byte[] frame, int index)
        {
            return (ushort)(frame[3 + 2 * index] << 8 | frame[4 + 2 * index]);
        }
    }

    public class ModbusGenericReadBlockResponse : ModbusResponse
    {
        private readonly int _registers;

        public ModbusGenericReadBlockResponse(int registers)
        {
            _registers = registers;
        }

        /// <summary>The data bytes of the registers, in the order received.</summary>
        public byte[] Bytes { get; private set; }

        protected internal override void Decode(byte[] frame)
        {
            Bytes = new byte[2 * _registers];
            Array.Copy(frame, 3, Bytes, 0, Bytes.Length);
        }
    }

    public class ReadLongRegisterResponse : ModbusResponse
    {
        private readonly Int32ByteOrder _order;

        public ReadLongRegisterResponse(Int32ByteOrder order)
        {
            _order = order;
        }

        /// <summary>The value of the two registers; none before a reply.</summary>
        public uint? Data { get; private set; }

        protected internal override void Decode(byte[] frame)
        {
            uint first = Register(frame, 0), second = Register(frame, 1);
            Data = _order == Int32ByteOrder.LowHigh ? second << 16 | first : first << 16 | second;
        }
    }

    public class CommonDataResponse : ModbusResponse
    {
        private readonly byte _channel = 0;
        private byte[] _frame = null;

        /// <summary>A reply that is read only through AsBytes.</summary>
        public CommonDataResponse(bool asBytes) { }

        /// <summary>A reply whose four floats are the reading of that channel.</summary>
        public CommonDataResponse(byte channel)
        {
            _channel = channel;
        }

        public GenericReading SensorReading
        {
            get { return new GenericReading(_channel, Float(0), Float(1), Float(2), Float(3)); }
        }

        /// <summary>The whole reply frame.</summary>
        public byte[] AsBytes() { return _frame; }

        protected internal override void Decode(byte[] frame) { _frame = frame; }

        private float Float(int index)
        {
            uint bits = (uint)Register(_frame, 2 * index) << 16 | Register(_frame, 2 * index + 1);
            return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
        }
    }
}
