/*
 * Runs the built uploader end to end through Runner, with the flash image, a 1000-byte firmware
 * and an empty file placed in a fresh temporary directory for each test. Each test checks the
 * printed output. Where flashing succeeds, it also checks the saved flash: first the firmware
 * bytes, then either erased 0xFF or, with -p, the bytes that were there before. One test runs the
 * program under script, so it has a terminal and waits for a key press.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace sw_uploader.Tests
{
    /// <summary>
    /// Each job run as a user runs it, on the stand-in behind /dev/ttyUSB0; the tests in this
    /// class never run at the same time.
    /// </summary>
    public class JobTests
    {
        private readonly string dir_ = Directory.CreateTempSubdirectory().FullName;
        private readonly string flash_;
        private readonly string firmwarePath_;
        /// <summary>
        /// 1000 bytes fill seven 128-byte pages plus 104 bytes of an eighth, so the last page is
        /// partial.
        /// </summary>
        private readonly byte[] firmware_ = new byte[1000];

        public JobTests()
        {
            this.flash_ = Path.Combine(this.dir_, "flash.bin");
            this.firmwarePath_ = Path.Combine(this.dir_, "fw.bin");
            // A fixed seed keeps the firmware the same on every run.
            new Random(7).NextBytes(this.firmware_);
            File.WriteAllBytes(this.firmwarePath_, this.firmware_);
            File.WriteAllBytes(Path.Combine(this.dir_, "empty.bin"), new byte[0]);
        }

        // The second case garbles the first read-back once, so page 1 must be verified again.
        [Theory]
        [InlineData]
        [InlineData("128", "32768", "1")]
        public void FlashesImageAndLeavesTheRestErased(params string[] standIn)
        {
            string output = Runner.Run(this.flash_, standIn, "/dev/ttyUSB0", this.firmwarePath_, "-n");

            Assert.Contains("Flash page size: 128", output);
            Assert.Contains("FINISHED!", output);
            this.AssertFlashHoldsFirmwareThen(0xFF);
        }

        [Fact]
        public void PreserveOptionKeepsFlashPastTheImage()
        {
            // 0xA5 over all 32768 bytes differs from erased 0xFF, so the bytes past the image show
            // whether the erase ran.
            File.WriteAllBytes(this.flash_, Enumerable.Repeat((byte)0xA5, 32768).ToArray());

            string output = Runner.Run(this.flash_, new string[0], "/dev/ttyUSB0", this.firmwarePath_, "-p", "-n");

            Assert.Contains("FINISHED!", output);
            this.AssertFlashHoldsFirmwareThen(0xA5);
        }

        private void AssertFlashHoldsFirmwareThen(byte rest)
        {
            byte[] flash = File.ReadAllBytes(this.flash_);
            Assert.Equal(this.firmware_, flash[..1000]);
            Assert.All(flash[1000..], b => Assert.Equal(rest, b));
        }

        [Fact]
        public void InteractiveModeWaitsForAKeyAfterFinishing()
        {
            string command = string.Join(" ", Runner.Command(this.flash_, new string[0], new[] { "/dev/ttyUSB0", this.firmwarePath_ }).Select(a => "'" + a + "'"));
            // script -qec runs the quoted command on a pseudo-terminal and sends its typescript to
            // /dev/null, so the uploader sees an interactive terminal.
            ProcessStartInfo info = new ProcessStartInfo("script", new[] { "-qec", "'" + Runner.Script + "' " + command, "/dev/null" }) { RedirectStandardInput = true, RedirectStandardOutput = true };
            StringBuilder output = new StringBuilder();
            using Process process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { lock (output) { output.Append(e.Data).Append('\n'); } };
            process.BeginOutputReadLine();

            // Polls up to 600 times at 100 ms each, about a minute, for the prompt.
            for (int i = 0; i < 600 && !output.ToString().Contains("Press any key to continue"); ++i)
            {
                Thread.Sleep(100);
            }

            Assert.Contains("FINISHED!", output.ToString());
            // A process still running after one second is waiting for input rather than ending on
            // its own.
            Assert.False(process.WaitForExit(1000));
            process.StandardInput.Write('x');
            process.StandardInput.Flush();
            Assert.True(process.WaitForExit(10000));
        }

        [Theory]
        [InlineData("/dev/ttyUSB0")]
        [InlineData("/dev/ttyUSB0", "fw.bin", "-x")]
        public void WrongArgumentsPrintUsage(params string[] args)
        {
            string output = Runner.Run(this.flash_, new string[0], args);

            Assert.Contains("USAGE: sw_uploader <COM_PORT> <FILE>.bin [n] [p]", output);
            Assert.DoesNotContain(">>>", output);
        }

        [Theory]
        [InlineData("/dev/ttyUSB1", "fw.bin", "128", "ERROR: Invalid Com port given")]
        [InlineData("/dev/ttyUSB0", "missing.bin", "128", "ERROR: File to flash doesn't exist")]
        [InlineData("/dev/ttyUSB0", "empty.bin", "128", "ERROR: File to flash is corrupted")]
        [InlineData("/dev/ttyUSB0", "fw.bin", "100", "ERROR: Couldn't detect device")]
        public void FailuresEndInTheirErrorLine(string port, string file, string pageSize, string error)
        {
            // Page size 100 makes detection fail, while the other cases keep a valid 128. No
            // Exception text may appear, so each failure has to end as its own error line.
            string output = Runner.Run(this.flash_, new[] { pageSize, "32768" }, port, Path.Combine(this.dir_, file), "-n");

            Assert.Contains(error, output);
            Assert.DoesNotContain("FINISHED!", output);
            Assert.DoesNotContain("Exception", output);
        }
    }
}
