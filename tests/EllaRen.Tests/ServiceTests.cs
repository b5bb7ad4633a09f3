/*
 * Drives the EllaRen service through its private steps by reflection, with its data and chassis
 * folders pointed at a fresh temporary folder and its server process replaced by VTIPXIe.exe
 * beside the test assembly. xUnit builds a new instance per test, so each test gets its own
 * folder, event log location and free loopback port, and Dispose stops whatever server was
 * started. Tests write PXIeServerSettings.ini first, start the service, then poll with WaitFor for
 * the TCP port, the server's log files or the exit code. The checks cover the server arguments,
 * the default settings, restarting on a pxiesys.ini change, suspend and resume, stopping, and an
 * unexpected server exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace EllaRen.Tests
{
    /// <summary>
    /// Mono has no Windows folder and runs the tests from its own executable, so the service's
    /// folders point into a temporary folder and the server is the stand-in beside the tests.
    /// </summary>
    [Collection("event log")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Exposes protected and private members of EllaRen by name; if a named field or method is
        /// missing, reflection returns null and the call throws NullReferenceException.
        /// </summary>
        private class TestService : EllaRen
        {
            public void Set(string field, object value)
            {
                // The lookup uses typeof(EllaRen) rather than GetType(), because private fields of
                // a base type are not found through the derived type.
                typeof(EllaRen).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, value);
            }

            public object Get(string field)
            {
                return typeof(EllaRen).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
            }

            public void Call(string method)
            {
                typeof(EllaRen).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
            }

            public Process Server
            {
                get { return (Process)Get("appPy"); }
            }

            // the steps of OnStart, with the stand-in in place of the server beside the service
            public void Start()
            {
                // FileName can only be replaced after setupProcess has created the Process, and it
                // must be replaced before startServer launches it.
                Call("setupProcess");
                Server.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VTIPXIe.exe");
                Call("updateSettings");
                Call("initPxieWatcher");
                Call("startServer");
            }

            public void StopService()
            {
                OnStop();
            }

            public bool Power(PowerBroadcastStatus status)
            {
                return OnPowerEvent(status);
            }
        }

        /// <summary>
        /// A random name per instance keeps settings, logs and pxiesys.ini separate between tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly TestService service;
        private readonly int port;

        public ServiceTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "log"));
            service = new TestService();
            // Both paths point to the same folder, so the settings file, pxiesys.ini and the debug
            // logs all end up together.
            service.Set("appDataPath", folder);
            service.Set("pxisysPath", folder);

            // Binding to port 0 lets the OS choose a free port; the listener is stopped so that
            // the server can bind that port itself.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
        }

        public void Dispose()
        {
            // OnStop kills a server that still runs and leaves one that never started or already stopped alone
            service.StopService();
        }

        private void WriteSettings(string port)
        {
            File.WriteAllText(Path.Combine(folder, "PXIeServerSettings.ini"),
                "[Configuration]\nport=" + port + "\n[Debug]\nstdout=out.log\n");
        }

        private string[] Log(string name)
        {
            string path = Path.Combine(folder, name);
            // A file that does not exist yet yields an empty array, so callers can poll before the
            // server has written anything; blank lines are not counted.
            return File.Exists(path) ? File.ReadAllLines(path).Where(line => line.Length > 0).ToArray() : new string[0];
        }

        private bool Listening()
        {
            try
            {
                // A refused connection throws SocketException, so a completed connect means the
                // server is accepting connections.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds; the final Assert re-evaluates the
            // condition so that a timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public void StartRunsTheServerWithThePortAndDebugFilesOfTheSettings()
        {
            WriteSettings(port.ToString());

            service.Start();

            Assert.Equal("--card --cabled --port=" + port, service.Server.StartInfo.Arguments);
            WaitFor(Listening);
            WaitFor(() => Log("out.log").Length == 1);
            // EndsWith allows for whatever the server writes before its arguments on the line.
            Assert.EndsWith("--card --cabled --port=" + port, Log("out.log")[0]);
        }

        [Fact]
        public void WithoutSettingsTheServerGetsPort80AndNoDebugFiles()
        {
            // No settings file is written and startServer is not called, so defaults are read
            // without binding port 80.
            service.Call("setupProcess");
            service.Call("updateSettings");

            Assert.Equal("--card --cabled --port=80", service.Server.StartInfo.Arguments);
            Assert.Equal(string.Empty, service.Get("stdoutPath"));
            Assert.Equal(string.Empty, service.Get("stderrPath"));
        }

        [Fact]
        public void PxiesysChangeRestartsTheServer()
        {
            WriteSettings(port.ToString());
            File.WriteAllText(Path.Combine(folder, "pxiesys.ini"), "[Chassis]\n");
            service.Start();
            WaitFor(() => Log("out.log").Length == 1);

            // A second line in out.log shows the server ran again and that the log is appended to
            // rather than overwritten.
            File.AppendAllText(Path.Combine(folder, "pxiesys.ini"), "changed=1\n");

            WaitFor(() => Log("out.log").Length == 2);
            WaitFor(Listening);
        }

        [Fact]
        public void SuspendAndStopKillTheServerAndResumeStartsIt()
        {
            WriteSettings(port.ToString());
            service.Start();
            WaitFor(Listening);

            // OnPowerEvent must return true for Suspend and ResumeSuspend; suspend makes the port
            // stop accepting and resume brings it back.
            Assert.True(service.Power(PowerBroadcastStatus.Suspend));
            WaitFor(() => !Listening());
            Assert.True(service.Power(PowerBroadcastStatus.ResumeSuspend));
            WaitFor(Listening);
            service.StopService();
            WaitFor(() => !Listening());
        }

        [Fact]
        public void AServerThatExitsStopsTheServiceWithItsExitCode()
        {
            // 99999 is above the largest TCP port, 65535, so the server cannot listen and exits;
            // the service is expected to take over its exit code 2.
            WriteSettings("99999");

            service.Start();

            WaitFor(() => service.ExitCode == 2);
            // The server's error text must appear both in stderr.log and in the Error entry's
            // message.
            WaitFor(() => Log("stderr.log").Any(line => line.StartsWith("cannot listen on port 99999")));
            EventLogEntry[] entries = new EventLog("Application").Entries.Cast<EventLogEntry>().ToArray();
            Assert.Contains(entries, entry => entry.EntryType == EventLogEntryType.Error
                && entry.Message.StartsWith("VTIPXIe.exe exit unexpected")
                && entry.Message.Contains("cannot listen on port 99999"));
            Assert.Contains(entries, entry => entry.Message == "Stopping RALSANO PXIe Server");
        }
    }
}
