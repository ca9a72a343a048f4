namespace MxPrpSvc
{
    /// <summary>
    /// Closes the board's file mapping when the service stops.
    /// </summary>
    public class CloseFile : IBoardFuction
    {
        public void BoardMethod(int boardIndex)
        {
            Win32Calls.CloseHandle(Worker.hFileArr[boardIndex]);
        }
    }
}
