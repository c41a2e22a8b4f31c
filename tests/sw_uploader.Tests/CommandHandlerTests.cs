using System.IO;
using System.Linq;
using Xunit;

namespace sw_uploader.Tests
{
    public class CommandHandlerTests
    {
        [Theory]
        [InlineData("100", "32768")]
        [InlineData("128", "40000")]
        public void RejectsDeviceWhoseGeometryFailsTheChecks(string pageSize, string flashSize)
        {
            using StandInPort port = new StandInPort(pageSize, flashSize);
            CommandHandler handler = new CommandHandler(port.Name);

            // Neither 100 nor 40000 is a power of two, and a refused detection must leave no
            // device data behind.
            Assert.False(handler.DetectDevice());
            Assert.Null(handler.GetDeviceData());
        }

        [Fact]
        public void DetectsDeviceAndItsNameAlone()
        {
            using StandInPort port = new StandInPort("128", "32768");
            CommandHandler handler = new CommandHandler(port.Name);

            Assert.True(handler.DetectDevice());
            Assert.Equal("bootloader stand-in", handler.GetDeviceData().DeviceName);
            Assert.Equal(128u, handler.GetDeviceData().PageSize);
            Assert.Equal(32768u, handler.GetDeviceData().FlashSize);
        }

        /// <summary>
        /// A device that answers every query at once after the first byte: a length of 32 leaves
        /// 31 bytes for the name in the 32-byte reply, and "{" is past the allowed range.
        /// </summary>
        [Theory]
        [InlineData("\u0020AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
        [InlineData("\u0005AAAA{")]
        public void NameThatFailsTheChecksIsUnknown(string name)
        {
            byte[] replies = new byte[] { 63, 79, 0x10 }.Concat(name.PadRight(32, 'A').Select(c => (byte)c)).Concat(new byte[] { 0, 128, 0, 0, 128, 0 }).ToArray();
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, replies);
            using StandInPort port = new StandInPort(null, null, "SYSTEM:head -c1 >/dev/null; cat " + file + "; exec cat >/dev/null");
            CommandHandler handler = new CommandHandler(port.Name);

            Assert.True(handler.DetectDevice());
            Assert.Equal("UNKNOWN", handler.GetDeviceData().DeviceName);
        }

        [Fact]
        public void LargePartTakesFourByteAddresses()
        {
            using StandInPort port = new StandInPort("128", "131072");
            CommandHandler handler = new CommandHandler(port.Name);
            byte[] page = Enumerable.Range(0, 128).Select(i => (byte)(i * 3)).ToArray();

            Assert.True(handler.DetectDevice());
            Assert.False(handler.SetAddress(131073));
            Assert.True(handler.SetAddress(0x12380));
            Assert.True(handler.WritePage(page, 0, 128));
            Assert.True(handler.SetAddress(0x12380));
            Assert.True(handler.VerifyPage(page, 0, 128));
            Assert.True(handler.SetAddress(0x12380));
            page[5] ^= 1;
            Assert.False(handler.VerifyPage(page, 0, 128));
            handler.ResetDevice();

            // The bit is flipped back, so the page again matches what was written before the flash
            // is compared.
            page[5] ^= 1;
            Assert.Equal(page, port.FlashAfterReset().Skip(0x12380).Take(128));
        }
    }
}
