/*
 * Sends SIGINT to the test process through libc kill and checks that a handler registered with
 * ConsoleCtrlHandler receives it as CTRL_C_EVENT.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using PairToolLib;
using Xunit;

namespace PairToolLib.Tests
{
    public class ConsoleCtrlHandlerTests
    {
        private const int SIGINT = 2;

        [DllImport("libc")]
        private static extern int kill(int pid, int sig);

        [Fact]
        public void SigintCallsTheHandlerWithCtrlC()
        {
            var received = new BlockingCollection<ConsoleCtrlHandler.CtrlType>();
            ConsoleCtrlHandler.EventHandler handler = sig =>
            {
                received.Add(sig);
                return true;
            };

            Assert.True(ConsoleCtrlHandler.SetConsoleCtrlHandler(handler, true));
            kill(Process.GetCurrentProcess().Id, SIGINT);

            // The handler may run on another thread after kill returns, so the test waits up to
            // five seconds for it.
            Assert.True(received.TryTake(out var type, 5000));
            Assert.Equal(ConsoleCtrlHandler.CtrlType.CTRL_C_EVENT, type);
            ConsoleCtrlHandler.SetConsoleCtrlHandler(handler, false);
            // Keeps the lambda reachable until after it is unregistered.
            GC.KeepAlive(handler);
        }
    }
}
