/*
 * Stand-in for the maker's transport library, which can't be had: the Modbus RTU transport that
 * writes a query's frame to the port and checks the reply before a response decodes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Modbus;
using ProtocolHelper;

namespace TransportReadWrite
{
    public abstract class ModbusTransportBase : IDisposable
    {
        private readonly IPortManager _port;
        private bool _disposed;

        protected ModbusTransportBase(IPortManager port)
        {
            _port = port;
        }

        public string SerialPortName { get { return _port.Name; } }

        /// <summary>
        /// Makes up to retries attempts, retryDelay ms apart, and throws the last failure: no reply
        /// is a TimeoutException, a bad one an IOException. The port opens when it is closed; a
        /// disposed transport throws ObjectDisposedException. receivedDataSize is the number of data
        /// bytes expected, by default two for each register asked; flushreceiveBufferBeforeTransaction
        /// above 0 drops what came in before the query.
        /// </summary>
        public void SendAndReceive(ReadHoldingRegistersQuery query, ModbusResponse response, int retries = 1, int retryDelay = 0,
            int receivedDataSize = 0, int flushreceiveBufferBeforeTransaction = 0)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(Transport));
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (!_port.IsOpen)
                        _port.Open();
                    if (flushreceiveBufferBeforeTransaction > 0)
                        _port.DiscardInBuffer();
                    _port.Write(query.ToFrame());
                    response.Decode(Receive(query, receivedDataSize > 0 ? receivedDataSize : 2 * query.Count));
                    return;
                }
                catch (Exception) when (attempt < retries)
                {
                    Thread.Sleep(retryDelay);
                }
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _port.Close();
        }

        private byte[] Receive(ReadHoldingRegistersQuery query, int dataSize)
        {
            byte[] head = _port.Read(3);
            if (head[0] != query.Address)
                throw new IOException($"Reply from address {head[0]} to a query to {query.Address}");
            if (head[1] == (ReadHoldingRegistersQuery.Function | 0x80))
                throw new IOException($"Modbus exception {head[2]} from address {query.Address}");
            if (head[1] != ReadHoldingRegistersQuery.Function || head[2] != dataSize)
                throw new IOException($"Reply with function {head[1]} and {head[2]} bytes from address {query.Address}");
            byte[] frame = head.Concat(_port.Read(dataSize + 2)).ToArray();
            if (!Crc16.Check(frame))
                throw new IOException($"Reply with a bad CRC from address {query.Address}");
            return frame;
        }
    }

    public class Transport : ModbusTransportBase
    {
        public Transport(IPortManager port) : base(port) { }
    }
}
