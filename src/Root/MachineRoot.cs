/*
 * Declares the machine-level pieces: the callback type for board console messages, marker
 * interfaces for the machine and the work-unit handler, the interpreter contract, and a
 * WorkUnitHandler that only stores its repository and IO handler.
 */
using Data.Root;
using IO.Root;

namespace Machine.Root
{
    /// <summary>
    /// Program subscribes a lambda of this shape to OnDeviceConsoleCallback to print each message.
    /// </summary>
    public delegate void DeviceConsoleHandler(string message);

    public interface IMachine
    {
    }

    public interface IWorkUnitHandler
    {
    }

    public interface I_Interpreter
    {
        InterpreterData Data { get; }
        void SaveConfig();
        void UpdateData();
    }

    public class WorkUnitHandler : IWorkUnitHandler
    {
        protected IMachineDataRepository _DataProvider;
        protected I_IOHandler _IOHandler;

        public WorkUnitHandler(IMachineDataRepository dataprovider, I_IOHandler iohandler)
        {
            _DataProvider = dataprovider;
            _IOHandler = iohandler;
        }
    }
}
