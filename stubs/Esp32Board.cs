// Stand-in for the device (not the product): an ESP32 board behind a CH340 adapter, on a pseudo-terminal.
// Usage: mono Esp32Board.exe FLASHFILE [APP.bin]
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Evnonex
{
    static class Esp32Board
    {
        const int Size = 0x400000;
        const string Link = "/dev/serial/by-id/usb-1a86_USB_Serial-if00-port0";
        static readonly byte[] _flash = Enumerable.Repeat((byte)0xFF, Size).ToArray(), _rx = new byte[4096];
        static FileStream _file;
        static int _fd, _rxLen, _rxPos;
        static bool _stub, _flashing;
        static uint _off, _block, _seq, _value;
        static byte[] _data;
        static Action _after;

        [DllImport("libc")] static extern int posix_openpt(int f);
        [DllImport("libc")] static extern int grantpt(int f);
        [DllImport("libc")] static extern int unlockpt(int f);
        [DllImport("libc")] static extern IntPtr ptsname(int f);
        [DllImport("libc")] static extern int open(string p, int f);
        [DllImport("libc")] static extern void cfmakeraw(byte[] t);
        [DllImport("libc")] static extern int tcsetattr(int f, int a, byte[] t);
        [DllImport("libc")] static extern long read(int f, byte[] b, long n);
        [DllImport("libc")] static extern long write(int f, byte[] b, long n);
        [DllImport("libc")] static extern int symlink(string t, string p);
        [DllImport("libc")] static extern int unlink(string p);
        [DllImport("libc")] static extern IntPtr signal(int s, IntPtr h);

        static void Main(string[] args)
        {
            _file = new FileStream(args[0], FileMode.OpenOrCreate);
            _file.Read(_flash, 0, Size);
            _file.SetLength(Size);
            if (args.Length > 1) File.ReadAllBytes(args[1]).CopyTo(_flash, 0x10000);
            Put(0, _flash, 0, Size);
            _fd = posix_openpt(0x102); // O_RDWR | O_NOCTTY
            grantpt(_fd);
            unlockpt(_fd);
            string pts = Marshal.PtrToStringAnsi(ptsname(_fd));
            byte[] t = new byte[64];
            cfmakeraw(t);
            // The slave stays open: master reads never hit EIO between clients
            if (tcsetattr(open(pts, 0x102), 0, t) != 0) throw new IOException("no pty");
            Directory.CreateDirectory("/dev/serial/by-id");
            unlink(Link);
            if (symlink(pts, Link) != 0) throw new IOException("cannot link " + Link);
            // Mono sees Ctrl-C only on a terminal; behind a pipe, ignore SIGINT: the pipe's EOF ends it
            signal(2, (IntPtr)1);
            Console.CancelKeyPress += (o, e) => Quit();
            new Thread(() =>
            {
                for (Stream i = Console.OpenStandardInput(); i.ReadByte() >= 0; ) { }
                Quit();
            }).Start();
            Console.WriteLine("ready " + Link + " -> " + pts);
            Console.Out.Flush();
            while (true) Handle(Receive());
        }

        static void Quit()
        {
            unlink(Link);
            Environment.Exit(0);
        }

        // Writes to the flash and through to its file
        static void Put(long a, byte[] b, long o, long n)
        {
            Array.Copy(b, o, _flash, a, n);
            _file.Position = a;
            _file.Write(_flash, (int)a, (int)n);
            _file.Flush();
        }

        // Argument i, 0 when missing
        static uint A(byte[] d, int i)
        {
            return d.Length < 4 * i + 4 ? 0 : BitConverter.ToUInt32(d, 4 * i);
        }

        static int E(int rom, int stub)
        {
            return _stub ? stub : rom;
        }

        static int Next()
        {
            for (; _rxPos == _rxLen; _rxPos = 0) _rxLen = (int)Math.Max(0, read(_fd, _rx, _rx.Length));
            return _rx[_rxPos++];
        }

        static byte[] Receive()
        {
            MemoryStream p = new MemoryStream();
            for (int b = 0; b != 0xC0 || p.Length == 0; )
            {
                b = Next();
                if (b == 0xDB) p.WriteByte((byte)(Next() == 0xDC ? 0xC0 : 0xDB));
                else if (b != 0xC0) p.WriteByte((byte)b);
            }
            return p.ToArray();
        }

        static void Send(byte[] d)
        {
            byte[] s = new byte[] { 0xC0 }.Concat(d.SelectMany(b => b == 0xC0 ? new byte[] { 0xDB, 0xDC }
                : b == 0xDB ? new byte[] { 0xDB, 0xDD } : new[] { b })).Concat(new byte[] { 0xC0 }).ToArray();
            write(_fd, s, s.Length);
        }

        static void Handle(byte[] p)
        {
            if (p.Length < 8 || p[0] != 0) return;
            byte[] d = p.Skip(8).ToArray();
            _value = 0;
            _data = new byte[0];
            _after = null;
            int err = BitConverter.ToUInt16(p, 2) == d.Length ? Run(p[1], d, A(p, 1)) : E(5, 0xC0);
            _data = _data.Concat(new byte[] { (byte)(err > 0 ? 1 : 0), (byte)err, 0, 0 }.Take(_stub ? 2 : 4)).ToArray();
            Send(new byte[] { 1, p[1], (byte)_data.Length, 0 }.Concat(BitConverter.GetBytes(_value)).Concat(_data).ToArray());
            if (err == 0) _after?.Invoke();
        }

        static int Run(int op, byte[] d, uint chk)
        {
            uint a = A(d, 0), b = A(d, 1), c = A(d, 2);
            switch (op)
            {
                case 0x08: // SYNC: a new session after the auto-reset
                    if (d.Length != 36 || a != 0x20120707 || d.Skip(4).Any(x => x != 0x55)) return E(5, 0xC0);
                    _stub = _flashing = false;
                    break;
                case 0x0A: // READ_REG
                    _value = a == 0x40001000 ? 0x00F01D83u : 0;
                    break;
                case 0x06: // MEM_END: flag 0 runs the stub
                    if (a == 0) _after = () => { Send(Encoding.ASCII.GetBytes("OHAI")); _stub = true; };
                    break;
                case 0x05: // MEM_BEGIN
                    _seq = 0;
                    break;
                case 0x02: // FLASH_BEGIN: erase whole 4 KB sectors
                    _off = A(d, 3);
                    if (!(_flashing = _off + (long)a <= Size)) return E(6, 0xC0);
                    int n = (int)Math.Min(Size - _off, (a + 0xFFFL) & ~0xFFFL);
                    Put(_off, Enumerable.Repeat((byte)0xFF, n).ToArray(), 0, n);
                    _block = c;
                    _seq = 0;
                    break;
                case 0x03: // FLASH_DATA
                case 0x07: // MEM_DATA
                    long at = _off + (long)b * _block, size = a;
                    if (op == 3 && !_flashing) return E(6, 0xC6);
                    if (d.Skip(16).Aggregate(0xEFu, (y, x) => y ^ x) != chk) return E(7, 0xC1);
                    if (b != _seq || op == 3 && (16 + size > d.Length || at + size > Size)) return E(6, 0xC0);
                    if (op == 3) Put(at, d, 16, size);
                    _seq++;
                    break;
                case 0x04: // FLASH_END
                    _flashing = false;
                    break;
                case 0x0B: // SPI_SET_PARAMS
                case 0x0D: // SPI_ATTACH
                case 0x0F: // CHANGE_BAUDRATE: the pty ignores baud
                    break;
                case 0xD2: // READ_FLASH, stub only
                    if (!_stub) return 5;
                    if (a + (long)b > Size || c == 0) return 0xC0;
                    _after = () => ReadFlash((int)a, (int)b, c);
                    break;
                default:
                    return E(5, 0xC3);
            }
            return 0;
        }

        // Packets acked with the total so far, then the MD5
        static void ReadFlash(int a, int n, uint size)
        {
            for (int sent = 0, k; sent < n; sent += k)
            {
                k = (int)Math.Min(size, (uint)(n - sent));
                Send(new ArraySegment<byte>(_flash, a + sent, k).ToArray());
                byte[] ack = Receive();
                if (ack.Length != 4 || A(ack, 0) != sent + k) return;
            }
            Send(MD5.Create().ComputeHash(_flash, a, n));
        }
    }
}
