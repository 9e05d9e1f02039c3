using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Evnonex
{
    /* --selftest [file.bin]: probes the board the way the window does and reports to
     * evnonex-selftest.txt beside the .exe.  Nothing is written to the board. */
    public static class SelfTest
    {
        public static int Run(string[] args)
        {
            StringBuilder report = new StringBuilder();
            Action<string> log = line => report.Append(line + "\r\n");
            log("EVNONEX-SHOP self-test " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            log("os " + Environment.OSVersion + ", runtime " + Environment.Version + (Type.GetType("Mono.Runtime") != null ? " (Mono)" : ""));
            List<PortInfo> ports = Ports.Scan();
            foreach (PortInfo p in ports) log("port " + p.Display);
            PortInfo best = Ports.Best(ports);
            bool ok = false;
            if (best == null) log("no CH340 port found (" + ports.Count + " ports)");
            else
            {
                log("picked " + best.Display);
                using (Esp32Link link = new Esp32Link { Log = log })
                {
                    try
                    {
                        link.Open(best.Name, 115200);
                        link.Connect(); link.RunStub(); link.ChangeBaud(460800);
                        log("device version '" + Firmware.VersionFromDesc(link.ReadFlash(0x10020u, 64)) + "'");
                        link.HardReset();
                        ok = true;
                    }
                    catch (Exception ex) { log("probe failed: " + ex.Message); }
                }
            }
            foreach (string arg in args)
            {
                if (!arg.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    Firmware fw = Firmware.Load(arg);
                    log("firmware " + arg + ": " + (fw.Merged ? "merged" : "app") + " at 0x" + fw.Offset.ToString("X") + ", " + fw.SizeText() + ", version '" + fw.Version + "'");
                }
                catch (Exception ex)
                {
                    log("firmware " + arg + ": " + ex.Message);
                    ok = false;
                }
            }
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "evnonex-selftest.txt"), report.ToString());
            return ok ? 0 : 1;
        }
    }
}
