using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SyraLor
{
    public sealed class MainForm : Form, IMessageFilter
    {
        [DllImport("gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);

        private const int LoginCorner = 22;

        private const int HotkeyPrintScreen = 81;
        private const int HotkeyF10 = 82;
        private const int HotkeyF12 = 83;
        private const int HotkeyScroll = 84;
        private const int WM_HOTKEY = 0x0312;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_CHAR = 0x0102;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_XBUTTONDOWN = 0x020B;
        private const int WM_XBUTTONUP = 0x020C;
        private const int WM_APPCOMMAND = 0x0319;
        private const int VK_BROWSER_BACK = 0xA6;
        private const int VK_BROWSER_FORWARD = 0xA7;
        private const int FAPPCOMMAND_MASK = 0xF000;
        private const int APPCOMMAND_BROWSER_BACKWARD = 1;
        private const int APPCOMMAND_BROWSER_FORWARD = 2;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("imm32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern IntPtr ImmGetContext(IntPtr hWnd);

        [DllImport("imm32.dll", SetLastError = false)]
        private static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);

        [DllImport("imm32.dll", SetLastError = false)]
        private static extern IntPtr ImmAssociateContext(IntPtr hWnd, IntPtr hIMC);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        private PosClient _server;
        private readonly WebView2 _web;
        private Label _loading;
        private CoreWebView2Environment _env;
        private readonly StringBuilder _shopBuf = new StringBuilder();
        private readonly object _shopLock = new object();
        private string _pendingShopJson;
        private int _shopFlushBusy;
        private bool _webConfigured;

        private bool _bootStarted;
        private Task<CoreWebView2Environment> _envTask;
        private bool _fullScreen;
        private string _keySink = "login";
        private bool _loginHtmlVisible = true;
        private bool _appMode;
        private int _fullScreenToggleAt;
        private bool _enteringApp;
        private long _enterKeyGuardUntil;
        private TextBox _scanBox;
        private readonly StringBuilder _posTypeBuf = new StringBuilder();
        private bool _posTypeFlushPosted;
        private Size _roundAt = Size.Empty;
        // persisted login theme (minimal|blackgold|sakura); default = current white
        private string _loginTheme = "default";
        private Color _loginBg = Color.White;
        private bool _loginUiReady;
        private System.Windows.Forms.Timer _loginReadyWait;
        private int _bootVarsLogged;
        private IntPtr _posImeHwnd = IntPtr.Zero;
        private IntPtr _posImeOld = IntPtr.Zero;
        private bool _posImeOff;

        private readonly Dictionary<string, StringBuilder> _xlsxIn =
            new Dictionary<string, StringBuilder>();
        private readonly object _xlsxLock = new object();

        // store writes run one at a time in queue order, so an older write
        // never clobbers a newer one.
        private readonly System.Collections.Generic.Queue<Action> _storeWrites =
            new System.Collections.Generic.Queue<Action>();
        private bool _storeWriterBusy;
        // open-cart rapid updates: persist only newest payload per store file.
        private readonly Dictionary<string, long> _storeLatestSeq =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private long _storeLatestNo;
        private readonly object _pendingMirrorLock = new object();
        private string _pendingMirrorNext;
        private bool _pendingMirrorBusy;

        private Panel _enterCover;
        private YunImgScript _yunHost;
        private int _lastKeyTick = Environment.TickCount;
        private int _updApplying;   // "upd-apply" in progress

        // ---- remote assist ----
        // One ZalviZoHost.exe child; its stdout is JSON event lines we parse
        // into state and push to the page. Stdin takes commands (stop/renew/kick/info/lic).
        private readonly object _raLock = new object();
        private System.Diagnostics.Process _raProc;   // null = not running
        private string _raState = "";                 // starting|waiting|asking|connected
        private string _raId = "", _raPass = "", _raName = "", _raWeb = "", _raNet = "";
        private int _raBusy;                          // single-entry guard
        private string _raUser = "", _raLang = "es", _raLicEv = "", _raLicWhy = "";
        private long _raLicExp;
        private bool _raRetried;
        private DateTime _raLastRenew = DateTime.MinValue;
        private System.Threading.Timer _raRenewTimer;
        private int _raRenewing;

        public MainForm()
        {
            Text = ShellText.AppName + "  3.9.558.73" + TestMode.TitleTag;
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(640, 380);
            _loginTheme = ReadLoginTheme();
            _loginBg = LoginThemeBack(_loginTheme);
            BackColor = _loginBg;                    // login = theme color (persists across F5/F11)
            ApplyLoginWindow();
            KeyPreview = true;
            // Rounded corners apply only to the login window. Fullscreen and app mode use a plain
            // rectangle.
            Resize += (a, args2) => {
                if (_fullScreen || _appMode) return;
                if (Region != null && _roundAt == Size) return;
                ApplyRoundCorners(LoginCorner);
            };

            // Shown and Activated both re-arm the focus that matches the current key sink, so
            // focus returns correctly after switching windows.
            Shown += (a, args) => {
                if (_keySink == "pos") { ArmPosScanFocus(); return; }
                if (_keySink == "login") { ArmLoginPassword(); return; }
                GrabWebFocus();
            };
            Activated += (a, args) => {
                if (_keySink == "pos") { ArmPosScanFocus(); return; }
                if (_keySink == "login") { ArmLoginPassword(); return; }
                GrabWebFocus();
            };
            KeyPress += OnFormKeyPress;
            KeyDown += OnFormKeyDown;

            _loading = new Label();
            try { ShellText.SetDataDir(AppPaths.Data); } catch { }
            _loading.Text = ShellText.Tr("正在启动 " + ShellText.AppName + "...", "Iniciando " + ShellText.AppName + "...", "S'està iniciant " + ShellText.AppName + "...");
            _loading.AutoSize = false;
            _loading.Dock = DockStyle.Fill;
            _loading.TabStop = false;
            _loading.TextAlign = ContentAlignment.MiddleCenter;
            _loading.BackColor = _loginBg;
            _loading.Font = new System.Drawing.Font("Microsoft YaHei UI", 14F, FontStyle.Regular, GraphicsUnit.Point);
            _loading.ForeColor = LoginThemeInk(_loginTheme);

            _web = new WebView2();
            _web.Dock = DockStyle.Fill;
            _web.TabIndex = 0;
            _web.TabStop = true;
            _web.Visible = true;
            _web.DefaultBackgroundColor = _loginBg;
            _scanBox = new TextBox();
            _scanBox.Size = new Size(1, 1);
            _scanBox.Location = new Point(0, 0);
            _scanBox.TabStop = false;
            _scanBox.BorderStyle = BorderStyle.None;
            _scanBox.ImeMode = ImeMode.Disable;
            _scanBox.ShortcutsEnabled = false;
            // characters are forwarded to the page; the box itself stays empty
            _scanBox.TextChanged += (a, args2) => { if (_scanBox.TextLength > 0) _scanBox.Clear(); };
            _scanBox.KeyDown += OnScanBoxKeyDown;
            _scanBox.KeyPress += OnScanBoxKeyPress;
            Controls.Add(_scanBox);

            Controls.Add(_loading);
            _loading.BringToFront();

            _envTask = CreateEnvAsync();
            Shown += OnShownBoot;
            FormClosing += OnClosing;
            try { Application.AddMessageFilter(this); } catch { }
        }

        /// <summary>
        /// Environment creation starts in the constructor so it overlaps with showing the window.
        /// If creation with the extra browser arguments fails, it is retried once with default
        /// options.
        /// </summary>
        private async Task<CoreWebView2Environment> CreateEnvAsync()
        {
            string dir = Path.Combine(AppPaths.Root, "webview2");
            Directory.CreateDirectory(dir);
            string runtime = DorveBex.WebView2Runtime.FindBundled(AppPaths.Root);
            var opts = new CoreWebView2EnvironmentOptions();
            try { opts.AdditionalBrowserArguments = WebViewBrowserArgs(); } catch { }
            CoreWebView2Environment env = null;
            try
            {
                env = await CoreWebView2Environment.CreateAsync(runtime, dir, opts);
            }
            catch { env = null; }
            if (env == null)
                env = await CoreWebView2Environment.CreateAsync(runtime, dir, null);
            BootLog.Mark("webview-env-ready");
            return env;
        }

        /// <summary>
        /// Shown can fire more than once, so _bootStarted limits boot to one run. The host
        /// connection is started on a pool thread in parallel with WebView setup. Whichever
        /// finishes last attaches the client.
        /// </summary>
        private async void OnShownBoot(object sender, EventArgs e)
        {
            if (_bootStarted) return;
            _bootStarted = true;
            BootLog.Mark("ui-shown");
            try
            {
                if (!Controls.Contains(_web)) { Controls.Add(_web); _loading.BringToFront(); }

                Task<PosClient> hostTask = Task.Run(() => PosHost.ConnectOrStartHost());
                await StartWebView();
                // The form closed while booting, so a client that is already connected is disposed
                // and not leaked.
                if (IsDisposed) { try { if (hostTask.IsCompleted && hostTask.Result != null) hostTask.Result.Dispose(); } catch { } return; }
                if (hostTask.IsCompleted) AttachHostClient(TakeHostResult(hostTask));
                else ContinueAttachHost(hostTask);
            }
            catch (Exception ex)
            {
                _web.Visible = false;
                if (!Controls.Contains(_loading)) Controls.Add(_loading);
                _loading.Visible = true;
                _loading.BringToFront();
                string ep = DorveBex.WebView2Runtime.FindBundled(AppPaths.Root);
                if (string.IsNullOrEmpty(ep))
                    _loading.Text = ShellText.Tr("无法启动窗口。安装不完整，缺少本地显示组件。\r\n\r\n请重新运行 SYRALOR 安装程序。不需要安装 Edge。\r\n\r\n", "No se puede abrir la ventana. La instalación está incompleta: falta el componente de visualización.\r\n\r\nVuelva a ejecutar el instalador de SYRALOR. No hace falta instalar Edge.\r\n\r\n", "No es pot obrir la finestra. La instal·lació és incompleta: falta el component de visualització.\r\n\r\nTorneu a executar l'instal·lador d'SYRALOR. No cal instal·lar Edge.\r\n\r\n") + ex.Message;
                else
                    _loading.Text = ShellText.Tr("无法启动窗口。\r\n\r\n请重新运行 SYRALOR 安装程序。\r\n\r\n", "No se puede abrir la ventana.\r\n\r\nVuelva a ejecutar el instalador de SYRALOR.\r\n\r\n", "No es pot obrir la finestra.\r\n\r\nTorneu a executar l'instal·lador d'SYRALOR.\r\n\r\n") + ex.Message;
            }
        }

        /// <summary>
        /// Returns null for a task that is unfinished, faulted or cancelled, so callers only need a
        /// null check.
        /// </summary>
        private PosClient TakeHostResult(Task<PosClient> hostTask)
        {
            try
            {
                if (hostTask == null || !hostTask.IsCompleted) return null;
                if (hostTask.Status != TaskStatus.RanToCompletion) return null;
                return hostTask.Result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Attaches the client on the UI thread once the host task ends. If the form is gone or
        /// BeginInvoke fails, the client is disposed here, because nothing else owns it.
        /// </summary>
        private void ContinueAttachHost(Task<PosClient> hostTask)
        {
            hostTask.ContinueWith(t =>
            {
                PosClient client = TakeHostResult(t);
                try
                {
                    if (!IsHandleCreated || IsDisposed) return;
                    BeginInvoke(new Action(() => AttachHostClient(client)));
                }
                catch
                {
                    try { if (client != null) client.Dispose(); } catch { }
                }
            });
        }

        /// <summary>
        /// Takes ownership of the client and wires the peer callbacks. A null client leaves the
        /// page running without a host. Its API requests then return host_starting until the 15 s
        /// per-request wait in TryApiProxyDefer runs out.
        /// </summary>
        private void AttachHostClient(PosClient client)
        {
            if (IsDisposed)
            {
                try { if (client != null) client.Dispose(); } catch { }
                return;
            }
            if (client == null)
            {
                if (!_loginUiReady && _loading != null)
                {
                    _loading.Text = ShellText.Tr("本机收银主机没有启动。请重新打开 " + ShellText.AppName + "，或重新运行安装程序。", "El servidor de caja de este PC no se ha iniciado. Vuelva a abrir " + ShellText.AppName + " o ejecute de nuevo el instalador.", "El servidor de caixa d'aquest PC no s'ha iniciat. Torneu a obrir " + ShellText.AppName + " o executeu de nou l'instal·lador.");
                }
                return;
            }
            _server = client;
            _server.ShopChanged = OnShopFileChangedFromPeer;
            _server.LiveIngest = OnLiveIngestFromPeer;
            _server.PrintTicket = OnPrintTicketFromPhone;
            BootLog.Mark("host-connected port=" + client.Port);
            BeginBootNetPrinters();
            try { PosHost.StartHostWatch(client, OnLocalHostBack); }
            catch { }
            try
            {
                // The boot script already set the HTTP base from the port file. This corrects it
                // if the host ended up on another port.
                if (_web != null && _web.CoreWebView2 != null)
                    _web.ExecuteScriptAsync("try{window.__TORRELOR_HTTP=" + JsonQuote(client.BaseUrl.TrimEnd('/')) + ";}catch(e){}");
            }
            catch { }
        }

        // host-watch callback: point window.__TORRELOR_HTTP at the host's port; after a
        // relaunch also show a toast.
        private void OnLocalHostBack(int port, bool relaunched)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        string js = "try{window.__TORRELOR_HTTP=" + JsonQuote("http://127.0.0.1:" + port) + ";}catch(e){}";
                        if (relaunched)
                        {
                            string tag = ShellText.Tr("主机已自动重新启动", "El servidor se ha reiniciado automáticamente", "El servidor s'ha reiniciat automàticament");
                            js += "try{if(typeof showToast==='function')showToast(" + JsonQuote(tag) + ",'success');}catch(e){}";
                        }
                        RunJs(js);
                    }
                    catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// The region is built one pixel larger than the window so the right and bottom edges are
        /// not clipped. The form takes ownership of the region handle. It is rebuilt only when the
        /// size changes, and a radius of 0 or less removes it.
        /// </summary>
        private void ApplyRoundCorners(int radius)
        {
            try
            {
                if (!IsHandleCreated) return;
                if (radius <= 0) { Region = null; _roundAt = Size.Empty; return; }
                Size sz = Size;
                if (Region != null && _roundAt == sz) return;
                _roundAt = sz;
                Region = Region.FromHrgn(CreateRoundRectRgn(0, 0, Width + 1, Height + 1, radius * 2, radius * 2));
            }
            catch { }
        }
        // Login: borderless window with synchronous bounds, centered on the work area,
        // with rounded corners.
        private void ApplyLoginWindow()
        {
            _fullScreen = false;
            _appMode = false;
            try
            {
                Screen scr = IsHandleCreated ? Screen.FromHandle(Handle) : Screen.PrimaryScreen;
                Rectangle wa = scr.WorkingArea;
                int lw = 880, lh = 500;
                if (lw > wa.Width - 24) lw = Math.Max(700, wa.Width - 24);
                if (lh > wa.Height - 24) lh = Math.Max(420, wa.Height - 24);

                BackColor = _loginBg;
                if (_web != null) _web.DefaultBackgroundColor = _loginBg;

                bool already = FormBorderStyle == FormBorderStyle.None
                    && WindowState == FormWindowState.Normal
                    && Math.Abs(Width - lw) <= 2 && Math.Abs(Height - lh) <= 2;
                if (already) { if (Region == null || _roundAt != Size) ApplyRoundCorners(LoginCorner); return; }

                MaximumSize = Size.Empty;
                MinimumSize = new Size(640, 380);
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                // set the final bounds in one pass
                Bounds = new Rectangle(wa.Left + (wa.Width - lw) / 2, wa.Top + (wa.Height - lh) / 2, lw, lh);
                ApplyRoundCorners(LoginCorner);
            }
            catch
            {
                FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal;
                Size = new Size(880, 500); StartPosition = FormStartPosition.CenterScreen;
            }
        }
        /// <summary>
        /// The theme is read by a regex on the key-value file instead of a JSON parse, so it is
        /// available before the page loads. The file is opened with sharing so the host can keep
        /// writing it. Any value other than the four listed themes, a missing file or an error
        /// gives "default".
        /// </summary>
        private static string ReadLoginTheme()
        {
            try
            {
                string store = AppPaths.Data;
                if (string.IsNullOrEmpty(store)) return "default";
                string file = Path.Combine(Path.Combine(store, "store"), "kv.json");
                // The key-value file under store/ is used first. The copy directly in the data
                // folder is the fallback.
                if (!File.Exists(file)) file = Path.Combine(store, "kv.json");
                if (!File.Exists(file)) return "default";
                string all;
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                    all = sr.ReadToEnd();
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(all,
                    "\"torrelor_login_theme\"\\s*:\\s*\"(default|minimal|blackgold|sakura)\"");
                return m.Success ? m.Groups[1].Value : "default";
            }
            catch { return "default"; }
        }
        private static Color LoginThemeBack(string theme)
        {
            if (theme == "blackgold") return Color.FromArgb(18, 18, 18);
            if (theme == "sakura") return Color.FromArgb(253, 241, 244);
            return Color.White;
        }
        private static Color LoginThemeInk(string theme)
        {
            if (theme == "blackgold") return Color.FromArgb(243, 210, 122);
            if (theme == "sakura") return Color.FromArgb(217, 87, 138);
            if (theme == "minimal") return Color.FromArgb(24, 24, 27);
            return Color.FromArgb(13, 110, 253);
        }
        /// <summary>
        /// Unknown or empty theme names become "default". In app mode only the loading label
        /// changes colour, and the window and WebView background stay white.
        /// </summary>
        private void SetLoginTheme(string theme)
        {
            theme = (theme ?? "").Trim();
            if (theme != "minimal" && theme != "blackgold" && theme != "sakura") theme = "default";
            _loginTheme = theme;
            _loginBg = LoginThemeBack(theme);
            try
            {
                if (_loading != null) { _loading.BackColor = _loginBg; _loading.ForeColor = LoginThemeInk(theme); }
                if (_appMode) return;       // POS shell white unchanged
                BackColor = _loginBg;
                if (_web != null) _web.DefaultBackgroundColor = _loginBg;
            }
            catch { }
        }
        /// <summary>
        /// Toggles are ignored when they come within 400 ms of the previous one. The wrap-safe
        /// difference keeps this correct when TickCount overflows. A negative difference (after a
        /// wrap) lets the toggle through.
        /// </summary>
        private void ToggleFullScreen()
        {
            int now = Environment.TickCount;
            int dt = unchecked(now - _fullScreenToggleAt);
            if (dt >= 0 && dt < 400) return;
            _fullScreenToggleAt = now;
            ApplyFullScreen(!_fullScreen);
        }
        /// <summary>
        /// Every fullscreen or maximized state is app mode. It clears the rounded login region and
        /// raises the minimum size to 1024×700. The off state is a normal sizable window that is
        /// then maximized.
        /// </summary>
        private void ApplyFullScreen(bool on)
        {
            _appMode = true;
            _fullScreen = on;
            try
            {
                Screen scr = IsHandleCreated ? Screen.FromHandle(Handle) : Screen.PrimaryScreen;
                SuspendLayout();
                Region = null;
                WindowState = FormWindowState.Normal;
                MaximumSize = Size.Empty;
                MinimumSize = new Size(1024, 700);
                if (on)
                {
                    // Borderless fullscreen over the current monitor.
                    FormBorderStyle = FormBorderStyle.None;
                    Bounds = scr.Bounds;
                }
                else
                {
                    FormBorderStyle = FormBorderStyle.Sizable;
                    Bounds = scr.WorkingArea;
                    WindowState = FormWindowState.Maximized;
                }
                BackColor = Color.White;
                if (_web != null) _web.DefaultBackgroundColor = Color.White;
                ResumeLayout(true);
            }
            catch
            {
                try { ResumeLayout(true); } catch { }
                FormBorderStyle = on ? FormBorderStyle.None : FormBorderStyle.Sizable;
                WindowState = on ? FormWindowState.Maximized : FormWindowState.Normal;
            }
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            try { Application.RemoveMessageFilter(this); } catch { }
            // The remote-assist child is stopped before anything else is torn down, so it does not
            // outlive the shell.
            try { RaStopOnClose(); } catch { }   // kill remote-assist child before we go
            try { PosHost.StopHostWatch(); } catch { }
            Task persistTask = null;
            try { UnregisterHotKey(Handle, HotkeyPrintScreen); } catch { }
            try
            {
                // The page gets one last chance to post its in-memory state before the queues are
                // drained below. The order matters: the script runs first, then shop, mirror and
                // store writes are drained, and only then is the host client disposed.
                if (_web != null && _web.CoreWebView2 != null)
                    persistTask = _web.ExecuteScriptAsync(@"(function(){try{if(typeof stashTicketEditorIfOpen==='function')stashTicketEditorIfOpen();if(typeof persistInvoices==='function')persistInvoices();if(typeof persistCashDrawer==='function')persistCashDrawer();if(typeof persistCashLogs==='function'&&typeof db!=='undefined'&&db&&db.cashLogs)persistCashLogs(db.cashLogs);if(typeof persistMemosNow==='function')persistMemosNow();if(window.TorrelorLocal&&TorrelorLocal.flush)TorrelorLocal.flush();if(typeof persistDbToDiskSync==='function'&&typeof db!=='undefined')persistDbToDiskSync(db);}catch(e){}})();");
            }
            catch { }
            // Polls for up to 40 × 50 ms = 2 s. Each pass pumps pending messages and writes any
            // pending snapshot, and the loop stops early once the script has finished, no writer
            // is busy and nothing is pending. This gives the page's last persist, sent by the
            // script above, time to arrive.
            try
            {
                for (int i = 0; i < 40; i++)
                {
                    Application.DoEvents();
                    FlushPendingShop();
                    if (_shopFlushBusy == 0 && (persistTask == null || persistTask.IsCompleted))
                    {
                        bool lk = false;
                        try
                        {
                            Monitor.Enter(_shopLock, ref lk);
                            if (string.IsNullOrEmpty(_pendingShopJson)) break;
                        }
                        finally { if (lk) Monitor.Exit(_shopLock); }
                    }
                    Thread.Sleep(50);
                }
            }
            catch { }
            try { DrainPendingMirror(3000); } catch { }
            try { DrainStoreWrites(4000); } catch { }
            // Disposed last, because the drains above still call into _server.
            try { if (_server != null) _server.Dispose(); } catch { }
        }

        /// <summary>
        /// The environment must exist before the controller, and host objects, settings and
        /// handlers must exist before the page script and navigation. The document-created scripts
        /// are registered before Navigate so they run on the very first page load.
        /// </summary>
        private async Task StartWebView()
        {
            _web.Visible = true;
            // pick up boot env (may still be creating)
            CoreWebView2Environment env = null;
            try
            {
                if (_envTask != null)
                    env = await _envTask;
            }
            catch { env = null; }
            if (env == null)
            {
                string dir = Path.Combine(AppPaths.Root, "webview2");
                Directory.CreateDirectory(dir);
                string runtime = DorveBex.WebView2Runtime.FindBundled(AppPaths.Root);
                var opts = new CoreWebView2EnvironmentOptions();
                try { opts.AdditionalBrowserArguments = WebViewBrowserArgs(); } catch { }
                try
                {
                    env = await CoreWebView2Environment.CreateAsync(runtime, dir, opts);
                }
                catch { env = null; }
                if (env == null)
                    env = await CoreWebView2Environment.CreateAsync(runtime, dir, null);
            }
            _env = env;
            BootLog.Mark("webview-env-awaited");
            await _web.EnsureCoreWebView2Async(_env);
            BootLog.Mark("webview-core-ready");
            try { _web.CoreWebView2.AddHostObjectToScript("TorrelorLicenseNative", new LicenseScriptObject()); } catch { }
            try { _web.CoreWebView2.AddHostObjectToScript("TorrelorKvNative", new KvBootScript()); } catch { }
            try
            {
                _yunHost = new YunImgScript(this);
                _web.CoreWebView2.AddHostObjectToScript("TorrelorYunImg", _yunHost);
            }
            catch { }
            _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            try { _web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false; }
            catch { }
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            try { _web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false; } catch { }
            try { _web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false; } catch { }
            // Handlers are attached once, even if this method runs again.
            if (!_webConfigured)
            {
                _web.CoreWebView2.WebMessageReceived += OnWebMessage;
                _web.CoreWebView2.NavigationCompleted += OnNavDone;
                _web.CoreWebView2.NewWindowRequested += OnNewWindow;
                _web.CoreWebView2.NavigationStarting += OnNavStarting;
                _web.CoreWebView2.WebResourceRequested += OnWebResource;
                _web.CoreWebView2.ProcessFailed += OnWebProcessFailed;
                _webConfigured = true;
            }
            try
            {
                _web.CoreWebView2.AddWebResourceRequestedFilter(
                    "https://app.torrelor/api/*", CoreWebView2WebResourceContext.All);
                _web.CoreWebView2.AddWebResourceRequestedFilter(
                    "https://app.torrelor/api/*", CoreWebView2WebResourceContext.Image);
                // In test mode, requests to the real host ports 18765–18769 are also intercepted.
                // OnWebResource can then block them.
                if (TestMode.On)
                {
                    string[] hosts = { "127.0.0.1", "localhost", "*" };
                    for (int h = 0; h < hosts.Length; h++)
                        for (int p = 18765; p <= 18769; p++)
                            _web.CoreWebView2.AddWebResourceRequestedFilter(
                                "http://" + hosts[h] + ":" + p + "/*",
                                CoreWebView2WebResourceContext.All);
                }
            }
            catch { }
            try
            {
                _web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "app.torrelor", AppPaths.Www,
                    CoreWebView2HostResourceAccessKind.Allow);
            }
            catch { }

            // disk reads for the boot script
            string usersJson = DiskUsersBoot();
            string printersJson = "{\"ok\":false}";
            string dbPayload = "";
            string role = DiskRole();
            string deviceId = DiskDeviceId();
            int dbBytes = DiskShopBytes();
            int hp = TestMode.FirstPort;
            // The host port comes from the connected client, then from the port file, and finally
            // from the first test-mode port.
            try { if (_server != null) hp = _server.Port; else { int rp = PosHost.ReadPortFile(); if (rp > 0) hp = rp; } }
            catch { }
            string info = "{\"ok\":true,\"port\":" + hp + ",\"role\":" + JsonQuote(role) + ",\"ips\":[],\"otherIps\":[],\"lanHubs\":[]}";
            string yunJson = "{code:'',machine:'',expiresAt:''}";
            try
            {
                YunImg.EnsureAuthFromKv(AppPaths.Data);
                string c, m, t;
                YunImg.ReadAuth(AppPaths.Data, out c, out m, out t);
                // Only a real code reaches the page. Otherwise all three fields are sent blank.
                if (!YunImg.IsRealCode(c)) { c = ""; m = ""; t = ""; }
                yunJson = "{code:" + JsonQuote(c) + ",machine:" + JsonQuote(m) + ",expiresAt:" + JsonQuote(t) + "}";
            }
            catch { yunJson = "{code:'',machine:'',expiresAt:''}"; }
            BootLog.Mark("boot-disk-read");

            try
            {
                // In test mode the shim's fallback port is rewritten so requests never reach a
                // production host.
                string shimScript = TestMode.On
                    ? ApiShimJs.Replace("127.0.0.1:18765'", "127.0.0.1:" + TestMode.FirstPort + "'")
                    : ApiShimJs;
                await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(shimScript);
            }
            catch { }
            BootLog.Mark("boot-shim-added");
            await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.__TORRELOR_DESKTOP=true;" +
                // synchronous KV read for the page's boot-time storage reads
                "try{window.TorrelorKvBoot=function(){try{return String(chrome.webview.hostObjects.sync.TorrelorKvNative.read()||'');}catch(e){return '';}};}catch(eKv){}" +
                "try{window.TorrelorLicense={parse:function(c,m){try{return chrome.webview.hostObjects.sync.TorrelorLicenseNative.parse(String(c||''),String(m||''));}catch(e){return '';}}};}catch(eLic){}" +
                "try{window.TorrelorYunImg={get:function(b,f){try{return chrome.webview.hostObjects.sync.TorrelorYunImg.get(String(b||''),f|0);}catch(e){return '';}},pull:function(b,f){try{return chrome.webview.hostObjects.sync.TorrelorYunImg.pull(String(b||''),f|0);}catch(e){return '';}},setAuth:function(c,m,e){try{return chrome.webview.hostObjects.sync.TorrelorYunImg.setAuth(String(c||''),String(m||''),String(e||''));}catch(eA){return '';}},getId:function(i){try{return chrome.webview.hostObjects.sync.TorrelorYunImg.getId(String(i||''));}catch(e){return '';}},lanGet:function(u){try{return chrome.webview.hostObjects.sync.TorrelorYunImg.lanGet(String(u||''));}catch(eL){return '';}},lanGetSync:function(u){try{return chrome.webview.hostObjects.sync.TorrelorYunImg.lanGetSync(String(u||''));}catch(eS){return '';}},has:function(b){try{return chrome.webview.hostObjects.sync.TorrelorYunImg.has(String(b||''));}catch(eH){return '';}},hasMany:function(c){try{return chrome.webview.hostObjects.sync.TorrelorYunImg.hasMany(String(c||''));}catch(eM){return '';}},getOwn:function(b,i){try{return chrome.webview.hostObjects.sync.TorrelorYunImg.getOwn(String(b||''),String(i||''));}catch(eO){return '';}},browsePull:function(c){try{return chrome.webview.hostObjects.sync.TorrelorYunImg.browsePull(String(c||''));}catch(eB){return '';}},browseStop:function(){try{return chrome.webview.hostObjects.sync.TorrelorYunImg.browseStop();}catch(eT){return '';}}};}catch(eYun){}" +
                "window.__TORRELOR_VERSION='3.9.558.73';" +
                "window.__TORRELOR_HTTP=" + JsonQuote("http://127.0.0.1:" + hp) + ";" +
                "try{if(document.documentElement)document.documentElement.classList.add('desktop');" +
                "else document.addEventListener('readystatechange',function(){try{document.documentElement.classList.add('desktop');}catch(e2){}},{once:true});}catch(e){}" +
                // clear the remembered current user on the top-level page so login always shows
                "try{if(window.top===window&&location.protocol!=='blob:')sessionStorage.removeItem('torrelor_current_user');}catch(e){}" +
                "try{if(window.top===window&&location.protocol!=='blob:')localStorage.removeItem('torrelor_current_user');}catch(e){}" +
                "try{window.__TORRELOR_USERS_PAYLOAD=" + usersJson + ";}catch(e){window.__TORRELOR_USERS_PAYLOAD={ok:true,users:[],lastUser:''};}" +
                // username list + last-user prefill for first paint
                "try{(function(){var p=window.__TORRELOR_USERS_PAYLOAD||{};var names=[];var list=p.users||[];for(var i=0;i<list.length;i++){var u=list[i];if(u&&u.username)names.push(String(u.username));}var last=String(p.lastUser||names[0]||'');window.__TORRELOR_LOGIN={last:last,users:names};function go(){try{if(window.chrome&&chrome.webview&&chrome.webview.postMessage)chrome.webview.postMessage('login-ready');}catch(eR){}var el=document.getElementById('login-username');if(el&&!String(el.value||'').trim()&&last)el.value=last;}if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',go);else go();})();}catch(eLogin){}" +
                // printers + net/role only; the shop database is not embedded
                "try{window.__TORRELOR_PRINTERS=" + printersJson + ";}catch(e){window.__TORRELOR_PRINTERS={ok:false};}" +
                "try{window.__TORRELOR_NET=" + info + ";}catch(e){window.__TORRELOR_NET=null;}" +
                "try{window.__TORRELOR_INFO=window.__TORRELOR_NET;}catch(e){}" +
                "try{window.__TORRELOR_ROLE='" + role + "';}catch(e){window.__TORRELOR_ROLE='host';}" +
                "try{window.__TORRELOR_DEVICE_ID=" + JsonQuote(deviceId) + ";}catch(e){}" +
                "try{window.__TORRELOR_YUN_AUTH=" + yunJson + ";}catch(e){window.__TORRELOR_YUN_AUTH=null;}" +
                "try{window.__TORRELOR_DB_BYTES=" + dbBytes + ";}catch(e){window.__TORRELOR_DB_BYTES=0;}" +
                (dbBytes > 500000 ? "try{window.__TORRELOR_HOST_CATALOG=1;}catch(e){}" : "") +
                (string.IsNullOrEmpty(dbPayload) ? "try{window.__TORRELOR_DB_PAYLOAD=null;}catch(e){}" : "try{window.__TORRELOR_DB_PAYLOAD=" + dbPayload + ";}catch(e){window.__TORRELOR_DB_PAYLOAD=null;}") +
                "try{window.__TORRELOR_TICKET_LAYOUT=null;}catch(e){}" +
                "try{window.__TORRELOR_HELD_TICKETS=null;}catch(e){}" +
                "try{window.__TORRELOR_INVOICES=null;}catch(e){}" +
                "try{window.__TORRELOR_OPEN_CART=null;}catch(e){}");
            BootLog.Mark("boot-script-armed");
            _web.CoreWebView2.Navigate("https://app.torrelor/index.html?desktop=1");
            BootLog.Mark("navigated");

            if (_server != null)
                BeginBootNetPrinters();

            Text = ShellText.AppName + "  3.9.558.73" + TestMode.TitleTag;
        }

        /// <summary>
        /// Falls back to an empty user list when the file is missing, empty, not an object, or
        /// unreadable, so the boot script always receives valid JSON. Large avatars are removed
        /// before the list is placed inside the script.
        /// </summary>
        private static string DiskUsersBoot()
        {
            try
            {
                string file = Path.Combine(AppPaths.Data, "users.json");
                if (!File.Exists(file)) return "{\"ok\":true,\"users\":[],\"lastUser\":\"\"}";
                string text = File.ReadAllText(file, Encoding.UTF8);
                if (string.IsNullOrEmpty(text)) return "{\"ok\":true,\"users\":[],\"lastUser\":\"\"}";
                text = text.Trim();
                if (text.Length < 2 || text[0] != '{') return "{\"ok\":true,\"users\":[],\"lastUser\":\"\"}";
                return HttpHost.StripHugeAvatars(text);
            }
            catch { return "{\"ok\":true,\"users\":[],\"lastUser\":\"\"}"; }
        }

        /// <summary>
        /// Only the exact text "slave" (case and whitespace ignored) selects slave. Anything else,
        /// including a missing file, means host.
        /// </summary>
        private static string DiskRole()
        {
            try
            {
                string file = Path.Combine(AppPaths.Data, "hub-role.txt");
                if (!File.Exists(file)) return "host";
                string r = File.ReadAllText(file, Encoding.UTF8).Trim().ToLowerInvariant();
                return r == "slave" ? "slave" : "host";
            }
            catch { return "host"; }
        }

        private static string DiskDeviceId()
        {
            try
            {
                string file = Path.Combine(AppPaths.Data, "device-id.txt");
                if (!File.Exists(file)) return "";
                return File.ReadAllText(file, Encoding.UTF8).Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// The size is clamped to int.MaxValue. It is used only for the 500 000-byte threshold and
        /// for logging.
        /// </summary>
        private static int DiskShopBytes()
        {
            try
            {
                string file = Path.Combine(AppPaths.Data, "shop.json");
                if (!File.Exists(file)) return 0;
                long len = new FileInfo(file).Length;
                if (len > int.MaxValue) return int.MaxValue;
                return (int)len;
            }
            catch { return 0; }
        }

        private const string ApiShimJs =
@"(function(){
if(window.__TORRELOR_API_SHIM)return;window.__TORRELOR_API_SHIM=1;
var LOG=window.__TORRELOR_API_SHIM_LOG={fetch:{},xhr:{},sync:{}};
function note(k,p){try{var m=LOG[k];if(m[p]!=null)m[p]++;else if(Object.keys(m).length<300)m[p]=1;}catch(e){}}
function base(){
var b=String(window.__TORRELOR_HTTP||'');
if(!/^http:\/\/(127\.0\.0\.1|localhost)(:\d+)?\/?$/i.test(b))b='http://127.0.0.1:18765';
return b.replace(/\/+$/,'');
}
function parse(u){
try{
var s=(u&&typeof u==='object'&&typeof u.href==='string')?u.href:String(u);
var a=new URL(s,location.href);
if(String(a.hostname).toLowerCase()!=='app.torrelor')return null;
if(a.pathname.indexOf('/api/')!==0)return null;
if(/^\/api\/yun-img(?:[\/?]|$)/i.test(a.pathname))return null;
return a;
}catch(e){return null;}
}
function map(u){var a=parse(u);return a?base()+a.pathname+a.search:null;}
window.__torrelorApiUrl=map;
var DROP={'cache-control':1,'pragma':1};
function cleanHeaders(h){
if(!h)return h;
try{var o=new Headers(h);Object.keys(DROP).forEach(function(k){o.delete(k);});return o;}catch(e){return h;}
}
var of=window.fetch;
if(typeof of==='function'){
window.fetch=function(input,init){
var isReq=(typeof Request!=='undefined')&&(input instanceof Request);
var to=map(isReq?input.url:input);
if(!to)return of.apply(this,arguments);
var a=parse(isReq?input.url:input);
note('fetch',a?a.pathname:'?');
var opt={};if(init){for(var k in init)opt[k]=init[k];}
if(opt.mode==='same-origin'||opt.mode==='navigate')opt.mode='cors';
if(opt.credentials==='include')opt.credentials='omit';
if(opt.headers)opt.headers=cleanHeaders(opt.headers);
var req=null;
if(isReq){try{req=new Request(to,input);if(init)req=new Request(req,opt);}catch(eR){req=null;}}
var sig=opt.signal||(isReq?input.signal:null);
var t0=Date.now();
var src=isReq?input.url:input;
function once(){
var cur=map(src)||to;
if(req){
var rq=req.clone();
if(cur!==to){try{rq=new Request(cur,rq);}catch(eC){}}
return of.call(window,rq);
}
return of.call(window,cur,opt);
}
function attempt(){
var st=Date.now();
return once().catch(function(err){
var now=Date.now();
if((sig&&sig.aborted)||(err&&err.name==='AbortError'))throw err;
if(now-st<2500&&now-t0<15000){
return new Promise(function(r){setTimeout(r,Math.min(1000,250+Math.floor((now-t0)/8)));}).then(function(){
if(sig&&sig.aborted)throw err;
return attempt();
});
}
throw err;
});
}
return attempt();
};
}
var XP=window.XMLHttpRequest&&XMLHttpRequest.prototype;
if(XP){
var oo=XP.open,osh=XP.setRequestHeader;
XP.open=function(method,url,async){
var args=Array.prototype.slice.call(arguments);
this.__torrelorApi=0;
var sync=args.length>=3&&!async;
var a=parse(url);
if(a){
if(sync){note('sync',a.pathname);}
else{
note('xhr',a.pathname);
args[1]=base()+a.pathname+a.search;
this.__torrelorApi=1;
}
}
return oo.apply(this,args);
};
XP.setRequestHeader=function(n,v){
if(this.__torrelorApi&&DROP[String(n||'').toLowerCase()])return;
return osh.apply(this,arguments);
};
}
})();";

        /// <summary>
        /// Popup windows are never opened inside the shell. Only wa.me links are handed to the
        /// system browser, and only when they are shorter than 4000 characters and contain no quote
        /// or line break.
        /// </summary>
        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            try
            {
                string uri = e.Uri == null ? "" : e.Uri;
                if (uri.StartsWith("https://wa.me/", StringComparison.Ordinal) && uri.Length < 4000 &&
                    uri.IndexOf('"') < 0 && uri.IndexOf('\n') < 0 && uri.IndexOf('\r') < 0)
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch { }
        }
        /// <summary>
        /// Top-level navigation is limited to the app's virtual host, loopback HTTP, about: and
        /// data:. Everything else is cancelled.
        /// </summary>
        private void OnNavStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                string u = e.Uri == null ? "" : e.Uri;
                if (u.Length == 0) return;
                if (u.StartsWith("https://app.torrelor/", StringComparison.OrdinalIgnoreCase)) return;
                if (u.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase)) return;
                if (u.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
                if (u.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return;
                e.Cancel = true;
            }
            catch { }
        }
        /// <summary>
        /// Routing order for intercepted requests. First, test mode blocks loopback ports that
        /// belong to a real host. Then yun-img is served from cache or deferred. Then a GET of
        /// /api/db is served straight from the shop file. All other /api/ calls are deferred to a
        /// pool thread, falling back to a synchronous call only if no deferral can be taken.
        /// </summary>
        private void OnWebResource(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                Uri u = new Uri(e.Request.Uri);
                // Requests to the app's own virtual host are never blocked here.
                if (TestMode.BlocksRealHostPort(u.Port) &&
                    !u.Host.Equals("app.torrelor", StringComparison.OrdinalIgnoreCase))
                {
                    e.Response = _web.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "test_mode", "");
                    try { BootLog.Mark("testmode blocked " + u.GetLeftPart(UriPartial.Path)); } catch { }
                    return;
                }
                if (!u.Host.Equals("app.torrelor", StringComparison.OrdinalIgnoreCase)) return;
                if (u.AbsolutePath.IndexOf("/api/", StringComparison.OrdinalIgnoreCase) != 0) return;

                if (TryYunImgDefer(e, u)) return;

                string method = e.Request.Method == null ? "GET" : e.Request.Method.ToUpperInvariant();
                if (method == "GET" && u.AbsolutePath.Equals("/api/db", StringComparison.OrdinalIgnoreCase)
                    && TryShopFileResponse(e)) return;

                if (TryApiProxyDefer(e, u)) return;
                ServeApiSync(e, u);
            }
            catch (Exception ex)
            {
                RespondApiError(e, ex);
            }
        }

        /// <summary>
        /// Handles GET /api/yun-img?b=… or ?id=…. Unless fresh= is present, a cached image for
        /// barcode b is returned at once, unless the barcode is marked as kept. Everything else is
        /// fetched from the host on a pool thread, and the deferral is completed on the UI thread.
        /// </summary>
        private bool TryYunImgDefer(CoreWebView2WebResourceRequestedEventArgs e, Uri u)
        {
            if (e == null || u == null) return false;
            if (!u.AbsolutePath.Equals("/api/yun-img", StringComparison.OrdinalIgnoreCase)) return false;
            string method = e.Request.Method == null ? "GET" : e.Request.Method.ToUpperInvariant();
            if (method != "GET") return false;
            string q = u.PathAndQuery == null ? "" : u.PathAndQuery;
            // Substring checks only, so a parameter such as "xb=" also counts as b=.
            if (q.IndexOf("b=", StringComparison.OrdinalIgnoreCase) < 0 &&
                q.IndexOf("id=", StringComparison.OrdinalIgnoreCase) < 0) return false;

            bool fresh = q.IndexOf("fresh=", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!fresh)
            {
                int bi = q.IndexOf("b=", StringComparison.OrdinalIgnoreCase);
                if (bi >= 0)
                {
                    int start = bi + 2, end = q.IndexOf('&', start);
                    if (end < 0) end = q.Length;
                    string bc = q.Substring(start, end - start);
                    try { bc = Uri.UnescapeDataString(bc); } catch { }
                    bool kept = false;
                    try { kept = ImgKeep.IsOn(AppPaths.Data, bc, ""); } catch { kept = false; }
                    byte[] prev = kept ? null : YunImg.ReadCache(AppPaths.Data, YunImg.NormBarcode(bc));
                    if (prev != null && prev.Length > 0)
                    {
                        var s = new MemoryStream(prev);
                        e.Response = _env.CreateWebResourceResponse(s, 200, "OK",
                            "Content-Type: image/jpeg\nContent-Length: " + s.Length +
                            "\nAccess-Control-Allow-Origin: *\nCache-Control: no-store");
                        return true;
                    }
                }
            }

            CoreWebView2Deferral def;
            try { def = e.GetDeferral(); }
            catch { return false; }

            string pathAndQuery = q;
            ThreadPool.QueueUserWorkItem(delegate (object _)
            {
                HttpHost.LocalHttp res = null;
                try
                {
                    res = _server.ServeLocal("GET", pathAndQuery, null, "", "", "pc", "");
                }
                catch (Exception ex)
                {
                    res = new HttpHost.LocalHttp();
                    res.Code = 500;
                    res.ContentType = "application/json; charset=utf-8";
                    res.Body = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(ex.Message) + "}");
                }
                if (res == null)
                {
                    res = new HttpHost.LocalHttp();
                    res.Code = 500;
                    res.ContentType = "text/plain; charset=utf-8";
                    res.Body = Encoding.UTF8.GetBytes("error");
                }
                Action reply = delegate
                {
                    try
                    {
                        try
                        {
                            byte[] body = res.Body == null ? new byte[0] : res.Body;
                            var s = new MemoryStream(body);
                            string ct = string.IsNullOrEmpty(res.ContentType) ? "image/jpeg" : res.ContentType;
                            string headers = "Content-Type: " + ct +
                                             "\nContent-Length: " + s.Length +
                                             "\nAccess-Control-Allow-Origin: *\nCache-Control: no-store";
                            e.Response = _env.CreateWebResourceResponse(s, res.Code, StatusText(res.Code), headers);
                        }
                        catch { }
                    }
                    finally
                    {
                        // The deferral is completed in finally, so the page never hangs even if
                        // building the response fails.
                        try { def.Complete(); } catch { }
                    }
                };
                try
                {
                    if (IsHandleCreated) BeginInvoke(reply);
                    else reply();
                }
                catch
                {
                    // If BeginInvoke fails (handle gone), the reply is built on this thread.
                    // Completing the deferral is the last resort.
                    try { reply(); }
                    catch { try { def.Complete(); } catch { } }
                }
            });
            return true;
        }

        /// <summary>
        /// If the shop reported by ShopBootBytes is over 500 000 bytes, the page receives a small
        /// tooBig marker instead of the file. Otherwise the file stream itself is handed to
        /// WebView2, which reads it and releases it. It is opened with sharing so host writes are
        /// not blocked. Returning false lets the request fall through to the generic proxy.
        /// </summary>
        private bool TryShopFileResponse(CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                if (_server.ShopBootBytes() > 500000)
                {
                    byte[] lite = Encoding.UTF8.GetBytes("{\"ok\":true,\"tooBig\":true}");
                    e.Response = _env.CreateWebResourceResponse(new MemoryStream(lite), 200, "OK",
                        "Content-Type: application/json; charset=utf-8\nAccess-Control-Allow-Origin: *\nCache-Control: no-store");
                    return true;
                }
                string path = _server.ShopFile();
                if (!File.Exists(path)) return false;
                var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                e.Response = _env.CreateWebResourceResponse(fs, 200, "OK",
                    "Content-Type: application/json; charset=utf-8\nAccess-Control-Allow-Origin: *\nCache-Control: no-store");
                return true;
            }
            catch { return false; }
        }

        // Never emit a multi-byte UTF-8 codepoint across a chunk boundary: back off
        // n so the next chunk starts on a codepoint boundary.
        private static int Utf8KeepLen(byte[] buf, int n)
        {
            if (buf == null || n <= 0) return 0;
            if (n > buf.Length) n = buf.Length;
            int i = n;
            while (i > 0 && (buf[i - 1] & 0xC0) == 0x80) i--; // back over continuation bytes
            if (i <= 0) return n;
            byte b = buf[i - 1];
            if ((b & 0x80) == 0) return n;
            int need;
            if ((b & 0xE0) == 0xC0) need = 2;
            else if ((b & 0xF0) == 0xE0) need = 3;
            else if ((b & 0xF8) == 0xF0) need = 4;
            else return i - 1;
            if (n - (i - 1) < need) return i - 1;
            return n;
        }

        // Minimal JSON int extractor for a flat body.
        // Falls back to `fallback` on any parse miss.
        private static int JsonInt(string json, string key, int fallback)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return fallback;
            string pat = "\"" + key + "\"";
            int start = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return fallback;
            int colon = json.IndexOf(':', start + pat.Length);
            if (colon < 0) return fallback;
            int i = colon + 1;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            int j = i;
            if (j < json.Length && json[j] == '-') j++;
            while (j < json.Length && json[j] >= '0' && json[j] <= '9') j++;
            if (j <= i) return fallback;
            int val;
            if (!int.TryParse(json.Substring(i, j - i), out val)) return fallback;
            return val;
        }

        private static string Header(CoreWebView2WebResourceRequest req, string name)
        {
            try { if (req != null && req.Headers != null && req.Headers.Contains(name)) return req.Headers.GetHeader(name); }
            catch { }
            return "";
        }
        /// <summary>
        /// Status texts for the codes the host returns. Any other code is sent with "Error", while
        /// the numeric code still reaches the page.
        /// </summary>
        private static string StatusText(int code)
        {
            if (code == 200) return "OK";
            if (code == 204) return "No Content";
            if (code == 400) return "Bad Request";
            if (code == 401) return "Unauthorized";
            if (code == 403) return "Forbidden";
            if (code == 404) return "Not Found";
            if (code == 409) return "Conflict";
            if (code == 503) return "Busy";
            return "Error";
        }
        /// <summary>
        /// Escapes only backslash and double quote. Line breaks and other control characters in s
        /// pass through as they are.
        /// </summary>
        private static string JsonQuote(string s)
        {
            if (s == null) s = "";
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Shows the page on the first and every later navigation. The boot variables are logged
        /// only once per run, guarded by _bootVarsLogged.
        /// </summary>
        private void OnNavDone(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            ShowWeb();
            if (Interlocked.Exchange(ref _bootVarsLogged, 1) == 0)
                LogBootVars();
        }
        private async void LogBootVars()
        {
            try
            {
                string s = await _web.ExecuteScriptAsync(
                    "(function(){try{var L=window.__TORRELOR_LOGIN||{};" +
                    "return 'role='+window.__TORRELOR_ROLE+' dev='+(window.__TORRELOR_DEVICE_ID?'y':String(window.__TORRELOR_DEVICE_ID))+" +
                    "' dbBytes='+window.__TORRELOR_DB_BYTES+' hostCatalog='+(window.__TORRELOR_HOST_CATALOG||0)+" +
                    "' loginUsers='+((L.users||[]).length)+' last='+(L.last?'y':'n');}catch(e){return 'err '+e;}})()");
                BootLog.Mark("boot-vars " + (s ?? "").Trim('"'));
            }
            catch { }
        }

        /// <summary>
        /// Called on both NavigationCompleted and the page's login-ready message. Repeated calls
        /// are harmless. The loading label is removed from the form, so later GrabWebFocus calls
        /// skip its branch.
        /// </summary>
        private void ShowWeb()
        {
            BootLog.Mark("login-shown");
            _loginUiReady = true;
            try
            {
                if (_loginReadyWait != null) { _loginReadyWait.Stop(); _loginReadyWait.Dispose(); _loginReadyWait = null; }
            }
            catch { }
            try
            {
                _web.Visible = true;
                _loading.Visible = false;
                _loading.SendToBack();
                if (Controls.Contains(_loading)) Controls.Remove(_loading);
                _web.BringToFront();
                ActiveControl = _web;
            }
            catch { }
            GrabWebFocus();
            // The login password is armed only before entering the app, so a reload in POS mode
            // keeps the scan focus.
            if (!_appMode) ArmLoginPassword();
        }

        private void ArmLoginPassword()
        {
            _keySink = "login";
            _loginHtmlVisible = true;
            GrabWebFocus();
            RunJs(
                "(function(){try{window.__torrelorNativeLoginWrite=0;}catch(eN){}" +
                "try{if(typeof pushKeySink==='function')pushKeySink('login');" +
                "else if(window.chrome&&chrome.webview&&chrome.webview.postMessage)chrome.webview.postMessage('torrelor-keysink\\nlogin');}catch(e0){}" +
                "var p=document.getElementById('login-password');if(!p)return;" +
                "try{p.focus({preventScroll:true});}catch(e1){try{p.focus();}catch(e2){}}" +
                "try{var n=String(p.value||'').length;if(typeof p.setSelectionRange==='function')p.setSelectionRange(n,n);}catch(e3){}})();");
        }

        /// <summary>
        /// Gives keyboard focus to the WebView and also moves focus inside the browser controller.
        /// It reads the control's private controller field by reflection. If that field is not
        /// found, it silently falls back to WinForms focus only. While the loading label is still
        /// up, it keeps the label in front and does nothing else.
        /// </summary>
        private void GrabWebFocus()
        {
            try
            {
                if (_web == null || !_web.Visible) return;
                if (!_loginUiReady && _loading != null && _loading.Visible)
                {
                    _loading.BringToFront();
                    return;
                }
                ActiveControl = _web;
                _web.BringToFront();
                _web.Select();
                _web.Focus();
                try
                {
                    FieldInfo fi = typeof(WebView2).GetField("_coreWebView2Controller", BindingFlags.Instance | BindingFlags.NonPublic);
                    CoreWebView2Controller ctrl = fi != null ? fi.GetValue(_web) as CoreWebView2Controller : null;
                    if (ctrl != null) ctrl.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// The body and headers are read on the UI thread before deferring, because the request
        /// object is not used off-thread. The worker waits up to 150 × 100 ms = 15 s for the host
        /// client, then answers 503 host_starting.
        /// </summary>
        private bool TryApiProxyDefer(CoreWebView2WebResourceRequestedEventArgs e, Uri u)
        {
            byte[] body = null;
            try
            {
                if (e.Request.Content != null)
                {
                    var ms = new MemoryStream();
                    e.Request.Content.CopyTo(ms);
                    body = ms.ToArray();
                }
            }
            catch { }
            string method = e.Request.Method;
            string pq = u.PathAndQuery;
            // forward the request headers along with path and query
            string hCode = Header(e.Request, "X-Torrelor-Code");
            string hDev = Header(e.Request, "X-Torrelor-Device");
            string hKind = Header(e.Request, "X-Torrelor-Kind");
            string hUser = Header(e.Request, "X-Torrelor-User");
            CoreWebView2Deferral def;
            try { def = e.GetDeferral(); }
            catch { return false; }
            ThreadPool.QueueUserWorkItem(delegate (object _)
            {
                HttpHost.LocalHttp res = null;
                try
                {
                    for (int w = 0; w < 150 && _server == null; w++) Thread.Sleep(100);
                    if (_server == null) res = HostStartingRes();
                    else res = _server.ServeLocal(method, pq, body, hCode, hDev, hKind, hUser);
                }
                catch (Exception ex) { res = ApiErrorRes(ex); }
                if (res == null) res = ApiErrorRes(null);
                Action reply = delegate
                {
                    try
                    {
                        try
                        {
                            var s = new MemoryStream(res.Body == null ? new byte[0] : res.Body);
                            string headers = "Content-Type: " +
                                             (string.IsNullOrEmpty(res.ContentType) ? "application/json; charset=utf-8" : res.ContentType) +
                                             "\nContent-Length: " + s.Length +
                                             "\nAccess-Control-Allow-Origin: *" +
                                             "\nCache-Control: no-store";
                            e.Response = _env.CreateWebResourceResponse(s, res.Code, StatusText(res.Code), headers);
                        }
                        catch { }
                    }
                    finally
                    {
                        try { def.Complete(); } catch { }
                    }
                };
                try
                {
                    if (IsHandleCreated) BeginInvoke(reply);
                    else reply();
                }
                catch
                {
                    try { reply(); }
                    catch { try { def.Complete(); } catch { } }
                }
            });
            return true;
        }
        /// <summary>
        /// Synchronous fallback. It runs on the UI thread and blocks it for the whole host call.
        /// </summary>
        private void ServeApiSync(CoreWebView2WebResourceRequestedEventArgs e, Uri u)
        {
            if (_server == null)
            {
                HttpHost.LocalHttp paper = HostStartingRes();
                var ss = new MemoryStream(paper.Body == null ? new byte[0] : paper.Body);
                e.Response = _env.CreateWebResourceResponse(ss, paper.Code, StatusText(paper.Code),
                    "Content-Type: application/json; charset=utf-8\nAccess-Control-Allow-Origin: *\nCache-Control: no-store");
                return;
            }
            byte[] body = null;
            if (e.Request.Content != null)
            {
                var ms = new MemoryStream();
                e.Request.Content.CopyTo(ms);
                body = ms.ToArray();
            }
            // use the host's content type (JSON by default)
            HttpHost.LocalHttp res = _server.ServeLocal(e.Request.Method, u.PathAndQuery, body,
                Header(e.Request, "X-Torrelor-Code"), Header(e.Request, "X-Torrelor-Device"),
                Header(e.Request, "X-Torrelor-Kind"), Header(e.Request, "X-Torrelor-User"));
            var s = new System.IO.MemoryStream(res.Body == null ? new byte[0] : res.Body);
            string hdr = "Content-Type: " + (string.IsNullOrEmpty(res.ContentType) ? "application/json; charset=utf-8" : res.ContentType) +
                         "\nContent-Length: " + s.Length +
                         "\nAccess-Control-Allow-Origin: *" +
                         "\nCache-Control: no-store";
            e.Response = _env.CreateWebResourceResponse(s, res.Code, StatusText(res.Code), hdr);
        }
        private static HttpHost.LocalHttp HostStartingRes()
        {
            HttpHost.LocalHttp r = new HttpHost.LocalHttp();
            r.Code = 503;
            r.ContentType = "application/json; charset=utf-8";
            r.Body = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"host_starting\"}");
            return r;
        }
        private static HttpHost.LocalHttp ApiErrorRes(Exception ex)
        {
            HttpHost.LocalHttp r = new HttpHost.LocalHttp();
            r.Code = 500;
            r.ContentType = "application/json; charset=utf-8";
            r.Body = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(ex == null ? "error" : ex.Message) + "}");
            return r;
        }
        private void RespondApiError(CoreWebView2WebResourceRequestedEventArgs e, Exception ex)
        {
            try
            {
                HttpHost.LocalHttp r = ApiErrorRes(ex);
                e.Response = _env.CreateWebResourceResponse(new MemoryStream(r.Body), r.Code, "Error",
                    "Content-Type: application/json; charset=utf-8\nAccess-Control-Allow-Origin: *\nCache-Control: no-store");
            }
            catch { }
        }

        /// <summary>
        /// Chromium flags: keep timers and rendering running while the window is covered or in the
        /// background, and allow the https page to call the loopback HTTP host without
        /// private-network preflights.
        /// </summary>
        private static string WebViewBrowserArgs()
        {
            return "--disable-features=CalculateNativeWinOcclusion,msSmartScreenProtection,BlockInsecurePrivateNetworkRequests,PrivateNetworkAccessSendPreflights,PrivateNetworkAccessRespectPreflightResults" +
                   " --allow-running-insecure-content" +
                   " --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-background-timer-throttling" +
                   TestCdpArg();
        }

        // test mode only: loopback remote-debugging port
        private static string TestCdpArg()
        {
            if (!TestMode.On) return "";
            int p;
            string v = Environment.GetEnvironmentVariable("TORRELOR_TEST_CDP_PORT");
            if (!int.TryParse(v, out p) || p < 1024 || p > 65535) return "";
            return " --remote-debugging-address=127.0.0.1 --remote-debugging-port=" + p;
        }
        /// <summary>
        /// When the renderer dies, the app page is reloaded. Other failure kinds, such as the
        /// browser process exiting, are left alone.
        /// </summary>
        private void OnWebProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            try
            {
                if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited &&
                    e.ProcessFailedKind != CoreWebView2ProcessFailedKind.FrameRenderProcessExited) return;
                BeginInvoke(new Action(ReloadPosPage));
            }
            catch { }
        }
        private void ReloadPosPage()
        {
            try
            {
                if (_web == null || _web.CoreWebView2 == null) return;
                _web.CoreWebView2.Navigate("https://app.torrelor/index.html?desktop=1");
            }
            catch { }
        }

        // fetch printers and net info in the background and push them to the page
        private void BeginBootNetPrinters()
        {
            // Runs only with a host client. The printer lookup can be slow, so it is kept off the
            // UI thread. Empty results fall back to the same defaults used in the boot script.
            if (_server == null) return;
            ThreadPool.QueueUserWorkItem(delegate {
                string p = "{\"ok\":false}", n = "{\"ok\":true,\"ips\":[],\"otherIps\":[]}";
                try { p = _server.PrintersJson(); } catch { }
                try { n = _server.NetJson(); } catch { }
                if (string.IsNullOrEmpty(p)) p = "{\"ok\":false}";
                if (string.IsNullOrEmpty(n)) n = "{\"ok\":true,\"ips\":[],\"otherIps\":[]}";
                string js = "try{window.__TORRELOR_PRINTERS=" + p + ";}catch(e){}" +
                            "try{window.__TORRELOR_NET=" + n + ";window.__TORRELOR_INFO=window.__TORRELOR_NET;}catch(e){}";
                try
                {
                    if (!IsHandleCreated) return;
                    BeginInvoke(new Action(delegate {
                        try { if (_web != null && _web.CoreWebView2 != null) _web.ExecuteScriptAsync(js); }
                        catch { }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// The hidden scan box owns keys only when it has real focus and the sink is POS.
        /// </summary>
        private bool PosScanOwnsKeys()
        {
            return _keySink == "pos" && _scanBox != null && _scanBox.Focused;
        }

        /// <summary>
        /// An empty sink name from the page becomes "other". The login and pos sinks also set
        /// whether the login page counts as visible. The POS sink parks focus in the 1×1 scan box
        /// and turns off the IME. Every other sink restores the IME and gives focus back to the
        /// page.
        /// </summary>
        private void SetKeySink(string sink)
        {
            _keySink = string.IsNullOrEmpty(sink) ? "other" : sink;
            if (_keySink == "login") _loginHtmlVisible = true;
            else if (_keySink == "pos") _loginHtmlVisible = false;
            if (_keySink == "pos") { ArmPosScanFocus(); SetPosIme(true); }
            else { SetPosIme(false); GrabWebFocus(); }
        }

        /// <summary>
        /// Does nothing outside the POS sink. This makes it safe for timers and Activated to call
        /// it repeatedly.
        /// </summary>
        private void ArmPosScanFocus()
        {
            if (_keySink != "pos") return;
            try
            {
                if (_scanBox != null)
                {
                    if (!_scanBox.IsHandleCreated) _scanBox.CreateControl();
                    ActiveControl = _scanBox;
                    _scanBox.Focus();
                }
            }
            catch { }
            SetPosIme(true);
        }

        /// <summary>
        /// Turning the IME off detaches the input context from the Chromium render window, so
        /// scanner digits are not composed. The previous context is kept and restored later.
        /// Calling again for the same window only re-detaches, and records the old context if none
        /// was saved yet. Moving to a different window restores the first one before detaching the
        /// new one.
        /// </summary>
        private void SetPosIme(bool off)
        {
            try
            {
                if (!off) { RestorePosIme(); return; }
                if (_web == null || !_web.IsHandleCreated) return;
                IntPtr child = FindWebKeyHwnd(_web.Handle);
                if (child == IntPtr.Zero) child = _web.Handle;
                if (_posImeOff && _posImeHwnd == child)
                {
                    IntPtr o = ImmAssociateContext(child, IntPtr.Zero);
                    if (_posImeOld == IntPtr.Zero && o != IntPtr.Zero) _posImeOld = o;
                    return;
                }
                if (_posImeOff) RestorePosIme();
                // The context is fetched and released right away. Only ImmAssociateContext below
                // changes anything.
                IntPtr ctx = ImmGetContext(child);
                if (ctx != IntPtr.Zero) ImmReleaseContext(child, ctx);
                _posImeOld = ImmAssociateContext(child, IntPtr.Zero);
                _posImeHwnd = child;
                _posImeOff = true;
            }
            catch { }
        }

        /// <summary>
        /// State is cleared before the native call, so a failing restore is not retried on a stale
        /// handle.
        /// </summary>
        private void RestorePosIme()
        {
            try
            {
                if (!_posImeOff) return;
                IntPtr h = _posImeHwnd, old = _posImeOld;
                _posImeOff = false;
                _posImeHwnd = IntPtr.Zero;
                _posImeOld = IntPtr.Zero;
                if (h != IntPtr.Zero) ImmAssociateContext(h, old);
            }
            catch { }
        }

        /// <summary>
        /// Prefers the render-widget window, which receives key input. If none is found within the
        /// walk limits, it uses the first top-level Chromium widget, and returns zero if neither
        /// exists.
        /// </summary>
        private IntPtr FindWebKeyHwnd(IntPtr root)
        {
            IntPtr render = IntPtr.Zero, widget = IntPtr.Zero;
            int seen = 0;
            WalkWebKeyHwnd(root, 0, ref render, ref widget, ref seen);
            if (render != IntPtr.Zero) return render;
            if (widget != IntPtr.Zero) return widget;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Depth-first over child windows. Depth is capped at 8 and the walk stops after 81
        /// windows, so an unusual window tree cannot make it walk for long. GetWindow 5 takes the
        /// first child and 2 takes the next sibling.
        /// </summary>
        private void WalkWebKeyHwnd(IntPtr parent, int depth, ref IntPtr render, ref IntPtr widget, ref int seen)
        {
            if (parent == IntPtr.Zero || depth > 8 || seen > 80) return;
            for (IntPtr child = GetWindow(parent, 5); child != IntPtr.Zero && seen <= 80; child = GetWindow(child, 2))
            {
                seen++;
                StringBuilder sb = new StringBuilder(256);
                if (GetClassName(child, sb, sb.Capacity) > 0)
                {
                    string cn = sb.ToString();
                    if (cn.IndexOf("Chrome_RenderWidgetHostHWND", StringComparison.Ordinal) >= 0) { render = child; return; }
                    if (widget == IntPtr.Zero && cn.IndexOf("Chrome_WidgetWin_1", StringComparison.Ordinal) >= 0) widget = child;
                }
                WalkWebKeyHwnd(child, depth + 1, ref render, ref widget, ref seen);
                if (render != IntPtr.Zero) return;
            }
        }

        private void RunJs(string js)
        {
            try { if (_web != null && _web.CoreWebView2 != null) _web.ExecuteScriptAsync(js); } catch { }
        }

        /// <summary>
        /// Function and navigation keys are turned into page commands here, before WinForms or the
        /// WebView can act on them. Every F-key, Insert, Scroll, Pause and PrintScreen is consumed
        /// in every key sink. Browser back and forward, and Alt+Left or Alt+Right, are consumed so
        /// the page history never moves.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys code = keyData & Keys.KeyCode;
            // Every key that passes through here updates the idle time reported in UpdPendingJson.
            _lastKeyTick = Environment.TickCount;
            if (code == Keys.BrowserBack || code == Keys.BrowserForward) return true;
            if ((keyData & Keys.Alt) == Keys.Alt && (code == Keys.Left || code == Keys.Right)) return true;
            if (code == Keys.F10) { SendNativeKey("F10"); return true; }
            if (code == Keys.F5) { SendNativeKey("F5"); return true; }
            if (code == Keys.F6) { SendNativeKey("F6"); return true; }
            if (code == Keys.F4) { SendNativeKey("F4"); return true; }
            if (code == Keys.F1) { SendNativeKey("F1"); return true; }
            if (code == Keys.F2) { SendNativeKey("F2"); return true; }
            if (code == Keys.F7) { SendNativeKey("F7"); return true; }
            if (code == Keys.F8) { SendNativeKey("F8"); return true; }
            if (code == Keys.F9) { SendNativeKey("F9"); return true; }
            if (code == Keys.Insert) { SendNativeKey("Insert"); return true; }
            if (code == Keys.F11) { SendNativeKey("F11"); return true; }
            if (code == Keys.F12) { SendNativeKey("F12"); return true; }   // preview label
            if (code == Keys.F3) { SendNativeKey("F3"); return true; }     // print last ticket
            if (code == Keys.Scroll) { SendNativeKey("ScrollLock"); return true; }
            if (code == Keys.Snapshot || code == Keys.PrintScreen) { SendNativeKey("PrintScreen"); return true; }
            if (code == Keys.Pause || code == Keys.Cancel) { SendNativeKey("Pause"); return true; }
            bool ctrl = (keyData & Keys.Control) == Keys.Control;
            if (ctrl && (code == Keys.Divide || code == Keys.OemQuestion)) { SendNativeKey("Ctrl+Slash"); return true; }
            // In the day-close sink, Up and Down go to the page's arrow handler and plus goes to
            // NumpadAdd, so a focused form control does not scroll or type instead.
            if (_keySink == "dayclose")
            {
                if (code == Keys.Up || code == Keys.Down)
                {
                    SendDeskArrow(code == Keys.Down ? 1 : -1);
                    return true;
                }
                if (code == Keys.Add || code == Keys.Oemplus)
                {
                    SendNativeKey("NumpadAdd");
                    return true;
                }
            }
            // POS-sink bindings. Ctrl+G and Ctrl+H are forwarded. Unmodified editing keys and
            // arrows are turned into page commands instead of moving a caret.
            if (_keySink == "pos")
            {
                bool ctrlPos = (keyData & Keys.Control) == Keys.Control;
                if (ctrlPos && code == Keys.G) { SendNativeKey("Ctrl+KeyG"); return true; }
                if (ctrlPos && code == Keys.H) { SendNativeKey("Ctrl+KeyH"); return true; }
                if (!ctrlPos && code == Keys.Delete) { SendNativeKey("Delete"); return true; }
                if (!ctrlPos && code == Keys.Home) { SendNativeKey("Home"); return true; }
                if (!ctrlPos && code == Keys.End) { SendNativeKey("End"); return true; }
                if (!ctrlPos && code == Keys.PageUp) { SendNativeKey("PageUp"); return true; }
                if (!ctrlPos && code == Keys.PageDown) { SendNativeKey("PageDown"); return true; }
                if (!ctrlPos && (code == Keys.Add || code == Keys.Oemplus)) { SendNativeKey("NumpadAdd"); return true; }
                if (!ctrlPos && code == Keys.Divide) { SendNativeKey("Slash"); return true; }
                if (!ctrlPos && (code == Keys.Up || code == Keys.Down)) { SendDeskArrow(code == Keys.Down ? 1 : -1); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void SendDeskArrow(int delta)
        {
            RunJs("if(typeof onDeskArrow==='function')onDeskArrow(" + delta + ");");
        }

        private void SendNativeKey(string name)
        {
            RunJs("if(typeof onNativeKey==='function')onNativeKey(" + JsonQuote(name) + ");");
        }
        private void SendReprintLast()
        {
            SendNativeKey("PrintScreen");
        }

        /// <summary>Runs before WndProc so PrintScreen / Back / Forward never reach the browser defaults.</summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (IsPrintScreenMsg(m)) { SendReprintLast(); return true; }
            if (IsHistoryNavMsg(m)) return true;
            if (TakeEnterStrayKey(m)) return true;
            return false;
        }

        /// <summary>
        /// For 4 s after entering the POS shell, key messages aimed at the Chromium input window
        /// are taken from the page and fed into the barcode buffer. Keys typed or scanned during
        /// the switch then land in the barcode field instead of wherever the page had focus. Enter
        /// on WM_KEYDOWN becomes CR. The matching WM_CHAR '\r' is then swallowed so it does not
        /// arrive twice. Ctrl or Alt chords, and control characters other than backspace, pass
        /// through.
        /// </summary>
        private bool TakeEnterStrayKey(Message m)
        {
            if (m.Msg != WM_KEYDOWN && m.Msg != WM_CHAR) return false;
            if (_keySink != "pos") return false;
            // _enterKeyGuardUntil holds DateTime ticks (100 ns units), so it is compared with
            // UtcNow.Ticks and not with TickCount.
            if (DateTime.UtcNow.Ticks > _enterKeyGuardUntil) return false;
            if (m.HWnd == IntPtr.Zero) return false;
            StringBuilder cls = new StringBuilder(64);
            try { GetClassName(m.HWnd, cls, 64); }
            catch { return false; }
            if (cls.ToString() != "Chrome_WidgetWin_0") return false;
            if (m.Msg == WM_KEYDOWN)
            {
                int vk = m.WParam.ToInt32();
                if ((vk & 0xFFFF) != 13) return false;
                if ((ModifierKeys & (Keys.Control | Keys.Alt)) != 0) return false;
                InjectPosBarcodeChar('\r');
                return true;
            }
            char up = (char)(m.WParam.ToInt32() & 0xFFFF);
            if (up == '\r') return true;
            if (up < ' ' && up != '\b') return false;
            if ((ModifierKeys & (Keys.Control | Keys.Alt)) != 0) return false;
            InjectPosBarcodeChar(up);
            return true;
        }

        private bool IsPrintScreenMsg(Message m)
        {
            if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN) return false;
            return m.WParam.ToInt32() == 0x2C;
        }

        /// <summary>Mouse side buttons / browser keys / app commands — do not let the page navigate history.</summary>
        private bool IsHistoryNavMsg(Message m)
        {
            // All side-button messages are swallowed, including ones that would not navigate.
            if (m.Msg == WM_XBUTTONDOWN || m.Msg == WM_XBUTTONUP) return true;
            if (m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN)
            {
                int vk = m.WParam.ToInt32() & 0xFFFF;
                if (vk == VK_BROWSER_BACK || vk == VK_BROWSER_FORWARD) return true;
            }
            if (m.Msg == WM_APPCOMMAND)
            {
                // The app-command number is the high word of lParam with the device bits removed.
                // For example, 0x0001 (browser back) gives 1.
                int k = (int)((m.LParam.ToInt64() >> 16) & 0xFFFF) & ~FAPPCOMMAND_MASK;
                if (k == APPCOMMAND_BROWSER_BACKWARD || k == APPCOMMAND_BROWSER_FORWARD) return true;
            }
            return false;
        }

        private void OnScanBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Snapshot || e.KeyCode == Keys.PrintScreen)
            {
                SendNativeKey("PrintScreen");
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Pause || e.KeyCode == Keys.Cancel)
            {
                SendNativeKey("Pause");
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Delete)
            {
                SendNativeKey("Delete");
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                SendDeskArrow(e.KeyCode == Keys.Down ? 1 : -1);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }
        /// <summary>
        /// Fallback key handling for keys that ProcessCmdKey let through. Most branches here
        /// duplicate bindings above and only run if a key reaches KeyDown. In non-POS sinks, a page
        /// that already has focus keeps its own keys. Otherwise focus is pulled back to the page
        /// and the remaining keys are mapped.
        /// </summary>
        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            if (_keySink == "dayclose")
            {
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                {
                    SendDeskArrow(e.KeyCode == Keys.Down ? 1 : -1);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus)
                {
                    SendNativeKey("NumpadAdd");
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.F7)
                {
                    SendNativeKey("F7");
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
            }
            if (_keySink == "pos")
            {
                if (e.KeyCode == Keys.Snapshot || e.KeyCode == Keys.PrintScreen)
                {
                    SendNativeKey("PrintScreen");
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Pause || e.KeyCode == Keys.Cancel)
                {
                    SendNativeKey("Pause");
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Delete)
                {
                    SendNativeKey("Delete");
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                {
                    SendDeskArrow(e.KeyCode == Keys.Down ? 1 : -1);
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Enter)
                {
                    // when the page does not hold focus, flush typed chars and feed CR to the page
                    if (PosScanOwnsKeys() || _web == null || !_web.ContainsFocus)
                    {
                        FlushPosTypeBufNow();
                        RunJs("(function(){" +
                              "try{if(typeof onDeskEnter==='function'&&onDeskEnter())return;}catch(e){}" +
                              "try{if(typeof deskTypeIntoBarcode==='function')deskTypeIntoBarcode('\\r');}catch(e2){}" +
                              "})();");
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                    }
                    return;
                }
                if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus)
                {
                    SendNativeKey("NumpadAdd");
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Divide)
                {
                    SendNativeKey(e.Control ? "Ctrl+Slash" : "Slash");
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.F7)
                {
                    SendNativeKey("F7");
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.F8)
                {
                    SendNativeKey("F8");
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
            }
            else if (_web != null && _web.ContainsFocus)
            {
                return;
            }
            if (_keySink != "pos") GrabWebFocus();
            if (e.KeyCode == Keys.Add || e.KeyCode == Keys.Oemplus)
            {
                SendNativeKey("NumpadAdd");
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                try
                {
                    if (_web != null && _web.CoreWebView2 != null)
                        _web.ExecuteScriptAsync("if(typeof onDeskEscape==='function')onDeskEscape();else if(typeof showExitDialog==='function')showExitDialog();");
                }
                catch { }
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.F11)
            {
                SendNativeKey("F11");
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Next)
            {
                SendNativeKey("PageDown");
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Home)
            {
                SendNativeKey("Home");
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.End)
            {
                SendNativeKey("End");
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Prior)
            {
                SendNativeKey("PageUp");
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
        }

        /// <summary>
        /// Escapes one character for insertion between single quotes in generated JS. CR and LF
        /// both become \r, so the page treats either as Enter.
        /// </summary>
        private static string JsKeyPayload(char c)
        {
            if (c == '\r' || c == '\n') return "\\r";
            if (c == '\b') return "\\b";
            if (c == '\\') return "\\\\";
            if (c == '\'') return "\\'";
            return c.ToString();
        }

        /// <summary>
        /// Writes one character into the login password field and returns true when the login page
        /// handled it. It returns false only when the login page is hidden or missing. An open
        /// register form swallows the character. The __torrelorNativeLoginWrite flag is set for the
        /// duration of the write and cleared on every exit path.
        /// </summary>
        private static string LoginPasswordWriteJs(string payload)
        {
            return "(function(){var ch='" + payload + "';" +
                   "try{window.__torrelorNativeLoginWrite=1;}catch(eN){}" +
                   "var page=document.getElementById('login-page');" +
                   "if(!page||page.classList.contains('d-none')){try{window.__torrelorNativeLoginWrite=0;}catch(eC0){}return false;}" +
                   "var reg=document.getElementById('register-form');if(reg&&!reg.classList.contains('d-none')){try{window.__torrelorNativeLoginWrite=0;}catch(eC1){}return true;}" +
                   "var p=document.getElementById('login-password');if(!p){try{window.__torrelorNativeLoginWrite=0;}catch(eC2){}return true;}" +
                   "try{p.focus({preventScroll:true});}catch(eF){try{p.focus();}catch(eF2){}}" +
                   "if(ch==='\\r'){if(typeof doLogin==='function')doLogin();try{window.__torrelorNativeLoginWrite=0;}catch(eC3){}return true;}" +
                   "if(ch==='\\b'){p.value=String(p.value||'').slice(0,-1);try{window.__torrelorNativeLoginWrite=0;}catch(eC4){}return true;}" +
                   "p.value=String(p.value||'')+ch;" +
                   "try{window.__torrelorNativeLoginWrite=0;}catch(eC5){}return true;})()";
        }

        private void InjectLoginPasswordChar(char c)
        {
            if (c < 32 && c != '\r' && c != '\n' && c != '\b') return;
            RunJs(LoginPasswordWriteJs(JsKeyPayload(c)) + ";");
        }

        /// <summary>
        /// Routes typed characters according to the key sink. Day-close swallows them. Login writes
        /// into the password field only when the page does not already have focus, so characters
        /// are never entered twice. POS sends +, / and [ (ASCII or full-width) as commands and
        /// everything else into the barcode buffer. Any other sink falls back to the lock screen,
        /// then the login field, then the barcode field in the page.
        /// </summary>
        private void OnFormKeyPress(object sender, KeyPressEventArgs e)
        {
            char ch = e.KeyChar;
            if (ch == '\u001b') return;
            if (_keySink == "dayclose") { e.Handled = true; return; }
            // _loginHtmlVisible stays true in sinks other than login and pos, so typing still
            // reaches the login field after an unknown sink name arrives from the page.
            if (_keySink == "login" || _loginHtmlVisible)
            {
                bool pageHadFocus = _web != null && _web.ContainsFocus;
                if (!pageHadFocus)
                {
                    InjectLoginPasswordChar(ch);
                    e.Handled = true;
                }
                return;
            }
            if (_keySink == "pos")
            {
                if (ch == '+' || ch == '\uff0b')
                {
                    SendNativeKey("NumpadAdd");
                    e.Handled = true;
                    return;
                }
                if (ch == '/' || ch == '\uff0f')
                {
                    bool ctrl = (ModifierKeys & Keys.Control) == Keys.Control;
                    SendNativeKey(ctrl ? "Ctrl+Slash" : "Slash");
                    e.Handled = true;
                    return;
                }
                if (ch == '[' || ch == '\u3010')
                {
                    SendNativeKey("BracketLeft");
                    e.Handled = true;
                    return;
                }
            }
            if (_keySink == "pos" && (PosScanOwnsKeys() || _web == null || !_web.ContainsFocus))
            {
                InjectPosBarcodeChar(ch);
                e.Handled = true;
                return;
            }
            if (_web != null && _web.ContainsFocus) return;
            GrabWebFocus();
            if (ch < 32 && ch != '\r' && ch != '\n' && ch != '\b') return;
            string payload = JsKeyPayload(ch);
            string js =
                "(function(){var ch='" + payload + "';" +
                "if(ch==='\\r'){try{if(typeof onDeskEnter==='function'&&onDeskEnter())return;}catch(e0){}}" +
                "var lock=document.getElementById('lock-screen');var lockOn=lock&&!lock.classList.contains('d-none');" +
                "if(lockOn){if(typeof deskTypeIntoBarcode==='function')deskTypeIntoBarcode(ch);return;}" +
                "if(" + LoginPasswordWriteJs(payload) + ")return;" +
                "if(typeof deskTypeIntoBarcode==='function')deskTypeIntoBarcode(ch);})();";
            RunJs(js);
            e.Handled = true;
        }

        private void OnScanBoxKeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.Handled) return;
            if (_keySink != "pos") return;
            char ch = e.KeyChar;
            if (ch == '\u001b') return;
            InjectPosBarcodeChar(ch);
            e.Handled = true;
        }

        /// <summary>
        /// Characters are batched. The first character posts a single flush to the UI message loop,
        /// and later ones are appended until that flush runs. A fast scanner burst therefore
        /// becomes one script call instead of one call per key.
        /// </summary>
        private void InjectPosBarcodeChar(char c)
        {
            if (c < 32 && c != '\r' && c != '\n' && c != '\b') return;
            _posTypeBuf.Append(c);
            if (_posTypeFlushPosted) return;
            _posTypeFlushPosted = true;
            try
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(new Action(FlushPosTypeBuf));
                    return;
                }
            }
            catch { }
            FlushPosTypeBuf();
        }

        /// <summary>
        /// The posted flag is reset before the early return, so the next character can post a new
        /// flush.
        /// </summary>
        private void FlushPosTypeBuf()
        {
            _posTypeFlushPosted = false;
            if (_posTypeBuf.Length == 0) return;
            string s = _posTypeBuf.ToString();
            _posTypeBuf.Length = 0;
            RunPosTypeChunk(s);
        }

        /// <summary>
        /// Leaves _posTypeFlushPosted alone. The posted flush will find an empty buffer and do
        /// nothing.
        /// </summary>
        private void FlushPosTypeBufNow()
        {
            if (_posTypeBuf.Length == 0) return;
            string s = _posTypeBuf.ToString();
            _posTypeBuf.Length = 0;
            RunPosTypeChunk(s);
        }

        private void RunPosTypeChunk(string chunk)
        {
            if (string.IsNullOrEmpty(chunk)) return;
            RunJs("if(typeof deskTypeBarcodeChunk==='function')deskTypeBarcodeChunk(" + JsChunkLiteral(chunk) + ");");
        }

        private static string JsChunkLiteral(string s)
        {
            if (string.IsNullOrEmpty(s)) return "\"\"";
            StringBuilder sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '\\' || ch == '"') { sb.Append('\\').Append(ch); continue; }
                if (ch == '\r') { sb.Append("\\r"); continue; }
                if (ch == '\n') { sb.Append("\\n"); continue; }
                if (ch == '\b') { sb.Append("\\b"); continue; }
                if (ch < 32) { sb.Append("\\u").Append(((int)ch).ToString("x4")); continue; }
                sb.Append(ch);
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// PrintScreen, F10, F12 and Scroll Lock are registered as system-wide hotkeys, so Windows
        /// delivers them here instead of to the default handler. If another app has already
        /// registered one of these keys, the registration fails silently.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try { RegisterHotKey(Handle, HotkeyPrintScreen, 0, 0x2C); } catch { }
            // Virtual-key codes used here: 0x2C PrintScreen, 0x79 F10, 0x7B F12, 0x91 Scroll Lock.
            try { RegisterHotKey(Handle, HotkeyF10, 0, 0x79); } catch { }   // label quick-print
            try { RegisterHotKey(Handle, HotkeyF12, 0, 0x7B); } catch { }   // F12 preview label
            try { RegisterHotKey(Handle, HotkeyScroll, 0, 0x91); } catch { }
        }
        protected override void OnHandleDestroyed(EventArgs e)
        {
            try { UnregisterHotKey(Handle, HotkeyPrintScreen); } catch { }
            try { UnregisterHotKey(Handle, HotkeyF10); } catch { }
            try { UnregisterHotKey(Handle, HotkeyF12); } catch { }
            try { UnregisterHotKey(Handle, HotkeyScroll); } catch { }
            base.OnHandleDestroyed(e);
        }
        /// <summary>
        /// Global hotkeys fire even when another app is in front. They are acted on only while this
        /// form is the active one, and swallowed otherwise.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY)
            {
                int id = (int)m.WParam;
                if (ActiveForm == this)
                {
                    if (id == HotkeyPrintScreen) SendNativeKey("PrintScreen");
                    else if (id == HotkeyF10) SendNativeKey("F10");
                    else if (id == HotkeyF12) SendNativeKey("F12");
                    else if (id == HotkeyScroll) SendNativeKey("ScrollLock");
                }
                return;
            }
            if (IsPrintScreenMsg(m)) { SendReprintLast(); return; }
            if (IsHistoryNavMsg(m)) return;
            base.WndProc(ref m);
        }
        private void OnShopFileChangedFromPeer()
        {
            try
            {
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(delegate {
                    RunJs("if(typeof onShopFileChanged==='function')onShopFileChanged();");
                }));
            }
            catch { }
        }

        private void OnLiveIngestFromPeer(string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                if (!IsHandleCreated) return;
                string js = "try{if(typeof onLiveIngest==='function')onLiveIngest(JSON.parse(" + PrinterBridge.JsonQuote(json) + "));}catch(e){}";
                BeginInvoke(new Action(delegate { RunJs(js); }));
            }
            catch { }
        }

        // Phone API: print a real ticket or label on the host's printers.
        private string OnPrintTicketFromPhone(string saleJson)
        {
            if (string.IsNullOrEmpty(saleJson)) return "{\"ok\":false,\"error\":\"empty\"}";
            if (InvokeRequired)
            {
                string result = null;
                try { Invoke(new Action(delegate { result = OnPrintTicketFromPhone(saleJson); })); }
                catch { return "{\"ok\":false,\"error\":\"host not ready\"}"; }
                if (!string.IsNullOrEmpty(result)) return result;
                return "{\"ok\":false,\"error\":\"host not ready\"}";
            }
            try
            {
                if (_web == null || _web.CoreWebView2 == null) return "{\"ok\":false,\"error\":\"host not ready\"}";
                // Only kind = "label" (case ignored) uses the label printer function. Anything
                // else prints a ticket.
                string fn = IsLabelPrintJson(saleJson) ? "printHostLabel" : "printHostTicket";
                string js = "try{if(typeof " + fn + "==='function')" + fn + "(JSON.parse(" + PrinterBridge.JsonQuote(saleJson) + "));}catch(e){}";
                RunJs(js);
                return "{\"ok\":true}";
            }
            catch { return "{\"ok\":false,\"error\":\"host not ready\"}"; }
        }

        private static bool IsLabelPrintJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return false;
            string k = PrinterBridge.JsonStr(json, "kind");
            return string.Equals(k, "label", StringComparison.OrdinalIgnoreCase);
        }

        private void EnqueueStoreWrite(Action write)
        {
            if (write == null) return;
            lock (_storeWrites)
            {
                _storeWrites.Enqueue(write);
                if (_storeWriterBusy) return;
                _storeWriterBusy = true;
            }
            ThreadPool.QueueUserWorkItem(StoreWriterLoop);
        }

        /// <summary>
        /// Latest-only coalescing applies only to plain file names of the form open-cart*.json. Any
        /// name with a path separator goes through the ordinary ordered queue.
        /// </summary>
        private static bool IsLatestOnlyStore(string name)
        {
            if (name == null) return false;
            return name.StartsWith("open-cart", StringComparison.OrdinalIgnoreCase) &&
                   name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) &&
                   name.IndexOfAny(new char[] { '/', '\\' }) < 0;
        }

        private void EnqueueLatestStoreWrite(string storeName, string storeText)
        {
            // Each open-cart write takes a fresh global sequence number and records it as the
            // newest for its file name. The queued job compares against this number, so only the
            // newest payload per file reaches disk.
            long seq;
            lock (_storeWrites)
            {
                seq = ++_storeLatestNo;
                _storeLatestSeq[storeName] = seq;
            }
            EnqueueStoreWrite(() =>
            {
                long cur;
                lock (_storeWrites)
                {
                    // A later write for the same file has replaced our number, so this payload is
                    // stale and is skipped. The entry is removed when the newest job runs, so the
                    // dictionary holds only files with a write still queued.
                    if (_storeLatestSeq.TryGetValue(storeName, out cur) && cur != seq) return;
                    _storeLatestSeq.Remove(storeName);
                }
                _server.WriteStoreFile(storeName, storeText);
            });
        }

        /// <summary>
        /// Single background worker that drains the store-write queue in FIFO order. Only one loop
        /// runs at a time because EnqueueStoreWrite starts a new one only when _storeWriterBusy was
        /// false. The loop clears that flag and pulses waiters under the same lock in which it sees
        /// the queue empty, so DrainStoreWrites cannot miss the last job.
        /// </summary>
        private void StoreWriterLoop(object state)
        {
            while (true)
            {
                Action job;
                lock (_storeWrites)
                {
                    if (_storeWrites.Count == 0)
                    {
                        _storeWriterBusy = false;
                        Monitor.PulseAll(_storeWrites);
                        break;
                    }
                    job = _storeWrites.Dequeue();
                }
                int spin;
                // Jobs can be queued before the host client is attached. Each job waits up to 150
                // × 100 ms = 15 s for _server before it runs anyway. A job that throws is dropped
                // so later writes still run.
                for (spin = 0; spin < 150 && _server == null; spin++) Thread.Sleep(100);
                try { job(); }
                catch { }
            }
        }

        /// <summary>
        /// Blocks the closing thread until the queue is empty and the writer is idle, or until
        /// maxMs passes. The deadline uses TickCount arithmetic, so `left` stays correct across the
        /// 32-bit wrap. Example: until = 100 + 4000 and now = 2100 gives a wait of 2000 ms.
        /// </summary>
        private void DrainStoreWrites(int maxMs)
        {
            int until = Environment.TickCount + maxMs;
            lock (_storeWrites)
            {
                while (_storeWrites.Count > 0 || _storeWriterBusy)
                {
                    int left = until - Environment.TickCount;
                    if (left <= 0) return;
                    Monitor.Wait(_storeWrites, left);
                }
            }
        }

        /// <summary>
        /// Only the newest pending-ingest text is kept. Intermediate versions that arrive while a
        /// write is running are replaced and never written.
        /// </summary>
        private void QueuePendingMirror(string text)
        {
            if (text == null) return;
            lock (_pendingMirrorLock)
            {
                _pendingMirrorNext = text;
                if (_pendingMirrorBusy) return;
                _pendingMirrorBusy = true;
            }
            ThreadPool.QueueUserWorkItem(PendingMirrorLoop);
        }

        /// <summary>
        /// Same single-worker pattern as the store queue. The busy flag is cleared and waiters are
        /// pulsed under the lock in which the slot is seen empty.
        /// </summary>
        private void PendingMirrorLoop(object state)
        {
            while (true)
            {
                string next;
                lock (_pendingMirrorLock)
                {
                    next = _pendingMirrorNext;
                    _pendingMirrorNext = null;
                    if (next == null)
                    {
                        _pendingMirrorBusy = false;
                        Monitor.PulseAll(_pendingMirrorLock);
                        break;
                    }
                }
                try { WritePendingMirror(next); }
                catch { }
            }
        }

        private void DrainPendingMirror(int maxMs)
        {
            int until = Environment.TickCount + maxMs;
            lock (_pendingMirrorLock)
            {
                while (_pendingMirrorBusy || _pendingMirrorNext != null)
                {
                    int left = until - Environment.TickCount;
                    if (left <= 0) return;
                    Monitor.Wait(_pendingMirrorLock, left);
                }
            }
        }

        /// <summary>
        /// Writes to a .tmp file with write-through and a flush to disk, then swaps it in with
        /// File.Replace (or File.Move the first time). Readers therefore see either the old file or
        /// the whole new one. IO and permission errors are retried up to 8 times, 80 ms apart.
        /// After that the text is silently not written.
        /// </summary>
        private static void WritePendingMirror(string text)
        {
            string dir = Path.Combine(AppPaths.Data, "store");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "pending-ingest.ui.json");
            string tmp = file + ".tmp";
            byte[] data = Encoding.UTF8.GetBytes(text);
            int attempt;
            for (attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536,
                        FileOptions.WriteThrough))
                    {
                        fs.Write(data, 0, data.Length);
                        fs.Flush(true);
                    }
                    if (File.Exists(file))
                        File.Replace(tmp, file, null, true);
                    else File.Move(tmp, file);
                    break;
                }
                catch (IOException) { Thread.Sleep(80); }
                catch (UnauthorizedAccessException) { Thread.Sleep(80); }
            }
        }

        /// <summary>
        /// Dispatches page messages by prefix. The payload is everything after the first newline.
        /// Store writes go through the ordered queue, and shop snapshots through the coalescing
        /// writer.
        /// </summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg = "";
            try { msg = e.TryGetWebMessageAsString(); } catch { }
            if (msg != null && msg.StartsWith("torrelor-pending\n", StringComparison.Ordinal))
            {
                QueuePendingMirror(msg.Substring("torrelor-pending\n".Length));
                return;
            }
            if (msg == "exit")
            {
                // Close is posted, so the current message handler finishes before the form starts
                // closing.
                try { BeginInvoke(new Action(Close)); } catch { Close(); }
            }
            else if (msg == "fullscreen")
            {
                try { BeginInvoke(new Action(ToggleFullScreen)); } catch { }
            }
            else if (msg == "fullscreen-on")
            {
                try
                {
                    if (InvokeRequired) BeginInvoke(new Action(delegate { ApplyFullScreen(true); }));
                    else ApplyFullScreen(true);
                }
                catch { }
            }
            else if (msg == "enter-app")
            {
                EnterAppFromLogin();
            }
            else if (msg != null && msg.StartsWith("torrelor-keysink\n", StringComparison.Ordinal))
            {
                string sink = msg.Substring("torrelor-keysink\n".Length).Trim();
                try
                {
                    if (InvokeRequired) BeginInvoke(new Action(delegate { SetKeySink(sink); }));
                    else SetKeySink(sink);
                }
                catch { SetKeySink(sink); }
            }
            else if (msg == "login-window")
            {
                try { BeginInvoke(new Action(delegate { ApplyLoginWindow(); })); } catch { }
            }
            else if (msg != null && msg.StartsWith("torrelor-login-theme\n", StringComparison.Ordinal))
            {
                string lt = msg.Substring("torrelor-login-theme\n".Length);
                try
                {
                    if (InvokeRequired) BeginInvoke(new Action(delegate { SetLoginTheme(lt); }));
                    else SetLoginTheme(lt);
                }
                catch { }
            }
            else if (msg == "login-ready")
            {
                // Sent by the boot script's login prefill once the login DOM is ready. It can
                // arrive before NavigationCompleted.
                try { if (InvokeRequired) BeginInvoke(new Action(ShowWeb)); else ShowWeb(); } catch { }
            }
            else if (msg != null && msg.StartsWith("boot-log\n", StringComparison.Ordinal))
            {
                try { BootLog.Mark("js " + msg.Substring("boot-log\n".Length).Trim()); } catch { }
            }
            else if (msg != null && msg.StartsWith("torrelor-users\n", StringComparison.Ordinal))
            {
                string usersJson = msg.Substring("torrelor-users\n".Length);
                EnqueueStoreWrite(delegate { _server.WriteUsersRaw(usersJson); });
            }
            else if (msg != null && msg.StartsWith("torrelor-store\n", StringComparison.Ordinal))
            {
                try
                {
                    string rest = msg.Substring("torrelor-store\n".Length);
                    int nl = rest.IndexOf('\n');
                    // nl > 0 requires a non-empty file name. Messages without one are dropped.
                    if (nl > 0)
                    {
                        string name = rest.Substring(0, nl);
                        string text = rest.Substring(nl + 1);
                        if (IsLatestOnlyStore(name))
                            EnqueueLatestStoreWrite(name, text);
                        else
                            EnqueueStoreWrite(delegate { _server.WriteStoreFile(name, text); });
                    }
                }
                catch { }
            }
            else if (msg != null && msg.StartsWith("torrelor-memos\n", StringComparison.Ordinal))
            {
                string memoJson = msg.Substring("torrelor-memos\n".Length);
                EnqueueStoreWrite(delegate { _server.MemosMergeRaw(memoJson); });
            }
            else if (msg != null && msg.StartsWith("torrelor-ticket-layout\n", StringComparison.Ordinal))
            {
                string layoutJson = msg.Substring("torrelor-ticket-layout\n".Length);
                EnqueueStoreWrite(delegate { _server.WriteTicketLayoutRaw(layoutJson); });
            }
            else if (msg != null && msg.StartsWith("torrelor-held-tickets\n", StringComparison.Ordinal))
            {
                string heldJson = msg.Substring("torrelor-held-tickets\n".Length);
                EnqueueStoreWrite(delegate { _server.WriteHeldTicketsRaw(heldJson); });
            }
            else if (msg != null && msg.StartsWith("torrelor-held-vendor-returns\n", StringComparison.Ordinal))
            {
                string heldVrJson = msg.Substring("torrelor-held-vendor-returns\n".Length);
                EnqueueStoreWrite(delegate { _server.WriteHeldVendorReturnsRaw(heldVrJson); });
            }
            else if (msg == "torrelor-shop-begin")
            {
                // Chunked shop upload: begin clears the buffer, each chunk appends, and end hands
                // the joined text to the coalescing writer. The buffer is shared, so two
                // overlapping uploads would interleave.
                bool using0 = false;
                try { Monitor.Enter(_shopLock, ref using0); _shopBuf.Length = 0; }
                finally { if (using0) Monitor.Exit(_shopLock); }
            }
            else if (msg != null && msg.StartsWith("torrelor-shop-chunk\n", StringComparison.Ordinal))
            {
                bool using1 = false;
                // Chunks are appended in arrival order. WebView2 delivers web messages on the UI
                // thread in the order they were posted.
                try { Monitor.Enter(_shopLock, ref using1); _shopBuf.Append(msg.Substring("torrelor-shop-chunk\n".Length)); }
                finally { if (using1) Monitor.Exit(_shopLock); }
            }
            else if (msg == "torrelor-shop-end")
            {
                string full = "";
                bool using2 = false;
                try { Monitor.Enter(_shopLock, ref using2); full = _shopBuf.ToString(); _shopBuf.Length = 0; }
                finally { if (using2) Monitor.Exit(_shopLock); }
                EnqueueShopWrite(full);
            }
            else if (msg != null && msg.StartsWith("torrelor-shop\n", StringComparison.Ordinal))
            {
                EnqueueShopWrite(msg.Substring("torrelor-shop\n".Length));
            }
            else if (msg != null && msg.StartsWith("torrelor-xlsx-begin\n", StringComparison.Ordinal))
            {
                // xlsx uploads are buffered per id, so several can be in flight at once. Beginning
                // again with the same id discards its earlier chunks.
                string id = msg.Substring("torrelor-xlsx-begin\n".Length).Trim();
                if (id.Length == 0) return;
                bool using0 = false;
                try { Monitor.Enter(_xlsxLock, ref using0); _xlsxIn[id] = new System.Text.StringBuilder(); }
                finally { if (using0) Monitor.Exit(_xlsxLock); }
            }
            else if (msg != null && msg.StartsWith("torrelor-xlsx-chunk\n", StringComparison.Ordinal))
            {
                string rest = msg.Substring("torrelor-xlsx-chunk\n".Length);
                int nl = rest.IndexOf('\n');
                if (nl <= 0) return;
                string id = rest.Substring(0, nl).Trim();
                string part = rest.Substring(nl + 1);
                bool using1 = false;
                try
                {
                    Monitor.Enter(_xlsxLock, ref using1);
                    System.Text.StringBuilder sb;
                    // A chunk for an id that was never begun, or has already ended, is dropped.
                    if (_xlsxIn.TryGetValue(id, out sb) && sb != null) sb.Append(part);
                }
                finally { if (using1) Monitor.Exit(_xlsxLock); }
            }
            else if (msg != null && msg.StartsWith("torrelor-xlsx-end\n", StringComparison.Ordinal))
            {
                string id = msg.Substring("torrelor-xlsx-end\n".Length).Trim();
                string b64 = "";
                bool using2 = false;
                try
                {
                    Monitor.Enter(_xlsxLock, ref using2);
                    System.Text.StringBuilder sb;
                    if (_xlsxIn.TryGetValue(id, out sb) && sb != null) b64 = sb.ToString();
                    // The buffer is removed at end even when it was missing. An end for an unknown
                    // id therefore replies with the "empty" error.
                    _xlsxIn.Remove(id);
                }
                finally { if (using2) Monitor.Exit(_xlsxLock); }
                string idCopy = id;
                // Base64 decoding and sheet conversion run on a pool thread so large files do not
                // block the UI thread.
                ThreadPool.QueueUserWorkItem(delegate { ReplyXlsxCsv(idCopy, b64); });
            }
            else if (msg != null && msg.StartsWith("torrelor-rpc\n", StringComparison.Ordinal))
            {
                ThreadPool.QueueUserWorkItem(RunNativeRpc, msg);
            }
        }

        /// <summary>
        /// The reply goes back as begin, chunk… and end web messages. Each chunk holds at most 100
        /// 000 characters of CSV. Example: 250 000 characters give chunks of 100 000, 100 000 and
        /// 50 000. An error skips begin and chunks and sends only an end carrying the error text.
        /// Success ends with "ok".
        /// </summary>
        private void ReplyXlsxCsv(string id, string b64)
        {
            string csv = "";
            string err = "";
            try
            {
                if (string.IsNullOrEmpty(b64))
                {
                    err = "empty";
                }
                else
                {
                    byte[] raw = Convert.FromBase64String(b64);
                    csv = XlsxCsv.FromBytes(raw, true) ?? "";
                    if (csv.Length == 0) err = "empty sheet";
                }
            }
            catch (Exception ex) { err = ex.Message ?? "xlsx"; }
            string sendId = id ?? "";
            string sendCsv = csv ?? "";
            string sendErr = err ?? "";
            Action reply = delegate
            {
                try
                {
                    if (_web == null || _web.CoreWebView2 == null) return;
                    CoreWebView2 wv = _web.CoreWebView2;
                    // The page tells success from failure only by the third line of the end
                    // message, so an error text of exactly "ok" would be read as success.
                    if (sendErr.Length > 0) { wv.PostWebMessageAsString("torrelor-xlsx-out-end\n" + sendId + "\n" + sendErr); return; }
                    wv.PostWebMessageAsString("torrelor-xlsx-out-begin\n" + sendId);
                    const int maxPart = 100000;
                    for (int pos = 0; pos < sendCsv.Length; pos += maxPart)
                    {
                        int n = sendCsv.Length - pos;
                        if (n > maxPart) n = maxPart;
                        wv.PostWebMessageAsString("torrelor-xlsx-out-chunk\n" + sendId + "\n" + sendCsv.Substring(pos, n));
                    }
                    wv.PostWebMessageAsString("torrelor-xlsx-out-end\n" + sendId + "\nok");
                }
                catch { }
            };
            try
            {
                if (!IsHandleCreated) return;
                BeginInvoke(reply);
            }
            catch { }
        }

        /// <summary>
        /// RPC requests run on a pool thread. The reply is posted back on the UI thread as a web
        /// message, which keeps the request id so the page can match it. A thrown exception still
        /// produces a reply, with an empty id.
        /// </summary>
        private void RunNativeRpc(object state)
        {
            string msg = state as string;
            if (string.IsNullOrEmpty(msg)) return;
            string reply;
            try { reply = RunRpc(msg); }
            catch (Exception ex) { reply = "torrelor-rpc\n\n{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(ex.Message) + "}"; }
            try
            {
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(delegate {
                    try
                    {
                        if (_web != null && _web.CoreWebView2 != null)
                            _web.CoreWebView2.PostWebMessageAsString(reply);
                    }
                    catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Message layout: "torrelor-rpc\n&lt;id&gt;\n&lt;op&gt;\n&lt;json body&gt;". If the body
        /// line is missing, the body is "{}". If there is no newline after the id, the reply is
        /// "bad rpc" with an empty id.
        /// </summary>
        private string RunRpc(string msg)
        {
            string rest = msg.Substring("torrelor-rpc\n".Length);
            int nl1 = rest.IndexOf('\n');
            if (nl1 < 0) return "torrelor-rpc\n\n{\"ok\":false,\"error\":\"bad rpc\"}";
            string id = rest.Substring(0, nl1);
            string sub = rest.Substring(nl1 + 1);
            int nl2 = sub.IndexOf('\n');
            string op = nl2 < 0 ? sub : sub.Substring(0, nl2);
            string body = nl2 < 0 ? "{}" : sub.Substring(nl2 + 1);
            string result;
            try
            {
                // print and drawer are handled here directly on the pool thread. The same ops
                // inside CallPrinterOnUi are therefore never reached through RunRpc.
                if (op == "print")
                    result = _server.PrintNowJson(PrinterBridge.JsonStr(body, "printer"), PrinterBridge.JsonStr(body, "text"),
                                                  PrinterBridge.JsonStr(body, "image"), PrinterBridge.JsonStr(body, "paper"),
                                                  PrinterBridge.JsonStr(body, "pt"));
                else if (op == "drawer")
                    result = _server.KickDrawerJson(PrinterBridge.JsonStr(body, "printer"));
                else if (op == "pdirect-get" || op == "pdirect-set")
                    result = _server.PrintDirectJson(op == "pdirect-set", body);
                else if (op == "pdirect-autoadd")
                    result = PrinterDirect.AutoAddUsbJson(PrinterBridge.JsonStr(body, "prefer"));
                else if (op == "ui-autostart")
                {
                    string on = PrinterBridge.JsonStr(body, "on");
                    bool ok = true;
                    if (on == "1" || on == "0") ok = PosHost.SetUiAutostart(on == "1");
                    result = "{\"ok\":" + (ok ? "true" : "false") + ",\"on\":" + (PosHost.UiAutostartOn() ? "true" : "false") + "}";
                }
                else if (op == "lanfw")
                {
                    result = "{\"ok\":true,\"state\":\"" +
                        SyraLor.LanGuard.InboundState(System.Windows.Forms.Application.ExecutablePath,
                            PrinterBridge.JsonStr(body, "fresh") == "1") + "\"}";
                }
                else if (op.StartsWith("ra-", StringComparison.Ordinal))
                    result = RemoteAssistRpc(op, body);
                else if (op.StartsWith("upd-", StringComparison.Ordinal))
                    result = UpdRpc(op, body);
                else if (op == "net" || op == "info" || op == "http" || op == "fetch" || op == "scan"
                    || op == "firewall" || op == "synchost" || op == "masterbind"
                    || op == "db" || op == "db-chunk" || op == "db-save" || op == "role" || op == "xlsx" || op == "pdftext"
                    || op == "backup-list" || op == "backup-restore" || op == "backup-export" || op == "backup-import" || op == "backup-snapshot"
                    || op == "export-products" || op == "export-docs" || op == "save-image" || op == "import-images")
                    result = CallServerOp(op, body);
                else
                    result = CallPrinterOnUi(op, body);   // printers/printer(+name)/pick-image-folder
            }
            catch (Exception ex) { result = "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(ex.Message) + "}"; }
            return "torrelor-rpc\n" + id + "\n" + result;
        }

        // "Allow devices on the LAN" prompt. Main-thread only.
        private string OpenLanFirewallJson()
        {
            if (TestMode.On) return "{\"ok\":false,\"error\":\"test_mode\"}";
            bool ok = SyraLor.LanGuard.OpenWithPrompt(this, Application.ExecutablePath);
            if (!ok) return "{\"ok\":false,\"error\":\"cancelled\"}";
            return "{\"ok\":true}";
        }

        /// <summary>
        /// Ops that run on the RPC worker thread. They call the host client directly, except
        /// firewall, which needs the UI thread.
        /// </summary>
        private string CallServerOp(string op, string body)
        {
            if (op == "synchost") { _server.SetMasterHost(PrinterBridge.JsonStr(body, "host")); return "{\"ok\":true}"; }
            if (op == "net") return _server.NetJson();
            if (op == "masterbind") return _server.MasterBindRpc(PrinterBridge.JsonStr(body, "op"));
            if (op == "scan") return _server.ScanLanJson();
            if (op == "firewall")
            {
                string fwJson = "{\"ok\":false}";
                // The firewall prompt needs the form as its owner, so it runs on the UI thread.
                // The RPC worker waits for it.
                if (InvokeRequired) Invoke(new Action(delegate { fwJson = OpenLanFirewallJson(); }));
                else fwJson = OpenLanFirewallJson();
                return fwJson;
            }
            if (op == "info") return _server.BootInfoJson();
            if (op == "role")
            {
                string rv = PrinterBridge.JsonStr(body, "role");
                string rex = PrinterBridge.JsonStr(body, "explicit");   // "1" = user picked the role
                // An explicit user choice is passed to the host as "role|explicit". An empty role
                // only reads the current role.
                if (rv.Length > 0) _server.SetRole(rex == "1" ? rv + "|explicit" : rv);
                return _server.RoleJson();
            }
            if (op == "http")
            {
                string m = PrinterBridge.JsonStr(body, "method");
                string path = PrinterBridge.JsonStr(body, "path");
                string rb = PrinterBridge.JsonStr(body, "body");
                HttpHost.LocalHttp r = _server.ServeLocal(m, path,
                    string.IsNullOrEmpty(rb) ? null : Encoding.UTF8.GetBytes(rb),
                    PrinterBridge.JsonStr(body, "code"), PrinterBridge.JsonStr(body, "device"),
                    PrinterBridge.JsonStr(body, "kind"), PrinterBridge.JsonStr(body, "user"));
                // Returns only the host response body. The status code is dropped.
                return Encoding.UTF8.GetString(r.Body == null ? new byte[0] : r.Body);
            }
            if (op == "fetch")
            {
                int tm = 0;
                // An unparsable timeout is passed as 0.
                int.TryParse(PrinterBridge.JsonStr(body, "timeoutMs"), out tm);
                return _server.FetchRemoteJson(
                    PrinterBridge.JsonStr(body, "method"),
                    PrinterBridge.JsonStr(body, "url"),
                    PrinterBridge.JsonStr(body, "body"),
                    PrinterBridge.JsonStr(body, "code"),
                    PrinterBridge.JsonStr(body, "device"),
                    PrinterBridge.JsonStr(body, "kind"),
                    PrinterBridge.JsonStr(body, "user"),
                    tm);
            }
            if (op == "pdftext")
            {
                string b64 = PrinterBridge.JsonStr(body, "b64");
                if (string.IsNullOrEmpty(b64)) return "{\"ok\":false,\"error\":\"empty\"}";
                byte[] raw;
                try { raw = Convert.FromBase64String(b64); }
                catch { return "{\"ok\":false,\"error\":\"b64\"}"; }
                try
                {
                    string text = PdfText.FromBytes(raw);
                    return "{\"ok\":true,\"text\":" + PrinterBridge.JsonQuote(text) + "}";
                }
                catch (Exception ex) { return "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(ex.Message) + "}"; }
            }
            if (op == "backup-export")
            {
                string dst = PickExportPath(ShellText.Tr("整库备份", "Copia de la tienda", "Còpia de la botiga"),
                    "ZIP (*.zip)|*.zip", "TORRELOR-shop-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
                if (string.IsNullOrEmpty(dst)) return "{\"ok\":false,\"error\":\"cancelled\"}";
                return _server.ExportShopTo(dst);
            }
            // The backups folder as the host keeps it: the list its system status shows, a shop
            // zip made there now, and a restore of one of them by name.
            if (op == "backup-list")
                return Encoding.UTF8.GetString(_server.ServeLocal("GET", "/api/sys-status", null, "", "", "pc", "").Body);
            if (op == "backup-snapshot")
                return _server.ExportShopTo(Path.Combine(AppPaths.Data, "backups", "TORRELOR-shop-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip"));
            if (op == "backup-restore")
                return _server.ImportShopFrom(Path.Combine(AppPaths.Data, "backups", Path.GetFileName(PrinterBridge.JsonStr(body, "name"))));
            if (op == "backup-import")
            {
                string pickedFile = PrinterBridge.JsonStr(body, "file");
                // A file already picked by the page is imported directly only when deviceId is
                // "zip". Otherwise a file dialog opens, starting in the data backups folder.
                if (!string.IsNullOrEmpty(pickedFile) && PrinterBridge.JsonStr(body, "deviceId") == "zip")
                    return _server.ImportShopFrom(pickedFile, "zip");
                string initDir = Path.Combine(AppPaths.Data, "backups");
                string src = PickImportPath(ShellText.Tr("整库导入", "Importar tienda", "Importar botiga"),
                    ShellText.Tr("整库 ZIP", "Tienda", "Botiga") + " (*.zip)|*.zip", initDir);
                if (string.IsNullOrEmpty(src)) return "{\"ok\":false,\"error\":\"cancelled\"}";
                return _server.ImportShopFrom(src);
            }
            if (op == "xlsx")
            {
                string b64 = PrinterBridge.JsonStr(body, "b64");
                if (string.IsNullOrEmpty(b64)) return "{\"ok\":false,\"error\":\"empty\"}";
                byte[] raw;
                try { raw = Convert.FromBase64String(b64); }
                catch { return "{\"ok\":false,\"error\":\"b64\"}"; }
                try
                {
                    string csv = XlsxCsv.FromBytes(raw);
                    if (string.IsNullOrEmpty(csv)) return "{\"ok\":false,\"error\":\"empty sheet\"}";
                    return "{\"ok\":true,\"csv\":" + PrinterBridge.JsonQuote(csv) + "}";
                }
                catch (Exception ex) { return "{\"ok\":false,\"error\":" + PrinterBridge.JsonQuote(ex.Message) + "}"; }
            }
            // Shop data above 500 000 bytes is not returned in one reply. The page is told
            // "tooBig" and has to page through it with db-chunk instead. The same 500 000
            // threshold is used in TryShopFileResponse and for __TORRELOR_HOST_CATALOG.
            if (op == "db")
            {
                int sz = _server.ShopBootBytes();
                if (sz > 500000) return "{\"ok\":true,\"tooBig\":true,\"bytes\":" + sz + "}";
                return _server.ShopBootJson();
            }
            // Streams shop.json to the page in base64 slices. The requested size is clamped to 80
            // 000–600 000 bytes and defaults to 400 000. A negative offset is treated as 0. An
            // offset at or past the end returns n = 0. Example: total 1 000 000, offset 800 000
            // and size 400 000 give n = 200 000, which is the last slice, so it is not trimmed.
            if (op == "db-chunk")
            {
                int off = JsonInt(body, "offset", 0);
                int sz = JsonInt(body, "size", 400000);
                if (sz < 80000) sz = 80000;
                if (sz > 600000) sz = 600000;
                _server.EnsureShopRecovered();
                string shop = _server.ShopFile();
                if (!File.Exists(shop)) return "{\"ok\":true,\"total\":0,\"offset\":0,\"n\":0,\"b64\":\"\"}";
                long total = new FileInfo(shop).Length;
                if (off < 0) off = 0;
                if (off >= total) return "{\"ok\":true,\"total\":" + total + ",\"offset\":" + off + ",\"n\":0,\"b64\":\"\"}";
                // The cast cannot overflow, because the value is at most sz, which is at most 600
                // 000.
                int n = (int)Math.Min((long)sz, total - off);
                byte[] part = new byte[n];
                using (var fs = new FileStream(shop, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    fs.Seek(off, SeekOrigin.Begin);
                    int rd = fs.Read(part, 0, n);
                    // A short read reports the bytes actually read, so the page advances by n and
                    // not by the requested size.
                    n = rd < 0 ? 0 : rd;
                }
                // Only a slice that is not the last is trimmed. The page must add the returned n,
                // not sz, to the offset, or bytes are skipped.
                if (off + n < total) n = Utf8KeepLen(part, n);   // never split a codepoint across chunks
                string b64 = n <= 0 ? "" : Convert.ToBase64String(part, 0, n);
                return "{\"ok\":true,\"total\":" + total + ",\"offset\":" + off + ",\"n\":" + n + ",\"b64\":\"" + b64 + "\"}";
            }
            if (op == "db-save") { _server.WriteShopRaw(body); return "{\"ok\":true}"; }
            if (op == "save-image")
                return _server.SaveProductImageJson(PrinterBridge.JsonStr(body, "id"), PrinterBridge.JsonStr(body, "jpeg"));
            if (op == "import-images")
                return _server.ImportProductImagesJson(PrinterBridge.JsonStr(body, "folder"));
            return "{\"ok\":false,\"error\":\"unknown\"}";
        }

        /// <summary>
        /// Re-enters itself on the UI thread with a blocking Invoke. The pool thread waits for the
        /// result, so a dialog here holds that worker until it closes.
        /// </summary>
        private string CallPrinterOnUi(string op, string body)
        {
            if (InvokeRequired)
            {
                string r = null;
                Invoke(new Action(delegate { r = CallPrinterOnUi(op, body); }));
                return r;
            }
            if (op == "printers") return _server.PrintersJson();
            if (op == "printer") return _server.PairPrinterJson(PrinterBridge.JsonStr(body, "name"));
            if (op == "print")
                return _server.PrintNowJson(PrinterBridge.JsonStr(body, "printer"), PrinterBridge.JsonStr(body, "text"),
                                            PrinterBridge.JsonStr(body, "image"), PrinterBridge.JsonStr(body, "paper"),
                                            PrinterBridge.JsonStr(body, "pt"));
            if (op == "drawer")
                return _server.KickDrawerJson(PrinterBridge.JsonStr(body, "printer"));
            if (op == "pick-image-folder")
            {
                using (FolderBrowserDialog fd = new FolderBrowserDialog())
                {
                    fd.Description = ShellText.Tr("选择商品图片文件夹（文件名 = 条码）", "Elija la carpeta de fotos de productos (nombre del archivo = código de barras)", "Trieu la carpeta de fotos de productes (nom del fitxer = codi de barres)");
                    fd.ShowNewFolderButton = false;
                    if (fd.ShowDialog(this) != DialogResult.OK) return "{\"ok\":false,\"error\":\"cancelled\"}";
                    return "{\"ok\":true,\"folder\":" + PrinterBridge.JsonQuote(fd.SelectedPath) + "}";
                }
            }
            return "{\"ok\":false,\"error\":\"unknown\"}";
        }

        // Export: save dialog starts on the Desktop so the operator can find the file.
        private string PickExportPath(string title, string filter, string fileName)
        {
            string dest = "";
            Action show = delegate
            {
                try { Activate(); BringToFront(); }
                catch { }
                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Title = title;
                    sfd.Filter = filter;
                    sfd.FileName = fileName;
                    sfd.OverwritePrompt = true;
                    sfd.RestoreDirectory = true;
                    sfd.AddExtension = true;
                    try
                    {
                        string ext = Path.GetExtension(fileName);
                        if (!string.IsNullOrEmpty(ext)) sfd.DefaultExt = ext.TrimStart('.');
                    }
                    catch { }
                    try
                    {
                        string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                        if (string.IsNullOrEmpty(desk))
                            desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        if (!string.IsNullOrEmpty(desk) && Directory.Exists(desk))
                            sfd.InitialDirectory = desk;
                    }
                    catch { }
                    if (sfd.ShowDialog(this) == DialogResult.OK) dest = sfd.FileName ?? "";
                }
            };
            try
            {
                if (InvokeRequired) Invoke(show);
                else show();
            }
            catch { dest = ""; }
            return dest;
        }

        private string PickImportPath(string title, string filter)
        {
            return PickImportPath(title, filter, null);
        }

        private string PickImportPath(string title, string filter, string initialDir)
        {
            string src = "";
            Action show = delegate
            {
                try { Activate(); BringToFront(); }
                catch { }
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = title;
                    ofd.Filter = filter;
                    ofd.CheckFileExists = true;
                    ofd.CheckPathExists = true;
                    ofd.RestoreDirectory = true;
                    ofd.Multiselect = false;
                    // Default folder: Desktop if it exists, or the given initial folder.
                    try
                    {
                        string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                        if (string.IsNullOrEmpty(desk))
                            desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        if (!string.IsNullOrEmpty(desk) && Directory.Exists(desk))
                            ofd.InitialDirectory = desk;
                        // A given initial folder that exists takes priority over the Desktop.
                        // RestoreDirectory is then turned off so the dialog does not go back to a
                        // remembered folder.
                        if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
                        {
                            ofd.InitialDirectory = initialDir;
                            ofd.RestoreDirectory = false;
                        }
                    }
                    catch { }
                    if (ofd.ShowDialog(this) == DialogResult.OK) src = ofd.FileName ?? "";
                }
            };
            try
            {
                if (InvokeRequired) Invoke(show);
                else show();
            }
            catch { src = ""; }
            return src;
        }

        /// <summary>
        /// Switching from login to the POS shell. _enteringApp makes repeated "enter-app" messages
        /// run the switch only once. The scan box is armed before the window resizes, so early
        /// scanner input is caught. FinishEnterApp runs when the page's enter hook returns, or
        /// after a 3 s watchdog, whichever comes first. The second caller returns at once.
        /// </summary>
        private void EnterAppFromLogin()
        {
            if (_enteringApp) return;
            _enteringApp = true;
            BootLog.Mark("enter-app");
            // Starts the 4 s window used by TakeEnterStrayKey.
            _enterKeyGuardUntil = DateTime.UtcNow.AddSeconds(4).Ticks;
            SetKeySink("pos");   // arm scan box immediately
            bool needFs = !_fullScreen;
            try
            {
                if (needFs)
                {
                    // A cover in the login colour hides the resize to fullscreen until the page
                    // has switched views.
                    ShowEnterCover();
                    ApplyFullScreen(true);
                    ArmPosScanFocus();
                }
            }
            catch { }
            Task enterTask = null;
            try
            {
                if (_web != null && _web.CoreWebView2 != null)
                    enterTask = _web.ExecuteScriptAsync(
                        "(function(){try{if(typeof window.__torrelorEnterApp==='function')window.__torrelorEnterApp();}catch(e){}" +
                        "return 1;})()");
            }
            catch { }
            if (enterTask == null)
            {
                FinishEnterApp();
                return;
            }
            enterTask.ContinueWith(delegate
            {
                try
                {
                    if (IsHandleCreated) BeginInvoke(new Action(FinishEnterApp));
                    else FinishEnterApp();
                }
                catch { try { FinishEnterApp(); } catch { } }
            });
            System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer();
            watchdog.Interval = 3000;
            watchdog.Tick += delegate
            {
                try { watchdog.Stop(); watchdog.Dispose(); } catch { }
                if (_enteringApp) FinishEnterApp();
            };
            watchdog.Start();
        }

        // Cover in the login background colour while switching to the POS shell.
        private void ShowEnterCover()
        {
            try
            {
                if (_enterCover == null)
                {
                    _enterCover = new Panel();
                    _enterCover.BackColor = _loginBg;
                    _enterCover.Dock = DockStyle.Fill;
                    _enterCover.TabStop = false;
                    Controls.Add(_enterCover);
                }
                _enterCover.Visible = true;
                _enterCover.BringToFront();
            }
            catch { }
        }

        private void HideEnterCover()
        {
            try
            {
                if (_enterCover == null) return;
                Panel p = _enterCover;
                _enterCover = null;
                p.Visible = false;
                Controls.Remove(p);
                p.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Re-arms focus right away and then 6 more times at 100 ms intervals. Focus can move
        /// several times while the WebView lays out after going fullscreen. The barcode-live hook
        /// is called at 0, 40 and 160 ms for the same reason.
        /// </summary>
        private void FinishEnterApp()
        {
            if (!_enteringApp) return;
            _enteringApp = false;
            SetKeySink("pos");
            try { Visible = true; } catch { }
            HideEnterCover();
            try { ArmPosScanFocus(); } catch { }
            RunJs(
                "window.__TORRELOR_FULLSCREEN_APP=true;" +
                "(function(){function go(){try{if(typeof markDeskBarcodeLive==='function')markDeskBarcodeLive();}catch(e){}}" +
                "go();setTimeout(go,40);setTimeout(go,160);})();");
            try
            {
                System.Windows.Forms.Timer arm = new System.Windows.Forms.Timer();
                arm.Interval = 100;
                int n = 0;
                arm.Tick += delegate
                {
                    n++;
                    ArmPosScanFocus();
                    if (n >= 6) { try { arm.Stop(); arm.Dispose(); } catch { } }
                };
                arm.Start();
            }
            catch { }
        }

        /// <summary>
        /// Shop snapshots are coalesced. Only the most recent JSON waits to be written, and a newer
        /// one replaces an older one that has not started. Payloads under 30 characters are
        /// ignored, so an empty or truncated message never overwrites shop.json.
        /// </summary>
        private void EnqueueShopWrite(string json)
        {
            if (string.IsNullOrEmpty(json) || json.Length < 30) return;
            bool start = false;
            // _shopFlushBusy is read and set inside the same lock that the loop uses to clear it.
            // This keeps at most one ShopFlushLoop alive at a time.
            lock (_shopLock) { _pendingShopJson = json; if (_shopFlushBusy == 0) { _shopFlushBusy = 1; start = true; } }
            if (start) ThreadPool.QueueUserWorkItem(ShopFlushLoop);
        }
        /// <summary>
        /// Keeps writing until it finds no pending snapshot. A snapshot that arrives during a write
        /// is picked up on the next pass instead of starting a second writer.
        /// </summary>
        private void ShopFlushLoop(object state)
        {
            while (true)
            {
                string work = null;
                lock (_shopLock)
                {
                    work = _pendingShopJson;
                    _pendingShopJson = null;
                    if (string.IsNullOrEmpty(work)) { _shopFlushBusy = 0; break; }
                }
                try { _server.WriteShopRaw(work); } catch { }
            }
        }
        /// <summary>
        /// Synchronous write of whatever snapshot is pending, used on close. Taking the value out
        /// under the lock means the same JSON is never written twice, even if the background loop
        /// is also running.
        /// </summary>
        private void FlushPendingShop()
        {
            string work = null;
            lock (_shopLock) { work = _pendingShopJson; _pendingShopJson = null; }
            if (string.IsNullOrEmpty(work)) return;
            try { _server.WriteShopRaw(work); } catch { }
        }

        internal void PostYunImgMsg(string msg)
        {
            try
            {
                if (_web != null && _web.CoreWebView2 != null)
                    _web.CoreWebView2.PostWebMessageAsString(msg);
            }
            catch { }
        }

        // ---------- In-app upgrade (upd-*) ----------
        private string UpdRpc(string op, string body)
        {
            // Upgrades are refused in test mode before any file is read or any dialog is shown.
            if (TestMode.On) return "{\"ok\":false,\"error\":\"test_mode\"}";
            if (op == "upd-list") return UpdatePkg.ListJson();
            if (op == "upd-import")
            {
                string src = PickImportPath(ShellText.Tr("导入升级包", "Importar paquete de actualización", "Importar paquet d'actualització"),
                    ShellText.Tr("TORRELOR 升级包", "Actualización TORRELOR", "Actualització TORRELOR") + " (*.exe;*.apk)|*.exe;*.apk");
                if (string.IsNullOrEmpty(src)) return "{\"ok\":false,\"error\":\"cancelled\"}";
                string reason; UpdatePkg.Item it;
                try { it = UpdatePkg.Import(src, out reason); }
                catch (Exception ex) { it = null; reason = ex.Message; }
                if (it == null) return "{\"ok\":false,\"error\":" + UpdatePkg.Q(reason) + "}";
                return "{\"ok\":true,\"item\":" + UpdatePkg.ItemJson(it) + "}";
            }
            if (op == "upd-pending") return UpdPendingJson();
            if (op == "upd-apply") return UpdApplyJson();
            return "{\"ok\":false,\"error\":\"op\"}";
        }

        // Read pending.txt + verify exe path/sha/size. Returns exe path or "".
        private static string UpdPendingFile(out string version, out string sha, out long size)
        {
            version = ""; sha = ""; size = 0;
            string file = "";
            string pend = Path.Combine(UpdatePkg.IncomingDir, "pending.txt");
            if (!File.Exists(pend)) return "";
            string txt = File.ReadAllText(pend, Encoding.UTF8);
            foreach (string ln in txt.Split('\n'))
            {
                string t = ln.Trim();
                if (t.StartsWith("version=", StringComparison.Ordinal)) version = t.Substring(8);
                else if (t.StartsWith("sha256=", StringComparison.Ordinal)) sha = t.Substring(7);
                else if (t.StartsWith("size=", StringComparison.Ordinal)) long.TryParse(t.Substring(5), out size);
                else if (t.StartsWith("file=", StringComparison.Ordinal)) file = t.Substring(5);
            }
            if (version.Length == 0 || sha.Length != 64 || size <= 0 || file.Length == 0) return "";
            if (!File.Exists(file) || new FileInfo(file).Length != size) return "";
            // Only accept a file inside the incoming or desktop package folders.
            try
            {
                string full = Path.GetFullPath(file);
                string inc = Path.GetFullPath(UpdatePkg.IncomingDir).TrimEnd('\\') + "\\";
                string kind = Path.GetFullPath(UpdatePkg.KindDir("desktop")).TrimEnd('\\') + "\\";
                if (!full.StartsWith(inc, StringComparison.OrdinalIgnoreCase) &&
                    !full.StartsWith(kind, StringComparison.OrdinalIgnoreCase)) return "";
            }
            catch { return ""; }
            return file;
        }

        private string UpdPendingJson()
        {
            string ver; string sha; long size;
            string exe = "";
            try { exe = UpdPendingFile(out ver, out sha, out size); }
            catch { ver = ""; }
            // The value is milliseconds since the last key seen by ProcessCmdKey, and it can wrap
            // with TickCount. The page can use it to avoid upgrading while someone is typing.
            int idle = Environment.TickCount - _lastKeyTick;
            string cur = "3.9.558.73";
            string head = "{\"ok\":true,\"current\":" + UpdatePkg.Q(cur) + ",\"nativeIdleMs\":" + idle;
            if (exe.Length == 0 || UpdatePkg.CompareVersion(ver, cur) <= 0)
                return head + ",\"pending\":false}";
            if (UpgradeGuard.WasRolledBack(ver))
                return head + ",\"pending\":false,\"rolledBack\":" + UpdatePkg.Q(ver) + "}";
            string lastFailed = "";
            // last-fail.txt only counts if it is for THIS pending version.
            try
            {
                string fail = Path.Combine(UpdatePkg.IncomingDir, "last-fail.txt");
                if (File.Exists(fail))
                {
                    string ft = File.ReadAllText(fail, Encoding.UTF8);
                    // The trailing "\n" keeps a version from matching a longer one that starts
                    // with the same text, for example 3.9.5 inside 3.9.55.
                    if (ft.IndexOf("version=" + ver + "\n", StringComparison.Ordinal) >= 0) lastFailed = ver;
                }
            }
            catch { }
            string source = "";
            try
            {
                string ptx = File.ReadAllText(Path.Combine(UpdatePkg.IncomingDir, "pending.txt"), Encoding.UTF8);
                if (ptx.IndexOf("source=server", StringComparison.Ordinal) >= 0) source = "server";
                else if (ptx.IndexOf("source=host", StringComparison.Ordinal) >= 0) source = "host";
            }
            catch { }
            return head + ",\"pending\":true,\"version\":" + UpdatePkg.Q(ver) + ",\"source\":" + UpdatePkg.Q(source)
                 + (lastFailed.Length > 0 ? ",\"lastFailed\":" + UpdatePkg.Q(lastFailed) : "") + "}";
        }

        /// <summary>
        /// _updApplying admits only one apply at a time, and it stays set after a successful launch
        /// because the form is about to close. Checks run in order: pending file, version newer
        /// than the running one, SHA-256 match (a mismatching file is deleted), then the file must
        /// be a desktop setup for the same version. Only then is the installer started.
        /// </summary>
        private string UpdApplyJson()
        {
            if (Interlocked.CompareExchange(ref _updApplying, 1, 0) != 0) return "{\"ok\":false,\"error\":\"busy\"}";
            try
            {
                string ver; string sha; long size;
                string exe = UpdPendingFile(out ver, out sha, out size);
                if (exe.Length == 0 || UpdatePkg.CompareVersion(ver, "3.9.558.73") <= 0)
                    return "{\"ok\":false,\"error\":\"no_pending\"}";
                string got = UpdatePkg.Sha256File(exe);
                if (!string.Equals(got, sha, StringComparison.OrdinalIgnoreCase))
                {
                    UpdatePkg.Log("apply sha mismatch " + exe);
                    try { File.Delete(exe); } catch { }
                    return "{\"ok\":false,\"error\":\"sha256\"}";
                }
                string pv; string pinfo;
                if (!UpdatePkg.ReadDesktopSetup(exe, out pv, out pinfo) || UpdatePkg.CompareVersion(pv, ver) != 0)
                    return "{\"ok\":false,\"error\":\"not_setup\"}";
                // a silent upgrade targets the folder we are actually running from
                string dir = AppPaths.Root;
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                // The installer is given the folder this build runs from and this process id. It
                // is meant to wait for this process to exit before replacing files.
                psi.Arguments = "/silent /relaunch /dir=\"" + dir.TrimEnd('\\') + "\"" +
                                " /waitpid=" + Process.GetCurrentProcess().Id;
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                UpdatePkg.Log("apply start ver=" + ver + " from=3.9.558.73 dir=" + dir);
                Process.Start(psi);   // setup waits for our pid; we close shortly
                // Do NOT kill the server/host here.
                ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(600); try { BeginInvoke(new Action(Close)); } catch { } });
                return "{\"ok\":true,\"version\":" + UpdatePkg.Q(ver) + "}";
            }
            catch (Exception ex)
            {
                UpdatePkg.Log("apply error " + ex.Message);
                // The guard is released only on an exception, so the page can retry.
                Interlocked.Exchange(ref _updApplying, 0);
                return "{\"ok\":false,\"error\":" + UpdatePkg.Q(ex.Message) + "}";
            }
        }

        // ---------- Remote assist ----------
        // Hosts remote/ZalviZoHost.exe as a child. The child writes JSON lines to
        // stdout; we parse them and push state to the page via window.onRemoteAssist().
        private string RemoteAssistRpc(string op, string body)
        {
            if (op == "ra-state") return RaStateJson();
            if (op == "ra-cmd") return RaCmd(PrinterBridge.JsonStr(body, "cmd"));
            if (op == "ra-start") return RaStart(PrinterBridge.JsonStr(body, "user"), PrinterBridge.JsonStr(body, "lang"), false);
            return "{\"ok\":false,\"error\":\"op\"}";
        }

        private static string RaQ(string s) { return PrinterBridge.JsonQuote(s ?? ""); }

        /// <summary>
        /// Fields are reported only while a child exists. Otherwise everything is blank, so no
        /// stale id or password reaches the page.
        /// </summary>
        private string RaStateJson()
        {
            bool on; string json;
            lock (_raLock)
            {
                on = _raProc != null;
                json = "{\"ok\":true,\"on\":" + (on ? "true" : "false") +
                    ",\"state\":" + RaQ(on ? _raState : "") +
                    ",\"id\":" + RaQ(on ? _raId : "") +
                    ",\"pass\":" + RaQ(on ? _raPass : "") +
                    ",\"name\":" + RaQ(on ? _raName : "") +
                    ",\"web\":" + RaQ(on ? _raWeb : "") +
                    ",\"net\":" + RaQ(on ? _raNet : "") +
                    ",\"licExp\":" + (on ? _raLicExp : 0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
            }
            return json;
        }

        // remote/ next to the running assembly.
        private static string RaDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "remote");
        }

        // 9-digit device id: asks the helper (`--device-id` prints a JSON line with
        // "ev":"device-id"), falling back to the helper's saved device-id.txt.
        private static string RaDeviceId(string exe)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, "--device-id");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                psi.RedirectStandardOutput = true;
                psi.StandardOutputEncoding = new System.Text.UTF8Encoding(false);
                using (var p = Process.Start(psi))
                {
                    var outTask = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(100000))
                    {
                        try { p.Kill(); } catch { }
                        try { BootLog.Mark("[remote] --device-id timeout"); } catch { }
                    }
                    else
                    {
                        string txt = outTask.Wait(3000) ? (outTask.Result ?? "") : "";
                        foreach (string line in txt.Split('\n'))
                        {
                            string ln = line;
                            Dictionary<string, object> o = null;
                            try { o = MiniJson.Parse(ln.Trim()) as Dictionary<string, object>; } catch { }
                            if (o == null) continue;
                            if ((MiniJson.Str(o, "ev") ?? "") != "device-id") continue;
                            string v = MiniJson.Str(o, "id") ?? "";
                            if (RaIdOk(v)) return v;
                        }
                    }
                }
            }
            catch (Exception ex) { try { BootLog.Mark("[remote] --device-id failed " + ex.GetType().Name); } catch { } }
            try
            {
                string hw = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviZo", "device-id.txt");
                if (File.Exists(hw))
                {
                    string t = File.ReadAllText(hw).Trim();
                    if (RaIdOk(t)) return t;
                }
            }
            catch { }
            return "";
        }

        // Shape only — size/prefix/charset check.
        private static bool RaLicShapeOk(string lic)
        {
            if (lic == null || lic.Length > 4096 || !lic.StartsWith("HR1.", StringComparison.Ordinal)) return false;
            for (int i = 0; i < lic.Length; i++)
            {
                char c = lic[i];
                if (c >= 'A' && c <= 'Z') continue;
                if (c >= 'a' && c <= 'z') continue;
                if (c >= '0' && c <= '9') continue;
                if (c == '-' || c == '_' || c == '.') continue;
                return false;
            }
            return true;
        }

        // HR1 license for rdev, requested through the local host's /api/remote-assist.
        // user = current operator account (empty = not logged in).
        private string RaGetLic(string user, string rdev, out string err)
        {
            err = "host";
            string txt;
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(
                    "{\"op\":\"token\",\"rdev\":" + RaQ(rdev) + "}");
                HttpHost.LocalHttp L = _server.ServeLocal("POST", "/api/remote-assist",
                    body, "", "", "pc", user ?? "");
                txt = Encoding.UTF8.GetString(L.Body ?? new byte[0]);
            }
            catch { return null; }
            Dictionary<string, object> o = null;
            try { o = MiniJson.Parse(txt) as Dictionary<string, object>; } catch { }
            if (o == null) return null;
            object ok = MiniJson.Get(o, "ok");
            string lic = MiniJson.Str(o, "lic") ?? "";
            if (!(ok is bool) || !(bool)ok || !lic.StartsWith("HR1.", StringComparison.Ordinal))
            {
                err = MiniJson.Str(o, "error") ?? "server";
                return null;
            }
            if (!RaLicShapeOk(lic)) { err = "server"; return null; }
            err = "";
            return lic;
        }

        /// <summary>
        /// A device id is exactly 9 ASCII digits with no leading zero. For example, "123456789"
        /// passes and "012345678" fails.
        /// </summary>
        private static bool RaIdOk(string s)
        {
            if (s == null || s.Length != 9 || s[0] == '0') return false;
            for (int i = 0; i < 9; i++) if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }

        // retry = this start is the single relaunch after a license-expired exit.
        private string RaStart(string user, string lang, bool retry)
        {
            if (Interlocked.CompareExchange(ref _raBusy, 1, 0) != 0)
                return "{\"ok\":false,\"error\":\"busy\"}";
            try
            {
                lock (_raLock)
                {
                    if (_raProc != null) return RaStateJson();
                }
                string dir = RaDir();
                string exe = Path.Combine(dir, "ZalviZoHost.exe");
                if (!File.Exists(exe)) return "{\"ok\":false,\"error\":\"no_exe\"}";
                // integrity check of the helper and, when present, remote/server.txt
                string parentDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!TamperGuard.ProgramFileOk(parentDir, "remote/ZalviZoHost.exe") ||
                    (File.Exists(Path.Combine(dir, "server.txt")) &&
                     !TamperGuard.ProgramFileOk(parentDir, "remote/server.txt")))
                    return "{\"ok\":false,\"error\":\"tamper\"}";
                string rdev = RaDeviceId(exe);
                if (!RaIdOk(rdev)) return "{\"ok\":false,\"error\":\"rdev\"}";
                string err;
                string lic = RaGetLic(user, rdev, out err);
                if (lic == null) return "{\"ok\":false,\"error\":" + RaQ(err) + "}";
                string cl = (lang ?? "").Trim().ToLowerInvariant();
                cl = cl == "zh" ? "zh" : cl == "en" ? "en" : "es";
                StringBuilder argb = new StringBuilder();
                argb.Append("--embed --parent-pid ").Append(
                    Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The license is placed on the command line unquoted. RaLicShapeOk limits it to
                // letters, digits and -_. so it cannot break out into extra arguments.
                argb.Append(" --lang ").Append(cl).Append(" --lic ").Append(lic);
                // test mode only
                if (TestMode.On)
                {
                    string sig = (Environment.GetEnvironmentVariable("TORRELOR_TEST_RA_SIGNAL") ?? "").Trim();
                    if (sig.StartsWith("ws://127.0.0.1:", StringComparison.Ordinal) &&
                        sig.IndexOf(' ') < 0 && sig.IndexOf('"') < 0)
                        argb.Append(" --signal ").Append(sig);
                }
                ProcessStartInfo psi = new ProcessStartInfo(exe, argb.ToString());
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = dir;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardInput = true;
                psi.StandardOutputEncoding = new System.Text.UTF8Encoding(false);
                Process p = new Process();
                p.StartInfo = psi;
                p.EnableRaisingEvents = true;
                p.OutputDataReceived += delegate (object s, DataReceivedEventArgs e)
                {
                    if (e.Data != null) RaOnLine(p, e.Data);
                };
                p.Exited += delegate { RaOnExit(p); };
                // State is reset and the Process is published before Start. Output or Exited
                // events raised right after start then match _raProc and are not ignored.
                lock (_raLock)
                {
                    _raUser = user ?? ""; _raLang = cl; _raRetried = retry;
                    _raLicEv = ""; _raLicWhy = ""; _raLicExp = 0;
                    _raState = "starting"; _raId = rdev; _raPass = ""; _raName = ""; _raWeb = ""; _raNet = "";
                    _raProc = p;
                }
                try { p.Start(); p.BeginOutputReadLine(); }
                catch
                {
                    // Clears the slot only if it still holds this process, so a newer start is
                    // never wiped.
                    lock (_raLock) { if (ReferenceEquals(_raProc, p)) { _raProc = null; _raState = ""; } }
                    try { p.Dispose(); } catch { }
                    return "{\"ok\":false,\"error\":\"start\"}";
                }
                try { BootLog.Mark("[remote] host started pid=" + p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + (retry ? " (relic)" : "")); } catch { }
                RaRenewArm();
                return RaStateJson();
            }
            finally { Interlocked.Exchange(ref _raBusy, 0); }
        }

        /// <summary>
        /// Output lines are applied only while p is still the current child, so late lines from a
        /// replaced or exited process are ignored. Each accepted event pushes a full state snapshot
        /// to the page, not just a delta.
        /// </summary>
        private void RaOnLine(Process p, string line)
        {
            Dictionary<string, object> o = null;
            try { o = MiniJson.Parse(line) as Dictionary<string, object>; } catch { }
            if (o == null) return;
            string ev = MiniJson.Str(o, "ev") ?? "";
            // The exit event from the child is not pushed here, because RaOnExit sends the
            // authoritative exit with the exit code.
            if (ev == "exit" || ev.Length == 0) return;
            string push = null;
            lock (_raLock)
            {
                if (!ReferenceEquals(_raProc, p)) return;
                long n;
                if (ev == "ready" || ev == "info")
                {
                    string t = MiniJson.Str(o, "id") ?? "";
                    if (RaIdOk(t)) _raId = t;
                    // pass keeps its previous value when the field is absent. web is cleared when
                    // absent.
                    _raPass = MiniJson.Str(o, "pass") ?? _raPass;
                    _raWeb = MiniJson.Str(o, "web") ?? "";
                    if (RaLong(MiniJson.Get(o, "licExp"), out n)) _raLicExp = n;
                    string st = MiniJson.Str(o, "state") ?? "waiting";
                    // Any state other than asking or connected is shown as waiting.
                    _raState = (st == "asking" || st == "connected") ? st : "waiting";
                }
                else if (ev == "pass") { _raPass = MiniJson.Str(o, "pass") ?? _raPass; }
                else if (ev == "asking") { _raState = "asking"; _raName = MiniJson.Str(o, "name") ?? ""; }
                else if (ev == "denied") { _raState = "waiting"; }
                else if (ev == "connected") { _raState = "connected"; _raName = MiniJson.Str(o, "name") ?? _raName; }
                else if (ev == "disconnected") { _raState = "waiting"; }
                else if (ev == "signal-lost") { _raNet = "lost"; }
                else if (ev == "signal-ok") { _raNet = ""; }
                else if (ev == "lic-expired" || ev == "lic-invalid")
                {
                    _raLicEv = ev;
                    _raLicWhy = MiniJson.Str(o, "why") ?? "";
                }
                else if (ev == "lic")
                {
                    bool hasLic = RaLong(MiniJson.Get(o, "licExp"), out n);
                    if (hasLic) _raLicExp = n;
                    try { BootLog.Mark("[remote] lic renewed ok=" + (hasLic ? "1" : "0")); } catch { }
                }
                // a password longer than 12 characters is never broadcast
                if (_raPass.Length > 12) _raPass = "";
                push = "{\"ev\":" + RaQ(ev) + ",\"state\":" + RaQ(_raState) + ",\"id\":" + RaQ(_raId) +
                    ",\"pass\":" + RaQ(_raPass) + ",\"name\":" + RaQ(_raName) + ",\"web\":" + RaQ(_raWeb) +
                    ",\"net\":" + RaQ(_raNet) + ",\"why\":" + RaQ(MiniJson.Str(o, "why") ?? MiniJson.Str(o, "by") ?? "") +
                    ",\"err\":" + RaQ(MiniJson.Str(o, "err") ?? "") +
                    ",\"licExp\":" + _raLicExp.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
            }
            RaPush(push);
        }

        /// <summary>
        /// Only positive values count. A zero, negative or unparsable value returns false and
        /// leaves the caller's current value in place.
        /// </summary>
        private static bool RaLong(object v, out long n)
        {
            n = 0;
            if (v == null) return false;
            try { n = Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); return n > 0; }
            catch { return false; }
        }

        // Exited runs on a pool thread; a single relaunch after a license-expired
        // exit (code 7) is queued to another worker.
        private void RaOnExit(Process p)
        {
            int code = -1;
            try { code = p.ExitCode; } catch { }
            string ev, why, user, lang;
            bool doRetry;
            lock (_raLock)
            {
                // This child was already replaced or stopped (for example by RaStopOnClose). Its
                // exit must not clear the newer state.
                if (!ReferenceEquals(_raProc, p)) return;   // already replaced
                _raProc = null; _raState = ""; _raPass = ""; _raName = ""; _raNet = ""; _raLicExp = 0;
                ev = _raLicEv; why = _raLicWhy; user = _raUser; lang = _raLang;
                doRetry = _raRetried;
            }
            try { BootLog.Mark("[remote] host exit code=" + code.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                (ev.Length > 0 ? " " + ev + " why=" + why : "")); } catch { }
            try { p.Dispose(); } catch { }
            if (code == 7 && ev == "lic-expired" && !doRetry && !IsDisposed)
            {
                RaPush("{\"ev\":\"relic\",\"state\":\"starting\"}");
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // RaStart may return "busy" if a manual start is in progress. That counts as a
                    // failure and is reported to the page as an exit.
                    string r = RaStart(user, lang, true);
                    Dictionary<string, object> ro = null;
                    try { ro = MiniJson.Parse(r) as Dictionary<string, object>; } catch { }
                    object ok = ro == null ? null : MiniJson.Get(ro, "ok");
                    if (!(ok is bool) || !(bool)ok)
                        RaPush("{\"ev\":\"exit\",\"state\":\"\",\"code\":-1,\"err\":" +
                            RaQ(ro != null ? (MiniJson.Str(ro, "error") ?? "server") : "host") + "}");
                });
                return;
            }
            RaPush("{\"ev\":\"exit\",\"state\":\"\",\"code\":" + code.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ",\"lic\":" + RaQ(ev) + ",\"why\":" + RaQ(why) + ",\"retried\":" + (doRetry ? "true" : "false") + "}");
        }

        // Long sessions: periodically check whether the license is close to expiry
        // and, if so, fetch a new one and send `lic <token>` to the child.
        private void RaRenewArm()
        {
            // production = 30 min period / 4 h window. Tests: TORRELOR_TEST_RA_RENEW="sec,left".
            int periodSec = 1800, leftSec = 14400;
            if (TestMode.On)
            {
                string[] renewParts = (Environment.GetEnvironmentVariable("TORRELOR_TEST_RA_RENEW") ?? "").Split(',');
                int ts, tl;
                if (renewParts.Length == 2 && int.TryParse(renewParts[0], out ts) && int.TryParse(renewParts[1], out tl) && ts >= 2 && tl > 0)
                { periodSec = ts; leftSec = tl; }
            }
            lock (_raLock)
            {
                if (_raRenewTimer != null) return;
                _raRenewTimer = new System.Threading.Timer(delegate { RaRenewTick(leftSec); },
                    null, periodSec * 1000, periodSec * 1000);
            }
        }

        /// <summary>
        /// Renews only when the license expiry (Unix seconds) is within leftSec of now, and at most
        /// once every 30 minutes. Example: licExp − now = 3 600 s is within the 14 400 s window, so
        /// a renewal is attempted.
        /// </summary>
        private void RaRenewTick(int leftSec)
        {
            // At most one renew in flight.
            if (Interlocked.CompareExchange(ref _raRenewing, 1, 0) != 0) return;
            try
            {
                Process p; string user, rid;
                long licExp;
                lock (_raLock)
                {
                    p = _raProc; user = _raUser; rid = _raId; licExp = _raLicExp;
                    if (p == null) { if (_raRenewTimer != null) { _raRenewTimer.Dispose(); _raRenewTimer = null; } return; }
                }
                TimeSpan te = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                long left = (long)te.TotalSeconds;
                // `left` holds the current Unix time in seconds, so licExp − left is the remaining
                // lifetime of the license.
                if (licExp <= 0 || licExp - left > leftSec || !RaIdOk(rid)) return;   // far from expiry — nothing to do
                TimeSpan n = DateTime.UtcNow - _raLastRenew;
                if (n.TotalMinutes < 30) return;                                      // do not hammer the server
                // The throttle time is recorded before the request, so a failed renewal also waits
                // 30 minutes before the next try.
                _raLastRenew = DateTime.UtcNow;
                string err; string lic = RaGetLic(user, rid, out err);
                if (lic == null) { try { BootLog.Mark("[remote] lic renew failed " + err); } catch { } return; }
                // The token is sent only if the same child is still running. A child started
                // meanwhile got its own license at start.
                lock (_raLock) { if (!ReferenceEquals(_raProc, p)) return; }
                try { p.StandardInput.WriteLine("lic " + lic); p.StandardInput.Flush(); }
                catch { }
            }
            catch { }
            finally { Interlocked.Exchange(ref _raRenewing, 0); }
        }

        private void RaPush(string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            string js = "try{if(typeof onRemoteAssist==='function')onRemoteAssist(" + json + ");}catch(e){}";
            try
            {
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke(new Action(delegate { RunJs(js); }));
            }
            catch { }
        }

        /// <summary>
        /// Only the four listed commands reach the child's stdin. stop also kills the child if it
        /// has not exited within 5 s. Its Exited handler then clears the state.
        /// </summary>
        private string RaCmd(string cmd)
        {
            if (cmd != "stop" && cmd != "renew" && cmd != "kick" && cmd != "info")
                return "{\"ok\":false,\"error\":\"cmd\"}";
            Process p;
            lock (_raLock) { p = _raProc; }
            if (p == null) return RaStateJson();
            try { p.StandardInput.WriteLine(cmd); p.StandardInput.Flush(); }
            catch { }
            if (cmd == "stop")
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { if (!p.WaitForExit(5000)) p.Kill(); }
                    catch { }
                });
            return "{\"ok\":true}";
        }

        // App closing — the remote link ends with us.
        private void RaStopOnClose()
        {
            Process p;
            lock (_raLock) { p = _raProc; _raProc = null; _raState = ""; }
            if (p == null) return;
            try { p.StandardInput.WriteLine("stop"); p.StandardInput.Flush(); }
            catch { }
            try
            {
                if (!p.WaitForExit(2000)) p.Kill();
            }
            catch { }
        }
    }
}
