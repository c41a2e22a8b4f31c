/*
 * Drives a bootloader on a serial device through one-byte commands. DetectDevice handshakes and
 * reads the device's parameters, SetAddress moves the device's address, EraseChip clears the
 * flash, WritePage and VerifyPage move one page at a time, and ResetDevice ends the session. All
 * commands share the single SerialPortWrapper opened in the constructor, and most treat reply byte
 * 79 as success. DetectDevice must run and succeed first, because SetAddress reads FlashSize from
 * the stored DeviceData, which is null until detection passes. Replies are read after fixed
 * sleeps, so the device must answer within them or within the port's read timeout.
 */
using System;
using System.Text;

namespace sw_uploader
{
    public class CommandHandler
    {
        /// <summary>
        /// Null until DetectDevice succeeds. It is set back to null when a later detection fails
        /// its checks.
        /// </summary>
        private DeviceData deviceData_;
        private SerialPortWrapper portWrapper_;

        /// <summary>
        /// Creating the wrapper opens the port at once, so the port is held from construction on.
        /// </summary>
        public CommandHandler(string portName)
        {
            portWrapper_ = new SerialPortWrapper(portName);
        }

        /// <summary>
        /// Returns null before DetectDevice is called or after it has failed.
        /// </summary>
        public DeviceData GetDeviceData()
        {
            return deviceData_;
        }

        /// <summary>
        /// Fails either when the handshake gets no valid answer or when the parameters read
        /// afterwards fail IsDeviceDataCorrect.
        /// </summary>
        public bool DetectDevice()
        {
            if (!InitializeConnection())
            {
                return false;
            }

            this.deviceData_ = ReadDeviceData();

            return this.deviceData_ != null;
        }

        public bool EraseChip()
        {
            Tuple<bool, byte> reply;

            this.portWrapper_.SendByte(69);

            // Waits for any reply byte, sleeping 100 ms before each read, with no count limit.
            // Each empty read can also block for the port's read timeout.
            do
            {
                System.Threading.Thread.Sleep(100);
                reply = this.portWrapper_.ReadByte();
            }
            while (reply.Item1 == false);

            // Any byte other than 79 is a failed erase.
            if (reply.Item2 == 79)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void ResetDevice()
        {
            // Sends the command without reading any reply.
            this.portWrapper_.SendByte(114);
        }

        public bool SetAddress(uint address)
        {
            Tuple<bool, byte> reply;

            // Needs deviceData_ set. An address equal to FlashSize still passes: with FlashSize
            // 32768, address 32768 is sent and 32769 is refused.
            if (address > this.deviceData_.FlashSize)
            {
                return false;
            }

            this.portWrapper_.SendByte(65);

            // The address width follows the flash size, high byte first. With FlashSize 65536,
            // address 0x1200 goes out as 00 00 12 00; with FlashSize 32768 it goes out as 12 00.
            if (this.deviceData_.FlashSize > 32768)
            {
                SetAddress32(address);
            }
            else
            {
                SetAddress16(address);
            }

            System.Threading.Thread.Sleep(100);

            reply = this.portWrapper_.ReadByte();

            if (reply.Item1 == true && reply.Item2 == 79)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private void SetAddress16(uint address)
        {
            // The byte casts keep only the low 16 bits. SetAddress uses this path only when the
            // address is at most FlashSize, which is at most 32768, so it fits.
            this.portWrapper_.SendByte((byte)(address >> 8));
            this.portWrapper_.SendByte((byte)(address & 0xFF));
        }

        private void SetAddress32(uint address)
        {
            this.portWrapper_.SendByte((byte)(address >> 24));
            this.portWrapper_.SendByte((byte)((address >> 16) & 0xFF));
            this.portWrapper_.SendByte((byte)((address >> 8) & 0xFF));
            this.portWrapper_.SendByte((byte)(address & 0xFF));
        }

        /// <summary>
        /// Two-stage handshake. Command 63 is sent until 63 is echoed back, then command 27 must be
        /// answered with 79.
        /// </summary>
        private bool InitializeConnection()
        {
            int retryCount = 0;
            Tuple<bool, byte> reply;
            bool connected = false;
            // Runs at most five times. retryCount counts 1 through 5, and the loop stops at 5
            // unless an echo breaks out earlier.
            do
            {
                this.portWrapper_.SendByte(63);

                System.Threading.Thread.Sleep(100);

                reply = this.portWrapper_.ReadByte();

                if (reply.Item1 == true && reply.Item2 == 63)
                {
                    connected = true;
                    break;
                }
            }
            while (++retryCount < 5);

            if (connected == true)
            {
                // The second stage runs only after an echo. Five missed echoes skip it and return
                // false.
                this.portWrapper_.SendByte(27);
                System.Threading.Thread.Sleep(100);
                reply = this.portWrapper_.ReadByte();

                if (reply.Item1 == true && reply.Item2 == 79)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Queries the parameters one command at a time in a fixed order. Each reply is read before
        /// the next command is sent, since all replies arrive on the same port.
        /// </summary>
        private DeviceData ReadDeviceData()
        {
            DeviceData thisData = new DeviceData();

            thisData.BootloaderVersion = GetBootloaderVersion();
            thisData.DeviceName = GetDeviceName();
            thisData.PageSize = GetPageSize();
            thisData.FlashSize = GetFlashSize();

            // DeviceName is not checked, so a name of "UNKNOWN" still passes.
            if (IsDeviceDataCorrect(thisData))
            {
                return thisData;
            }

            return null;
        }

        private bool IsDeviceDataCorrect(DeviceData deviceData)
        {
            // Only 0x10 is accepted, which BootloaderVersionToString prints as "1.0".
            if (deviceData.BootloaderVersion != 0x10)
            {
                Printer.Error("Incorrect bootloader version!");
                return false;
            }

            // GetFlashSize and GetPageSize return 0 both on read failure and on an invalid value,
            // so this one test covers both cases.
            if(deviceData.FlashSize == 0)
            {
                Printer.Error("Incorrect flash size!");
                return false;
            }

            if(deviceData.PageSize == 0)
            {
                Printer.Error("Incorrect flash page size!");
                return false;
            }

            return true;
        }

        private byte GetBootloaderVersion()
        {
            Tuple<bool, byte> reply;
            this.portWrapper_.SendByte(66);
            
            // A missed reply gives 0, which the version check then rejects.
            System.Threading.Thread.Sleep(10);
            
            reply = this.portWrapper_.ReadByte();

            if (reply.Item1 == true)
            {
                return reply.Item2;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// The reply is a length byte followed by the name. The length must be 1 to 31, and bytes 1
        /// to length must fall between 32 and 122. Otherwise the name is "UNKNOWN".
        /// </summary>
        private string GetDeviceName()
        {
            byte[] buffer = new byte[32];
            bool readed;
            bool nameValid = true;

            this.portWrapper_.SendByte(83);

            System.Threading.Thread.Sleep(200);
            // Always asks for the full 32 bytes, whatever the name length. If fewer arrive before
            // the read timeout, ReadBlock fails, length becomes 0 and the name is "UNKNOWN".
            readed = this.portWrapper_.ReadBlock(buffer, 0, 32);

            byte length = readed == true ? buffer[0] : (byte)0;
            if (length < 32 && length > 0)
            {
                for(int i = 1; i <= length; ++i)
                {
                    if (buffer[i] < 32 || buffer[i] > 122)
                    {
                        nameValid = false;
                        break;
                    }
                }
            }
            else
            {
                nameValid = false;
            }

            if (nameValid == true && length > 0)
            {
                byte[] stringData = new byte[length];
                // Skips the length byte at buffer[0]. Bytes 32 to 122 are single-byte characters
                // in UTF-8, so length bytes give length characters.
                for (int i = 0; i < length; ++i)
                {
                    stringData[i] = buffer[i + 1];
                }
                return Encoding.UTF8.GetString(stringData, 0, stringData.Length);
            }
            else
            {
                return "UNKNOWN";
            }
        }

        private uint GetPageSize()
        {
            byte[] buffer = new byte[2];
            uint pageSize = 0;


            // No sleep here; the wait comes from ReadBlock's read timeout.
            this.portWrapper_.SendByte(80);

            if (!this.portWrapper_.ReadBlock(buffer, 0, 2))
            {
                return 0;
            }

            // Big-endian. 0x01 0x00 gives 256, and 0x00 0x80 gives 128, which passes. 0x00 0x60
            // gives 96, which fails as not a power of two.
            pageSize = ((uint)buffer[0]) << 8;
            pageSize |= buffer[1];

            if (pageSize < 16 || pageSize > 2048 || !Utils.IsPowerOf2(pageSize))
            {
                return 0;
            }

            return pageSize;
        }

        private uint GetFlashSize()
        {
            byte[] buffer = new byte[4];
            uint flashSize = 0;

            this.portWrapper_.SendByte(70);

            if (!this.portWrapper_.ReadBlock(buffer, 0, 4))
            {
                return 0;
            }

            // Big-endian, so 00 01 00 00 gives 65536. IsPowerOf2 returns true for 0, so a zero
            // size passes here and is rejected later by IsDeviceDataCorrect.
            flashSize = ((uint)buffer[0]) << 24;
            flashSize |= ((uint)buffer[1]) << 16;
            flashSize |= ((uint)buffer[2]) << 8;
            flashSize |= buffer[3];

            if (!Utils.IsPowerOf2(flashSize))
            {
                return 0;
            }
            return flashSize;
        }

        /// <summary>
        /// Frame: command 87, a two-byte big-endian length, the data, then the additive checksum of
        /// that data. For example, 256 bytes give length bytes 0x01 0x00. No address is sent; the
        /// data goes to wherever SetAddress last placed the device.
        /// </summary>
        public bool WritePage(byte[] buffer, uint offset, uint bytesToWrite)
        {
            Tuple<bool, byte> reply;
            byte checksum;

            this.portWrapper_.SendByte(87);

            this.portWrapper_.SendByte((byte)(bytesToWrite >> 8));
            this.portWrapper_.SendByte((byte)(bytesToWrite & 0xFF));

            this.portWrapper_.SendBlock(buffer, (int)offset, (int)bytesToWrite);
            checksum = Utils.ComputeChecksum(buffer, (int)offset, (int)bytesToWrite);
            this.portWrapper_.SendByte(checksum);

            // Waits for a reply the same way EraseChip does. Any byte but 79 fails the write.
            do
            {
                System.Threading.Thread.Sleep(100);
                reply = this.portWrapper_.ReadByte();
            }
            while (reply.Item1 == false);

            if (reply.Item2 == 79)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Reads the page back and compares it byte for byte with the image. After the data the
        /// device sends a checksum of what it sent, and that must match too. A mismatch still waits
        /// for the checksum byte, so that it doesn't stay in the input buffer.
        /// </summary>
        public bool VerifyPage(byte[] buffer, uint offset, uint bytesToVerify)
        {
            Tuple<bool, byte> reply;
            // Sized to the requested count, so the device must send exactly that many data bytes
            // before its checksum.
            byte[] verifyBuffer = new byte[bytesToVerify];
            byte checksum;
            bool dataMatches = true;
            
            this.portWrapper_.SendByte(82);

            // Same 16-bit length framing as WritePage.
            this.portWrapper_.SendByte((byte)(bytesToVerify >> 8));
            this.portWrapper_.SendByte((byte)(bytesToVerify & 0xFF));
            
            System.Threading.Thread.Sleep(10);
            
            if (!this.portWrapper_.ReadBlock(verifyBuffer, 0, (int)bytesToVerify))
            {
                return false;
            }
            
            for (int i = 0; i < bytesToVerify; ++i)
            {
                if (buffer[offset + i] != verifyBuffer[i])
                {
                    dataMatches = false;
                    break;
                }
            }

            do
            {
                System.Threading.Thread.Sleep(10);
                reply = this.portWrapper_.ReadByte();
            }
            while (reply.Item1 == false);

            // Computed over the bytes received, not over the image. The checksum checks the
            // transfer, while the loop above checks the content.
            checksum = Utils.ComputeChecksum(verifyBuffer, 0, (int)bytesToVerify);

            if (!dataMatches || checksum != reply.Item2)
            {
                return false;
            }

            return true;
        }
    }
}
