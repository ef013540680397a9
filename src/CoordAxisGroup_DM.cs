/*
 * Sets up a coordinated axis group on the board. Init stores the group's axes and data and, when
 * the group is connected, sends one DefineCS command that maps up to six axes to board channels.
 */
using Axis.Root;
using Data.Root;
using KMotion_dotNet;
using System.Collections.Generic;

namespace DynoMotion
{
    public class CoordAxisGroup_DM : IAxisGroup
    {
        protected KM_Controller _Controller;
        protected List<IAxisNode> _Axes;

        protected AxisGroupData _Data;
        public AxisGroupData Data
        {
            get { return _Data; }
            set { _Data = value; }
        }

        public CoordAxisGroup_DM(KM_Controller controller)
        {
            _Controller = controller;
        }
        public void Init(List<IAxisNode> axes, AxisGroupData data)
        {
            _Axes = axes;
            _Data = data;
            // No command is sent when the group is not connected.
            if (_Data.IsConnected)
            {
                // the group's axis channels as X Y Z A B C, -1 for each unused one
                int[] channels = new int[6];
                for (int i = 0; i < channels.Length; i++)
                {
                    // Example: axes X (ID 0) and Y (ID 1) give the channels 0 1 -1 -1 -1 -1, sent
                    // as "DefineCS 0 1 -1 -1 -1 -1". Any axes beyond the sixth are ignored.
                    channels[i] = i < _Axes.Count ? _Axes[i].Data.ID : -1;
                }
                _Controller.WriteLine(string.Format("DefineCS {0}", string.Join(" ", channels)));
            }
        }
    }
}
