/*
 * Runs discovery and, on Windows, the Wi-Fi pairing pipe until a console control event ends the
 * process. Main starts a DiscoveryServer, passing it an IPv4 address from the first argument if
 * one is given. It hands the pipe server a SoftAP that forwards to the same static discovery
 * object, installs OnCtrl, and blocks on Closed, which OnCtrl sets after shutting both down.
 */
using System;
using System.Threading;
using Kvaser.Kvrlib;
using PairToolLib;

namespace Example
{
    // Does the Soft AP helper's part: discovery, the pairing pipe on Windows, and an end on Ctrl-C or close.
    public static class Program
    {
        /// <summary>
        /// Starts unset; Main waits on it, and only OnCtrl sets it.
        /// </summary>
        private static readonly ManualResetEvent Closed = new ManualResetEvent(false);
        private static DiscoveryServer discovery;
        private static WiFiPipeServer pipeServer;
        /// <summary>
        /// Keeps the delegate given to SetConsoleCtrlHandler referenced for the whole run, so it is
        /// not collected while registered.
        /// </summary>
        private static ConsoleCtrlHandler.EventHandler ctrlHandler;

        // The example's own soft access point: it only checks the ICS service and hands the device IP on.
        private class SoftAP : ISoftAP
        {
            /// <summary>
            /// The ssid and pass are not used; the caller gets the service check's string.
            /// </summary>
            public string SetCreds(string ssid, string pass) => ServiceCtrl.ServiceCheck();

            public void Stop() => discovery.Stop();

            public void SetIp(Kvrlib.Address devIp) => discovery.setIp(devIp);

            public string GetStatus() => "Example Soft AP";
        }

        private static bool OnCtrl(ConsoleCtrlHandler.CtrlType sig)
        {
            if (sig != ConsoleCtrlHandler.CtrlType.CTRL_C_EVENT && sig != ConsoleCtrlHandler.CtrlType.CTRL_CLOSE_EVENT)
            {
                return false;
            }

            discovery.Stop();
            pipeServer?.Close();
            // Set last, so Main returns only after discovery has stopped and the pipe is closed.
            Closed.Set();
            return true;
        }

        public static void Main(string[] args)
        {
            Logger.Init();
            discovery = new DiscoveryServer();

            if (args.Length > 0)
            {
                if (Kvrlib.AddressFromString(Kvrlib.AddressType.IPV4, out var ip, args[0]) == Kvrlib.Status.OK)
                {
                    discovery.setIp(ip);
                }
                else
                {
                    Logger.WriteLine(Logger.LogLevel.Error, "Not an IPv4 address: {0}", args[0]);
                }
            }

            discovery.Start();

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                pipeServer = new WiFiPipeServer(new SoftAP());
            }

            ctrlHandler = OnCtrl;
            ConsoleCtrlHandler.SetConsoleCtrlHandler(ctrlHandler, true);
            Closed.WaitOne();
        }
    }
}
