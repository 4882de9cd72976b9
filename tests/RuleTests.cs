/*
 * Tests how address text is parsed and selected, what a scan of a sensor file finds, and how each
 * node type converts a generic reading.
 */
using System.Linq;
using AddressableStrings.SensorCore.Models;
using TransportReadWrite.Models;
using Xunit;

namespace AddressableStrings.SensorCore.Tests
{
    public class RuleTests
    {
        [Fact]
        public void AddressTextIsExpandedInOrderAndOnlyFoundSensorsAreKept()
        {
            // Ranges expand in the written order, so 10-8 counts down as 10, 9, 8.
            Assert.Equal(new byte[] { 1, 2, 3, 7, 10, 9, 8 }, SensorStringVM.ParseAddressText("1-3,7,10-8"));
            Assert.Equal(new byte[] { 5 }, SensorStringVM.ParseAddressText("5-5"));
            // One number outside the byte range makes the whole text return null.
            Assert.Null(SensorStringVM.ParseAddressText("3,300"));
            Assert.True(SensorStringVM.IsAddrCoarseMatch("1-5,9,12-10"));
            // The coarse match rejects a space after the comma, the ALL keyword and null.
            Assert.False(SensorStringVM.IsAddrCoarseMatch("1, 2"));
            Assert.False(SensorStringVM.IsAddrCoarseMatch("ALL"));
            Assert.False(SensorStringVM.IsAddrCoarseMatch(null));

            var vm = new SensorString(SensorString.FourSensors).Scan();
            Assert.True(vm.ParseAddresses("ALL"));
            // ALL reuses the same list instance rather than building a new one.
            Assert.Same(vm.SensorList, vm.SelectedSensors);
            vm.ParseAddresses("2,7");
            // Address 7 is not among the four found sensors, so only 2 stays selected.
            Assert.Equal(new byte[] { 2 }, vm.SelectedSensors);

            Assert.True(vm.CheckAddresses("7-9"));
            vm.AddressChanged();
            Assert.DoesNotContain("7-9", vm.ViewSensorList);
            Assert.False(vm.CheckAddresses("1;2"));
            // A failed check clears the view list by itself, with no AddressChanged call.
            Assert.Null(vm.ViewSensorList);
        }

        [Fact]
        public void ScanSkipsUnknownModelsZeroesLongSerialsAndEndsAfterTenSilentAddresses()
        {
            var vm = new SensorString(
                "12 3810A 1        0x01000100 9600 0 20 0 0\n" +
                "13 9999X 2        0x01000100 9600 0 20 0 0\n" +
                "14 3810A 12345678 0x01000100 9600 0 20 0 0\n" +
                "25 3810A 3        0x01000100 9600 0 20 0 0\n").Scan();

            // Address 13 has an unknown model and 25 is not found, so only 12 and 14 remain.
            Assert.Equal(new byte[] { 12, 14 }, vm.SensorList);
            // The eight-digit serial at address 14 comes back as 0.
            Assert.Equal(new uint[] { 1, 0 }, vm.Nodes.Select(n => n.SerialNum));
            Assert.Equal(1000, vm.MinReadInterval);   // 0.3 + 0.3 rounded up
        }

        [Fact]
        public void EachNodeTypeTakesItsOwnValuesFromAGenericReading()
        {
            var read = new GenericReading(7, 1, 2, 3, 4);
            var nodes = new[] { "6150E", "3810A", "3810B", "8020-30", "9999X" }
                .Select(type => new NodeBase(7, type, type, 1, 0x0105, 0x0203)).ToList();
            nodes.ForEach(node => node.SetLastRead(read));
            // A null reading leaves the earlier reading in place, as the asserts below show.
            nodes[0].SetLastRead(null);

            var mems = (MemsReading)nodes[0].LastRead;
            Assert.Equal(new[] { 1f, 2f, 3f, 4f }, new[] { mems.AxisA, mems.AxisB, mems.AxisC, mems.Temperature });
            Assert.Equal(2f, ((ThermReading)nodes[1].LastRead).Temperature);
            // The exact type check shows that 3810B gets a plain TempReading.
            Assert.Equal(typeof(TempReading), nodes[2].LastRead.GetType());
            Assert.Equal(3f, ((TempReading)nodes[2].LastRead).Temperature);
            var wire = (VibWireReading)nodes[3].LastRead;
            Assert.Equal(new[] { 1f, 2f }, new[] { wire.FreqOrDigits, wire.Temperature });
            // The unknown 9999X type gets no reading.
            Assert.Null(nodes[4].LastRead);
            Assert.Equal(7, nodes[3].LastRead.Channel);

            // 0x0105 splits into firmware 1.5 and 0x0203 into hardware 2.3, one byte per part.
            Assert.Equal(new[] { 1, 5, 2, 3 }, new int[] { nodes[0].FmwrVerMajor, nodes[0].FmwrVerMinor, nodes[0].HdwrVerMajor, nodes[0].HdwrVerMinor });
        }
    }
}
