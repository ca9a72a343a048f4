using System;
using System.Net.NetworkInformation;
using System.IO;
using System.IO.Ports;
using Microsoft.Win32;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using mxprp;
using IniParser;
using IniParser.Model;

namespace MxPrpSvc
{
    /// <summary>
    /// Holds the process-wide state that every board handler shares, and runs the main service
    /// loop.
    /// </summary>
    public class Worker
    {
        public Worker()
        {

        }

        // Constants
        public static byte SMBUS_SLAVE_ADDRESS = 0x58;
        public static string folderPath;

        //Current settings per board
        public static int[] currentPrpMode = new int[10];
        public static int[] currentSpeedMode = new int[10];

        //MXPRP.DLL
        public static MxPrpClass mxPrp = new MxPrpClass();

        //etc
        public static bool[] linkup;
        public static int[] linkSgmiiLinkA;
        public static int[] linkSgmiiLinkB;
        public static int moduleCardIndex = 0;
        public static int GUIDIndex = 0;
        public static int moduleCardCount = 0;
        public static string[] prpPNPDeviceID;

        //Overall project variables
        public static IntPtr[] hFileArr = new IntPtr[10];
        public static Win32Calls.SECURITY_ATTRIBUTES[] securityAttributesOfPRPCards = new Win32Calls.SECURITY_ATTRIBUTES[26];

        public static MxPrpClass.PRP_VALUE[] prpValue = new MxPrpClass.PRP_VALUE[10];// for GUID



        public static BoardController boardcontroller = new BoardController();
        private IBoardFuction updateStatus = new UpdateStatus();
        private IBoardFuction closeFile = new CloseFile();
        private ConfigModuleCard configModuleCard = new ConfigModuleCard();

        volatile bool _shouldStop;

        /// <summary>
        /// Startup detects and configures the cards, then repeats the status pass until a stop is
        /// requested, and finally closes the file mappings.
        /// </summary>
        public void DoWork()
        {
            // Zeroing the values starts the accumulated counters from zero.
            Array.Clear(prpValue, 0, prpValue.Length);
            SetDirectoryPath();
            configModuleCard.GetOnBoardLan();
            configModuleCard.ConfigureModuleCard();
            ExecuteProgramLib.ExecutePRPSupervisionFrame();
            while (!_shouldStop)
            {
                // Reset before each pass so every board receives a sequential module card index.
                moduleCardIndex = 0; // module card index reset
                boardcontroller.boardControllerFuction(updateStatus);
            }
            boardcontroller.boardControllerFuction(closeFile); 

        }

        private void SetDirectoryPath()
        {
            // Under mono-service the base directory has no trailing separator; file names are
            // appended to folderPath directly.
            folderPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Reads ModeOfBoardN; the cast throws if the value is missing or is not a DWORD.
        /// </summary>
        public static int GetRegistrySetting(int boardIndex)
        {
            string keyName = @"Software\Selmeria\MxPrp";
            using (RegistryKey target = Registry.LocalMachine.OpenSubKey(keyName))
            {
                string valueName = string.Format(@"ModeOfBoard{0}", boardIndex);
                return (int)target.GetValue(valueName);
            }
        }

        /// <summary>
        /// Reads speedModeN, with the same cast rules as the mode read.
        /// </summary>
        public static int GetSpeedRegistrySetting(int boardIndex)
        {
            string keyName = @"Software\Selmeria\MxPrp";
            using (RegistryKey target = Registry.LocalMachine.OpenSubKey(keyName))
            {
                string valueName = string.Format(@"speedMode{0}", boardIndex);
                return (int)target.GetValue(valueName);
            }
        }

        /// <summary>
        /// Volatile flag; the loop exits after the pass that is currently running.
        /// </summary>
        public void RequestStop()
        {
            _shouldStop = true;

        }

        #region Default Functions
        /// <summary>
        /// Creates the event source on first use; this requires administrative rights.
        /// </summary>
        public static void WriteLog(string source, string logMsg, int eventType)
        {
            string sourceName = "MxPrpHsr";
            string logName = "Selmeria PRP HSR Utility";

            if (!EventLog.SourceExists(sourceName))
            {
                EventLog.CreateEventSource(sourceName, logName);
            }
            using (EventLog eventLog = new EventLog(logName))
            {
                eventLog.Source = source; // the real source can identify from where this event log event arises from.
                switch (eventType)
                {
                    case (int)ServiceEventLogType.Success:
                        eventLog.WriteEntry(logMsg, EventLogEntryType.SuccessAudit);
                        break;
                    case (int)ServiceEventLogType.Information:
                        eventLog.WriteEntry(logMsg, EventLogEntryType.Information);
                        break;
                    case (int)ServiceEventLogType.Warning:
                        eventLog.WriteEntry(logMsg, EventLogEntryType.Warning);
                        break;
                    case (int)ServiceEventLogType.Error:
                        eventLog.WriteEntry(logMsg, EventLogEntryType.Error);
                        break;
                }
            }
        }
        #endregion
    }
}
