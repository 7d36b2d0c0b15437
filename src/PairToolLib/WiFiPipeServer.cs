using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using System.Text;
using Kvaser.Kvrlib;

namespace PairToolLib
{
    public interface ISoftAP
    {
        string SetCreds(string ssid, string pass);
        void Stop();
        void SetIp(Kvrlib.Address devIp);
        string GetStatus();
    }

    /// <summary>
    /// Serves one client at a time on a named pipe. Each connection carries one length-prefixed
    /// ASCII command and gets at most one reply.
    /// </summary>
    public class WiFiPipeServer
    {
        private const string SSIDKEY = "KvSSID=";
        private const string PASSKEY = "KvPASS=";
        private const string THE_PIPE = "WiFiPairTool-D4C2C212-F5AD-4D4D-B0DB-F86997715925";

        private enum Operations
        {
            Noop,
            Restart,
            Stop,
            Alive,
            NewIp
        }

        private NamedPipeServerStream pipeServerStream;
        private Thread serverThread;
        private ISoftAP ap;
        private string ssid;
        private string pass;
        private Kvrlib.Address devIp;

        private void HandleConnection()
        {
            // Pipe errors end only this exchange, and the server loop keeps accepting clients.
            try
            {
                //input processing
                var buffer = new byte[256];

                // One length byte, then that many ASCII bytes, so a message holds at most 255
                // bytes and fits the buffer. A negative value means the client closed before
                // sending.
                int length = pipeServerStream.ReadByte();
                if (length < 0)
                {
                    return;
                }
                _ = pipeServerStream.Read(buffer, 0, length);

                var str = Encoding.ASCII.GetString(buffer, 0, length);
                if (str.StartsWith("SSIDnPASS:"))
                {
                    Logger.WriteLine(Logger.LogLevel.Info, "New SSID and PASS command received");

                    // Format "SSIDnPASS:KvSSID=<ssid>KvPASS=<pass>". For example,
                    // "SSIDnPASS:KvSSID=netKvPASS=secret" gives ssid "net" and pass "secret".
                    int ssidStart = str.IndexOf(SSIDKEY) + SSIDKEY.Length;
                    ssid = str.Substring(ssidStart, str.IndexOf(PASSKEY) - ssidStart);
                    pass = str.Substring(str.IndexOf(PASSKEY) + PASSKEY.Length);

                    string retStr = ap.SetCreds(ssid, pass);
                    // An empty result from SetCreds means success and is reported as "Done:".
                    if (retStr == string.Empty)
                    {
                        retStr = "Done:";
                    }

                    // Returning answer
                    byte[] outBuffer = Encoding.ASCII.GetBytes(retStr);
                    // Replies use the same one-byte length prefix as requests.
                    var outLength = (byte)retStr.Length;
                    pipeServerStream.WriteByte(outLength);
                    pipeServerStream.Write(outBuffer, 0, outLength);
                }
                else if (str.StartsWith("Stop:"))
                {
                    Logger.WriteLine(Logger.LogLevel.Info, "Stop command received");
                    ap.Stop();
                }
                else if (str.StartsWith("Alive:"))
                {
                    var retStr = "Yes:";
                    retStr += ap.GetStatus();

                    // Returning answer
                    var outBuffer = Encoding.ASCII.GetBytes(retStr);
                    var outLength = (byte)retStr.Length;
                    pipeServerStream.WriteByte(outLength);
                    pipeServerStream.Write(outBuffer, 0, outLength);
                }
                else if (str.StartsWith("TYPEnIP:"))
                {
                    Logger.WriteLine(Logger.LogLevel.Info, "Device IP received");

                    // Payload "<type>.<b1>.<b2>...". For example, "TYPEnIP:1.192.168.0.5" gives
                    // type 1 and address bytes 192, 168, 0, 5.
                    var ipParts = str.Substring(str.IndexOf(":") + 1).Split('.');

                    devIp = new Kvrlib.Address
                    {
                        type = (Kvrlib.AddressType)Convert.ToInt32(ipParts[0])
                    };

                    // Each remaining dot-separated part fills the next address byte in order.
                    for (int i = 0; i < ipParts.Length - 1; i++)
                    {
                        devIp.address[i] = Convert.ToByte(ipParts[i + 1]);
                    }

                    ap.SetIp(devIp);

                    var retStr = "Ok:";

                    // Returning answer
                    var outBuffer = Encoding.ASCII.GetBytes(retStr);
                    var outLength = (byte)retStr.Length;
                    pipeServerStream.WriteByte(outLength);
                    pipeServerStream.Write(outBuffer, 0, outLength);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (IOException)
            {
            }
        }

        private void ServerThread()
        {
            while (true)
            {
                // Wait for a client to connect
                try
                {
                    // Blocks until a client connects. Disconnect frees the single pipe instance
                    // for the next client.
                    pipeServerStream.WaitForConnection();
                    HandleConnection();
                    pipeServerStream.Disconnect();
                }
                catch (ThreadAbortException)
                {
                    // Close aborts this thread, and this is the only way out of the loop.
                    break;
                }
            }
        }

        public WiFiPipeServer(ISoftAP ap)
        {
            this.ap = ap;

            // Create the security context
            var pSecurity = new PipeSecurity();
            // The owner gets full control, and any authenticated user may read and write, so
            // clients in other accounts can send commands.
            pSecurity.AddAccessRule(
                new PipeAccessRule(
                    WindowsIdentity.GetCurrent().User,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            pSecurity.AddAccessRule(
                new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow));

            // A limit of one server instance means only one client at a time. Zero buffer sizes
            // leave sizing to the system.
            pipeServerStream = new NamedPipeServerStream(THE_PIPE,
                                            PipeDirection.InOut,
                                            1,
                                            PipeTransmissionMode.Byte,
                                            PipeOptions.Asynchronous,
                                            0,
                                            0,
                                            pSecurity);

            // Start a worker thread to handle input
            serverThread = new Thread(ServerThread);
            serverThread.Start();
        }

        public void Close()
        {
            serverThread.Abort();
            // Close returns only after the worker thread has ended.
            serverThread.Join();
        }
    }
}
