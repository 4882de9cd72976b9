/*
 * Checks how ReadingRow turns readings into a header and a data line. It covers the columns each
 * reading type adds, readings that add none, rounding, and the separator, decimal mark and date
 * order that the thread culture gives.
 */
using System.Globalization;
using System.Threading;
using AddressableStrings.SensorCore;
using TransportReadWrite.Models;
using Xunit;

namespace AddressableStrings.SensorCore.Tests
{
    public class ReadingRowTests
    {
        [Fact]
        public void EachReadingTypeWritesItsOwnColumnsAndNullsAreSkipped()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            // The unit switches are static, and other tests change them.
            Reading.CelsiusUnits = true;
            Reading.FreqUnits = true;
            var row = new ReadingRow(new byte[] { 1, 2, 3, 4 }, 1, 2);
            row.AddDrop(new MemsReading(1, 1.234f, -0.5f, 89.756f, 21.5f));
            // A null adds nothing, and a GenericReading has no property list, so neither of them
            // gets a column.
            row.AddDrop(null);
            row.AddDrop(new TempReading(2, 21.8f));
            row.AddDrop(new ThermReading(3, 22.1f));
            row.AddDrop(new VibWireReading(4, 2500.5f, 20.4f));
            row.AddDrop(new GenericReading(5, 1, 2, 3, 4));

            Assert.Equal("Date/Time,Axis A-1(deg),Axis B-1(deg),Axis C-1(deg),Temperature-1(°C)," +
                "Temperature-2(°C),Temperature-3(°C),Frequency-4,Temperature-4(°C)", row.GetHeader());
            // Each value has two places: 1.234 gives 1.23 and 89.756 gives 89.76.
            Assert.Equal(row.TimeStamp + ",1.23,-0.50,89.76,21.50,21.80,22.10,2500.50,20.40", row.ToString());
        }

        [Fact]
        public void OnlyEnUsGetsCommasAndMonthFirstDates()
        {
            var stamp = new System.DateTime(2026, 3, 14, 15, 9, 26);
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            var us = new ReadingRow(new byte[] { 2 }, 1, 2);
            us.ChangeTimeStamp(stamp);
            us.AddDrop(new TempReading(2, 21.5f));
            Assert.Equal("03/14/2026 15:09:26,21.50", us.ToString());

            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            var de = new ReadingRow(new byte[] { 2 }, 1, 2);
            de.ChangeTimeStamp(stamp);
            de.AddDrop(new TempReading(2, 21.5f));

            // Under de-DE the separator is a semicolon, the decimal mark is a comma and the date
            // comes day first with hyphens.
            Assert.Equal("14-03-2026 15:09:26;21,50", de.ToString());
            Assert.StartsWith("Date/Time;Temperature-2(", de.GetHeader());
        }
    }
}
