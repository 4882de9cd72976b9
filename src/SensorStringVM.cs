/*
 * Discovers sensors on a serial Modbus bus, keeps their metadata and records timed readings from
 * them, exposing all state as bindable properties and commands. FindSensors builds the transport
 * and runs LoadSensors on a BackgroundWorker. LoadSensors probes each address with GetAddress,
 * reads model, serial number and firmware for each responder through ReadMetaData into Nodes, and
 * maps addresses to node indexes in SensorHash; LoadSensorsCompleted then publishes the result.
 * For recording, SetLastRow builds a row from the nodes' last readings, StoreTimerElapsed copies
 * it into RowQ and appends it to the temp file, and AddLastRow moves it into ReadingRows. The
 * mutex guards the queue and the abort flag, which the UI, worker and timer threads share.
 */
using Modbus;
using NLog;
using ProtocolHelper;
using ProtocolHelper.DataFieldTypes;
using ProtocolHelper.Serial;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Timers;
using System.Windows.Input;
using TransportReadWrite;
using TransportReadWrite.Models;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Text;
using AddressableStrings.SensorCore.Models;
using System.Linq;

namespace AddressableStrings.SensorCore
  {
  public class SensorStringVM : INotifyPropertyChanged
    {
		#region Fields

    /// <summary>
    /// RecIndex modes, and a baud index for callers.
    /// </summary>
    public const int B115200 = 1;
    public const int ONE_TIME = 0;
    public const int CONTINUOUS = 1;

    private static Logger _logger = LogManager.GetLogger("*");

    private bool _deltaQ = false;
    /// <summary>
    /// Set while StoreTimerElapsed runs. Overlapping timer ticks return at once when they see it,
    /// and StopStoreTimer waits for it to clear.
    /// </summary>
    private bool _inRecTmrElapsedHndlr = false;
    /// <summary>
    /// True from StartStoreTimer until the first tick, which then swaps the alignment delay for the
    /// real interval.
    /// </summary>
    private bool _firstCall = false;
    private bool _inStoreTimerElapsed = false;
    private bool _recording = false;

    private int _selectedUSB_idx = -1;

    /// <summary>
    /// Interval in the same units as the store timer's interval; StartStoreTimer compares against
    /// it to decide whether the timer must be rebuilt.
    /// </summary>
    private double _lastInterval = 0;

    private string _emailAddress = "";
    private string _findOrDiscon = "";
    private string _portName = "";
    private string _sampleInterval = "";
    private string _status = "";
    private string _stringType = "";

    /// <summary>
    /// Rows collected so far, filled only through AddLastRow from RowQ and bound by the view.
    /// </summary>
    private readonly ObservableCollection<ReadingRow> _readingRows = null;

    private BackgroundWorker _backGround = null;

    private System.Timers.Timer _retryTimer;
    private System.Timers.Timer _storeTimer;

    private ICommand _recordCmd = null;

    /// <summary>
    /// Addresses that answered during the last scan, in scan order; after LoadSensors it is kept in
    /// step with _nodes, so position n holds the address of node n.
    /// </summary>
    private List<byte> _sensorList = null;

    /// <summary>
    /// Shared by the UI, BackgroundWorker and timer threads to guard _abort, RowQ and ReadingRows,
    /// and while LastRow is built.
    /// </summary>
    private Mutex _mtx = new Mutex();
    /// <summary>
    /// Holds rows made by StoreTimerElapsed until AddLastRow moves them into ReadingRows;
    /// SaveTempRow writes the row at its head.
    /// </summary>
    private Queue<ReadingRow> _rowQ = new Queue<ReadingRow>();
    private ReadingRow _lastRow = null;

    /// <summary>
    /// Node built by the latest ReadMetaData call. LoadSensors clears it after each address, so
    /// null afterwards means that the metadata read failed.
    /// </summary>
    private NodeBase _currentNode = null;

    private List<NodeBase> _nodes = null;
    private List<string> _devices = null;

    #region Protected fields

    protected volatile bool _dataRecorded = false;
		protected bool _abort = false;
		protected bool _initializing = false;
		protected bool _isCelsius = true;
		protected bool _initDone = false;
		protected bool _recordBtnEnabled = false;
    protected bool _sensorSelected = false;
    protected byte _currentSensorAddr = 1;
    /// <summary>
    /// Exclusive upper bound of the default scan, so with no range given LoadSensors probes
    /// addresses 1 to 100.
    /// </summary>
    protected byte _lastIdx = 101;
    protected byte _newSensorAddr = 0;
    protected int _baudRateIdx = -1;
		protected int _currentBaud = 0;
		protected int _newBaudIdx = -1;
    /// <summary>
    /// Parallel to _baudPrescalers. BaudRateIdx and NewBaudIdx index both arrays, so they must stay
    /// the same length.
    /// </summary>
    protected int[] _baudRates = { 9600, 115200 };
    protected ushort[] _baudPrescalers = { 6, 12 };         // for 230,400 T3T4 values would be 3; 230,400 not available on C2000
    protected int _digsPrec = 2;
		protected int _displayIdx = 0;
		protected int _progress = 0;
		protected int _readings = 0;
		protected int _recIndex = -1;
		protected int _sensorCount = 0;
		protected int _sensors = 0;
		/// <summary>
		/// Number of consecutive silent addresses, counted after the first sensor has answered,
		/// that ends the scan in GetSensorCount.
		/// </summary>
		protected uint _missingAddresses = 10;
		protected uint _newSerialNum = 0;
		protected uint _serialNumber = 0;
		/// <summary>
		/// One slot per selected sensor, zeroed by ParseAddresses; ReadMetaData stores a serial
		/// number at slot DisplayIdx.
		/// </summary>
		protected uint[] _serialNums = null;
    /// <summary>
    /// Sum of every found node's InterSensorDelay, accumulated by LoadSensors and rounded up in
    /// MinReadInterval.
    /// </summary>
    protected float _minRdInterval = 0;
		protected string _dataPath = "";
		protected string _errorMsg = "";
		protected string _firmwareRev = "";
		protected string _hardwareRev = "";
		protected string _labelRdng1 = "";
		protected string _labelRdng2 = "";
		protected string _model = "";
		protected string _newSensorType = "";
		protected string _selectedAddress = "";
    protected string _tempFile = "";

    protected string[] _comNames = null;

    protected ICommand _findCmd = null;

    protected List<byte> _addressRange = null;
    protected List<string> _viewSensorList = null;

    protected Version _fwVersion = null;
    protected Version _hwVersion = null;

    protected Thread _loadThread = null;
    protected List<byte> _selectedSensors = null;
    protected ModbusTransportBase _transport;

    /// <summary>
    /// Maps a sensor address to its index in Nodes; SetLastRow and SetCurrentAddress depend on it
    /// to find a node.
    /// </summary>
    protected Dictionary<byte, int> _sensorHash = new Dictionary<byte, int>();
    /// <summary>
    /// Maps the model text read from a sensor to the model family used to build its node; two
    /// different keys share one value, and text that is not a key is rejected by ParseModel.
    /// </summary>
    protected Dictionary<string, string> _modelHash = new Dictionary<string, string>
                                                        {
                                                          { "6150E", "6150E" },
                                                          { "6151E", "6150E" },
                                                          { "8020-30", "8020-30" },
                                                          { "3810A", "3810A" },
                                                          { "3810B", "3810B" },
                                                        };
    #endregion

    #endregion

    #region Properties

    public event PropertyChangedEventHandler PropertyChanged;

    public List<byte> AddressRange
      {
      get { return _addressRange; }
      set
        {
        _addressRange = value;
        OnPropertyChanged("AddressRange");
        }
      }

    public bool BaudChangeEnab
      {
      // Baud may be changed only once a port is chosen and before a scan has completed.
      get { return ComSelected && !InitDone; }
      }

    public int BaudRateIdx
      {
      get { return _baudRateIdx; }
      set
        {
        if (_baudRateIdx == value) return;

        _baudRateIdx = value;

        OnPropertyChanged("BaudRateIdx");
        }
      }

    public int[] BaudRates
      {
      get { return _baudRates; }
      }

    public string[] ComNames
      {
      get { return _comNames; }
      set
        {
        _comNames = value;
        OnPropertyChanged("ComNames");
        }
      }

    public bool ComSelected
      {
      // A port named "NONE" counts as no selection, the same as an empty name.
      get { return !string.IsNullOrEmpty(PortName) && PortName != "NONE"; }
      }

    public int CurrentBaud
      {
      get { return _currentBaud; }
      }

    /// <summary>
    /// The node which corresponds to the current combo index
    /// </summary>
    public NodeBase CurrentNode
      {
      get { return _currentNode; }
      }

    public byte CurrentSensorAddress
      {
      get { return _currentSensorAddr; }
      }

    public string DataPath
      {
      get { return _dataPath; }
      }

    public bool DataRecorded
      {
      get { return _dataRecorded; }
      set 
      {
        if (value == _dataRecorded) return;
        _dataRecorded = value;
        OnPropertyChanged("DataRecorded");
      }
      }

    /// <summary>
    /// Indicates (one way) that there has been a change in the ReadingRows
    /// Didn't want to create a whole new collection
    /// </summary>
    public bool DeltaQ
      {
      get { return _deltaQ; }
      // Notifies only when set to true, so StoreTimerElapsed signals new queued rows and
      // AddLastRow can clear the flag without raising a second change.
      set
        {
        _deltaQ = value;
        if (!value)
          return;
        OnPropertyChanged("DeltaQ");
        }
      }

    public List<string> Devices
      {
      get { return _devices; }
      set
        {
        _devices = value;
        OnPropertyChanged("Devices");
        OnPropertyChanged("FindEnabled");
        }
      }

    public int DisplayIdx
      {
      get { return _displayIdx; }
      set { _displayIdx = value; }
      }

    public virtual bool EditOrient
    {
      get { return false; }
    }
      
    public string EmailAddress
      {
      get { return _emailAddress; }
      set
        {
        _emailAddress = value;
        OnPropertyChanged("EmailAddress");
        }
      }

    public virtual ICommand FindMySensors
      {
      get
        {
        return _findCmd ??
               (_findCmd = new DelegateCommand((() => FindSensors()), param => (_baudRateIdx >= 0 && _baudRateIdx < _baudPrescalers.Length)));
        }
      }

    public string FindOrDiscon
      {
      get { return _findOrDiscon; }
      set
        {
        _findOrDiscon = value;
        OnPropertyChanged("FindOrDiscon");
        }
      }

    public char FolderDelim
      {
      get { return Path.DirectorySeparatorChar; }
      }

    public Version FWversion
      {
      get { return _fwVersion; }
      set
        {
        _fwVersion = value;
        OnPropertyChanged("FWversion");
        }
      }

    public Version HWversion
      {
      get { return _hwVersion; }
      set
        {
        _hwVersion = value;
        OnPropertyChanged("HWversion");
        }
      }

    public bool InitDone
      {
      get { return _initDone; }
      set
        {
        if (_initDone == value) return;

        _initDone = value;

        OnPropertyChanged("InitDone");
        OnPropertyChanged("BaudChangeEnab");
        }
      }

    public bool Initializing
      {
      get { return _initializing; }
      protected set
        {
        _initializing = value;
        OnPropertyChanged("Initializing");
        }
      }

    public virtual bool IsMEMS
      {
      // The setter discards its value; the getter is derived from NewSensorTypeOrMN and is false
      // throughout a scan.
      get { return (NewSensorTypeOrMN.Contains("6150E") || NewSensorTypeOrMN.Contains("6151E")) && !Initializing; }
      set { }
      }

    public virtual bool IsVW
      {
      get { return NewSensorTypeOrMN.Contains("8020-30") && !Initializing; }
      set { }
      }

    public string LabelRdng1
      {
      get { return _labelRdng1; }
      set
        {
        _labelRdng1 = value;
        OnPropertyChanged("LabelRdng1");
        }
      }

    public string LabelRdng2
      {
      get { return _labelRdng2; }
      set
        {
        _labelRdng2 = value;
        OnPropertyChanged("LabelRdng2");
        }
      }

    public uint LastIdx
      {
      get { return _lastIdx; }
      }

    public double LastInterval
      {
      get { return _lastInterval; }
      }

    public ReadingRow LastRow
      {
      get { return _lastRow; }
      set { _lastRow = value; }
      }

    
    public int MinReadInterval  // for T3T4 read times were about 21ms Read, 12ms Write between each sensor
    {
      // Rounds the summed delay up before scaling, so a sum of 1.2 gives 2 and then 2000.
      get { return (int)(Math.Ceiling(_minRdInterval) * 1000); }
    }

    /// <summary>
    /// hash of model strings keyed by sensor model
    /// </summary>
    public Dictionary<string, string> ModelHash
      {
      get { return _modelHash; }
      }

    public string ModelNum
      {
      get { return _model; }
      set
        {
        _model = value;
        OnPropertyChanged("ModelNum");
        }
      }

    public Mutex Mtx
      {
      get { return _mtx; }
      }

    public int NewBaudIdx
      {
      get { return _newBaudIdx; }
      set
        {
        _newBaudIdx = value;
        OnPropertyChanged("NewBaudIdx");
        }
      }

    public int NewBaudRate
      {
      // Throws IndexOutOfRangeException while NewBaudIdx is -1, the value ResetVM leaves.
      get { return _baudRates[_newBaudIdx]; }
      }

    public byte NewSensorAddress
      {
      get { return _newSensorAddr; }
      set
        {
        _newSensorAddr = value;
        OnPropertyChanged("NewSensorAddress");
        }
      }

    public string NewSensorTypeOrMN
      {
      get { return _newSensorType; }
      set
        {
        _newSensorType = value;
        // The flags that depend on the type text are raised as well, so bindings on them refresh.
        OnPropertyChanged("NewSensorTypeOrMN");
        OnPropertyChanged("IsMEMS");
        OnPropertyChanged("IsVW");
        OnPropertyChanged("EditOrient");
        }
      }

    public uint NewSerialNum
      {
      get { return _newSerialNum; }
      set
        {
        _newSerialNum = value;
        OnPropertyChanged("NewSerialNum");
        }
      }

    public List<NodeBase> Nodes
      {
      get { return _nodes; }
      }

    public bool PortChanged
      {
      get;
      set;
      }

    public string PortName
      {
      get { return _portName; }
      set
        {
        if (_portName == value) return;
        _portName = value;

        // Marks the transport as stale; FindSensors rebuilds it on its next run and then clears
        // the flag.
        PortChanged = true;
        OnPropertyChanged("PortName");
        OnPropertyChanged("ComSelected");
        OnPropertyChanged("BaudChangeEnab");
        }
      }

    public int Progress
      {
      get { return _progress; }
      set
        {
        _progress = value;
        OnPropertyChanged("Progress");
        }
      }

    public ObservableCollection<ReadingRow> ReadingRows
      {
      get { return _readingRows; }
      }

    public int Readings
      {
      get { return _readings; }
      set
        {
        _readings = value;
        OnPropertyChanged("Readings");
        }
      }

    public ICommand Record
      {
      get
        {
        return _recordCmd ??
               (_recordCmd = new DelegateCommand((() => DoRecord()), param => _recordBtnEnabled));
        }
      }

    public int RecIndex
      {
      get { return _recIndex; }
      set
        {
        _recIndex = value;
        OnPropertyChanged("RecIndex");
        }
      }
    public bool Recording
      {
      get { return _recording; }
      protected set
        {
        if (_recording == value) return;
        _recording = value;
        OnPropertyChanged("Recording");
        }
      }

    public bool RecordBtnEnabled
      {
      get { return _recordBtnEnabled; }
      set
        {
        _recordBtnEnabled = value;
        OnPropertyChanged("RecordBtnEnabled");
        }
      }
    public Queue<ReadingRow> RowQ
      {
      get { return _rowQ; }
      }

    public string SampleInterval
      {
      get { return _sampleInterval; }
      set
        {
        _sampleInterval = value;
        OnPropertyChanged("SampleInterval");
        }
      }

    public string SelectedAddress
      {
      get { return _selectedAddress; }
      set
        {
        if (_selectedAddress == value) return;

        _selectedAddress = value;
        OnPropertyChanged("SelectedAddress");
        }
      }
    public List<byte> SelectedSensors
      {
      get { return _selectedSensors; }
      }
    public int SelectedUSB_Idx
      {
      get { return _selectedUSB_idx; }
      set
        {
        _selectedUSB_idx = value;
        OnPropertyChanged("SelectedUSB_Idx");
        }
      }
    public int SensorCount
      {
      get { return _sensorCount; }
      set
        {
        _sensorCount = value;
        OnPropertyChanged("SensorCount");
        }
      }

    /// <summary>
    /// hash of list index keyed by sensor address
    /// </summary>
    public Dictionary<byte, int> SensorHash
      {
      get { return _sensorHash; }
      }
    public List<byte> SensorList
      {
      get { return _sensorList; }
      set
        {
        _sensorList = value;
        OnPropertyChanged("SensorList");
        }
      }
    public int Sensors
      {
      get { return _sensors; }
      set
        {
        _sensors = value;
        OnPropertyChanged("Sensors");
        }
      }
    public bool SensorSelected
      {
      get { return _sensorSelected; }
      set
        {
        if (_sensorSelected == value) return;
        _sensorSelected = value;
        OnPropertyChanged("SensorSelected");
        }
      }
    public uint SerialNumber
      {
      get { return _serialNumber; }
      set
        {
        _serialNumber = value;
        OnPropertyChanged("SerialNumber");
        }
      }
    public uint[] SerialNumbers
      {
      get { return _serialNums; }
      }

    public string Status
      {
      get { return _status; }
      set
        {
        _status = value;
        OnPropertyChanged("Status");
        }
      }
    public string StringType
      {
      get { return _stringType; }
      set
        {
        _stringType = value;
        OnPropertyChanged("StringType");
        }
      }
    public ModbusTransportBase Transport
      {
      get { return _transport; }
      }

    public string TempFile
      {
      get { return _tempFile; }
      set { _tempFile = value; }
      }

    public bool IsCelsius
      {
      get { return _isCelsius; }
      set
        {
        _isCelsius = value;
        OnPropertyChanged("IsCelsius");

        // Also switches the static display unit used by every Reading.
        UpdateRowsTemp();
        }
      }

    public List<string> ViewSensorList
      {
      get { return _viewSensorList; }
      set
        {
        _viewSensorList = value;
        OnPropertyChanged("ViewSensorList");
        }
      }

    #endregion Properties

    #region Constructors

    public SensorStringVM()
      {
      _readingRows = new ObservableCollection<ReadingRow>();
      // Data goes to a fixed Data subfolder under the user's local application data, created on
      // construction if it is missing.
      _dataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      _dataPath = _dataPath + FolderDelim + "Caltetix"+FolderDelim+ "ASR" + FolderDelim + "Data";

      if (!Directory.Exists(_dataPath))
        {
        Directory.CreateDirectory(_dataPath);
        }
      }

    public SensorStringVM(Dictionary<string, string> modelHash)
      : this()
      {
      // Replaces the default model table, which changes which model strings ParseModel accepts.
      _modelHash = modelHash;
      }

    public SensorStringVM(string portName)
      : this(portName, 9600, 2)
      {
      }

    public SensorStringVM(string portName, int baudRate, int digsPrec)
      : this()
      {
      CreateTransport(portName, baudRate);

      // Setting PortName marks the port as changed, and the next line clears that, so the first
      // FindSensors reuses the transport just created.
      PortName = _transport.SerialPortName;
      PortChanged = false;

      _digsPrec = digsPrec;
      }
		#endregion Constructors

		#region Methods

		/// <summary>
		/// Moves the oldest queued row into ReadingRows under the mutex. With an empty queue,
		/// Dequeue throws InvalidOperationException, which is logged; DataRecorded has already been
		/// set to true by then.
		/// </summary>
		public void AddLastRow()
		{
			Mtx.WaitOne();

			try
			{
				DataRecorded = true;

				ReadingRows.Add(_rowQ.Dequeue());
				Readings = ReadingRows.Count;

				// Resets the flag without notifying, so the next StoreTimerElapsed can raise
				// DeltaQ again.
				DeltaQ = false;
			}
      catch (Exception e)
      {
				WriteToLog("Exception in AddLastRow(): " + e.Message);
			}
			finally
			{
				Mtx.ReleaseMutex();
			}
		}
    /// <summary>
    /// Re-parses SelectedAddress and derives a sample interval in seconds. RecIndex is held at -1
    /// during the change and restored afterwards, with negative values restored as 0.
    /// </summary>
    public virtual void AddressChanged()
      {
      uint cnt = 0;
      uint intvl = 0;
      int idx = RecIndex < 0 ? 0 : RecIndex;

      RecIndex = -1;
      
      if (!ParseAddresses(SelectedAddress))
        {
        SensorSelected = false;
        return;
        }

      cnt = (uint)SelectedSensors.Count;
      // Floor of 3 seconds. With MinReadInterval 2000, intvl is max(3, 2) = 3.
      intvl = (uint)Math.Max(3, MinReadInterval / 1000);

      // When none of the typed addresses match a found sensor, the text is dropped from the list
      // of choices.
      if(cnt == 0)
      {
        // May not be adding if empty set
        ViewSensorList.Remove(SelectedAddress);
        return;
      }

      // The larger of the last timer interval in seconds and intvl; for example, a LastInterval of
      // 50 gives 0.05, so SampleInterval becomes "3".
      SampleInterval = Math.Max(LastInterval / 1000, (double)intvl).ToString();
      RecIndex = idx;
      }
    /// <summary>
    /// Accepts only digit lists and ranges joined by commas. On a mismatch it nulls both
    /// AddressRange and ViewSensorList, so the empty string that ResetVM passes clears them. Valid
    /// text is added once to the choices and becomes SelectedAddress.
    /// </summary>
    public bool CheckAddresses(string addresses)
      {
      if (!IsAddrCoarseMatch(addresses))
        {
        AddressRange = null;
        ViewSensorList = null;
        return false;
        }

      AddressRange = ParseAddressText(addresses);

      if (ViewSensorList == null) ViewSensorList = new List<string>();

      if(!ViewSensorList.Contains(addresses)) ViewSensorList.Add(addresses);

      SelectedAddress = addresses;
      return true;
      }

    public virtual void ClearData()
      {
      DeltaQ = false;
      Mtx.WaitOne();
      _rowQ.Clear();
      LastRow = null;
      ReadingRows.Clear();
      Mtx.ReleaseMutex();
      Readings = 0;
      Status = string.Empty;
      DataRecorded = false;
      // Sets the field without notifying, so the Record command enables only after a requery.
      _recordBtnEnabled = true;
      }

    /// <summary>
    /// Tries up to three times, sleeping 50 ms after each IOException. After the third failure it
    /// returns without an error; other exception types propagate.
    /// </summary>
    public void DeleteFile(string path)
      {
      int tryCount = 3;

      while (tryCount-- > 0)
        {
        try
          {
          if (File.Exists(path))
            File.Delete(path);
          }
        catch (IOException e)
          {
          WriteToLog("Exception deleting file: " + e.Message + ", File="+path+", trying again", 50);
          continue;
          }
        return;
        }
      }

    /// <summary>
    /// Stops a running scan: _abort is set under the mutex so GetSensorCount sees it at its next
    /// check, then a 50 ms pause lets the current transaction finish before the transport is
    /// disposed.
    /// </summary>
    public async void Disconnect()
      {
      if (Transport == null)
        return;

      Mtx.WaitOne();
      _abort = true;
      Mtx.ReleaseMutex();
      Thread.Sleep(50);
      Transport.Dispose();
      _transport = null;
      if (_loadThread != null) _loadThread.Abort();
      }

    // Used by the Wpf ContinuousReadVM
    public void FindSensors(List<byte> addrRange)
      {
      _addressRange = addrRange;
      FindSensors();
      }

    /// <summary>
    /// Either disconnects, when the button reads "Disconnect", or starts a scan on a
    /// BackgroundWorker. The transport is created when there is none or when the port changed. The
    /// address range falls back to the single numeric entries of ViewSensorList, so entries such as
    /// "1-5" or "ALL" are skipped.
    /// </summary>
    public virtual void FindSensors()
      {
      if (!ComSelected) return;

      if (FindOrDiscon == "Disconnect")
        {
        ResetVM("");
        return;
        }

      // Needs a valid BaudRateIdx; the FindMySensors command enforces this, but direct calls and
      // RetryTimer_Elapsed do not check it.
      _currentBaud = _baudRates[_baudRateIdx];

      if (Transport == null || PortChanged)
        CreateTransport(PortName, _currentBaud);

      PortChanged = false;

      if(_addressRange == null && ViewSensorList != null)
        {
        _addressRange = new List<byte>();
        byte adr;
        foreach (string str in ViewSensorList)
          {
          if (byte.TryParse(str, out adr)) _addressRange.Add(adr);
          }
        }

      ViewSensorList = null;
      _abort = false;
      Status = "Finding sensors...";
      SensorCount = 0;
      Progress = 0;
      // One statement sets Initializing to true and InitDone to false.
      InitDone = !(Initializing = true);

      _backGround = new BackgroundWorker();
      _backGround.WorkerReportsProgress = false;
      _backGround.WorkerSupportsCancellation = true;
      // RunWorkerCompleted is raised on the synchronization context that started the worker,
      // normally the UI thread.
      _backGround.RunWorkerCompleted += BackGroundTaskCompleted;
      _backGround.DoWork += DoBackGroundWork;
      _backGround.RunWorkerAsync();
      }

    public void InitiateRecording()
      {
      Mtx.WaitOne();
      DataRecorded = true;
      Recording = true;
      Mtx.ReleaseMutex();
      }
    public void InvalidateRequery()
      {
      CommandManager.InvalidateRequerySuggested();
      }

    public static bool IsAddrCoarseMatch(string addrStr)
      {
      if ( addrStr == null )
        return false;

      // Accepts forms such as "3", "1-5" or "1-5,9,12-10" with no spaces. Values over 255 still
      // match here and are rejected later by ParseAddressText.
      string pattern = @"^(\d+(-\d+)?)(,\d+(-\d+)?)*$";

      return Regex.IsMatch(addrStr, pattern);
      }

    /// <summary>
    /// Fills in _selectedSensors and _serialNums 
    /// </summary>
    /// <param name="addrStr">The address string to be parsed</param>
    /// <returns>true if the addresses and consequently the hash was changed, false otherwise</returns>
    public bool ParseAddresses(string addrStr)
      {
      List<byte> sensSelect = new List<byte>();

      // using an 'ugly' test that also selects the first address (VM will catch this)
      if (string.IsNullOrEmpty(addrStr))
        addrStr = SelectedAddress = SensorList[0].ToString();

      if(! IsAddrCoarseMatch(addrStr))
        {
        if(addrStr == "ALL")
          {
          // "ALL" uses the SensorList instance itself rather than a copy, so later changes to one
          // list show in the other.
          sensSelect = SensorList;
          }
        }
      else
        {
        List<byte> list = ParseAddressText(addrStr);

        if (list != null)
          {
          // Addresses that did not answer the scan are dropped, so "1-5" with sensors at 2 and 4
          // selects only 2 and 4.
          foreach (byte li in list)
            if (SensorList.Contains(li)) sensSelect.Add(li);
          }
        }

      // Resets the serial-number slots to match the new selection, one zero per selected sensor.
      _serialNums = new uint[sensSelect.Count];
      int ix = 0;

      foreach (byte sensor in sensSelect)
        {
        _serialNums[ix++] = 0u;
        }

      _selectedSensors = sensSelect;

      return true;
      }

    /// <summary>
    /// Expands comma-separated values and ranges in the order written. A descending range counts
    /// down, so "1-3,7,10-8" gives 1,2,3,7,10,9,8, and "5-5" gives 5. Any value that is not a byte
    /// makes the whole result null.
    /// </summary>
    public static List<byte> ParseAddressText(string addrStr)
      {
      string[] vals = addrStr.Split(',');
      List<byte> byteAddrs = new List<byte>();

      try
        {
        foreach (string val in vals)
          {
          if (val.Contains("-"))
            {
            string[] minMax = val.Split('-');

            byte start = byte.Parse(minMax[0]);
            byte end = byte.Parse(minMax[1]);

            if (start < end)
              for (int addr = start; addr <= end; addr++)
                {
                byteAddrs.Add((byte)addr);
                }
            else if (start > end)
              for (int addr = start; addr >= end; addr--)
                {
                byteAddrs.Add((byte)addr);
                }
            else
              byteAddrs.Add(start);
            }
          else
            byteAddrs.Add(byte.Parse(val));
          }
        }
      catch (Exception)
        {
        return null;
        }

      return byteAddrs;
      }

    /// <summary>
    /// Reads model text, serial number and version word from one sensor and builds _currentNode
    /// from them. The stage name goes into the log if a step throws; a throw leaves _currentNode
    /// and SensorSelected unchanged.
    /// </summary>
    public void ReadMetaData(byte address)
      {
      Modbus.ReadHoldingRegistersQuery query = new Modbus.ReadHoldingRegistersQuery(address, 513, 8);
      ModbusGenericReadBlockResponse modelResp = new ModbusGenericReadBlockResponse(8);  // returns 42|43|15|0 144|16|144|2 0|0|0|0 0|0 only 16??

      string whichCallWasMade = "Transport";

      try
        {
        _transport.SendAndReceive(query, modelResp, 3, 300);

        whichCallWasMade = "ParseModel";

        // This is ugly, shouldn't have to manipulate the bytes like this
        ModelNum = ParseModel(System.Text.Encoding.UTF8.GetString(modelResp.Bytes, 0, modelResp.Bytes.Length).Trim('\0'));

        ReadLongRegisterResponse longResp = new ReadLongRegisterResponse(Int32ByteOrder.LowHigh);
        ushort leastSig = 9;      // A09 - Load Serial Number from Flash   (521)
        _transport.SendAndReceive(new ReadLongRegisterQuery(address, leastSig), longResp, 3, 100);

        // Serial values above 9999999 are stored as 0 rather than rejected, and the node is still
        // built.
        if (longResp.Data.Value > 9999999)             //  The new "Suffix" Posbility !!
          {

          Debug.WriteLine($"Invalid {_model} Serial #: {_serialNumber}");
          WriteToLog($"Invalid {_model} Serial #: {longResp.Data.Value}");

          SerialNumber = 0;
          }
        else
          {
          whichCallWasMade = "SerialNumber";

          SerialNumber = longResp.Data.Value;

          // The array exists only after ParseAddresses, and DisplayIdx must be a valid slot in it.
          if (_serialNums != null)
            SerialNumbers[DisplayIdx] = SerialNumber;
          }

        longResp = new ReadLongRegisterResponse(Int32ByteOrder.LowHigh);
        leastSig = 11;      // A11 - Firmware Version  (65536*11 + 523)
        _transport.SendAndReceive(new ReadLongRegisterQuery(address, leastSig), longResp, 3, 100);

        whichCallWasMade = "Firmware";

        // HdwrVerMinor is always null unless explicitly set, which happens only if SN > 9999999 (this is the "new" ID now no longer validating S/N)
        uint versionWord = longResp.Data.Value;

        // The 32-bit version word is split into its lower and upper 16 bits, which go to NodeBase
        // in that order; the FWversion and HWversion below are read back from the node.
        _currentNode = new NodeBase(address, ModelNum, ModelHash[ModelNum], SerialNumber, (ushort)(versionWord & 0xFFFF), (ushort)((versionWord >> 16) & 0xFFFF));

        FWversion = new Version(CurrentNode.FmwrVerMajor, CurrentNode.FmwrVerMinor);
        HWversion = new Version(CurrentNode.HdwrVerMajor, CurrentNode.HdwrVerMinor);

        SensorSelected = true;
        }
      catch (Exception e)
        {
        WriteToLog(String.Format("Exception reading VW MetaData at address {0} ({1}): {2}", address, whichCallWasMade, e.Message));
        }
      }

		/// <summary>
		/// Returns the view model to its unscanned state: recording stops, the port closes, and the
		/// setting text is checked again. An empty setting clears AddressRange and ViewSensorList,
		/// so the next scan covers the full default range. Nodes must not be null here, which a
		/// completed scan ensures.
		/// </summary>
		public virtual void ResetVM(string setting)
		{
			StopStoreTimer();

			Disconnect();

			Status = "Reading stopped!";

			Sensors = 0;
			CheckAddresses(setting);
			InitDone = false;
			LastRow = null;

			Nodes.Clear();
			RowQ.Clear();
			_sensorHash.Clear();
			NewSensorTypeOrMN = "Unknown";
			NewSerialNum = 0;
			NewSensorAddress = 0;
			NewBaudIdx = -1;
		}
    /// <summary>
    /// FileMode.Create replaces any existing file. The header comes from the first row, so at least
    /// one row is needed, and the file is already created before that row is read.
    /// </summary>
    public virtual void SaveData(string path, bool overwrite)
      {
      FileStream fs = new FileStream(path,  System.IO.FileMode.Create, System.IO.FileAccess.Write);
      StreamWriter sw = null;

      Status = "Saving data...";
      sw = new StreamWriter(fs, Encoding.UTF8);
      try
        {
        sw.WriteLine(_readingRows[0].GetHeader());

        foreach (ReadingRow row in _readingRows)
          sw.WriteLine(row.ToString());

        sw.Flush();
        }
      finally
        {
        sw.Close();
        }
      Status = "";
      }

    /// <summary>
    /// File.Copy without the overwrite flag throws if destPath exists, and the source is then kept.
    /// On success the temp file is removed with DeleteFile's retries.
    /// </summary>
    public virtual void SaveTempData(string srcPath, string destPath)
    {
      Status = "Saving temp data...";

      File.Copy(srcPath, destPath);
      DeleteFile(srcPath);

      Status = "";
    }

    /// <summary>
    /// Appends the newest row of RowQ to the file, creating the file if needed, and writes the
    /// header first when that row is row 1. Errors are logged with the stage reached and then
    /// rethrown to StoreTimerElapsed.
    /// </summary>
    public void SaveTempRow(string fileName)
      {
      string errPhase = "opening file stream";
      StreamWriter sw = null;

      try
        {
        FileStream fs = new FileStream(fileName, System.IO.FileMode.Append, System.IO.FileAccess.Write);
        sw = new StreamWriter(fs, Encoding.UTF8);

        errPhase = "peeking into RowQ";
        ReadingRow row = _rowQ.Last();

        if (row.Row == 1)
          {
          errPhase = "getting header";

          string header = row.GetHeader();

          errPhase = "writing header";
          sw.WriteLine(header);
          }
        errPhase = "writing row";
        sw.WriteLine(row.ToString());

        sw.Flush();

        errPhase = "disposing stream";
        sw.Close();
        }
      catch (Exception e)
        {
        WriteToLog("Exception while " + errPhase + ": " + e.Message);
        throw;
        }
      finally
        {
        if (sw != null) sw.Close();
        }
      }
    /// <summary>
    /// Sets the _selectedSensors (a list of addresses);
    /// and if the sensorlist contains a valid address
    /// returns the index of that address in the hash
    /// </summary>
    /// <param name="addr">The address of interest</param>
    /// <returns>The index of the address in the hash</returns>
    public int SetCurrentAddress(string addr)
      {
      int idx = 0;

      if (addr.ToUpper() == "ALL")
        {
        NewSensorAddress = SensorList[0];
        _selectedSensors = SensorList;
        }
      else
        {
        // assume it's a valid address for now
        try
          {
          NewSensorAddress = byte.Parse(addr);
          }
        catch (FormatException)
          {
          NewSensorAddress = SensorList[0];
          }

        _selectedSensors = new List<byte>();
        SelectedSensors.Add(NewSensorAddress);
        }

      try
        {
        idx = SensorHash[NewSensorAddress];
        }
      catch (KeyNotFoundException)
        {
        idx = 0;

        NewSensorAddress = Nodes[idx].Address;
        _selectedSensors.Clear();
        SelectedSensors.Add(NewSensorAddress);
        }

      return idx == SensorList.Count ? 0 : idx;
      }


    /// <summary>
    /// Builds the next row, numbered ReadingRows.Count + 1, from each selected node's LastRead.
    /// Every selected address must be a key of SensorHash.
    /// </summary>
    public void SetLastRow()
    {
      Mtx.WaitOne();

      int rowCnt = ReadingRows.Count + 1;  // The next row ready for reading
      ReadingRow row = new ReadingRow(_selectedSensors.ToArray(), rowCnt, _digsPrec, isFirstGen: true);

      foreach(byte selAddr in _selectedSensors)
      {
        int idx = SensorHash[selAddr];
        row.AddDrop(_nodes[idx].LastRead);
      }
      LastRow = row;

      Mtx.ReleaseMutex();
    }

    /// <summary>
    /// Rebuilds the timer only when none exists or the interval changed; otherwise the existing
    /// timer restarts as it is. The first tick is delayed so that ticks fall on whole-second
    /// multiples of the interval within the minute.
    /// </summary>
    public void StartStoreTimer(double interval)
      {
      if (_storeTimer == null || _lastInterval != interval)
        {
        if (_storeTimer != null)
          {
          _storeTimer.Elapsed -= StoreTimerElapsed;
          _storeTimer.Dispose();
          }

        _lastInterval = interval;

        DateTime nwTime = DateTime.Now;
        double firstInt = interval;
        int intervalSeconds = (int)(interval / 1000);

        // compute delay, This will not work if one wants to space anything farther than less than 60 seconds apart
        // level 3->50ms 20Hz I think or so  level4->134 ms
        if (nwTime.Second + intervalSeconds > 60)
          {
          // Example: at 58.400 s with a 5000 interval, 58 + 5 exceeds 60, so the first tick waits
          // 2 * 1000 - 400 = 1600 until the next minute starts.
          firstInt = ((60 - nwTime.Second) * 1000 - nwTime.Millisecond);
          WriteToLog($"New First Interval: {firstInt}, Time: {nwTime.ToString("HH:mm:ss.fff")}");
          }
        else
          {
          try
            {
            // Example: at 17.250 s with a 5000 interval, ((60 - 17) % 5) * 1000 - 250 = 2750, so
            // the first tick lands at 20.000. Below 1000, intervalSeconds is 0, the modulo throws
            // DivideByZeroException, and firstInt stays equal to the interval, as with the 50 used
            // by DoRecord.
            firstInt = (( (60 - nwTime.Second) % intervalSeconds) * 1000 - nwTime.Millisecond);
            WriteToLog($"New First Interval: {firstInt}, Time: {nwTime.ToString("HH:mm:ss.fff")}");
            }
          catch (DivideByZeroException) { }
          }
        
        _firstCall = true;

        // A delay of zero or less, for example at exactly 20.000 s with 5000, falls back to a full
        // interval.
        firstInt = (firstInt <= 0d) ? interval : firstInt;                      // A Zero Interval Starts Immediately in 1 millisecond (so to speak)
        _storeTimer = new System.Timers.Timer(firstInt);
        _storeTimer.AutoReset = true;
        _storeTimer.Elapsed += StoreTimerElapsed;
        _inStoreTimerElapsed = false;
        }

      _storeTimer.Start();
      Recording = true;
      }
    public void StopStoreTimer()
      {
      if (_storeTimer == null)
        return;

      long nowTicks = DateTime.Now.Ticks;
      long lastTicks = nowTicks;

      // Busy-waits for up to 5000 ms while a tick is still running, so the timer is not stopped in
      // the middle of storing a row.
      while (_inStoreTimerElapsed && nowTicks - lastTicks < TimeSpan.TicksPerMillisecond * 5000)
        nowTicks = DateTime.Now.Ticks;

      _storeTimer.Stop();
      Recording = false;
      }

    /// <summary>
    /// Called when there's no Transport after FindSensors
    /// indicates that corresponding low Baud rate is present
    /// </summary>
    public void TryNextBaud()
      {
      // Moves to the next baud rate and wraps after the last: index 1 becomes 2, which is out of
      // range, so it becomes 0. It then closes the port and rescans after 100 ms on a one-shot
      // timer thread, and PortChanged forces FindSensors to build a new transport.
      InitDone = false;

      int idx = BaudRateIdx + 1;

      BaudRateIdx = idx;

      if (!(idx < _baudRates.Length))
        BaudRateIdx = 0;

      PortChanged = true;

      Disconnect();

      if (_retryTimer == null)
        {
        _retryTimer = new System.Timers.Timer(100);
        _retryTimer.AutoReset = false;

        _retryTimer.Elapsed += RetryTimer_Elapsed;
        }

      _retryTimer.Start();
      }

    /// <summary>
    /// Copies the current node's serial number and model into the editable fields and mirrors the
    /// current baud index, so edits start from the sensor's present values.
    /// </summary>
    public void UpdateDropMetaData(byte addr)
      {
      if(CurrentNode != null)
        {
        NewSerialNum = SerialNumber = CurrentNode.SerialNum;
        NewSensorTypeOrMN = ModelNum = CurrentNode.Model;
        }

      _currentSensorAddr = addr;

      NewBaudIdx = BaudRateIdx;
      }
    #endregion Methods

    #region Protected Methods

    protected void CreateTransport(string port, int baud)
      {
      //  Create Serial Port
      SerialPortParameters parameters = new SerialPortParameters(baud, 8) { Stopbits = System.IO.Ports.StopBits.One, Parity = System.IO.Ports.Parity.None, Name = port, ReadTimeout = 300, WriteTimeout = 175 };

      //  Create Port Manager
      IPortManager portMgr = new SerialPortManager(parameters);

      //  Create Transport
      _transport = new Transport(portMgr);
      }
    /// <summary>
    /// Starts a one-shot recording. RecIndex ONE_TIME makes StoreTimerElapsed stop the timer after
    /// its first tick, and with an interval of 50 that tick comes after 50.
    /// </summary>
    protected void DoRecord()
      {
      _recordBtnEnabled = false;

      Recording = true;
      Status = "Wait...";
      RecIndex = ONE_TIME;
      StartStoreTimer(50);
      }

    /// <summary>
    /// Override this for each sensor type
    /// </summary>
    /// <param name="address">The starting address in the flash that we can write to</param>
    /// <returns>What the address was or what it was set to</returns>
    protected virtual ushort GetAddress(ushort address)
      {
      CommonDataQuery query = new CommonDataQuery((byte)address, 512, 1);

      CommonDataResponse addrResp = new CommonDataResponse(true); // not responding with correct data type

      // Index increments the flash
      _transport.SendAndReceive(query, addrResp, receivedDataSize: 2, flushreceiveBufferBeforeTransaction: 500);

      byte[] resp = addrResp.AsBytes();

      // Bytes 3 and 4 of the response are combined high byte first, so 0x01 and 0x2C give 300.
      ushort retval = (ushort)((resp[3] * 256) + resp[4]);

      return retval;
      }

    /// <summary>
    /// Does not set Nodes or Hash
    /// </summary>
    /// <returns></returns>
    protected virtual List<byte> GetSensorCount()
      {
      bool hadAnyoneYet = false;
      int missingSensors = 0;
      List<byte> count = new List<byte>();
      string msg = "";

      foreach (byte addr in _addressRange)
        {
        try
          {
          GetAddress(addr);
          count.Add(addr);
          hadAnyoneYet = true;
          missingSensors = 0;
          }
        catch (Exception e)
          {
          if (hadAnyoneYet)
            missingSensors++;  // Don't have anyone yet - don't increment, can have a 40-60 rdoffset!!

          msg = $"Exception in 'GetAddress' at address {addr}: { e.Message }";
          WriteConsole(msg);
          WriteToLog(msg);
          }

        // SensorCount counts every probed address, but Progress skips the iteration that ends the
        // scan.
        SensorCount++;
				Mtx.WaitOne();

        // _abort is read under the mutex because Disconnect writes it from another thread.
        if ( (hadAnyoneYet && missingSensors >= _missingAddresses) || _abort)
				{
					Mtx.ReleaseMutex();
          break;
					}

				Progress++;
				Mtx.ReleaseMutex();
				}

      return count;
      }
    /// <summary>
    /// Runs on the worker thread. It finds the responders, reads each one's metadata, and then
    /// makes SensorList, Nodes and SensorHash agree. Failures are logged and the scan ends with
    /// whatever was built so far.
    /// </summary>
    protected void LoadSensors()
      {
      try
        {
        _sensors = 0;
        _minRdInterval = 0;

        if (_addressRange == null || _addressRange.Count == 0)
          {
          _addressRange = new List<byte>();
          for (byte addr = 1; addr < _lastIdx; addr++) _addressRange.Add(addr);
          }

        SensorList = GetSensorCount();

        if (SensorList != null)
          {
          Sensors = SensorList.Count;
          }
        else
          {
          Status = "No sensors found!";
          return;
          }

        List<string> devices = new List<string>();

        if (SensorList != null && Sensors > 0)
          {
          _nodes = new List<NodeBase>();

          foreach (byte idx in SensorList)
            {
            ReadMetaData(idx);

            if (_currentNode == null)
              continue;

            _nodes.Add(_currentNode);

            // Only sensors whose metadata read succeeded add to the minimum read interval.
            _minRdInterval += _currentNode.InterSensorDelay;

            _currentNode = null;
            }

          // Build Hash + Devices (S for Sensors)
          for (int ix = 0; ix < _nodes.Count; ix++)
            {
            // Dictionary.Add throws on an address that is already present, so the hash must start
            // empty, as ResetVM leaves it.
            _sensorHash.Add(_nodes[ix].Address, ix);
            devices.Add(_nodes[ix].Address.ToString());
            }
          }

        // Addresses whose metadata failed are removed, so SensorList position n again matches
        // Nodes index n.
        if (devices.Count != Sensors)
          {
          Sensors = devices.Count;
          SensorList.Clear();

          byte cnt = 0;
          bool worked = false;
          foreach (string counter in devices)
            {
            worked = byte.TryParse(counter, out cnt);

            if (worked)
              SensorList.Add(cnt);
            }
          }

        // "ALL" is offered only when more than one sensor can be chosen.
        if (devices.Count > 1)
          devices.Add("ALL");

        ViewSensorList = devices;

        Status = "";
        }
      catch (Exception e)
        {
        string msg = $"Exception in 'LoadSensors': { e.Message }";
        WriteConsole(msg);
        WriteToLog(msg);
        }
      }
    /// <summary>
    /// Exact, case-sensitive match against the ModelHash keys; anything else gives "".
    /// </summary>
    protected string ParseModel(string input)
      {
      foreach(string key in ModelHash.Keys)
        {
        if(input == key) return input;
        }

      return "";
      }
    /// <summary>
    /// Reads the temperature at the specified address (multi-drop) if possible
    /// </summary>
    /// <param name="address"></param>
    /// <returns>The Reading at the address</returns>
    protected Reading ReadInternalTemp(Address address)
    {
      // ReadInternalTemp and ReadThermistor differ only in the register queried, 257 here and 256
      // below.
      CommonDataQuery query = new CommonDataQuery(address.Sensor, 257);
      CommonDataResponse tempResp = new CommonDataResponse(address.Sensor);

      _transport.SendAndReceive(query, tempResp);

      return tempResp.SensorReading;
    }

    /// <summary>
    /// Reads the temperature at the specified address (multi-drop) if possible
    /// </summary>
    /// <param name="address"></param>
    /// <returns>The Reading at the address</returns>
    protected Reading ReadThermistor(Address address)
    {
      CommonDataQuery query = new CommonDataQuery(address.Sensor, 256);
      CommonDataResponse tempResp = new CommonDataResponse(address.Sensor);

      _transport.SendAndReceive(query, tempResp);

      return tempResp.SensorReading;
    }
    /// <summary>
    /// Waits up to 100 ms; the caller must release the mutex only when this returns true.
    /// </summary>
    protected bool SetMtx()
    {
      return Mtx.WaitOne(100);
    }

    /// <summary>
    /// Sleeps the calling thread after logging; DeleteFile uses this to space out its retries.
    /// </summary>
    protected void WriteToLog(string msg, int delay)
      {
      WriteToLog(msg);
      Thread.Sleep(delay);
      }

    protected void WriteToLog(string msg)
      {
      _logger.Error(msg);
      }

    #endregion Protected Methods

    #region Private Methods
    
    /// <summary>
    /// SensorCount is overwritten with the number of sensors kept, replacing the probe counter from
    /// the scan. InitDone becomes true even when nothing was found.
    /// </summary>
    private void LoadSensorsCompleted()
      {
      if( (SensorCount = SensorList.Count) == 0)
        {
        _backGround.Dispose();
        InitDone = !(Initializing = false);
        return;
        }

      NewSensorAddress = SensorList[0];
      InitDone = !(Initializing = false);
      }
    private void UpdateRowsTemp()
      {
      Reading.CelsiusUnits = _isCelsius;
      }

    private void WriteConsole(string msg)
      {
      Console.Write(msg);
      }

    protected void DoBackGroundWork(object sender, DoWorkEventArgs e)
      {
        // Runs on the worker thread, so the property notifications raised from here and from
        // LoadSensors come from off the UI thread.
        Initializing = true;
        LoadSensors();
      }
    
    protected void BackGroundTaskCompleted(object sender, RunWorkerCompletedEventArgs e)
      {
      LoadSensorsCompleted();
      _backGround.Dispose();
      }

    private void LastRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
      // A change to a queued row's readings is passed on as a change to ReadingRows.
      if (e.PropertyName == "StringReadings")
        {
        OnPropertyChanged("ReadingRows");
        }
      }
    protected void OnPropertyChanged(string propName)
      {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propName));
      }
    /// <summary>
    /// Runs on a thread-pool thread from the one-shot retry timer.
    /// </summary>
    protected void RetryTimer_Elapsed(object sender, ElapsedEventArgs e)
      {
      FindSensors();
      }
    /// <summary>
    /// Runs on a thread-pool thread for each tick. It copies LastRow with the tick's timestamp into
    /// RowQ only when its row number differs from the last collected row, so a reading is never
    /// stored twice. It then appends the row to the temp file and raises DeltaQ; errors are logged
    /// along with whether the temp file exists.
    /// </summary>
    private void StoreTimerElapsed(object sender, ElapsedEventArgs e)
      {
      if (_inStoreTimerElapsed)
        return;

      _inStoreTimerElapsed = true;

      DateTime nw = DateTime.Now;

      if (_firstCall)
        {
        // On the first call, adjust the interval to be "on the second"
        _storeTimer.Interval = _lastInterval;
        _firstCall = false;
        }

      string errPhase = "adding last row";
      try
        {
        int count = ReadingRows.Count;

        if (LastRow != null)
          {
          if (count <= 0 || !(LastRow.Row == ReadingRows[count - 1].Row))
            {
            ReadingRow dup = LastRow.Dup();

            dup.ChangeTimeStamp(nw);   // Makes Stuff Slow - Objects Are Now Slow to instantiate

            Mtx.WaitOne();
            try
              {
              _rowQ.Enqueue(dup);
              dup.PropertyChanged += LastRow_PropertyChanged;

              errPhase = "saving temp row";
              SaveTempRow(_tempFile);
              }
            finally
              {
              Mtx.ReleaseMutex();
              }
            DeltaQ = true;
            }
          }
        }
      catch (Exception ex)
        {
				bool fileExists = File.Exists(_tempFile);
				Debug.WriteLine("Error while " + errPhase + " in \"StoreTimerElapsed\": " + ex.Message+", _tempFile="+_tempFile+", Exists? "+ (fileExists?"Yes":"No"));
				WriteToLog("Error while " + errPhase + " in \"StoreTimerElapsed\": " + ex.Message + ", _tempFile=" + _tempFile + ", Exists? " + (fileExists ? "Yes" : "No"));
				}

			// With RecIndex ONE_TIME, as DoRecord sets it, the timer stops after this tick and the
			// Record button is enabled again.
			if (RecIndex == ONE_TIME)
        {
        _storeTimer.Stop();
        Recording = false;
        Status = "";

        RecordBtnEnabled = true;
        }
      	
			_inStoreTimerElapsed = false;
      }
    #endregion Private Methods
    }
  }
