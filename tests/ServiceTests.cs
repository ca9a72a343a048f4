/*
 * Drives the service's own classes in a folder of the test's own, with a device file and a WMI
 * data file named by environment variables, registry settings and the INI file as inputs. Start,
 * Pass and Stop repeat the steps Worker.DoWork takes, so each test can look between passes. The
 * tests then check INI keys, registry values, the bytes of each board's shared memory, the lines
 * printed for each card, the tool log and which supervision processes run. Worker's static fields
 * outlive a test, so NewProcess resets them before every start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using MxPrpSvc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the service's own classes on the stand-ins, in a folder of the test's own, the way
    /// Worker.DoWork joins them.
    /// </summary>
    public class ServiceTests : TestBase, IDisposable
    {
        /// <summary>
        /// Card index is address minus 0x58, so these are boards 0 and 2 with counters reading 10
        /// and 7 and modes 1 and 2; bits 0 and 2 give the mask 5.
        /// </summary>
        private const string TwoBoards = "0x58 1 1 10 1\n0x5A 1 1 7 2\n";
        private const string Lan1 = "PCI bus 3, device 0, function 0";
        private const string Lan2 = "PCI bus 4, device 0, function 0";

        /// <summary>
        /// One section belongs to another model; the section named after the model and its PCBA
        /// version lists the two LANs.
        /// </summary>
        private const string Ini = "[PRPCardCount]\nBoardIndex=0\nCount=0\n[ShowWindow]\nStatus=0\n[ServiceStatus]\nStatus=0\n" +
            "[PrpLanInfo OTHER-PC]\nCount=3\n[PrpLanInfo DEMO-PC100 A01]\nCount=2\nLan1=" + Lan1 + "\nLan2=" + Lan2 + "\n";

        /// <summary>
        /// The repeated property gives a string array; its first item carries the version after a
        /// run of spaces.
        /// </summary>
        private const string BaseBoard = "[Win32_BaseBoard]\nConfigOptions=DEMO-PC100   A01\nConfigOptions=DEMO-PC100\n";
        /// <summary>
        /// Each adapter's PNPDeviceID matches one driver's DeviceID, which ties a LAN location to
        /// its name and GUID.
        /// </summary>
        private const string Lans =
            "[Win32_PnPSignedDriver]\nDeviceClass=NET\nDeviceID=PCI\\LAN1\nFriendlyName=Controller 1\nLocation=" + Lan1 + "\n" +
            "[Win32_PnPSignedDriver]\nDeviceClass=NET\nDeviceID=PCI\\LAN2\nFriendlyName=Controller 2\nLocation=" + Lan2 + "\n" +
            "[Win32_NetworkAdapter]\nNetConnectionID=PRP 1\nPhysicalAdapter=true\nPNPDeviceID=PCI\\LAN1\nGUID={GUID-1}\n" +
            "[Win32_NetworkAdapter]\nNetConnectionID=PRP 2\nPhysicalAdapter=true\nPNPDeviceID=PCI\\LAN2\nGUID={GUID-2}\n";

        /// <summary>
        /// Opened afresh on each use: under Mono, closing a key ends every other open instance of it.
        /// </summary>
        private static RegistryKey Settings => Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SELMERIA\MxPrp");
        /// <summary>
        /// One instance serves every pass, so whatever state it holds between passes carries over,
        /// as in the service loop.
        /// </summary>
        private readonly UpdateStatus updateStatus = new UpdateStatus();

        public ServiceTests()
        {
            Settings.SetValue("ModelName", " DEMO-PC100");
            // Boards 0 and 2 get modes 1 and 2 and speeds 1 and 2; the mode and speed tests expect
            // exactly these values back.
            Settings.SetValue("ModeOfBoard0", 1);
            Settings.SetValue("speedMode0", 1);
            Settings.SetValue("ModeOfBoard2", 2);
            Settings.SetValue("speedMode2", 2);
            File.WriteAllText(Folder + "PrpHsrConfiguration.ini", Ini);
            Wmi(BaseBoard + Lans);
            Device(TwoBoards);
            // The service looks for its INI file, its tools and the supervision program in this
            // folder.
            Worker.folderPath = Folder;
            // The mode tools note their runs; supervision is the stand-in the build made.
            foreach (string tool in new[] { "SetPrpMode.exe", "SetHsrMode.exe" })
            {
                // Each tool appends its name and arguments to tools.log in its working directory,
                // which is the test's folder.
                File.WriteAllText(Folder + tool, "#!/bin/sh\necho " + tool + " $* >> tools.log\n");
            }
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PRPSupervisionFrame.exe"), Folder + "PRPSupervisionFrame.exe");
            Run("chmod", "+x SetPrpMode.exe SetHsrMode.exe PRPSupervisionFrame.exe");
            // Child processes inherit this directory, so tools.log lands in the test's folder.
            Directory.SetCurrentDirectory(Folder);
        }

        public void Dispose()
        {
            foreach (Process process in Process.GetProcessesByName("PRPSupervisionFrame"))
            {
                process.Kill();
            }
        }

        /// <summary>
        /// The file is read again on every query, so a test can change it between steps.
        /// </summary>
        private void Wmi(string instances)
        {
            File.WriteAllText(Folder + "wmi.txt", instances);
            Environment.SetEnvironmentVariable("WMI_DATA", Folder + "wmi.txt");
        }

        /// <summary>
        /// Read again on every call, so a new file takes effect from the next pass.
        /// </summary>
        private void Device(string cards)
        {
            File.WriteAllText(Folder + "device.txt", cards);
            Environment.SetEnvironmentVariable("MXPRP_DEVICE", Folder + "device.txt");
        }

        private string Read(string section, string key)
        {
            StringBuilder value = new StringBuilder(255);
            // A missing key reads as the empty string.
            Win32Calls.GetPrivateProfileString(section, key, "", value, 255, Folder + "PrpHsrConfiguration.ini");
            return value.ToString();
        }

        /// <summary>
        /// The state that a fresh service process starts from.
        /// </summary>
        private static void NewProcess()
        {
            // These live in static fields, so they carry over from an earlier test unless cleared;
            // zeroed modes make the first pass treat every configured mode and speed as changed.
            Worker.moduleCardCount = 0;
            Worker.GUIDIndex = 0;
            Array.Clear(Worker.currentPrpMode, 0, 10);
            Array.Clear(Worker.currentSpeedMode, 0, 10);
        }

        /// <summary>
        /// The start of Worker.DoWork: detection, card scan, supervision.
        /// </summary>
        private void Start()
        {
            NewProcess();
            // Zeroed values make the totals start from nothing, which
            // SharedMemoryHoldsTheRunningTotals relies on.
            Array.Clear(Worker.prpValue, 0, 10);
            ConfigModuleCard configModuleCard = new ConfigModuleCard();
            configModuleCard.GetOnBoardLan();
            configModuleCard.ConfigureModuleCard();
            ExecuteProgramLib.ExecutePRPSupervisionFrame();
        }

        /// <summary>
        /// One pass of Worker.DoWork's loop.
        /// </summary>
        private void Pass()
        {
            // Every pass counts boards from zero, as the service loop does.
            Worker.moduleCardIndex = 0;
            Worker.boardcontroller.boardControllerFuction(updateStatus);
        }

        private static void Stop()
        {
            Worker.boardcontroller.boardControllerFuction(new CloseFile());
        }

        /// <summary>
        /// What the card was sent during two passes: the first that sees the state, and one more.
        /// </summary>
        private string[] SentInTwoPasses(string setting)
        {
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            // The card commands are printed to the console, so capturing it is how the test sees
            // what was sent.
            Console.SetOut(printed);
            Pass();
            Pass();
            Console.SetOut(console);
            // Splitting on '\n' leaves a '\r' on Windows-style line ends, which Trim removes.
            return printed.ToString().Split('\n').Where(line => line.StartsWith(setting)).Select(line => line.Trim()).ToArray();
        }

        /// <summary>
        /// A board's shared memory as another program reads it: card index, mode, links A and B,
        /// then the fifteen totals.
        /// </summary>
        private static long[] SharedMemory(int boardIndex)
        {
            byte[] bytes = File.ReadAllBytes("/dev/shm/MxPrpBoard" + boardIndex);
            // Sequential layout puts the four ints at bytes 0 to 15 and the longs from byte 16;
            // the fifteenth long ends at 16 + 14 * 8 + 8 = 136.
            return Enumerable.Range(0, 4).Select(i => (long)BitConverter.ToInt32(bytes, i * 4))
                .Concat(Enumerable.Range(0, 15).Select(i => BitConverter.ToInt64(bytes, 16 + i * 8))).ToArray();
        }

        private static int[] Supervision()
        {
            // A restart shows as a new process id.
            return Process.GetProcessesByName("PRPSupervisionFrame").Select(p => p.Id).ToArray();
        }

        /// <summary>
        /// OnStart and OnStop are protected, so this subclass makes them callable.
        /// </summary>
        private class Service : MxPrpService
        {
            public void Begin() { OnStart(null); }

            public void End() { OnStop(); }
        }

        private string OpenFiles()
        {
            // An open mapping shows here as a link to its file under /dev/shm.
            return Run("ls", "-l /proc/" + Process.GetCurrentProcess().Id + "/fd");
        }

        [Fact]
        public void TheServiceRunsTheWorkerUntilItStopsAndThenClosesTheMappings()
        {
            // DoWork works in the folder of the service's exe.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrpHsrConfiguration.ini"), Ini);
            NewProcess();
            // Leftover files from earlier tests would end the wait below before the service wrote
            // anything.
            foreach (string mapping in Directory.GetFiles("/dev/shm", "MxPrpBoard*"))
            {
                File.Delete(mapping);
            }
            Service service = new Service();
            service.Begin();
            // Waits at most 100 × 100 ms, until board 2's mapping exists and its first total is
            // nonzero, that is, until a pass has written it.
            for (int i = 0; i < 100 && (!File.Exists("/dev/shm/MxPrpBoard2") || SharedMemory(2)[4] == 0); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Contains("/dev/shm/MxPrpBoard2", OpenFiles());
            // OnStop joins the worker thread, so the checks below see the state after the last
            // pass.
            service.End();
            long total = SharedMemory(2)[4];
            Assert.DoesNotContain("/dev/shm/MxPrpBoard", OpenFiles());
            System.Threading.Thread.Sleep(300);
            // A total unchanged after 300 ms shows that no pass runs after the stop.
            Assert.Equal(total, SharedMemory(2)[4]);
        }

        [Fact]
        public void TheScanRecordsTheBoardsAndAChangeResetsTheCardEntries()
        {
            Start();
            Stop();
            // Boards 0 and 2 answered, so the mask is 1 + 4 = 5.
            Assert.Equal(5, Settings.GetValue("ExistModuleCard"));
            Assert.Equal(2, Settings.GetValue("PRPCardCount"));
            Assert.Equal(new[] { "5", "2" }, new[] { Read("PRPCardCount", "BoardIndex"), Read("PRPCardCount", "Count") });
            Assert.True(File.Exists("/dev/shm/MxPrpBoard2"));

            // With only the card at 0x58 the mask and count drop to 1, and the second card's
            // entries are expected to read "null".
            Device("0x58 1 1 10 1\n");
            Start();
            Stop();
            Assert.Equal(new[] { "1", "1" }, new[] { Read("PRPCardCount", "BoardIndex"), Read("PRPCardCount", "Count") });
            Assert.Equal(new[] { "PRP 1", "null" }, new[] { Read("PrpNetName", "PrpLan0"), Read("PrpNetName", "PrpLan1") });
            Assert.Equal(new[] { "{GUID-1}", "null" }, new[] { Read("GUID", "PrpCard0"), Read("GUID", "PrpCard1") });
        }

        [Fact]
        public void DetectionRecordsEachCardsLanAndAsksForTheToolWhenOneMoved()
        {
            Start();
            Stop();
            // The expected values are the bus numbers in Lan1 and Lan2.
            Assert.Equal(new[] { "3", "4" }, new[] { Read("Location", "Location0"), Read("Location", "Location1") });
            Assert.Equal(Lan2, Read("PrpLanLocation", "PrpLan1"));
            Assert.Equal("Controller 2", Read("PrpNetFriendlyName", "PrpLan1"));
            Assert.Equal("PRP 2", Read("PrpNetName", "PrpLan1"));
            Assert.Equal(@"PCI\LAN2", Read("PrpPNPDeviceID", "PrpLan1"));
            Assert.Equal("{GUID-2}", Read("GUID", "PrpCard1"));
            // The INI starts with no recorded LANs, so the first run counts as a move and sets
            // both statuses to 1.
            Assert.Equal(new[] { "1", "1" }, new[] { Read("ServiceStatus", "Status"), Read("ShowWindow", "Status") });
            Assert.Equal("A01", Settings.GetValue("PCBAVersion"));

            Win32Calls.WritePrivateProfileString("ShowWindow", "Status", "0", Folder + "PrpHsrConfiguration.ini");
            Start();
            Stop();
            // The same LANs found again leave ShowWindow at the 0 written above.
            Assert.Equal("0", Read("ShowWindow", "Status"));
        }

        [Fact]
        public void AMissingBaseboardIsLoggedAndDetectionGoesOn()
        {
            Wmi(Lans);
            Start();
            Stop();
            // The service writes its event log entries as files under this folder.
            string log = string.Concat(Directory.GetFiles(Root + "eventlog/Selmeria PRP HSR Utility").Select(File.ReadAllText));
            Assert.Contains("Get PCBA Version from WMI fail", log);
            Assert.Equal("PRP 2", Read("PrpNetName", "PrpLan1"));
        }

        [Fact]
        public void TheLanLocationsComeFromTheSectionOfTheModelAndItsPcbaVersion()
        {
            // A section for the model without a version now comes first, listing only Lan2.
            File.WriteAllText(Folder + "PrpHsrConfiguration.ini", "[PrpLanInfo DEMO-PC100]\nCount=1\nLan1=" + Lan2 + "\n" + Ini);
            ConfigModuleCard configModuleCard = new ConfigModuleCard();
            configModuleCard.GetOnBoardLan();
            Assert.Equal(new[] { Lan1, Lan2 }, configModuleCard.GetPrpLanLocation().Select(l => l.ToString()));

            // A version that has no section of its own takes the model's section without one.
            Wmi(BaseBoard.Replace("A01", "A02") + Lans);
            // Detection runs again so that the changed baseboard data is read.
            configModuleCard.GetOnBoardLan();
            Assert.Equal(new[] { Lan2 }, configModuleCard.GetPrpLanLocation().Select(l => l.ToString()));
        }
    
        [Fact]
        public void AChangedModeRunsItsToolOnceAndRestartsSupervision()
        {
            Start();
            int[] first = Supervision();
            Pass();
            // Mode 1 on board 0 runs SetPrpMode.exe with 0, mode 2 on board 2 runs SetHsrMode.exe
            // with 2.
            Assert.Equal("SetPrpMode.exe 0\nSetHsrMode.exe 2\n", File.ReadAllText(Folder + "tools.log"));
            Assert.Equal(new[] { "prp", "hsr" }, new[] { Read("Mode", "PrpCard0"), Read("Mode", "PrpCard1") });
            int[] restarted = Supervision();
            Assert.Single(restarted);
            Assert.DoesNotContain(first.Single(), restarted);

            Pass();
            // The modes are unchanged now, so the second pass adds no tool run and supervision
            // keeps its process.
            Assert.Equal(2, File.ReadAllLines(Folder + "tools.log").Length);
            Assert.Equal(restarted, Supervision());
            Stop();
        }

        [Fact]
        public void ASpeedReachesTheCardOnlyWhenItChanges()
        {
            Start();
            // The first pass sends each board's speed from the registry, the second sends nothing.
            Assert.Equal(new[] { "SetSpeedMode 0x58 1", "SetSpeedMode 0x5A 2" }, SentInTwoPasses("SetSpeedMode"));
            Settings.SetValue("speedMode2", 3);
            Assert.Equal(new[] { "SetSpeedMode 0x5A 3" }, SentInTwoPasses("SetSpeedMode"));
            Stop();
        }

        [Fact]
        public void TheFaultLedFollowsTheLinkState()
        {
            Start();
            Assert.Equal(new[] { "SetFaultLed 0x58 0", "SetFaultLed 0x5A 1" }, SentInTwoPasses("SetFaultLed"));
            Device("0x58 1 0 10 1\n0x5A 0 1 7 2\n");
            // Board 0 now has link B down and board 2 link A down; each value is sent once over
            // two passes.
            Assert.Equal(new[] { "SetFaultLed 0x58 5", "SetFaultLed 0x5A 6" }, SentInTwoPasses("SetFaultLed"));
            Device(TwoBoards);
            Assert.Equal(new[] { "SetFaultLed 0x58 0", "SetFaultLed 0x5A 1" }, SentInTwoPasses("SetFaultLed"));
            Stop();
        }

        [Fact]
        public void SharedMemoryHoldsTheRunningTotals()
        {
            Start();
            Pass();
            Pass();
            long[] board2 = SharedMemory(2);
            // Card index 2, mode 2 and both links up.
            Assert.Equal(new long[] { 2, 2, 1, 1 }, board2.Take(4));
            // Each read returns 7, so two passes add up to 14.
            Assert.All(board2.Skip(4), total => Assert.Equal(14, total));
            // Board 0 reads 10 per pass: 10 × 2 = 20.
            Assert.Equal(20, SharedMemory(0)[4]);
            Stop();
        }
    }
}
