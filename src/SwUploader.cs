/*
 * Runs the upload from start to finish: it checks arguments, detects the device, loads the file,
 * sets the address to 0, erases unless asked to preserve, writes page by page, sets address 0
 * again, reads each page back to verify it, and resets the device. Any failing step prints an
 * error and returns from Run, so the device is not reset. Argument state is filled before the port
 * is opened, and the CommandHandler made in PerformDeviceDetect serves every later step. Both page
 * loops split the file the same way and retry a failing page up to three times after rewinding the
 * address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.IO;

namespace sw_uploader
{
    public class SwUploader
    {
        private const int ArgsIndexCommPortName = 0;
        private const int ArgsIndexFileName = 1;
        private const int ArgsIndexInteractive = 2;

        /// <summary>
        /// Separate from CommandLineParser's status. Every parser error is folded into
        /// UnknownOption here.
        /// </summary>
        enum ECommandLineParserStatus : short
        {
            InvalidArgumentsCount,
            InvalidCommPortName,
            InvalidFileName,
            UnknownOption,
            NoError
        };

        private string[] runArguments_;
        private string fileName_;
        private string commPortName_;
        /// <summary>
        /// Overwritten by CheckCommandLineArguments: true unless "-n" is given.
        /// </summary>
        private bool isInteractive_ = false;

        /// <summary>
        /// Set by "-p". When true, the erase step is skipped.
        /// </summary>
        private bool preserveFlash_;

        private CommandHandler cmdHandler_;
        private FileHandler fileHandler_;

        public SwUploader(string[] args)
        {
            this.runArguments_ = args;
        }

        public void Run()
        {
            if(!Init())
            {
                return;
            }

            if (!PerformDeviceDetect())
            {
                Printer.Error("Couldn't detect device");
                return;
            }

            PrintDetectedDeviceInfo();

            Printer.Step("Checking file to flash");
            // The file is read only after detection succeeds.
            this.fileHandler_ = new FileHandler(fileName_);

            if (fileHandler_.GetFileSize() == 0)
            {
                Printer.Error("File to flash is corrupted: " + fileName_);
                return;
            }

            Printer.Info("File to flash: " + fileName_);
            Printer.Info("File size: " + fileHandler_.GetFileSize());

            // The address is set to 0 whether or not the erase runs. The write loop depends on
            // this, since WritePage sends no address.
            Printer.Step("Erasing chip memory");
            //Set address to zero
            if (!this.cmdHandler_.SetAddress(0))
            {
                Printer.Error("Invalid response");
                return;
            }

            if (!preserveFlash_)
            {
                if (this.cmdHandler_.EraseChip())
                {
                    Printer.Info("Chip memory erased!");
                }
                else
                {
                    Printer.Error("Chip memory couldn't be erased");
                    return;
                }
            }
            else
            {
                Printer.Info("Ommiting erasing flash, preserving contents.");
            }

            Printer.Step("Writing to flash");
            if (!PerformFlashWrite())
            {
                Printer.Error("Writing to flash failed");
                return;
            }

            Printer.Step("Verifying flash");
            // Verification rewinds to 0 and reads the pages back in the same order they were
            // written.
            if (!this.cmdHandler_.SetAddress(0))
            {
                Printer.Error("Invalid response");
                return;
            }

            if (!PerformFlashVerify())
            {
                Printer.Error("Flash verification failed");
                return;
            }

            Printer.Step("Resetting device");
            // Reached only after verification passes.
            this.cmdHandler_.ResetDevice();
            Printer.Info("FINISHED!");

            if (isInteractive_)
            {
                Console.WriteLine("\nPress any key to continue . . .");
                Console.ReadKey(true);
            }
        }

        /// <summary>
        /// Port and file names are copied only after every check passes. Printer's mode is set
        /// last, so errors reported from inside CheckCommandLineArguments never wait for a key.
        /// </summary>
        private bool Init()
        {
            ECommandLineParserStatus status;
            bool ret = false;

            status = CheckCommandLineArguments();
            switch (status)
            {
                case ECommandLineParserStatus.InvalidArgumentsCount:
                case ECommandLineParserStatus.UnknownOption:
                    Printer.PrintHelp();
                    return false;
                case ECommandLineParserStatus.InvalidCommPortName:
                    Printer.Error("Invalid Com port given");
                    return false;
                case ECommandLineParserStatus.InvalidFileName:
                    Printer.Error("File to flash doesn't exist");
                    return false;
                case ECommandLineParserStatus.NoError:
                    ret = true;
                    break;
                default:
                    return false;
            }

            if (!ret)
            {
                return false;
            }

            this.fileName_ = runArguments_[ArgsIndexFileName];
            this.commPortName_ = runArguments_[ArgsIndexCommPortName];
            Printer.SetInteractive(this.isInteractive_);
            return true;
        }

        private bool PerformDeviceDetect()
        {
            // The "found!" messages rest on Init's checks of the port list and of file existence.
            Printer.Step("Initializing");
            Printer.Info("Comm port: " + this.commPortName_ + " found!");

            Printer.Info("File: " + this.fileName_ + " found!");

            Printer.Step("Detecting device");
            // Creating the handler opens the serial port.
            this.cmdHandler_ = new CommandHandler(this.commPortName_);

            return cmdHandler_.DetectDevice();
        }

        private bool PerformFlashWrite()
        {
            uint fileSize = this.fileHandler_.GetFileSize();
            // One extra slot is counted for a partial last page. With fileSize 1000 and PageSize
            // 256, pages is 4 and spare is 232: three 256-byte pages go at 0, 256 and 512, then
            // 232 bytes at 768. With 1024, pages is 5 and spare is 0, so the last pass breaks
            // after four full pages. With 100, the single pass writes 100 bytes at 0.
            uint pagesToWrite = (fileSize / cmdHandler_.GetDeviceData().PageSize) + 1;
            uint spareBytes = fileSize % cmdHandler_.GetDeviceData().PageSize;
            bool writeOk = false;
            int retryCounter = 0;

            for (int i = 0; i < pagesToWrite; ++i)
            {
                if (i == (pagesToWrite - 1))
                {
                    if (spareBytes == 0)
                    {
                        break;
                    }

                    Printer.StatusLine("Writing spare page bytes");
                    writeOk = cmdHandler_.WritePage(fileHandler_.GetDataBuffer(), (pagesToWrite - 1) * cmdHandler_.GetDeviceData().PageSize, spareBytes);
                }
                else
                {
                    Printer.StatusLine("Writing page " + (i + 1) + "/" + pagesToWrite);
                    writeOk = cmdHandler_.WritePage(fileHandler_.GetDataBuffer(), (uint)(i * cmdHandler_.GetDeviceData().PageSize), cmdHandler_.GetDeviceData().PageSize);
                }

                if (writeOk)
                {
                    retryCounter = 0;
                }
                else
                {
                    ++retryCounter;
                    // Ends the status line before printing the retry message.
                    Console.WriteLine();
                    Printer.Info("Error writing page, retrying...");

                    // Rewinds to the start of the failed page. For the spare page, i * PageSize
                    // equals the offset used for its write.
                    cmdHandler_.SetAddress((uint)(i * cmdHandler_.GetDeviceData().PageSize));

                    // The counter reaches 4 on the fourth failure in a row of one page, so a page
                    // gets three retries before the write is abandoned.
                    if (retryCounter > 3)
                    {
                        return false;
                    }

                    // Undoes the loop's ++i so the same page is tried again. A success resets the
                    // counter, so the limit applies to each page on its own.
                    --i;
                }
            }
            Printer.StatusLine("Write to flash OK");
            Console.WriteLine();
            return true;
        }

        private bool PerformFlashVerify()
        {
            uint fileSize = this.fileHandler_.GetFileSize();
            // The same page split as PerformFlashWrite, so verification reads exactly the offsets
            // and lengths that were written.
            uint pagesToVerify = (fileSize / cmdHandler_.GetDeviceData().PageSize) + 1;
            uint spareBytes = fileSize % cmdHandler_.GetDeviceData().PageSize;
            bool verifyOk = false;
            int retryCounter = 0;

            for (int i = 0; i < pagesToVerify; ++i)
            {
                if (i == (pagesToVerify - 1))
                {
                    if (spareBytes == 0)
                    {
                        break;
                    }

                    Printer.StatusLine("Verifying spare page bytes");
                    verifyOk = cmdHandler_.VerifyPage(fileHandler_.GetDataBuffer(), (pagesToVerify - 1) * cmdHandler_.GetDeviceData().PageSize, spareBytes);
                }
                else
                {
                    Printer.StatusLine("Verifying page " + (i + 1) + "/" + pagesToVerify);
                    verifyOk = cmdHandler_.VerifyPage(fileHandler_.GetDataBuffer(), (uint)(i * cmdHandler_.GetDeviceData().PageSize), cmdHandler_.GetDeviceData().PageSize);
                }

                if (verifyOk)
                {
                    retryCounter = 0;
                }
                else
                {
                    ++retryCounter;
                    Console.WriteLine();
                    Printer.Info("Page " + (i + 1) + " verification failed, retrying...");

                    // Rewinds the address to the start of the page, as the write path does.
                    cmdHandler_.SetAddress((uint)(i * cmdHandler_.GetDeviceData().PageSize));

                    if (retryCounter > 3)
                    {
                        return false;
                    }

                    // Repeats the same page. Three retries are allowed, as in the write loop.
                    --i;
                }
            }
            Printer.StatusLine("Flash verified OK");
            Console.WriteLine();
            return true;
        }

        private void PrintDetectedDeviceInfo()
        {
            Printer.Info("Device Found!");
            // Printed as the high nibble, a dot, then the low nibble.
            Printer.Info("Bootloader software: " + Utils.BootloaderVersionToString(this.cmdHandler_.GetDeviceData().BootloaderVersion));
            Printer.Info("Device name: " + this.cmdHandler_.GetDeviceData().DeviceName);
            Printer.Info("Flash page size: " + this.cmdHandler_.GetDeviceData().PageSize);
            Printer.Info("Flash size: " + this.cmdHandler_.GetDeviceData().FlashSize);
        }

        private ECommandLineParserStatus CheckCommandLineArguments()
        {
            // Port and file come first, followed by up to two options.
            if (this.runArguments_.Length < 2 || this.runArguments_.Length > 4)
            {
                return ECommandLineParserStatus.InvalidArgumentsCount;
            }

            string port = this.runArguments_[ArgsIndexCommPortName];
            string file = this.runArguments_[ArgsIndexFileName];

            string[] opts;

            CommandLineParser parser;

            CommandLineParser.ECommandLineParseStatus stat = CommandLineParser.ECommandLineParseStatus.NoError;

            // Everything from index 2 on goes to the parser; the port and file arguments are never
            // parsed as options.
            if (this.runArguments_.Length > ArgsIndexInteractive)
            {
                opts = new string[this.runArguments_.Length - ArgsIndexInteractive];

                for (int i = ArgsIndexInteractive; i < this.runArguments_.Length; ++i)
                {
                    opts[i - ArgsIndexInteractive] = this.runArguments_[i];
                }
            }
            else
            {
                opts = new string[0];
            }

            Dictionary<char, string> OptMap = new Dictionary<char,string>();
                    
            OptMap.Add('n', "non-interactive");
            OptMap.Add('p', "preserve-flash");

            parser = new CommandLineParser(opts, 0, 2, OptMap);

            stat = parser.Parse();

            // Any parser error, including a bad format, becomes UnknownOption, which prints the
            // help text.
            if (stat != CommandLineParser.ECommandLineParseStatus.NoError)
            {
                return ECommandLineParserStatus.UnknownOption;
            }

            // Options are checked before the port, and the port before the file, so the first
            // failure decides the message.
            if (!ValidateCommPort(port))
            {
                return ECommandLineParserStatus.InvalidCommPortName;
            }

            if(!ValidateFile(file))
            {
                return ECommandLineParserStatus.InvalidFileName;
            }

            isInteractive_ = !parser.GetOptionValue("non-interactive");
            preserveFlash_ = parser.GetOptionValue("preserve-flash");

            return ECommandLineParserStatus.NoError;
        }

        private bool ValidateCommPort(string port)
        {
            // Needs an exact, case-sensitive match with one of the names SerialPort.GetPortNames
            // returns.
            string[] ports = SerialPort.GetPortNames();

            foreach (string p in ports)
            {
                if (p == port)
                {
                    return true;
                }
            }

            return false;
        }

        private bool ValidateFile(string file)
        {
            string filePath = "";

            // A name with no directory separator is looked up in the current directory; a name
            // that has one is checked as given.
            if (!file.Contains(Path.DirectorySeparatorChar.ToString()))
            {
                filePath = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
            }

            return File.Exists(filePath + file);
        }

    }

}
