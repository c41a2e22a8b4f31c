/*
 * Opens a serial port with fixed settings: 38400 baud, even parity, two stop bits and 1 s
 * timeouts. It then offers single-byte and block reads and writes. Read timeouts do not escape:
 * ReadByte reports them in the tuple's first item and ReadBlock returns false. Write timeouts are
 * not caught here. The port is closed in the finalizer.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace sw_uploader
{
    public class SerialPortWrapper
    {
        private SerialPort port_;

        public SerialPortWrapper(string portName)
        {
            this.port_ = new SerialPort(portName);
            this.port_.Encoding = Encoding.UTF8;
            this.port_.BaudRate = 38400;
            this.port_.Parity = Parity.Even;
            this.port_.StopBits = StopBits.Two;
            this.port_.ReadTimeout = 1000;
            this.port_.WriteTimeout = 1000;
            
            this.port_.Open();

            // Drops bytes already waiting, so the first reply read belongs to the first command
            // sent.
            this.port_.DiscardInBuffer();
            this.port_.DiscardOutBuffer();
        }

        public void SendByte(byte data)
        {
            byte[] buffer = new byte[1];
            buffer[0] = data;
            this.port_.Write(buffer, 0, 1);
        }

        public void SendBlock(byte[] buffer, int offset, int count)
        {
            this.port_.Write(buffer, offset, count);
        }

        public Tuple<bool, byte> ReadByte()
        {
            bool OK = true;
            byte val = 0;

            try
            {
                // ReadByte returns an int, and the cast keeps its low byte.
                val = (byte)this.port_.ReadByte();
            }
            catch (System.TimeoutException)
            {
                OK = false;
                val = 0;
            }

            return new Tuple<bool, byte>(OK, val);
        }

        public bool ReadBlock(byte[] buffer, int offset, int count)
        {
            int readed = 0;
	
	        try
	        {
                // Read may return fewer bytes than asked for, so the loop advances offset and
                // shrinks count until the block is full. A timeout partway leaves partial data in
                // the buffer and returns false.
                do
                {
                    readed = this.port_.Read(buffer, offset, count);
                    offset += readed;
                    count -= readed;
                }
                while ((count > 0) && (readed > 0));
	        }
            catch (System.TimeoutException)
	        {
		        return false;
	        }
	
	        return (count == 0);
        }

       ~SerialPortWrapper()
        {
            this.port_.Close();
        }
    }
}
