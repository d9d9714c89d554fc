/*
 * Runs Service1 in-process through a subclass that exposes its start and stop hooks, then checks
 * what it writes to the trace log under ApplicationData. NewLog reads only text appended after
 * logStart, so each check sees just the output of the current step. Drop writes a lock file, polls
 * the log every 100 ms for up to 30 seconds for the expected line, then requires the lock file to
 * be gone. VPN state is judged by whether RunningFilePath exists.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace VPNCtrl.Tests
{
    public class ServiceTests
    {
        private const string StartLockFilePath = @"C:\VPNApp\ctrl\start.lck";
        private const string StopLockFilePath = @"C:\VPNApp\ctrl\stop.lck";
        private const string RunningFilePath = "ZeroTierOneService.running";
        private static readonly string LogFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VPNCtrl Logs", "trace.log");

        private readonly HostedService service = new HostedService();
        /// <summary>
        /// xUnit builds a new instance per test, so this offset is taken fresh before each test
        /// starts the service.
        /// </summary>
        private long logStart = new FileInfo(LogFilePath).Length;

        private class HostedService : Service1
        {
            public void Start() => OnStart(new string[0]);
            public new void Stop() => OnStop();
        }

        private void Hosted(Action job)
        {
            service.Start();
            try { job(); }
            finally { service.Stop(); }
        }

        private string NewLog()
        {
            // FileShare.ReadWrite lets the log be read while the service still holds it open for
            // writing.
            using (var stream = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = logStart;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private void Drop(string lockFilePath, string expectedLine)
        {
            logStart = new FileInfo(LogFilePath).Length;
            File.WriteAllText(lockFilePath, "");
            var deadline = DateTime.Now.AddSeconds(30);
            while (!NewLog().Contains(expectedLine))
            {
                Assert.True(DateTime.Now < deadline, $"no '{expectedLine}' in the log");
                Thread.Sleep(100);
            }
            Assert.False(File.Exists(lockFilePath));
        }

        [Fact]
        public void HostStartsAndStopsTheService()
        {
            Hosted(() => Assert.Contains("started.", NewLog()));
            Assert.Matches(@"started\.\s+.*stopped\.", NewLog());
            // Opening with FileShare.None succeeds only if no other handle still holds the log
            // after the stop.
            using (new FileStream(LogFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void StartLockStartsTheVpn()
        {
            // Starts from the stopped state, so the second drop must log "already running" instead
            // of starting again.
            File.Delete(RunningFilePath);
            Hosted(() =>
            {
                Drop(StartLockFilePath, "Service 'ZeroTierOneService' started.");
                Assert.True(File.Exists(RunningFilePath));
                Drop(StartLockFilePath, "Service 'ZeroTierOneService' already running.");
            });
        }

        [Fact]
        public void StopLockStopsTheVpn()
        {
            File.WriteAllText(RunningFilePath, "");
            Hosted(() =>
            {
                Drop(StopLockFilePath, "Service 'ZeroTierOneService' stopped.");
                Assert.False(File.Exists(RunningFilePath));
                Drop(StopLockFilePath, "Service 'ZeroTierOneService' already stopped.");
            });
        }
    }
}
