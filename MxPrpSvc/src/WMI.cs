using System;
using System.Collections.Generic;
using System.Linq;
using ORMi;

namespace MxPrpSvc
{
    public class WMI
    {
        /// <summary>
        /// All queries run against the root\CimV2 namespace.
        /// </summary>
        private static readonly WMIHelper Helper = new WMIHelper(@"root\CimV2");

        #region Win32_BaseBoard
        [WMIClass("Win32_BaseBoard")]
        public class Win32BaseBoard : WMIInstance
        {
            public string[] ConfigOptions { get; set; }
            public string Product { get; set; }
            public string SerialNumber { get; set; }
        }
        #endregion

        #region Win32_ComputerSystem

        [WMIClass("Win32_ComputerSystem")]
        public class Win32ComputerSystem : WMIInstance
        {
            public string Model { get; set; }
        }
        #endregion

        #region Win32_PnPSignedDriver

        [WMIClass("Win32_PnPSignedDriver")]
        public class Win32PnPSignedDriver : WMIInstance
        {
            public string DeviceClass { get; set; }
            public string DeviceID { get; set; }
            public string FriendlyName { get; set; }
            public string HardWareID { get; set; }
            public string Location { get; set; }
        }
        #endregion

        #region Win32_NetworkAdapter_

        [WMIClass("Win32_NetworkAdapter")]
        public class Win32NetworkAdapter : WMIInstance
        {
            public string Name { get; set; }
            public string NetConnectionID { get; set; }
            public bool NetEnabled { get; set; }
            public bool PhysicalAdapter { get; set; }
            public string PNPDeviceID { get; set; }
            public string MACAddress { get; set; }
            public string GUID { get; set; }
        }
        #endregion

        #region  Win32_PerfFormattedData_Tcpip_NetworkInterface

        [WMIClass("Win32_PerfFormattedData_Tcpip_NetworkInterface")]
        public class Win32PerfFormattedDataNetworkInterface : WMIInstance
        {
            public string Name { get; set; }
            public int BytesTotalPersec { get; set; }
            public int BytesReceivedPersec { get; set; }
            public int BytesSentPersec { get; set; }
            public int CurrentBandwidth { get; set; }
        }
        #endregion

        public static string GetModelName()
        {
            // Throws if there is no baseboard, if ConfigOptions has fewer than two entries, or if
            // the second entry is shorter than 10 characters.
            return Helper.QueryFirstOrDefault<Win32BaseBoard>().ConfigOptions[1].Substring(0, 10);
        }

        public static Win32BaseBoard GetWin32BaseBoard()
        {
            return Helper.QueryFirstOrDefault<Win32BaseBoard>();
        }

        public static Win32ComputerSystem GetWin32ComputerSystem()
        {
            return Helper.QueryFirstOrDefault<Win32ComputerSystem>();
        }

        public static List<Win32PerfFormattedDataNetworkInterface> GetWin32PerfFormattedDataNetworkInterface()
        {
            return Helper.Query<Win32PerfFormattedDataNetworkInterface>().ToList();
        }

        public static List<Win32NetworkAdapter> GetWin32NetworkAdapter()
        {
            // Only physical PCI adapters are returned; a physical adapter with a null PNPDeviceID
            // makes Contains throw.
            return Helper.Query<Win32NetworkAdapter>().Where(x => x.PhysicalAdapter == true && x.PNPDeviceID.Contains("PCI")).ToList();

        }

        public static List<Win32PnPSignedDriver> GetWin32PnPSignedDriver()
        {
            // Only NET-class drivers that have both a device ID and a location are returned.
            return Helper.Query<Win32PnPSignedDriver>().Where(x => x.DeviceClass == "NET"  && x.DeviceID != null && x.Location != null).ToList();
        }
    }
}
