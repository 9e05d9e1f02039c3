using System;
using System.IO;
using System.Text;

namespace Evnonex
{
    /* A firmware file: an application image for 0x10000 or a merged factory image for 0x0. */
    public sealed class Firmware
    {
        private const uint DescMagic = 0xABCD5432;

        public byte[] Bytes;
        public uint Offset;
        public bool Merged;
        public string Version;

        public static Firmware Load(string path)
        {
            Firmware fw = new Firmware { Bytes = File.ReadAllBytes(path) };
            if (fw.Bytes.Length > 0 && fw.Bytes[0] == 0xE9 && HasDesc(fw.Bytes, 0x20)) fw.Offset = 0x10000;
            else if (HasDesc(fw.Bytes, 0x10020)) fw.Merged = true;
            else throw new InvalidDataException(I18n.T("err_fw_body"));
            fw.Version = VersionFromDesc(Slice(fw.Bytes, fw.Merged ? 0x10020 : 0x20, 0x30));
            return fw;
        }

        /* The version text of an app descriptor; "" when there is none (erased flash). */
        public static string VersionFromDesc(byte[] desc)
        {
            if (!HasDesc(desc, 0) || desc.Length < 0x30) return "";
            string s = Encoding.ASCII.GetString(desc, 0x10, 32);
            int end = s.IndexOf('\0');
            return end < 0 ? s : s.Substring(0, end);
        }

        public string SizeText()
        {
            return Bytes.Length >= 1 << 20 ? (Bytes.Length / 1048576.0).ToString("0.00") + " MB" : (Bytes.Length / 1024.0).ToString("0.0") + " KB";
        }

        private static bool HasDesc(byte[] b, int at)
        {
            return b.Length >= at + 4 && BitConverter.ToUInt32(b, at) == DescMagic;
        }

        private static byte[] Slice(byte[] b, int at, int length)
        {
            byte[] r = new byte[Math.Min(length, b.Length - at)];
            Array.Copy(b, at, r, 0, r.Length);
            return r;
        }
    }
}
