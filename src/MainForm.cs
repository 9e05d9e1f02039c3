/*
 * Builds a fixed-size, three-card updater window and steps it through firmware selection, device
 * detection and flashing. Detection and flashing each run on a background thread. Each thread
 * opens the serial port, connects, starts the stub, raises the baud rate and reads a 64-byte
 * descriptor to get the version. Results return to the UI thread only through Ui, which posts them
 * with BeginInvoke. The _busy and _scanning flags keep a scan and a flash from overlapping, and
 * _lock guards the shared log that workers append to and the advanced window copies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Evnonex
{
    /* The serial updater window.  Three stages:
     *   1. 选择固件   2. 检测设备   3. 更新固件 */
    public sealed class MainForm : Form
    {
        private BrandStrip _strip;
        private Panel _head;
        private Label _title, _subtitle, _devLabel, _phase, _caption, _safety, _credit;
        private Panel _fileBox;
        private Label _fileText;
        private Pill _pill;
        private ComboBox _lang;
        /// <summary>
        /// Set by Retranslate for the whole time it rewrites texts; the language handler returns
        /// early while it is true.
        /// </summary>
        private bool _switching;

        private Card _card1, _card2, _card3;
        private EvnonexButton _btnChoose, _btnRecheck, _btnStart, _btnAdv;
        private EvnonexProgress _bar;
        private HintBox _hint1, _hint2;

        /// <summary>
        /// Guards _log only; worker threads and the UI thread both append through Log, and
        /// ShowAdvanced reads the log under the same lock.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// _ports, _port, _connected and _devVersion are replaced only in the Ui callback at the
        /// end of ScanWorker, so they are read and written on the UI thread.
        /// </summary>
        private List<PortInfo> _ports = new List<PortInfo>();
        private PortInfo _port;
        private Firmware _fw;
        private string _devVersion = "";
        /// <summary>
        /// True from a confirmed start of a flash until FlashWorker's Ui callback; while it is set,
        /// Reconnect, ChooseFirmware and OnStart return at once.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True while ScanWorker runs, so the Shown handler and the recheck button cannot start a
        /// second scan thread.
        /// </summary>
        private bool _scanning;
        private bool _connected;
        private readonly System.Text.StringBuilder _log = new System.Text.StringBuilder();

        /// <summary>
        /// Client width and height; the layout uses absolute coordinates derived from these, and
        /// AutoScaleMode is None so nothing is rescaled.
        /// </summary>
        private const int W = 760, H = 620;

        public MainForm()
        {
            Text = I18n.T("app_title_serial");
            BackColor = Palette.Bg;
            ForeColor = Palette.Text;
            Font = Fonts.Body(9);
            ClientSize = new Size(W, H);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.None;
            // The icon is taken from the executable; any failure leaves the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            BuildUi();
            // Detection starts on Shown, after the window handle exists, so the worker's
            // BeginInvoke in Ui has a handle to post to.
            Shown += delegate { Reconnect(); };
        }

        private void BuildUi()
        {
            _strip = new BrandStrip(); Controls.Add(_strip);

            _head = new Panel { BackColor = Palette.Bg, Location = new Point(0, 54), Size = new Size(W, 66) };
            _head.Paint += HeadPaint;
            Controls.Add(_head);

            _title = MakeLabel(I18n.T("app_product_short"), Fonts.Bold(15), Palette.Text, 24, 14, 430, 30);
            _subtitle = MakeLabel(I18n.T("app_subtitle"), Fonts.Body(8.6f), Palette.Muted, 25, 45, 520, 20);
            _head.Controls.Add(_title); _head.Controls.Add(_subtitle);

            _pill = new Pill();
            _pill.SetText(I18n.T("pill_detecting"), Pill.Kind.Normal);
            _pill.AutoSizeToText();
            // Right-aligns the pill with a 24-pixel margin; SetPill repeats this after each text
            // change because AutoSizeToText alters the width.
            _pill.Location = new Point(W - _pill.Width - 24, 18);
            _head.Controls.Add(_pill);

            _lang = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                BackColor = Palette.Panel2, ForeColor = Palette.Muted, Font = Fonts.Body(8.6f),
                Size = new Size(150, 24), Location = new Point(428, 562)
            };
            foreach (string c in I18n.Codes) _lang.Items.Add(I18n.Name(c));
            // The list is filled in I18n.Codes order, so each index maps to the code at the same
            // position.
            _lang.SelectedIndex = Array.IndexOf(I18n.Codes, I18n.Lang);
            _lang.SelectedIndexChanged += delegate
            {
                if (_switching) return;
                int i = _lang.SelectedIndex;
                // An index of -1 means no selection; it and any out-of-range index are ignored
                // rather than used on Codes.
                if (i < 0 || i >= I18n.Codes.Length) return;
                // The new language is applied, stored via Store, and then every visible text is
                // rebuilt.
                I18n.Apply(I18n.Codes[i]);
                Store.SetLang(I18n.Codes[i]);
                Retranslate();
            };
            Controls.Add(_lang);

            /* 选择固件 */
            _card1 = MakeCard("01", I18n.T("card_firmware"), 126, 118);
            // With a 720-pixel card the box spans x 18 to 562 and the choose button 562 to 702,
            // leaving an 18-pixel right margin.
            _fileBox = new Panel { Location = new Point(18, 50), Size = new Size(_card1.Width - 176, 40), BackColor = Palette.Panel };
            _fileBox.Paint += FileBoxPaint;
            _card1.Controls.Add(_fileBox);
            // Fills the box minus side padding and shows the placeholder until a firmware is
            // loaded.
            _fileText = MakeLabel(I18n.T("pkg_none"), Fonts.Body(9.3f), Palette.Dim, 13, 0, _fileBox.Width - 24, 38);
            _fileText.TextAlign = ContentAlignment.MiddleLeft;
            _fileBox.Controls.Add(_fileText);

            _btnChoose = new EvnonexButton { Text = I18n.T("btn_choose_fw"), Size = new Size(140, 40), Location = new Point(_card1.Width - 158, 50) };
            _btnChoose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnChoose.Click += delegate { ChooseFirmware(); };
            _card1.Controls.Add(_btnChoose);

            _hint1 = new HintBox { Location = new Point(18, 96), Size = new Size(_card1.Width - 36, 22), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _hint1.SetText(I18n.T("hint_choose_fw"), HintBox.Kind.Normal);
            _card1.Controls.Add(_hint1);

            /* 检测设备 */
            _card2 = MakeCard("02", I18n.T("card_device"), 252, 120);
            _devLabel = MakeLabel(I18n.T("dev_detecting"), Fonts.Bold(10.2f), Palette.Text, 18, 50, 440, 26);
            _card2.Controls.Add(_devLabel);
            _btnRecheck = new EvnonexButton { Text = I18n.T("btn_recheck"), Size = new Size(120, 38), Location = new Point(_card2.Width - 138, 48) };
            _btnRecheck.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnRecheck.Click += delegate { Reconnect(); };
            _card2.Controls.Add(_btnRecheck);
            _hint2 = new HintBox { Location = new Point(18, 86), Size = new Size(_card2.Width - 36, 26), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _hint2.SetText(I18n.T("hint_plug_usb"), HintBox.Kind.Normal);
            _card2.Controls.Add(_hint2);

            /* 更新固件 */
            _card3 = MakeCard("03", I18n.T("card_update"), 380, 152);
            _bar = new EvnonexProgress { Location = new Point(18, 54), Size = new Size(_card3.Width - 36, 8), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _card3.Controls.Add(_bar);
            _phase = MakeLabel("—", Fonts.Body(8.8f), Palette.Muted, 18, 68, 520, 18);
            _card3.Controls.Add(_phase);
            // Centres the 190-pixel start button: (720 − 190) / 2 = 265.
            _btnStart = new EvnonexButton { Text = I18n.T("btn_start"), Size = new Size(190, 44), Location = new Point((_card3.Width - 190) / 2, 96) };
            _btnStart.SetPrimary(true);
            _btnStart.Click += delegate { OnStart(); };
            _card3.Controls.Add(_btnStart);

            _caption = MakeLabel("PLUG & PLAY · ONE-CLICK UPDATE · USB", Fonts.Mono(7.5f), Color.FromArgb(0xff, 0x5a, 0x6a, 0x61), 24, 552, 430, 16);
            Controls.Add(_caption);
            _safety = MakeLabel(I18n.T("foot_safety"), Fonts.Body(8.2f), Palette.Dim, 24, 568, 440, 18);
            Controls.Add(_safety);
            // Retranslate rebuilds this same concatenation, so the two must stay in step.
            _credit = MakeLabel(I18n.T("credit") + "  ·  EVNONEX-SHOP.COM", Fonts.Body(7.8f), Color.FromArgb(0xff, 0x4e, 0x5c, 0x54), 24, 588, 520, 18);
            Controls.Add(_credit);
            _btnAdv = new EvnonexButton { Text = I18n.T("btn_advanced"), Size = new Size(122, 36), Location = new Point(614, 560) };
            _btnAdv.Click += delegate { ShowAdvanced(); };
            Controls.Add(_btnAdv);
        }

        /// <summary>
        /// Each card is 720 pixels wide at x 20, which leaves a 20-pixel margin on both sides of
        /// the 760-pixel client area; the card is added directly to the form.
        /// </summary>
        private Card MakeCard(string index, string title, int y, int height)
        {
            Card c = new Card { Index = index, Title = title, Size = new Size(720, height), Location = new Point(20, y) };
            Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Builds fixed-size, transparent, left-middle-aligned labels. UseMnemonic is off so an
        /// ampersand, as in the caption, is drawn literally instead of marking an access key.
        /// </summary>
        private Label MakeLabel(string text, Font font, Color color, int x, int y, int w, int h)
        {
            return new Label
            {
                Text = text, Font = font, ForeColor = color, BackColor = Color.Transparent,
                AutoSize = false, Location = new Point(x, y), Size = new Size(w, h),
                TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false
            };
        }

        /// <summary>
        /// Draws a 4-by-36 accent bar at x 22, just left of the title, which starts at x 24.
        /// </summary>
        private void HeadPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush bar = new SolidBrush(Palette.Accent)) g.FillRectangle(bar, 22, 16, 4, 36);
        }

        /// <summary>
        /// Outlines the rounded file box with a dashed Line2 pen while no firmware is loaded and a
        /// solid Line pen once _fw is set; ChooseFirmware invalidates the box so the style updates.
        /// </summary>
        private void FileBoxPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, _fileBox.Width - 1, _fileBox.Height - 1);
            using (System.Drawing.Drawing2D.GraphicsPath path = Draw.Round(r, 8))
            using (SolidBrush fill = new SolidBrush(Palette.Panel2))
            using (Pen stroke = new Pen(_fw == null ? Palette.Line2 : Palette.Line))
            {
                g.FillPath(fill, path);
                if (_fw == null) stroke.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                g.DrawPath(stroke, path);
            }
        }

        /* ==================== device detection ==================== */

        private void Reconnect()
        {
            // Returns if a flash or another scan is running; _scanning is cleared only in the
            // worker's Ui callback.
            if (_busy || _scanning) return;
            _scanning = true;
            // Reset before the thread starts, so OnStart refuses to flash until the new scan
            // reports a connection.
            _connected = false;
            _devVersion = "";
            SetPill(I18n.T("pill_detecting"), Pill.Kind.Normal);
            _devLabel.ForeColor = Palette.Muted;
            _devLabel.Text = I18n.T("dev_detecting");
            _hint2.SetText(I18n.T("hint_plug_usb"), HintBox.Kind.Normal);
            Log("== rescan");
            // A background thread does not keep the process alive if the window closes mid-scan.
            Thread t = new Thread(ScanWorker); t.IsBackground = true; t.Start();
        }

        private void ScanWorker()
        {
            // Ports.Best picks one candidate; a null result skips probing and leaves ok false.
            List<PortInfo> ports = Ports.Scan();
            PortInfo best = Ports.Best(ports);
            string version = "";
            bool ok = false;
            if (best != null)
            {
                Esp32Link link = new Esp32Link();
                link.Log = Log;
                try
                {
                    Log("probe " + best.Name + " (" + best.Desc + ")");
                    // Opens at 115200, connects and loads the stub before switching to 460800, the
                    // same sequence FlashWorker uses.
                    link.Open(best.Name, 115200);
                    link.Connect();
                    link.RunStub();
                    link.ChangeBaud(460800);
                    // The 64 bytes read at 0x10020 go to Firmware.VersionFromDesc; an empty result
                    // is later shown as an empty hint.
                    byte[] descriptor = link.ReadFlash(0x10020u, 64);
                    version = Firmware.VersionFromDesc(descriptor);
                    ok = true;
                    Log("device ok, version '" + version + "'");
                }
                catch (Exception ex) { Log("probe failed: " + ex.Message); }
                finally
                {
                    // The device is reset on success or failure, and reset errors are ignored so
                    // Dispose still runs.
                    try { link.HardReset(); } catch { }
                    link.Dispose();
                }
            }
            else Log("no CH340 port found (" + ports.Count + " ports)");

            // All results are applied together on the UI thread; _scanning is cleared there, so a
            // recheck clicked in the meantime is ignored.
            Ui(delegate
            {
                _scanning = false;
                _ports = ports;
                _port = best;
                _connected = ok;
                _devVersion = version;
                RefreshDevice();
            });
        }

        /// <summary>
        /// When connected, shows the version as "v" plus the string, or nothing if it is empty.
        /// Otherwise shows the plug hint when no port was found, and the connection-failed text
        /// when a port was found but the probe failed.
        /// </summary>
        private void RefreshDevice()
        {
            if (_connected)
            {
                _devLabel.Text = I18n.T("dev_connected");
                _devLabel.ForeColor = Palette.Ok;
                SetPill(I18n.T("dev_connected"), Pill.Kind.Ok);
                _hint2.SetText(string.IsNullOrEmpty(_devVersion) ? "" : "v" + _devVersion, HintBox.Kind.Normal);
            }
            else
            {
                _devLabel.Text = I18n.T("dev_notfound");
                _devLabel.ForeColor = Palette.Warn;
                SetPill(I18n.T("dev_notfound"), Pill.Kind.Warn);
                _hint2.SetText(_port == null ? I18n.T("hint_plug_usb") : I18n.T("body_conn_failed"), HintBox.Kind.Warn);
            }
        }

        /* ==================== language ==================== */

        private void Retranslate()
        {
            // Stays true until every text below has been reset.
            _switching = true;
            Text = I18n.T("app_title_serial");
            _title.Text = I18n.T("app_product_short");
            _subtitle.Text = I18n.T("app_subtitle");
            _card1.Title = I18n.T("card_firmware"); _card2.Title = I18n.T("card_device"); _card3.Title = I18n.T("card_update");
            _card1.Invalidate(); _card2.Invalidate(); _card3.Invalidate();
            // A loaded file's name and size are kept as they are, since they are not a translation
            // key.
            _fileText.Text = _fw == null ? I18n.T("pkg_none") : _fileText.Text;
            _btnChoose.Text = I18n.T("btn_choose_fw"); _btnRecheck.Text = I18n.T("btn_recheck");
            // Keeps the updating text while a flash is running.
            _btnStart.Text = _busy ? I18n.T("btn_updating") : I18n.T("btn_start");
            _btnAdv.Text = I18n.T("btn_advanced");
            _safety.Text = I18n.T("foot_safety");
            _credit.Text = I18n.T("credit") + "  ·  EVNONEX-SHOP.COM";
            // Repeats the hint that ChooseFirmware sets, chosen by _fw.Merged.
            _hint1.SetText(_fw == null ? I18n.T("hint_choose_fw") : (_fw.Merged ? "0x0 · factory image" : "0x10000 · app image"), HintBox.Kind.Normal);
            RefreshDevice();
            _switching = false;
        }

        /// <summary>
        /// Recomputes the pill's width and right-aligns it again, since a different text changes
        /// its size.
        /// </summary>
        private void SetPill(string text, Pill.Kind kind)
        {
            _pill.SetText(text, kind);
            _pill.AutoSizeToText();
            _pill.Left = W - _pill.Width - 24;
        }

        /* ==================== firmware selection ==================== */

        private void ChooseFirmware()
        {
            // Changing the image during a flash is refused; FlashWorker holds its own reference
            // captured in OnStart.
            if (_busy) return;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = I18n.T("fd_title");
                dlg.Filter = I18n.T("ft_bin") + " (*.bin)|*.bin|" + I18n.T("ft_all") + " (*.*)|*.*";
                // Cancelling leaves the current firmware and texts untouched.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // If Firmware.Load throws, control goes to the catch below and the message is
                    // shown in a dark dialog.
                    _fw = Firmware.Load(dlg.FileName);
                    _fileText.Text = System.IO.Path.GetFileName(dlg.FileName) + "   ·   " + _fw.SizeText();
                    _fileText.ForeColor = Palette.Text;
                    _hint1.SetText(_fw.Merged ? "0x0 · factory image" : "0x10000 · app image", HintBox.Kind.Normal);
                    _fileBox.Invalidate();
                    _btnStart.Enabled = true;
                    Log("firmware " + dlg.FileName + " kind=" + (_fw.Merged ? "merged" : "app") + " v=" + _fw.Version);
                }
                catch (Exception ex)
                {
                    // Any earlier selection is dropped, so OnStart will open the file dialog
                    // again.
                    _fw = null;
                    DarkDialog.Info(this, I18n.T("err_fw_title"), ex.Message);
                }
            }
        }

        /* ==================== update ==================== */

        private void OnStart()
        {
            if (_busy) return;
            // Each unmet precondition triggers its own remedy: no firmware opens the file dialog,
            // and no connection starts a rescan. The user is asked to confirm only when both are
            // met.
            if (_fw == null) { ChooseFirmware(); return; }
            if (!_connected || _port == null) { Reconnect(); return; }
            if (!DarkDialog.Confirm(this, I18n.T("confirm_title"), I18n.T("confirm_body"), I18n.T("btn_start"), I18n.T("btn_cancel"))) return;

            // The UI is locked before the thread starts, so a second click cannot start another
            // flash or a scan.
            _busy = true;
            _btnStart.Enabled = false; _btnChoose.Enabled = false; _btnRecheck.Enabled = false;
            _btnStart.Text = I18n.T("btn_updating");
            _bar.Value = 0; _bar.SetState("run");
            _phase.Text = I18n.T("phase_connecting");
            SetPill(I18n.T("btn_updating"), Pill.Kind.Warn);

            // The port name and firmware are captured in locals for the worker thread.
            string portName = _port.Name;
            Firmware fw = _fw;
            Thread t = new Thread(delegate() { FlashWorker(portName, fw); });
            t.IsBackground = true;
            t.Start();
        }

        private void FlashWorker(string portName, Firmware fw)
        {
            bool ok = false;
            string error = null;
            Esp32Link link = new Esp32Link();
            link.Log = Log;
            try
            {
                // Same open, connect, stub and baud sequence as ScanWorker; a step that throws
                // jumps to the catch, and its message is kept for the dialog.
                link.Open(portName, 115200);
                Phase(I18n.T("phase_connecting"));
                link.Connect();
                link.RunStub();
                link.ChangeBaud(460800);
                Phase(I18n.T("phase_writing"));
                // Flash progress of 0 to 100 is scaled to 0 to 95 of the bar, so 50 becomes 47.5
                // and the caption shows 47. The bar is set to 96 once writing ends, and to 100
                // only on success.
                link.Flash(fw.Bytes, fw.Offset, delegate(int pct) { Progress(pct * 0.95); });
                Progress(96);
                Phase(I18n.T("phase_verifying"));
                byte[] descriptor = link.ReadFlash(0x10020u, 64);
                string version = Firmware.VersionFromDesc(descriptor);
                Log("verify version: '" + version + "' (image '" + fw.Version + "')");
                // Verification fails only when both versions are non-empty and differ; if either
                // is empty the write is accepted.
                if (!string.IsNullOrEmpty(fw.Version) && !string.IsNullOrEmpty(version) && version != fw.Version)
                    throw new ApplicationException(I18n.T("body_verify_failed"));

                // Reset happens only after a successful verification; on failure the link is just
                // disposed.
                link.HardReset();
                ok = true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Log("flash failed: " + ex);
            }
            finally
            {
                link.Dispose();
            }

            // Controls are re-enabled on either outcome, and _busy is cleared here on the UI
            // thread before the result dialog opens.
            Ui(delegate
            {
                _busy = false;
                _btnStart.Enabled = true; _btnStart.Text = I18n.T("btn_start");
                _btnChoose.Enabled = true; _btnRecheck.Enabled = true;
                if (ok)
                {
                    _bar.Value = 100; _bar.SetState("done");
                    _phase.Text = I18n.T("phase_done");
                    SetPill(I18n.T("ok_title"), Pill.Kind.Ok);
                    DarkDialog.Info(this, I18n.T("ok_title"), I18n.T("ok_body"));
                }
                else
                {
                    _bar.SetState("fail");
                    _phase.Text = I18n.T("phase_write_failed");
                    SetPill(I18n.T("fail_title"), Pill.Kind.Err);
                    string body = I18n.T("body_write_failed");
                    // When there is an exception message, it is appended below the generic failure
                    // text.
                    if (!string.IsNullOrEmpty(error)) body = body + "\n\n" + error;
                    DarkDialog.Info(this, I18n.T("fail_title"), body);
                }
            });
        }

        private void ShowAdvanced()
        {
            string log;
            // Copies the log under the lock; lines logged while the window is open do not appear.
            lock (_lock) log = _log.ToString();
            // Passes _ports and _port as they were after the last scan.
            using (AdvancedForm adv = new AdvancedForm(log, _ports, _port))
                adv.ShowDialog(this);
        }

        /* ==================== plumbing ==================== */

        private void Ui(MethodInvoker act)
        {
            // Stops posting once the form is disposed; exceptions from BeginInvoke are ignored so
            // worker threads do not fail while the window closes.
            if (IsDisposed) return;
            try { BeginInvoke(act); } catch { }
        }

        private void Log(string line)
        {
            lock (_lock)
            {
                _log.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
                // Once the log passes 60000 characters, the oldest 20000 are dropped, leaving
                // about 40000; the cut falls at a character count, not at a line boundary.
                if (_log.Length > 60000) _log.Remove(0, 20000);
            }
        }

        private void Phase(string text)
        {
            Ui(delegate { _phase.Text = text; });
        }

        /// <summary>
        /// Posts both the bar value and a percentage caption; the caption truncates to an int, so
        /// 47.5 reads 47.
        /// </summary>
        private void Progress(double pct)
        {
            Ui(delegate { _bar.Value = pct; _phase.Text = I18n.T("phase_writing_pct", (int)pct); });
        }
    }

    /* A dark modal dialog — a MessageBox would otherwise
     * punch a white window into an otherwise dark one. */
    public static class DarkDialog
    {
        /// <summary>
        /// Returns true only when the primary button closed the dialog; closing with the title-bar
        /// button gives Cancel.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string title, string body, string ok, string cancel)
        {
            using (DialogForm d = new DialogForm(title, body, ok, cancel, true))
                return d.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>
        /// Shows a single button with the translated OK label and discards the result.
        /// </summary>
        public static void Info(IWin32Window owner, string title, string body)
        {
            using (DialogForm d = new DialogForm(title, body, I18n.T("btn_ok"), null, false))
                d.ShowDialog(owner);
        }
    }

    /// <summary>
    /// A 520-by-230 fixed dialog with a title, a body and right-aligned buttons; each button sets
    /// DialogResult before closing.
    /// </summary>
    public sealed class DialogForm : Form
    {
        public DialogForm(string title, string body, string ok, string cancel, bool withCancel)
        {
            Text = title;
            BackColor = Palette.Panel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(520, 230);

            Label t = new Label { Text = title, Font = Fonts.Bold(12), ForeColor = Palette.Text, AutoSize = false, Location = new Point(22, 18), Size = new Size(ClientSize.Width - 44, 28) };
            Controls.Add(t);
            Label b = new Label { Text = body, Font = Fonts.Body(9.3f), ForeColor = Palette.Muted, AutoSize = false, Location = new Point(22, 54), Size = new Size(ClientSize.Width - 44, 104) };
            Controls.Add(b);

            // The primary button sits 22 pixels from the right and 20 from the bottom: x = 520 −
            // 134 = 386 and y = 230 − 60 = 170.
            EvnonexButton primary = new EvnonexButton { Text = ok, Size = new Size(112, 40), Location = new Point(ClientSize.Width - 134, ClientSize.Height - 60) };
            primary.SetPrimary(true);
            primary.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(primary);

            if (withCancel)
            {
                // Cancel sits left of the primary at x = 520 − 256 = 264; with its 112-pixel width
                // it ends at 376, leaving a 10-pixel gap.
                EvnonexButton c = new EvnonexButton { Text = cancel, Size = new Size(112, 40), Location = new Point(ClientSize.Width - 256, ClientSize.Height - 60) };
                c.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
                Controls.Add(c);
            }
        }
    }

    /* Advanced: the diagnostic log and port detail. */
    public sealed class AdvancedForm : Form
    {
        /// <summary>
        /// Shows a note and the port from the last scan, or the automatic-port text when there is
        /// none. Below them are the read-only log copy and buttons to copy it or close.
        /// </summary>
        public AdvancedForm(string log, List<PortInfo> ports, PortInfo current)
        {
            Text = I18n.T("adv_title");
            BackColor = Palette.Bg;
            ClientSize = new Size(660, 470);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;

            Label head = new Label
            {
                Text = I18n.T("adv_note"), Font = Fonts.Body(8.8f), ForeColor = Palette.Muted,
                AutoSize = false, Location = new Point(18, 14), Size = new Size(ClientSize.Width - 36, 22)
            };
            Controls.Add(head);

            Label portInfo = new Label
            {
                Text = I18n.T("adv_port") + "  " + (current == null ? I18n.T("adv_auto") : current.Display),
                Font = Fonts.Mono(8.8f), ForeColor = Palette.Text, AutoSize = false,
                Location = new Point(18, 38), Size = new Size(ClientSize.Width - 36, 20)
            };
            Controls.Add(portInfo);

            TextBox box = new TextBox
            {
                Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true,
                BackColor = Color.FromArgb(0xff, 0x05, 0x08, 0x07), ForeColor = Color.FromArgb(0xff, 0xa9, 0xc4, 0xb4),
                BorderStyle = BorderStyle.FixedSingle, Font = Fonts.Mono(8.5f),
                Location = new Point(18, 64), Size = new Size(ClientSize.Width - 36, 326), Text = log
            };
            Controls.Add(box);

            EvnonexButton close = new EvnonexButton { Text = I18n.T("btn_close"), Size = new Size(112, 38), Location = new Point(ClientSize.Width - 130, 406) };
            close.Click += delegate { Close(); };
            Controls.Add(close);

            EvnonexButton copy = new EvnonexButton { Text = I18n.T("adv_copy"), Size = new Size(112, 38), Location = new Point(130, 406) };
            copy.Click += delegate
            {
                // Clipboard failures are ignored, so the copy button never raises an error.
                try { Clipboard.SetText(box.Text); } catch { }
            };
            Controls.Add(copy);
        }
    }
}
