// Stand-in for Dynomotion's KMotion_dotNet library, which talks to a KFLOP board over USB.
// This KM_Controller is a simulated board: it keeps its bits, analog channels and axes in memory
// and answers the console commands the DynoMotion provider sends. It is not the real library.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace KMotion_dotNet
{
    public delegate int KMConsoleHandler(string message);

    public class KM_Controller
    {
        protected const int BitCount = 1024;
        protected const int AnalogCount = 8;
        protected const int AxisCount = 8;
        protected static readonly Regex _Command = new Regex(@"^(SetBitBuf|ClearBitBuf|SetBitDirection|SetBit|ClearBit|ReadBit|DAC|ADC|Pos|Jog)(\d+)(?:=(-?\d+(?:\.\d+)?))?$");

        protected int _BoardID;
        protected object _Lock = new object();
        protected bool[] _Bits = new bool[BitCount];
        protected int[] _DAC = new int[AnalogCount];
        protected double[] _Position = new double[AxisCount];
        protected double[] _Velocity = new double[AxisCount];
        protected double[] _Since = new double[AxisCount];
        protected int[] _CoordSystem = { -1, -1, -1, -1, -1, -1 };
        protected Stopwatch _Clock = Stopwatch.StartNew();

        public event KMConsoleHandler MessageUpdated;

        public bool Connected
        {
            get { return true; }
        }

        public KM_Controller() : this(0)
        {
        }
        public KM_Controller(int boardID)
        {
            _BoardID = boardID;
        }

        public void WriteLine(string command)
        {
            string reply = Execute(command);
            KMConsoleHandler handler = MessageUpdated;
            if (reply != null && handler != null)
                handler(reply);
        }
        public string WriteLineReadLine(string command)
        {
            return Execute(command) ?? "";
        }

        // the reply the board prints, or null when the command prints nothing
        protected string Execute(string command)
        {
            lock (_Lock)
            {
                string line = command.Trim();
                if (line == "Version")
                    return string.Format("KFLOP simulated board {0}", _BoardID);
                if (line == "CheckDoneBuf")
                    return "1"; // commands are applied at once, so the buffer is always done
                if (line.StartsWith("DefineCS"))
                    return DefineCS(line);
                Match match = _Command.Match(line);
                int channel;
                if (!match.Success || !int.TryParse(match.Groups[2].Value, out channel))
                    return Error(line);
                bool assigned = match.Groups[3].Success;
                double value = assigned ? double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
                switch (match.Groups[1].Value)
                {
                    case "SetBit":
                    case "SetBitBuf":
                    case "ClearBit":
                    case "ClearBitBuf":
                        if (assigned || channel >= BitCount) break;
                        _Bits[channel] = line.StartsWith("Set");
                        return null;
                    case "ReadBit":
                        if (assigned || channel >= BitCount) break;
                        return _Bits[channel] ? "1" : "0";
                    case "SetBitDirection":
                        if (!assigned || channel >= BitCount || (value != 0 && value != 1)) break;
                        return null;
                    case "DAC":
                        if (channel >= AnalogCount) break;
                        if (!assigned)
                            return _DAC[channel].ToString(CultureInfo.InvariantCulture);
                        _DAC[channel] = (int)value;
                        return null;
                    // ADC here reads back the value last written with DAC to the same channel
                    // number, while a KFLOP board reads its analog-to-digital converter input, so
                    // tests can set an analog input by writing DAC.
                    case "ADC":
                        if (assigned || channel >= AnalogCount) break;
                        return _DAC[channel].ToString(CultureInfo.InvariantCulture);
                    case "Pos":
                        if (channel >= AxisCount) break;
                        if (!assigned)
                            return PositionOf(channel).ToString(CultureInfo.InvariantCulture);
                        SetMotion(channel, value, _Velocity[channel]);
                        return null;
                    case "Jog":
                        if (!assigned || channel >= AxisCount) break;
                        SetMotion(channel, PositionOf(channel), value);
                        return null;
                }
                return Error(line);
            }
        }
        // "DefineCS x y z a b c" maps axis channels to X Y Z A B C (-1: none); "DefineCS" alone prints the map
        protected string DefineCS(string line)
        {
            string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 1)
                return string.Join(" ", _CoordSystem);
            int[] axes = new int[6];
            if (args.Length != 7)
                return Error(line);
            for (int i = 0; i < axes.Length; i++)
            {
                if (!int.TryParse(args[i + 1], out axes[i]) || axes[i] < -1 || axes[i] >= AxisCount)
                    return Error(line);
            }
            _CoordSystem = axes;
            return null;
        }
        protected double PositionOf(int axis)
        {
            return _Position[axis] + _Velocity[axis] * (_Clock.Elapsed.TotalSeconds - _Since[axis]);
        }
        protected void SetMotion(int axis, double position, double velocity)
        {
            _Position[axis] = position;
            _Velocity[axis] = velocity;
            _Since[axis] = _Clock.Elapsed.TotalSeconds;
        }
        protected string Error(string line)
        {
            return string.Format("Error: invalid command or channel \"{0}\"", line);
        }
    }
}
