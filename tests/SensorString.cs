/*
 * The caller's part, as the window's own view model does it: a sensor file for the stand-in port
 * in a temporary folder, a scan through the FindMySensors command, and the reads that fill each
 * selected node before SetLastRow. Every DeltaQ moves the queued row into ReadingRows.
 */
using System;
using System.IO;
using System.Threading;
using TransportReadWrite.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AddressableStrings.SensorCore.Tests
{
    public class SensorString : SensorStringVM
    {
        public const string FourSensors =
            "1 6150E   1020301 0x01020105 9600 1.25   -0.50  89.75  21.50\n" +
            "2 3810A   1020302 0x01000203 9600 0      22.10  0      0\n" +
            "3 3810B   1020303 0x01000300 9600 0      0      21.80  0\n" +
            "4 8020-30 1020304 0x02000101 9600 2500.5 20.40  0      0\n";

        public SensorString(string sensors) : base(SensorFile(sensors), 9600, 2)
        {
            TempFile = Path.Combine(Path.GetDirectoryName(PortName), "temp.csv");
            PropertyChanged += (s, e) => { if (e.PropertyName == "DeltaQ") AddLastRow(); };
        }

        public static string SensorFile(string sensors)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "sensors.txt"), sensors);
            return Path.Combine(dir, "sensors.txt");
        }

        public static void Until(Func<bool> done)
        {
            Assert.True(SpinWait.SpinUntil(done, 10000));
        }

        public SensorString Scan(int baudRateIdx = 0)
        {
            BaudRateIdx = baudRateIdx;
            FindMySensors.Execute(null);
            Until(() => InitDone);
            return this;
        }

        public void ReadSelected()
        {
            foreach (byte address in SelectedSensors)
                Nodes[SensorHash[address]].SetLastRead(ReadThermistor(new Address(address)) as GenericReading);
            SetLastRow();
        }

        /// <summary>Chooses every sensor and records one row through the Record command.</summary>
        public SensorString RecordOneRow()
        {
            SelectedAddress = "ALL";
            AddressChanged();
            ClearData();
            ReadSelected();
            Record.Execute(null);
            Until(() => Readings == 1 && RecordBtnEnabled);
            return this;
        }
    }
}
