/*
 * Does the caller's part, as the window would: scans the string on the given port, chooses
 * sensors, reads them into their nodes, records one row and then continuous rows, saves them as
 * delimited text and disconnects.
 * Usage: Example port [address text] [continuous rows] [csv path]
 */
using System;
using System.IO;
using System.Threading;
using AddressableStrings.SensorCore;
using TransportReadWrite.Models;

namespace AddressableStrings.SensorCore.Example
{
    /// <summary>Reads the selected sensors through the library's transport, as the window's own view model does.</summary>
    public class StringReaderVM : SensorStringVM
    {
        public StringReaderVM(string port) : base(port, 9600, 2) { }

        /// <summary>
        /// Reads each selected address into the node that SensorHash maps it to. The as cast hands
        /// SetLastRead null for any result that is not a GenericReading.
        /// </summary>
        public void ReadSelected()
        {
            foreach (byte address in SelectedSensors)
                Nodes[SensorHash[address]].SetLastRead(ReadThermistor(new Address(address)) as GenericReading);
            // Runs once after the loop, so the row sees every reading of this pass.
            SetLastRow();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var vm = new StringReaderVM(args[0]);
            // These are auto-reset events: each Set releases one WaitOne, so every wait below
            // needs a fresh scan or a fresh row.
            var initDone = new AutoResetEvent(false);
            var rowAdded = new AutoResetEvent(false);
            vm.PropertyChanged += (s, e) =>
            {
                // Only a change to true signals, so InitDone dropping back to false wakes no one.
                if (e.PropertyName == "InitDone" && vm.InitDone) initDone.Set();
                // Each DeltaQ change adds the last row before it releases the main thread.
                if (e.PropertyName == "DeltaQ") { vm.AddLastRow(); rowAdded.Set(); }
            };

            vm.BaudRateIdx = 0;
            // If the command is refused and nothing else raises InitDone, the wait below never
            // returns.
            if (vm.FindMySensors.CanExecute(null)) vm.FindMySensors.Execute(null);
            initDone.WaitOne();
            if (vm.SensorCount == 0)
            {
                vm.TryNextBaud();
                initDone.WaitOne();
            }
            Console.WriteLine();
            Console.WriteLine($"{vm.SensorCount} sensor(s) at {vm.CurrentBaud} baud");
            foreach (var node in vm.Nodes)
                Console.WriteLine($"  address {node.Address}: {node.Model}, serial {node.SerialNum}, firmware {node.FmwrVerMajor}.{node.FmwrVerMinor}, hardware {node.HdwrVerMajor}.{node.HdwrVerMinor}");
            Console.WriteLine($"MinReadInterval {vm.MinReadInterval} ms");

            // With four sensors found the default is ALL; with only one, at address 3, the default
            // is 3.
            string text = args.Length > 1 ? args[1] : vm.SensorCount > 1 ? "ALL" : vm.SensorList[0].ToString();
            // ALL skips CheckAddresses; any other text must pass it before it is assigned.
            if (text != "ALL" && !vm.CheckAddresses(text))
            {
                Console.WriteLine($"Address text refused: {text}");
                return;
            }
            vm.SelectedAddress = text;
            // As in the tests, AddressChanged follows the assignment and fills the SelectedSensors
            // and SampleInterval printed next.
            vm.AddressChanged();
            Console.WriteLine($"Selected {string.Join(",", vm.SelectedSensors)}, SampleInterval {vm.SampleInterval} s");

            // ClearData also enables Record, which the tests show is refused before it.
            vm.ClearData();
            vm.TempFile = Path.Combine(vm.DataPath, "example-temp.csv");
            vm.DeleteFile(vm.TempFile);
            vm.ReadSelected();
            if (vm.Record.CanExecute(null)) vm.Record.Execute(null);
            rowAdded.WaitOne();

            int rows = args.Length > 2 ? int.Parse(args[2]) : 2;
            vm.RecIndex = SensorStringVM.CONTINUOUS;
            // SampleInterval is text in seconds, so "3" becomes a 3000 ms timer.
            vm.StartStoreTimer(double.Parse(vm.SampleInterval) * 1000);
            for (int row = 0; row < rows; row++)
            {
                vm.ReadSelected();
                rowAdded.WaitOne();
            }
            vm.StopStoreTimer();

            string csv = args.Length > 3 ? args[3] : Path.Combine(vm.DataPath, "example.csv");
            vm.SaveData(csv, true);
            Console.WriteLine(csv + ":");
            Console.Write(File.ReadAllText(csv));

            // Setting this text turns the same command into a disconnect.
            vm.FindOrDiscon = "Disconnect";
            vm.FindMySensors.Execute(null);
        }
    }
}
