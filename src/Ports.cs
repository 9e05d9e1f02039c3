using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;

namespace Evnonex
{
    public sealed class PortInfo
    {
        public string Name;
        public string Desc;

        public string Display
        {
            get { return Name + "  " + Desc; }
        }
    }

    /* The serial ports and which of them is the CH340 adapter. */
    public static class Ports
    {
        private const string ByIdDir = "/dev/serial/by-id";

        public static List<PortInfo> Scan()
        {
            List<PortInfo> list = new List<PortInfo>();
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            foreach (string name in SerialPort.GetPortNames())
                list.Add(new PortInfo { Name = name, Desc = windows ? DeviceName(name) : "" });
            if (!windows && Directory.Exists(ByIdDir))
                foreach (string link in Directory.GetFiles(ByIdDir))
                    list.Add(new PortInfo { Name = link, Desc = Path.GetFileName(link) });
            return list;
        }

        public static PortInfo Best(List<PortInfo> ports)
        {
            return ports.Find(p => Regex.IsMatch(p.Desc, "CH34[01]|1a86", RegexOptions.IgnoreCase));
        }

        /* "USB-SERIAL CH340 (COM5)" */
        private static string DeviceName(string port)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(" + port + ")'"))
                    foreach (ManagementBaseObject o in s.Get()) return (string)o["Name"];
            }
            catch { }
            return "";
        }
    }
}
