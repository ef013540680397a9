/*
 * Wraps a KMotion controller as a machine object and keeps its handler objects' data in step with
 * the device. LoadConfig builds the IO, axis, interpreter and work-unit handlers around one shared
 * controller and data repository. It must run before the save, halt, update or monitor calls,
 * which use those handlers. StartMonitor then polls on a background task every 100 ms, refreshing
 * handler data and each node's connection flag. IOHandler_DM loads the active IO node records into
 * a dictionary keyed by name and offers lookup, polling, halting and saving over them.
 */
using Axis.Root;
using Data.Root;
using IO.Root;
using KMotion_dotNet;
using Machine.Root;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DynoMotion
{
    /// <summary>
    /// The machine raises PropertyChanged when Data or MachineStatus is assigned, and forwards
    /// controller console text through OnDeviceConsoleCallback.
    /// </summary>
    public class Machine_DM : Machine.Root.IMachine, INotifyPropertyChanged
    {
        #region Declarations
        protected KM_Controller _Controller;
        protected IAxisHandler _AxisHandler;
        protected I_IOHandler _IOHandler;
        protected I_Interpreter _Interpreter;
        protected IWorkUnitHandler _WorkUnitHandler;
        protected IMachineDataRepository _DataProvider;
        /// <summary>
        /// Created anew by each StartMonitor call; StopMonitor cancels the most recently created
        /// source.
        /// </summary>
        protected CancellationTokenSource _CancellationTokenSource;
        #endregion
        #region Properties

        /// <summary>
        /// Assigning a new MachineData object raises PropertyChanged for "Data"; changes made
        /// inside the existing object raise nothing here.
        /// </summary>
        public Data.Root.MachineData Data
        {
            get { return _MachineData; }
            set 
            { 
                _MachineData = value;
                this.OnPropertyChanged("Data");
            }
        }
        public MachineState MachineStatus
        {
            get { return _MachineStatus; }
            set 
            { 
                _MachineStatus = value;
                this.OnPropertyChanged("MachineStatus");
            }
        }
        public IAxisHandler AxisHandler
        {
            get { return _AxisHandler; }
        }
        public I_IOHandler IOHandler
        {
            get { return _IOHandler; }
        }
        public I_Interpreter Interpreter
        {
            get { return _Interpreter; }
        }
        public KM_Controller Device
        {
            get { return _Controller; }
        }
        public IMachineDataRepository DataProvider
        {
            get { return _DataProvider; }
            set { _DataProvider = value; }
        }
        public System.Collections.Generic.Dictionary<String, Data.Root.UserSetting> Settings
        {
            get { return _Settings; }
            set { _Settings = value; }
        }
        public IWorkUnitHandler WorkUnitHandler
        {
            get { return _WorkUnitHandler; }
        }
        public bool IsConnected
        {
            get { return _IsConnected; }
        }

        public bool IsLoaded
        {
            get { return _IsLoaded; }
        }
        #endregion
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        #region Local Variables
        protected Data.Root.MachineData _MachineData = new Data.Root.MachineData();
        protected Data.Root.MachineState _MachineStatus = MachineState.NOT_INITIALIZED;
        protected System.Collections.Generic.Dictionary<String, Data.Root.UserSetting> _Settings = new System.Collections.Generic.Dictionary<string, UserSetting>();
        protected bool _IsConnected = false;
        protected bool _IsLoaded = false;
        /// <summary>
        /// Read by the monitor loop on its worker thread; when true the loop skips UpdateData but
        /// keeps sleeping and checking for cancellation.
        /// </summary>
        protected bool _PauseRequested = false;
        #endregion

        #region Constructors
        /// <summary>
        /// Only this constructor sets the data repository and subscribes to controller console
        /// messages. With the other constructors, DataProvider must be assigned before LoadConfig,
        /// since every handler built there reads from it.
        /// </summary>
        public Machine_DM(Data.Root.IMachineDataRepository dataprovider)
        {
            _DataProvider = dataprovider;  
            _Controller = new KM_Controller();
            _Controller.MessageUpdated += new KMConsoleHandler(_Controller_MessageUpdated);
        }
        public Machine_DM(int boardID)
        {
            _Controller = new KM_Controller(boardID);
        }
        public Machine_DM(KM_Controller controller)
        {
            _Controller = controller;
        }

        public Machine_DM(KM_Controller controller, Data.Root.MachineData machine)
        {
            _Controller = controller;
            this.Data = machine; 
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sends the "Version" command to the controller and returns the single reply line.
        /// </summary>
        public string GetVersionString()
        {
            return _Controller.WriteLineReadLine("Version");
        }
        /// <summary>
        /// The connection state is sampled once here and passed to each handler's constructor. The
        /// IO handler is built first because the work-unit handler takes it as an argument.
        /// </summary>
        public void LoadConfig()
        {
            _IsConnected = _Controller.Connected;
            _IOHandler = new IOHandler_DM(_Controller, _DataProvider, _IsConnected);
            _AxisHandler = new AxisHandler_DM(_Controller, _DataProvider, _IsConnected);
            _Interpreter = new Interpreter_DM(_Controller, _DataProvider, _IsConnected);
            _WorkUnitHandler = new WorkUnitHandler(_DataProvider, _IOHandler);
            _IsLoaded = true;
        }
        /// <summary>
        /// Saves run in this order: machine record, IO, axes, interpreter. Any failure is rethrown
        /// as a new exception with the original as its inner exception, so callers see one message.
        /// Saves that finished before the failure are not undone here.
        /// </summary>
        public void SaveConfig()
        {
            try
            {
                _DataProvider.SaveMachine(_MachineData);
                _IOHandler.SaveConfig();
                _AxisHandler.SaveConfig();
                _Interpreter.SaveConfig();
                
            }
            catch (Exception ex){
                throw new Exception("Problem Saving Machine Config", ex);
            }
        }

        public void ParkAllCarriages()
        {
        }
        public void HaltIO()
        {
            _IOHandler.HaltIO();
        }
        public void HaltAxes()
        {
            _AxisHandler.HaltAxes();           
        }
        public void AllWorkUnitsUp()
        {
        }
        public void AllWorkUnitsDown()
        {
        }
        public void AllWorkUnitsOn()
        {
        }
        public void AllWorkUnitsOff()
        {
        }

        protected void OnPropertyChanged(string propertyname)
        {
            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot make the invocation fail.
            PropertyChangedEventHandler handler = PropertyChanged;
            if(handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyname));
            }
        }
        /// <summary>
        /// Passes controller console text to OnDeviceConsoleCallback subscribers. The monitor loop
        /// also routes its caught exception messages through here.
        /// </summary>
        int _Controller_MessageUpdated(string message)
        {
            DeviceConsoleHandler handler = OnDeviceConsoleCallback;
            if (handler != null)
                handler(message);
            return -1;
        }
        public event DeviceConsoleHandler OnDeviceConsoleCallback;

        /// <summary>
        /// Handler data is polled only while the controller reports connected. The connection flag
        /// is still pushed to every IO node, axis, axis group and the interpreter on each pass, so
        /// displays show a disconnect even though their values stop refreshing.
        /// </summary>
        protected void UpdateData()
        {
            _IsConnected = _Controller.Connected; //update connection status
            if (_IsConnected)
            {
                _IOHandler.UpdateData();
                _AxisHandler.UpdateData();
                _Interpreter.UpdateData();
            }
            foreach (KeyValuePair<String, IO.Root.I_IONode> item in _IOHandler.IO)
            {
                item.Value.Data.IsConnected = _IsConnected;
            }
            foreach (KeyValuePair<String, Axis.Root.IAxisNode> item in _AxisHandler.Axes)
            {
                item.Value.Data.IsConnected = _IsConnected;
            }
            foreach (KeyValuePair<String, Axis.Root.IAxisGroup> item in _AxisHandler.AxisGroups)
            {
                item.Value.Data.IsConnected = _IsConnected;
            }
            _Interpreter.Data.IsConnected = _IsConnected;
        }
        public void StartMonitor()
        {
            _CancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = _CancellationTokenSource.Token;
            // The loop only ends when cancellation is requested. ThrowIfCancellationRequested then
            // ends the task in the canceled state. Because the check runs at the top of each pass,
            // a stop takes effect after the current update and sleep, about 100 ms or more.
            Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if(!_PauseRequested)
                        {
                            try
                            {
                                UpdateData();
                            }
                            catch (Exception ex)
                            {
                                _Controller_MessageUpdated(ex.Message);
                            }
                        }
                        Thread.Sleep(100);
                    }
                    
                }
                , cancellationToken);
        }

        /// <summary>
        /// Does nothing if StartMonitor was never called.
        /// </summary>
        public void StopMonitor()
        {
            if(_CancellationTokenSource != null)
            {
                _CancellationTokenSource.Cancel();
            }
        }
        /// <summary>
        /// The pause only skips updates; the task itself stays alive until StopMonitor.
        /// </summary>
        public void PauseMonitor()
        {
            _PauseRequested = true;
        }
        public void ResumeMonitor()
        {
            _PauseRequested = false;
        }
        public object GetDevice()
        {
            return _Controller;
        }
        #endregion
    }
}
namespace DynoMotion
{

    public class IOHandler_DM : I_IOHandler
    {
        protected KM_Controller _Controller;
        protected I_IONode _RootNode;
        protected IMachineDataRepository _DataProvider;
        #region Properties

        public string CurrentNode
        {
            get { return _CurrentNode; }
            set { _CurrentNode = value; }
        }
        public System.Collections.Generic.Dictionary<string, I_IONode> IO
        {
            get { return _IO; }
            set { _IO = value; }
        }
        /// <summary>
        /// Returns the node named by CurrentNode. If no node has that name, it returns null when
        /// the dictionary is empty, and otherwise the first entry enumerated.
        /// </summary>
        public I_IONode RootNode
        {
            get 
            { 
                if(_IO.ContainsKey(_CurrentNode))
                    return _IO[_CurrentNode];
                else if(_IO.Count < 1)
                    return null;
                else
                    return _IO.FirstOrDefault().Value;
            }
        }
        public IMachineDataRepository DataProvider
        {
            get { return _DataProvider; }
            set { _DataProvider = value; }
        }
        public bool IsConnected
        {
            get { return _IsConnected; }
        }

        public bool IsLoaded
        {
            get { return _IsLoaded; }
        }
        #endregion
        #region Local Variables
        protected string _ConfigFolder = "";
        protected string _CurrentNode = "";
        protected System.Collections.Generic.Dictionary<string, I_IONode> _IO = new System.Collections.Generic.Dictionary<string,I_IONode>();
        protected bool _IsConnected = false;
        protected bool _IsLoaded = false;
        #endregion
        #region Methods
        /// <summary>
        /// Loads configuration at once, so the handler is populated when construction returns;
        /// controller and repository are set first because InitIO and LoadConfig use them.
        /// </summary>
        public IOHandler_DM(KM_Controller controller, IMachineDataRepository dataprovider, bool connected)
        {
            _IsConnected = connected;
            _Controller = controller;
            _DataProvider = dataprovider;
            LoadConfig();
        }

        /// <summary>
        /// Calls Abort on every loaded IO node.
        /// </summary>
        public void HaltIO()
        {
            foreach (KeyValuePair<string, I_IONode> item in _IO)
            {
                item.Value.Abort();
            }
        }

        /// <summary>
        /// Names already in the dictionary are skipped, so the first record with a given name wins.
        /// For example, records A, B, A add A and B and ignore the second A. Each new record gets
        /// the current connection flag before its node is initialised. After every call,
        /// CurrentNode is reset to the first key enumerated.
        /// </summary>
        public void InitIO(System.Collections.Generic.List<Data.Root.IONodeData> io)
        {
            for(int i = 0;i < io.Count; i++)
            {
                if(!_IO.ContainsKey(io[i].Name))
                {
                    io[i].IsConnected = _IsConnected;
                    IONode_DM ioNode = new IONode_DM(_Controller);
                    ioNode.Init(io[i]);
                    _IO.Add(io[i].Name, ioNode);
                }
            }
            if(_IO.Count>0)
            {
                this.CurrentNode =  _IO.FirstOrDefault().Key;
            }
        }

        public void LoadConfig()
        {
            // Only records whose IsActive is true are turned into nodes.
            System.Collections.Generic.List<IONodeData> io = _DataProvider.GetIONodes().Where(x => x.IsActive == true).ToList();
            InitIO(io);
            _IsLoaded = true;
        }

        public void SaveConfig()
        {
            foreach(KeyValuePair<string, I_IONode> item in _IO) 
            {
                _DataProvider.SaveIONode(item.Value.Data);
            }
        }

        /// <summary>
        /// Gathers every node's inputs, then its outputs, node by node, and returns the first point
        /// whose name matches. An input therefore wins over an output of the same name on the same
        /// node. Returns null when nothing matches.
        /// </summary>
        public IOPoint GetPoint(string name)
        {
            System.Collections.Generic.List<IOPoint> points = new System.Collections.Generic.List<IOPoint>();
            foreach (KeyValuePair<string, I_IONode> item in _IO)
            {
                points.AddRange(item.Value.Inputs);
                points.AddRange(item.Value.Outputs);
            }
            return points.FirstOrDefault(x => x.Data.Name == name);
                
        }

        /// <summary>
        /// Polls every input and output point of every node; the machine's monitor calls this only
        /// while connected.
        /// </summary>
        public void UpdateData()
        {
            foreach(KeyValuePair<String, I_IONode> item in _IO)
            {
                foreach(IOPoint point in item.Value.Inputs)
                {
                    point.UpdateData();
                }
                foreach(IOPoint point in item.Value.Outputs)
                {
                    point.UpdateData();
                }
            }
        }
        #endregion
    }
}
