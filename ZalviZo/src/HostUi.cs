/*
 * Builds the host's borderless main window and tray icon. The window shows the device ID and the
 * spaced password, binds three toggles to Program.Cfg, and shows whether a peer session is live. A
 * one-second timer calls RefreshAll, which re-reads settings, password, trust count and the
 * session (or Preview) into the labels, tray icon and floating banner. ApplyTexts resets every
 * text after a language change and re-lays out controls sized by their text. Local clipboard
 * changes go to the peer, while SetClipboard writes peer text and records it so it is not echoed
 * back.
 */
using System.Drawing.Drawing2D;

namespace ZalviZo;

/// <summary>Main window: device ID and password, settings toggles, filled status badge, tray menu.</summary>
internal sealed class HostUi : Form
{
    readonly NotifyIcon tray;
    readonly Label lblIdT, lblId, lblPassT, lblPass, lblPassHint;
    readonly Label lblAllow, lblAllowSub, lblUnatt, lblUnattSub, lblAuto;
    readonly Label lblStatus, lblWho;
    readonly LinkLabel lnkRenew, lnkFixed, lnkHistory, lnkAbout, lnkLang, lnkTrust;
    readonly Label lblSecure, lblVer, lblTitle;
    readonly Toggle tgAllow, tgUnatt, tgAuto;
    readonly Panel statusBox; readonly PillButton btnKick;
    readonly System.Windows.Forms.Timer tick;
    BannerForm? banner;
    /// <summary>
    /// Stored from the constructor argument; visibility itself is governed by allowShow.
    /// </summary>
    readonly bool startHidden;
    /// <summary>
    /// Starts false for a hidden start so SetVisibleCore refuses to show the form until ShowMain
    /// sets it.
    /// </summary>
    bool allowShow;
    /// <summary>
    /// Green tray icon, built on first use by RefreshAll and reused on every later tick.
    /// </summary>
    Icon? trayBusy;

    /// <summary>
    /// When set, CurrentInfo returns this instead of the live session, so the window draws as busy
    /// without a peer; RefreshAll shows no banner while it is set.
    /// </summary>
    public (string Name, string Dev, DateTime Since)? Preview;

    /// <summary>
    /// hidden keeps the window from appearing until the tray opens it; embed builds the tray icon
    /// but leaves it invisible.
    /// </summary>
    public HostUi(bool hidden = false, bool embed = false)
    {
        startHidden = hidden;
        allowShow = !hidden;
        Text = L.T("app");
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(640, 430);
        BackColor = Color.White; Icon = Theme.MakeIcon(Theme.Blue);
        Font = Theme.F(10F);

        // ===== custom title bar (borderless) =====
        var bar = new Panel { Bounds = new Rectangle(0, 0, 640, 52), BackColor = Theme.Blue };
        lblTitle = new Label { Text = L.T("app"), ForeColor = Color.White, Font = Theme.F(14F, FontStyle.Bold), AutoSize = true, Location = new Point(22, 12) };
        var xMin = new Label { Text = "—", ForeColor = Color.White, Font = Theme.F(13F), AutoSize = true, Location = new Point(566, 12), Cursor = Cursors.Hand };
        var xClose = new Label { Text = "✕", ForeColor = Color.White, Font = Theme.F(13F), AutoSize = true, Location = new Point(604, 12), Cursor = Cursors.Hand };
        // Both buttons only hide the window; closing is handled through the tray Exit item.
        xMin.Click += (_, _) => Hide(); xClose.Click += (_, _) => Hide();
        MouseEventHandler drag = (_, e) =>
        {
            // Only a left-button press on the blue bar or the title starts the drag; mouse capture
            // is released before the message is sent to this window's own handle.
            if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
        };
        bar.MouseDown += drag; lblTitle.MouseDown += drag;
        bar.Controls.AddRange(new Control[] { lblTitle, xMin, xClose });
        Controls.Add(bar);

        // ===== device ID / password block =====
        lblIdT = AddLabel(L.T("devid"), 26, 72, 10.5F, Theme.Sub);
        // Fmt3 splits a nine-character ID into groups of three.
        lblId = AddLabel(Fmt3(Program.DeviceId), 22, 94, 26F, Theme.Ink, FontStyle.Bold);
        lblPassT = AddLabel(L.T("pass"), 26, 160, 10.5F, Theme.Sub);
        lblPass = AddLabel("", 22, 182, 24F, Theme.Ink, FontStyle.Bold);
        lnkRenew = AddLink(L.T("renew"), 232, 196, 11F);
        // Makes a new password, then refreshes at once instead of waiting up to a second for the
        // timer.
        lnkRenew.Click += (_, _) => { Program.NewPassword(true); RefreshAll(); };
        lblPassHint = AddLabel(L.T("renewHint"), 26, 238, 9.5F, Theme.Sub);

        // ===== settings block =====
        lblAllow = AddLabel(L.T("allow"), 336, 70, 13F, Theme.Ink, FontStyle.Bold);
        lblAllow.AutoSize = false; lblAllow.Size = new Size(222, 28); lblAllow.AutoEllipsis = true;
        lblAllowSub = AddLabel(L.T("allowSub"), 337, 98, 9.5F, Theme.Sub);
        tgAllow = new Toggle { Location = new Point(566, 74) }; Controls.Add(tgAllow);

        lblUnatt = AddLabel(L.T("unatt"), 336, 128, 13F, Theme.Ink, FontStyle.Bold);
        lblUnatt.AutoSize = false; lblUnatt.Size = new Size(222, 28); lblUnatt.AutoEllipsis = true;
        lblUnattSub = AddLabel(L.T("unattSub"), 337, 156, 9.5F, Theme.Sub);
        tgUnatt = new Toggle { Location = new Point(566, 132) }; Controls.Add(tgUnatt);
        lnkFixed = AddLink("", 337, 178, 9.5F);
        lnkTrust = AddLink("", 337, 196, 9.5F);

        lblAuto = AddLabel(L.T("autostart"), 336, 216, 13F, Theme.Ink, FontStyle.Bold);
        lblAuto.AutoSize = false; lblAuto.Size = new Size(222, 28); lblAuto.AutoEllipsis = true;
        tgAuto = new Toggle { Location = new Point(566, 214) }; Controls.Add(tgAuto);

        Controls.Add(new Label { Bounds = new Rectangle(22, 268, 596, 1), BackColor = Theme.Line });

        // ===== status badge (solid fill, no border) =====
        statusBox = new Panel { Bounds = new Rectangle(22, 284, 596, 84), BackColor = Color.White };
        statusBox.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The same CurrentInfo test as RefreshAll, so the fill colour agrees with the status
            // text.
            bool busy = CurrentInfo() != null;
            using var pth = Theme.Round(new RectangleF(0, 0, statusBox.Width - 1, statusBox.Height - 1), 12F);
            using (var br = new SolidBrush(busy ? Theme.GreenBg : Theme.Soft)) g.FillPath(br, pth);
            using var dot = new SolidBrush(busy ? Theme.Green : Color.FromArgb(176, 181, 190));
            // Dot coordinates are in 96-DPI units and scaled by the real DPI: at 144 DPI s is 1.5
            // and the dot is drawn at (33, 30), 21 pixels wide.
            float s = g.DpiX / 96F;
            g.FillEllipse(dot, 22 * s, 20 * s, 14 * s, 14 * s);
        };
        lblStatus = new Label { Location = new Point(48, 13), AutoSize = true, Font = Theme.F(13F, FontStyle.Bold), BackColor = Color.Transparent };
        lblWho = new Label { Location = new Point(50, 47), AutoSize = true, Font = Theme.F(10.5F), ForeColor = Theme.Ink, BackColor = Color.Transparent };
        btnKick = new PillButton { Text = L.T("disconnect"), Bounds = new Rectangle(456, 18, 120, 48), Fill = Theme.Red, Font = Theme.F(12F, FontStyle.Bold) };
        // Ends the session, then refreshes so the badge returns to idle without waiting for the
        // timer.
        btnKick.Click += (_, _) => { Program.Kick(); RefreshAll(); };
        statusBox.Controls.AddRange(new Control[] { lblStatus, lblWho, btnKick });
        Controls.Add(statusBox);

        // ===== footer =====
        lnkHistory = AddLink(L.T("history"), 24, 384); lnkAbout = AddLink(L.T("about"), 120, 384); lnkLang = AddLink("", 190, 384);
        lblSecure = AddLabel(L.T("secure"), 470, 386, 9.5F, Theme.Sub);
        lblVer = AddLabel("", 26, 408, 8.5F, Theme.Sub);
        lnkHistory.Click += (_, _) => new HistoryForm().Show(this);
        lnkAbout.Click += (_, _) => MessageBox.Show(this, L.T("aboutText") + "\n\n" + string.Format(L.T("version"), "0.4.1"), L.T("app"));
        lnkLang.Click += (_, _) =>
        {
            // Cycles zh to es to en; "en" or any other value goes back to zh.
            Program.Cfg.Lang = L.Lang == "zh" ? "es" : L.Lang == "es" ? "en" : "zh";
            // The new language is saved, then ApplyTexts rewrites every text and re-lays out the
            // footer and status box.
            L.Init(Program.Cfg.Lang); Program.Cfg.Save(); ApplyTexts();
        };

        // RefreshAll right after reads the setting back, so the toggle always ends up showing the
        // stored value.
        tgAllow.Changed += (_, _) => { Program.Cfg.AllowRemote = tgAllow.On; Program.OnSettingsChanged(); RefreshAll(); };
        tgUnatt.Changed += (_, _) =>
        {
            // Unattended access cannot be turned on without a fixed password. If none is stored
            // and the dialog is cancelled, the toggle is set back, and the setting is neither
            // changed nor saved. The click's value is kept, as the once-a-second refresh resets
            // the toggle from the settings while the dialog is open.
            bool on = tgUnatt.On;
            if (on && Program.Cfg.FixedHash.Length == 0 && !AskFixed()) { tgUnatt.On = false; return; }
            Program.Cfg.Unattended = on; Program.OnSettingsChanged(); RefreshAll();
        };
        // OnSettingsChanged runs only when a new fixed password was saved; the link text is
        // refreshed either way.
        lnkFixed.Click += (_, _) => { if (AskFixed()) Program.OnSettingsChanged(); RefreshAll(); };
        lnkTrust.Click += (_, _) => { using var f = new TrustForm(); f.ShowDialog(this); RefreshAll(); };
        // Autostart failures are swallowed, so the setting is still saved even if ApplyAutoStart
        // throws.
        tgAuto.Changed += (_, _) => { Program.Cfg.AutoStart = tgAuto.On; try { HostSettings.ApplyAutoStart(tgAuto.On); } catch { } Program.Cfg.Save(); };

        tray = new NotifyIcon { Icon = Icon, Text = L.T("app"), Visible = !embed };
        tray.DoubleClick += (_, _) => ShowMain();
        BuildTrayMenu();
        tick = new System.Windows.Forms.Timer { Interval = 1000 };
        // The timer keeps the window in step with session and settings changes made elsewhere,
        // such as a peer connecting.
        tick.Tick += (_, _) => RefreshAll(); tick.Start();
        ApplyTexts();
    }

    /// <summary>
    /// Menu items take their texts when built, so ApplyTexts calls this again after a language
    /// change.
    /// </summary>
    void BuildTrayMenu()
    {
        var m = new ContextMenuStrip();
        m.Items.Add(L.T("show"), null, (_, _) => ShowMain());
        m.Items.Add(L.T("disconnect"), null, (_, _) => Program.Kick());
        m.Items.Add(new ToolStripSeparator());
        // Ends any session and hides the icon first, because Environment.Exit ends the process
        // without running OnFormClosing.
        m.Items.Add(L.T("exit"), null, (_, _) => { Program.Kick(); tray.Visible = false; Environment.Exit(0); });
        tray.ContextMenuStrip = m;
    }

    void ShowMain() { allowShow = true; Show(); WindowState = FormWindowState.Normal; Activate(); }
    protected override void SetVisibleCore(bool value)
    {
        // While showing is not allowed the form stays hidden, but its handle is still created, so
        // BeginInvoke, the clipboard listener and WndProc work from the start.
        if (!allowShow) { value = false; if (!IsHandleCreated) CreateHandle(); }
        base.SetVisibleCore(value);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool AddClipboardFormatListener(IntPtr h);
    /// <summary>
    /// If registering the clipboard listener throws, the timer poll below takes over.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); try { AddClipboardFormatListener(Handle); } catch { PollClipboard(); } }
    /// <summary>Mono has no clipboard listener: a timer feeds WndProc a WM_CLIPBOARDUPDATE whenever the clipboard text changes.</summary>
    void PollClipboard()
    {
        string? seen = null; var t = new System.Windows.Forms.Timer { Interval = 500 };
        // seen is null on the first tick, so the first reading only records the current text; each
        // later change sends one WM_CLIP through WndProc. All clipboard errors are ignored.
        t.Tick += (_, _) => { try { var s = Clipboard.ContainsText() ? Clipboard.GetText() : ""; if (seen != null && s != seen) { var m = Message.Create(Handle, WM_CLIP, IntPtr.Zero, IntPtr.Zero); WndProc(ref m); } seen = s; } catch { } };
        t.Start();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Line);
        // The form has no border, so a one-pixel line is drawn round the client area.
        e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    /// <summary>
    /// "123456789" becomes "123 456 789"; any other length is returned unchanged.
    /// </summary>
    static string Fmt3(string s) => s.Length == 9 ? s[..3] + " " + s.Substring(3, 3) + " " + s[6..] : s;

    void ApplyTexts()
    {
        Text = L.T("app");
        lblTitle.Text = L.T("app");
        tray.Text = L.T("app");
        lblIdT.Text = L.T("devid");
        lblPassT.Text = L.T("pass");
        lnkRenew.Text = L.T("renew"); lblPassHint.Text = L.T("renewHint");
        lblAllow.Text = L.T("allow"); lblAllowSub.Text = L.T("allowSub");
        lblUnatt.Text = L.T("unatt"); lblUnattSub.Text = L.T("unattSub");
        lblAuto.Text = L.T("autostart");
        btnKick.Text = L.T("disconnect");
        lnkHistory.Text = L.T("history"); lnkAbout.Text = L.T("about");
        lnkLang.Text = L.T("lang") + "：" + (L.Lang == "zh" ? "中文" : L.Lang == "es" ? "Español" : "English");
        // Footer links are chained by their new widths: About starts 16 pixels after History ends,
        // and Language 16 after About.
        lnkAbout.Left = lnkHistory.Left + lnkHistory.PreferredWidth + 16;
        lnkLang.Left = lnkAbout.Left + lnkAbout.PreferredWidth + 16;
        // The button is at least 2.5 times its height wide, or its text width plus its height: at
        // height 48 a text 80 wide gives max(120, 128) = 128.
        btnKick.Width = Math.Max(btnKick.Height * 5 / 2, TextRenderer.MeasureText(btnKick.Text, btnKick.Font).Width + btnKick.Height);
        // Right-aligned with half the height as margin: 596 − 128 − 24 = 444; lblWho is then sized
        // to stop 8 pixels before it (444 − 50 − 8 = 386).
        btnKick.Left = statusBox.ClientSize.Width - btnKick.Width - btnKick.Height / 2;
        lblWho.AutoSize = false; lblWho.AutoEllipsis = true;
        lblWho.Size = new Size(btnKick.Left - lblWho.Left - 8, lblWho.PreferredHeight);
        lblSecure.Text = L.T("secure");
        // Right-aligned with a 22-pixel margin from the client edge.
        lblSecure.Left = ClientSize.Width - lblSecure.PreferredWidth - 22;
        lblVer.Text = string.Format(L.T("version"), "0.4.1");
        BuildTrayMenu();
        RefreshAll();
    }

    (string Name, string Dev, DateTime Since)? CurrentInfo()
    {
        // Preview takes precedence over the live session, which is read from Program.Current.
        if (Preview != null) return Preview;
        var p = Program.Current;
        return p == null ? null : (p.Name, p.Dev, p.Since);
    }

    void RefreshAll()
    {
        // A six-character password is shown as two groups of three, "123456" as "123 456"; other
        // lengths are shown as they are.
        lblPass.Text = Program.Password.Length == 6 ? Program.Password.Substring(0, 3) + " " + Program.Password.Substring(3) : Program.Password;
        // The renew link follows the password's current width, which changes with the digits and
        // the font.
        lnkRenew.Left = lblPass.Left + lblPass.PreferredWidth + 10;
        tgAllow.On = Program.Cfg.AllowRemote;
        tgUnatt.On = Program.Cfg.Unattended;
        tgAuto.On = Program.Cfg.AutoStart;
        // The fixed-password link shows while unattended access is on or a fixed password is
        // stored.
        lnkFixed.Visible = Program.Cfg.Unattended || Program.Cfg.FixedHash.Length > 0;
        lnkFixed.Text = L.T(Program.Cfg.FixedHash.Length > 0 ? "fixedSet" : "fixedNone");
        int tn = Trust.Valid().Count;
        // Hidden when no grant is valid; otherwise its text carries the count.
        lnkTrust.Visible = tn > 0; lnkTrust.Text = string.Format(L.T("trusted"), tn);

        var info = CurrentInfo();
        if (info != null)
        {
            lblStatus.Text = L.T("beingCtl"); lblStatus.ForeColor = Theme.Green;
            // Whole minutes since the session began, truncated: 12.9 minutes shows as 12.
            int mins = (int)(DateTime.Now - info.Value.Since).TotalMinutes;
            lblWho.Text = info.Value.Name + (info.Value.Dev.Length > 0 ? " · " + info.Value.Dev : "") + " · " + string.Format(L.T("connFor"), mins);
            // The green icon is built only once and cached in trayBusy.
            btnKick.Visible = true; tray.Icon = trayBusy ??= Theme.MakeIcon(Theme.Green);
            // A tooltip longer than 63 characters is replaced by the app name instead of being
            // set.
            var tip = string.Format(L.T("banner"), info.Value.Name); tray.Text = tip.Length > 63 ? L.T("app") : tip;
        }
        else
        {
            lblStatus.Text = L.T(Program.Cfg.AllowRemote ? "idle" : "idleOff"); lblStatus.ForeColor = Theme.Sub;
            lblWho.Text = ""; btnKick.Visible = false; tray.Icon = Icon; tray.Text = L.T("app");
        }
        statusBox.Invalidate();

        // Floating banner is a live indicator, not a preview thing.
        if (Preview == null && info != null)
        {
            // One banner is created per session and its name updated each tick; it is closed and
            // disposed when the session ends or Preview is set.
            banner ??= new BannerForm();
            banner.SetName(info.Value.Name);
            if (!banner.Visible) banner.Show();
        }
        else if (banner != null) { banner.Close(); banner.Dispose(); banner = null; }
    }

    /// <returns>whether a new fixed password was saved</returns>
    bool AskFixed()
    {
        using var f = new FixedPassForm();
        if (f.ShowDialog(this) != DialogResult.OK) return false;
        // Only the hash of the device ID and the entered value is stored.
        Program.Cfg.FixedHash = HostSettings.Hash(Program.DeviceId, f.Value);
        Program.Cfg.Trusted.Clear(); Program.Cfg.Save();   // every old grant is now gone
        return true;
    }

    /// <summary>
    /// Shows a consent form without blocking and returns a task that completes with the form's
    /// Result when it closes. BeginInvoke moves the form's creation onto the UI thread, so this may
    /// be called from any thread.
    /// </summary>
    public Task<string> AskConsent(string name, string dev, string ip)
    {
        // Continuations run asynchronously, so code awaiting the answer does not run inside the
        // FormClosed handler on the UI thread.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        BeginInvoke(new Action(() =>
        {
            var f = new ConsentForm(name, dev, ip, false);
            f.FormClosed += (_, _) => tcs.TrySetResult(f.Result);
            f.Show();
        }));
        return tcs.Task;
    }

    const int WM_CLIP = 0x031D;

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_CLIP)
        {
            // Text goes to the peer only if a session exists and the text is non-empty and differs
            // from what SetClipboard last wrote, so peer text is not sent back; clipboard errors
            // are ignored.
            try { var p = Program.Current; if (p != null && Clipboard.ContainsText()) { var t = Clipboard.GetText(); if (t != lastClipSet && t.Length > 0) p.SendClip(t); } } catch { }
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Last text written by SetClipboard, compared by WndProc to tell the peer's own change from a
    /// local copy.
    /// </summary>
    string lastClipSet = "";
    /// <summary>Sets the local clipboard without sending the change back to the peer.</summary>
    public void SetClipboard(string s) => BeginInvoke(new Action(() =>
    {
        // Up to five attempts 30 ms apart while the clipboard throws ExternalException, at most
        // about 150 ms of waiting; the loop stops at the first success.
        for (int i = 0; i < 5; i++)
        {
            // lastClipSet is set before writing, so the update message that follows is already
            // recognized as the peer's. Empty text clears the clipboard.
            try { lastClipSet = s; if (s.Length == 0) Clipboard.Clear(); else Clipboard.SetText(s); break; }
            catch (System.Runtime.InteropServices.ExternalException) { System.Threading.Thread.Sleep(30); }
        }
    }));

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close only hides the window; other close reasons hide the tray icon and let the
        // form close.
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
        tray.Visible = false; base.OnFormClosing(e);
    }

    #region Screenshot harness

    /// <summary>
    /// For each of three languages, saves PNGs of the busy and idle main window, a consent form,
    /// the banner and the history window into dir.
    /// </summary>
    public static void RenderShots(string dir)
    {
        var ctx = new ShotContext { dir = dir };
        Directory.CreateDirectory(ctx.dir);
        // Password is renewed with false before any window is built, so every shot has a password
        // to show.
        Program.NewPassword(false);
        foreach (var lang in new[] { "zh", "es", "en" })
        {
            L.Init(lang);
            // The preview session began 12 minutes ago, so the busy shot reads 12 minutes.
            var ui = new HostUi(embed: false) { Preview = ("王小明", "示例办公手机", DateTime.Now.AddMinutes(-12)) };
            ui.ApplyTexts();
            Snap(ui, "host-" + lang, ref ctx);
            // Clearing Preview and refreshing by hand gives the idle state without waiting for the
            // timer.
            ui.Preview = null; ui.RefreshAll();
            Snap(ui, "host-idle-" + lang, ref ctx);
            // Each language builds a new HostUi, so the previous one's tray icon is hidden.
            ui.tray.Visible = false;

            Snap(new ConsentForm("示例技术支持", "电脑网页", "192.168.1.20", true), "consent-" + lang, ref ctx);
            var b = new BannerForm(); b.SetName("王小明"); Snap(b, "banner-" + lang, ref ctx);
            Snap(new HistoryForm(), "history-" + lang, ref ctx);
        }
    }

    Label AddLabel(string t, int x, int y, float size, Color c, FontStyle st = FontStyle.Regular)
    {
        var l = new Label { Text = t, Location = new Point(x, y), AutoSize = true, Font = Theme.F(size, st), ForeColor = c, BackColor = Color.Transparent };
        Controls.Add(l); return l;
    }
    LinkLabel AddLink(string t, int x, int y, float size = 10F)
    {
        var l = new LinkLabel
        {
            Text = t,
            Location = new Point(x, y),
            AutoSize = true,
            Font = Theme.F(size),
            LinkColor = Theme.Blue,
            ActiveLinkColor = Theme.Blue,
            LinkBehavior = LinkBehavior.HoverUnderline,
            BackColor = Color.Transparent
        };
        Controls.Add(l); return l;
    }

    static void Snap(Form c, string name, ref ShotContext ctx)
    {
        // Forms are placed far off-screen so capturing them shows nothing on the desktop.
        c.StartPosition = FormStartPosition.Manual; c.Location = new Point(-5000, -5000);
        c.ShowInTaskbar = false; c.Show(); Application.DoEvents();
        // The off-screen location is set again after the first message pump, so the form is still
        // off-screen for the capture.
        c.Location = new Point(-5000, -5000); Application.DoEvents();
        using var bmp = new Bitmap(c.Width, c.Height);
        c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
        bmp.Save(Path.Combine(ctx.dir, name + ".png"));
        // Other forms are closed after capture; the HostUi is left open because RenderShots still
        // uses it.
        if (c is not HostUi) c.Close();
    }

    /// <summary>
    /// Carries the output directory to Snap.
    /// </summary>
    struct ShotContext { public string dir; }

    #endregion
}
