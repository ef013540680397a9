/*
 * Declares the IO contracts and the IOPoint wrapper. A handler holds nodes keyed by name, and each
 * node lists its input and output points and reads values by segment and point number. An IOPoint
 * refreshes itself by calling back into its node, so points and nodes refer to each other.
 */
using Data.Root;
using System.Collections.Generic;

namespace IO.Root
{
    public interface I_IOHandler
    {
        Dictionary<string, I_IONode> IO { get; }
        void HaltIO();
        void SaveConfig();
        void UpdateData();
    }

    public interface I_IONode
    {
        IONodeData Data { get; }
        List<IOPoint> Inputs { get; }
        List<IOPoint> Outputs { get; }
        void Abort();
        bool GetInput(int segment, int point);
        bool GetOutput(int segment, int point);
        double GetAnalogInput(int segment, int point);
        double GetAnalogOutput(int segment, int point);
    }

    public class IOPoint
    {
        protected IOPointData _Data;
        protected I_IONode _Node;

        public IOPointData Data
        {
            get { return _Data; }
        }

        public IOPoint(IOPointData data, I_IONode node)
        {
            _Data = data;
            _Node = node;
        }

        // reads the point through its node, which stores the value in the point's data
        public void UpdateData()
        {
            // ParentID is passed as the segment and ID as the point. The returned value is
            // discarded, so the refresh depends on the node writing the value into the data. A
            // point of type None is not read at all.
            switch (_Data.IOType)
            {
                case IOType.DigitalInput:
                    _Node.GetInput(_Data.ParentID, _Data.ID);
                    break;
                case IOType.DigitalOutput:
                    _Node.GetOutput(_Data.ParentID, _Data.ID);
                    break;
                case IOType.AnalogInput:
                    _Node.GetAnalogInput(_Data.ParentID, _Data.ID);
                    break;
                case IOType.AnalogOutput:
                    _Node.GetAnalogOutput(_Data.ParentID, _Data.ID);
                    break;
            }
        }
    }
}
