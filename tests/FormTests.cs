/*
 * Drives frmFalconProgrammer through its buttons and public methods, with the board controlled
 * through BoardTest's device file. Each test checks the status text and the exact reports logged.
 * A typical test plugs an F16V2-R (product 0x003D), writes and chooses a .fal file, and starts an
 * upload. It then decodes the log: one header report, then ROW_REPORTS reports per FPGA row, and
 * for a full update a firmware header followed by the firmware. Helpers answer the modal file
 * dialog from a timer and pump window messages while an upload runs on another thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Falcon16Programmer.Tests
{
    public class FormTests : BoardTest
    {
        /// <summary>
        /// The value ConnectToDevice and SendResetToFactory return when no board is plugged in.
        /// </summary>
        private const byte NO_DEVICE = 0xff;
        /// <summary>
        /// Reports needed to carry one FPGA row, its two index bytes and its two CRC bytes. The
        /// assertions read only those leading bytes of the joined reports.
        /// </summary>
        private const int ROW_REPORTS = 33;

        // Answers the file dialog that Choose File opens: types the path and presses Open, or
        // presses Cancel when path is null.
        private static void ChooseFile(Form form, string path)
        {
            // The button click opens the dialog modally and blocks, so the dialog is answered from
            // a timer tick that fires inside the dialog's own message loop. The timer is stopped
            // first so it acts only once.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                // The dialog is taken to be the first open form that isn't the test's window.
                Form dialog = Application.OpenForms.Cast<Form>().First(f => f != form);
                foreach (ComboBox box in dialog.Controls.OfType<ComboBox>().Where(c => c.Text == ""))
                {
                    box.Text = path;
                }
                // With a null path the Cancel button is pressed, which the tests expect to leave
                // the form showing Invalid file.
                dialog.Controls.OfType<Button>().First(b => b.Text == (path == null ? "Cancel" : "Open")).PerformClick();
            };
            timer.Start();
            ((Button)Find(form, "btnChooseFile")).PerformClick();
        }

        // Handles the window's messages, as the program does while an upload runs, until done
        // holds or 10 s have passed.
        private static bool WaitFor(Func<bool> done)
        {
            DateTime giveUp = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < giveUp)
            {
                Application.DoEvents();
                // Sleeping 10 ms between passes keeps the wait from spinning a core.
                System.Threading.Thread.Sleep(10);
            }
            // done is checked once more after the loop, so a condition met on the last pass still
            // counts, and a timeout returns false.
            return done();
        }

        // Starts the program with an F16V2-R plugged in and chooses a new .fal file for it.
        private static frmFalconProgrammer ShowWithFile(int fpgaRows, int firmwareSize, out byte[] file)
        {
            Plug(0x003D);
            // The file carries product code 3, the value ConnectToDevice returns for this board.
            file = WriteFal("chosen.fal", 3, fpgaRows, firmwareSize);
            frmFalconProgrammer form = new frmFalconProgrammer();
            form.Show();
            ChooseFile(form, FalPath("chosen.fal"));
            return form;
        }

        private static void AssertFpgaReports(List<byte[]> reports, byte[] file, int rows)
        {
            // The FPGA data starts after the 16-byte file header.
            byte[] fpgaData = Sub(file, 16, rows * frmFalconProgrammer.FLASH_ROW_SIZE);
            byte[] header = reports[0];
            // The header report holds four fixed leading bytes, command 1, and the file's first
            // six bytes. The row count sits big-endian in bytes 11 and 12, and the CRC over all
            // FPGA rows in bytes 13 and 14.
            Assert.Equal(new byte[] { 0x99, 0xAA, 0x66, 0x55, 1 }, Sub(header, 0, 5));
            Assert.Equal(Sub(file, 0, 6), Sub(header, 5, 6));
            Assert.Equal(rows, header[11] << 8 | header[12]);
            Assert.Equal(crc.getMessageCrc(fpgaData, (UInt32)fpgaData.Length, 0), header[13] << 8 | header[14]);

            for (int row = 0; row < rows; row++)
            {
                // Row r starts at report 1 + r * ROW_REPORTS. Joining its reports gives the row
                // data, then its index, then its CRC.
                byte[] sent = reports.Skip(1 + row * ROW_REPORTS).Take(ROW_REPORTS).SelectMany(r => r).ToArray();
                byte[] rowAndIndex = Sub(sent, 0, frmFalconProgrammer.FLASH_ROW_SIZE + 2);
                Assert.Equal(Sub(fpgaData, row * frmFalconProgrammer.FLASH_ROW_SIZE, frmFalconProgrammer.FLASH_ROW_SIZE),
                    Sub(sent, 0, frmFalconProgrammer.FLASH_ROW_SIZE));
                Assert.Equal(row, rowAndIndex[frmFalconProgrammer.FLASH_ROW_SIZE] << 8 | rowAndIndex[frmFalconProgrammer.FLASH_ROW_SIZE + 1]);
                // The row CRC covers the row data and its two index bytes, but not itself. Row 1,
                // for example, hashes its data followed by 0x00 0x01.
                Assert.Equal(crc.getMessageCrc(rowAndIndex, (UInt32)rowAndIndex.Length, 0),
                    sent[frmFalconProgrammer.FLASH_ROW_SIZE + 2] << 8 | sent[frmFalconProgrammer.FLASH_ROW_SIZE + 3]);
            }
        }

        [Fact]
        public void ConnectToDevice_FindsPluggedBoard()
        {
            // The form is never shown here, because it connects when constructed: unplugged, it
            // already reads Not Connected.
            using (frmFalconProgrammer form = new frmFalconProgrammer())
            {
                Assert.Equal("Not Connected", Status(form));
                Assert.Equal(NO_DEVICE, form.ConnectToDevice());

                // Calling ConnectToDevice again finds a board plugged in later and returns 3 for
                // the F16V2-R.
                Plug(0x003D);
                Assert.Equal(3, form.ConnectToDevice());
            }
        }

        [Fact]
        public void Start_NamesConnectedF4V2()
        {
            // The status text names product 0x003C as F4V2.
            Plug(0x003C);
            using (frmFalconProgrammer form = new frmFalconProgrammer())
            {
                Assert.Equal("Connected to F4V2", Status(form));
            }
        }

        [Fact]
        public void ChooseFile_EnablesUpdateOnlyForExistingFile()
        {
            byte[] file;
            using (frmFalconProgrammer form = ShowWithFile(1, 64, out file))
            {
                Assert.Equal("Press Update", Status(form));
                Assert.True(Find(form, "btnUpdate").Enabled);
                Assert.True(Find(form, "btnLoadFPGAonly").Enabled);

                // Cancelling the dialog disables both upload buttons, even though a valid file was
                // chosen before.
                ChooseFile(form, null);
                Assert.Equal("Invalid file", Status(form));
                Assert.False(Find(form, "btnUpdate").Enabled);
                Assert.False(Find(form, "btnLoadFPGAonly").Enabled);
            }
        }

        [Fact]
        public void UpdateAll_SendsFpgaThenFirmware()
        {
            byte[] file;
            using (frmFalconProgrammer form = ShowWithFile(2, 1000, out file))
            {
                // No button can start a second upload, or reset the board, while one runs.
                ((Button)Find(form, "btnUpdate")).PerformClick();
                // The panel is already disabled when the click returns, so the upload is still
                // running after the handler. WaitFor pumps messages until the panel is enabled
                // again.
                Assert.False(Find(form, "pnlConnected").Enabled);
                Assert.True(WaitFor(() => Find(form, "pnlConnected").Enabled));

                List<byte[]> reports = Reports();
                // For 2 rows and 1000 firmware bytes the count is: FPGA header, 2 * 33 row
                // reports, firmware header, and 16 firmware reports, since 1000 bytes round up to
                // 16 reports of 64 (1024 bytes).
                Assert.Equal(1 + 2 * ROW_REPORTS + 1 + 16, reports.Count);
                AssertFpgaReports(reports, file, 2);
                byte[] firmwareHeader = reports[1 + 2 * ROW_REPORTS];
                // After command 2, bytes 5 to 8 carry the firmware length big-endian: 0x00000400,
                // which is 1000 bytes padded to 1024.
                Assert.Equal(new byte[] { 0x99, 0xAA, 0x66, 0x55, 2, 0, 0, 0x04, 0x00 }, Sub(firmwareHeader, 0, 9));
                byte[] firmware = reports.Skip(2 + 2 * ROW_REPORTS).SelectMany(r => r).ToArray();
                Assert.Equal(Sub(file, file.Length - 1000, 1000), Sub(firmware, 0, 1000));
                Assert.Equal("Firmware File Sent. Power down device for 10 seconds", Status(form));
            }
        }

        [Fact]
        public void UpdateAll_StopsWhenFpgaUploadFails()
        {
            byte[] file;
            using (frmFalconProgrammer form = ShowWithFile(2, 64, out file))
            {
                Unplug();
                form.UpdateAll();

                // With no board the call sends nothing and leaves the earlier status in place.
                Assert.Empty(Reports());
                Assert.Equal("Press Update", Status(form));

                // An F16V2-R unplugged after the first FPGA row leaves the next report unanswered.
                Plug(0x003D);
                // UpdateAll runs on a background thread so the test can unplug mid-upload.
                // IsBackground keeps a stuck upload from holding the test process open.
                System.Threading.Thread upload = new System.Threading.Thread(form.UpdateAll) { IsBackground = true };
                upload.Start();
                // More than ROW_REPORTS reports means the header and the first row are both
                // logged.
                Assert.True(WaitFor(() => Reports().Count > ROW_REPORTS));
                Unplug();
                Assert.True(WaitFor(() => !upload.IsAlive));
                // Only the header and one row were logged, so the upload stopped at the first
                // unanswered report and sent no firmware.
                Assert.Equal(1 + ROW_REPORTS, Reports().Count);
            }
        }

        [Fact]
        public void UpdateFPGAOnly_SendsOnlyFpga()
        {
            byte[] file;
            using (frmFalconProgrammer form = ShowWithFile(1, 64, out file))
            {
                // Called on the test thread, so the upload has finished when the call returns.
                form.UpdateFPGAOnly();

                List<byte[]> reports = Reports();
                Assert.Equal(1 + ROW_REPORTS, reports.Count);
                AssertFpgaReports(reports, file, 1);
                Assert.Equal("FPGA File Sent", Status(form));
            }
        }

        [Fact]
        public void CtrlP_ShowsHiddenFpgaOnlyButton()
        {
            Plug(0x003D);
            using (frmFalconProgrammer form = new frmFalconProgrammer())
            {
                form.Show();
                Control chooseFile = Find(form, "btnChooseFile");
                Assert.False(Find(form, "btnLoadFPGAonly").Visible);

                // The key press as it reaches the focused button.
                Message keyDown = Message.Create(chooseFile.Handle, 0x0100, (IntPtr)(int)(Keys.Control | Keys.P), IntPtr.Zero);
                // Handing the message to the button's window target delivers it without real
                // keyboard input.
                chooseFile.WindowTarget.OnMessage(ref keyDown);
                Assert.True(Find(form, "btnLoadFPGAonly").Visible);
            }
        }

        [Fact]
        public void SendResetToFactory_ResetsConnectedBoard()
        {
            Plug(0x003F);
            using (frmFalconProgrammer form = new frmFalconProgrammer())
            {
                // The 0x003F board gets one report: the four fixed bytes followed by command 0xFF.
                Assert.Equal(frmFalconProgrammer.WAS_SUCCESSFUL, form.SendResetToFactory());
                Assert.Equal(new byte[] { 0x99, 0xAA, 0x66, 0x55, 0xFF }, Sub(Reports().Single(), 0, 5));

                Unplug();
                // Once unplugged, the reset returns the no-device value instead of success.
                Assert.Equal(NO_DEVICE, form.SendResetToFactory());
            }
        }

        [Fact]
        public void OpenFileAndFillArrays_SplitsAtFpgaSizeAndPadsFirmware()
        {
            byte[] file = WriteFal("split.fal", 3, 1, 70);
            byte[] fpga = null, firmware = null;
            // The FPGA array ends at the size stored in the header. The 70 firmware bytes are
            // zero-padded to 128, the next multiple of 64.
            frmFalconProgrammer.OpenFileAndFillArrays(FalPath("split.fal"), ref fpga, ref firmware);
            Assert.Equal(Sub(file, 0, 16 + frmFalconProgrammer.FLASH_ROW_SIZE), fpga);
            Assert.Equal(Sub(file, fpga.Length, 70).Concat(new byte[58]), firmware);

            file = WriteFal("whole.fal", 3, 1, 64);
            frmFalconProgrammer.OpenFileAndFillArrays(FalPath("whole.fal"), ref fpga, ref firmware);
            // Firmware that is already exactly 64 bytes is not padded.
            Assert.Equal(Sub(file, fpga.Length, 64), firmware);
        }
    }
}
