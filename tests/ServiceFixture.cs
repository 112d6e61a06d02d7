using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NimbusWS.Tests
{
    // Starts the service as its host does, by Global.Application_Start.
    public class TestGlobal : Global
    {
        public void Start() { Application_Start(this, EventArgs.Empty); }
        public void End() { Application_End(this, EventArgs.Empty); }
    }

    // The alarm server stand-in as a process of its own; its output lines are collected.
    public class AlarmServerProcess : IDisposable
    {
        public readonly List<string> Output = new List<string>();
        readonly Process process;

        public AlarmServerProcess(int port, string protocolVersion = "")
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string dir = Path.Combine(root, "stubs", "AlarmServer");
            process = new Process();
            process.StartInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" {3}",
                Path.Combine(dir, "bin", "AlarmServer.exe"), port, Path.Combine(dir, "AlarmServer.ini"), protocolVersion))
            { UseShellExecute = false, RedirectStandardOutput = true };
            // The handler runs on another thread, so Output is locked here and in Printed. A null
            // Data marks the end of the stream and is skipped.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            Assert.True(WaitFor(() => Printed("listening")), "the stand-in did not start");
        }

        public bool Printed(string text)
        {
            lock (Output)
                return Output.Exists(line => line.Contains(text));
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            // Polls every 20 ms. The condition is checked once more after the loop, so the result
            // reflects the state at the deadline.
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(20);
            return condition();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    public class ServiceFixture : IDisposable
    {
        public readonly AlarmServerProcess AlarmServer = new AlarmServerProcess(58701);
        readonly TestGlobal global = new TestGlobal();

        public ServiceFixture()
        {
            global.Start();
            // The result of this wait is not asserted, so setup continues even if the connection
            // is not ready.
            AlarmServerProcess.WaitFor(() => Global.NimbusConnection.IsConnectedAndFine());
        }

        public void Dispose()
        {
            global.End();
            AlarmServer.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
