/*
 * Collects one timestamped row of readings from a string of addressed nodes and writes it as
 * delimited text. Callers build it with addresses and a row index, add readings through AddDrop,
 * then call GetHeader for column names and ToString for values. Both walk the reading list in
 * order, skip null entries, and use the delimiter and timestamp format set by the parameterless
 * constructor, which the other constructors chain to.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using TransportReadWrite.Models;

namespace AddressableStrings.SensorCore
{
    public partial class ReadingRow : INotifyPropertyChanged
    {
        protected string _delim;         // set based on current culture
        protected string _frmt;          // set based on current culture

        /* Fields */
        private bool _isFirstGen = true;
        private int _cycle = 0;
        private int _row = 0;
        private int _d2rOfDP = 2; // digits to right of dec. point for target; default 2
        private byte[] _addrStr = null;
        private readonly float _targetAngle = 0.0f;
        /// <summary>
        /// Created only by the constructors that take addresses. AddDrop, Dup, GetHeader and
        /// ToString all need it, so a row made with the parameterless constructor has no list.
        /// </summary>
        private ObservableCollection<Reading> _readingsList = null;
        protected DateTime _timeStamp;

        /* Properties */
        public byte[] Addresses { get { return _addrStr; } }
        public int Cycle { get { return _cycle; } }
        public int Row { get { return _row; } }
        public ObservableCollection<Reading> StringReadings
        {
            get { return _readingsList; }
        }
        public float TargetAngle { get { return _targetAngle; } }
        public string TimeStamp { get { return _timeStamp.ToString(_frmt); } }

        /* Constructor */
        public ReadingRow()
        {
            _timeStamp = DateTime.Now;
            // Only the exact name en-US gets month-first dates and commas; every other culture
            // gets day-first dates and semicolons. Numbers are later formatted in the current
            // culture, so a decimal comma stays clear of the delimiter.
            _frmt = CultureInfo.CurrentCulture.Name == "en-US" ?
                "MM/dd/yyyy HH:mm:ss" : "dd-MM-yyyy HH:mm:ss";
            _delim = CultureInfo.CurrentCulture.Name == "en-US" ? "," : ";";
        }

        public ReadingRow(byte[] addresses, int row, int d2rOfDP, bool isFirstGen = true) : this()
        {
            _isFirstGen = isFirstGen;
            _timeStamp = DateTime.Now;
            _addrStr = addresses;
            _row = row;
            _d2rOfDP = d2rOfDP;
            _readingsList = new ObservableCollection<Reading>();
        }

        /// <summary>
        /// Always uses 4 digits after the point and first-generation, then records the target angle
        /// and cycle.
        /// </summary>
        public ReadingRow(byte[] addresses, int row, float target, int cycle) : this(addresses, row, 4, true)
        {
            _targetAngle = target;
            _cycle = cycle;
        }

        public void AddDrop(Reading rdng) { StringReadings.Add(rdng); }
        public void ChangeTimeStamp(DateTime now) { _timeStamp = now; }

        /// <summary>
        /// The copy keeps the addresses, row, digit setting, generation flag and timestamp, and
        /// gets its own list with the same entries. Target angle and cycle are not passed on, so
        /// both read 0 in the copy.
        /// </summary>
        public ReadingRow Dup()
        {
            var recd = new ReadingRow(_addrStr, _row, _d2rOfDP, _isFirstGen)
            {
                _timeStamp = this._timeStamp
            };
            foreach (Reading rd in _readingsList)
            {
                recd._readingsList.Add(rd);
            }
            return recd;
        }

        public virtual string GetHeader()
        {
            string aUnits = "deg";
            string units = Reading.CelsiusUnits ? "°C" : "°F";
            return GetHeader(aUnits, units);
        }

        public virtual string GetHeader(string angleUnits, string units)
        {
            if (_readingsList.Count == 0)
                return null;
            var strRdng = new StringBuilder("Date/Time");

            foreach (Reading rd in _readingsList)
            {
                if (rd == null)
                    continue;
                int ch = rd.Channel;
                // Columns follow the runtime type name, so an unlisted type adds none. With a
                // comma, channel 3, deg and °C, a MemsReading adds ,Axis A-3(deg),Axis
                // B-3(deg),Axis C-3(deg),Temperature-3(°C).
                switch (rd.GetType().Name)
                {
                    case nameof(MemsReading):
                        strRdng.Append(String.Format("{0}Axis A-{1}({2}){0}Axis B-{1}({2}){0}Axis C-{1}({2})" +
                            "{0}Temperature-{1}({3})", _delim, ch, angleUnits, units));
                        break;
                    case nameof(TempReading):
                        strRdng.Append(String.Format("{0}Temperature-{1}({2})", _delim, ch, units));
                        break;
                    case nameof(ThermReading):
                        strRdng.Append(String.Format("{0}Temperature-{1}({2})", _delim, ch, units));
                        break;
                    case nameof(VibWireReading):
                        // The shared Reading.FreqUnits setting picks the Frequency or Digits label
                        // for the first of the two columns.
                        var fd = Reading.FreqUnits ? "Frequency" : "Digits";
                        strRdng.Append(String.Format("{0}{1}-{2}{0}Temperature-{3}({4})", _delim, fd, ch, ch, units));
                        break;
                    default: break;
                }
            }
            return strRdng.ToString();
        }

        public override string ToString()
        {
            if (_readingsList.Count == 0)
                return null;
            int[] decs = null;
            string[] props = null;
            var strRdng = new StringBuilder(TimeStamp ?? "");
            foreach (Reading rd in _readingsList)
            {
                if (rd == null)
                    continue;
                // Reset for each reading and advanced only by float or double values, so decs
                // holds one digit count for each numeric property, in order.
                int i = 0;
                var type = rd.GetType();
                var typeName = type.Name;
                // Fills props and decs by reference for this type name; a null props means the
                // reading adds no fields.
                GetPropsForRdng(typeName, ref decs, ref props);
                if (props != null)
                {
                    foreach (string property in props)
                    {
                        PropertyInfo prop = type.GetRuntimeProperties().FirstOrDefault(p =>
                            string.Equals(p.Name, property, StringComparison.OrdinalIgnoreCase));
                        strRdng.Append(_delim);
                        var value = prop.GetValue(rd, null);
                        // Floats and doubles use fixed-point with the next decs count: 12.3456f
                        // with 2 gives 12.35 in the culture's decimal mark. Other values use their
                        // own ToString.
                        if (typeof(float) == value.GetType())
                            strRdng.Append(((float)value).ToString(String.Format("F{0}", decs[i++])));
                        else if (typeof(double) == value.GetType())
                            strRdng.Append(((double)value).ToString(String.Format("F{0}", decs[i++])));
                        else strRdng.Append(value.ToString());
                    }
                }
            }
            return strRdng.ToString();
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
