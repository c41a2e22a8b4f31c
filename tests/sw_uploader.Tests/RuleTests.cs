/*
 * Unit tests for the command-line parser, the Utils helpers and FileHandler. Each test calls the
 * class directly with small fixed inputs and checks the returned status or value.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using Status = sw_uploader.CommandLineParser.ECommandLineParseStatus;

namespace sw_uploader.Tests
{
    public class CommandLineParserTests
    {
        private static CommandLineParser Parser(params string[] args)
        {
            // With these bounds, two options parse and three give InvalidArgumentsCount, as the
            // cases below show.
            return new CommandLineParser(args, 0, 2, new Dictionary<char, string> { { 'n', "non-interactive" }, { 'p', "preserve-flash" } });
        }

        /// <summary>
        /// An argument without a leading dash, a lone dash and an empty string each count as a bad
        /// format.
        /// </summary>
        [Theory]
        [InlineData(Status.InvalidArgumentsCount, "-n", "-p", "-n")]
        [InlineData(Status.UnknownOption, "-n", "-x")]
        [InlineData(Status.InvalidOptionFormat, "n")]
        [InlineData(Status.InvalidOptionFormat, "-")]
        [InlineData(Status.InvalidOptionFormat, "")]
        public void ReportsBadArguments(Status status, params string[] args)
        {
            Assert.Equal(status, Parser(args).Parse());
        }

        [Fact]
        public void EmptyOptionMapIsAnError()
        {
            // An empty option map is an error even when there are no arguments to check.
            Assert.Equal(Status.InvalidOptionMapping, new CommandLineParser(new string[0], 0, 2, new Dictionary<char, string>()).Parse());
        }

        [Fact]
        public void GivenOptionsAreTrueOnceRepeatedAndOthersFalse()
        {
            // Repeating an option is accepted and still leaves it simply true.
            CommandLineParser parser = Parser("-p", "-p");

            Assert.Equal(Status.NoError, parser.Parse());
            Assert.True(parser.GetOptionValue("preserve-flash"));
            Assert.False(parser.GetOptionValue("non-interactive"));
        }
    }

    public class UtilsTests
    {
        [Theory]
        [InlineData(0u, true)]
        [InlineData(0x80000000u, true)]
        [InlineData(100u, false)]
        public void IsPowerOf2(uint value, bool expected)
        {
            // Zero counts as a power of two here, and so does the top bit alone.
            Assert.Equal(expected, Utils.IsPowerOf2(value));
        }

        [Fact]
        public void VersionIsMajorDotMinorNibble()
        {
            // The high nibble is the major number and the low nibble the minor, both written in
            // decimal, so 0x2B gives 2 and 11.
            Assert.Equal("1.0", Utils.BootloaderVersionToString(0x10));
            Assert.Equal("2.11", Utils.BootloaderVersionToString(0x2B));
        }

        [Fact]
        public void ChecksumIsByteSumOfTheRange()
        {
            // Offset 1 with length 2 sums 0xFF and 0x02 to 0x101, which is kept as the low byte
            // 0x01. The 9s outside the range are left out.
            Assert.Equal(0x01, Utils.ComputeChecksum(new byte[] { 9, 0xFF, 0x02, 9 }, 1, 2));
        }
    }

    public class FileHandlerTests
    {
        [Fact]
        public void ReadsWholeFileAndEmptyFileHasSizeZero()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(dir, "a.bin"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(dir, "b.bin"), new byte[0]);

            FileHandler file = new FileHandler(Path.Combine(dir, "a.bin"));

            Assert.Equal(3u, file.GetFileSize());
            Assert.Equal(new byte[] { 1, 2, 3 }, file.GetDataBuffer());
            Assert.Equal(0u, new FileHandler(Path.Combine(dir, "b.bin")).GetFileSize());
        }
    }
}
