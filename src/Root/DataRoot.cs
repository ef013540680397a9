/*
 * Defines the repository contract and the configuration data it passes around. IO nodes contain
 * segments, and segments contain points; axes and axis groups are flat lists, and the interpreter
 * and machine are single objects. The classes are mutable property bags, so fields such as
 * Position and IsRunning also carry live state written by the controller classes. List properties
 * start empty rather than null, so items can be added at once.
 */
using System.Collections.Generic;

namespace Data.Root
{
    // Implemented by the caller: where the machine's configuration is loaded from and saved to.
    public interface IMachineDataRepository
    {
        List<IONodeData> GetIONodes();
        List<AxisData> GetAxes();
        List<AxisGroupData> GetAxisGroups();
        InterpreterData GetInterpreter();
        /// <summary>
        /// The Save methods receive the caller's current objects. How they match existing entries
        /// is left to the implementation; MemoryDataRepository matches by Name.
        /// </summary>
        void SaveIONode(IONodeData node);
        void SaveAxis(AxisData axis);
        void SaveAxisGroup(AxisGroupData group);
        void SaveInterpreter(InterpreterData interpreter);
        void SaveMachine(MachineData machine);
    }

    public class MachineData
    {
    }

    public class UserSetting
    {
    }

    public enum MachineState
    {
        NOT_INITIALIZED
    }

    public enum IOType
    {
        None,
        DigitalInput,
        DigitalOutput,
        AnalogInput,
        AnalogOutput
    }

    public class AxisData
    {
        public int ID { get; set; } // the board's axis channel
        public int ParentID { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Checked before commands are sent: AxisNode_DM.Stop skips an axis that is not connected.
        /// </summary>
        public bool IsConnected { get; set; }
        public double Position { get; set; }
    }

    public class AxisGroupData
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// CoordAxisGroup_DM.Init sends DefineCS only when this flag is true.
        /// </summary>
        public bool IsConnected { get; set; }
    }

    public class IONodeData
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public bool IsConnected { get; set; }
        public List<IOSegmentData> Segments { get; set; } = new List<IOSegmentData>();
    }

    public class IOSegmentData
    {
        public bool IsActive { get; set; }
        public List<IOPointData> Points { get; set; } = new List<IOPointData>();
    }

    public class IOPointData
    {
        public int ID { get; set; } // the board's bit or analog channel
        public int ParentID { get; set; } // its segment
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public IOType IOType { get; set; }
        public bool IsReversed { get; set; }
        public bool DigitalValue { get; set; }
        public double AnalogValue { get; set; }
    }

    public class InterpreterData
    {
        public bool IsConnected { get; set; }
        public bool IsRunning { get; set; }
    }
}
