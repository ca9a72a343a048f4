using System;

namespace MxPrpSvc
{
    /// <summary>
    /// Records the GUID of the network adapter of card number Worker.GUIDIndex, then moves on to the
    /// next card.
    /// </summary>
    public class GetGUID : IBoardFuction
    {
        public void BoardMethod(int boardIndex)
        {
            try
            {
                foreach (var item in WMI.GetWin32NetworkAdapter())
                {
                    if (item.PNPDeviceID.CompareTo(Worker.prpPNPDeviceID[Worker.GUIDIndex]) == 0)
                    {
                        Win32Calls.WritePrivateProfileString("GUID", "PrpCard" + Worker.GUIDIndex.ToString(), item.GUID, string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
                    }
                }
            }
            catch (Exception e)
            {
                Worker.WriteLog("GetGUID", "Get GUID from WMI fail: " + e.Message, (int)ServiceEventLogType.Error);
            }
            Worker.GUIDIndex++;
        }
    }
}
