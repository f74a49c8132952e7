/*
 * Builds the main window: a docked toolbar, a thin progress strip and a WebView2 control that
 * shows pages served from the runtime folder under a virtual host name. The constructor only
 * builds controls. The browser core is created asynchronously once the form is first shown, so
 * every toolbar action, shortcut and bridge handler must cope with CoreWebView2 still being null.
 * Each finished navigation refreshes the location label and, in self-test mode, runs one check
 * that sets ExitCode and closes the form. Outside self-test, a background named-pipe listener
 * waits for other launches and hands a restore-and-go-home request to the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GarbeLia.MITAREL
{
    internal sealed class MitarelMainForm : Form
    {
        // ─────────────────────────────────────────────────────────────────
        //  State
        // ─────────────────────────────────────────────────────────────────
        private readonly Panel topBar;
        private readonly Button cockpitBtn;
        private readonly Button backBtn;
        private readonly Button fwdBtn;
        private readonly Button reloadBtn;
        private readonly Label locationPill;
        private readonly Button liveCloudBtn;
        private readonly Button justiceBtn;
        private readonly Button libesBtn;
        private readonly Button browserBtn;
        private readonly Button fullScreenBtn;
        private readonly Panel progressStrip;
        private readonly WebView2 webView;

        private readonly string initialUri;
        private readonly bool selfTest;
        /// <summary>
        /// Path for the self-test PNG capture; null or blank skips the capture.
        /// </summary>
        private readonly string? selfTestShot;
        /// <summary>
        /// Set by ToggleFullScreen; prevWindowState and prevBorderStyle hold what to restore and
        /// are only meaningful while this is true.
        /// </summary>
        private bool isFullScreen;
        private FormWindowState prevWindowState;
        private FormBorderStyle prevBorderStyle;
        /// <summary>
        /// Written on the UI thread when closing and read on the pipe thread, hence volatile.
        /// </summary>
        private volatile bool shuttingDown;

        /// <summary>
        /// Resolves to index.html in Bootstrap.RuntimeDir through the virtual host mapping made in
        /// InitializeWebViewAsync.
        /// </summary>
        private const string CockpitOriginUrl = "https://mitarel.sovereign.local/index.html";
        private const string LivePortalUrl = "https://mitarel.portal.example";
        /// <summary>
        /// The listening end of the pipe; a connecting client with this exact name is what brings
        /// this window forward.
        /// </summary>
        private const string PipeName = "GarbeLia.MITAREL.Desktop.IPC.v5";

        // Public entry/exit status: 0 = clean, nonzero = self-test failure.
        public int ExitCode { get; private set; }

        public MitarelMainForm(string initialUri, bool selfTest, string? selfTestShot)
        {
            this.initialUri = initialUri;
            this.selfTest = selfTest;
            this.selfTestShot = selfTestShot;
            // Starting at 1 means a self-test run that closes before RunAutomatedSelfTestAsync
            // assigns a result still reports failure. The codes set later are 0 pass, 2 browser
            // setup failed, 3 check failed and 4 check threw.
            this.ExitCode = selfTest ? 1 : 0; // self-test must pass to exit zero

            Text = "MITAREL Counsel Cockpit — Contradiction-Graph & Timeline Reconciliation (v5.0.0)";
            BackColor = Color.FromArgb(8, 11, 16);
            ForeColor = Color.FromArgb(241, 245, 249);
            MinimumSize = new Size(980, 660);
            Size = new Size(1440, 900);
            StartPosition = FormStartPosition.CenterScreen;
            // Lets the form see F11, F5, Ctrl+R and Alt+Home in OnFormKeyDown before the focused
            // child control.
            KeyPreview = true;

            var iconPath = Path.Combine(Bootstrap.RuntimeDir, "mitarel.ico");
            if (File.Exists(iconPath))
            {
                // A missing or unreadable icon leaves the default icon rather than stopping
                // startup.
                try { Icon = new Icon(iconPath); } catch { /* icon optional */ }
            }

            // ── Toolbar ──────────────────────────────────────────────────
            topBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = Color.FromArgb(10, 15, 28),
                Padding = new Padding(10, 6, 10, 6)
            };

            cockpitBtn = MakeBtn("⚖️ MITAREL Cockpit", Color.FromArgb(245, 158, 11), Color.FromArgb(8, 11, 16), 132, bold: true);
            // The lambdas below dereference webView, which is assigned later in the constructor;
            // that works because they only run on a click, after construction.
            cockpitBtn.Click += (_, _) => NavigateToCockpit();

            backBtn = MakeBtn("◀", Color.FromArgb(18, 28, 52), Color.FromArgb(203, 213, 225), 34, bold: false);
            backBtn.Click += (_, _) => { if (webView.CoreWebView2 != null && webView.CoreWebView2.CanGoBack) webView.CoreWebView2.GoBack(); };

            fwdBtn = MakeBtn("▶", Color.FromArgb(18, 28, 52), Color.FromArgb(203, 213, 225), 34, bold: false);
            fwdBtn.Click += (_, _) => { if (webView.CoreWebView2 != null && webView.CoreWebView2.CanGoForward) webView.CoreWebView2.GoForward(); };

            reloadBtn = MakeBtn("↻", Color.FromArgb(18, 28, 52), Color.FromArgb(103, 232, 249), 36, bold: true);
            reloadBtn.Click += (_, _) => { if (webView.CoreWebView2 != null) webView.CoreWebView2.Reload(); };

            locationPill = new Label
            {
                Text = "🔒 mitarel.sovereign.local · VPS2 Cloud API Ready (mitarel.portal.example)",
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.FromArgb(13, 22, 44),
                ForeColor = Color.FromArgb(167, 243, 208),
                Font = new Font("Consolas", 9.2f, FontStyle.Bold),
                Padding = new Padding(10, 0, 10, 0)
            };

            liveCloudBtn = MakeBtn("☁️ Live VPS2", Color.FromArgb(14, 34, 34), Color.FromArgb(110, 231, 183), 104, bold: true);
            liveCloudBtn.Click += (_, _) => OpenLiveUrl(LivePortalUrl, "MITAREL Live VPS2");

            justiceBtn = MakeBtn("🏛️ Justice", Color.FromArgb(32, 26, 14), Color.FromArgb(253, 230, 138), 92, bold: true);
            justiceBtn.Click += (_, _) => OpenLiveUrl("https://justice.portal.example", "GarbeLia Justice");

            libesBtn = MakeBtn("🛍️ Libes", Color.FromArgb(14, 29, 45), Color.FromArgb(165, 243, 252), 84, bold: true);
            libesBtn.Click += (_, _) => OpenLiveUrl("https://libes.portal.example/store", "Libes App Store");

            browserBtn = MakeBtn("🌐 Browser ↗", Color.FromArgb(18, 28, 52), Color.FromArgb(226, 232, 240), 102, bold: false);
            browserBtn.Click += (_, _) => OpenCurrentInDefaultBrowser();

            fullScreenBtn = MakeBtn("⛶ F11", Color.FromArgb(18, 28, 52), Color.FromArgb(226, 232, 240), 64, bold: false);
            fullScreenBtn.Click += (_, _) => ToggleFullScreen();

            topBar.Controls.AddRange(new Control[] {
                cockpitBtn, backBtn, fwdBtn, reloadBtn, locationPill,
                liveCloudBtn, justiceBtn, libesBtn, browserBtn, fullScreenBtn
            });
            // Positions are computed by LayoutTopBar rather than by docking, so they are
            // recomputed on every resize of the bar.
            topBar.Resize += (_, _) => LayoutTopBar();

            progressStrip = new Panel
            {
                Dock = DockStyle.Top,
                Height = 2,
                BackColor = Color.FromArgb(245, 158, 11),
                Visible = false
            };

            webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(8, 11, 16)
            };

            // WinForms docks controls from the end of the collection backwards. topBar, added
            // last, takes the top edge first, the strip sits under it, and the Fill web view gets
            // the rest. Adding webView first keeps the toolbar from covering it.
            Controls.Add(webView);
            Controls.Add(progressStrip);
            Controls.Add(topBar);

            HandleCreated += (_, _) => ApplyWindows11DarkChrome();
            // Deferring browser creation to Shown means the window is visible before the slower
            // WebView2 environment starts.
            Shown += async (_, _) => await InitializeWebViewAsync();
            KeyDown += OnFormKeyDown;
            FormClosing += (_, _) => { shuttingDown = true; };

            if (!selfTest)
            {
                // Self-test runs never claim the pipe, so they cannot take launch requests meant
                // for a normal window.
                StartIpcServer();
            }
        }

        private Button MakeBtn(string text, Color bg, Color fg, int width, bool bold)
        {
            // Height 30 matches the height LayoutTopBar applies, and the width passed here is kept
            // as each button's fixed width.
            return new Button
            {
                Text = text,
                Width = width,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(38, 54, 88) },
                BackColor = bg,
                ForeColor = fg,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 8.8f, bold ? FontStyle.Bold : FontStyle.Regular)
            };
        }

        /// <summary>
        /// Lays out four buttons left to right from x=10, five buttons right to left from the bar's
        /// right edge, and gives the location label the gap between them. Example with a 1400-pixel
        /// bar: the left group ends at 260, so leftX becomes 268. The right group starts at 1390
        /// and, after the Live button at 920, rightX becomes 912, so the label is 644 wide.
        /// </summary>
        private void LayoutTopBar()
        {
            int itemTop = 7;
            int itemHeight = 30;
            int gap = 6;
            int leftX = 10;

            cockpitBtn.SetBounds(leftX, itemTop, cockpitBtn.Width, itemHeight);
            leftX = cockpitBtn.Right + gap;
            backBtn.SetBounds(leftX, itemTop, backBtn.Width, itemHeight);
            leftX = backBtn.Right + 4;
            fwdBtn.SetBounds(leftX, itemTop, fwdBtn.Width, itemHeight);
            leftX = fwdBtn.Right + 4;
            reloadBtn.SetBounds(leftX, itemTop, reloadBtn.Width, itemHeight);
            leftX = reloadBtn.Right + gap + 2;

            int rightX = topBar.ClientSize.Width - 10;
            fullScreenBtn.SetBounds(rightX - fullScreenBtn.Width, itemTop, fullScreenBtn.Width, itemHeight);
            rightX = fullScreenBtn.Left - gap;
            browserBtn.SetBounds(rightX - browserBtn.Width, itemTop, browserBtn.Width, itemHeight);
            rightX = browserBtn.Left - gap;
            libesBtn.SetBounds(rightX - libesBtn.Width, itemTop, libesBtn.Width, itemHeight);
            rightX = libesBtn.Left - gap;
            justiceBtn.SetBounds(rightX - justiceBtn.Width, itemTop, justiceBtn.Width, itemHeight);
            rightX = justiceBtn.Left - gap;
            liveCloudBtn.SetBounds(rightX - liveCloudBtn.Width, itemTop, liveCloudBtn.Width, itemHeight);
            rightX = liveCloudBtn.Left - gap - 2;

            // The label never gets narrower than 140 pixels, whatever the gap.
            int pillWidth = Math.Max(140, rightX - leftX);
            locationPill.SetBounds(leftX, itemTop, pillWidth, itemHeight);
        }

        /// <summary>
        /// Sets three int-valued window attributes through DWM: a flag of 1, then a caption and a
        /// text colour converted to Win32 colour values. The returned result is not checked, and
        /// any exception, such as a missing entry point, is swallowed.
        /// </summary>
        private void ApplyWindows11DarkChrome()
        {
            try
            {
                int darkVal = 1;
                DwmSetWindowAttribute(this.Handle, 20, ref darkVal, sizeof(int));
                int captionColor = ColorTranslator.ToWin32(Color.FromArgb(8, 11, 16));
                DwmSetWindowAttribute(this.Handle, 35, ref captionColor, sizeof(int));
                int textColor = ColorTranslator.ToWin32(Color.FromArgb(241, 245, 249));
                DwmSetWindowAttribute(this.Handle, 36, ref textColor, sizeof(int));
            }
            catch { /* Optional Windows 11 DWM attributes */ }
        }

        // ─────────────────────────────────────────────────────────────────
        //  WebView2 initialization
        // ─────────────────────────────────────────────────────────────────
        private async Task InitializeWebViewAsync()
        {
            // Runs once at first show, when the bar has its real width, in case no resize has laid
            // it out yet.
            LayoutTopBar();
            try
            {
                var options = new CoreWebView2EnvironmentOptions(
                    additionalBrowserArguments: "--autoplay-policy=no-user-gesture-required"
                );
                // Browser profile data lives in Bootstrap.DataDir instead of a default folder.
                var environment = await CoreWebView2Environment.CreateAsync(
                    userDataFolder: Bootstrap.DataDir,
                    options: options
                );

                await webView.EnsureCoreWebView2Async(environment);

                var core = webView.CoreWebView2;
                core.Settings.IsScriptEnabled = true;
                core.Settings.IsWebMessageEnabled = true;
                core.Settings.AreDefaultScriptDialogsEnabled = true;
                core.Settings.AreDevToolsEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
                // Appends a marker to the stock user agent so pages can tell they run inside this
                // host.
                core.Settings.UserAgent = core.Settings.UserAgent + " MITARELWindows/5.0.0 SovereignTriad";

                core.SetVirtualHostNameToFolderMapping(
                    "mitarel.sovereign.local",
                    Bootstrap.RuntimeDir,
                    CoreWebView2HostResourceAccessKind.Allow
                );

                // Injected into every new document before its own scripts, so pages can find
                // window.MITARELNativeBridge at load. openExternalBrowser posts a JSON string that
                // OnWebMessageReceived picks apart.
                var nativeBridge = @"
(function(){
  window.MITARELNativeBridge = {
    platform: 'windows-x64',
    version: '5.0.0',
    liveApiOrigin: 'https://mitarel.portal.example',
    openExternalBrowser: function(url) {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(JSON.stringify({ cmd: 'openExternalBrowser', url: url }));
      }
    }
  };
})();";
                await core.AddScriptToExecuteOnDocumentCreatedAsync(nativeBridge);
                core.WebMessageReceived += OnWebMessageReceived;

                core.NavigationStarting += (_, _) =>
                {
                    progressStrip.Visible = true;
                };

                // Fires for every navigation, successful or not. In self-test, the first
                // completion not cancelled by a later navigation runs the check, which then closes
                // the form.
                core.NavigationCompleted += async (_, e) =>
                {
                    progressStrip.Visible = false;
                    UpdateLocationPill();
                    if (selfTest && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    {
                        await RunAutomatedSelfTestAsync(e.IsSuccess);
                    }
                };

                core.NewWindowRequested += (_, e) =>
                {
                    // Marking the request handled stops WebView2 from opening its own popup
                    // window; the link goes to the system browser instead.
                    e.Handled = true;
                    if (!string.IsNullOrWhiteSpace(e.Uri))
                    {
                        SafeStartExternal(e.Uri);
                    }
                };

                // The cockpit is always loaded first. An https start URI then navigates again
                // straight away, and any other scheme in initialUri is ignored.
                NavigateToCockpit();

                if (!string.IsNullOrWhiteSpace(initialUri) &&
                    initialUri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    OpenLiveUrl(initialUri, null);
                }
            }
            catch (Exception ex)
            {
                // A setup failure in self-test exits with 2 and no dialog, so unattended runs do
                // not block on a message box.
                if (selfTest)
                {
                    Console.Error.WriteLine("SELFTEST_ERROR: " + ex);
                    ExitCode = 2;
                    Close();
                }
                else
                {
                    MessageBox.Show(
                        "Microsoft Edge WebView2 initialization error:\n" + ex.Message,
                        "MITAREL Counsel Cockpit",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                }
            }
        }

        private async Task RunAutomatedSelfTestAsync(bool navSuccess)
        {
            // Gives the page 1.4 seconds after navigation completes to render into #root before it
            // is inspected.
            await Task.Delay(1400);
            try
            {
                // The script reports whether #root holds more than 200 characters of HTML (ok),
                // the HTML length, whether the bridge was injected, and the title. Only ok and
                // navSuccess decide the exit code. A missing #root makes ok null, not true.
                var result = await webView.CoreWebView2.ExecuteScriptAsync(
                    "JSON.stringify({ ok: document.getElementById('root') && document.getElementById('root').innerHTML.length > 200, len: document.getElementById('root') ? document.getElementById('root').innerHTML.length : 0, bridge: !!(window.MITARELNativeBridge && window.MITARELNativeBridge.platform === 'windows-x64'), title: document.title })"
                );

                if (!string.IsNullOrWhiteSpace(selfTestShot))
                {
                    var dir = Path.GetDirectoryName(selfTestShot!);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // FileMode.Create overwrites an existing file at the capture path.
                    using (var fs = new FileStream(selfTestShot!, FileMode.Create, FileAccess.Write))
                    {
                        await webView.CoreWebView2.CapturePreviewAsync(
                            CoreWebView2CapturePreviewImageFormat.Png,
                            fs
                        );
                    }
                }

                Console.WriteLine($"SELFTEST_NAV={navSuccess} RESULT={result}");

                // ExecuteScriptAsync returns the script's value JSON-encoded, so a stringified
                // object comes back quoted with escaped inner quotes. Both spellings of "ok":true
                // are accepted.
                if (navSuccess && result != null &&
                    (result.Contains("\\\"ok\\\":true") || result.Contains("\"ok\":true")))
                {
                    ExitCode = 0;
                }
                else
                {
                    ExitCode = 3;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SELFTEST_EX=" + ex.Message);
                ExitCode = 4;
            }
            finally
            {
                // Closes whatever the outcome, so a self-test run always ends after one check.
                Close();
            }
        }

        /// <summary>
        /// Handles messages posted by the injected bridge. The payload is scanned as text, not
        /// parsed as JSON.
        /// </summary>
        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var raw = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(raw)) return;
                if (raw.Contains("openExternalBrowser"))
                {
                    var urlStart = raw.IndexOf("\"url\":\"", StringComparison.Ordinal);
                    if (urlStart >= 0)
                    {
                        var valueStart = urlStart + 7;
                        var end = raw.IndexOf('"', valueStart);
                        if (end > valueStart) SafeStartExternal(raw.Substring(valueStart, end - valueStart));
                    }
                }
            }
            catch { /* ignore bridge parse errors */ }
        }

        private void NavigateToCockpit()
        {
            if (webView.CoreWebView2 != null)
            {
                webView.CoreWebView2.Navigate(CockpitOriginUrl);
                // Set immediately so the label changes before the navigation finishes;
                // UpdateLocationPill sets the same text again on completion.
                locationPill.Text = "🔒 mitarel.sovereign.local · VPS2 Cloud API Ready (mitarel.portal.example)";
                locationPill.ForeColor = Color.FromArgb(167, 243, 208);
            }
        }

        /// <summary>
        /// The amber label shows the requested target while loading; UpdateLocationPill replaces it
        /// with the actual source once navigation completes.
        /// </summary>
        private void OpenLiveUrl(string url, string? label)
        {
            if (webView.CoreWebView2 == null || string.IsNullOrWhiteSpace(url)) return;
            locationPill.Text = "🌐 " + (string.IsNullOrWhiteSpace(label) ? url : (label + " — " + url));
            locationPill.ForeColor = Color.FromArgb(253, 230, 138);
            webView.CoreWebView2.Navigate(url);
        }

        /// <summary>
        /// Green label with the fixed cockpit text for pages on the virtual host, cyan label with
        /// the raw URL for anything else, including an empty source.
        /// </summary>
        private void UpdateLocationPill()
        {
            if (webView.CoreWebView2 == null) return;
            string src = webView.CoreWebView2.Source ?? "";
            if (src.StartsWith("https://mitarel.sovereign.local", StringComparison.OrdinalIgnoreCase))
            {
                locationPill.Text = "🔒 mitarel.sovereign.local · VPS2 Cloud API Ready (mitarel.portal.example)";
                locationPill.ForeColor = Color.FromArgb(167, 243, 208);
                return;
            }
            locationPill.Text = "🌐 " + src;
            locationPill.ForeColor = Color.FromArgb(165, 243, 252);
        }

        private void OpenCurrentInDefaultBrowser()
        {
            string url = webView.CoreWebView2 != null ? (webView.CoreWebView2.Source ?? "") : "";
            // Virtual-host pages exist only inside this WebView, so the system browser is sent to
            // the live portal instead.
            if (string.IsNullOrWhiteSpace(url) ||
                url.StartsWith("https://mitarel.sovereign.local", StringComparison.OrdinalIgnoreCase))
            {
                url = LivePortalUrl;
            }
            SafeStartExternal(url);
        }

        /// <summary>
        /// Only http and https URLs are handed to the shell; anything else, and any launch error,
        /// is silently dropped.
        /// </summary>
        private static void SafeStartExternal(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* ignore */ }
        }

        private void ToggleFullScreen()
        {
            if (!isFullScreen)
            {
                prevWindowState = WindowState;
                prevBorderStyle = FormBorderStyle;
                // Dropping to Normal before removing the border and then maximizing makes Windows
                // recompute the maximized bounds for a borderless window, so it covers the whole
                // screen.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                isFullScreen = true;
                fullScreenBtn.Text = "❐ Exit";
            }
            else
            {
                // The border is restored before the state so that returning to Maximized gets
                // normal maximized bounds again.
                FormBorderStyle = prevBorderStyle;
                WindowState = prevWindowState;
                isFullScreen = false;
                fullScreenBtn.Text = "⛶ F11";
            }
        }

        private void OnFormKeyDown(object? sender, KeyEventArgs e)
        {
            // Checks run in order and each match returns, so at most one action runs per key
            // press.
            if (e.KeyCode == Keys.F11) { ToggleFullScreen(); e.Handled = true; return; }
            if (e.Alt && e.KeyCode == Keys.Home) { NavigateToCockpit(); e.Handled = true; return; }
            if (e.KeyCode == Keys.F5 || (e.Control && e.KeyCode == Keys.R))
            {
                if (webView.CoreWebView2 != null) webView.CoreWebView2.Reload();
                e.Handled = true; return;
            }
        }

        // ─────────────────────────────────────────────────────────────────
        //  Single-instance IPC
        // ─────────────────────────────────────────────────────────────────
        private void StartIpcServer()
        {
            // Background thread, so it never keeps the process alive after the form closes.
            var t = new Thread(() =>
            {
                while (!shuttingDown)
                {
                    try
                    {
                        // One server instance at a time. A new instance is created for each client
                        // after the previous one is disposed.
                        using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In))
                        {
                            // Blocks until a client connects, so a shutdown is only noticed at the
                            // next connection or loop pass.
                            server.WaitForConnection();
                            if (shuttingDown) break;
                            using (var reader = new StreamReader(server, Encoding.UTF8))
                            {
                                // The client's content is read to the end and discarded; any
                                // connection counts as a bring-to-front request.
                                reader.ReadToEnd();
                                // BeginInvoke needs a live window handle, so requests arriving
                                // before the handle exists or after disposal are dropped.
                                if (!IsDisposed && IsHandleCreated)
                                {
                                    BeginInvoke((MethodInvoker)(() =>
                                    {
                                        if (WindowState == FormWindowState.Minimized)
                                            WindowState = FormWindowState.Normal;
                                        Activate();
                                        NavigateToCockpit();
                                    }));
                                }
                            }
                        }
                    }
                    catch { Thread.Sleep(300); }
                }
            })
            { IsBackground = true };
            t.Start();
        }

        /// <summary>
        /// Returns an HRESULT that ApplyWindows11DarkChrome ignores.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
    }
}
