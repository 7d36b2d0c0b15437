using System.Runtime.InteropServices;

namespace PairToolLib
{
    /// <summary>
    /// Callback target for console control signals such as Ctrl+C or window close.
    /// </summary>
    public class ConsoleCtrlHandler
    {
        public enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        /// <summary>
        /// Return true to mark the signal handled; false passes it to the next registered handler.
        /// </summary>
        public delegate bool EventHandler(CtrlType sig);

        [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
        public static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);
    }
}
