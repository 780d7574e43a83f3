/*
 * Builds the WinForms windows that the controlled machine shows during a remote-control session,
 * and picks the H.264 encoder. BannerForm stays pinned to the top of the screen while control is
 * active, and its button calls Program.Kick. ConsentForm reports the user's answer through its
 * Result string. FixedPassForm collects a password, while HistoryForm and TrustForm list records
 * read from History and Trust. InputProbeForm appends every input event it receives to a log file.
 * EncoderFactory keeps one process-wide flag, so after the first hardware failure every later
 * Create call goes straight to the software encoder.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
namespace ZalviZo;
/// <summary>
/// “控制中”横条 —— 尺寸在构造时定好，悬挂在屏幕顶边正中；本窗口不请求激活，得不到键盘焦点，
/// 右侧一个“断开”按钮随时可用。
/// </summary>
internal sealed class BannerForm : Form
{
    /// <summary>
    /// Label width and button position are recomputed in SetName, so the bounds given here are only
    /// the starting layout.
    /// </summary>
    readonly Label lbl;
    readonly PillButton btn;
    public BannerForm()
    {
        FormBorderStyle = FormBorderStyle.None; // 纯功能条，无标题栏
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;  // 贴屏铺在顶边中央（OnShown 再定位）
        AutoScaleMode = AutoScaleMode.Dpi;         // 跟随屏幕 DPI 自动放大
        AutoScaleDimensions = new SizeF(96, 96);
        BackColor = Color.FromArgb(0x0F, 0x9D, 0x58);
        // Starting layout: the label covers 16–396 and the button 404–508, which leaves a 12px
        // right margin inside 520.
        ClientSize = new Size(520, 40);            // 建窗即定像素尺寸，绝不出现“默认几百像素再收窄”的闪烁
        lbl = new Label
        {
            AutoSize = false, Bounds = new Rectangle(16, 0, 380, 40), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            ForeColor = Color.White, Font = Theme.F(10.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true
        };
        btn = new PillButton { Text = L.T("disconnect"), Bounds = new Rectangle(404, 5, 104, 30), Fill = Color.White, Fore = Theme.Red, Font = Theme.F(10f, FontStyle.Bold) };
        btn.Click += (_, _) => Program.Kick();
        Controls.AddRange(new Control[] { lbl, btn });
    }
    /// <summary>
    /// SetName relays out the bar only when the formatted text changes, so repeated calls with the
    /// same name cost nothing.
    /// </summary>
    public void SetName(string name)
    {
        var txt = string.Format(L.T("banner"), name);
        if (lbl.Text != txt)
        {
            // The button caption is reread from L.T together with the label, and its width below
            // depends on that caption.
            lbl.Text = txt; btn.Text = L.T("disconnect");
            // Button width is three times its height or the caption width plus one height,
            // whichever is larger; with height 30 and a 50px caption, max(90, 80) gives 90.
            int bw = Math.Max(btn.Height * 3, TextRenderer.MeasureText(btn.Text, btn.Font).Width + btn.Height);
            // Text width is capped at two thirds of the primary screen width (1280 on a 1920
            // screen); longer names are cut by AutoEllipsis.
            int tw = Math.Min(TextRenderer.MeasureText(txt, lbl.Font).Width + 8,
                              Screen.PrimaryScreen!.Bounds.Width * 2 / 3);
            int m = lbl.Left;
            // The label's left offset is reused as all three margins; with m 16, tw 300 and bw 104
            // the width is 16+300+16+104+16 = 452.
            ClientSize = new Size(m + tw + m + bw + m, ClientSize.Height);   // 条长度跟随文字+按钮，两边等距
            lbl.Width = tw; btn.Width = bw; btn.Left = m + tw + m;
            // Before the handle exists, OnShown does the centering. After it, the bar is
            // recentered here and its Region is rebuilt, because the clip shape depends on Width.
            if (IsHandleCreated) { var a = Screen.PrimaryScreen!.Bounds; Left = a.Left + (a.Width - Width) / 2; ApplyRegion(); }
        }
    }
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        // OR-ing keeps the styles from base.CreateParams and only adds the three listed bits.
        get { var cp = base.CreateParams; cp.ExStyle |= 0x08000088; return cp; }   // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
    }
    [DllImport("user32.dll")]
    static extern bool SetWindowDisplayAffinity(IntPtr h, uint a);

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        var a = Screen.PrimaryScreen!.Bounds;
        // Width here already includes DPI scaling, so the centering uses the real pixel size.
        Location = new Point(a.Left + (a.Width - Width) / 2, a.Top);   // 悬挂在屏幕顶边正中（ClientSize 已在构造时定死，不在此刻才重排）
        // The bool result is ignored and exceptions are swallowed, so a failed call leaves the
        // banner visible but does not stop it from showing.
        try { SetWindowDisplayAffinity(Handle, 0x11); } catch { }      // WDA_EXCLUDEFROMCAPTURE：采集端拿不到，画面里没有这条
        ApplyRegion();
    }
    private void ApplyRegion()
    {
        // 顶边紧贴屏幕 → 上缘两角不做圆角；下缘两端加进 12px 再以 12px 圆角裁切，整条形似倒置胶囊
        using var gp = Theme.Round(new RectangleF(0, -12, Width, Height + 12), 12);
        // The Region is built from the current Width and Height, so it must be rebuilt after every
        // size change.
        Region = new Region(gp);
    }
}
/// <summary>
/// 「允许同事控制你的电脑？」—— 置顶显示但不抢焦点。
/// 左键点「是」才算同意；30 秒无操作视为超时。
/// </summary>
internal sealed class ConsentForm : Form
{
    /// <summary>
    /// Only the two buttons set "yes" or "no", so closing the window any other way reports
    /// "timeout".
    /// </summary>
    public string Result { get; private set; } = "timeout";
    readonly Label lblCount;
    readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    /// <summary>
    /// Seconds remaining. Each timer tick takes one off, so 30 ticks of 1000 ms end the prompt.
    /// </summary>
    int left = 30;
    /// <param name="preview">预览模式：只渲染窗体，不起倒计时，测试与截图用。</param>
    public ConsentForm(string name, string dev, string ip, bool preview = false)
    {
        FormBorderStyle = FormBorderStyle.None; TopMost = true; StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true;
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        Text = L.T("app"); Icon = Theme.MakeIcon(Theme.Blue);
        BackColor = Color.White; ClientSize = new Size(560, 400);
        var title = new Label { Text = "  " + L.T("app"), Bounds = new Rectangle(0, 0, 560, 56), BackColor = Theme.Blue, ForeColor = Color.White, Font = Theme.F(13, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        var t1 = new Label { Text = string.Format(L.T("askTitle"), name), Bounds = new Rectangle(20, 78, 520, 40), Font = Theme.F(16, FontStyle.Bold), ForeColor = Theme.Ink, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
        // The device name and a separator come before the IP only when dev is non-empty; otherwise
        // only the IP is shown.
        var t2 = new Label { Text = string.Format(L.T("askFrom"), (dev.Length > 0 ? dev + " · " : "") + ip), Bounds = new Rectangle(20, 122, 520, 28), Font = Theme.F(11), ForeColor = Theme.Sub, TextAlign = ContentAlignment.MiddleCenter };
        var t3 = new Label { Text = L.T("askInfo"), Bounds = new Rectangle(50, 162, 460, 72), Font = Theme.F(10.5f), ForeColor = Theme.Ink, BackColor = Theme.Soft, Padding = new Padding(14, 8, 14, 8) };
        lblCount = new Label { Bounds = new Rectangle(20, 246, 520, 26), Font = Theme.F(10.5f), ForeColor = Theme.Orange, TextAlign = ContentAlignment.MiddleCenter };
        // Both buttons have TabStop off, so neither can be reached with Tab; an answer needs a
        // click.
        var yes = new PillButton { Text = L.T("yes"), Bounds = new Rectangle(50, 286, 220, 64), Fill = Theme.Blue, Font = Theme.F(14, FontStyle.Bold), TabStop = false };
        var no = new PillButton { Text = L.T("no"), Bounds = new Rectangle(290, 286, 220, 64), Fill = Color.White, Fore = Theme.Ink, Border = Theme.Line, Font = Theme.F(14, FontStyle.Bold), TabStop = false };
        yes.Click += (_, _) => { Result = "yes"; Close(); };
        no.Click += (_, _) => { Result = "no"; Close(); };
        Controls.AddRange(new Control[] { title, t1, t2, t3, lblCount, yes, no });
        // Called once before the timer starts, so the label shows 30 right away rather than after
        // the first tick.
        UpdateCount();
        // When left reaches 0 the label shows 0, Result is set to "timeout" and the form closes.
        timer.Tick += (_, _) => { left--; UpdateCount(); if (left <= 0) { Result = "timeout"; Close(); } };
        if (!preview) timer.Start();      // 预览模式不起倒计时，窗体保持打开供截图
    }
    private void UpdateCount() => lblCount.Text = string.Format(L.T("askCount"), left);
    // 显示时不抢前台焦点，不打断主人当前正在操作的窗口
    protected override bool ShowWithoutActivation => true;
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var p = new Pen(Theme.Line);
        e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }
    /// <summary>
    /// Stopping the timer here keeps ticks from calling Close again on a form that is already
    /// closed.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { timer.Stop(); base.OnFormClosed(e); }
}
/// <summary>主人自己设置的固定口令：至少 8 个字符，两次输入一致才确认。</summary>
internal sealed class FixedPassForm : Form
{
    readonly TextBox tb1, tb2;
    readonly Label msg;
    /// <summary>
    /// Only meaningful after DialogResult.OK, which is reached only when both checks in the OK
    /// handler pass.
    /// </summary>
    public string Value => tb1.Text;
    public FixedPassForm()
    {
        Text = L.T("app"); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(380, 200); Font = Theme.F(10);
        BackColor = Color.White;
        var l1 = new Label { Text = L.T("setFixed"), Location = new Point(20, 16), AutoSize = true };
        tb1 = new TextBox { Location = new Point(20, 46), Width = 340, UseSystemPasswordChar = true };
        tb2 = new TextBox { Location = new Point(20, 82), Width = 340, UseSystemPasswordChar = true };
        msg = new Label { Location = new Point(20, 114), AutoSize = true, ForeColor = Theme.Red };
        var ok = new Button { Text = L.T("ok"), Location = new Point(20, 146), Size = new Size(110, 36) };
        var no = new Button { Text = L.T("cancel"), Location = new Point(140, 146), Size = new Size(110, 36), DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) =>
        {
            // Length counts UTF-16 chars, so a character outside the BMP counts as two.
            if (tb1.Text.Length < 8) { msg.Text = L.T("tooShort"); return; }
            // When the entries differ the message shows "≠" and DialogResult stays unset, so the
            // dialog stays open for another try.
            if (tb1.Text != tb2.Text) { msg.Text = "≠"; return; }
            DialogResult = DialogResult.OK;
        };
        Controls.AddRange(new Control[] { l1, tb1, tb2, msg, ok, no });
        // Enter runs the same validation as clicking OK; Esc closes the dialog with Cancel.
        AcceptButton = ok; CancelButton = no;
    }
}
/// <summary>主人自己查看的控制记录：谁、什么时候、控了多久、怎么结束。</summary>
internal sealed class HistoryForm : Form
{
    public HistoryForm()
    {
        Text = L.T("app") + " · " + L.T("history"); StartPosition = FormStartPosition.CenterScreen; Icon = Theme.MakeIcon(Theme.Blue);
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(640, 420); Font = Theme.F(10);
        BackColor = Color.White;
        var lv = new ListView { View = System.Windows.Forms.View.Details, FullRowSelect = true, Bounds = new Rectangle(12, 12, 616, 362), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BorderStyle = BorderStyle.FixedSingle };
        lv.Columns.Add(L.T("hTime"), 110); lv.Columns.Add(L.T("hWho"), 130); lv.Columns.Add(L.T("hDev"), 160); lv.Columns.Add(L.T("hDur"), 80); lv.Columns.Add(L.T("hRes"), 110);
        // Newest records first, and at most 500 rows are added.
        foreach (var r in History.Load().OrderByDescending(r => r.Ts).Take(500))
        {
            // Zero or negative shows a dash. Under 60 rounds with a floor of 1 (0.3 gives 1 min,
            // 59.6 gives 60 min). From 60 up, both parts are truncated: 125.5 gives "2 h 5 min".
            var dur = r.Minutes <= 0 ? "—" : r.Minutes < 60 ? $"{Math.Max(1, Math.Round(r.Minutes))} min" : $"{(int)(r.Minutes / 60)} h {(int)(r.Minutes % 60)} min";
            // The result column looks up the localized text under the key "r_" plus the stored
            // result.
            lv.Items.Add(new ListViewItem(new[] { r.Ts.ToString("MM-dd HH:mm"), r.Name, r.Dev + (r.Ip.Length > 0 ? " " + r.Ip : ""), dur, L.T("r_" + r.Result) }));
        }
        Controls.Add(lv);
        var note = new Label { Text = L.T("hNote"), Bounds = new Rectangle(12, 384, 616, 24), ForeColor = Theme.Sub, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, TextAlign = ContentAlignment.MiddleCenter };
        Controls.Add(note);
    }
}
/// <summary>已信任设备：查看并撤销之前批准过的设备。</summary>
internal sealed class TrustForm : Form
{
    public TrustForm()
    {
        Text = L.T("app") + " · " + L.T("trustTitle"); StartPosition = FormStartPosition.CenterScreen; Icon = Theme.MakeIcon(Theme.Blue);
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(640, 400); Font = Theme.F(10);
        BackColor = Color.White;
        // Declared before the local refresh so refresh can capture it; it is assigned below before
        // the first refresh call.
        ListView? lv = null;
        void refresh()
        {
            lv!.Items.Clear();
            // Rebuilds the rows from Trust.Valid, most recently used first, and keeps each entry's
            // Hash in Tag for revoking.
            foreach (var e in Trust.Valid().OrderByDescending(e => e.LastUsed))
                lv.Items.Add(new ListViewItem(new[] { e.Name, e.Dev + (e.Ip.Length > 0 ? " " + e.Ip : ""), e.LastUsed.ToString("MM-dd HH:mm"), e.Exp.ToString("yyyy-MM-dd") }) { Tag = e.Hash });
        }
        lv = new ListView { View = System.Windows.Forms.View.Details, FullRowSelect = true, Bounds = new Rectangle(12, 12, 616, 280), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BorderStyle = BorderStyle.FixedSingle };
        lv.Columns.Add(L.T("hWho"), 140); lv.Columns.Add(L.T("hDev"), 170); lv.Columns.Add(L.T("tLast"), 120); lv.Columns.Add(L.T("tExp"), 120);
        refresh();
        var revoke = new Button { Text = L.T("revoke"), Bounds = new Rectangle(12, 302, 180, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        var all = new Button { Text = L.T("revokeAll"), Bounds = new Rectangle(204, 302, 140, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        // Revokes every selected row by its Hash tag, then rereads the list so removed entries
        // disappear.
        revoke.Click += (_, _) => { foreach (ListViewItem i in lv.SelectedItems) Trust.Revoke((string)i.Tag!); refresh(); };
        all.Click += (_, _) => { Trust.RevokeAll(); refresh(); };
        var note = new Label { Text = L.T("trustNote"), Bounds = new Rectangle(12, 344, 616, 48), ForeColor = Theme.Sub, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
        Controls.AddRange(new Control[] { lv, revoke, all, note });
    }
}
/// <summary>
/// 输入自测：铺一个画布，把收到的每一个指针/键盘事件逐条记下来。
/// 用户说"没反应"时，只需要这一行一行的记录就能判断是「没收到」还是「收到了没生效」。
/// </summary>
/// <param name="anim">true 时画布里一个 16ms 的动画块持续走动。</param>
internal sealed class InputProbeForm : Form
{
    readonly TextBox box;
    readonly string log;
    int moves;
    public InputProbeForm(string rect, bool anim = false)
    {
        // Expects "x,y,w,h". A non-numeric part makes int.Parse throw; fewer than four parts
        // throws when Bounds is set.
        var r = rect.Split(',').Select(int.Parse).ToArray();          // x,y,宽,高
        Text = "ZalviZo input probe"; StartPosition = FormStartPosition.Manual; TopMost = true;
        Bounds = new Rectangle(r[0], r[1], r[2], r[3]);
        BackColor = Color.White;
        // The log sits in a logs folder four levels above the program directory and is emptied
        // each time a probe window is constructed.
        log = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "logs", "probe.log");
        File.WriteAllText(log, "");
        box = new TextBox { Multiline = true, Dock = DockStyle.Top, Height = 60, Font = new Font("Consolas", 14), ImeMode = ImeMode.Disable };
        Controls.Add(box);
        var area = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(250, 250, 240) };
        // Docked controls are laid out in reverse z-order, so bringing the Fill panel to the front
        // makes it take only the space left under the Top text box.
        Controls.Add(area); area.BringToFront();
        // moves is reset on each press so movesWhileDown counts only the drag for that press.
        // Focus goes to the text box so the key handlers below receive the typing.
        area.MouseDown += (_, e) => { moves = 0; Write($"down {e.Button} {e.X},{e.Y}"); box.Focus(); };
        area.MouseUp += (_, e) => Write($"up {e.Button} {e.X},{e.Y} movesWhileDown={moves}");
        // Moves count only while a button is held; hovering adds nothing.
        area.MouseMove += (_, e) => { if (e.Button != MouseButtons.None) moves++; };
        area.MouseClick += (_, e) => Write($"click {e.Button}");
        area.MouseDoubleClick += (_, e) => Write($"dblclick {e.Button}");
        MouseWheel += (_, e) => Write($"wheel {e.Delta}");                      // 不论光标在哪一块子控件上都要收到
        box.MouseWheel += (_, e) => Write($"wheel {e.Delta}");
        area.MouseWheel += (_, e) => Write($"wheel {e.Delta}");
        // 文本框里的按下/抬起位置、拖动次数和选区长度
        box.MouseDown += (_, e) => { moves = 0; Write($"box-down {e.Button} {e.X},{e.Y}"); };
        box.MouseUp += (_, e) => Write($"box-up {e.Button} {e.X},{e.Y} movesWhileDown={moves} selected={box.SelectionLength}");
        box.MouseMove += (_, e) => { if (e.Button != MouseButtons.None) moves++; };
        box.KeyPress += (_, e) => Write($"char {(int)e.KeyChar} {e.KeyChar}");
        box.KeyDown += (_, e) => Write($"key {e.KeyCode} ctrl={e.Control}");
        box.TextChanged += (_, _) => Write("text \"" + box.Text.Replace("\r\n", "\\n") + "\"");
        // MouseEnter 主动把键盘焦点交给画布
        area.MouseEnter += (_, _) => area.Focus();
        if (anim)
        {
            // Every 16 ms the phase grows by 6 and the panel repaints. The block's x is phase
            // modulo (width − 80), so it wraps back to the left; red is phase×7 modulo 255.
            int phase = 0;
            var tm = new System.Windows.Forms.Timer { Interval = 16 };
            area.Paint += (_, e) =>
            {
                e.Graphics.Clear(Color.FromArgb(250, 250, 240));
                using var b = new SolidBrush(Color.FromArgb((phase * 7) % 255, 80, 200));
                // The Math.Max guards keep a panel narrower than 80 from dividing by zero (x stays
                // 0) and keep the block at least 10 high.
                e.Graphics.FillRectangle(b, phase % Math.Max(1, area.Width - 80), 10, 80, Math.Max(10, area.Height - 20));
            };
            tm.Tick += (_, _) => { phase += 6; area.Invalidate(); };
            tm.Start();
        }
    }
    void Write(string s)
    {
        // Each event becomes one appended line with a millisecond timestamp.
        try { File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss.fff} {s}\n"); }
        // 写入失败时把代理对字符替换掉再试一次
        catch { File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss.fff} {new string(s.Select(c => char.IsSurrogate(c) ? '�' : c).ToArray())}\n"); }
    }
}
/// <summary>
/// H.264 编码抽象：显卡硬编与软件编码都实现这个接口。
/// </summary>
internal interface IVideoEncoder : IDisposable
{
    string Name { get; }
    /// <summary>
    /// Takes one NV12 frame; the return type allows null, so callers must handle a frame that
    /// yields no output.
    /// </summary>
    byte[]? Encode(byte[] nv12);
    /// <summary>让编码器的下一帧强制关键帧（IDR）。</summary>
    bool RequestKeyFrame();
    /// <summary>运行时调整目标码率。返回 true 表示该后端支持并尝试了调整。</summary>
    bool SetBitrate(int bps);
}
/// <summary>
/// Chooses an encoder backend per call. PreferHardware and the static hwBroken flag decide whether
/// hardware is tried.
/// </summary>
internal static class EncoderFactory
{
    /// <summary>
    /// Static, so one failure, or a MarkHwBroken call, turns off hardware for every later Create in
    /// this process.
    /// </summary>
    static bool hwBroken;   // 显卡硬编一旦初始化失败，本次进程就不再尝试，避免反复撞同一个坑
    /// <summary>
    /// 显卡硬编优先；不允许或初始化失败时改用软编。
    /// </summary>
    public static IVideoEncoder Create(int w, int h, int fps, int bitrate)
    {
        if (PreferHardware && !hwBroken)
        {
            // Any constructor exception sets hwBroken, is logged to the console, and falls through
            // to the software encoder.
            try { return new HwH264Encoder(w, h, fps, bitrate); }
            catch (Exception ex) { hwBroken = true; Console.WriteLine("[enc] 显卡硬编不可用，改用软编：" + ex.Message); }
        }
        // Software encoder construction is not wrapped, so its exceptions reach the caller.
        return new H264Encoder(w, h, fps, bitrate);
    }
    /// <summary>标记显卡硬编不可用，之后一律走软编。</summary>
    public static void MarkHwBroken() => hwBroken = true;
    /// <summary>允许优先走显卡硬编；true 时显卡硬编失败才降级软编。</summary>
    public static bool PreferHardware = true;
    /// <summary>GOP 长度（秒）。</summary>
    public static int GopSeconds = 2;
    /// <summary>码率控制模式。</summary>
    public static int RateControl = 0;
    /// <summary>最小 QP（量化参数，越小 = 失真越少；0=不限）。</summary>
    public static int MinQp = 0;
}
