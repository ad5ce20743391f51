/*
 * Base class for the form tests. It points the ATUSBHID_DEVICE and ATUSBHID_LOG environment
 * variables at two files in one temp folder. Its helpers write or delete the device file to plug
 * or unplug a board, split the log into 64-byte reports, build .fal files and read controls from a
 * form. Every test shares those two files, so the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Falcon16Programmer.Tests
{
    // Each test starts with no board plugged into the stand-in of stubs/ and an empty report log.
    public abstract class BoardTest
    {
        private static readonly string folder = Path.Combine(Path.GetTempPath(), "falcon16-tests");
        private static readonly string deviceFile = Path.Combine(folder, "device");
        private static readonly string logFile = Path.Combine(folder, "reports.bin");

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. Deleting both
        /// files is what starts each test unplugged and with no earlier reports.
        /// </summary>
        protected BoardTest()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("ATUSBHID_DEVICE", deviceFile);
            Environment.SetEnvironmentVariable("ATUSBHID_LOG", logFile);
            File.Delete(deviceFile);
            File.Delete(logFile);
        }

        protected static void Plug(uint productId)
        {
            // The product ID is written as 0x followed by four hex digits, so 0x3D becomes
            // "0x003D".
            File.WriteAllText(deviceFile, "0x" + productId.ToString("X4"));
        }

        protected static void Unplug()
        {
            File.Delete(deviceFile);
        }

        // The 64-byte reports written to the board, in order.
        protected static List<byte[]> Reports()
        {
            byte[] log = File.Exists(logFile) ? File.ReadAllBytes(logFile) : new byte[0];
            List<byte[]> reports = new List<byte[]>();
            // Trailing bytes that don't fill a whole 64-byte report are dropped, so a 130-byte log
            // gives two reports.
            for (int i = 0; i + 64 <= log.Length; i += 64)
            {
                reports.Add(Sub(log, i, 64));
            }
            return reports;
        }

        // A .fal file: a 16-byte header, fpgaRows rows of FPGA data, then the controller firmware.
        protected static byte[] WriteFal(string name, byte productCode, int fpgaRows, int firmwareSize)
        {
            int programSize = 16 + fpgaRows * frmFalconProgrammer.FLASH_ROW_SIZE;
            byte[] file = new byte[programSize + firmwareSize];
            // Seeding with the total length makes equal sizes give equal contents on every run.
            // The header then overwrites only the first 12 bytes, so bytes 12 to 15 stay random.
            new Random(programSize + firmwareSize).NextBytes(file);
            // Byte 2 is the product code, and bytes 8 to 11 hold the header-plus-rows size
            // big-endian.
            byte[] header = { 1, 2, productCode, 12, 13, 26, 0, 0,
                (byte)(programSize >> 24), (byte)(programSize >> 16), (byte)(programSize >> 8), (byte)programSize };
            Array.Copy(header, file, header.Length);
            File.WriteAllBytes(Path.Combine(folder, name), file);
            return file;
        }

        protected static string FalPath(string name)
        {
            return Path.Combine(folder, name);
        }

        protected static Control Find(Form form, string name)
        {
            // Searches child controls recursively and throws if no control has that name.
            return form.Controls.Find(name, true)[0];
        }

        protected static string Status(Form form)
        {
            return ((StatusStrip)Find(form, "statusStrip1")).Items["tsslStatus"].Text;
        }

        protected static byte[] Sub(byte[] data, int start, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(data, start, part, 0, length);
            return part;
        }
    }
}
