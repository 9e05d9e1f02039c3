/*
 * Starts a separate board program under mono for one test, handing it a fresh temporary flash file
 * and an application image path, and also builds application image files and unique temporary
 * paths. The constructor reads one line of the board's output before returning, so a test only
 * opens the port once the board has started. Dispose closes the board's input and then waits up to
 * five seconds for it to exit. Test parallelization is off for the whole assembly, so only one
 * board runs at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evnonex.Tests
{
    /* Runs the board stand-in from stubs/ the way the README does, for one test. */
    internal sealed class Board : IDisposable
    {
        public const string Link = "/dev/serial/by-id/usb-1a86_USB_Serial-if00-port0";
        public readonly string FlashFile = Temp("flash");
        private readonly Process _process;

        public Board(string app)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Esp32Board.exe");
            // Arguments are the quoted executable, the quoted flash file, then the app path; an
            // empty app leaves nothing after the flash file.
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + FlashFile + "\" " + app)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            _process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _process.StandardInput.Close();
            _process.WaitForExit(5000);
        }

        /* An application image: 0xE9, the app descriptor at 0x20 with its version, then a pattern. */
        public static string App(string version, int size)
        {
            byte[] b = new byte[size];
            // Bytes below 0x100 stay zero except the header fields, and the pattern keeps the low
            // byte, e.g. i = 0x101 gives 0x707 and stores 0x07.
            for (int i = 0x100; i < size; i++) b[i] = (byte)(i * 7);
            b[0] = 0xE9;
            BitConverter.GetBytes(0xABCD5432).CopyTo(b, 0x20);
            // No terminator is written, but the bytes after the version up to 0x100 are still
            // zero, so the text ends there.
            Encoding.ASCII.GetBytes(version).CopyTo(b, 0x30);
            string path = Temp("bin");
            File.WriteAllBytes(path, b);
            return path;
        }

        public static string Temp(string ext)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + ext);
        }
    }
}
