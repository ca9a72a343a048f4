using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Points the registry, the event log and the stand-ins at a scratch folder of this run, and
    /// gives each test a folder of its own.
    /// </summary>
    public abstract class TestBase
    {
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "mxprphsr-tests-" + Process.GetCurrentProcess().Id) + "/";

        protected readonly string Folder = Root + Guid.NewGuid().ToString("N") + "/";

        static TestBase()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Root + "registry");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Root + "eventlog");
        }

        protected TestBase()
        {
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Runs a command in the test's folder and gives what it printed once it has ended.
        /// </summary>
        protected string Run(string file, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Folder });
            string printed = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return printed;
        }
    }
}
