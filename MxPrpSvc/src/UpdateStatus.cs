using System;
using System.Threading;
using mxprp;
using System.Diagnostics;

namespace MxPrpSvc
{
    /// <summary>
    /// Per-board status pass, run once per connected board on every service loop iteration; it
    /// applies pending settings, reads link state and counters, and publishes them to that board's
    /// shared memory.
    /// </summary>
    public class UpdateStatus : IBoardFuction
    {
        public void BoardMethod (int boardIndex)
        {
            // Speed is applied before mode so both reach the card before the link status is
            // sampled after the short sleep.
            UpdateSpeedMode(boardIndex, Worker.moduleCardIndex);
            UpdatePrpHsrMode(boardIndex, Worker.moduleCardIndex);
            Thread.Sleep(100);
            // Link status must run before moduleCardIndex is advanced, because it indexes
            // Worker.linkup by the current module card index, not by boardIndex.
            UpdateLinkStatus(boardIndex, ref Worker.prpValue[boardIndex]);
            // moduleCardIndex counts connected boards in visit order; Worker resets it to zero
            // before each pass over all boards.
            Worker.moduleCardIndex++;
            // Counters are added to the stored PRP_VALUE, so the published values are running
            // totals since the array was cleared at startup.
            UpdateCounterWithIndex(boardIndex, ref Worker.prpValue[boardIndex]);
            UpdateRxErr(boardIndex, ref Worker.prpValue[boardIndex]);
            UpdateRxWrongLan(boardIndex, ref Worker.prpValue[boardIndex]);
            UpdateRxDuplicate(boardIndex, ref Worker.prpValue[boardIndex]);
            UpdateTxOctets(boardIndex, ref Worker.prpValue[boardIndex]);
            UpdateCurrentMode(boardIndex, ref Worker.prpValue[boardIndex]);
            // Publishing runs last so shared memory receives the fully updated snapshot for this
            // board.
            UpdateFileMapping(Worker.hFileArr[boardIndex], Worker.prpValue[boardIndex]);

        }

        /// <summary>
        /// Holds the LED code computed by UpdatePrpHsrMode and read by UpdateLinkStatus later in
        /// the same pass; the two calls must keep that order.
        /// </summary>
        int ledMode = 0;
        public int UpdatePrpHsrMode(int boardIndex, int moduleCardIndex)
        {
            int newPrpMode = Worker.GetRegistrySetting(boardIndex);
            // Registry mode 1 becomes LED mode 0 and mode 2 becomes LED mode 1.
            ledMode = newPrpMode - 1; // set mode to led mode

            // Reconfigures only when the registry mode differs from what was last applied, so an
            // unchanged setting costs one registry read per pass.
            if (Worker.currentPrpMode[boardIndex] != newPrpMode)
            {
                // Every running PRPSupervisionFrame process is stopped before the mode tool runs
                // and is started again afterwards.
                foreach (var prp in Process.GetProcessesByName("PRPSupervisionFrame"))
                {
                    prp.Kill();
                    prp.Dispose();
                }
                SettingPRPHSR(boardIndex, moduleCardIndex, newPrpMode);

                // start PRPSupervisionFrame.exe again
                ExecuteProgramLib.ExecutePRPSupervisionFrame();
                // Recorded only after reconfiguring, so the next pass compares against the mode
                // actually applied.
                Worker.currentPrpMode[boardIndex] = newPrpMode;

            }

            return 0;
        }

        /// <summary>
        /// Runs the mode tool with the board index as its argument and records the mode in the INI
        /// under the module card index. Modes other than 1 or 2 run nothing, write nothing and
        /// return an empty string.
        /// </summary>
        private static string SettingPRPHSR(int boardIndex, int moduleCardIndex, int prpHsrMode)
        {
            string prpCommand = string.Empty;
            if (prpHsrMode == 1)
            {
                prpCommand = string.Format("{0}{1}", Worker.folderPath, "SetPrpMode.exe");
                ExecuteProgramLib.ExecuteProgram(prpCommand, boardIndex.ToString());
                Win32Calls.WritePrivateProfileString("Mode", "PrpCard" + moduleCardIndex.ToString(), "prp", string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
            }
            if (prpHsrMode == 2)
            {
                prpCommand = string.Format("{0}{1}", Worker.folderPath, "SetHsrMode.exe");
                ExecuteProgramLib.ExecuteProgram(prpCommand, boardIndex.ToString());
                Win32Calls.WritePrivateProfileString("Mode", "PrpCard" + moduleCardIndex.ToString(), "hsr", string.Format("{0}{1}", Worker.folderPath, "PrpHsrConfiguration.ini"));
            }

            return prpCommand;
        }

        /// <summary>
        /// Writes the speed to the card only when the registry value changed; the cached value is
        /// updated first and then passed to the card.
        /// </summary>
        public int UpdateSpeedMode(int boardIndex, int moduleCardIndex)
        {
            byte currentPrpBusAddress = Worker.SMBUS_SLAVE_ADDRESS;
            // Each board sits at the base SMBus address plus its board index, for example board 2
            // at 0x58 + 2 = 0x5A.
            currentPrpBusAddress += (byte)boardIndex;
            int newSpeedMode = Worker.GetSpeedRegistrySetting(boardIndex);
            if (Worker.currentSpeedMode[boardIndex] != newSpeedMode)
            {
                Worker.currentSpeedMode[boardIndex] = newSpeedMode;
                Worker.mxPrp.SetSpeedMode(currentPrpBusAddress, Worker.currentSpeedMode[boardIndex]);

            }

            return 0;
        }

        /// <summary>
        /// Reads both port link states and sets the fault LED only when the combined up/down state
        /// differs from the last recorded one.
        /// </summary>
        public int UpdateLinkStatus(int boardIndex, ref MxPrpClass.PRP_VALUE prpValue)
        {
            bool linkedup = true;

            byte currentPrpBusAddress = Worker.SMBUS_SLAVE_ADDRESS;
            currentPrpBusAddress += (byte)boardIndex;

            prpValue.linkStatusA = Worker.mxPrp.GetLinkStatusA(currentPrpBusAddress);
            prpValue.linkStatusB = Worker.mxPrp.GetLinkStatusB(currentPrpBusAddress);
            // Either port down counts as link down; the LED code is then offset by 5, so PRP (0)
            // becomes 5 and HSR (1) becomes 6.
            if (prpValue.linkStatusA == 0 || prpValue.linkStatusB == 0)
            {
                ledMode = ledMode + 5;
                linkedup = false;
            }

            // the link state is changed, configure the fault LED.
            if (linkedup != Worker.linkup[Worker.moduleCardIndex])
            {
                Worker.linkup[Worker.moduleCardIndex] = linkedup;
                Worker.mxPrp.SetFaultLed(currentPrpBusAddress, ledMode);
            }

            return 0;
        }

        /// <summary>
        /// Adds the latest good-octet readings for the I, A and B ports onto the stored totals.
        /// </summary>
        public int UpdateCounterWithIndex(int boardIndex, ref MxPrpClass.PRP_VALUE prpValue)
        {
            // for combine the counters, don't use module GUID 
            byte currentPrpBusAddress = Worker.SMBUS_SLAVE_ADDRESS;
            currentPrpBusAddress += (byte)boardIndex;
            // The card index comes from a call without a bus address, not from the board address.
            prpValue.cardIndex = Worker.mxPrp.GetCardIndex();
            prpValue.rxGoodOctetsI += Worker.mxPrp.GetRxGoodOctetsI(currentPrpBusAddress);
            prpValue.rxGoodOctetsA += Worker.mxPrp.GetRxGoodOctetsA(currentPrpBusAddress);
            prpValue.rxGoodOctetsB += Worker.mxPrp.GetRxGoodOctetsB(currentPrpBusAddress);

            return 0;
        }

        /// <summary>
        /// Adds the latest receive-error readings for ports I, A and B to the stored totals.
        /// </summary>
        public int UpdateRxErr(int boardIndex, ref MxPrpClass.PRP_VALUE prpValue)
        {
            byte currentPrpBusAddress = Worker.SMBUS_SLAVE_ADDRESS;
            currentPrpBusAddress += (byte)boardIndex;
            prpValue.rxErrI += Worker.mxPrp.GetRxErrI(currentPrpBusAddress);
            prpValue.rxErrA += Worker.mxPrp.GetRxErrA(currentPrpBusAddress);
            prpValue.rxErrB += Worker.mxPrp.GetRxErrB(currentPrpBusAddress);

            return 0;
        }

        /// <summary>
        /// Adds the latest wrong-LAN readings for ports I, A and B to the stored totals.
        /// </summary>
        public int UpdateRxWrongLan(int boardIndex, ref MxPrpClass.PRP_VALUE prpValue)
        {
            byte currentPrpBusAddress = Worker.SMBUS_SLAVE_ADDRESS;
            currentPrpBusAddress += (byte)boardIndex;
            prpValue.rxWronglanI += Worker.mxPrp.GetRxWrongLanI(currentPrpBusAddress);
            prpValue.rxWronglanA += Worker.mxPrp.GetRxWrongLanA(currentPrpBusAddress);
            prpValue.rxWronglanB += Worker.mxPrp.GetRxWrongLanB(currentPrpBusAddress);

            return 0;
        }

        /// <summary>
        /// Adds the latest duplicate-frame readings for ports I, A and B to the stored totals.
        /// </summary>
        public int UpdateRxDuplicate(int boardIndex, ref MxPrpClass.PRP_VALUE prpValue)
        {
            byte currentPrpBusAddress = Worker.SMBUS_SLAVE_ADDRESS;
            currentPrpBusAddress += (byte)boardIndex;
            prpValue.rxDuplicateI += Worker.mxPrp.GetRxDuplicateI(currentPrpBusAddress);
            prpValue.rxDuplicateA += Worker.mxPrp.GetRxDuplicateA(currentPrpBusAddress);
            prpValue.rxDuplicateB += Worker.mxPrp.GetRxDuplicateB(currentPrpBusAddress);

            return 0;
        }

        /// <summary>
        /// Adds the latest transmitted-octet readings for ports I, A and B to the stored totals.
        /// </summary>
        public int UpdateTxOctets(int boardIndex, ref MxPrpClass.PRP_VALUE prpValue)
        {
            byte currentPrpBusAddress = Worker.SMBUS_SLAVE_ADDRESS;
            currentPrpBusAddress += (byte)boardIndex;
            prpValue.txOctetsI += Worker.mxPrp.GetTxOctetsI(currentPrpBusAddress);
            prpValue.txOctetsA += Worker.mxPrp.GetTxOctetsA(currentPrpBusAddress);
            prpValue.txOctetsB += Worker.mxPrp.GetTxOctetsB(currentPrpBusAddress);

            return 0;
        }

        /// <summary>
        /// The current mode is overwritten each pass rather than accumulated.
        /// </summary>
        public int UpdateCurrentMode(int boardIndex, ref MxPrpClass.PRP_VALUE prpValue)
        {
            byte currentPrpBusAddress = Worker.SMBUS_SLAVE_ADDRESS;
            currentPrpBusAddress += (byte)boardIndex;
            prpValue.currMode = Worker.mxPrp.GetCurrMode(currentPrpBusAddress);

            return 0;
        }

        /// <summary>
        /// Copies this board's snapshot into the mapping identified by hFile.
        /// </summary>
        public int UpdateFileMapping(IntPtr hFile, MxPrpClass.PRP_VALUE prpValue)
        {
            Worker.mxPrp.UpdateSharedMemory(hFile, prpValue);

            return 0;
        }
    }
}
