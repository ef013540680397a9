/*
 * These tests build a Machine_DM from a sample in-memory repository and load its config against a
 * KM_Controller board, then drive the machine, its IO node and its handlers. They check each
 * effect by sending raw console commands to that board through Board, or by reading the points'
 * data. Each test edits _Repository first, then calls Load, because LoadConfig reads the
 * repository. Node and Board only work once _Machine is set. Monitor tests also need WaitFor,
 * because the monitor's passes arrive at no fixed time.
 */
using Data.Root;
using Example;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DynoMotion.Tests
{
    // The machine as its callers join it: Machine_DM(repository) and LoadConfig over the simulated board.
    public class MachineTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each fact, so every test starts from its
        /// own sample repository and can change it freely before Load.
        /// </summary>
        protected MemoryDataRepository _Repository = MemoryDataRepository.Sample();
        protected Machine_DM _Machine;

        protected Machine_DM Load()
        {
            _Machine = new Machine_DM(_Repository);
            _Machine.LoadConfig();
            return _Machine;
        }
        /// <summary>
        /// Both casts assume the concrete DynoMotion handler and node types, and throw
        /// InvalidCastException otherwise.
        /// </summary>
        protected IONode_DM Node
        {
            get { return (IONode_DM)((IOHandler_DM)_Machine.IOHandler).RootNode; }
        }
        /// <summary>
        /// WriteLineReadLine returns the board's reply, or "" for commands that print nothing, so
        /// "ReadBit4" gives "1" or "0" and "SetBit1" gives "".
        /// </summary>
        protected string Board(string command)
        {
            return _Machine.Device.WriteLineReadLine(command);
        }
        // the monitor runs on the thread pool, which may start it late
        protected static bool WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to 5 s and then tests once more, so a condition met just at
            // the deadline still counts.
            Stopwatch time = Stopwatch.StartNew();
            while (!condition() && time.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            return condition();
        }

        [Fact]
        public void LoadConfig_BuildsActiveNodesAxesGroupsAndOnlyTheGroupsOwnAxes()
        {
            // Adds an inactive node, an inactive segment, an inactive point, an extra active axis
            // Z, an inactive axis A and an inactive group, so the asserts can show that only
            // active items load.
            IONodeData idle = new IONodeData { Name = "Idle", IsActive = false };
            _Repository.IONodes.Add(idle);
            IOSegmentData off = new IOSegmentData { IsActive = false };
            off.Points.Add(MemoryDataRepository.Point(6, "OffSegment", IOType.DigitalInput));
            _Repository.IONodes[0].Segments.Add(off);
            IOPointData offPoint = MemoryDataRepository.Point(7, "OffPoint", IOType.DigitalOutput);
            offPoint.IsActive = false;
            _Repository.IONodes[0].Segments[0].Points.Add(offPoint);
            _Repository.Axes.Add(new AxisData { ID = 2, ParentID = 2, Name = "Z", IsActive = true });
            _Repository.Axes.Add(new AxisData { ID = 3, ParentID = 1, Name = "A", IsActive = false });
            _Repository.AxisGroups.Add(new AxisGroupData { ID = 3, Name = "Off", IsActive = false });

            Load();

            Assert.Equal(new[] { "KFLOP" }, _Machine.IOHandler.IO.Keys);
            IONode_DM node = Node;
            // The counts 2, 2, 1, 1 are the sample's points alone: neither the point in the
            // inactive segment nor the inactive point is counted.
            Assert.Equal(new[] { 2, 2, 1, 1 }, new[] { node.DigitalInputCount, node.DigitalOutputCount, node.AnalogInputCount, node.AnalogOutputCount });
            Assert.True(node.Data.IsConnected);
            Assert.Equal(new[] { "X", "Y", "Z" }, _Machine.AxisHandler.Axes.Keys.OrderBy(x => x));
            Assert.Equal(new[] { "XY" }, _Machine.AxisHandler.AxisGroups.Keys);
            // "DefineCS" alone prints the X Y Z A B C map, so "0 1 -1 -1 -1 -1" puts channel 0 on
            // X and channel 1 on Y. Z loads as an axis but stays out of the coordinate system
            // because it is not one of group XY's own axes.
            Assert.Equal("0 1 -1 -1 -1 -1", Board("DefineCS"));
            Assert.True(_Machine.Interpreter.Data.IsConnected);
            Assert.NotNull(_Machine.WorkUnitHandler);
            Assert.True(_Machine.IsLoaded && ((IOHandler_DM)_Machine.IOHandler).IsLoaded && ((AxisHandler_DM)_Machine.AxisHandler).IsLoaded);
        }

        [Fact]
        public void SaveConfig_HandsEverythingToTheRepository()
        {
            Load();
            List<string> changed = new List<string>();
            _Machine.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            // Assigning Data raises the single "Data" change. The repository is then emptied, so
            // every value checked below must have been written back by SaveConfig, and SaveConfig
            // itself raises no PropertyChanged.
            _Machine.Data = new MachineData();
            _Repository.IONodes.Clear();
            _Repository.Axes.Clear();
            _Repository.AxisGroups.Clear();
            _Repository.Interpreter = null;

            _Machine.SaveConfig();

            Assert.Same(_Machine.Data, _Repository.Machine);
            Assert.Equal(new[] { "Data" }, changed);
            Assert.Equal("KFLOP", _Repository.IONodes.Single().Name);
            Assert.Equal(new[] { "X", "Y" }, _Repository.Axes.Select(x => x.Name));
            Assert.Equal("XY", _Repository.AxisGroups.Single().Name);
            Assert.Same(_Machine.Interpreter.Data, _Repository.Interpreter);
        }

        [Fact]
        public void SaveConfig_BeforeLoadConfig_FailsWithItsMessage()
        {
            // Assert.Throws matches the exact type, so SaveConfig must throw a plain Exception
            // here and not a derived one.
            Exception ex = Assert.Throws<Exception>(() => new Machine_DM(_Repository).SaveConfig());
            Assert.Equal("Problem Saving Machine Config", ex.Message);
        }

        [Fact]
        public void Version_AndConsole_ComeFromTheBoard()
        {
            List<string> console = new List<string>();
            // Load returns the machine, so the console handler is attached after config is loaded.
            Load().OnDeviceConsoleCallback += message => console.Add(message);

            string version = _Machine.GetVersionString();
            _Machine.Device.WriteLine("Version");

            Assert.StartsWith("KFLOP", version);
            // Exactly one console message shows that GetVersionString raised none of its own. The
            // only message is the reply to WriteLine, which matches the version text.
            Assert.Equal(new[] { version }, console);
        }

        [Fact]
        public void DigitalOutputs_SetToggleAndPulse_ReachTheBoard()
        {
            // Brake, at ID 6, is reversed: its logical value is the opposite of the board bit.
            _Repository.IONodes[0].Segments[0].Points.Add(MemoryDataRepository.Point(6, "Brake", IOType.DigitalOutput));
            _Repository.IONodes[0].Segments[0].Points.Last().IsReversed = true;
            Load();
            IONode_DM node = Node;

            node.SetOutput(0, 4, true);
            Assert.Equal("1", Board("ReadBit4"));
            // Point 4 is Spindle, so setting it by ID is visible when it is read by name.
            Assert.True(node.GetOutput(0, "Spindle"));

            node.ToggleOutput(0, "Spindle");
            Assert.Equal("0", Board("ReadBit4"));
            node.SetOutput(0, "Coolant", true);
            node.ToggleOutput(0, 5);
            // Point 5 is Coolant, so toggling it after it was set true leaves it false.
            Assert.False(node.GetOutput(0, 5));

            node.PulseOutput(0, 4, true, 2, 1);
            node.PulseOutput(0, "Spindle", true, 1, 1);
            // Both pulse trains leave the Spindle bit low.
            Assert.Equal("0", Board("ReadBit4"));

            // On the reversed point, logical false writes bit 1 and logical true writes bit 0,
            // while GetOutput still reports the logical value.
            node.SetOutput(0, "Brake", false);
            Assert.Equal("1", Board("ReadBit6"));
            node.SetOutput(0, 6, true);
            Assert.Equal("0", Board("ReadBit6"));
            Assert.True(node.GetOutput(0, "Brake"));
            // Toggling from logical true gives false, which is bit 1, and the pulse train also
            // ends at bit 1. A queued logical true then clears the bit.
            node.ToggleOutput(0, 6);
            node.PulseOutput(0, "Brake", true, 2, 1);
            Assert.Equal("1", Board("ReadBit6"));
            node.QueIOState(0, "Brake", true);
            Assert.Equal("0", Board("ReadBit6"));
        }

        [Fact]
        public void NotConnectedNode_KeepsValuesInThePointsData()
        {
            Load();
            IONode_DM node = Node;
            // With the node marked as not connected, writes land only in the points' data and
            // reads come from there too.
            node.Data.IsConnected = false;

            node.SetOutput(0, "Spindle", true);
            node.SetAnalogOutput(0, 3, 7.4);
            // Bit 0 is set on the board only to show that GetInput below ignores it and reads the
            // point's stored value.
            Board("SetBit0");

            Assert.Equal("0", Board("ReadBit4"));
            Assert.True(node.GetPoint(0, 4).Data.DigitalValue);
            Assert.True(node.GetOutput(0, 4));
            // 7.4 is stored as 7, since analog values are held as integers; the later analog test
            // shows 1234.6 rounding to 1235.
            Assert.Equal(7, node.GetAnalogOutput(0, "SpeedRef"));
            Assert.False(node.GetInput(0, 0));
        }

        [Fact]
        public void DigitalInputs_ReadTheBoard()
        {
            Load();
            // Only bit 1 is set, so input 1 reads true and Door, a different input, reads false.
            // Neither read logs an error.
            Board("SetBit1");

            Assert.True(Node.GetInput(0, 1));
            Assert.False(Node.GetInput(0, "Door"));
            Assert.False(Node.IsError());
        }

        [Fact]
        public void BadReplyFromTheBoard_GoesToTheErrorLog_AndUnknownPointsThrow()
        {
            // KM_Controller has 1024 bits, so "ReadBit5000" gets an "Error: invalid command or
            // channel" reply. GetInput turns that reply into false plus a logged error tagged
            // "[ReadBit]".
            _Repository.IONodes[0].Segments[0].Points.Add(MemoryDataRepository.Point(5000, "Broken", IOType.DigitalInput));
            Load();
            IONode_DM node = Node;

            Assert.False(node.GetInput(0, "Broken"));
            Assert.True(node.IsError());
            Assert.Contains("[ReadBit]", node.GetError());
            node.ClearError();
            Assert.False(node.IsError());

            // Asking for an ID the segment lacks wraps "Invalid IO requested" in an exception
            // naming the input and segment.
            Exception ex = Assert.Throws<Exception>(() => node.GetInput(0, 9));
            Assert.Equal("Problem getting input 9 at segment 0", ex.Message);
            Assert.Equal("Invalid IO requested", ex.InnerException.Message);
            // Point 0 is read as an input above, so writing it as an output is rejected the same
            // way.
            ex = Assert.Throws<Exception>(() => node.SetOutput(0, 0, true));
            Assert.Equal("Invalid IO requested", ex.InnerException.Message);
            // Lookup by name in segment 1 fails with a message naming the point and segment,
            // unlike the handler-wide lookup, which returns null.
            ex = Assert.Throws<Exception>(() => node.GetPoint(1, "Door"));
            Assert.Equal("Requested IO [Door] not found in segment 1", ex.Message);
        }

        [Fact]
        public void Analog_OutputIsRounded_InputReadsTheBoard()
        {
            Load();
            // DAC2=512 stores 512 in channel 2, which the board then returns for ADC2, the
            // Pressure input.
            Board("DAC2=512");

            // 1234.6 is rounded to 1235 and written as DAC3, so ADC3 and the point's stored output
            // both read 1235.
            Node.SetAnalogOutput(0, "SpeedRef", 1234.6);

            Assert.Equal("1235", Board("ADC3"));
            Assert.Equal(1235, Node.GetAnalogOutput(0, 3));
            Assert.Equal(512, Node.GetAnalogInput(0, "Pressure"));
            Assert.Equal(512, Node.GetAnalogInput(0, 2));
        }

        [Fact]
        public void QueIOState_BuffersOutputsOnTheBoard()
        {
            Load();

            // KM_Controller applies every command at once, so the queued state is readable without
            // waiting for the buffer.
            Node.QueIOState(0, 4, true);
            Assert.Equal("1", Board("ReadBit4"));
            Node.QueIOState(0, "Spindle", false);
            Assert.Equal("0", Board("ReadBit4"));
        }

        [Fact]
        public void EStop_BlocksEverySetUntilReset()
        {
            Load();
            IONode_DM node = Node;
            // After EStop, each kind of write below (set by ID and name, toggle, pulse, queue,
            // analog) must leave the board at its starting values, all zeros.
            node.EStop();

            node.SetOutput(0, 4, true);
            node.SetOutput(0, "Spindle", true);
            node.ToggleOutput(0, 5);
            node.PulseOutput(0, 5, true, 1, 1);
            node.QueIOState(0, 4, true);
            node.SetAnalogOutput(0, 3, 9);
            Assert.Equal("0 0 0", string.Join(" ", Board("ReadBit4"), Board("ReadBit5"), Board("ADC3")));

            // Reset lifts the stop, and the next set reaches the board again.
            node.Reset();
            node.SetOutput(0, 4, true);
            Assert.Equal("1", Board("ReadBit4"));
        }

        [Fact]
        public async Task Abort_EndsAPulseTrain_AndHaltIOAbortsEveryNode()
        {
            Load();
            IONode_DM node = Node;
            // The long pulse train runs on a pool thread. Waiting for bit 4 to go high ensures
            // Abort lands in the middle of the train.
            Task pulses = Task.Run(() => node.PulseOutput(0, 4, true, 1000, 50));
            Assert.True(WaitFor(() => Board("ReadBit4") == "1"));

            node.Abort();

            // WaitAsync throws TimeoutException if the train has not ended within a second of
            // Abort, and the output is left off.
            await pulses.WaitAsync(TimeSpan.FromSeconds(1));
            Assert.False(node.GetOutput(0, 4));

            // Reset clears this node's abort first, so the short run below proves that HaltIO
            // itself reached the node and cut the new train short.
            node.Reset();
            _Machine.HaltIO();
            Stopwatch time = Stopwatch.StartNew();
            node.PulseOutput(0, 4, true, 1000, 10);
            Assert.True(time.ElapsedMilliseconds < 1000);
        }

        [Fact]
        public void HaltAxes_StopsEveryAxisOnTheBoard()
        {
            Load();
            // Jog sets each axis's velocity, and the reported position grows by velocity times
            // elapsed time: after 20 ms, axis 0 is near 20.
            Board("Jog0=1000");
            Board("Jog1=-1000");
            Thread.Sleep(20);

            _Machine.HaltAxes();
            string[] halted = { Board("Pos0"), Board("Pos1") };
            Thread.Sleep(20);

            // A position other than "0" shows the axis moved before the halt. Equal readings 20 ms
            // apart show the velocity is now zero.
            Assert.NotEqual("0", halted[0]);
            Assert.Equal(halted, new[] { Board("Pos0"), Board("Pos1") });
        }

        [Fact]
        public void GetPoint_FindsPointsByIdOrName()
        {
            Load();
            IOHandler_DM io = (IOHandler_DM)_Machine.IOHandler;

            // The handler's GetPoint searches by name across the machine and returns null for an
            // unknown name, unlike the node's lookup, which throws.
            Assert.Equal("KFLOP", io.RootNode.Data.Name);
            Assert.Equal("SpeedRef", Node.GetPoint(0, 3).Data.Name);
            Assert.Equal(2, Node.GetPoint(0, "Pressure").Data.ID);
            Assert.Equal(1, io.GetPoint("Start").Data.ID);
            Assert.Equal(5, io.GetPoint("Coolant").Data.ID);
            Assert.Null(io.GetPoint("Nope"));
        }

        [Fact]
        public void Monitor_ReadsTheBoardUntilPausedOrStopped()
        {
            // IsRunning starts true in the repository, so the false checked later shows it was not
            // kept through loading and monitoring.
            _Repository.Interpreter.IsRunning = true;
            List<string> console = new List<string>();
            _Machine = new Machine_DM(_Repository);
            _Machine.OnDeviceConsoleCallback += message => console.Add(message);
            // The monitor is started before LoadConfig and still sends console output, which the
            // wait confirms before the config is loaded.
            _Machine.StartMonitor();
            Assert.True(WaitFor(() => console.Count > 0));
            _Machine.LoadConfig();
            IONode_DM node = Node;
            // Marking the node as not connected lets the later check show that a monitor pass
            // marks it connected again.
            node.Data.IsConnected = false;
            Board("SetBit1");
            Board("SetBit5");
            Board("DAC2=40");
            Board("DAC3=30");
            // Pos1 sets axis channel 1, which is Y in the coordinate map, with zero velocity, so
            // it stays at 12.5.
            Board("Pos1=12.5");

            // Start is input 1, matching bit 1 set above. Once it shows up in the data, at least
            // one monitor pass has read the board.
            Assert.True(WaitFor(() => node.GetPoint(0, "Start").Data.DigitalValue));
            _Machine.PauseMonitor();
            // The pause is followed by a wait, so any pass already running finishes before the
            // values are checked.
            Thread.Sleep(200);

            Assert.True(node.Data.IsConnected);
            Assert.True(node.GetPoint(0, "Coolant").Data.DigitalValue);
            Assert.Equal(40, node.GetPoint(0, 2).Data.AnalogValue);
            Assert.Equal(30, node.GetPoint(0, 3).Data.AnalogValue);
            Assert.Equal(12.5, _Machine.AxisHandler.Axes["Y"].Data.Position);
            Assert.True(_Machine.AxisHandler.AxisGroups["XY"].Data.IsConnected);
            Assert.False(_Machine.Interpreter.Data.IsRunning);

            // While paused the monitor reads nothing, so Y keeps 12.5 until ResumeMonitor lets it
            // pick up 20.
            Board("Pos1=20");
            Thread.Sleep(300);
            Assert.Equal(12.5, _Machine.AxisHandler.Axes["Y"].Data.Position);
            _Machine.ResumeMonitor();
            Assert.True(WaitFor(() => _Machine.AxisHandler.Axes["Y"].Data.Position == 20));

            // After StopMonitor no more passes run, so the board's 30 never reaches Y's data.
            _Machine.StopMonitor();
            Thread.Sleep(200);
            Board("Pos1=30");
            Thread.Sleep(300);
            Assert.Equal(20, _Machine.AxisHandler.Axes["Y"].Data.Position);
        }
    }
}
