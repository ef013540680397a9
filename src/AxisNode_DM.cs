/*
 * Drives one board axis channel through KM_Controller text commands, using AxisData.ID as the
 * channel number in every command. Init attaches the data, Stop sends a zero jog, and
 * UpdatePositionData queries the position and copies it into the data.
 */
using Axis.Root;
using Data.Root;
using KMotion_dotNet;
using System.Globalization;

namespace DynoMotion
{
    public class AxisNode_DM : IAxisNode
    {
        protected KM_Controller _Controller;

        protected AxisData _Data;
        public AxisData Data
        {
            get { return _Data; }
            set { _Data = value; }
        }

        public AxisNode_DM(KM_Controller controller)
        {
            _Controller = controller;
        }
        public void Init(AxisData data)
        {
            _Data = data;
        }
        /// <summary>
        /// Stop and UpdatePositionData both dereference _Data, so Init must run first. Stop sends
        /// nothing for an axis that is not connected.
        /// </summary>
        public void Stop()
        {
            if (_Data.IsConnected)
            {
                _Controller.WriteLine(string.Format("Jog{0}=0", _Data.ID));
            }
        }
        public void UpdatePositionData()
        {
            double value;
            string returnValue = _Controller.WriteLineReadLine(string.Format("Pos{0}", _Data.ID));
            // Parsing uses the invariant culture, so a reply such as 100.5 reads the same under
            // any locale. A reply that cannot be parsed leaves the last Position unchanged.
            if (double.TryParse(returnValue, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                _Data.Position = value;
            }
        }
    }
}
