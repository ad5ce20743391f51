/*
 * A Windows Forms tool that detects one of four USB HID controller models, loads a .fal update
 * file and uploads it over HID. A 500 ms timer polls ConnectToDevice until a model answers and
 * stores its code in _ProductCode. That code gates every upload and picks the product ID each time
 * the device is reopened. Update runs on a worker thread: the file's FPGA part goes out as a
 * header packet plus 2048-byte rows, then its firmware part as a header packet plus 64-byte
 * packets. Each header sender opens the device, and on success leaves it open for the matching
 * data sender, which closes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Falcon16Programmer
{
    public class frmFalconProgrammer : Form
    {
        /// <summary>
        /// INDEX_VERSION_MAJOR through INDEX_CRC2 are offsets into the first 16 bytes of the .fal
        /// file, while INDEX_RESPONSE_* are offsets into the device's reply buffer. WAS_SUCCESSFUL
        /// and the ERROR_* values are the int results the upload methods return.
        /// </summary>
        public const int
            WAS_SUCCESSFUL = 0,
            INDEX_VERSION_MAJOR = 0,
            INDEX_VERSION_MINOR = 1,
            INDEX_PRODUCT_CODE = 2,
            INDEX_RELEASE_MONTH = 3,
            INDEX_RELEASE_DAY = 4,
            INDEX_RELEASE_YEAR = 5,
            INDEX_CRC1 = 6,
            INDEX_CRC2 = 7,
            INDEX_START_OF_FILE = 16,
            INDEX_RESPONSE_PRODUCT_CODE = 4,
            INDEX_RESPONSE_PRODUCT_INFO = 4, // Response to query for product information
            INDEX_RESPONSE_STATUS = 5,
            RESPONSE_STATUS_UPLOAD_BAD_CRC = 0x00, // File upload was unsuccessful
            RESPONSE_STATUS_UPLOAD_SUCCESS = 0x01, // File upload was successful
            COMMAND_QUERY_PRODUCT_INFO = 0x00, // Command to query product information (product code, version)
            COMMAND_UPLOAD_FILE = 0x01, // Command to begin upload of file to microprocessor
            COMMAND_UPLOAD_FIRMWARE_FILE = 0x02, // Command to begin upload of file to microprocessor
            COMMAND_RESET_TO_FACTORY_SETTINGS = 0xFF, // Command to reset Falcon16 to factory system state
            ERROR_FILE_INVALID_VERSION = 250, // Invalid file
            ERROR_FILE_UPLOAD_NO_RESPONSE = 251, // There was no response from the device after file upload
            ERROR_CRC_FILE_UPLOAD = 252, // CRC check on source file was OK, but CRC on file uploaded to microprocessor failed
            ERROR_CRC_SOURCE_FILE = 253, // CRC check on source file failed
            ERROR_INVALID_PRODUCT_CODE = 254,//  Header product code does not match product code read from bootloader
            ERROR_NO_CONNECTION = 255;
        /// <summary>
        /// Bytes per flash row: SendHeaderPacket counts rows with it, and SendFileData sends each
        /// row as 2048 data bytes plus a 64-byte trailer.
        /// </summary>
        public const int FLASH_ROW_SIZE = 2048;

        private const uint VID = 0x04D8;
        private const uint PID_F16V2 = 0x003F; // first production version
        private const uint PID_F16V2_W_64_Gb = 0x003E;
        private const uint PID_F16V2_R = 0x003D;
        private const uint PID_F4V2 = 0x003C;
        /// <summary>
        /// Product codes appear in byte 2 of the file header and in byte 4 of each device reply;
        /// GetPID maps them to the USB product IDs above.
        /// </summary>
        private const byte F16V2_1_00 = 1;
        private const byte F16V2_W_64_Gb = 2;
        private const byte F16V2R_1_00 = 3;
        private const byte F4V2_1_00 = 4;
        /// <summary>
        /// Marks that no device was detected. It equals ERROR_NO_CONNECTION and is also returned as
        /// the int result when the device cannot be opened.
        /// </summary>
        private const byte NO_DEVICE = 0xff;

        private OpenFileDialog ofdOpenFirmware;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel tsslStatus;
        private Button btnUpdate;
        private Label label1;
        private Button btnChooseFile;
        private Label lblFilename;
        /// <summary>
        /// Filled by OpenFileAndFillArrays: fileArray holds the FPGA part including its 16-byte
        /// header, and firmwareFileArray holds the rest, padded with zeros to a multiple of 64
        /// bytes.
        /// </summary>
        private byte[] fileArray;
        private byte[] firmwareFileArray;
        private Panel pnlConnected;
        private Panel pnlNotConnected;
        private Label label3;
        private Label label2;
        private System.Windows.Forms.Timer trmConnect;
        private Button button1;
        private ToolStripProgressBar toolStripProgressBar1;
        private Button btnFactoryReset;
        private Button btnLoadFPGAonly;

        /// <summary>
        /// The designer's component container owns the connection timer, so disposing it also
        /// disposes trmConnect.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
     
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmFalconProgrammer));
            this.ofdOpenFirmware = new System.Windows.Forms.OpenFileDialog();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.tsslStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.btnUpdate = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.btnChooseFile = new System.Windows.Forms.Button();
            this.lblFilename = new System.Windows.Forms.Label();
            this.pnlConnected = new System.Windows.Forms.Panel();
            this.btnLoadFPGAonly = new System.Windows.Forms.Button();
            this.btnFactoryReset = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.pnlNotConnected = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.trmConnect = new System.Windows.Forms.Timer(this.components);
            this.statusStrip1.SuspendLayout();
            this.pnlConnected.SuspendLayout();
            this.pnlNotConnected.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsslStatus,
            this.toolStripProgressBar1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 191);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(438, 22);
            this.statusStrip1.TabIndex = 4;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // tsslStatus
            // 
            this.tsslStatus.AutoSize = false;
            this.tsslStatus.Name = "tsslStatus";
            this.tsslStatus.Size = new System.Drawing.Size(275, 17);
            this.tsslStatus.Text = "Not Connected";
            this.tsslStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size(100, 16);
            this.toolStripProgressBar1.Visible = false;
            // 
            // btnUpdate
            // 
            this.btnUpdate.Enabled = false;
            this.btnUpdate.Location = new System.Drawing.Point(19, 142);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(82, 39);
            this.btnUpdate.TabIndex = 0;
            this.btnUpdate.Text = "Update";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(5, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(71, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Firmware File:";
            // 
            // btnChooseFile
            // 
            this.btnChooseFile.Location = new System.Drawing.Point(353, 32);
            this.btnChooseFile.Name = "btnChooseFile";
            this.btnChooseFile.Size = new System.Drawing.Size(74, 26);
            this.btnChooseFile.TabIndex = 2;
            this.btnChooseFile.Text = "Choose File";
            this.btnChooseFile.UseVisualStyleBackColor = true;
            this.btnChooseFile.Click += new System.EventHandler(this.btnChooseFile_Click);
            // 
            // lblFilename
            // 
            this.lblFilename.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblFilename.Location = new System.Drawing.Point(19, 27);
            this.lblFilename.Name = "lblFilename";
            this.lblFilename.Size = new System.Drawing.Size(317, 79);
            this.lblFilename.TabIndex = 3;
            this.lblFilename.Text = "Please select firmware file";
            // 
            // pnlConnected
            // 
            this.pnlConnected.Controls.Add(this.btnLoadFPGAonly);
            this.pnlConnected.Controls.Add(this.btnFactoryReset);
            this.pnlConnected.Controls.Add(this.button1);
            this.pnlConnected.Controls.Add(this.lblFilename);
            this.pnlConnected.Controls.Add(this.btnChooseFile);
            this.pnlConnected.Controls.Add(this.btnUpdate);
            this.pnlConnected.Controls.Add(this.label1);
            this.pnlConnected.Location = new System.Drawing.Point(3, 4);
            this.pnlConnected.Name = "pnlConnected";
            this.pnlConnected.Size = new System.Drawing.Size(432, 184);
            this.pnlConnected.TabIndex = 5;
            this.pnlConnected.Visible = false;
            // 
            // btnLoadFPGAonly
            // 
            this.btnLoadFPGAonly.Enabled = false;
            this.btnLoadFPGAonly.Location = new System.Drawing.Point(109, 142);
            this.btnLoadFPGAonly.Name = "btnLoadFPGAonly";
            this.btnLoadFPGAonly.Size = new System.Drawing.Size(85, 39);
            this.btnLoadFPGAonly.TabIndex = 7;
            this.btnLoadFPGAonly.Text = "Load FPGA Only";
            this.btnLoadFPGAonly.UseVisualStyleBackColor = true;
            this.btnLoadFPGAonly.Visible = false;
            this.btnLoadFPGAonly.Click += new System.EventHandler(this.btnLoadFPGAonly_Click);
            // 
            // btnFactoryReset
            // 
            this.btnFactoryReset.Location = new System.Drawing.Point(353, 142);
            this.btnFactoryReset.Name = "btnFactoryReset";
            this.btnFactoryReset.Size = new System.Drawing.Size(74, 39);
            this.btnFactoryReset.TabIndex = 5;
            this.btnFactoryReset.Text = "Factory Reset";
            this.btnFactoryReset.UseVisualStyleBackColor = true;
            this.btnFactoryReset.Click += new System.EventHandler(this.btnFactoryReset_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(353, 81);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(65, 40);
            this.button1.TabIndex = 4;
            this.button1.Text = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // pnlNotConnected
            // 
            this.pnlNotConnected.Controls.Add(this.label3);
            this.pnlNotConnected.Controls.Add(this.label2);
            this.pnlNotConnected.Location = new System.Drawing.Point(3, 4);
            this.pnlNotConnected.Name = "pnlNotConnected";
            this.pnlNotConnected.Size = new System.Drawing.Size(432, 140);
            this.pnlNotConnected.TabIndex = 6;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(105, 69);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(206, 20);
            this.label3.TabIndex = 1;
            this.label3.Text = "Please connect to USB port";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(100, 34);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(220, 20);
            this.label2.TabIndex = 0;
            this.label2.Text = "Not Connected to Falcon16v2";
            // 
            // trmConnect
            // 
            this.trmConnect.Interval = 500;
            this.trmConnect.Tick += new System.EventHandler(this.trmConnect_Tick);
            // 
            // frmFalconProgrammer
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(438, 213);
            this.Controls.Add(this.pnlConnected);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.pnlNotConnected);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Name = "frmFalconProgrammer";
            this.Text = "Falcon16v2 v1.02 Firmware Programmer";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.frmFalconProgrammer_KeyDown);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.pnlConnected.ResumeLayout(false);
            this.pnlConnected.PerformLayout();
            this.pnlNotConnected.ResumeLayout(false);
            this.pnlNotConnected.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Code of the detected model, or NO_DEVICE. The upload and reset methods compare it with
        /// the file header and with replies, and pass it to GetPID to reopen the device.
        /// </summary>
        private byte _ProductCode = NO_DEVICE;
        
        public frmFalconProgrammer()
        {
            this.InitializeComponent();
            // Lets the upload worker thread set tsslStatus and the progress bar directly without
            // raising a cross-thread InvalidOperationException.
            CheckForIllegalCrossThreadCalls = false;

            crc.TestCRC();
            // Probes once at start-up; if nothing answers, ChangeConnectionStatus enables the
            // timer to keep polling.
            _ProductCode = ConnectToDevice();
            
            ChangeConnectionStatus(_ProductCode);
        }

        // Returns Product ID given type of controller from bootloader query
        public uint GetPID(byte ProductCode)
        {
            switch(ProductCode)
            {
                case F16V2_1_00:
                    return PID_F16V2;

                case F16V2_W_64_Gb:
                    return PID_F16V2_W_64_Gb;

                case F16V2R_1_00:
                    return PID_F16V2_R;

                case F4V2_1_00:
                    return PID_F4V2;

                // Any other code, including NO_DEVICE, falls back to the F16V2-R product ID.
                default:
                    return PID_F16V2_R;
            }
        }

        /// <summary>
        /// Opens and immediately closes the device, so a probe never leaves a device open for later
        /// calls.
        /// </summary>
        public bool IsDeviceConnected(uint PID)
        {
            bool foundDevice = true;

            if (!AtmelHIDwrapper.FindHIDdevice(VID, PID))
            {
                foundDevice=false;
            }
            AtmelHIDwrapper.CloseDevice();
            return foundDevice;
        }

        /// <summary>
        /// Tries the four product IDs in a fixed order and returns the code of the first one that
        /// opens. For example, with only an F4V2 attached, three probes fail before F4V2_1_00 is
        /// returned.
        /// </summary>
        public byte ConnectToDevice()
        {
            bool connected=false;
            connected = IsDeviceConnected(PID_F16V2);
            if(connected == true)
            {
                return F16V2_1_00;
            }

            connected = IsDeviceConnected(PID_F16V2_R);
            if (connected == true)
            {
                return F16V2R_1_00;
            }
            
            connected = IsDeviceConnected(PID_F16V2_W_64_Gb);
            if (connected == true)
            {
                return F16V2_W_64_Gb;
            }

            connected = IsDeviceConnected(PID_F4V2);
            if (connected == true)
            {
                return F4V2_1_00;
            }

            return NO_DEVICE;
        }

        /// <summary>
        /// A known code shows the connected panel and stops polling. NO_DEVICE shows the
        /// not-connected panel and re-enables the 500 ms timer.
        /// </summary>
        private void ChangeConnectionStatus(byte ProductCode)
        {
            if (ProductCode == NO_DEVICE)
            {
                trmConnect.Enabled = true;
                pnlConnected.Visible = false;
                pnlNotConnected.Visible = true;
            }
            else
            {
                pnlConnected.Visible = true;
                pnlNotConnected.Visible = false;
                trmConnect.Enabled = false;
            }
            switch(ProductCode)
            {
                case F16V2_1_00:
                    tsslStatus.Text = "Connected to F16V2";
                    break;

                case F16V2R_1_00:
                    tsslStatus.Text = "Connected to F16V2-R";
                    break;

                case F16V2_W_64_Gb:
                    tsslStatus.Text = "Connected to F16V2 with 64Gb Flash";
                    break;

                case F4V2_1_00:
                    tsslStatus.Text = "Connected to F4V2";
                    break;

                default:
                    tsslStatus.Text = "Not Connected";
                    break;
            }
            
        }

        /// <summary>
        /// Fires only while no device is known, because a successful probe disables the timer
        /// through ChangeConnectionStatus.
        /// </summary>
        private void trmConnect_Tick(object sender, EventArgs e)
        {
            _ProductCode = ConnectToDevice();

            ChangeConnectionStatus(_ProductCode);
        }

        private void btnChooseFile_Click(object sender, EventArgs e)
        {
            ofdOpenFirmware.Filter = "Controllers File (*.fal)|*.fal";// shows just .fal files
            // Clearing FileName leaves it empty when the dialog is cancelled, since the result of
            // ShowDialog is not checked. An empty name then takes the invalid-file branch below.
            ofdOpenFirmware.FileName = "";
            ofdOpenFirmware.ShowDialog();
            //this is waiting for OK press when comes out of this function

            string fileName = ofdOpenFirmware.FileName;
            if (fileName.Length > 0)
            {

                // Only an existing path enables the upload buttons. The path is kept in
                // lblFilename, which the upload workers later read as the file to open.
                if (System.IO.File.Exists(fileName))
                {
                    tsslStatus.Text = "Press Update";
                    btnUpdate.Enabled = true;
                    btnLoadFPGAonly.Enabled = true;
                    lblFilename.Text = fileName;
                }
                else
                {
                    tsslStatus.Text = "Invalid file";
                    btnUpdate.Enabled = false;
                    btnLoadFPGAonly.Enabled = false;
                    lblFilename.Text = "Please select firmware file";
                }
            }
            else
            {
                tsslStatus.Text = "Invalid file";
                btnUpdate.Enabled = false;
                btnLoadFPGAonly.Enabled = false;
                lblFilename.Text = "Please select firmware file";
            }
        }
        
        public void btnUpdate_Click(object sender, EventArgs e)
        {
            // The panel stays disabled for the whole upload, so a second worker cannot start; the
            // worker re-enables it through BeginInvoke when it ends.
            pnlConnected.Enabled = false;
            Thread task = new Thread(new ThreadStart(this.UpdateAll));
            task.Start();
        }

        private void btnLoadFPGAonly_Click(object sender, EventArgs e)
        {
            pnlConnected.Enabled = false;
            Thread task = new Thread(new ThreadStart(this.UpdateFPGAOnly));
            task.Start();
        }

        public void UpdateAll()
        {
            // Each step runs only when the one before it was successful.
            OpenFileAndFillArrays(lblFilename.Text, ref fileArray, ref firmwareFileArray);
            if (this.UploadFileProc(ref fileArray) == WAS_SUCCESSFUL
                && this.SendFirmwareHeaderPacket(ref firmwareFileArray) == WAS_SUCCESSFUL)
            {
                this.SendFirmwareFileData(ref firmwareFileArray);
            }
            // BeginInvoke posts the re-enable to the UI thread, whatever the steps above returned.
            this.BeginInvoke((MethodInvoker)delegate { pnlConnected.Enabled = true; });
        }

        public void UpdateFPGAOnly()
        {
            OpenFileAndFillArrays(lblFilename.Text, ref fileArray, ref firmwareFileArray);
            // Sends only the FPGA part of the file, and its result is ignored apart from the
            // status text the senders set.
            this.UploadFileProc(ref fileArray);
            this.BeginInvoke((MethodInvoker)delegate { pnlConnected.Enabled = true; });
        }

        public static void OpenFileAndFillArrays(string file, ref byte[] fArray, ref byte[] firmwareFile)
        {
            int offset = 0;
            int numBytesRead=0;
            int remainingBytes = 0;
            int fileLength = 0;
            
            byte[] FileArray;
            // Reads the whole file into memory. The loop below repeats because Read may return
            // fewer bytes than requested, and it advances the offset by what was actually read.
            BinaryReader br = new BinaryReader(File.OpenRead(file));
            fileLength = (int)br.BaseStream.Length;
            FileArray = new byte[fileLength];


            remainingBytes = fileLength;
            while(offset < fileLength)
            { 
                numBytesRead = br.Read(FileArray, offset, remainingBytes);   // pass number of bytes to read, it will read only this many
                remainingBytes -= numBytesRead;  // will be value left to read
                offset += numBytesRead;  // start at this location in buffer to start writing -- will be numBytesRead+ offset of what was read last
            }
            br.Close();

            // Bytes 8 to 11 hold the size of the FPGA part, including its 16-byte header, as a
            // big-endian int. For example, 00 01 08 10 gives 67600, which is 16 header bytes plus
            // 33 rows of 2048.
            int programSize = FileArray[8] << 24 | FileArray[9] << 16 | FileArray[10] << 8 | FileArray[11];

            fArray = new byte[programSize];
            
            int firmwareSize = FileArray.Length - programSize;
            // Rounds the firmware part up to a multiple of 64, so every 64-byte packet copy stays
            // in range. For example, 1000 bytes gives 1000 + (64 - 40) = 1024, and the extra 24
            // bytes stay zero.
            int firmwareSizePadded = firmwareSize % 64 == 0 ? firmwareSize : firmwareSize + (64 - firmwareSize % 64);
            firmwareFile = new byte[firmwareSizePadded];
            Array.Copy(FileArray, 0, fArray, 0, programSize);
            Array.Copy(FileArray, programSize, firmwareFile, 0, firmwareSize);
        }

        // returns any error values of functions that report errors
        public int UploadFileProc(ref byte[] fArray)
        {
            // Splits the FPGA part into its 16-byte header and the row data after it; an array
            // shorter than 16 bytes makes these copies throw.
            byte[] hData = new byte[INDEX_START_OF_FILE];

            Array.Copy(fArray, 0, hData, 0, INDEX_START_OF_FILE);
            byte[] fData = new byte[fArray.Length - INDEX_START_OF_FILE];

            Array.Copy(fArray, INDEX_START_OF_FILE, fData, 0, fData.Length);

            // The header step also checks the product code and opens the device. SendFileData
            // therefore runs only after it succeeded and while the device is still open.
            int rslt = SendHeaderPacket(ref hData, ref fData);
            
         
            if (rslt == WAS_SUCCESSFUL)
            {
                return SendFileData(ref fData);
            }
            else 
            {
                return rslt;
            }
        }



        public int SendHeaderPacket(ref byte[] hData, ref byte[] fData)
        {
            byte[] packet = new byte[64];
            int response = NO_DEVICE;
            //first four bytes are fixed packet signature
            packet[0] = 0x99;
            packet[1] = 0XAA;
            packet[2] = 0x66;
            packet[3] = 0x55;
            packet[4] = COMMAND_UPLOAD_FILE;//its a header packet

            packet[5] = hData[INDEX_VERSION_MAJOR];
            packet[6] = hData[INDEX_VERSION_MINOR];
            byte fileProductCode = hData[INDEX_PRODUCT_CODE];
            // The file must be built for the detected model. A mismatch returns before the device
            // is opened, so nothing is sent.
            if(_ProductCode != fileProductCode)
            {
                MessageBox.Show("Invalid File for this device", "Invalid", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                tsslStatus.Text = "Invalid File for this device";
                return ERROR_INVALID_PRODUCT_CODE;
            }

            packet[7] = hData[INDEX_PRODUCT_CODE];
            packet[8] = hData[INDEX_RELEASE_MONTH];
            packet[9] = hData[INDEX_RELEASE_DAY];
            packet[10] = hData[INDEX_RELEASE_YEAR];

            // 2048 bytes per Flash page, number of pages in file to upload
            UInt16 numFlashPages = (UInt16)(fData.Length / FLASH_ROW_SIZE);

            // The page count is sent big-endian and truncated, so a tail shorter than 2048 bytes
            // is not counted. For example, 67584 bytes gives 33 pages, packet[11] = 0 and
            // packet[12] = 33.
            packet[11] = (byte)(numFlashPages / 256);
            packet[12] = (byte)(numFlashPages % 256);

            // compute crc of data and send it
            UInt16 fileCRC = crc.getMessageCrc(fData, (UInt32)fData.Length, 0);

            // The CRC covers all row data and is sent high byte first in bytes 13 and 14.
            packet[13] = (byte)(fileCRC / 256);
            packet[14] = (byte)(fileCRC % 256);

            for (int i = 15; i < 63; i++)
            {
                packet[i] = 0;

            }

            int cnt = 0;
            byte[] response_packet = new byte[65];

            UInt32 PID  = GetPID(_ProductCode);
            // Opens the device for the whole FPGA upload: a success leaves it open for
            // SendFileData, and any failure below closes it.
            if (!AtmelHIDwrapper.FindHIDdevice(VID, PID))
            {
                return NO_DEVICE; // indicates no device connected
            }
            AtmelHIDwrapper.WriteData(packet);// write data to hid device

            tsslStatus.Text = "Erasing FPGA file ...";
            ShowProgressBar();
            // Waits up to 200 × 100 ms, about 20 s, while the device erases. If no reply arrives,
            // response stays NO_DEVICE and is returned as a failure.
            while (cnt < 200)
            {
            // wait for responses few times and timeout
                if (AtmelHIDwrapper.ReadData(response_packet))
                {
                    // Any reply ends the wait, but it counts as success only when byte 4 echoes
                    // the detected product code.
                    if(_ProductCode == response_packet[INDEX_RESPONSE_PRODUCT_CODE])
                    {
                        response = WAS_SUCCESSFUL;
                    }
                    else
                    {
                        response = ERROR_INVALID_PRODUCT_CODE;
                    }
                    break;
                }
                // The bar shows elapsed wait time; for example, after 50 tries of 100 ms it reads
                // 25.
                toolStripProgressBar1.Value = (int)((cnt/200f)*100f);
                Thread.Sleep(100);// this one is for the erasing time delay
                cnt++;

            }
            HideProgressBar();
            if(response != WAS_SUCCESSFUL)
            {
                
                AtmelHIDwrapper.CloseDevice();
            }
            return response;
        }


        /// <summary>
        /// When called off the UI thread, the change is posted with BeginInvoke. When called on the
        /// UI thread, the delegate is not run and only the repaint calls take effect.
        /// </summary>
        private void ShowProgressBar()
        {
            MethodInvoker del = delegate
            {
                toolStripProgressBar1.Visible = true;
            };
            
            if (this.InvokeRequired)
            {
                this.BeginInvoke(del);
            }
            
           this.Refresh();
           Application.DoEvents();
        }

        public int SendResetToFactory()
        {
            byte[] packet = new byte[64];

            //first four bytes are fixed packet signature
            packet[0] = 0x99;
            packet[1] = 0XAA;
            packet[2] = 0x66;
            packet[3] = 0x55;
            packet[4] = COMMAND_RESET_TO_FACTORY_SETTINGS;

            // Waits up to 5 tries 200 ms apart, about 1 s, and closes the device on every path
            // after opening it. Only a reply whose byte 4 matches the detected code counts as
            // success.
            int cnt = 0;
            byte[] response_packet = new byte[65];
            
            UInt32 PID = GetPID(_ProductCode);
            if (!AtmelHIDwrapper.FindHIDdevice(VID, PID))
            {
                return NO_DEVICE; // indicates no device connected
            }
            AtmelHIDwrapper.WriteData(packet);// write data to hid device
            while (cnt < 5)
            {
                // wait for responses few times and timeout
                if (AtmelHIDwrapper.ReadData(response_packet))
                {
                    AtmelHIDwrapper.CloseDevice();
                    if (_ProductCode == response_packet[INDEX_RESPONSE_PRODUCT_CODE])
                    {
                        return WAS_SUCCESSFUL;
                    }
                    else
                    {
                        return ERROR_INVALID_PRODUCT_CODE;
                    }
                }
                Thread.Sleep(200);
                cnt++;

            }

            AtmelHIDwrapper.CloseDevice();
            return NO_DEVICE;
        }


        public int SendFirmwareHeaderPacket(ref byte[] fData)
        {
            byte[] packet = new byte[64];

            //first four bytes are fixed packet signature
            packet[0] = 0x99;
            packet[1] = 0XAA;
            packet[2] = 0x66;
            packet[3] = 0x55;
            packet[4] = COMMAND_UPLOAD_FIRMWARE_FILE;//its a header packet

            // Rounds the length up to a multiple of 64. firmwareFileArray is already padded, so
            // for example 1024 passes unchanged and is sent big-endian as 00 00 04 00.
            uint firmwareSize = (uint)((fData.Length % 64 == 0) ? fData.Length : ((fData.Length/64)+1)*64);
            packet[5] = (byte)((firmwareSize >> 24) & 0xff);
            packet[6] = (byte)((firmwareSize >> 16) & 0xff);
            packet[7] = (byte)((firmwareSize >> 8) & 0xff);
            packet[8] = (byte)(firmwareSize & 0xff);

            for (int i = 9; i < 63; i++)
            {
                packet[i] = 0;

            }

            int cnt = 0;
            byte[] response_packet = new byte[65];

            UInt32 PID = GetPID(_ProductCode);
            // Reopens the device after SendFileData closed it; on success it stays open for
            // SendFirmwareFileData, which closes it.
            if (!AtmelHIDwrapper.FindHIDdevice(VID, PID))
            {
                return NO_DEVICE; // indicates no device connected
            }
            AtmelHIDwrapper.WriteData(packet);// write data to hid device
            // Polls up to 100 times 1 s apart, about 100 s, before returning NO_DEVICE.
            while (cnt < 100)
            {
                // wait for responses few times and timeout
                if (AtmelHIDwrapper.ReadData(response_packet))
                {
                    if (_ProductCode == response_packet[INDEX_RESPONSE_PRODUCT_CODE])
                    {
                        return WAS_SUCCESSFUL;
                    }
                    else
                    {
                        return ERROR_INVALID_PRODUCT_CODE;
                    }
                }
                Thread.Sleep(1000);// this one is for the erasing time delay
                cnt++;

            }
            return NO_DEVICE;
        }


        // returns error that was found, or none
        private int SendFileData(ref byte[] fData)
        {
           byte[] response_packet = new byte[65];
           UInt16 rowPointer = 0;
           byte cnt1 = 0;
           // The row count truncates the same way as the page count in the header. With zero rows
           // the loop is skipped, the device is closed and success is reported.
           UInt16 numRows = (UInt16)(fData.Length / FLASH_ROW_SIZE);
           byte[] writeBuffer = new byte[64];
           // One row plus its 64-byte trailer is 2112 bytes, sent as 33 packets of 64. The trailer
           // bytes after the CRC are cleared once here and never written, so they stay zero for
           // every row.
           byte[] rowBuffer = new byte[FLASH_ROW_SIZE + 64];
            UInt16 rowCrc = 0;


            Array.Clear(rowBuffer, 0, 2112);
            tsslStatus.Text = "Sending FPGA File...";
            ShowProgressBar();
        
            // a row is 2048 bytes, and last 64 bytes is the index of which packet it is plus a 0 filled end except for last row, which includes crc bytes such that the last read != 64 bytes indicating all data received
            // data packet will be index value and crc value followed by filler for 64 bytes, since uploaded in 64 bytes blocks
            for(rowPointer = 0; rowPointer < numRows; rowPointer++)
            {
                Array.Copy(fData, rowPointer * (FLASH_ROW_SIZE), rowBuffer, 0, FLASH_ROW_SIZE);
                // The trailer carries the row index big-endian (row 5 gives 0x00 0x05). A CRC
                // follows, computed over the 2048 data bytes plus those two index bytes.
                rowBuffer[FLASH_ROW_SIZE + 0] = (byte)(rowPointer / 256);  // upper byte in packet
                rowBuffer[FLASH_ROW_SIZE + 1] = (byte)(rowPointer % 256);
                rowCrc = crc.getMessageCrc(rowBuffer, FLASH_ROW_SIZE + 2, 0);
                rowBuffer[FLASH_ROW_SIZE + 2] = (byte)(rowCrc / 256);
                rowBuffer[FLASH_ROW_SIZE + 3] = (byte)(rowCrc % 256);
                
                for (cnt1 = 0; cnt1 < 33; cnt1++) // len is multiple of 64 bytes, send in those chunks
                {
                    Array.Copy(rowBuffer, cnt1 * 64, writeBuffer, 0, 64);

                    AtmelHIDwrapper.WriteData(writeBuffer);

                    // The first production model is only paced by a fixed delay. The other models
                    // send an acknowledgement for every packet, and this loop waits up to 1 s for it
                    // before the upload is given up.
                    if (_ProductCode == F16V2_1_00)
                    {
                        Thread.Sleep(10);
                    }
                    else
                    {
                        // TickCount is compared by subtraction, so the deadline still works when
                        // the counter wraps past int.MaxValue.
                        int ackDeadline = Environment.TickCount + 1000;
                        while (true)
                        {
                            if (AtmelHIDwrapper.ReadData(response_packet))
                            {
                                break;
                            }
                            if (Environment.TickCount - ackDeadline > 0)
                            {
                                // A missing acknowledgement aborts the whole upload and closes the
                                // device, and UpdateAll then skips the firmware steps.
                                AtmelHIDwrapper.CloseDevice();
                                HideProgressBar();
                                return ERROR_FILE_UPLOAD_NO_RESPONSE;
                            }
                        }
                    }
                }
                // Progress is taken before the row counter advances, so the last of 33 rows shows
                // 32/33, about 96.
                toolStripProgressBar1.Value = (int)(((float)rowPointer / (float)numRows) * 100);
                Thread.Sleep(100);// this one is for flash delay for writing
                Application.DoEvents();
          }

            // Closes the device after the last row; SendFirmwareHeaderPacket reopens it for the
            // firmware part.
            AtmelHIDwrapper.CloseDevice();
            tsslStatus.Text = "FPGA File Sent";
            HideProgressBar();
            Thread.Sleep(1000);
            Application.DoEvents();
        
            return (WAS_SUCCESSFUL);
        }

        /// <summary>
        /// Mirrors ShowProgressBar: the hide is posted through BeginInvoke only when called off the
        /// UI thread.
        /// </summary>
        private void HideProgressBar()
        {
            
            MethodInvoker del = delegate
            {
                toolStripProgressBar1.Visible = false;
            };

            if (this.InvokeRequired)
            {
                this.BeginInvoke(del);
            }

           Application.DoEvents();
           
        }

        // returns error that was found, or none
        private int SendFirmwareFileData(ref byte[] fData)
        {
            UInt32 fileIndex = 0;
            // The packet count is the length divided by 64, rounded up. The padding makes this
            // exact, so for example 1024 bytes gives 16 packets.
            UInt32 numfilePackets = (UInt32)((fData.Length % 64 == 0) ? fData.Length / 64: (fData.Length / 64 + 1));

            byte[] filePacketBuffer = new byte[64];


            tsslStatus.Text = "Sending Firmware File...";
            ShowProgressBar();

            for (fileIndex = 0; fileIndex < numfilePackets; fileIndex++)
            {
                Array.Copy(fData, fileIndex*64, filePacketBuffer, 0, 64);
                // Unlike the FPGA rows, firmware packets get no acknowledgement and are paced only
                // by the 5 ms delay. This method returns WAS_SUCCESSFUL in every case.
                AtmelHIDwrapper.WriteData(filePacketBuffer);

                toolStripProgressBar1.Value = (int)(((float)fileIndex / (float)numfilePackets) * 100);
                Thread.Sleep(5);// this one is for flash delay for writing
                Application.DoEvents();
            }
            tsslStatus.Text = "Firmware File Sent. Power down device for 10 seconds";
            Application.DoEvents();
            HideProgressBar();
            Thread.Sleep(1000);
            Application.DoEvents();
            AtmelHIDwrapper.CloseDevice();
            return (WAS_SUCCESSFUL);
        }

        private void button1_Click(object sender, EventArgs e)
        {
        }

        private void btnFactoryReset_Click(object sender, EventArgs e)
        {
            // The reset packet is sent only after two Yes/No prompts, each defaulting to No, are
            // both answered Yes. A failed reset leaves the status text unchanged.
            DialogResult answer = MessageBox.Show("Reset controller to factory settings?", "Factory Reset", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
            if (answer == DialogResult.Yes)
            {
                answer = MessageBox.Show("Confirm Reset of controller?", "Confirm Reset", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
                if(answer == DialogResult.Yes)
                {
                    int response = SendResetToFactory();
                    if (response == WAS_SUCCESSFUL)
                    {
                        tsslStatus.Text = "Reset successful";
                    }
                }
            }
        }

        private void frmFalconProgrammer_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+P reveals the hidden Load FPGA Only button. KeyPreview lets the form see the
            // key before the focused control does.
            if (e.Control && e.KeyCode == Keys.P)
            {
                btnLoadFPGAonly.Visible = true;
            }
        }
    }
}
