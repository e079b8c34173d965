/*
 * Finds FTDI USB chips through the FTD2XX_NET driver wrapper, opens each one in asynchronous
 * bit-bang mode, then drives and reads its pins one byte at a time. InitializeFTDI closes any
 * earlier devices and lists the attached chips. It groups the usable ones into DeviceInfo entries
 * keyed by the first eight characters of their serial number and opens each through OpenDevice.
 * The Devices array and the FtdiDeviceInfoNode list share the same device index, so WriteByte,
 * ReadQueuedBytes, CheckPinState and SetBitMode need an index from that scan. Each driver call
 * stores its result in the shared FtStatus field, which the instance FTDIErrorDisplay later
 * reports.
 */
using System.Collections.Generic;
namespace MiteVex
{
    public class FTDI_SPI
    {
        /// <summary>
        /// Sizes the device handle and info arrays, so any device index must stay below 1024 or the
        /// array access throws.
        /// </summary>
        public const int MAX_DEVICES = 1024;

        /// <summary>
        /// Holds the status of the most recent driver call made here; it is overwritten step by
        /// step, so it reflects only the last operation.
        /// </summary>
        public FTD2XX_NET.FTDI.FT_STATUS FtStatus = new FTD2XX_NET.FTDI.FT_STATUS();
        /// <summary>
        /// Count from the latest scan; CloseAll and OpenDevice use it as the upper bound of valid
        /// indexes.
        /// </summary>
        public uint FtdiDeviceCount = 0;
        /// <summary>
        /// Driver handles indexed like the device list; slot 0 also serves for the device-count and
        /// device-list queries.
        /// </summary>
        public FTD2XX_NET.FTDI[] Devices = new FTD2XX_NET.FTDI[MAX_DEVICES];
        /// <summary>
        /// Filled by InitializeFTDI and kept afterwards, so FindNewDevices can compare a fresh list
        /// against it and OpenDevice can look up serial numbers by index.
        /// </summary>
        private FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] FtdiDeviceInfoNode = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[MAX_DEVICES];
        /// <summary>
        /// One-byte buffer reused by every WriteByte call.
        /// </summary>
        private byte[] FtOutBytes = new byte[1];

        public FTDI_SPI()
            : base()
        {

        }

        /// <summary>
        /// Collects the channels that share one serial-number prefix; DeviceIndexList and
        /// ComPortList are filled together, so entry k of each belongs to the same opened device.
        /// </summary>
        public class DeviceInfo
        {
            public List<int> DeviceIndexList = new List<int>();
            public List<string> ComPortList = new List<string>();
            /// <summary>
            /// Overwritten on each successful open, so it ends up holding the description of the
            /// last channel opened for this prefix.
            /// </summary>
            public string FTDI_model = "";

            public DeviceInfo()
            {

            }

            public int NumSubDevices
            {
                get
                {
                    return DeviceIndexList.Count;
                }
            }

            /// <summary>
            /// Returns the first channel's COM port name, or "none" when no channel of this group
            /// opened.
            /// </summary>
            public string GetComPortString()
            {
                if (ComPortList.Count == 0)
                {
                    return ("none");
                }
                else
                {
                    return ComPortList[0];
                }
            }     
        }



        //Initialize FTD2XX_NET devices
        public bool InitializeFTDI(ref string deviceString, byte outputFlags, out Dictionary<string, DeviceInfo> deviceInfoDictionary)
        {//Connect FTDI device
            //Return Values:
            //Returns True if all devices were scanned and opened successfully, otherwise False.
            //Parameters:
            //Input/Output: device summary string that can be displayed using MessageBox
            //Outputs: available devices grouped by serial number prefix
            //Note: Closes all previous devices before new device scan so OK, if performed repeatedly

            bool retry;
            int retryCount;
            DeviceInfo deviceInfo;
            string deviceSerialNumber;
            string deviceComPort;

            // Closes handles from the previous scan using the old FtdiDeviceCount before it is
            // refreshed; on a first call the count is 0 and nothing is closed.
            CloseAll();
            deviceInfoDictionary = null;
            if (deviceString != null)
            {
                deviceString = "";
            }

            // CloseAll nulls slot 0, so a handle is needed here before the count and list queries
            // can run.
            if (Devices[0] == null) Devices[0] = new FTD2XX_NET.FTDI();
            retryCount = 0;

            do
            {
                retry = false;
                // Rebuilt on each pass so a retried scan does not keep groups from an aborted
                // pass.
                deviceInfoDictionary = new Dictionary<string, DeviceInfo>();


                FtStatus = Devices[0].GetNumberOfDevices(ref FtdiDeviceCount);//assumes FTD2XX_NET.dla; assumes devices grouped by USB controller
                if (FtStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    return (false);
                }

                // With no devices the method fails and leaves FtStatus set to FT_DEVICE_NOT_FOUND,
                // which FTDIErrorDisplay reports as "not found".
                if (FtdiDeviceCount == 0)
                {
                    FtStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
                    return (false);

                }
                else
                {
                    FtStatus = Devices[0].GetDeviceList(FtdiDeviceInfoNode);
                    if (FtStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    {
                        string prefix = "";
                        for (int i = 0; i < FtdiDeviceCount; i++)
                        {
                            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE currentDevice = FtdiDeviceInfoNode[i];
                            deviceSerialNumber = currentDevice.SerialNumber;

                            // A null deviceString means no summary is wanted; otherwise each
                            // listed device appends one block, with flags, ID and location in
                            // hexadecimal.
                            if (deviceString != null)
                            {
                                deviceString += "Device Index: " + i + "\r\n"
                                    + "Flags: " + string.Format("{0:x}", currentDevice.Flags) + "\r\n"
                                    + "Type: " + currentDevice.Type + "\r\n"
                                    + "ID: " + string.Format("{0:x}", currentDevice.ID) + "\r\n"
                                    + "Location ID: " + string.Format("{0:x}", currentDevice.LocId) + "\r\n"
                                    + "Serial Number: " + deviceSerialNumber + "\r\n"
                                    + "Description: " + currentDevice.Description + "\r\n\r\n";
                            }

                            // Only serials of 8 or 9 characters are grouped and opened; e.g.
                            // "12345678A" and "12345678B" both give the key "12345678" and land in
                            // one DeviceInfo.
                            if ((deviceSerialNumber.Length <8) || (deviceSerialNumber.Length > 9))
                            {

                                // An empty serial ends this pass and repeats the whole scan after
                                // 100 ms. Tracing retryCount from 0: the first five empty results
                                // raise it to 5 silently, and the sixth asks the user; Retry
                                // resets it so five more silent tries follow, while Cancel returns
                                // false.
                                if (deviceSerialNumber.Length == 0)
                                {
                                    if (retryCount >4)
                                    {
                                        System.Windows.Forms.DialogResult dr = System.Windows.Forms.MessageBox.Show("Scan for FTDI(TTL) devices produced ambiguous result. If any device was just plugged or unplugged, please retry scan.", "Warning", System.Windows.Forms.MessageBoxButtons.RetryCancel);
                                        if (dr == System.Windows.Forms.DialogResult.Cancel)
                                        {
                                            return false;
                                        }
                                        retryCount = 0;
                                    }
                                    retry = true;
                                    retryCount++;
                                    App.Logger.WriteDebugMessageLine("Retrying FTDI scan: count = " + retryCount);
                                    System.Threading.Thread.Sleep(100);
                                    // Leaves the for loop only; the do-while then rescans.
                                    // Channels opened earlier in the aborted pass stay open, and
                                    // OpenDevice closes and reopens them on the next pass.
                                    break;

                                }
                                else if (deviceSerialNumber.Length == 1)
                                {
                                    // Serials of 1 or of other lengths only produce a message;
                                    // that device is skipped and the scan goes on.
                                    System.Windows.Forms.MessageBox.Show("FTDI device found with serial number \"" + deviceSerialNumber + "\" that is a single character - this may indicate that 3.3V supply is not connected properly in device.");

                                }
                                else
                                {
                                    System.Windows.Forms.MessageBox.Show("FTDI device " + i + " has serial number \"" + deviceSerialNumber + "\" with length other than 7 or 8 characters");
                                }

                            }
                            else
                            {

                                prefix = deviceSerialNumber.Substring(0, 8);
                                if (!deviceInfoDictionary.ContainsKey(prefix))
                                {
                                    deviceInfoDictionary.Add(prefix, new DeviceInfo());

                                }
                                deviceInfo = deviceInfoDictionary[prefix];

                                // A device that fails to open is left out of the group, but its
                                // prefix entry stays in the dictionary even if no channel opened,
                                // and GetComPortString then reports "none" for it.
                                FtStatus = OpenDevice(i, outputFlags, out deviceComPort);
                                if (FtStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                {
                                    deviceInfo.DeviceIndexList.Add(i);
                                    deviceInfo.ComPortList.Add(deviceComPort);
                                    deviceInfo.FTDI_model = currentDevice.Description;
                                }
                            }

                        }//end foreach i
                    }//end if FTD2XX_NET.FTDI.FT_STATUS.FT_OK
                }//end else Get # devices found?


            } while (retry);
            // Reflects only the last status stored, such as the final OpenDevice call or
            // GetDeviceList, not a summary over every device.
            return FtStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
        }//end InitializeFTDI


        //Find devices which were previously uninitialized.
        public int FindNewDevices(List<FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE> newDeviceList)
        {
            uint newFtdiDeviceCount = 0;
            // Sized like the stored list so the driver can fill it; unused slots stay null and are
            // skipped below.
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] newFtdiDeviceInfoNode = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[MAX_DEVICES];

            // Uses the handle in slot 0, so it must already exist, as InitializeFTDI ensures.
            FtStatus = Devices[0].GetNumberOfDevices(ref newFtdiDeviceCount);//assumes FTD2XX_NET.dla; assumes devices grouped by USB controller
            if (FtStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            // Tests the fresh newFtdiDeviceCount just read, not the count from the last
            // InitializeFTDI.
            if (newFtdiDeviceCount == 0)
            {
                FtStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
                return 0;

            }
            else
            {
                FtStatus = Devices[0].GetDeviceList(newFtdiDeviceInfoNode);
            }

            // A device counts as new when no entry in the list from the last InitializeFTDI has
            // the same serial number; matching is by serial only, so a replugged device with the
            // same serial is not reported.
            foreach (FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE newInfo in newFtdiDeviceInfoNode)
            {
                if (newInfo == null) continue;
                bool notFoundInOld = true;
                foreach (FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE oldInfo in FtdiDeviceInfoNode)
                {
                    if (oldInfo != null && newInfo.SerialNumber == oldInfo.SerialNumber)
                    {
                        notFoundInOld = false;
                        break;
                    }
                }
                if (notFoundInOld)
                {
                    newDeviceList.Add(newInfo);
                }
            }

            // Returns the list's total count, which includes any entries the caller put in before
            // the call; -1 means the count query failed and 0 that no devices are attached.
            return newDeviceList.Count;
        }

        /// <summary>
        /// Closes and clears every slot below the last scanned count; slots at or above it are not
        /// touched.
        /// </summary>
        public void CloseAll()
        {
            for (int i = 0; i < FtdiDeviceCount; i++)
            {

                if (Devices[i] != null) Devices[i].Close();
                Devices[i] = null;

            }//end foreach i
        }//end CloseAll Method


        public FTD2XX_NET.FTDI.FT_STATUS OpenDevice(int devNum, byte outputFlags, out string comPortName)
        {


            comPortName = "";

            // An existing handle is closed before reuse, so calling OpenDevice again on the same
            // index reopens the device rather than failing.
            if (Devices[devNum] == null) Devices[devNum] = new FTD2XX_NET.FTDI();
            else Devices[devNum].Close();

            // Valid indexes run from 0 to one below the count from the last scan.
            if (devNum >= FtdiDeviceCount)
            {
                System.Windows.Forms.MessageBox.Show("FTDI Device number " + devNum + " out of range.");
                return ( FTD2XX_NET.FTDI.FT_STATUS.FT_OTHER_ERROR);
            }


            //Open each FTDI chip in asynchronous bitbang mode
            FTD2XX_NET.FTDI currentDevice = Devices[devNum];
            // Opening by serial number ties the handle to the device listed at this index in
            // FtdiDeviceInfoNode.
            FtStatus =  currentDevice.OpenBySerialNumber(FtdiDeviceInfoNode[devNum].SerialNumber);

            if (FtStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
     
                return FtStatus;
            }

            // Sets the driver latency timer to 2 ms, so small reads come back with little delay.
            FtStatus = currentDevice.SetLatency(2);
            if (FtStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return FtStatus;
            }

            // Mode 0 resets the chip's bit mode before the new mode is set.
            FtStatus = currentDevice.SetBitMode(0, 0);
            if (FtStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return FtStatus;
            }

            // Mode 1 is asynchronous bit-bang; each bit set in outputFlags makes that pin an
            // output, each clear bit an input.
            FtStatus = currentDevice.SetBitMode(outputFlags, 1);
            if (FtStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return FtStatus;
            }

            // In bit-bang mode the baud rate setting governs how fast the pins are clocked.
            FtStatus = currentDevice.SetBaudRate(300000);
            if (FtStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                System.Windows.Forms.MessageBox.Show("FTDI Failure to set baud rate (error " + FtStatus + ")");
                return FtStatus;
            }

            // A failure here also fails the open, even though the device itself is already
            // configured.
            FtStatus = currentDevice.GetCOMPort(out comPortName);   //sightly redundant because of alert display.

            if (FtStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                System.Windows.Forms.MessageBox.Show("FTDI Failure to get COM port name " + FtStatus + ")");
                return FtStatus;
            }

            return FtStatus ;

        }//end OpenDevice

        /// <summary>
        /// <para>Set Bit mode for selected FTDI device numbers.
        /// Returns true iff no error (FTD2XX_NET.FTDI.FT_STATUS.FT_OK).
        /// </para>
        /// </summary>
        public bool SetBitMode(List<int> devNums, byte outputFlags)
        {
            // Keeps going after a failing device so every listed index is still set, and reports
            // false if any one failed.
            bool noErr = true;
            foreach (int  devNum in devNums)
            {
                if (Devices[devNum].SetBitMode(outputFlags, 1) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    noErr = false;
                }
            }
            return noErr;
        }
        /// <summary>
        /// <para>Set Bit mode for selected FTDI device numbers.
        /// Returns true iff no error (FTD2XX_NET.FTDI.FT_STATUS.FT_OK).
        /// </para>
        /// </summary>
        public bool SetBitMode(List<int> devNums, List<byte> outputFlags)
        {
            bool noErr = true;
            int index = 0;
            // Pairs devNums[k] with outputFlags[k]; outputFlags needs at least as many entries as
            // devNums.
            foreach (int devNum in devNums)
            {
                if (Devices[devNum].SetBitMode(outputFlags[index++], 1) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    noErr = false;
                }
            }
            return noErr;
        }
        /// <summary>
        /// <para>Set Bit mode for sepcific FTDI device number.
        /// </para>
        /// </summary>
        public FTD2XX_NET.FTDI.FT_STATUS SetBitMode(int devNum, byte outputFlags)
        {
            // Applies asynchronous bit-bang mode with the given direction mask to one open device
            // and returns the driver's status without storing it in FtStatus.
            return Devices[devNum].SetBitMode(outputFlags, 1);

        }



        public FTD2XX_NET.FTDI.FT_STATUS WriteByte(int devNum, byte outByte)
        {// write byte and return status

            uint bytesWritten = 0;

            FtOutBytes[0] = outByte;
            // Clearing both buffers first drops stale input and pending output, so the queue
            // afterwards holds only data that follows this byte.
            FtStatus = Devices[devNum].Purge(FTD2XX_NET.FTDI.FT_PURGE.FT_PURGE_RX | FTD2XX_NET.FTDI.FT_PURGE.FT_PURGE_TX);
            if (FtStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) return FtStatus;
            FtStatus = Devices[devNum].Write(FtOutBytes, 1, ref bytesWritten);
            return FtStatus;

        }//end WriteByte

        public FTD2XX_NET.FTDI.FT_STATUS ReadQueuedBytes(int devNum, ref byte[] inPacket, ref uint inLength)
        {
            uint bytesInQueue = 0;

            // Reads exactly the number of bytes queued at this moment; inPacket must be at least
            // that long, and inLength receives how many were actually read.
            FtStatus = Devices[devNum].GetRxBytesAvailable(ref bytesInQueue);
            if (FtStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return FtStatus;
            }


            FtStatus = Devices[devNum].Read(inPacket, bytesInQueue, ref inLength);

            return FtStatus;

        }//end ReadQueuedBytes



        public FTD2XX_NET.FTDI.FT_STATUS CheckPinState(int devNum, ref byte pins)
        {
            // Returns the current level of the chip's bit-bang pins in pins, one bit per pin.
            FtStatus = Devices[devNum].GetPinStates(ref pins);

            return FtStatus;
        }//end CheckPinState

        #region error displays
        public void FTDIErrorDisplay(int boxNum)
        {
            string boxNumString;
            // Station numbers above 0 prefix the message; 0 or less gives no prefix.
            if (boxNum > 0)
            {
                boxNumString = "Station  " + boxNum + ": ";
            }
            else
            {
                boxNumString = "";
            }



            // Reports the status left by the last driver call; "not found" is shown only when the
            // ShowWarnings preference is on, while every other status is always shown.
            if (FtStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND)
            {
                if (App.ProgramPreferences.IsEnabled(App.ProgramPreferences.PreferenceBoolean.ShowWarnings))
                {
                    System.Windows.Forms.MessageBox.Show(boxNumString + "FTDI USB behavior controller not found");
                }

            }
            else
            {
                System.Windows.Forms.MessageBox.Show(boxNumString + "FTDI USB behavior controller hardware failure (error " + FtStatus + ")");
            }

        }//end FTDIErrorDisplay

        /// <summary>
        /// Takes the status explicitly and, unlike the instance version, shows the "not found"
        /// message without checking preferences.
        /// </summary>
        public static void FTDIErrorDisplay(FTD2XX_NET.FTDI.FT_STATUS emsg)
        {

            if (emsg == FTD2XX_NET.FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND)
            {
                System.Windows.Forms.MessageBox.Show("No FTDI USB behavior controller device found");

            }
            else
            {
                System.Windows.Forms.MessageBox.Show("FTDI USB behavior controller hardware failure (error " + emsg + ")");
            }


        }//end FTDIErrorDisplay
        #endregion
    }//end FTDI_SPI Class
}//end MiteVex namespace
