/*
 * Builds and holds the axis and coordinated-group objects for a KMotion controller from the
 * machine data repository. The constructor stores the controller, repository and connection flag,
 * then calls LoadConfig at once. LoadConfig creates the axes first and the groups second, because
 * each group is handed the already-created axes that belong to it. SaveConfig writes each object's
 * data back to the repository, HaltAxes stops every axis, and UpdateData refreshes every axis's
 * position.
 */
using Axis.Root;
using Data.Root;
using KMotion_dotNet;
using System.Collections.Generic;
using System.Linq;

namespace DynoMotion
{
    public class AxisHandler_DM : IAxisHandler
    {
        public Dictionary<string, IAxisNode> Axes
        {
            get { return _Axes; }
            set { _Axes = value; }
        }

        public Dictionary<string, IAxisGroup> AxisGroups
        {
            get { return _AxisGroups; }
            set { _AxisGroups = value; }
        }
        public IMachineDataRepository DataProvider
        {
            get
            {
                return _DataProvider;
            }

            set
            {
                _DataProvider = value;
            }
        }
        public bool IsConnected
        {
            get
            {
                return _IsConnected;
            }
        }
        public bool IsLoaded
        {
            get
            {
                return _IsLoaded;
            }
        }

        /// <summary>
        /// Keyed by axis name; both dictionaries are filled by LoadConfig through InitAxes and
        /// InitAxisGroups.
        /// </summary>
        protected Dictionary<string, IAxisNode> _Axes = new Dictionary<string, IAxisNode>();
        protected Dictionary<string, IAxisGroup> _AxisGroups = new Dictionary<string, IAxisGroup>();
        protected KM_Controller _Controller;
        protected IMachineDataRepository _DataProvider;

        protected string _ConfigFolder = "";
        protected bool _IsConnected = false;
        protected bool _IsLoaded = false;

        /// <summary>
        /// The flag and provider are set before LoadConfig runs, because loading reads the provider
        /// and copies the flag into every new axis and group data object.
        /// </summary>
        public AxisHandler_DM(KM_Controller controller, IMachineDataRepository dataprovider, bool connected)
        {
            _IsConnected = connected;
            _Controller = controller;
            _DataProvider = dataprovider;
            LoadConfig();
        }

        public void HaltAxes()
        {
            foreach (var item in _Axes)
            {
                item.Value.Stop();
            }
        }
        public void InitAxes(List<AxisData> axes)
        {
            for (int i = 0; i < axes.Count; i++)
            {
                // Names already present are skipped, so a later LoadConfig adds only new names and
                // leaves existing entries holding their old data.
                if (!_Axes.ContainsKey(axes[i].Name))
                {
                    axes[i].IsConnected = _IsConnected;
                    var ax = new AxisNode_DM(_Controller);
                    ax.Init(axes[i]);
                    _Axes.Add(ax.Data.Name, ax);
                }
            }
        }

        public void InitAxisGroups(List<AxisGroupData> axisgroups)
        {
            for (int i = 0; i < axisgroups.Count; i++)
            {
                if (!_AxisGroups.ContainsKey(axisgroups[i].Name))
                {
                    axisgroups[i].IsConnected = _IsConnected;
                    var ax = new CoordAxisGroup_DM(_Controller);

                    // Group members are found among the axes already in _Axes by matching ParentID
                    // to the group ID, so a group with ID 3 gets every axis with ParentID 3, and
                    // gets an empty list if none match.
                    var axs = _Axes.Where(axis => axis.Value.Data.ParentID == axisgroups[i].ID).Select(axis => axis.Value).ToList();

                    ax.Init(axs, axisgroups[i]);
                    _AxisGroups.Add(ax.Data.Name, ax);
                }
            }
        }

        public void LoadConfig()
        {
            // Load axis configuration from the data provider
            List<AxisData> axes = _DataProvider.GetAxes().Where(x => x.IsActive).ToList();
            // Inactive axes and groups are dropped here and never get objects.
            List<AxisGroupData> axGroups = _DataProvider.GetAxisGroups().Where(x => x.IsActive).ToList();

            InitAxes(axes);
            InitAxisGroups(axGroups);
            // Set only after both init steps return, so an exception while loading leaves it
            // false.
            _IsLoaded = true;
        }

        public void SaveConfig()
        {
            // Save axis configuration in the data provider
            foreach (var item in _Axes)
            {
                _DataProvider.SaveAxis(item.Value.Data);
            }
            foreach (var item in _AxisGroups)
            {
                _DataProvider.SaveAxisGroup(item.Value.Data);
            }
        }

        public void UpdateData()
        {
            foreach (var item in _Axes)
            {
                // Only axes are refreshed here; groups are not updated.
                item.Value.UpdatePositionData();
            }
        }
    }
}
