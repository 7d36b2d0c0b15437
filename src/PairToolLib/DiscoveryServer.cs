using Kvaser.Kvrlib;
using Microsoft.Win32;
using System.Timers;

namespace PairToolLib
{
    /// <summary>
    /// Probes one broadcast IP for kvrlib devices on a timer: at the fast interval during a start
    /// phase, then at the slow interval. The registry key under SOFTAP_REG_BASE can override the IP
    /// and each interval.
    /// </summary>
    public class DiscoveryServer
    {
        private const int DISC_INTERVAL_SLOW_MS = 32000;
        private const int DISC_INTERVAL_FAST_MS = 8000;
        /// <summary>
        /// With the defaults, the first probe comes 8 s after Start, and the 300000 ms fast phase
        /// gives about 37 rounds before probing drops to every 32 s.
        /// </summary>
        private const int STARTUP_TIME_MS = 300000;
        private const int DELAY_MS = 100;
        private const int TIMEOUT_MS = 500;
        private const string STARTUP_TIME_REG_NAME = "DiscFastPhaseMs";
        private const string DISC_INTERVAL_FAST_REG_NAME = "DiscIntFastMs";
        private const string DISC_INTERVAL_SLOW_REG_NAME = "DiscIntSlowMs";
        private const string DEV_BROADCAST_IP_REG_NAME = "DiscBroadcastIp";
        private Kvrlib.Address discoveryIP;
        private Kvrlib.Status result;
        private System.Timers.Timer discoveryTimer;
        private System.Timers.Timer startupTimer;

        private int GetSlowInterval()
        {
            int slowInt;

            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(Constants.SOFTAP_REG_BASE);
                // A missing key leaves rk null, and a value that is not a DWORD fails the cast.
                // Either way the exception falls back to the default, as in the two getters below;
                // a missing value gives the default directly.
                slowInt = (int)rk.GetValue(DISC_INTERVAL_SLOW_REG_NAME, DISC_INTERVAL_SLOW_MS);
            }
            catch
            {
                slowInt = DISC_INTERVAL_SLOW_MS;
            }

            return slowInt;
        }

        private int GetFastInterval()
        {
            int fastInt;

            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(Constants.SOFTAP_REG_BASE);
                fastInt = (int)rk.GetValue(DISC_INTERVAL_FAST_REG_NAME, DISC_INTERVAL_FAST_MS);
            }
            catch
            {
                fastInt = DISC_INTERVAL_FAST_MS;
            }

            return fastInt;
        }

        private int GetStartInterval()
        {
            int startInt;

            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(Constants.SOFTAP_REG_BASE);
                startInt = (int)rk.GetValue(STARTUP_TIME_REG_NAME, STARTUP_TIME_MS);
            }
            catch
            {
                startInt = STARTUP_TIME_MS;
            }

            return startInt;
        }

        private void SetDiscoveryInterval(int interval)
        {
            // Timer.Interval accepts only positive values, so a zero or negative registry value
            // stops probing instead of throwing.
            if (interval > 0)
            {
                discoveryTimer.Interval = interval;
                discoveryTimer.Enabled = true;
            }
            else
            {
                discoveryTimer.Enabled = false;
            }
        }


        /// <summary>
        /// Runs on a thread-pool thread for each Elapsed event. The handle is closed in finally on
        /// every path after a successful open.
        /// </summary>
        private void Discover(object sender, ElapsedEventArgs e)
        {
            Kvrlib.DiscoveryHnd discHnd;

            result = Kvrlib.DiscoveryOpen(out discHnd);

            if (result != Kvrlib.Status.OK)
            {
                Logger.WriteLine(Logger.LogLevel.Warning, "DiscoveryOpen failed {0}", result);
                return;
            }

            try
            {
                var addrs = new Kvrlib.Address[1];
                addrs[0] = discoveryIP;

                result = Kvrlib.DiscoverySetAddresses(discHnd, addrs);

                if (result != Kvrlib.Status.OK)
                {
                    Logger.WriteLine(Logger.LogLevel.Warning, "DiscoverySetAddresses failed {0}", result);
                    return;
                }

                result = Kvrlib.DiscoveryStart(discHnd, DELAY_MS, TIMEOUT_MS);

                if (result != Kvrlib.Status.OK)
                {
                    Logger.WriteLine(Logger.LogLevel.Warning, "DiscoveryStart failed {0}", result);
                    return;
                }

                Kvrlib.DeviceInfo inf;
                var newDevFound = false;
                var devices = new System.Collections.Generic.List<Kvrlib.DeviceInfo>();

                while (Kvrlib.DiscoveryGetResults(discHnd, out inf) == Kvrlib.Status.OK)
                {
                    devices.Add(inf);

                    // A device counts as new only when bit 0 of its availability is set and its
                    // usage is FREE.
                    if ((((int)inf.availability & 1) != 0) && (inf.usage == Kvrlib.DeviceUsage.FREE))
                    {
                        newDevFound = true;
                        Logger.WriteLine(Logger.LogLevel.Info, "Device {0} discovered.", inf.name);
                    }
                }

                // A free device ends the fast phase at once. Every device of this round is then
                // stored, busy ones included; a round with no free device leaves the store
                // untouched.
                if (newDevFound)
                {
                    SetDiscoveryInterval(GetSlowInterval());
                    result = Kvrlib.DiscoveryStoreDevices(devices.ToArray());

                    if (result != Kvrlib.Status.OK)
                    {
                        Logger.WriteLine(Logger.LogLevel.Warning, "DiscoveryStoreDevices {0}", result);
                    }
                }
            }
            finally
            {
                Kvrlib.DiscoveryClose(discHnd);
            }
        }

        private void StartupTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // startupTimer does not auto-reset, so this runs once per Start.
            SetDiscoveryInterval(GetSlowInterval());
        }

        public DiscoveryServer()
        {
            // Called before any other Kvrlib call this class makes.
            Kvrlib.InitializeLibrary();
            discoveryTimer = new System.Timers.Timer();
            discoveryTimer.AutoReset = true;
            discoveryTimer.Elapsed += new ElapsedEventHandler(this.Discover);

            startupTimer = new Timer();
            startupTimer.AutoReset = false;
            startupTimer.Elapsed += new ElapsedEventHandler(this.StartupTimerElapsed);
        }

        public void Stop()
        {
            discoveryTimer.Enabled = false;
            startupTimer.Enabled = false;
        }


        /// <summary>
        /// The next round uses the new address. Only a missing write right is caught here; any
        /// other registry error reaches the caller.
        /// </summary>
        public void setIp(Kvrlib.Address ip)
        {
            discoveryIP = ip;

            try
            {
                RegistryKey rk = Registry.LocalMachine.CreateSubKey(Constants.SOFTAP_REG_BASE);

                if (rk != null)
                {
                    Kvrlib.StringFromAddress(out var ipStr, discoveryIP);
                    rk.SetValue(DEV_BROADCAST_IP_REG_NAME, ipStr);
                }
            }
            catch (System.UnauthorizedAccessException)
            {
                Logger.WriteLine(Logger.LogLevel.Warning, "Failed to write broadcast IP to registry (Unauthorized)");
            }
        }
 
        public void Start()
        {
            Logger.WriteLine(Logger.LogLevel.Info, "Starting Discovery");

            try
            {
                // A missing key throws here, and the address set earlier is then kept.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(Constants.SOFTAP_REG_BASE);
                string ipStr = (string)rk.GetValue(DEV_BROADCAST_IP_REG_NAME);
                Kvrlib.AddressFromString(Kvrlib.AddressType.IPV4, out discoveryIP, ipStr);
                Logger.WriteLine(Logger.LogLevel.Info, "Read Soft AP broadcast IP from registry: {0}", ipStr);
            }
            catch
            {
                Logger.WriteLine(Logger.LogLevel.Warning, "Failed to read broadcast IP from registry");
            }
            
            // Start can be called again after Stop; it restarts the fast phase and re-arms the
            // startup timer.
            SetDiscoveryInterval(GetFastInterval());
            startupTimer.Interval = GetStartInterval();
            startupTimer.Enabled = true;
        }
    }
}
