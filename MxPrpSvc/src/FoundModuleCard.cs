using System.Runtime.InteropServices;
using mxprp;

namespace MxPrpSvc
{
    /// <summary>
    /// Counts a found board and creates its shared memory, sized for one PRP_VALUE.
    /// </summary>
    public class FoundModuleCard : IBoardFuction
    {
        public void BoardMethod(int boardIndex)
        {
            Worker.moduleCardCount++;
            Worker.hFileArr[boardIndex] = Win32Calls.CreateFileMapping(Win32Calls.INVALID_HANDLE_VALUE,
                ref Worker.securityAttributesOfPRPCards[boardIndex], Win32Calls.PAGE_READWRITE, 0,
                (uint)Marshal.SizeOf(typeof(MxPrpClass.PRP_VALUE)), "MxPrpBoard" + boardIndex.ToString());
        }
    }
}
