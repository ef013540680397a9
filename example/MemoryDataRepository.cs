/*
 * Keeps the machine configuration in plain in-memory lists, so that IMachineDataRepository can be
 * served without any storage. Sample builds a small fixed configuration. The Get methods hand back
 * the live lists themselves, and the Save methods update those lists by Name through the shared
 * Save helper. Because the getters return the same list objects, anything a consumer adds to them
 * or edits in them changes the repository directly. A saved item replaces the stored entry whose
 * Name matches; the two are never merged.
 */
using Data.Root;
using System;
using System.Collections.Generic;

namespace Example
{
    // The caller's part: an IMachineDataRepository kept in memory, where a real program would use its database.
    public class MemoryDataRepository : IMachineDataRepository
    {
        public List<IONodeData> IONodes { get; } = new List<IONodeData>();
        public List<AxisData> Axes { get; } = new List<AxisData>();
        public List<AxisGroupData> AxisGroups { get; } = new List<AxisGroupData>();
        /// <summary>
        /// Starts non-null, so GetInterpreter has an object to return before SaveInterpreter is
        /// ever called.
        /// </summary>
        public InterpreterData Interpreter { get; set; } = new InterpreterData();
        /// <summary>
        /// Stays null until SaveMachine is called, so a non-null value shows that a save took
        /// place.
        /// </summary>
        public MachineData Machine { get; set; }

        // one IO node (segment 0: two digital inputs, two digital outputs, one analog input, one analog output)
        // and two axes in one coordinated group
        public static MemoryDataRepository Sample()
        {
            MemoryDataRepository repository = new MemoryDataRepository();
            // The segment has no ID of its own; Point gives every point ParentID 0, which matches
            // the segment argument 0 used in the Get and Set calls.
            IOSegmentData segment = new IOSegmentData { IsActive = true };
            // Point IDs are board bit or channel numbers, not list positions. The digital bits are
            // 0, 1, 4 and 5 and the analog channels are 2 and 3, and they are added in a different
            // order from their numbers.
            segment.Points.Add(Point(0, "Door", IOType.DigitalInput));
            segment.Points.Add(Point(1, "Start", IOType.DigitalInput));
            segment.Points.Add(Point(4, "Spindle", IOType.DigitalOutput));
            segment.Points.Add(Point(5, "Coolant", IOType.DigitalOutput));
            segment.Points.Add(Point(2, "Pressure", IOType.AnalogInput));
            segment.Points.Add(Point(3, "SpeedRef", IOType.AnalogOutput));
            IONodeData node = new IONodeData { ID = 1, Name = "KFLOP", IsActive = true };
            node.Segments.Add(segment);
            repository.IONodes.Add(node);
            // ID is the board's axis channel, so X is channel 0 and Y is channel 1; both axes
            // carry ParentID 1.
            repository.Axes.Add(new AxisData { ID = 0, ParentID = 1, Name = "X", IsActive = true });
            repository.Axes.Add(new AxisData { ID = 1, ParentID = 1, Name = "Y", IsActive = true });
            repository.AxisGroups.Add(new AxisGroupData { ID = 1, Name = "XY", IsActive = true });
            return repository;
        }
        public static IOPointData Point(int id, string name, IOType type)
        {
            return new IOPointData { ID = id, ParentID = 0, Name = name, IsActive = true, IOType = type };
        }

        public List<IONodeData> GetIONodes() { return IONodes; }
        public List<AxisData> GetAxes() { return Axes; }
        public List<AxisGroupData> GetAxisGroups() { return AxisGroups; }
        public InterpreterData GetInterpreter() { return Interpreter; }

        /// <summary>
        /// Matching is by Name only. Two items with the same name but different IDs overwrite each
        /// other, and a renamed item is added as a new entry.
        /// </summary>
        public void SaveIONode(IONodeData node) { Save(IONodes, node, x => x.Name == node.Name); }
        public void SaveAxis(AxisData axis) { Save(Axes, axis, x => x.Name == axis.Name); }
        public void SaveAxisGroup(AxisGroupData group) { Save(AxisGroups, group, x => x.Name == group.Name); }
        public void SaveInterpreter(InterpreterData interpreter) { Interpreter = interpreter; }
        public void SaveMachine(MachineData machine) { Machine = machine; }

        // replaces the stored item of the same name, or adds it
        protected static void Save<T>(List<T> items, T item, Predicate<T> same)
        {
            // FindIndex returns the first match, so if duplicates already exist only the earliest
            // one is replaced. It returns -1 when nothing matches, and the item is then appended.
            int index = items.FindIndex(same);
            if (index < 0)
                items.Add(item);
            else
                items[index] = item;
        }
    }
}
