/*
 * Declares the axis contracts: a handler that owns named axes and groups and can halt, save and
 * update them, a single-axis node, and a group that exposes only its data.
 */
using Data.Root;
using System.Collections.Generic;

namespace Axis.Root
{
    public interface IAxisHandler
    {
        /// <summary>
        /// The dictionary is keyed by string; Program looks up axes by their Name, such as "X".
        /// </summary>
        Dictionary<string, IAxisNode> Axes { get; }
        Dictionary<string, IAxisGroup> AxisGroups { get; }
        void HaltAxes();
        void SaveConfig();
        void UpdateData();
    }

    public interface IAxisNode
    {
        AxisData Data { get; }
        void Stop();
        void UpdatePositionData();
    }

    public interface IAxisGroup
    {
        AxisGroupData Data { get; }
    }
}
