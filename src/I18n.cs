using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Evnonex
{
    /* The window's texts in Simplified Chinese and English. */
    public static class I18n
    {
        public static readonly string[] Codes = { "zh", "en" };
        public static string Lang = "en";

        /* key, zh, en */
        private static readonly string[,] Texts =
        {
            { "app_title_serial", "EVNONEX 固件更新（串口）", "EVNONEX Firmware Updater (serial)" },
            { "app_product_short", "EVNONEX 固件更新", "EVNONEX Firmware Update" },
            { "app_subtitle", "通过 USB 写入新固件", "New firmware over USB" },
            { "pill_detecting", "正在检测…", "Detecting…" },
            { "card_firmware", "选择固件", "Choose firmware" },
            { "pkg_none", "尚未选择固件文件", "No firmware file chosen" },
            { "btn_choose_fw", "选择固件…", "Choose firmware…" },
            { "hint_choose_fw", "请选择 .bin 固件文件", "Pick the .bin firmware file" },
            { "card_device", "检测设备", "Detect device" },
            { "dev_detecting", "正在检测设备…", "Detecting the device…" },
            { "btn_recheck", "重新检测", "Recheck" },
            { "hint_plug_usb", "请用 USB 线连接设备", "Plug the device in over USB" },
            { "card_update", "更新固件", "Update firmware" },
            { "btn_start", "开始更新", "Start update" },
            { "foot_safety", "更新时请勿拔出 USB 线", "Keep the USB cable in while updating" },
            { "credit", "EVNONEX 出品", "Made by EVNONEX" },
            { "btn_advanced", "高级", "Advanced" },
            { "dev_connected", "设备已连接", "Device connected" },
            { "dev_notfound", "未找到设备", "Device not found" },
            { "body_conn_failed", "设备没有应答，请重新插拔。", "The device did not answer. Replug it." },
            { "btn_updating", "正在更新…", "Updating…" },
            { "fd_title", "选择固件文件", "Choose a firmware file" },
            { "ft_bin", "固件文件", "Firmware files" },
            { "ft_all", "所有文件", "All files" },
            { "err_fw_title", "无法使用此文件", "This file cannot be used" },
            { "err_fw_body", "该文件不是 ESP32 固件。", "The file is no ESP32 firmware image." },
            { "confirm_title", "开始更新？", "Start the update?" },
            { "confirm_body", "固件将写入设备，请勿拔出 USB 线。", "The firmware will be written. Keep the USB cable in." },
            { "btn_cancel", "取消", "Cancel" },
            { "btn_ok", "确定", "OK" },
            { "phase_connecting", "正在连接设备…", "Connecting to the device…" },
            { "phase_writing", "正在写入…", "Writing…" },
            { "phase_writing_pct", "正在写入… {0}%", "Writing… {0}%" },
            { "phase_verifying", "正在校验…", "Verifying…" },
            { "body_verify_failed", "读回的版本与固件不符。", "The version read back does not match." },
            { "phase_done", "更新完成", "Update finished" },
            { "ok_title", "更新成功", "Update succeeded" },
            { "ok_body", "新固件已写入，设备已重启。", "The new firmware is in; the device restarted." },
            { "phase_write_failed", "写入失败", "Writing failed" },
            { "fail_title", "更新失败", "Update failed" },
            { "body_write_failed", "固件没有写完，请重新插拔后再试。", "The firmware was not written. Replug and try again." },
            { "adv_title", "高级", "Advanced" },
            { "adv_note", "诊断日志，可复制给客服。", "Diagnostic log for support." },
            { "adv_port", "串口：", "Port:" },
            { "adv_auto", "自动", "automatic" },
            { "btn_close", "关闭", "Close" },
            { "adv_copy", "复制", "Copy" },
            { "crash_title", "程序出错", "Something went wrong" },
        };

        private static readonly Dictionary<string, int> Rows = new Dictionary<string, int>();

        static I18n()
        {
            for (int i = 0; i < Texts.GetLength(0); i++) Rows[Texts[i, 0]] = i;
        }

        /* The saved language, else the system's. */
        public static void Load()
        {
            string saved = Store.Lang();
            Apply(saved ?? (CultureInfo.CurrentUICulture.Name.StartsWith("zh") ? "zh" : "en"));
        }

        public static void Apply(string code)
        {
            if (Array.IndexOf(Codes, code) >= 0) Lang = code;
        }

        public static string Name(string code)
        {
            return code == "zh" ? "简体中文" : "English";
        }

        public static string T(string key)
        {
            int row;
            if (!Rows.TryGetValue(key, out row)) return key;
            return Texts[row, Lang == "zh" ? 1 : 2];
        }

        public static string T(string key, params object[] args)
        {
            return string.Format(T(key), args);
        }
    }

    /* The chosen language, in a small settings file of the user's. */
    public static class Store
    {
        private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evnonex", "settings.ini");

        public static string Lang()
        {
            try
            {
                foreach (string line in File.ReadAllLines(SettingsPath))
                    if (line.StartsWith("lang=")) return line.Substring(5).Trim();
            }
            catch { }
            return null;
        }

        public static void SetLang(string code)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                File.WriteAllText(SettingsPath, "lang=" + code + "\r\n");
            }
            catch { }
        }
    }
}
