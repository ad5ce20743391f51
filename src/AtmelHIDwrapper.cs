/*
 * Exposes the native AtUsbHid.dll HID functions as public static methods, so the form can find a
 * device by vendor and product ID, exchange reports with it and close it. None of the native calls
 * takes a device handle. The open device is therefore state held inside the DLL: FindHIDdevice
 * opens it, WriteData, ReadData and SetFeature act on it, and CloseDevice releases it.
 */
using System;
using System.Runtime.InteropServices;

namespace Falcon16Programmer
{
    // This class provides methods used to call Atmel USB HID wrapper functions.
    class AtmelHIDwrapper
    {
        [DllImport("AtUsbHid.dll")]
        private static extern bool findHidDevice(UInt32 VendorId, UInt32 ProductId);

        [DllImport("AtUsbHid.dll")]
        private static extern void closeDevice();

        [DllImport("AtUsbHid.dll")]
        private static extern int getOutputReportLength();

        [DllImport("AtUsbHid.dll")]
        private static extern int getInputReportLength();

        [DllImport("AtUsbHid.dll")]
        private static extern int getFeatureReportLength();

        [DllImport("AtUsbHid.dll")]
        private static extern bool writeData(byte[] data);

        [DllImport("AtUsbHid.dll")]
        private static extern bool readData(byte[] data);

        [DllImport("AtUsbHid.dll")]
        private static extern bool setFeature(byte[] data);
        
        /// <summary>
        /// Any exception from the native call is discarded, including a failure to load the DLL.
        /// Callers can therefore close on every exit path without extra handling.
        /// </summary>
        public static void CloseDevice()
        {
            try
            {
                closeDevice();
            }
            catch (Exception)
            {
            }
        }

        public static bool FindHIDdevice(UInt32 VendorId, UInt32 ProductId)
        {
            return (findHidDevice(VendorId, ProductId));
        }

        public static int GetOutputReportLength()
        {
            return(getOutputReportLength());
        }
        
        public static int GetInputReportLength()
        {
            return (getInputReportLength());
        }

        public static bool SetFeature(byte [] Data)
        {
            return(setFeature(Data));
        }
        
        public static int GetFeatureReportLength()
        {
            return (getFeatureReportLength());
        }
        public static bool WriteData(byte [] Data)
        {
            return(writeData(Data));
        }
        
        /// <summary>
        /// Fills the caller's buffer with the next input report and returns whether one was read.
        /// The form passes 65-byte buffers and polls this in loops.
        /// </summary>
        public static bool ReadData(byte [] Data)
        {
            return(readData(Data));
        }

    }
}
