using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Evnonex
{
    /* The ESP32 serial download protocol, SLIP framed, over the CH340 port. */
    public sealed class Esp32Link : IDisposable
    {
        private const int Timeout = 3000;
        private const int RamBlock = 0x1800, FlashBlock = 0x4000;

        public Action<string> Log = delegate { };
        private SerialPort _port;
        private int _statusBytes = 4;   // the ROM sends 4, the stub 2

        public void Open(string name, int baud)
        {
            Log("open " + name + " @ " + baud);
            _port = new SerialPort(name, baud);
            _port.Open();
        }

        /* Auto-reset into the download mode, then SYNC until answered. */
        public void Connect()
        {
            _port.DtrEnable = false; _port.RtsEnable = true;
            Thread.Sleep(100);
            _port.DtrEnable = true; _port.RtsEnable = false;
            Thread.Sleep(50);
            _port.DtrEnable = false;
            byte[] sync = new byte[36];
            sync[0] = 0x07; sync[1] = 0x07; sync[2] = 0x12; sync[3] = 0x20;
            for (int i = 4; i < sync.Length; i++) sync[i] = 0x55;
            for (int tries = 1; ; tries++)
            {
                try
                {
                    Command(0x08, sync, 0, 100);
                    break;
                }
                catch (TimeoutException)
                {
                    if (tries == 20) throw new TimeoutException("the board does not answer SYNC");
                }
            }
            Thread.Sleep(50);
            _port.DiscardInBuffer();   // the ROM answers one SYNC several times
            uint magic = BitConverter.ToUInt32(Command(0x0A, Words(0x40001000), 0, Timeout), 4);
            if (magic != 0x00F01D83) throw new IOException("not an ESP32 (chip magic 0x" + magic.ToString("X8") + ")");
            Log("synced, ESP32 found");
        }

        /* Uploads the esptool-js flasher stub into RAM and starts it. */
        public void RunStub()
        {
            string json;
            using (StreamReader r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("esp32.json"))) json = r.ReadToEnd();
            foreach (string segment in new[] { "text", "data" })
            {
                byte[] bytes = Convert.FromBase64String(Field(json, segment));
                int blocks = (bytes.Length + RamBlock - 1) / RamBlock;
                Command(0x05, Words((uint)bytes.Length, (uint)blocks, RamBlock, uint.Parse(Field(json, segment + "_start"))), 0, Timeout);
                for (int i = 0; i < blocks; i++) Block(0x07, bytes, i, RamBlock, false);
            }
            Command(0x06, Words(0, uint.Parse(Field(json, "entry"))), 0, Timeout);
            if (Encoding.ASCII.GetString(ReadPacket(Timeout)) != "OHAI") throw new IOException("the flasher stub did not start");
            _statusBytes = 2;
            Log("stub running");
        }

        public void ChangeBaud(int baud)
        {
            Command(0x0F, Words((uint)baud, (uint)_port.BaudRate), 0, Timeout);
            _port.BaudRate = baud;
            Thread.Sleep(50);
            _port.DiscardInBuffer();
            Log("baud " + baud);
        }

        /* Writes an image at offset, reporting 0–100 %. */
        public void Flash(byte[] image, uint offset, Action<int> progress)
        {
            Command(0x0D, new byte[4], 0, Timeout);
            int blocks = (image.Length + FlashBlock - 1) / FlashBlock;
            Log("flash " + image.Length + " bytes at 0x" + offset.ToString("X") + " in " + blocks + " blocks");
            Command(0x02, Words((uint)image.Length, (uint)blocks, FlashBlock, offset), 0, Math.Max(Timeout, (int)(image.Length * 30000L >> 20)));
            for (int i = 0; i < blocks; i++)
            {
                Block(0x03, image, i, FlashBlock, true);
                progress((i + 1) * 100 / blocks);
            }
            Log("flash written");
        }

        /* The stub's READ_FLASH: data packets, each acknowledged, then their MD5. */
        public byte[] ReadFlash(uint address, int length)
        {
            Log("read " + length + " bytes at 0x" + address.ToString("X"));
            Command(0xD2, Words(address, (uint)length, 0x1000, 64), 0, Timeout);
            MemoryStream data = new MemoryStream();
            while (data.Length < length)
            {
                byte[] packet = ReadPacket(Timeout);
                data.Write(packet, 0, packet.Length);
                Send(Words((uint)data.Length));
            }
            byte[] digest = ReadPacket(Timeout), bytes = data.ToArray();
            using (MD5 md5 = MD5.Create())
                if (Convert.ToBase64String(md5.ComputeHash(bytes)) != Convert.ToBase64String(digest)) throw new IOException("the data read from flash fails its MD5 check");
            return bytes;
        }

        public void HardReset()
        {
            Log("hard reset");
            _port.RtsEnable = true;
            Thread.Sleep(100);
            _port.RtsEnable = false;
        }

        public void Dispose()
        {
            if (_port != null) _port.Dispose();
        }

        /* ==================== framing ==================== */

        private void Block(byte op, byte[] image, int seq, int size, bool pad)
        {
            int n = Math.Min(size, image.Length - seq * size);
            byte[] data = new byte[16 + (pad ? size : n)];
            for (int i = 16 + n; i < data.Length; i++) data[i] = 0xFF;
            Array.Copy(image, seq * size, data, 16, n);
            uint sum = 0xEF;
            for (int i = 16; i < data.Length; i++) sum ^= data[i];
            Words((uint)(data.Length - 16), (uint)seq, 0, 0).CopyTo(data, 0);
            Command(op, data, sum, Timeout);
        }

        /* Sends a request and returns its answer; a failure status throws. */
        private byte[] Command(byte op, byte[] data, uint checksum, int timeout)
        {
            byte[] request = new byte[8 + data.Length];
            request[1] = op;
            BitConverter.GetBytes((ushort)data.Length).CopyTo(request, 2);
            BitConverter.GetBytes(checksum).CopyTo(request, 4);
            data.CopyTo(request, 8);
            Send(request);
            while (true)
            {
                byte[] r = ReadPacket(timeout);
                if (r.Length < 8 + _statusBytes || r[0] != 1 || r[1] != op) continue;
                int status = r.Length - _statusBytes;
                if (r[status] != 0) throw new IOException(string.Format("the board refused command 0x{0:X2} (error 0x{1:X2})", op, r[status + 1]));
                return r;
            }
        }

        private void Send(byte[] raw)
        {
            List<byte> slip = new List<byte> { 0xC0 };
            foreach (byte b in raw)
            {
                if (b == 0xC0) slip.AddRange(new byte[] { 0xDB, 0xDC });
                else if (b == 0xDB) slip.AddRange(new byte[] { 0xDB, 0xDD });
                else slip.Add(b);
            }
            slip.Add(0xC0);
            _port.Write(slip.ToArray(), 0, slip.Count);
        }

        private byte[] ReadPacket(int timeout)
        {
            _port.ReadTimeout = timeout;
            List<byte> packet = new List<byte>();
            bool inside = false;
            while (true)
            {
                int b = _port.ReadByte();
                if (b == 0xC0)
                {
                    if (inside && packet.Count > 0) return packet.ToArray();
                    inside = true;
                }
                else if (!inside) continue;
                else if (b == 0xDB) packet.Add(_port.ReadByte() == 0xDC ? (byte)0xC0 : (byte)0xDB);
                else packet.Add((byte)b);
            }
        }

        private static byte[] Words(params uint[] words)
        {
            byte[] b = new byte[words.Length * 4];
            for (int i = 0; i < words.Length; i++) BitConverter.GetBytes(words[i]).CopyTo(b, i * 4);
            return b;
        }

        private static string Field(string json, string key)
        {
            return Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"?([^\",}\\s]*)").Groups[1].Value;
        }
    }
}
