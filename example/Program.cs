/*
 * Runs a fixed demonstration against the machine layer. It builds the sample repository, hands it
 * to Machine_DM and loads the configuration. It then exercises IO points by number and by name,
 * the position monitor, halting, saving and a lookup of an unknown name, printing each call beside
 * its result. Board state is mostly changed by raw commands sent through machine.Device.WriteLine,
 * so the printed values show what the library reads back from the board. The steps run in a fixed
 * order: LoadConfig comes before the handlers are cast, and sleeps give the monitor time to
 * refresh.
 */
using DynoMotion;
using System;
using System.Diagnostics;
using System.Threading;

namespace Example
{
    // Does the caller's part: hands a repository to Machine_DM, loads the machine and uses its IO and axes
    // on the board (here the simulated one of the KMotion_dotNet stand-in).
    public static class Program
    {
        static void Show(string call, object result)
        {
            // Left-aligns the call text in a 48-character column so that the results line up.
            Console.WriteLine("{0,-48} {1}", call, result);
        }

        public static void Main()
        {
            MemoryDataRepository repository = MemoryDataRepository.Sample();
            Machine_DM machine = new Machine_DM(repository);
            machine.OnDeviceConsoleCallback += message => Console.WriteLine("board console: {0}", message);
            machine.LoadConfig();
            // The casts require the concrete _DM handler and node types; an object of any other
            // type throws InvalidCastException here.
            IOHandler_DM io = (IOHandler_DM)machine.IOHandler;
            IONode_DM node = (IONode_DM)io.RootNode;
            Show("LoadConfig: node, inputs, outputs", string.Format("{0}, {1}, {2}", node.DeviceName, node.TotalInputCount, node.TotalOutputCount));
            Show("LoadConfig: axes, groups", string.Format("{0}, {1}", machine.AxisHandler.Axes.Count, machine.AxisHandler.AxisGroups.Count));
            Show("GetVersionString()", machine.GetVersionString());
            machine.Device.WriteLine("Version");

            // Arguments are segment, then point; segment 0, point 4 is the sample's Spindle
            // output. Later calls reach points by name instead of by ID.
            node.SetOutput(0, 4, true);
            Show("SetOutput(0, 4, true); GetOutput(0, 4)", node.GetOutput(0, 4));
            node.SetOutput(0, "Coolant", true);
            Show("SetOutput(0, \"Coolant\", true); GetOutput(0, 5)", node.GetOutput(0, 5));
            node.ToggleOutput(0, "Spindle");
            Show("ToggleOutput(0, \"Spindle\"); GetOutput(0, 4)", node.GetOutput(0, 4));
            node.PulseOutput(0, 5, true, 2, 10);
            Show("PulseOutput(0, 5, true, 2, 10); GetOutput", node.GetOutput(0, "Coolant"));
            node.QueIOState(0, "Coolant", false);
            Show("QueIOState(0, \"Coolant\", false); GetOutput", node.GetOutput(0, 5));

            // These commands change the board directly instead of going through the node, so the
            // reads that follow show values taken from the board.
            machine.Device.WriteLine("SetBit1");
            Show("board SetBit1; GetInput(0, 1)", node.GetInput(0, 1));
            Show("GetInput(0, \"Door\")", node.GetInput(0, "Door"));
            machine.Device.WriteLine("DAC2=512");
            Show("board DAC2=512; GetAnalogInput(0, 2)", node.GetAnalogInput(0, 2));
            node.SetAnalogOutput(0, "SpeedRef", 1234.6);
            Show("SetAnalogOutput(0, \"SpeedRef\", 1234.6); Get", node.GetAnalogOutput(0, 3));
            Show("GetAnalogInput(0, \"Pressure\")", node.GetAnalogInput(0, "Pressure"));
            Show("io.GetPoint(\"Start\").Data.ID", io.GetPoint("Start").Data.ID);
            Show("node.GetPoint(0, 3).Data.Name", node.GetPoint(0, 3).Data.Name);

            machine.Device.WriteLine("Pos0=100");
            // X is moved to 100 before the monitor starts. Its Data.Position is then printed after
            // running, again during the pause once the board has moved to 200, and again after
            // ResumeMonitor.
            machine.StartMonitor();
            Thread.Sleep(300);
            Show("board Pos0=100; StartMonitor; X position", machine.AxisHandler.Axes["X"].Data.Position);
            machine.PauseMonitor();
            Thread.Sleep(200);
            machine.Device.WriteLine("Pos0=200");
            Thread.Sleep(300);
            Show("PauseMonitor; board Pos0=200; X position", machine.AxisHandler.Axes["X"].Data.Position);
            machine.ResumeMonitor();
            Thread.Sleep(300);
            Show("ResumeMonitor; X position", machine.AxisHandler.Axes["X"].Data.Position);
            machine.StopMonitor();
            Show("StopMonitor; interpreter running", machine.Interpreter.Data.IsRunning);

            // Jogs Y (channel 1), calls HaltAxes, then reads Pos1 twice, 100 ms apart, and prints
            // both readings together for comparison.
            machine.Device.WriteLine("Jog1=50");
            Thread.Sleep(100);
            machine.HaltAxes();
            string halted = machine.Device.WriteLineReadLine("Pos1");
            Thread.Sleep(100);
            Show("board Jog1=50; HaltAxes(); Y stays at", halted + " = " + machine.Device.WriteLineReadLine("Pos1"));
            machine.HaltIO();
            // Times a 1000-pulse PulseOutput made after HaltIO and prints the elapsed
            // milliseconds.
            Stopwatch pulseTime = Stopwatch.StartNew();
            node.PulseOutput(0, 4, true, 1000, 1000);
            Show("HaltIO(); PulseOutput(0, 4, ..., 1000 pulses) ms", pulseTime.ElapsedMilliseconds);
            machine.SaveConfig();
            // Reads the repository directly, since SaveMachine is the only place where Machine
            // gets set.
            Show("SaveConfig(): machine saved", repository.Machine != null);

            try
            {
                node.GetInput(0, "Nope");
            }
            catch (Exception ex)
            {
                // Prints both the outer and the inner exception messages raised by the unknown
                // point name.
                Show("GetInput(0, \"Nope\")", ex.Message + ": " + ex.InnerException.Message);
            }
        }
    }
}
