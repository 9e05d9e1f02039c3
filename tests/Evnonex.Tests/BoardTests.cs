/*
 * Drives the serial link, port scan and self-test against a running board process. Every session
 * opens the port at 115200, calls Connect and RunStub, then ChangeBaud to 460800. The flash test
 * reads the descriptor before and after writing a newer image, with a HardReset and a new session
 * in between. It then compares the board's flash file with the image. The other tests check that a
 * failing chip status surfaces as an IOException and that the self-test reports the chosen port
 * and the device version.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Evnonex.Tests
{
    /* The window's detection and update, through the board stand-in. */
    public class BoardTests
    {
        private static Esp32Link Connect(string port)
        {
            Esp32Link link = new Esp32Link();
            link.Open(port, 115200);
            link.Connect();
            link.RunStub();
            link.ChangeBaud(460800);
            return link;
        }

        [Fact]
        public void ProbeThenFlashAnImage()
        {
            Firmware fw = Firmware.Load(Board.App("2.0.0", 0x9100));
            using (Board board = new Board(Board.App("1.0.0", 0x2000)))
            {
                PortInfo port = Ports.Best(Ports.Scan());
                Assert.Equal(Board.Link, port.Name);
                using (Esp32Link link = Connect(port.Name))
                {
                    // An unmerged image lives at 0x10000, so its descriptor is at 0x10000 + 0x20 =
                    // 0x10020. The version at image offset 0x30 is 16 bytes into this 64-byte
                    // read.
                    Assert.Equal("1.0.0", Firmware.VersionFromDesc(link.ReadFlash(0x10020u, 64)));
                    link.HardReset();
                }
                // Holds the last value passed to the Flash progress callback, so asserting 100
                // afterwards shows the progress reached completion.
                int percent = 0;
                using (Esp32Link link = Connect(port.Name))
                {
                    link.Flash(fw.Bytes, fw.Offset, pct => percent = pct);
                    Assert.Equal("2.0.0", Firmware.VersionFromDesc(link.ReadFlash(0x10020u, 64)));
                    link.HardReset();
                }
                Assert.Equal(100, percent);
                // 0x10000 matches fw.Offset for an unmerged image, so the written bytes must
                // appear there unchanged.
                Assert.Equal(fw.Bytes, File.ReadAllBytes(board.FlashFile).Skip(0x10000).Take(fw.Bytes.Length));
            }
        }

        [Fact]
        public void FailureStatusFromTheChipRaises()
        {
            // The board starts with no app, and this read is expected to throw an IOException
            // whose message carries the chip's status.
            using (new Board(""))
            using (Esp32Link link = Connect(Board.Link))
                Assert.Contains("error 0xC0", Assert.Throws<IOException>(() => link.ReadFlash(0x400000u, 64)).Message);
        }

        [Fact]
        public void SelfTestProbesTheBoardAndLoadsTheFile()
        {
            // SelfTest.Run writes the report into the test's base directory, and it is read again
            // after each run.
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "evnonex-selftest.txt");
            string text = Board.Temp("bin");
            File.WriteAllText(text, "not firmware");
            using (new Board(Board.App("3.1.4", 0x1000)))
            {
                // The board holds 3.1.4 while the file is 3.1.5, so the reported device version
                // must come from the board. A valid file yields exit code 0, and the text file
                // yields 1.
                Assert.Equal(0, SelfTest.Run(new[] { "--selftest", Board.App("3.1.5", 0x1000) }));
                Assert.Contains("picked " + Board.Link, File.ReadAllText(report));
                Assert.Contains("device version '3.1.4'", File.ReadAllText(report));
                Assert.Equal(1, SelfTest.Run(new[] { "--selftest", text }));
                Assert.Contains(I18n.T("err_fw_body"), File.ReadAllText(report));
            }
        }
    }
}
