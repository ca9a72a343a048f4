// Stand-in for mxprp, the PRP card's library (a device). The cards are described by a device file at
// the path in MXPRP_DEVICE, read on each call: one line per card that answers on the bus,
// "address linkA linkB amount mode", e.g. "0x58 1 1 10 1": link states (1 up, 0 down), what every
// counter read returns, and the card's current mode. Settings sent to a card are printed;
// UpdateSharedMemory copies the values into the file mapping behind the handle.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace mxprp
{
    public class MxPrpClass
    {
        /// <summary>
        /// One card's snapshot, laid out in this order in its shared memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRP_VALUE
        {
            public int cardIndex, currMode, linkStatusA, linkStatusB;
            public long rxGoodOctetsI, rxGoodOctetsA, rxGoodOctetsB, rxErrI, rxErrA, rxErrB;
            public long rxWronglanI, rxWronglanA, rxWronglanB, rxDuplicateI, rxDuplicateA, rxDuplicateB;
            public long txOctetsI, txOctetsA, txOctetsB;
        }

        private const byte FirstAddress = 0x58;
        private byte lastAddress = FirstAddress;

        /// <summary>
        /// Field i of the card's line after its address, or 0 when no card answers there.
        /// </summary>
        private long Read(byte address, int i)
        {
            lastAddress = address;
            string path = Environment.GetEnvironmentVariable("MXPRP_DEVICE") ?? "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 5 && !line.StartsWith("#") && Convert.ToInt32(fields[0], 16) == address)
                {
                    return i < 0 ? 1 : long.Parse(fields[i + 1]);
                }
            }
            return 0;
        }

        public int GetMdioBusStatus(byte address) { return (int)Read(address, -1); }
        public int GetLinkStatusA(byte address) { return (int)Read(address, 0); }
        public int GetLinkStatusB(byte address) { return (int)Read(address, 1); }
        public int GetCurrMode(byte address) { return (int)Read(address, 3); }
        public int GetCardIndex() { return lastAddress - FirstAddress; }

        public long GetRxGoodOctetsI(byte address) { return Read(address, 2); }
        public long GetRxGoodOctetsA(byte address) { return Read(address, 2); }
        public long GetRxGoodOctetsB(byte address) { return Read(address, 2); }
        public long GetRxErrI(byte address) { return Read(address, 2); }
        public long GetRxErrA(byte address) { return Read(address, 2); }
        public long GetRxErrB(byte address) { return Read(address, 2); }
        public long GetRxWrongLanI(byte address) { return Read(address, 2); }
        public long GetRxWrongLanA(byte address) { return Read(address, 2); }
        public long GetRxWrongLanB(byte address) { return Read(address, 2); }
        public long GetRxDuplicateI(byte address) { return Read(address, 2); }
        public long GetRxDuplicateA(byte address) { return Read(address, 2); }
        public long GetRxDuplicateB(byte address) { return Read(address, 2); }
        public long GetTxOctetsI(byte address) { return Read(address, 2); }
        public long GetTxOctetsA(byte address) { return Read(address, 2); }
        public long GetTxOctetsB(byte address) { return Read(address, 2); }

        public void SetSpeedMode(byte address, int speedMode)
        {
            lastAddress = address;
            Console.WriteLine("SetSpeedMode 0x{0:X2} {1}", address, speedMode);
        }

        public void SetFaultLed(byte address, int ledMode)
        {
            lastAddress = address;
            Console.WriteLine("SetFaultLed 0x{0:X2} {1}", address, ledMode);
        }

        public void UpdateSharedMemory(IntPtr mapping, PRP_VALUE value)
        {
            IntPtr view = MapViewOfFile(mapping, 0xF001F, 0, 0, UIntPtr.Zero);
            Marshal.StructureToPtr(value, view, false);
            UnmapViewOfFile(view);
        }

        [DllImport("libwinapi.so")]
        private static extern IntPtr MapViewOfFile(IntPtr mapping, uint access, uint offsetHigh, uint offsetLow, UIntPtr bytes);

        [DllImport("libwinapi.so")]
        private static extern bool UnmapViewOfFile(IntPtr view);
    }
}
