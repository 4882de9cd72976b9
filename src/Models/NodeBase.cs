/*
 * Describes one addressed node on a sensor string: its address, model, type code, serial number,
 * packed firmware and hardware versions, and its most recent reading. The type code decides both
 * the delay between sensors and how SetLastRead turns a GenericReading into a typed reading.
 */
using TransportReadWrite.Models;

namespace AddressableStrings.SensorCore.Models
{
    public class NodeBase
    {
        /* Fields */
        private ushort _fmwrVer = 0;
        private ushort _hdwrVer = 0;

        /* Properties */
        public byte Address { get; private set; }
        /// <summary>
        /// Versions are packed with the major number in the high byte and the minor number in the
        /// low byte, so 0x0203 gives major 2, minor 3.
        /// </summary>
        public ushort HdwrVerMinor { get { return (ushort)(_hdwrVer & 0xff); } }
        public ushort HdwrVerMajor { get { return (ushort)((_hdwrVer >> 8) & 0xff); } }
        public ushort FmwrVerMinor { get { return (ushort)(_fmwrVer & 0xff); } }
        public ushort FmwrVerMajor { get { return (ushort)((_fmwrVer >> 8) & 0xff); } }
        public float InterSensorDelay { get; private set; }
        public Reading LastRead { get; private set; }
        public string Model { get; private set; }
        public string NodeType { get; private set; }
        public uint SerialNum { get; private set; }

        /* Methods */
        public NodeBase(byte addr, string model, string nodeType, uint serNum, ushort firm, ushort hard)
        {
            this.Address = addr;
            this.Model = model;
            this.NodeType = nodeType;
            this.SerialNum = serNum;
            // Type 3810A gets 0.3; every other type gets 0.4.
            this.InterSensorDelay = this.NodeType == "3810A" ? 0.3f : 0.4f;
            this._fmwrVer = firm;
            this._hdwrVer = hard;
        }

        public void SetLastRead(GenericReading gr)
        {
            if (gr == null)
                return;
            // Each known type takes its own fields from the generic reading, for example FloatVal3
            // for 3810B and FloatVal2 for 3810A. An unknown type, like a null input, leaves
            // LastRead as it was.
            switch (NodeType)
            {
                case "6150E":
                    LastRead = new MemsReading(gr.Channel, gr.FloatVal1, gr.FloatVal2, gr.FloatVal3, gr.FloatVal4);
                    break;
                case "3810B":
                    LastRead = new TempReading(gr.Channel, gr.FloatVal3);
                    break;
                case "3810A":
                    LastRead = new ThermReading(gr.Channel, gr.FloatVal2);
                    break;
                case "8020-30":
                    LastRead = new VibWireReading(gr.Channel, gr.FloatVal1, gr.FloatVal2);
                    break;
            }
        }
    }
}
