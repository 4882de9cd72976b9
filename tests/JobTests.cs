/*
 * Tests the view model end to end against the sensor text in SensorString.FourSensors. Each test
 * builds its own SensorString and calls Scan, and RecordOneRow where it needs data, before
 * asserting. Until is given the condition a test needs before its next step, such as InitDone
 * after a rescan or the row count during continuous recording. Reading's unit switches are static,
 * so a test that changes one restores it.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TransportReadWrite.Models;
using Xunit;

namespace AddressableStrings.SensorCore.Tests
{
    public class JobTests
    {
        public JobTests()
        {
            // xUnit builds a new instance for each test, so every test runs under en-US, whose
            // decimal point and comma separator the asserted texts expect.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        }

        [Fact]
        public void ScanPublishesEachSensorWithItsMetadata()
        {
            var vm = new SensorString(SensorString.FourSensors).Scan();

            Assert.Equal(new byte[] { 1, 2, 3, 4 }, vm.SensorList);
            Assert.Equal(new[] { "6150E", "3810A", "3810B", "8020-30" }, vm.Nodes.Select(n => n.Model));
            // SensorHash gives the index in Nodes that belongs to an address.
            Assert.Equal(1020302u, vm.Nodes[vm.SensorHash[2]].SerialNum);
            // One entry for each address as text, then ALL.
            Assert.Equal(new[] { "1", "2", "3", "4", "ALL" }, vm.ViewSensorList);
            Assert.Equal("1.1", vm.FWversion.ToString());
            Assert.Equal("2.0", vm.HWversion.ToString());
            Assert.Equal(2000, vm.MinReadInterval);   // 0.4 + 0.3 + 0.4 + 0.4 rounded up
            Assert.Equal(4, vm.SensorCount);
            Assert.Equal("", vm.Status);
        }

        [Fact]
        public void DisconnectResetsAndTheNextScanOpensThePortAgain()
        {
            var vm = new SensorString(SensorString.FourSensors).Scan();
            // Disconnect and then FindSensors with the Disconnect text both run before the reset
            // state is checked.
            vm.Disconnect();
            vm.FindOrDiscon = "Disconnect";
            vm.FindSensors();

            Assert.False(vm.InitDone);
            Assert.Empty(vm.Nodes);
            Assert.Empty(vm.SensorHash);
            Assert.Null(vm.ViewSensorList);
            Assert.Equal("Reading stopped!", vm.Status);

            // With the text back to Find, the next FindSensors scans again, and Until waits for
            // InitDone before the count is read.
            vm.FindOrDiscon = "Find";
            vm.FindSensors();
            SensorString.Until(() => vm.InitDone);
            Assert.Equal(4, vm.Nodes.Count);
        }

        [Fact]
        public void NoResponderAtTheWrongBaudThenTheNextRatesWrapRound()
        {
            // The blanks around 9600 match only the baud field of each sensor line, so every
            // sensor moves to 115200 and the first scan finds none.
            var vm = new SensorString(SensorString.FourSensors.Replace(" 9600 ", " 115200 ")).Scan();
            Assert.Equal(0, vm.SensorCount);

            vm.TryNextBaud();
            SensorString.Until(() => vm.InitDone);
            Assert.Equal(115200, vm.CurrentBaud);
            Assert.Equal(4, vm.SensorCount);

            // A second step comes back round to 9600, where none of the sensors answer.
            vm.TryNextBaud();
            SensorString.Until(() => vm.InitDone);
            Assert.Equal(9600, vm.CurrentBaud);
            Assert.Equal(0, vm.SensorCount);
        }

        [Fact]
        public void AddressTextChoosesTheFoundSensors()
        {
            var vm = new SensorString(SensorString.FourSensors).Scan();

            // The range 4-2 runs downward and gives 4, 3, 2 in that order; 9 is not a found sensor
            // and is dropped, yet the text still passes.
            Assert.True(vm.CheckAddresses("4-2,9"));
            vm.AddressChanged();
            Assert.Equal(new byte[] { 4, 3, 2 }, vm.SelectedSensors);
            Assert.Equal(3, vm.SerialNumbers.Length);
            Assert.Equal("3", vm.SampleInterval);

            // Of the range 2-0 only 2 and 1 are found; 0, 254 and 255 are not.
            Assert.True(vm.CheckAddresses("2-0,254-255"));
            vm.AddressChanged();
            Assert.Equal(new byte[] { 2, 1 }, vm.SelectedSensors);

            // Address 4 is the fourth found sensor, so its index is 3.
            Assert.Equal(3, vm.SetCurrentAddress("4"));
            vm.UpdateDropMetaData(4);
            Assert.Equal(4, vm.CurrentSensorAddress);
            Assert.Equal(vm.BaudRateIdx, vm.NewBaudIdx);
        }

        [Fact]
        public void RecordStoresOneRowInTheTempFileAndReadingRows()
        {
            var vm = new SensorString(SensorString.FourSensors).Scan().RecordOneRow();

            ReadingRow row = vm.ReadingRows[0];
            Assert.Equal(1, row.Row);
            Assert.IsType<MemsReading>(row.StringReadings[0]);
            Assert.Equal(22.1f, ((ThermReading)row.StringReadings[1]).Temperature);
            // A header line and the one row.
            Assert.Equal(2, File.ReadAllLines(vm.TempFile).Length);
            Assert.Empty(vm.RowQ);
        }

        [Fact]
        public void ContinuousRecordingStoresARowForEachNewReadingUntilStopped()
        {
            var vm = new SensorString(SensorString.FourSensors).Scan().RecordOneRow();
            vm.InitiateRecording();
            Assert.True(vm.Recording && vm.DataRecorded);

            // Each ReadSelected below adds one row, so Readings goes to 2 and then 3 after the row
            // that RecordOneRow stored.
            vm.RecIndex = SensorStringVM.CONTINUOUS;
            vm.StartStoreTimer(200);
            for (int rows = 2; rows <= 3; rows++)
            {
                vm.ReadSelected();
                SensorString.Until(() => vm.Readings == rows);
            }
            vm.StopStoreTimer();

            Assert.False(vm.Recording);
            Assert.Equal(new[] { 1, 2, 3 }, vm.ReadingRows.Select(r => r.Row));
            // The header plus three rows.
            Assert.Equal(4, File.ReadAllLines(vm.TempFile).Length);
        }

        [Fact]
        public void SaveDataWritesTheHeaderThenEveryRow()
        {
            var vm = new SensorString(SensorString.FourSensors).Scan().RecordOneRow();
            string csv = Path.Combine(Path.GetDirectoryName(vm.PortName), "data.csv");
            vm.SaveData(csv, true);

            ReadingRow row = vm.ReadingRows[0];
            Assert.Equal(new[] { row.GetHeader(), row.ToString() }, File.ReadAllLines(csv));
            // Replacing the semicolons lets the check pass with either separator. The fields are
            // sensor 1's three axes and temperature, sensor 2's 22.10, sensor 3's 21.80, then
            // sensor 4's frequency and temperature, each to two places.
            Assert.EndsWith("1.25,-0.50,89.75,21.50,22.10,21.80,2500.50,20.40", row.ToString().Replace(';', ','));
        }

        [Fact]
        public void SaveTempDataMovesTheRecordingAndRefusesAnExistingDestination()
        {
            var vm = new SensorString(SensorString.FourSensors).Scan().RecordOneRow();
            string kept = Path.Combine(Path.GetDirectoryName(vm.PortName), "kept.csv");
            string text = File.ReadAllText(vm.TempFile);

            // The move keeps the text; a second move onto the existing file throws IOException and
            // leaves both files as they were.
            vm.SaveTempData(vm.TempFile, kept);
            Assert.Equal(text, File.ReadAllText(kept));
            Assert.False(File.Exists(vm.TempFile));

            File.WriteAllText(vm.TempFile, "new");
            Assert.Throws<IOException>(() => vm.SaveTempData(vm.TempFile, kept));
            Assert.True(File.Exists(vm.TempFile));
            Assert.Equal(text, File.ReadAllText(kept));
        }

        [Fact]
        public void ClearDataEmptiesTheRowsAndEnablesRecord()
        {
            var vm = new SensorString(SensorString.FourSensors).Scan().RecordOneRow();
            vm.ClearData();

            Assert.Empty(vm.ReadingRows);
            Assert.Equal(0, vm.Readings);
            Assert.Null(vm.LastRow);
            Assert.False(vm.DataRecorded);
            Assert.True(vm.Record.CanExecute(null));
        }

        [Fact]
        public void IsCelsiusSwitchesTheHeaderUnitAndEveryTemperature()
        {
            var vm = new SensorString(SensorString.FourSensors).Scan();
            vm.SelectedAddress = "2";
            vm.AddressChanged();
            vm.ReadSelected();
            try
            {
                vm.IsCelsius = false;
                // IsCelsius sets the static Reading.CelsiusUnits, so the finally restores it for
                // the other tests.
                Assert.False(Reading.CelsiusUnits);
                Assert.Equal("Date/Time,Temperature-2(°F)", vm.LastRow.GetHeader());
                // 22.10 °C × 9/5 + 32 = 71.78 °F. The temperature is converted each time the row
                // is written, so the same row shows 22.10 again after switching back.
                Assert.EndsWith(",71.78", vm.LastRow.ToString());
            }
            finally
            {
                vm.IsCelsius = true;
            }
            Assert.EndsWith(",22.10", vm.LastRow.ToString());
        }

        [Fact]
        public void CommandsRunTheirActionAndAskTheirPredicate()
        {
            int runs = 0;
            // With a null predicate, CanExecute is false, though Execute still runs the action.
            var command = new DelegateCommand(() => runs++, null);
            command.Execute(null);
            Assert.Equal(1, runs);
            Assert.False(command.CanExecute(null));

            var vm = new SensorString(SensorString.FourSensors);
            // A new view model refuses the scan; baud index 2 keeps it refused, and index 1 allows
            // it.
            Assert.False(vm.FindMySensors.CanExecute(null));
            vm.BaudRateIdx = 2;
            Assert.False(vm.FindMySensors.CanExecute(null));
            vm.BaudRateIdx = 1;
            Assert.True(vm.FindMySensors.CanExecute(null));

            // Record stays refused until ClearData runs.
            Assert.False(vm.Record.CanExecute(null));
            vm.ClearData();
            Assert.True(vm.Record.CanExecute(null));
        }
    }
}
