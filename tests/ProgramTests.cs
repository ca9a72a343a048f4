/*
 * Runs small console programs by loading their assemblies and calling their entry points inside
 * the test process, with the registry, the serial state file, the launcher's INI file and the log
 * files set up in the test's folder. Each test then checks what the program left behind: the
 * rewritten serial state, the mark of a tool it started, or the bytes of a log file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using startPrpLanSetting;
using Xunit;

namespace Tests
{
    public class ProgramTests : TestBase
    {
        private const string SerialInterface = @"SOFTWARE\MOXA\SerialInterface";
        private const string ProductFolder = "C:/Program Files/Selmeria/MxPrpHsr/";

        private static void RunMain(string program)
        {
            // Calls the entry point in this process with an empty argument array, so the program
            // sees the registry and environment variables the test set.
            Assembly.Load(program).EntryPoint.Invoke(null, new object[] { new string[0] });
        }

        /// <summary>
        /// Runs InitialUART on a serial driver whose kept modes are given, and returns them afterwards.
        /// </summary>
        private string SetUartModes(string kept)
        {
            File.WriteAllText(Folder + "mxsp.state", kept);
            Environment.SetEnvironmentVariable("MXSP_STATE", Folder + "mxsp.state");
            RunMain("InitialUART");
            return File.ReadAllText(Folder + "mxsp.state");
        }

        [Fact]
        public void UnsetPortsTakeTheirSavedDwordOrZero()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SerialInterface))
            {
                key.SetValue("Port3", 2);
                key.SetValue("Port5", "1");
            }
            // Ports 4 and 6 to 9 keep their modes and port 3 takes its DWORD 2; port 5, saved as a
            // string, gets 0 like port 2, which has no value at all.
            Assert.Equal("2 0\n3 2\n4 1\n5 0\n6 3\n7 3\n8 3\n9 3\n", SetUartModes("4 1\n6 3\n7 3\n8 3\n9 3\n"));
        }

        [Fact]
        public void WithoutTheKeyEveryUnsetPortGetsZero()
        {
            Registry.LocalMachine.DeleteSubKeyTree(SerialInterface, false);
            Assert.Equal("2 0\n3 0\n4 1\n5 0\n6 0\n7 0\n8 0\n9 0\n", SetUartModes("4 1\n"));
        }

        /// <summary>
        /// Lays out the product folder under the test's folder and runs the launcher there; tells
        /// whether the LAN setting tool ran to its end.
        /// </summary>
        private bool Launch(string showWindow)
        {
            string tool = ProductFolder + "MxPrpLanSetting.exe";
            Directory.CreateDirectory(Folder + ProductFolder);
            File.WriteAllText(Folder + ProductFolder + "PrpHsrConfiguration.ini", showWindow);
            // The tool leaves its mark only after a second, so the mark shows that the launcher waited.
            File.WriteAllText(Folder + tool, "#!/bin/sh\nsleep 1\ntouch ran\n");
            Run("chmod", "+x \"" + tool + "\"");
            // The link makes the same file reachable under a name written with backslashes, so a
            // Windows-style path to the tool resolves.
            Run("ln", "-s \"" + tool + "\" \"" + tool.Replace('/', '\\') + "\"");
            // The tool touches its mark in its working directory, so this makes the mark land in
            // the test's folder.
            Directory.SetCurrentDirectory(Folder);
            RunMain("startPrpLanSetting");
            return File.Exists(Folder + "ran");
        }

        [Fact]
        public void TheLauncherOpensTheToolWhenTheServiceAsks()
        {
            // The section name's case and the spaces around the equals sign are expected not to
            // matter.
            Assert.True(Launch("[showwindow]\nStatus = 1\n"));
        }

        [Fact]
        public void TheLauncherEndsWithoutTheToolUnlessStatusIsOne()
        {
            // Only the value 1 is expected to open the tool.
            Assert.False(Launch("[ShowWindow]\nStatus=true\n"));
        }

        [Fact]
        public void LogEventAppendsATimestampedUtf16Line()
        {
            Directory.SetCurrentDirectory(Folder);
            new Logger().LogEvent("port {0} of {1}", 2, 9);
            Logger logger = new Logger(Folder + "given.log");
            logger.LogEvent("first");
            logger.LogEvent("second");

            // The quoted slashes stay literal whatever the culture's date separator is, so the
            // path is a year folder, a month folder, then a file named by the full date.
            byte[] dated = File.ReadAllBytes(Folder + DateTime.Now.ToString("yyyy'/'MM'/'yyyy-MM-dd") + ".txt");
            Assert.Equal(new byte[] { 0xFF, 0xFE }, new[] { dated[0], dated[1] });
            Assert.Matches(@"^\d{4}\S+ \S+ port 2 of 9\r?\n$", Encoding.Unicode.GetString(dated, 2, dated.Length - 2));
            Assert.Matches(@"^\d{4}\S+ \S+ first\r?\n\d{4}\S+ \S+ second\r?\n$", File.ReadAllText(Folder + "given.log", Encoding.Unicode));
        }
    }
}
