using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace sw_uploader.Tests
{
    /// <summary>
    /// Starts the built program and the bootloader stand-in the way the README does.
    /// </summary>
    internal static class Runner
    {
        public static readonly string Root = FindRoot();
        public static readonly string Program = Path.Combine(Root, "src", "bin", "Debug", "net10.0", "sw_uploader.dll");
        public static readonly string Script = Path.Combine(Root, "stubs", "with-bootloader.sh");
        public static readonly string StandIn = Path.Combine(Root, "stubs", "bootloader", "bin", "Debug", "net10.0", "bootloader.dll");

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;

            while (!File.Exists(Path.Combine(dir, "stubs", "with-bootloader.sh")))
            {
                dir = Path.GetDirectoryName(dir);
            }

            return dir;
        }

        /// <summary>
        /// stubs/with-bootloader.sh FLASH [PAGE_SIZE FLASH_SIZE] -- dotnet sw_uploader.dll ARGS,
        /// returning what it printed.
        /// </summary>
        public static string Run(string flash, string[] geometry, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(Script) { RedirectStandardOutput = true, RedirectStandardError = true };

            foreach (string arg in Command(flash, geometry, args))
            {
                info.ArgumentList.Add(arg);
            }

            using Process process = Process.Start(info);
            Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output + error.Result;
        }

        public static string[] Command(string flash, string[] geometry, string[] args)
        {
            return new[] { flash }.Concat(geometry).Concat(new[] { "--", "dotnet", Program }).Concat(args).ToArray();
        }
    }

    /// <summary>
    /// The stand-in behind a pseudo-terminal of its own, for CommandHandler to open in-process.
    /// </summary>
    internal sealed class StandInPort : IDisposable
    {
        private readonly Process socat_;

        /// <summary>
        /// A device given as a socat address replaces the stand-in.
        /// </summary>
        public StandInPort(string pageSize, string flashSize, string device = null)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            this.Name = Path.Combine(dir, "tty");
            this.Flash = Path.Combine(dir, "flash.bin");
            this.socat_ = Process.Start("socat", new[] { "pty,raw,echo=0,link=" + this.Name, device ?? $"EXEC:dotnet {Runner.StandIn} {this.Flash} {pageSize} {flashSize}" });

            for (int i = 0; i < 100 && !File.Exists(this.Name); ++i)
            {
                Thread.Sleep(100);
            }
        }

        public string Name { get; }

        public string Flash { get; }

        /// <summary>
        /// The stand-in saves its flash and ends on reset.
        /// </summary>
        public byte[] FlashAfterReset()
        {
            Assert.True(this.socat_.WaitForExit(10000));
            return File.ReadAllBytes(this.Flash);
        }

        public void Dispose()
        {
            if (!this.socat_.HasExited)
            {
                this.socat_.Kill();
            }

            this.socat_.WaitForExit();
        }
    }
}
