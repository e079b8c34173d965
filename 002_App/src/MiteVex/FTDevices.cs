using FTD2XX_NET;
using App;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace MiteVex
{
    /// <summary>
    /// Tracks attached devices, their box assignments and types, and the cached per-device pin
    /// bytes that are mapped to and from per-box virtual lines.
    /// </summary>
    public class FTDevices : FTDI_SPI
    {     
        public enum DeviceType
        {
            [Description("Unknown")]
            Unknown = 0,
            [Description("Input16")]
            SuperPortInput = 1,
            [Description("Output16")]
            SuperPortOutput = 2,
            [Description("Mixed I/O")]
            SmartCtrlMini = 3,
            [Description("SmartCtrl")]
            SmartCtrl = 4,
            [Description("Jinga-Hi interface")]
            JingaHi = 5,
            [Description("Ignored")]
            Ignored = 6,
        };

        public FormUsbDeviceGrid DeviceDictionaryForm = new FormUsbDeviceGrid();

        /*
         * The only difference between the a SuperPort output device and the SuperPortInput device
         * is that the DOut00-DOut07 of the Output device are disconnected internally and 
         * connected to the external emitter ports. Thus they can be ignored and the two devices become 
         * functionally identical and can be mixed and matched.
        */

        public static List<string> GetPossibleDeviceTypeStrings(int numSubDevices)
        {
            List<string> strList = new List<string>();
            // Only 1 or 4 sub-devices have selectable types. Any other count yields an empty list.
            switch(numSubDevices)
            {
                case 1:
                    strList.Add(DeviceType.SmartCtrlMini.GetDescription());
                    strList.Add(DeviceType.JingaHi.GetDescription());
                    break;
                case 4:
                    strList.Add(DeviceType.SuperPortInput.GetDescription());
                    strList.Add(DeviceType.SuperPortOutput.GetDescription());
                    strList.Add(DeviceType.SmartCtrl.GetDescription());
                    break;
            }
            return strList;
        }

        // This is a map from the serial number to all the info we need
        private readonly Dictionary<string, DeviceMap> DevDictionary = new Dictionary<string, DeviceMap>();

        /// <summary>
        /// Per-box arrays of virtual line states, indexed 1-based by line, with previous-cycle
        /// copies for edge detection and two change flags per box.
        /// </summary>
        public class VirtualLinesForAllBoxes
        {
            readonly int[] numLines;          // Number of lines in each box
            readonly bool[] committedChanges; // True if its time to write box states, false if its not
            readonly bool[] makeIntoToggles;  // True if the box has state changes not yet displayed
            List<bool[]> currentStates = new List<bool[]>();
            List<bool[]> previousStates = new List<bool[]>();
            public VirtualLinesForAllBoxes(int numBoxes, int numLinesPerBox)
            {
                // Always at least one box, so box index 0 is valid even if BoxCount is 0 or
                // negative.
                if (numBoxes < 1) { numBoxes = 1; }
                committedChanges = new bool[numBoxes];
                makeIntoToggles = new bool[numBoxes];
                numLines = new int[numBoxes];
                for (int ii = 0; ii < numBoxes; ii++)
                {
                    // Both flags start true, so the first write and display cycle handles every
                    // box even before any line changes.
                    committedChanges[ii] = true;
                    makeIntoToggles[ii] = true;
                    currentStates.Add(new bool[numLinesPerBox]);
                    previousStates.Add(new bool[numLinesPerBox]);
                    numLines[ii] = numLinesPerBox;
                }                
            }

            public int Count
            {
                get
                {
                    if (currentStates == null)
                    {
                        return 0;
                    }
                    return currentStates.Count;
                }
            }
            /// <summary>
            /// This reads and resets the flag in one step: true at most once per change batch.
            /// </summary>
            public bool AnyUncommittedChanges(int boxIndex)
            {
                if (boxIndex < 0 || boxIndex >= currentStates.Count) { return false; }
                if (committedChanges[boxIndex])
                {
                    committedChanges[boxIndex] = false;
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Same read-and-reset behaviour as AnyUncommittedChanges, but on a separate flag, so
            /// writing and displaying consume changes independently.
            /// </summary>
            public bool AnyUndisplayedChanges(int boxIndex)
            {
                if (boxIndex < 0 || boxIndex >= currentStates.Count) { return false; }
                if (makeIntoToggles[boxIndex])
                {
                    makeIntoToggles[boxIndex] = false;
                    return true;
                }
                return false;
            }
            public bool SetState(int boxIndex, int oneBasedLineInBox, bool newState)
            {
                if (boxIndex < 0 || boxIndex >= currentStates.Count ||
                    oneBasedLineInBox < 1 || oneBasedLineInBox > numLines[boxIndex])
                { return false; }

                // Flags are raised only on a real change. Setting a line to its current value
                // causes no hardware write.
                if (newState != currentStates[boxIndex][oneBasedLineInBox - 1]) 
                {
                    committedChanges[boxIndex] = true;
                    makeIntoToggles[boxIndex] = true;
                }

                currentStates[boxIndex][oneBasedLineInBox - 1] = newState;
                return true;
            }
            public void ClearAll(int boxIndex)
            {
                committedChanges[boxIndex] = makeIntoToggles[boxIndex] = true;
                for (int ii = 0; ii < 64; ii++)
                {
                    currentStates[boxIndex][ii] = false;
                }
            }
            public bool GetState(int boxNum, int oneBasedLineInBox)
            {
                if (boxNum < 0 || boxNum >= currentStates.Count ||
                    oneBasedLineInBox < 1 || oneBasedLineInBox > numLines[boxNum])
                { return false; }

                return currentStates[boxNum][oneBasedLineInBox - 1];
            }

            public int GetNumLines(int boxNum)
            {
                if (boxNum < 0 || boxNum >= currentStates.Count)
                { return -1; }

                return numLines[boxNum];
            }

            public bool GetToggleOn(int boxNum, int oneBasedStateNumber)
            {
                if (boxNum < 0 || boxNum >= currentStates.Count ||
                    oneBasedStateNumber < 1 || oneBasedStateNumber > numLines[boxNum])
                { return false; }

                // Rising edge: ON now and OFF at the last CopyCurrentToPrevious. Without a copy
                // each cycle, an edge keeps reporting true.
                if (currentStates[boxNum][oneBasedStateNumber - 1] && !previousStates[boxNum][oneBasedStateNumber - 1]) { return true; }
                return false;
            }

            public bool GetToggleOff(int boxNum, int oneBasedStateNumber)
            {
                if (boxNum < 0 || boxNum >= currentStates.Count ||
                    oneBasedStateNumber < 1 || oneBasedStateNumber > numLines[boxNum])
                { return false; }

                // Falling edge: OFF now and ON at the last CopyCurrentToPrevious.
                if (!currentStates[boxNum][oneBasedStateNumber - 1] && previousStates[boxNum][oneBasedStateNumber - 1]) { return true; }
                return false;
            }

            public void CopyCurrentToPrevious()
            {
                for (int ii = 0; ii < currentStates.Count; ii++)
                {
                    for (int jj = 0; jj < numLines[ii]; jj++)
                    {
                        previousStates[ii][jj] = currentStates[ii][jj];
                    }
                }
            }

            // Gives direct access to the boolean array of a box
            public bool[] GetBoolArray(int boxIndex)
            {
                // This returns the live array. Writes through it bypass SetState, so they raise no
                // change flags and are not written to hardware until some other line changes.
                if (boxIndex < 0 || boxIndex >= currentStates.Count) { return null; }
                return currentStates[boxIndex];
            }
        }

        public FTDevices.VirtualLinesForAllBoxes VirtualInputsForAllBoxes;
        public FTDevices.VirtualLinesForAllBoxes VirtualOutputsForAllBoxes;

        // This is a list of all the single byte inputs 
        private List<byte> inputStates;
        private List<byte> outputStates;

        /// <summary>
        /// Index n gives the mask for bit n, for example index 5 gives 32.
        /// </summary>
        private readonly int[] BitMaskArray = { 1, 2, 4, 8, 16, 32, 64, 128 };

        /// <summary>
        /// Guards scanning against input caching, since both replace or read the per-device
        /// buffers.
        /// </summary>
        private readonly object ModifyHardwareStateLock = new object();

        public bool ScanDevices()
        {
            return ScanDevices(0,true);
        }

        public bool ScanDevices(byte outputFlags, bool triggerUpdateEvents)
        {
            string errorString = "";

            // if we're fighting with FormUsbDeviceGrid, FT_ListDevices() will hang
            // so release the lock even if we don't get a complete set of data
            if (Monitor.TryEnter(ModifyHardwareStateLock, 0))
            {
                try
                {
                    // make sure the devices in FTDevices are in sync with the FormUsbDeviceGrid
                    bool returnValue = InitializeFTDI(ref errorString, outputFlags, out Dictionary<string, FTDI_SPI.DeviceInfo> detectedDevices);
                    // This rebuilds from scratch. Every detected device starts Unknown with BoxID
                    // -1 until the grid assigns it.
                    DevDictionary.Clear();
                    foreach (KeyValuePair<string, DeviceInfo> kvp in detectedDevices)
                    {
                        DevDictionary.Add(kvp.Key, new DeviceMap(null, kvp.Value, DeviceType.Unknown));
                    }
                    DeviceDictionaryForm.AddDevices(this,DevDictionary);

                    // One zeroed byte per device index. Resetting outputStates means all output
                    // bits start cleared after a rescan.
                    inputStates = new List<byte>();
                    inputStates.AddRange(new byte[FtdiDeviceCount]);

                    outputStates = new List<byte>();
                    outputStates.AddRange(new byte[FtdiDeviceCount]);

                    // New line objects replace the old ones. Their flags start true, so the next
                    // write cycle pushes all boxes.
                    VirtualInputsForAllBoxes = new VirtualLinesForAllBoxes(ProgramPreferences.BoxCount, 64);
                    VirtualOutputsForAllBoxes = new VirtualLinesForAllBoxes(ProgramPreferences.BoxCount, 64);
                    if (triggerUpdateEvents) { ChannelHub.SendAppGlobalSigDeviceAreaUpdated(); }
                    if (returnValue == false) { FTDIErrorDisplay(0); } // after the event, so that the status box at the bottom of the SuiteBase form will be updated if The FTDIErrorDisplay() is enabled.
                    return returnValue;
                }
                finally
                {
                    Monitor.Exit(ModifyHardwareStateLock);
                }
            }
            else
            {
                return false;
            }
        }

        public void UpdateCheckboxArray()
        {
            DeviceDictionaryForm.UpdateGUI_grid();
        }

        public void ShowDeviceInfoForm()
        {
            DeviceDictionaryForm.PopulateGrid();
            if (DeviceDictionaryForm.Visible)
            {
                DeviceDictionaryForm.WindowState = FormWindowState.Normal;
                DeviceDictionaryForm.BringToFront();
            }
            else
            {
                DeviceDictionaryForm.Show();
            }
        }

        public DialogResult ShowDialogDeviceInfoForm()
        {
            DeviceDictionaryForm.PopulateGrid();
            return DeviceDictionaryForm.ShowDialog();
        }

        public bool AreAllDevicesAssigned()
        {
            return DeviceDictionaryForm.AreAllDevicesAssigned();
        }

        public DeviceType AutoDetectDeviceType(DeviceMap dm)
        {
            byte ptrs = 0;

            if (dm == null) {  return DeviceType.Unknown; }
            // Type detection reads the pins of the fourth sub-device, so devices with 3 or fewer
            // sub-devices can only be recognised by their model string.
            if (3 >= dm.DeviceIndexList.Count)
            {
                if (dm.FTDI_model.StartsWith("TTL232RG-VSW5V"))
                {
                    return DeviceType.JingaHi;
                }
                return DeviceType.Unknown; 
            }

            int sn = dm.DeviceIndexList[3];
            // A stale or out-of-range device index yields Unknown instead of throwing.
            if (sn >= Devices.Length || Devices[sn] == null) { return DeviceType.Unknown; }

            Devices[sn].GetPinStates(ref ptrs);

            switch (ptrs)
            {
                case 1:
                    return DeviceType.SuperPortInput;
                case 2:
                    return DeviceType.SuperPortOutput;
                case 3:
                    return DeviceType.SmartCtrl;
                // All pins high is treated the same as input type 1.
                case 0xFF:
                    return DeviceType.SuperPortInput;
                default:
                    return DeviceType.Unknown;
            }
        }

        private static readonly int[] inputMapSuperPort = {
                  0, 2, 4, 6, 8, 10, 12, 14,
                  1, 3, 5, 7, 9, 11, 13, 15
                                              };
        private static readonly int[] outputMapSuperPort = { };

        private static readonly int[] inputMapSmartCtrlMini = {   // PINA, 0-7
           3,  5, 6, 7 };                                  // For IDC-10 Box (SMART Ctrl Mini)

        private static readonly int[] outputMapSmartCtrlMini = {  
           4,  2,  1,  0 };                              // For IDC-10 Box (SMART Ctrl Mini)

        private static readonly int[] inputMapSmartCtrl = {
          8, 9, 10, 11, 12, 13, 14, 15 }; //for SmartCtrl box

        private static readonly int[] outputMapSmartCtrl = {
          23,     22,     21,     20,     19,     18,     17,     16,
           0,1,2,3,4,5,6,7};

        // For Jinga-Hi interface
        private static readonly int[] outputMapJingaHi = { };

        // For Jinga-Hi interface
        private static readonly int[] inputMapJingaHi = {    // LPT-1
          0,  1,  2,  3 };
        private static readonly int[] mapItc1600 = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 }; //itc1600

        public static int[] GetInputMap(DeviceType dt)
        {
            switch (dt)
            {
                case DeviceType.SuperPortInput:
                    return inputMapSuperPort;
                case DeviceType.SuperPortOutput:
                    return inputMapSuperPort;
                case DeviceType.SmartCtrlMini:
                    return inputMapSmartCtrlMini;
                case DeviceType.SmartCtrl:
                    return inputMapSmartCtrl;
                case DeviceType.JingaHi:
                    return inputMapJingaHi;
                default:
                    // Unknown and other types fall back to an identity map of 16 lines: line n is
                    // byte n/8, bit n%8.
                    return mapItc1600;
            }
        }

        public static int[] GetOutputMap(DeviceType dt)
        {
            switch (dt)
            {
                case DeviceType.SuperPortInput:
                    return outputMapSuperPort;
                case DeviceType.SuperPortOutput:
                    return outputMapJingaHi;
                case DeviceType.SmartCtrlMini:
                    return outputMapSmartCtrlMini;
                case DeviceType.SmartCtrl:
                    return outputMapSmartCtrl;
                case DeviceType.JingaHi:
                    return outputMapJingaHi;
                default:
                    return mapItc1600;
            }
        }

        // This is the class used to store the info about the devices we care about

        // This is populated by a call to ScanDevices.
        [Serializable]
        [XmlType(TypeName = "BoxNumber_DeviceType")]
        public class DeviceMap : FTDI_SPI.DeviceInfo
        {
            public BoxID DevBoxID { get; set; }
            public DeviceType deviceType;

            /// <summary>
            /// XmlSerializer needs a parameterless constructor. The box ID of -1 marks the device
            /// as unassigned.
            /// </summary>
            public DeviceMap()
            {
                DevBoxID = new BoxID(-1);
                DeviceIndexList = new List<int>();
                deviceType = DeviceType.Unknown;
            }

            public DeviceMap(BoxID boxNum, FTDI_SPI.DeviceInfo newDevValues, DeviceType type)
            {
                // A null box means unassigned, stored as BoxID -1 so callers never see null.
                if (boxNum != null)
                {
                    DevBoxID = boxNum;
                }
                else
                {
                    DevBoxID = new BoxID(-1);
                }
                DeviceIndexList = newDevValues.DeviceIndexList;
                ComPortList = newDevValues.ComPortList;
                FTDI_model = newDevValues.FTDI_model;
                deviceType = type;
            }
        }

        // This is called to cache the hardware states.
        public bool CacheAndMapHardwareInputs()
        {
            byte rcByte = 0;
            // A read failure on one device does not stop the others from being read or mapped. The
            // stale byte for the failed device is used instead.
            bool failure = false; // report failure, but don't return ... need to unlock lock below

            // Unlike ScanDevices, this waits for the lock, so a cycle blocks while a scan is
            // running.
            lock (ModifyHardwareStateLock)
            {
                // If ScanDevices has not completed at least once, there are no buffers yet, so the
                // method reports an error instead of throwing.
                if (inputStates == null) { FtStatus = FTDI.FT_STATUS.FT_OTHER_ERROR; return false; }

                // First Read the full input states into a list
                for (int i = 0; i < FtdiDeviceCount; i++)
                {
                    // Scanning stops at the first empty device slot, so devices after a gap are
                    // never read.
                    if (Devices[i] == null) { break; }
                    // Ignored devices are not polled, and their inputStates entry keeps its last
                    // value, initially 0.
                    if (!DeviceDictionaryForm.IsDeviceIgnored(i))
                    {
                        FtStatus = Devices[i].GetPinStates(ref rcByte);

                        if (FtStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            inputStates[i] = rcByte;
                        }
                        else
                        {
                            failure = true;
                        }
                    }
                }

                // Copy current state to previous.  It will be overwritten in a second.
                VirtualInputsForAllBoxes.CopyCurrentToPrevious();

                // Then stripe them into the virtual lines (the ones expected by the Compiled scripts)
                for (int boxnum = 0; boxnum < ProgramPreferences.BoxCount; boxnum++)
                {
                    DeviceMap tmpDevMap = DeviceDictionaryForm.GetDeviceMapFromBoxID(ProgramPreferences.FirstBoxId.AddOffset(boxnum));
                    if (tmpDevMap != null)
                    {
                        // super ports have reversed relatiosnhip between bits and ON/OFF
                        bool superPort = true;

                        int[] inMap = GetInputMap(tmpDevMap.deviceType);
                        // Do we need to reverse the logic between byte values and ON/OFF states?
                        switch (tmpDevMap.deviceType)
                        {
                            case DeviceType.SuperPortInput:
                            case DeviceType.SuperPortOutput:
                            case DeviceType.SmartCtrlMini:
                            case DeviceType.SmartCtrl:
                                superPort = true;
                                break;
                            case DeviceType.JingaHi:
                                superPort = false;
                                break;
                            default:
                                superPort = false;
                                break;
                        }

                        // Iterate through the inputs defined for the device type to consolidate the copying
                        for (int ii = 0; ii < 16; ii++)
                        {
                            // Lines beyond the map's length are forced OFF, so a box with a short
                            // map, such as SmartCtrlMini with 4 inputs, reports lines 5-16 as OFF.
                            if (ii >= inMap.Length)
                            {
                                VirtualInputsForAllBoxes.SetState(boxnum, ii + 1, false);
                                continue;
                            }
                            int inVal = inMap[ii];
                            // Map values pack a sub-device index and a bit number. For example,
                            // inVal 13 gives byte 1 and bit 5 (mask 32), and byte 1 selects the
                            // second entry of DeviceIndexList.
                            int InByte = inVal / 8;
                            int InBit = inVal % 8;

                            // We might require fewer than the num devices we have on a 
                            //   multi device box, so only do this if we need it...
                            if (InByte < tmpDevMap.NumSubDevices)
                            {
                                if (superPort)
                                {
                                    // Super-port style devices are active-low, so a cleared bit
                                    // reads as ON. For SuperPortInput, virtual line 1 maps to
                                    // inVal 0, which is byte 0, bit 0. If that byte is 0xFE, line
                                    // 1 is ON; if it is 0xFF, line 1 is OFF.
                                    VirtualInputsForAllBoxes.SetState(boxnum, ii + 1, (inputStates[tmpDevMap.DeviceIndexList[InByte]] & BitMaskArray[InBit]) == 0);
                                }
                                else
                                {
                                    // Non-inverted devices, such as JingaHi and unmapped types,
                                    // treat a set bit as ON.
                                    VirtualInputsForAllBoxes.SetState(boxnum, ii + 1, (inputStates[tmpDevMap.DeviceIndexList[InByte]] & BitMaskArray[InBit]) > 0);
                                }
                            }
                        }
                    }
                }
            }
            return !failure;
        }

        // This is called to collect up virtual line states over all boxes and 
        //   write them to the physical hardware.
        public void WriteVirtualLinesToHardware()
        {
            // If ScanDevices has not completed at least once, there are no buffers yet.
            if (VirtualOutputsForAllBoxes == null || outputStates == null) { FtStatus = FTDI.FT_STATUS.FT_OTHER_ERROR; return; }
            // Iterate over all boxes
            for (int boxnum = 0; boxnum < ProgramPreferences.BoxCount; boxnum++)
            {
                // Default to NULL to detect unmapped devices
                int[] bitRefArr = null;

                // This call clears the box's flag as it reads it. Each batch of changes is
                // therefore written once, and a second caller in the same cycle would see false.
                if (VirtualOutputsForAllBoxes.AnyUncommittedChanges(boxnum))
                {
                    DeviceMap tmpDevMap = DeviceDictionaryForm.GetDeviceMapFromBoxID(ProgramPreferences.FirstBoxId.AddOffset(boxnum));
                    if (tmpDevMap != null)
                    {
                        // Keep track of whether a byte was written for a given deviceIndex
                        bool[] elementWritten = new bool[tmpDevMap.NumSubDevices];

                        bitRefArr = GetOutputMap(tmpDevMap.deviceType);

                        // default 1st sub-device - Check bytes and write if required
                        if (bitRefArr != null && bitRefArr.Length != 0)
                        {
                            for (int ii = 0; ii < bitRefArr.Length; ii++)
                            {
                                int outVal = bitRefArr[ii];
                                int outRByte = outVal / 8;
                                int outBit = outVal % 8;
                                // Leaving the loop on the first out-of-range entry also drops
                                // every later entry. For SmartCtrl, the first entry needs byte 2,
                                // so a box with fewer than 3 sub-devices writes nothing.
                                if (outRByte >= tmpDevMap.NumSubDevices) { break; }
                                // This marks the sub-device for the write pass below, even when
                                // its bit value does not change.
                                elementWritten[outRByte] = true;

                                // just in case the range of the array is smaller than the given boxs subdevices, we only write available indices
                                if (outRByte < tmpDevMap.NumSubDevices)
                                {
                                    // Fix the current state of the byte
                                    outputStates[tmpDevMap.DeviceIndexList[outRByte]] = (byte)(outputStates[tmpDevMap.DeviceIndexList[outRByte]] & (byte)(255 - BitMaskArray[outBit]));
                                    outputStates[tmpDevMap.DeviceIndexList[outRByte]] = (byte)(outputStates[tmpDevMap.DeviceIndexList[outRByte]] | (byte)(VirtualOutputsForAllBoxes.GetState(boxnum, ii + 1) ? BitMaskArray[outBit] : 0));
                                }
                            }
                            // Only write to device ports if a byte of that have been written with an output command from above
                            for (int ii = 0; ii < tmpDevMap.NumSubDevices; ii++)
                            {
                                // Only sub-devices that the map touched are written, so untouched
                                // ports keep whatever state they had on the device.
                                if (elementWritten[ii])
                                {
                                    WriteByte(tmpDevMap.DeviceIndexList[ii], outputStates[tmpDevMap.DeviceIndexList[ii]]);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
