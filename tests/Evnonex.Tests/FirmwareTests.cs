/*
 * Checks how Firmware.Load tells image kinds apart. A plain app image loads unmerged at offset
 * 0x10000. The same image preceded by 0x10000 bytes of 0xFF loads as merged at offset 0. A text
 * file throws InvalidDataException carrying the localized err_fw_body message. Also checks that
 * erased descriptor bytes give an empty version.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Evnonex.Tests
{
    public class FirmwareTests
    {
        [Fact]
        public void LoadTellsAppFromMergedFromNoImage()
        {
            Firmware app = Firmware.Load(Board.App("1.4.2", 0x3000));
            Assert.False(app.Merged);
            Assert.Equal(0x10000u, app.Offset);
            Assert.Equal("1.4.2", app.Version);
            // 0x3000 bytes is 12288 = 12 × 1024, shown as "12.0 KB".
            Assert.Equal("12.0 KB", app.SizeText());

            // The padding puts the app header at 0x10000 inside the merged file, where its version
            // is still read.
            byte[] merged = Enumerable.Repeat((byte)0xFF, 0x10000).Concat(app.Bytes).ToArray();
            string mergedPath = Board.Temp("bin");
            File.WriteAllBytes(mergedPath, merged);
            Firmware factory = Firmware.Load(mergedPath);
            Assert.True(factory.Merged);
            Assert.Equal(0u, factory.Offset);
            Assert.Equal("1.4.2", factory.Version);

            string text = Board.Temp("bin");
            File.WriteAllText(text, "this is no firmware");
            Assert.Equal(I18n.T("err_fw_body"), Assert.Throws<InvalidDataException>(() => Firmware.Load(text)).Message);
        }

        [Fact]
        public void ErasedFlashHasNoVersion()
        {
            Assert.Equal("", Firmware.VersionFromDesc(Enumerable.Repeat((byte)0xFF, 64).ToArray()));
        }
    }
}
