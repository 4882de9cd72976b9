/*
 * Stand-in for the maker's transport library, which can't be had: the Modbus CRC-16 and the word
 * order of a 32-bit value held in two registers.
 */
namespace ProtocolHelper
{
    /// <summary>
    /// Modbus RTU CRC-16: reflected polynomial 0xA001 from 0xFFFF, sent low byte first.
    /// </summary>
    public static class Crc16
    {
        public static ushort Compute(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>The frame with its CRC appended.</summary>
        public static byte[] Append(byte[] data)
        {
            ushort crc = Compute(data, data.Length);
            var frame = new byte[data.Length + 2];
            data.CopyTo(frame, 0);
            frame[data.Length] = (byte)crc;
            frame[data.Length + 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>True when the frame's last two bytes are the CRC of the rest.</summary>
        public static bool Check(byte[] frame)
        {
            if (frame.Length < 3)
                return false;
            ushort crc = Compute(frame, frame.Length - 2);
            return frame[frame.Length - 2] == (byte)crc && frame[frame.Length - 1] == (byte)(crc >> 8);
        }
    }
}

namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>Which register of a 32-bit value comes first: the high word, or the low word.</summary>
    public enum Int32ByteOrder { HighLow, LowHigh }
}
