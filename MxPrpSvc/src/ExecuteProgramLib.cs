using System;
using System.Diagnostics;

namespace MxPrpSvc
{
    /// <summary>
    /// Starts the outside programs; one that cannot start is written to the event log.
    /// </summary>
    public static class ExecuteProgramLib
    {
        /// <summary>
        /// Runs the program and waits for it to end.
        /// </summary>
        public static void ExecuteProgram(string path, string arguments)
        {
            using (Process process = Start(path, arguments))
            {
                process?.WaitForExit();
            }
        }

        /// <summary>
        /// Starts PRPSupervisionFrame.exe from the service's folder and leaves it running.
        /// </summary>
        public static void ExecutePRPSupervisionFrame()
        {
            Start(Worker.folderPath + "PRPSupervisionFrame.exe", "")?.Dispose();
        }

        private static Process Start(string path, string arguments)
        {
            try
            {
                return Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false, CreateNoWindow = true });
            }
            catch (Exception e)
            {
                Worker.WriteLog("ExecuteProgramLib", "Execute " + path + " fail: " + e.Message, (int)ServiceEventLogType.Error);
                return null;
            }
        }
    }
}
