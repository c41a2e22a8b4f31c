// A stand-in for the board's bootloader, which this machine lacks; it is not the real firmware.
// It speaks the one-byte command protocol that src/CommandHandler.cs sends, reading commands on
// standard input and answering on standard output, over a flash kept in an image file.
// Usage: bootloader <FLASH_IMAGE> [PAGE_SIZE] [FLASH_SIZE] [GARBLED_READ], 128, 32768 and none
// when left out. The read-back numbered GARBLED_READ, counting from 1, arrives with its first
// byte changed, as line noise would leave it.
using System;
using System.IO;
using System.Text;

namespace bootloader
{
    class Program
    {
        private const byte Ok = 79;
        private const byte Fail = 0x15;
        private const string Name = "bootloader stand-in";

        private readonly string imagePath_;
        private readonly uint pageSize_;
        private readonly byte[] flash_;
        private readonly Stream in_ = Console.OpenStandardInput();
        private readonly Stream out_ = Console.OpenStandardOutput();
        private uint address_;
        private readonly int garbledRead_;
        private int reads_;

        private Program(string[] args)
        {
            this.imagePath_ = args[0];
            this.pageSize_ = args.Length > 1 ? uint.Parse(args[1]) : 128;
            this.flash_ = new byte[args.Length > 2 ? uint.Parse(args[2]) : 32768];
            this.garbledRead_ = args.Length > 3 ? int.Parse(args[3]) : 0;
            Array.Fill(this.flash_, (byte)0xFF);

            if (File.Exists(this.imagePath_))
            {
                byte[] image = File.ReadAllBytes(this.imagePath_);
                Array.Copy(image, this.flash_, Math.Min(image.Length, this.flash_.Length));
            }
        }

        public static void Main(string[] args)
        {
            new Program(args).Serve();
        }

        /// <summary>
        /// Answers one command after another until reset or the end of the input.
        /// </summary>
        private void Serve()
        {
            int command;

            while ((command = this.in_.ReadByte()) >= 0)
            {
                switch (command)
                {
                    case 63:
                        this.Send(63);
                        break;
                    case 27:
                        this.Send(Ok);
                        break;
                    case 66:
                        this.Send(0x10);
                        break;
                    case 83:
                        byte[] name = new byte[32];
                        name[0] = (byte)Name.Length;
                        Encoding.ASCII.GetBytes(Name, 0, Name.Length, name, 1);
                        this.Send(name);
                        break;
                    case 80:
                        this.Send(this.BigEndian(this.pageSize_, 2));
                        break;
                    case 70:
                        this.Send(this.BigEndian((uint)this.flash_.Length, 4));
                        break;
                    case 65:
                        this.address_ = this.ReadNumber(this.flash_.Length > 32768 ? 4 : 2);
                        this.Send(Ok);
                        break;
                    case 69:
                        Array.Fill(this.flash_, (byte)0xFF);
                        this.Send(Ok);
                        break;
                    case 87:
                        this.Write();
                        break;
                    case 82:
                        this.Read();
                        break;
                    case 114:
                        File.WriteAllBytes(this.imagePath_, this.flash_);
                        return;
                }
            }
        }

        /// <summary>
        /// A 2-byte length, the data and their additive checksum; stored only when both fit.
        /// </summary>
        private void Write()
        {
            byte[] data = this.ReadExactly((int)this.ReadNumber(2));
            byte checksum = this.ReadExactly(1)[0];
            byte sum = 0;

            foreach (byte b in data)
            {
                sum += b;
            }

            if (sum != checksum || this.address_ + data.Length > this.flash_.Length)
            {
                this.Send(Fail);
                return;
            }

            data.CopyTo(this.flash_, this.address_);
            this.address_ += (uint)data.Length;
            this.Send(Ok);
        }

        /// <summary>
        /// A 2-byte length; sends that many bytes from the address, then their additive checksum.
        /// </summary>
        private void Read()
        {
            int count = (int)this.ReadNumber(2);
            byte[] reply = new byte[count + 1];

            for (int i = 0; i < count; ++i)
            {
                reply[i] = this.flash_[this.address_ + i];
                reply[count] += reply[i];
            }

            if (++this.reads_ == this.garbledRead_)
            {
                reply[0] ^= 1;
            }

            this.address_ += (uint)count;
            this.Send(reply);
        }

        private uint ReadNumber(int size)
        {
            uint value = 0;

            foreach (byte b in this.ReadExactly(size))
            {
                value = (value << 8) | b;
            }

            return value;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            this.in_.ReadExactly(buffer, 0, count);
            return buffer;
        }

        private byte[] BigEndian(uint value, int size)
        {
            byte[] bytes = new byte[size];

            for (int i = size - 1; i >= 0; --i, value >>= 8)
            {
                bytes[i] = (byte)value;
            }

            return bytes;
        }

        private void Send(params byte[] data)
        {
            this.out_.Write(data, 0, data.Length);
            this.out_.Flush();
        }
    }
}
