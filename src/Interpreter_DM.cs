/*
 * Keeps the interpreter's state on top of the repository. The constructor takes the repository's
 * InterpreterData object and sets its connection flag. UpdateData polls the board's buffer status
 * into IsRunning, and SaveConfig writes that same object back.
 */
using Data.Root;
using KMotion_dotNet;
using Machine.Root;

namespace DynoMotion
{
    public class Interpreter_DM : I_Interpreter
    {
        protected KM_Controller _Controller;
        protected IMachineDataRepository _DataProvider;

        protected InterpreterData _Data;
        public InterpreterData Data
        {
            get { return _Data; }
        }

        public Interpreter_DM(KM_Controller controller, IMachineDataRepository dataprovider, bool connected)
        {
            _Controller = controller;
            _DataProvider = dataprovider;
            // The returned object is used as is. When the repository hands out a shared instance,
            // as MemoryDataRepository does, setting IsConnected and IsRunning changes the
            // repository's copy as well.
            _Data = _DataProvider.GetInterpreter();
            _Data.IsConnected = connected;
        }
        public void SaveConfig()
        {
            _DataProvider.SaveInterpreter(_Data);
        }
        public void UpdateData()
        {
            int value;
            // CheckDoneBuf answers 1 when the board's buffer is done
            if (int.TryParse(_Controller.WriteLineReadLine("CheckDoneBuf"), out value))
            {
                // Any numeric reply other than 1, such as 0, counts as running. A non-numeric
                // reply leaves IsRunning as it was.
                _Data.IsRunning = (value != 1);
            }
        }
    }
}
