// Stand-in for Kvaser's kvrlib .NET API (namespace Kvaser.Kvrlib), written from PairToolLib's calls only; it is
// not Kvaser's library. Discovery runs over UDP: DiscoveryStart sends the ASCII probe "KVRLIB-PROBE" to
// PROBE_PORT of each address that was set, then collects the answers that arrive within the timeout. An answer
// is one ASCII text "NAME;AVAILABILITY;USAGE", for example "Kvaser BlackBird v2 10101;1;FREE": the device's
// name, its availability flags (bit 0: available) and its usage, a DeviceUsage name. DiscoveryStoreDevices
// writes the devices to HKLM\Software\KvrlibStub\Devices, a subkey each device name holding Availability and Usage.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Kvaser.Kvrlib
{
    public static class Kvrlib
    {
        public const int PROBE_PORT = 30400;
        public const string PROBE = "KVRLIB-PROBE";
        public const string DEVICES_REG_KEY = @"Software\KvrlibStub\Devices";

        public enum Status
        {
            OK = 0,
            ERR_GENERIC = -1,
            ERR_PARAMETER = -2,
            ERR_BLANK = -3
        }

        public enum AddressType
        {
            UNKNOWN = 0,
            IPV4 = 1
        }

        public enum DeviceUsage
        {
            UNKNOWN = 0,
            FREE = 1,
            REMOTE = 2,
            USB = 3
        }

        public class Address
        {
            public AddressType type;
            public byte[] address = new byte[4];
        }

        public class DeviceInfo
        {
            public string name;
            public int availability;
            public DeviceUsage usage;
        }

        public class DiscoveryHnd
        {
            internal UdpClient client;
            internal Address[] addresses = new Address[0];
            internal Queue<DeviceInfo> results = new Queue<DeviceInfo>();
        }

        /// <summary>
        /// This stub's body is empty, whereas Kvaser's kvrlib requires this call before any of its
        /// other functions and initializes the library there.
        /// </summary>
        public static void InitializeLibrary()
        {
        }

        public static Status AddressFromString(AddressType type, out Address address, string str)
        {
            address = null;
            var parts = (str ?? string.Empty).Split('.');
            var bytes = new byte[4];

            if (type != AddressType.IPV4 || parts.Length != bytes.Length)
            {
                return Status.ERR_PARAMETER;
            }

            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return Status.ERR_PARAMETER;
                }
            }

            address = new Address { type = type, address = bytes };
            return Status.OK;
        }

        public static Status StringFromAddress(out string str, Address address)
        {
            str = null;

            if (address == null || address.type != AddressType.IPV4)
            {
                return Status.ERR_PARAMETER;
            }

            str = string.Join(".", address.address);
            return Status.OK;
        }

        public static Status DiscoveryOpen(out DiscoveryHnd hnd)
        {
            hnd = new DiscoveryHnd();

            try
            {
                hnd.client = new UdpClient(0) { EnableBroadcast = true };
            }
            catch (SocketException)
            {
                return Status.ERR_GENERIC;
            }

            return Status.OK;
        }

        public static Status DiscoverySetAddresses(DiscoveryHnd hnd, Address[] addresses)
        {
            foreach (var address in addresses)
            {
                if (StringFromAddress(out _, address) != Status.OK)
                {
                    return Status.ERR_PARAMETER;
                }
            }

            hnd.addresses = addresses;
            return Status.OK;
        }

        public static Status DiscoveryStart(DiscoveryHnd hnd, int delay, int timeout)
        {
            var probe = Encoding.ASCII.GetBytes(PROBE);

            try
            {
                foreach (var address in hnd.addresses)
                {
                    hnd.client.Send(probe, probe.Length, new IPEndPoint(new IPAddress(address.address), PROBE_PORT));
                    Thread.Sleep(delay);
                }

                var end = DateTime.UtcNow.AddMilliseconds(timeout);
                TimeSpan left;

                while ((left = end - DateTime.UtcNow) > TimeSpan.Zero
                       && hnd.client.Client.Poll((int)left.TotalMilliseconds * 1000, SelectMode.SelectRead))
                {
                    IPEndPoint from = null;
                    var fields = Encoding.ASCII.GetString(hnd.client.Receive(ref from)).Split(';');

                    if (fields.Length == 3 && int.TryParse(fields[1], out var availability)
                        && Enum.TryParse(fields[2], out DeviceUsage usage))
                    {
                        hnd.results.Enqueue(new DeviceInfo { name = fields[0], availability = availability, usage = usage });
                    }
                }
            }
            catch (SocketException)
            {
                return Status.ERR_GENERIC;
            }

            return Status.OK;
        }

        public static Status DiscoveryGetResults(DiscoveryHnd hnd, out DeviceInfo info)
        {
            info = hnd.results.Count > 0 ? hnd.results.Dequeue() : null;
            return info != null ? Status.OK : Status.ERR_BLANK;
        }

        public static Status DiscoveryClose(DiscoveryHnd hnd)
        {
            hnd.client.Close();
            return Status.OK;
        }

        public static Status DiscoveryStoreDevices(DeviceInfo[] devices)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(DEVICES_REG_KEY, false);

                foreach (var device in devices)
                {
                    using (var rk = Registry.LocalMachine.CreateSubKey(DEVICES_REG_KEY + @"\" + device.name))
                    {
                        rk.SetValue("Availability", device.availability);
                        rk.SetValue("Usage", device.usage.ToString());
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                return Status.ERR_GENERIC;
            }

            return Status.OK;
        }
    }
}
