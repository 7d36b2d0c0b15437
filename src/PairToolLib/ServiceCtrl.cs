using System;
using System.ServiceProcess;

namespace PairToolLib
{
    public static class ServiceCtrl
    {
        private const int SC_TIMEOUT_S = 10;
        /// <summary>
        /// Returns an empty string when the service runs, otherwise the message that was logged.
        /// </summary>
        public static string ServiceCheck()
        {
            var retStr = string.Empty;
            ServiceController sharedAccess = new ServiceController("SharedAccess");

            // A timeout is ignored here because the status check below decides the result.
            try
            {
                sharedAccess.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, SC_TIMEOUT_S));
            }
            catch (System.ServiceProcess.TimeoutException)
            {
            }

            if (sharedAccess.Status != ServiceControllerStatus.Running)
            {
                retStr = "The " + sharedAccess.DisplayName + " (" + sharedAccess.ServiceName + ") service failed to start.";
                Logger.WriteLine(Logger.LogLevel.Error, retStr);
            }

            return retStr;
        }
    }
}
