/*
 * The other half of ReadingRow: which properties of each reading type fill the columns that
 * GetHeader names for it, and how many digits each float value gets.
 */
using System.Linq;
using TransportReadWrite.Models;

namespace AddressableStrings.SensorCore
{
    public partial class ReadingRow
    {
        /// <summary>
        /// Gives the property names for this reading type in the header's order, and one digit
        /// count, the row's digits to the right of the point, for each of their float values. Any
        /// other type name gives null props, so the reading adds no fields.
        /// </summary>
        private void GetPropsForRdng(string typeName, ref int[] decs, ref string[] props)
        {
            switch (typeName)
            {
                case nameof(MemsReading):
                    props = new[] { "AxisA", "AxisB", "AxisC", "Temperature" };
                    break;
                case nameof(TempReading):
                case nameof(ThermReading):
                    props = new[] { "Temperature" };
                    break;
                case nameof(VibWireReading):
                    props = new[] { "FreqOrDigits", "Temperature" };
                    break;
                default:
                    props = null;
                    break;
            }
            decs = props == null ? null : Enumerable.Repeat(_d2rOfDP, props.Length).ToArray();
        }
    }
}
