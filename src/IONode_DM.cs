/*
 * Adapts a KM_Controller board to the I_IONode interface by exposing configured digital and analog
 * points. Those points are read and driven by sending text commands such as ReadBit, SetBit,
 * ClearBit, ADC and DAC through the controller. Init copies the node configuration, builds the
 * input and output lists from active segments and points, and then sets bit directions on the
 * board, so it must run before any lookup or I/O call. Each get and set method finds its point by
 * segment and either ID or name. It talks to the board when the node data says it is connected,
 * and otherwise works against the value cached in the point data. Abort and EStop set flags that
 * output methods check, Reset clears them, and unparsable replies are appended to a text log read
 * through IsError and GetError.
 */
using System;
using System.Text;
using System.Media;
using System.Linq;
using System.Collections.Generic;
using KMotion_dotNet;
using Machine.Root;
using Axis.Root;
using Data.Root;
using IO.Root;

namespace DynoMotion
{
    /// <summary>
    /// Most public I/O methods come as a pair of overloads, one matching points by numeric ID and
    /// one by name. Both forms also compare the point's ParentID with the segment argument, and the
    /// board itself is always addressed by the found point's ID.
    /// </summary>
    public class IONode_DM : I_IONode
    {
        /// <summary>
        /// Board connection used for all command traffic in this class; handed back unchanged by
        /// GetDevice.
        /// </summary>
        protected KM_Controller _Controller;
        
        protected IONodeData _Data;
        /// <summary>
        /// Setting Data only swaps the configuration reference. The Inputs and Outputs lists and
        /// the counters keep their old contents until Init is called.
        /// </summary>
        public IONodeData Data
        {
            get { return _Data; }
            set { _Data = value; }
        }

        /// <summary>
        /// Counters start at zero and are only incremented by LoadCollections. Each total is the
        /// digital plus analog count for that direction.
        /// </summary>
        protected int _TotalInputs = 0;
        protected int _TotalOutputs = 0;
        protected int _DigitalInputs = 0;
        protected int _DigitalOutputs = 0;
        protected int _AnalogInputs = 0;
        protected int _AnalogOutputs = 0;
       
        protected bool _Initialized = false; 
        protected bool _HasError = false;
        /// <summary>
        /// _IsAborting is polled between pulses in PulseOutput. _IsEstopped makes the
        /// output-changing methods return at once without error. Both stay set until Reset.
        /// </summary>
        protected bool _IsAborting = false;
        protected bool _IsEstopped = false;
        /// <summary>
        /// Gets one line per controller reply that could not be parsed as an integer. IsError
        /// reports whether it is non-empty, and ClearError replaces it with a fresh builder.
        /// </summary>
        protected StringBuilder _ErrorLog = new StringBuilder();
  
        /// <summary>
        /// Holds DigitalInput and AnalogInput points in configuration order. Lookups take the first
        /// match, so a repeated ID or name within one segment makes later entries unreachable.
        /// </summary>
        private List<IOPoint> _Inputs = new List<IOPoint>();
        public List<IOPoint> Inputs
        {
            get { return _Inputs; }
        }

        /// <summary>
        /// Holds DigitalOutput and AnalogOutput points in configuration order, with the same
        /// first-match lookup rule as Inputs.
        /// </summary>
        private List<IOPoint> _Outputs = new List<IOPoint>();
        public List<IOPoint> Outputs
        {
            get { return _Outputs;  }
        }

        /// <summary>
        /// Reads _Data directly, as do DeviceName and SegmentCount, so these throw a
        /// NullReferenceException until Init or the Data setter has supplied data.
        /// </summary>
        public int DeviceId
        {
            get { return _Data.ID; }
        }

        public string DeviceName
        {
            get { return _Data.Name; }
        }

        public int SegmentCount
        {
            get { return _Data.Segments.Count; }
        }        

        /// <summary>
        /// The count properties reflect only the active, typed points that LoadCollections has
        /// added.
        /// </summary>
        public int TotalInputCount
        {
            get { return _TotalInputs; }
        }

        public int TotalOutputCount
        {
            get { return _TotalOutputs; }
        }
  
        public int DigitalInputCount
        {
            get { return _DigitalInputs; }
        }       

        public int DigitalOutputCount
        {
            get { return _DigitalOutputs; }
        }

        public int AnalogInputCount
        {
            get { return _AnalogInputs; }
        }

        public int AnalogOutputCount
        {
            get { return _AnalogOutputs; }
        }

        public bool Initialized
        {
            get { return _Initialized; }
        }

        public bool HasError
        {
            get { return _HasError; }
        }

        /// <summary>
        /// Only stores the controller; no board traffic happens until Init.
        /// </summary>
        public IONode_DM(KM_Controller controller)
        {
            _Controller = controller;
        }
        /// <summary>
        /// Order matters: InitDevice walks the lists that LoadCollections builds, so swapping the
        /// two calls would configure no bits on the board.
        /// </summary>
        public void Init(IONodeData data)
        {
            _Data = data;
            LoadCollections();
            InitDevice();
        }
        /// <summary>
        /// Keeps active segments and their active points, then routes each point by IOType into
        /// Inputs or Outputs and bumps the matching counters; points typed None are dropped.
        /// Example: an active segment with two active DigitalInput points and one active
        /// AnalogOutput ends with Inputs.Count 2, Outputs.Count 1, TotalInputs 2, DigitalInputs 2,
        /// AnalogOutputs 1 and TotalOutputs 1.
        /// </summary>
        protected void LoadCollections()
        {            
            foreach (IOSegmentData segment in _Data.Segments.Where(x => x.IsActive).ToList())
            {
                foreach (IOPointData point in segment.Points.Where(x => x.IsActive).ToList())
                {
                    if(point.IsActive)
                    {
                        switch (point.IOType)
                        {
                            case IOType.None:
                                break;
                            case IOType.DigitalInput:
                                _DigitalInputs++;
                                _TotalInputs++;
                                // Each IOPoint wraps the configuration object itself, so values
                                // cached later through thisInput.Data land on the same point data.
                                _Inputs.Add(new IOPoint(point, this));
                                break;
                            case IOType.DigitalOutput:
                                _DigitalOutputs++;
                                _TotalOutputs++;
                                _Outputs.Add(new IOPoint(point, this));
                                break;
                            case IOType.AnalogInput:
                                _AnalogInputs++;
                                _TotalInputs++;
                                _Inputs.Add(new IOPoint(point, this));
                                break;
                            case IOType.AnalogOutput:
                                _AnalogOutputs++;
                                _TotalOutputs++;
                                _Outputs.Add(new IOPoint(point, this));
                                break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sends one SetBitDirection command per digital point, with value 0 for inputs and 1 for
        /// outputs. Analog points are skipped. When the node is not connected nothing is sent, and
        /// calling it again just resends the same commands.
        /// </summary>
        public void InitDevice()
        {
            if (_Data.IsConnected)
            {
                foreach (IOPoint point in _Inputs)
                {
                    if (point.Data.IOType == IOType.DigitalInput)
                    {
                        // Example: a digital input with ID 5 produces the text SetBitDirection5=0.
                        _Controller.WriteLine(string.Format("SetBitDirection{0}={1}", point.Data.ID, 0));
                    }
                }
                foreach (IOPoint point in _Outputs)
                {
                    if (point.Data.IOType == IOType.DigitalOutput)
                    {
                        _Controller.WriteLine(string.Format("SetBitDirection{0}={1}", point.Data.ID, 1));
                    }
                }
            }
        }
        /// <summary>
        /// Only raises the flag; the one reader in this class is the loop in PulseOutput.
        /// </summary>
        public void Abort()
        {
            _IsAborting = true;
        }
        /// <summary>
        /// Clears both the abort and the e-stop flag together; neither can be cleared alone.
        /// </summary>
        public void Reset()
        {
            _IsAborting = false;
            _IsEstopped = false;
        }
        /// <summary>
        /// While set, SetOutput, ToggleOutput, PulseOutput, SetAnalogOutput and QueIOState return
        /// silently until Reset is called. Reads still reach the board.
        /// </summary>
        public void EStop()
        {
            _IsEstopped = true;
        }
        /// <summary>
        /// Discards every logged message by allocating a new builder and always reports success.
        /// </summary>
        public bool ClearError()
        {
            _ErrorLog = new StringBuilder();
            return true;
        }
        /// <summary>
        /// True once any unparsable reply has been logged since the last ClearError.
        /// </summary>
        public bool IsError()
        {
            return _ErrorLog.ToString() != "";
        }
        public string GetError()
        {
            return _ErrorLog.ToString();
        }
        public void SetAllOutputs(int segment, int values)
        {
            if (_IsEstopped)
            {
                return;
            }
        }
        /// <summary>
        /// Finds the input by segment and ID. When connected, it sends ReadBit with the point ID,
        /// treats a reply of exactly 1 as true and any other integer as false, caches that in
        /// DigitalValue and returns it. An unparsable reply is logged and returns false, leaving
        /// the cache untouched. When disconnected, it returns the cached DigitalValue. Unlike
        /// GetOutput, IsReversed is not applied.
        /// </summary>
        public bool GetInput(int segment, int point)
        {
            try
            {
                IOPoint thisInput = _Inputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.ID == point);
                if (thisInput != null)
                {
                    if (_Data.IsConnected)
                    {
                        bool parsed = false;
                        int value = -1;
                        // The command carries the point's own ID and not the segment, so the board
                        // sees only the bit number.
                        string returnValue = _Controller.WriteLineReadLine(string.Format("ReadBit{0}", thisInput.Data.ID));
                        parsed = int.TryParse(returnValue, out value);
                        if(parsed)
                        {                            
                            thisInput.Data.DigitalValue = (value == 1);
                            return thisInput.Data.DigitalValue;
                        }
                        else
                        {
                            this._ErrorLog.AppendLine(string.Format("Bad input return value for [ReadBit] function in segment {0} :: point address = {1} :: value = {2}", segment, point, returnValue));
                            return false;
                        }
                    }
                    else
                    {
                        return thisInput.Data.DigitalValue;
                    }
                }
                else
                {
                    // Thrown inside the try, so callers receive the wrapping exception below with
                    // this one as InnerException.
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including controller exceptions, surfaces as a plain Exception
                // naming the point and segment, with the cause kept as InnerException.
                throw new Exception(string.Format("Problem getting input {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Same flow as the ID overload, but the point is matched by Name.
        /// </summary>
        public bool GetInput(int segment, string point)
        {
            try
            {
                IOPoint thisInput = _Inputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.Name == point);
                if (thisInput != null)
                {
                    if (_Data.IsConnected)
                    {
                        bool parsed = false;
                        int value = -1;
                        string returnValue = _Controller.WriteLineReadLine(string.Format("ReadBit{0}", thisInput.Data.ID));
                        parsed = int.TryParse(returnValue, out value);
                        if (parsed)
                        {
                            thisInput.Data.DigitalValue = (value == 1);
                            return thisInput.Data.DigitalValue;
                        }
                        else
                        {
                            this._ErrorLog.AppendLine(string.Format("Bad input return value for [ReadBit] function in segment {0} :: point name = {1} :: value = {2}", segment, point, returnValue));
                            return false;
                        }
                    }
                    else
                    {
                        return thisInput.Data.DigitalValue;
                    }
                }
                else
                {
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem getting input {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Reads the output bit the same way GetInput reads inputs, but XORs the result with
        /// IsReversed so the caller gets the logical state. Example: with IsReversed true, a reply
        /// of 1 gives false and a reply of 0 gives true. The disconnected branch returns the cached
        /// value, which SetOutput stores in the same logical form.
        /// </summary>
        public bool GetOutput(int segment, int point)
        {
            try
            {
                IOPoint thisOutput = _Outputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.ID == point);
                if (thisOutput != null)
                {
                    if (_Data.IsConnected)
                    {
                        bool parsed = false;
                        int value = -1;
                        string returnValue = _Controller.WriteLineReadLine(string.Format("ReadBit{0}", thisOutput.Data.ID));
                        parsed = int.TryParse(returnValue, out value);
                        if(parsed)
                        {                            
                            thisOutput.Data.DigitalValue = (value == 1) ^ thisOutput.Data.IsReversed;
                            return thisOutput.Data.DigitalValue;
                        }
                        else
                        {
                            this._ErrorLog.AppendLine(string.Format("Bad output return value for [ReadBit] function in segment {0} :: point address = {1} :: value = {2}", segment, point, returnValue));
                            return false;
                        }
                    }
                    else
                    {
                        return thisOutput.Data.DigitalValue;
                    }
                }
                else
                {
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem getting output {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Name-matched twin of the ID overload. ToggleOutput and PulseOutput by name use it to
        /// obtain their starting state.
        /// </summary>
        public bool GetOutput(int segment, string point)
        {
            try
            {
                IOPoint thisOutput = _Outputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.Name == point);
                if (thisOutput != null)
                {
                    if (_Data.IsConnected)
                    {
                        bool parsed = false;
                        int value = -1;
                        string returnValue = _Controller.WriteLineReadLine(string.Format("ReadBit{0}", thisOutput.Data.ID));
                        parsed = int.TryParse(returnValue, out value);
                        if (parsed)
                        {                            
                            thisOutput.Data.DigitalValue = (value == 1) ^ thisOutput.Data.IsReversed;
                            return thisOutput.Data.DigitalValue;
                        }
                        else
                        {
                            this._ErrorLog.AppendLine(string.Format("Bad output return value for [ReadBit] function in segment {0} :: point name = {1} :: value = {2}", segment, point, returnValue));
                            return false;
                        }
                    }
                    else
                    {
                        return thisOutput.Data.DigitalValue;
                    }
                }
                else
                {
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {                
                throw new Exception(string.Format("Problem getting output {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// When connected, a digital output is driven with SetBit or ClearBit after the requested
        /// logical value is XORed with IsReversed; the cache is not updated on this path. When
        /// disconnected, only digital outputs store the logical value in DigitalValue, and analog
        /// points are left alone.
        /// </summary>
        public void SetOutput(int segment, int point, bool value)
        {
            if (_IsEstopped)
            {
                return;
            }
            try
            {
                IOPoint thisOutput = _Outputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.ID == point);
                if (thisOutput != null)
                {
                    if (_Data.IsConnected)
                    {
                        if (thisOutput.Data.IOType == IOType.DigitalOutput)
                        {
                            // Example: value true on a reversed output becomes false, so ClearBit
                            // is sent; a later GetOutput reads 0 and XORs it back to true.
                            value ^= thisOutput.Data.IsReversed;
                            if (value)
                            {
                                _Controller.WriteLine(string.Format("SetBit{0}", thisOutput.Data.ID));
                            }
                            else
                            {
                                _Controller.WriteLine(string.Format("ClearBit{0}", thisOutput.Data.ID));
                            }
                        }
                        else
                        {
                            // Reached only for analog outputs, because Outputs holds nothing but
                            // DigitalOutput and AnalogOutput points.
                            throw new Exception("Cannot set status of an input");
                        }
                    }
                    else
                    {
                        if (thisOutput.Data.IOType == IOType.DigitalOutput)
                        {
                            thisOutput.Data.DigitalValue = value;
                        }                        
                    }
                }
                else
                {
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem setting output {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Name-matched twin of the ID overload, with the same e-stop, reversal and cache rules.
        /// </summary>
        public void SetOutput(int segment, string point, bool value)
        {
            if (_IsEstopped)
            {
                return;
            }
            try
            {
                IOPoint thisOutput = _Outputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.Name == point);
                if (thisOutput != null)
                {
                    if (_Data.IsConnected )
                    {
                        if (thisOutput.Data.IOType == IOType.DigitalOutput)
                        {
                            value ^= thisOutput.Data.IsReversed;
                            if (value)
                            {
                                _Controller.WriteLine(string.Format("SetBit{0}", thisOutput.Data.ID));
                            }
                            else
                            {
                                _Controller.WriteLine(string.Format("ClearBit{0}", thisOutput.Data.ID));
                            }
                        }
                        else
                        {
                            throw new Exception("Cannot set status of an input");
                        }
                    }
                    else
                    {
                        if (thisOutput.Data.IOType == IOType.DigitalOutput)
                        {
                            thisOutput.Data.DigitalValue = value;
                        }                        
                    }
                }                
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem setting output {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Works at the logical level: GetOutput removes the reversal and SetOutput reapplies it.
        /// Example: on a reversed output whose bit reads 1, the logical state is false, so
        /// SetOutput(true) XORs to false and sends ClearBit, leaving the bit at 0. An unparsable
        /// read returns false, so the output is then driven to logical true.
        /// </summary>
        public void ToggleOutput(int segment, int point)
        {
            if (_IsEstopped)
            {
                return;
            }
 
            try
            {
                // read the value
                bool value = GetOutput(segment, point);
                // then set the inverse
                SetOutput(segment, point, !value);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem toggling output {0} at segment {1}", point, segment), ex);
            }            
        }
        public void ToggleOutput(int segment, string point)
        {
            if(_IsEstopped)
            {
                return;
            }
            try
            {
                // read the value
                bool value = GetOutput(segment, point);
                // then set the inverse
                SetOutput(segment, point, !value);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem toggling output {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Blocks the calling thread for about 2 × pulses × timeMSec milliseconds. Each pulse
        /// drives the inverse of the starting logical state, sleeps, restores it and sleeps again.
        /// Example: pulses 3 and timeMSec 100 make seven SetOutput calls and take roughly 600 ms.
        /// Zero or negative pulses skip the loop and only rewrite the starting state.
        /// </summary>
        public void PulseOutput(int segment, int point, bool pulseValue, int pulses, int timeMSec)
        {
            if (_IsEstopped)
            {
                return;
            }
            try
            {
                // read the value
                bool output = GetOutput(segment, point);
                // now pulse
                for(int i = 0; i < pulses; i++)
                {
                    // test if we have to abort
                    if(_IsAborting)
                    {
                        // The flag is checked only at the top of an iteration, after the previous
                        // pulse has restored the output, so returning here leaves the output at
                        // its starting state. An Abort raised during a sleep takes effect after
                        // that pulse finishes. The flag stays set, so later calls with at least
                        // one pulse return here at once until Reset.
                        return;
                    }
                    // pulse it
                    SetOutput(segment, point, !output);
                    // wait                    
                    System.Threading.Thread.Sleep(timeMSec);
                    // pulse it back
                    SetOutput(segment, point, output);
                    // wait
                    System.Threading.Thread.Sleep(timeMSec);
                }
                // finalize back to original
                SetOutput(segment, point, output);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem pulsing output {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Name-matched twin of the ID overload, with the same timing, abort and restore behaviour.
        /// </summary>
        public void PulseOutput(int segment, string point, bool pulseValue, int pulses, int timeMSec)
        {
            if (_IsEstopped)
            {
                return;
            }
            try
            {
                // read the value
                bool output = GetOutput(segment, point);
                // now pulse
                for (int i = 0; i < pulses; i++)
                {
                    // test if we have to abort
                    if (_IsAborting)
                    {
                        return;
                    }
                    // pulse it
                    SetOutput(segment, point, !output);
                    // wait                    
                    System.Threading.Thread.Sleep(timeMSec);
                    // pulse it back
                    SetOutput(segment, point, output);
                    // wait
                    System.Threading.Thread.Sleep(timeMSec);
                }
                // finalize back to original
                SetOutput(segment, point, output);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem pulsing output {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Sends ADC with the point ID and returns the parsed integer as a double, caching it in
        /// AnalogValue. An unparsable reply sets the cache to 0, logs a line and returns 0, so a
        /// returned 0 alone cannot tell a real reading from a failure; check IsError. The lookup
        /// also matches digital inputs, because Inputs holds both kinds.
        /// </summary>
        public double GetAnalogInput(int segment, int point)
        {
            try
            {
                IOPoint thisInput = _Inputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.ID == point);
                if(thisInput != null)
                {
                    if (_Data.IsConnected)
                    {
                        bool parsed = false;
                        int value = -1;
                        string returnValue = _Controller.WriteLineReadLine(string.Format("ADC{0}", thisInput.Data.ID));
                        parsed = int.TryParse(returnValue, out value);
                        if(parsed)
                        {                            
                            thisInput.Data.AnalogValue = value;
                            return thisInput.Data.AnalogValue;
                        }
                        else
                        {
                            thisInput.Data.AnalogValue = 0;
                            this._ErrorLog.AppendLine(string.Format("Bad analog input return value for [ReadBit] function in segment {0} :: point address = {1} :: value = {2}", segment, point, returnValue));
                            return 0;
                        }
                    }
                    else
                    {
                        return thisInput.Data.AnalogValue;
                    }
                }
                else
                {
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem getting analog intput {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Name-matched twin of the ID overload, with the same caching and zero-on-failure
        /// handling.
        /// </summary>
        public double GetAnalogInput(int segment, string point)
        {
            try
            {
                IOPoint thisInput = _Inputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.Name == point);
                if (thisInput != null)
                {
                    if (_Data.IsConnected)
                    {
                        bool parsed = false;
                        int value = -1;
                        string returnValue = _Controller.WriteLineReadLine(string.Format("ADC{0}", thisInput.Data.ID));
                        parsed = int.TryParse(returnValue, out value);
                        if (parsed)
                        {
                            thisInput.Data.AnalogValue = value;
                            return thisInput.Data.AnalogValue;
                        }
                        else
                        {
                            thisInput.Data.AnalogValue = 0;
                            this._ErrorLog.AppendLine(string.Format("Bad analog input return value for [ReadBit] function in segment {0} :: point name = {1} :: value = {2}", segment, point, returnValue));
                            return 0;
                        }
                    }
                    else
                    {
                        return thisInput.Data.AnalogValue;
                    }
                }
                else
                {
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem getting analog intput {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Reads the current DAC setting back with a DAC command and caches it, with the same
        /// failure handling as GetAnalogInput. When disconnected, it returns the value
        /// SetAnalogOutput last stored.
        /// </summary>
        public double GetAnalogOutput(int segment, int point)
        {
            try
            {
                IOPoint thisOutput = _Outputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.ID == point);
                if (thisOutput != null)
                {
                    if (_Data.IsConnected)
                    {
                        bool parsed = false;
                        int value = -1;
                        string returnValue = _Controller.WriteLineReadLine(string.Format("DAC{0}", thisOutput.Data.ID));
                        parsed = int.TryParse(returnValue, out value);
                        if (parsed)
                        {
                            thisOutput.Data.AnalogValue = value;
                            return value;
                        }
                        else
                        {
                            thisOutput.Data.AnalogValue = 0;
                            this._ErrorLog.AppendLine(string.Format("Bad analog output return value for [ReadBit] function in segment {0} :: point address = {1} :: value = {2}", segment, point, returnValue));
                            return 0;
                        }
                    }
                    else
                    {
                        return thisOutput.Data.AnalogValue;
                    }
                }
                else
                {
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem getting analog output {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Name-matched twin of the ID overload.
        /// </summary>
        public double GetAnalogOutput(int segment, string point)
        {
            try
            {
                IOPoint thisOutput = _Outputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.Name == point);
                if (thisOutput != null)
                {
                    if (_Data.IsConnected)
                    {
                        bool parsed = false;
                        int value = -1;
                        string returnValue = _Controller.WriteLineReadLine(string.Format("DAC{0}", thisOutput.Data.ID));
                        parsed = int.TryParse(returnValue, out value);
                        if (parsed)
                        {
                            thisOutput.Data.AnalogValue = value;
                            return value;
                        }
                        else
                        {
                            thisOutput.Data.AnalogValue = 0;
                            this._ErrorLog.AppendLine(string.Format("Bad analog output return value for [ReadBit] function in segment {0} :: point address = {1} :: value = {2}", segment, point, returnValue));
                            return 0;
                        }
                    }
                    else
                    {
                        return thisOutput.Data.AnalogValue;
                    }
                }
                else
                {
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem getting analog output {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Rounds to the nearest integer and stores it in AnalogValue whether or not the board is
        /// connected, then sends DAC id=value when connected. Math.Round with no mode rounds halves
        /// to even, so 2.5 sends 2 and 3.5 sends 4. Values beyond the Int32 range make
        /// Convert.ToInt32 throw an OverflowException, which is wrapped below.
        /// </summary>
        public void SetAnalogOutput(int segment, int point, double value)
        {
            if (_IsEstopped)
            {
                return;
            }
            try
            {
                IOPoint thisOutput = _Outputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.ID == point);
                if (thisOutput != null)
                {
                    int setValue = Convert.ToInt32(Math.Round(value, 0));
                    // The cache is written before the send, so a controller exception still leaves
                    // the new value in AnalogValue.
                    thisOutput.Data.AnalogValue = setValue;
                    if (_Data.IsConnected)
                    {
                        _Controller.WriteLine(string.Format("DAC{0}={1}", thisOutput.Data.ID, setValue));
                    }
                }
                else
                {
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem setting analog output {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Name-matched twin of the ID overload, with the same rounding and caching.
        /// </summary>
        public void SetAnalogOutput(int segment, string point, double value)
        {
            if (_IsEstopped)
            {
                return;
            }
            try
            {
                IOPoint thisOutput = _Outputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.Name == point);
                if (thisOutput != null)
                {
                    int setValue = Convert.ToInt32(Math.Round(value, 0));
                    thisOutput.Data.AnalogValue = setValue;
                    if (_Data.IsConnected)
                    {
                        _Controller.WriteLine(string.Format("DAC{0}={1}", thisOutput.Data.ID, setValue));
                    }
                }
                else
                {
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem setting analog output {0} at segment {1}", point, segment), ex);
            }
        }
        /// <summary>
        /// Searches inputs before outputs across a combined copy of both lists. Unlike the I/O
        /// methods, the not-found exception is thrown directly, with no wrapping.
        /// </summary>
        public IOPoint GetPoint(int segment, int point)
        {
            List<IOPoint> allIO = new List<IOPoint>();
            allIO.AddRange(_Inputs);
            allIO.AddRange(_Outputs);
            IOPoint poi = allIO.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.ID == point);
            if (poi != null)
            {
                return poi;
            }
            throw new Exception(string.Format("Requested IO [{0}] not found in segment {1}", point, segment));
        }
        /// <summary>
        /// Name-matched twin of the ID overload, with the same inputs-first search.
        /// </summary>
        public IOPoint GetPoint(int segment, string point)
        {
            List<IOPoint> allIO = new List<IOPoint>();
            allIO.AddRange(_Inputs);
            allIO.AddRange(_Outputs);
            IOPoint poi = allIO.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.Name == point);
            if (poi != null)
            {
                return poi;
            }
            throw new Exception(string.Format("Requested IO [{0}] not found in segment {1}", point, segment));
        }

        /// <summary>
        /// Sends the buffered SetBitBuf and ClearBitBuf commands instead of SetBit and ClearBit,
        /// using the same reversal XOR and e-stop check as SetOutput. When not connected it does
        /// nothing at all, so the cached DigitalValue stays unchanged.
        /// </summary>
        public void QueIOState(int segment, int point, bool value)
        {
            if (_IsEstopped)
            {
                return;
            }
            try
            {
                IOPoint thisOutput = _Outputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.ID == point);
                if (thisOutput != null)
                {
                    if (_Data.IsConnected)
                    {
                        if (thisOutput.Data.IOType == IOType.DigitalOutput)
                        {
                            value ^= thisOutput.Data.IsReversed;
                            if (value)
                            {
                                _Controller.WriteLine(string.Format("SetBitBuf{0}", thisOutput.Data.ID));
                            }
                            else
                            {
                                _Controller.WriteLine(string.Format("ClearBitBuf{0}", thisOutput.Data.ID));
                            }
                        }
                        else
                        {
                            throw new Exception("Cannot set status of an input");
                        }
                    }
                }
                else
                {
                    throw new Exception("Invalid IO requested");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem setting output {0} at segment {1}", point, segment), ex);
            }
        }

        /// <summary>
        /// Name-matched twin of the ID overload, with the same buffered commands and reversal XOR.
        /// </summary>
        public void QueIOState(int segment, string point, bool value)
        {
            if (_IsEstopped)
            {
                return;
            }
            try
            {
                IOPoint thisOutput = _Outputs.FirstOrDefault(x => x.Data.ParentID == segment && x.Data.Name == point);
                if (thisOutput != null)
                {
                    if (_Data.IsConnected)
                    {
                        if (thisOutput.Data.IOType == IOType.DigitalOutput)
                        {
                            value ^= thisOutput.Data.IsReversed;
                            if (value)
                            {
                                _Controller.WriteLine(string.Format("SetBitBuf{0}", thisOutput.Data.ID));
                            }
                            else
                            {
                                _Controller.WriteLine(string.Format("ClearBitBuf{0}", thisOutput.Data.ID));
                            }
                        }
                        else
                        {
                            throw new Exception("Cannot set status of an input");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Problem setting output {0} at segment {1}", point, segment), ex);
            }
        }

        /// <summary>
        /// Returns the controller passed to the constructor as object, so callers must cast it back
        /// to KM_Controller to use it.
        /// </summary>
        public object GetDevice()
        {
            return _Controller;
        }
    }
}
