using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace GarbeLia.MITAREL.Tests
{
    public class WindowTests
    {
        private const string Cockpit = "https://mitarel.sovereign.local/index.html";
        private const string Other = "https://mitarel.sovereign.local/other.html";
        private static readonly Color Green = Color.FromArgb(167, 243, 208);
        private static readonly Color Amber = Color.FromArgb(253, 230, 138);
        private static readonly Color Cyan = Color.FromArgb(165, 243, 252);

        /// <summary>Shows a window over a runtime folder of two small pages, on a UI thread of its own, and waits for its browser core.</summary>
        private static void WithWindow(string initialUri, Action<MitarelMainForm, CoreWebView2> body)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    Bootstrap.RuntimeDir = Path.Combine(Path.GetTempPath(), "mitarel-window-" + Path.GetRandomFileName());
                    Bootstrap.DataDir = Path.Combine(Bootstrap.RuntimeDir, "data");
                    Directory.CreateDirectory(Bootstrap.RuntimeDir);
                    File.WriteAllText(Path.Combine(Bootstrap.RuntimeDir, "index.html"), "<title>Cockpit</title><div id=\"root\">cockpit</div>");
                    File.WriteAllText(Path.Combine(Bootstrap.RuntimeDir, "other.html"), "<title>Other</title>");
                    using (var form = new MitarelMainForm(initialUri, false, null))
                    {
                        try
                        {
                            form.Show();
                            var web = Controls(form).OfType<WebView2>().Single();
                            PumpUntil(() => web.CoreWebView2 != null);
                            body(form, web.CoreWebView2);
                        }
                        // Closing tells the window's pipe listener to end at its next client.
                        finally { form.Close(); }
                    }
                }
                catch (Exception e) { failure = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private static IEnumerable<Control> Controls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));

        private static Button ButtonOf(Form form, string text) => Controls(form).OfType<Button>().Single(b => b.Text.Contains(text));

        private static void PumpUntil(Func<bool> done, [CallerLineNumber] int line = 0)
        {
            for (var until = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < until; Thread.Sleep(10)) Application.DoEvents();
            Assert.True(done(), "still waiting at line " + line);
        }

        private static void Pump(int milliseconds)
        {
            for (var until = DateTime.UtcNow.AddMilliseconds(milliseconds); DateTime.UtcNow < until; Thread.Sleep(10)) Application.DoEvents();
        }

        /// <summary>Raises the form's KeyDown as a key press does; Xvfb has no window manager to give the window the keyboard.</summary>
        private static void Key(Form form, Keys keys) =>
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyEventArgs(keys) });

        [Fact]
        public void ToolbarLivePortalsFullScreenAndShortcutsDriveTheBrowser()
        {
            WithWindow(null, (form, core) =>
            {
                PumpUntil(() => core.Source == Cockpit);
                var pill = Controls(form).OfType<Label>().Single();
                var strip = Controls(form).OfType<Panel>().Single(p => p.Height == 2);
                int completed = 0;
                bool stripShownWhileLoading = false;
                core.NavigationStarting += (_, _) => stripShownWhileLoading = strip.Visible;
                core.NavigationCompleted += (_, _) => completed++;
                Assert.Equal(Green, pill.ForeColor);

                ButtonOf(form, "Live VPS2").PerformClick();
                Assert.Equal("🌐 MITAREL Live VPS2 — https://mitarel.portal.example", pill.Text);
                Assert.Equal(Amber, pill.ForeColor);
                PumpUntil(() => completed == 1);
                Assert.True(stripShownWhileLoading);
                Assert.False(strip.Visible);
                Assert.Equal("https://mitarel.portal.example", core.Source);
                Assert.Equal("🌐 https://mitarel.portal.example", pill.Text);
                Assert.Equal(Cyan, pill.ForeColor);

                ButtonOf(form, "◀").PerformClick();
                PumpUntil(() => completed == 2);
                Assert.Equal(Cockpit, core.Source);
                Assert.Equal(Green, pill.ForeColor);
                ButtonOf(form, "▶").PerformClick();
                PumpUntil(() => completed == 3);
                Assert.Equal("https://mitarel.portal.example", core.Source);
                ButtonOf(form, "↻").PerformClick();
                PumpUntil(() => completed == 4);
                ButtonOf(form, "Cockpit").PerformClick();
                PumpUntil(() => completed == 5);
                Assert.Equal(Cockpit, core.Source);

                ButtonOf(form, "Justice").PerformClick();
                PumpUntil(() => completed == 6);
                Key(form, Keys.Alt | Keys.Home);
                PumpUntil(() => completed == 7);
                Assert.Equal(Cockpit, core.Source);
                Key(form, Keys.F5);
                PumpUntil(() => completed == 8);
                Key(form, Keys.Control | Keys.R);
                PumpUntil(() => completed == 9);

                var fullScreen = ButtonOf(form, "F11");
                fullScreen.PerformClick();
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Assert.Equal("❐ Exit", fullScreen.Text);
                Key(form, Keys.F11);
                Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
                Assert.Equal("⛶ F11", fullScreen.Text);
            });
        }

        [Fact]
        public void AnHttpsStartAddressOpensAfterTheCockpitAndOtherSchemesAreIgnored()
        {
            WithWindow(Other, (form, core) =>
            {
                PumpUntil(() => core.Source == Other);
                Assert.True(core.CanGoBack);
            });
            WithWindow("http://mitarel.sovereign.local/other.html", (form, core) =>
            {
                PumpUntil(() => core.Source == Cockpit);
                Assert.False(core.CanGoForward || core.CanGoBack);
            });
        }

        [Fact]
        public void APipeClientRestoresTheWindowAndGoesToTheCockpit()
        {
            WithWindow(null, (form, core) =>
            {
                PumpUntil(() => core.Source == Cockpit);
                ButtonOf(form, "Libes").PerformClick();
                PumpUntil(() => core.Source != Cockpit);
                // Without a window manager Xvfb keeps the window Normal, so only the state at the end is checked.
                form.WindowState = FormWindowState.Minimized;
                // The listener of each earlier test's closed window takes one client and ends.
                for (int tries = 0; tries < 10 && core.Source != Cockpit; tries++)
                {
                    try
                    {
                        using (var client = new NamedPipeClientStream(".", "GarbeLia.MITAREL.Desktop.IPC.v5", PipeDirection.Out))
                        {
                            client.Connect(1000);
                            byte[] payload = Encoding.UTF8.GetBytes("mitarel://cockpit");
                            client.Write(payload, 0, payload.Length);
                        }
                    }
                    catch (IOException) { /* a closed window's listener hung up */ }
                    Pump(500);
                }
                Assert.Equal(Cockpit, core.Source);
                Assert.Equal(FormWindowState.Normal, form.WindowState);
            });
        }
    }
}
