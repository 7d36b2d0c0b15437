using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Kvaser.Kvrlib;
using Microsoft.Win32;
using PairToolLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PairToolLib.Tests
{
    public class DiscoveryServerTests : IDisposable
    {
        // Answers each probe on 127.0.0.1 as devices would, with the given answers.
        private sealed class Device : IDisposable
        {
            /// <summary>
            /// Binding the fixed probe port means only one Device can exist at a time, so each is
            /// disposed before the next is made.
            /// </summary>
            private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Kvrlib.PROBE_PORT));
            public int Probes;

            public Device(params string[] answers)
            {
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            IPEndPoint from = null;
                            udp.Receive(ref from);
                            foreach (var answer in answers)
                            {
                                udp.Send(Encoding.ASCII.GetBytes(answer), answer.Length, from);
                            }
                            // Counted only after all answers are sent, so a nonzero count means
                            // the server had them to read.
                            Interlocked.Increment(ref Probes);
                        }
                    }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Closing the socket makes the blocked Receive throw, which ends the thread quietly.
            /// </summary>
            public void Dispose() => udp.Close();
        }

        private readonly RegistryKey softAp = Registry.LocalMachine.CreateSubKey(Constants.SOFTAP_REG_BASE);

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Constants.SOFTAP_REG_BASE, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\KvrlibStub", false);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls at most 50 times 100 ms, about five seconds, and returns without failing; the
            // assertions afterwards decide the test.
            for (int i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }

        // Stops discovery and lets the rounds already started end.
        private static void Stop(DiscoveryServer server)
        {
            server.Stop();
            Thread.Sleep(1000);
        }

        private static bool Stored(string name) =>
            Registry.LocalMachine.OpenSubKey(Kvrlib.DEVICES_REG_KEY + @"\" + name) != null;

        [Fact]
        public void StartStoresDevicesOnlyOnceAFreeOneAnswers()
        {
            softAp.SetValue("DiscIntFastMs", 100);
            Kvrlib.AddressFromString(Kvrlib.AddressType.IPV4, out var ip, "127.0.0.1");
            var server = new DiscoveryServer();
            server.setIp(ip);
            // setIp stores the address as DiscBroadcastIp in the Soft AP key.
            Assert.Equal("127.0.0.1", softAp.GetValue("DiscBroadcastIp"));

            // Busy is available but REMOTE, and Away is FREE but has availability 0, so no device
            // answers as both available and FREE, and nothing is stored.
            using (var device = new Device("Busy;1;REMOTE", "Away;0;FREE"))
            {
                server.Start();
                WaitFor(() => device.Probes > 0);
                Stop(server);
                Assert.True(device.Probes > 0);
                Assert.False(Stored("Busy") || Stored("Away"));
            }

            // Once Free answers as available and FREE, the whole round is stored, Busy included.
            using (var device = new Device("Free;1;FREE", "Busy;1;REMOTE"))
            {
                server.Start();
                WaitFor(() => Stored("Free"));
                Stop(server);
                Assert.True(Stored("Free") && Stored("Busy"));
            }
        }

        [Fact]
        public void DiscoverySlowsDownAfterTheStartPhase()
        {
            softAp.SetValue("DiscBroadcastIp", "127.0.0.1");
            softAp.SetValue("DiscIntFastMs", 200);
            softAp.SetValue("DiscFastPhaseMs", 500);
            softAp.SetValue("DiscIntSlowMs", 60000);
            var server = new DiscoveryServer();

            using (var device = new Device("Busy;1;REMOTE"))
            {
                server.Start();
                Thread.Sleep(2000);
                var probes = device.Probes;
                Thread.Sleep(1000);
                Stop(server);
                // With a 200 ms interval for the first 500 ms, several probes arrive within two
                // seconds; after that the 60000 ms interval allows none in the next second.
                Assert.True(probes > 1 && device.Probes == probes);
            }
        }
    }
}
