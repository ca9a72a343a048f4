using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace InitialUART {

    class Program {
        [DllImport("mxsp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int GetUartMode(int port);

        [DllImport("mxsp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int SetUartMode(int port, int mode);
        static void Main(string[] args) {
            // Ports 2 through 9.
            for (int i = 2; i < 10; i++) {
                // A negative result is taken to mean the port has no interface mode set yet.
                if (GetUartMode(i) < 0) {
                    // Registry64 reads the 64-bit view even when this process runs as 32-bit.
                    RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                            RegistryView.Registry64);
                    RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\MOXA\SerialInterface");
                    if (key != null) {
                        int value;
                        try {
                            // The cast throws if the value is missing (null) or not a DWORD; the
                            // catch then applies mode 0 instead.
                            value = (int)key.GetValue("Port" + i);
                            SetUartMode(i, value);
                        } catch(Exception) {
                            SetUartMode(i, 0);
                        }
                        key.Close();
                    } else {
                        SetUartMode(i, 0);
                    }
                    baseKey.Close();
                }
            }
        }
    }
}
