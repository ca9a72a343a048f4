using System;
using System.Net.NetworkInformation;
using System.IO.Ports;
using Microsoft.Win32;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using mxprp;
using System.Threading;
using IniParser;
using IniParser.Model;

namespace MxPrpSvc
{
    /// <summary>
    /// Finds the installed PRP cards and their network adapters and records them in
    /// PrpHsrConfiguration.ini and the registry.
    /// </summary>
    public class ConfigModuleCard
    {
        public string[] prpNetName;
        public string[] prpLanLocation;
        public string[] prpNetFriendlyName;

        // Registry
        private string registryKeyPath = @"SOFTWARE\SELMERIA\MxPrp";

        private int PrpLanCount;

        // files
        private string _modelName = String.Empty;
        private string _PCBAVersion = String.Empty;
        private StringBuilder tempPrpLanCount = new StringBuilder(255);

        //StringBuilder
        private StringBuilder[] configuredPrpLanLocation;
        private StringBuilder[] oldPrpLanLocation;

        //Interface
        private IBoardFuction foundModuleCard = new FoundModuleCard();
        private IBoardFuction getGUID = new GetGUID();

        public ConfigModuleCard()
        {
        }
        /// <summary>
        /// Order matters: the section name depends on the model name and PCBA version, and the
        /// location arrays are sized by PrpLanCount.
        /// </summary>
        public void GetOnBoardLan()
        {
            GetModelName getModelName = new GetModelName();
            _modelName = getModelName.GetModelNameFromRegistryOrWMI();
            _PCBAVersion = GetPCBAVersionToReg();
            PrpLanCount = GetPrpLanCount();
            InitPrpLan();
            configuredPrpLanLocation = GetPrpLanLocation();
            oldPrpLanLocation = GetoldPrpLanLocation();
        }

        private void InitPrpLan()
        {
            //Info1 and init prpLanLocation
            prpNetName = new string[PrpLanCount];
            prpLanLocation = new string[PrpLanCount]; // deviceID
            prpNetFriendlyName = new string[PrpLanCount];
            Worker.prpPNPDeviceID = new string[PrpLanCount];
            Worker.linkup = new bool[PrpLanCount];
            Worker.linkSgmiiLinkA = new int[PrpLanCount];
            Worker.linkSgmiiLinkB = new int[PrpLanCount];

        }
        /// <summary>
        /// int.Parse throws when the Count key is missing or empty, because the default is an empty
        /// string.
        /// </summary>
        public int GetPrpLanCount()
        {
            //Count
            Win32Calls.GetPrivateProfileString(GetSectionName(), "Count", "", tempPrpLanCount, 255, Worker.folderPath + "PrpHsrConfiguration.ini");
            PrpLanCount = int.Parse(tempPrpLanCount.ToString());
            return PrpLanCount;
        }

        /// <summary>
        /// Picks the first PrpLanInfo section that contains the model name with leading whitespace
        /// removed and the PCBA version; when there is none, the first that contains the model name.
        /// </summary>
        private string GetSectionName()
        {
            string sectionName = string.Empty;
            FileIniDataParser fileIniDataParser = new FileIniDataParser();
            // If the name is all whitespace, pos is -1 and Substring throws.
            int pos = Array.FindIndex(_modelName.ToCharArray(), c => !char.IsWhiteSpace(c));
            string _modelNameSubstring = _modelName.Substring(pos);
            foreach (SectionData section in fileIniDataParser.ReadFile(Worker.folderPath + "PrpHsrConfiguration.ini").Sections)
            {
                if (section.SectionName.Contains("PrpLanInfo"))
                {
                    if (section.SectionName.Contains(_modelNameSubstring) && !section.SectionName.Contains(_PCBAVersion))
                    {
                        if (sectionName == string.Empty)
                        {
                            sectionName = section.SectionName;
                        }
                    }
                    else if (section.SectionName.Contains(_modelNameSubstring) && section.SectionName.Contains(_PCBAVersion))
                    {
                        sectionName = section.SectionName;
                        break;
                    }
                }
            }

            return sectionName;
        }
        /// <summary>
        /// Reads Lan1..LanN, which are one-based, from the model's section; missing keys come back
        /// as empty strings.
        /// </summary>
        public StringBuilder[] GetPrpLanLocation()
        {
            string sectionName = GetSectionName();

            configuredPrpLanLocation = new StringBuilder[PrpLanCount];
            for (int i = 0; i < PrpLanCount; i++)
            {
                configuredPrpLanLocation[i] = new StringBuilder(256);
                Win32Calls.GetPrivateProfileString(sectionName, "Lan" + (i + 1).ToString(), "", configuredPrpLanLocation[i], 255, Worker.folderPath + "PrpHsrConfiguration.ini");
            }

            return configuredPrpLanLocation;
        }

        /// <summary>
        /// Reads the locations recorded on the last run under PrpLan0..PrpLanN-1, which are
        /// zero-based.
        /// </summary>
        public StringBuilder[] GetoldPrpLanLocation()
        {
            //oldNetLocationName
            StringBuilder[] oldLocation = new StringBuilder[PrpLanCount];
            for (int i = 0; i < PrpLanCount; i++)
            {
                oldLocation[i] = new StringBuilder(256);
                Win32Calls.GetPrivateProfileString("PrpLanLocation", "PrpLan" + i.ToString(), "", oldLocation[i], 255, Worker.folderPath + "PrpHsrConfiguration.ini");
            }

            return oldLocation;
        }

        /// <summary>
        /// The scan must finish before boardControllerFuction runs, because it uses
        /// existModuleCard.
        /// </summary>
        public void ConfigureModuleCard()
        {
            Worker.boardcontroller.existModuleCard = ScanModuleCard();
            Worker.boardcontroller.boardControllerFuction(foundModuleCard);
            UpdatePRPCardCount();
            DetectFirstTime();
        }
        /// <summary>
        /// Compares the saved board mask with the mask probed now; any difference counts as a plug
        /// or unplug and clears the saved card info.
        /// </summary>
        public int ScanModuleCard()
        {
            int originBoardIndex = GetOriginBoardIndex(); // get OriginBoardIndex before plug command
            int boardIndex = GetSwitchSelect(); // bit mask of the connected boards
            SetExistModuleCard(boardIndex); // Store data in Registry
            Win32Calls.WritePrivateProfileString("PRPCardCount", "BoardIndex", boardIndex.ToString(), string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));

            if (originBoardIndex != boardIndex) // plug/unplug
            {
                // Clears PrpLanCount entries, the LAN count from the model's section, rather than
                // the number of cards.
                ReSetPrpCardInfo(PrpLanCount);
            }

            return boardIndex;
        }
        /// <summary>
        /// Writes the literal string "null" to every per-card key from 0 to PrpCardCount-1.
        /// </summary>
        public void ReSetPrpCardInfo(int PrpCardCount)
        {
            for (int prpCardNum = 0; prpCardNum < PrpCardCount; prpCardNum++)
            {
                // clear ini files
                Win32Calls.WritePrivateProfileString("Location", "Location" + prpCardNum.ToString(), "null", string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
                Win32Calls.WritePrivateProfileString("GUID", "PrpCard" + prpCardNum.ToString(), "null", string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
                Win32Calls.WritePrivateProfileString("PrpLanLocation", "PrpLan" + prpCardNum.ToString(), "null", string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
                Win32Calls.WritePrivateProfileString("PrpNetFriendlyName", "PrpLan" + prpCardNum.ToString(), "null", string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
                Win32Calls.WritePrivateProfileString("PrpNetName", "PrpLan" + prpCardNum.ToString(), "null", string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
                Win32Calls.WritePrivateProfileString("PrpPNPDeviceID", "PrpLan" + prpCardNum.ToString(), "null", string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
            }
        }

        private static int GetOriginBoardIndex()
        {
            StringBuilder startupStatus = new StringBuilder(255);
            Win32Calls.GetPrivateProfileString("PRPCardCount", "BoardIndex", "", startupStatus, 255, Worker.folderPath + "PrpHsrConfiguration.ini");
            // Convert.ToInt32 throws on an empty string, so a missing BoardIndex key stops
            // startup.
            return Convert.ToInt32(startupStatus.ToString());
        }

        /// <summary>
        /// Probes bus addresses 0x58 through 0x61 and sets bit i for each one that answers; for
        /// example, cards at 0x58 and 0x5A give 0b101 = 5.
        /// </summary>
        private int GetSwitchSelect()
        {
            int boardIndex = 0;
            MxPrpClass mxPrp = new MxPrpClass();
            //examine 10 PRP card if not zero update count
            for (int i = 0; i <= 9; i++) // i is busAddress index, Worker.SMBUS_SLAVE_ADDRESS start at 0x58
            {
                byte busAddress = Worker.SMBUS_SLAVE_ADDRESS;
                busAddress = (byte)(busAddress + i);
                if (mxPrp.GetMdioBusStatus(busAddress) == 1)
                {
                    boardIndex = boardIndex | (1 << i);

                }
            }

            return boardIndex;
        }

        private void SetExistModuleCard(int existModuleCard)
        {
            // OpenSubKey returns null if the key does not exist, and SetValue then throws.
            RegistryKey target = Registry.LocalMachine.OpenSubKey(registryKeyPath, true);
            target.SetValue("ExistModuleCard", existModuleCard);
            target.Close();
        }

        public void UpdatePRPCardCount()
        {
            Win32Calls.WritePrivateProfileString("PRPCardCount", "Count", Worker.moduleCardCount.ToString(), string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
            RegistryKey target = Registry.LocalMachine.OpenSubKey(registryKeyPath, true);
            target.SetValue("PRPCardCount", Worker.moduleCardCount);
            target.Close();
        }

        public void DetectFirstTime()
        {
            DetectPrpCardInfo();
            RecordPrpCardInfo(Worker.moduleCardCount);
            Worker.boardcontroller.boardControllerFuction(getGUID);
        }
        /// <summary>
        /// Matches NET drivers to the configured LAN locations, up to one per configured LAN, and
        /// records each distinct driver by its order among them.
        /// </summary>
        public void DetectPrpCardInfo()
        {
            // Two-second delay before querying WMI.
            Thread.Sleep(2000);
            try
            {
                List<WMI.Win32PnPSignedDriver> win32PnPSignedDrivers = WMI.GetWin32PnPSignedDriver();
                List<WMI.Win32PnPSignedDriver> netDrivers = new List<WMI.Win32PnPSignedDriver>();
                foreach (var item in win32PnPSignedDrivers)
                {
                    if (!String.IsNullOrEmpty(item.Location) && !String.IsNullOrEmpty(item.DeviceClass) && item.DeviceClass.Contains("NET") && !netDrivers.Contains(item))
                    {
                        netDrivers.Add(item);
                    }
                }

                int[] matchedDriverIndexes = new int[PrpLanCount];
                int prpLanCardcount = 0;
                for (int i = 0; i < PrpLanCount; i++)
                {
                    for (int j = 0; j < netDrivers.Count; j++)
                    {
                        // An exact, case-sensitive comparison of the location strings;
                        // matchedDriverIndexes holds driver indices in configured LAN order.
                        if (configuredPrpLanLocation[i].ToString().CompareTo(netDrivers[j].Location) == 0)
                        {
                            matchedDriverIndexes[prpLanCardcount++] = j;
                            break;
                        }
                    }
                }

                List<WMI.Win32PnPSignedDriver> prpLanResult = new List<WMI.Win32PnPSignedDriver>();
                for (int k = 0; k < prpLanCardcount; k++)
                {
                    if (!prpLanResult.Contains(netDrivers[matchedDriverIndexes[k]]))
                    {
                        prpLanResult.Add(netDrivers[matchedDriverIndexes[k]]);
                        int prpCardNum = prpLanResult.Count - 1;
                        GetPrPCardInformation(prpCardNum, prpLanResult[prpCardNum]);
                        // Sets ShowWindow Status to 1 when a matched location differs from the one
                        // saved on the last run.
                        if (oldPrpLanLocation[prpCardNum].ToString().CompareTo(netDrivers[matchedDriverIndexes[k]].Location) != 0)
                        {
                            Win32Calls.WritePrivateProfileString("ShowWindow", "Status", "1", string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
                        }
                    }
                }


            }
            catch (Exception e)
            {
                Worker.WriteLog("ConfigMoiduleCard", "DetectPrpCardInfo fail: " + e.Message, (int)ServiceEventLogType.Error);
            }
        }

        private void GetPrPCardInformation(int prpCardNum, WMI.Win32PnPSignedDriver prpObj)
        {
            UpdateModuleCardLocation(prpCardNum, prpObj);
            GetPrPcardNameAndDeviceID(prpCardNum, prpObj);
        }

        private void GetPrPcardNameAndDeviceID(int prpCardNum, WMI.Win32PnPSignedDriver prpObj)
        {
            try
            {
                List<WMI.Win32NetworkAdapter> win32NetworkAdapter = WMI.GetWin32NetworkAdapter();
                foreach (var item in win32NetworkAdapter)
                {
                    if (!String.IsNullOrEmpty(item.PNPDeviceID) && !String.IsNullOrEmpty(prpObj.DeviceID) && item.PNPDeviceID.CompareTo(prpObj.DeviceID) == 0)
                    {
                        prpNetName[prpCardNum] = item.NetConnectionID;
                        Worker.prpPNPDeviceID[prpCardNum] = item.PNPDeviceID;
                    }
                }
            }
            catch (Exception e)
            {
                Worker.WriteLog("ConfigMoiduleCard", "GetPrPcardNameAndDeviceID from WMI fail: " + e.Message, (int)ServiceEventLogType.Error);
            }
        }

        private void UpdateModuleCardLocation(int prpCardNum, WMI.Win32PnPSignedDriver prpObj)
        {
            string cardLocation = prpObj.Location;
            prpLanLocation[prpCardNum] = cardLocation;
            prpNetFriendlyName[prpCardNum] = prpObj.FriendlyName;

            // The location is split on spaces and commas, and the third token is stored; fewer
            // than three tokens throws.
            string[] cardLocationNum = cardLocation.Trim().Split(new Char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            Win32Calls.WritePrivateProfileString("Location", "Location" + prpCardNum.ToString(), cardLocationNum[2], string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
        }

        /// <summary>
        /// Writes the detected fields for each card and then marks ServiceStatus as 1.
        /// </summary>
        public void RecordPrpCardInfo(int PrpCardCount)
        {
            for (int prpCardNum = 0; prpCardNum < PrpCardCount; prpCardNum++)
            {
                Win32Calls.WritePrivateProfileString("PrpLanLocation", "PrpLan" + prpCardNum.ToString(), prpLanLocation[prpCardNum], string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
                Win32Calls.WritePrivateProfileString("PrpNetFriendlyName", "PrpLan" + prpCardNum.ToString(), prpNetFriendlyName[prpCardNum], string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
                Win32Calls.WritePrivateProfileString("PrpNetName", "PrpLan" + prpCardNum.ToString(), prpNetName[prpCardNum], string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
                Win32Calls.WritePrivateProfileString("PrpPNPDeviceID", "PrpLan" + prpCardNum.ToString(), Worker.prpPNPDeviceID[prpCardNum], string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));

            }
            Win32Calls.WritePrivateProfileString("ServiceStatus", "Status", "1", string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
        }

        /// <summary>
        /// Reads a PCBA version from three characters starting at offset 13 of a baseboard
        /// ConfigOptions entry, with spaces removed, and saves it to the registry. It returns an
        /// empty string on failure.
        /// </summary>
        private string GetPCBAVersionToReg()
        {
            string pcbaVersion = string.Empty;
            try
            {
                WMI.Win32BaseBoard win32BaseBoard = WMI.GetWin32BaseBoard();
                if (!win32BaseBoard.ConfigOptions[1].Contains("ConfigOptions")) // Read another useless Product name.
                {
                    // These board families keep the version in the second entry; all other
                    // families keep it in the first.
                    if (win32BaseBoard.ConfigOptions[0].Contains("KBL-H") || win32BaseBoard.ConfigOptions[0].Contains("KBL-U") || win32BaseBoard.ConfigOptions[0].Contains("WHL-U")) // read right location for specific PCBA Version
                    {
                        pcbaVersion = win32BaseBoard.ConfigOptions[1].Substring(13, 3).Replace(" ", "");
                    }
                    else
                    {
                        pcbaVersion = win32BaseBoard.ConfigOptions[0].Substring(13, 3).Replace(" ", "");
                    }
                    try
                    {
                        string registryPath = @"SOFTWARE\SELMERIA\MxPrp";
                        RegistryKey mxPRPReg = Registry.LocalMachine.OpenSubKey(registryPath, true);
                        mxPRPReg.SetValue("PCBAVersion", pcbaVersion, RegistryValueKind.String);
                        mxPRPReg.Close();
                    }
                    catch (Exception e)
                    {
                        Worker.WriteLog("ConfigMoiduleCard", "Set PCBA Version to registry fail: " + e.Message, (int)ServiceEventLogType.Error);
                    }
                }
            }
            catch (Exception e)
            {
                Worker.WriteLog("ConfigMoiduleCard", "Get PCBA Version from WMI fail: " + e.Message, (int)ServiceEventLogType.Error);
            }
            return pcbaVersion;
        }
    }
}
