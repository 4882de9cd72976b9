/*
 * Stand-in for the maker's transport library, which can't be had: the settings of a serial line
 * and the port manager that the transport writes frames to and reads replies from.
 */
using System.IO.Ports;

namespace ProtocolHelper
{
    public interface IPortManager
    {
        string Name { get; }
        bool IsOpen { get; }
        void Open();
        void Close();
        /// <summary>Drops whatever was received and not read.</summary>
        void DiscardInBuffer();
        void Write(byte[] frame);
        /// <summary>Reads count bytes; a TimeoutException when they do not come in time.</summary>
        byte[] Read(int count);
    }
}

namespace ProtocolHelper.Serial
{
    public class SerialPortParameters
    {
        public SerialPortParameters(int baudRate, int dataBits)
        {
            BaudRate = baudRate;
            DataBits = dataBits;
        }

        public int BaudRate { get; }
        public int DataBits { get; }
        public StopBits Stopbits { get; set; }
        public Parity Parity { get; set; }
        public string Name { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
    }
}
