/*
 * Hides its own console window, then checks an INI file in a fixed install folder up to five
 * times, two seconds apart. As soon as the ShowWindow/Status key reads "1", it starts a companion
 * executable from that folder and waits for it to exit. Start failures are swallowed, so the
 * program ends quietly either way.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Text;

namespace startPrpLanSetting
{
    class Program
    {
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        static void Main(string[] args)
        {

             Win32Calls.ShowWindow(Win32Calls.GetConsoleWindow(), SW_HIDE);
            // Sleeps 2000 ms before each check, so it gives up after about ten seconds if Status
            // never becomes "1".
            for (int i = 0; i < 5; i++) {
                Thread.Sleep(2000);
                StringBuilder statusString = new StringBuilder(255);
                // A missing file, section or key returns the empty default, which never equals
                // "1".
                Win32Calls.GetPrivateProfileString("ShowWindow", "Status", "", statusString, 255, folderPath + "PrpHsrConfiguration.ini");
                if (statusString.ToString().Equals("1")) {
                    CreateProcess();
                    break;
                }
            }
        }

        private static void CreateProcess() {
            try
            {
                Process p = new Process
                {
                    StartInfo =
                {
                    FileName = folderPath+ "MxPrpLanSetting.exe",

                    Arguments = "",
                    CreateNoWindow = false,
                    UseShellExecute = false
                }
                };
                p.Start();
                // Blocks Main until the child exits.
                p.WaitForExit();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Ends with a backslash so file names can be appended directly.
        /// </summary>
        private static string folderPath = @"C:\Program Files\Selmeria\MxPrpHsr\";
        public class Win32Calls
        {
            public const int ERROR_ALREADY_EXISTS = 183;

            [DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            [DllImport("Kernel32")]
            public static extern IntPtr GetConsoleWindow();

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern int GetPrivateProfileString(string section,
                                                             string key, string def, StringBuilder retVal,
                                                             int size, string filePath);
        }


    }
}
