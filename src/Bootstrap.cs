/*
 * Prepares a per-user folder under local application data, copies the embedded loader DLL, icons
 * and zipped web bundle into it, and unpacks the bundle when the zip changed or index.html is
 * missing. Main then reads the arguments and, unless in self-test mode, takes a named local mutex;
 * a later launch writes its URI over a named pipe to the copy holding the mutex and exits.
 * Embedded managed DLLs reach the runtime through an AssemblyResolve handler, and AppLauncher
 * finally points WebView2 at the extracted loader and runs the main form, whose ExitCode becomes
 * the process exit code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.IO.Pipes;
using System.IO.Compression;

namespace GarbeLia.MITAREL
{
    internal static class Bootstrap
    {
        private const string PipeName = "GarbeLia.MITAREL.Desktop.IPC.v5";

        /// <summary>
        /// Set once by Main before extraction and launch; AppLauncher reads RuntimeDir to locate
        /// the extracted loader.
        /// </summary>
        public static string RuntimeDir;
        public static string DataDir;

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        public static int Main(string[] args)
        {
            // If marking the process DPI aware throws, for example because the entry point is
            // unavailable, startup continues anyway.
            try { SetProcessDPIAware(); } catch { }

            var localRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarbeLia", "MITAREL");
            RuntimeDir = Path.Combine(localRoot, "runtime-v5.0.0");
            DataDir = Path.Combine(localRoot, "WebView2Data");

            Directory.CreateDirectory(RuntimeDir);
            Directory.CreateDirectory(DataDir);

            // Extract embedded web assets and native loader from EXE resources
            ExtractNativeAndWebAssets();

            // Register assembly resolve handler
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveEmbeddedAssembly;

            bool selfTest = false;
            string selfTestShot = null;
            string initialUri = null;
            if (args != null)
            {
                // An argument equal to --self-test, ignoring case, turns on self-test and takes
                // the following argument, if any, as selfTestShot; every other non-blank argument
                // overwrites initialUri, so the last one wins, e.g. arguments a b leave initialUri
                // as b.
                for (int i = 0; i < args.Length; i++)
                {
                    if (string.Equals(args[i], "--self-test", StringComparison.OrdinalIgnoreCase))
                    {
                        selfTest = true;
                        if (i + 1 < args.Length) selfTestShot = args[i + 1];
                    }
                    else if (!string.IsNullOrWhiteSpace(args[i]))
                    {
                        initialUri = args[i];
                    }
                }
            }

            // Single instance mutex & pipe forwarding
            Mutex mutex = null;
            // Self-test runs skip the mutex, so they never forward to or block on a running copy.
            if (!selfTest)
            {
                bool isNew;
                // Requested as initially owned; isNew is false when another process already
                // created this name, and that process keeps ownership.
                mutex = new Mutex(true, "Local\\GarbeLia_MITAREL_SingleInstance_v5", out isNew);
                if (!isNew)
                {
                    ForwardToExistingInstance(initialUri ?? "mitarel://cockpit");
                    return 0;
                }
            }

            int exitCode = AppLauncher.RunApp(initialUri, selfTest, selfTestShot);
            // Keeps the mutex reachable until the form loop ends, so it cannot be collected and
            // its name freed while the app runs.
            GC.KeepAlive(mutex);
            return exitCode;
        }

        private static void ForwardToExistingInstance(string payload)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits at most 800 ms for the listening side; a timeout or write error is
                    // swallowed by the catch below.
                    client.Connect(800);
                    // The payload is raw UTF-8 with no length prefix, so closing the stream marks
                    // its end.
                    byte[] buffer = Encoding.UTF8.GetBytes(payload);
                    client.Write(buffer, 0, buffer.Length);
                    client.Flush();
                }
            }
            catch { }
        }

        private static void ExtractNativeAndWebAssets()
        {
            ExtractResourceToFile("WebView2Loader.dll", Path.Combine(RuntimeDir, "WebView2Loader.dll"), false);
            ExtractResourceToFile("icon-192.png", Path.Combine(RuntimeDir, "icon-192.png"), false);
            ExtractResourceToFile("mitarel.ico", Path.Combine(RuntimeDir, "mitarel.ico"), false);

            string zipPath = Path.Combine(RuntimeDir, "web_bundle.zip");
            bool wrote = ExtractResourceToFile("web_bundle.zip", zipPath, true);

            string extractMarker = Path.Combine(RuntimeDir, "index.html");
            // Unpacking runs only when the zip was just written or index.html is absent, so an
            // unchanged install skips it.
            if (wrote || !File.Exists(extractMarker))
            {
                try
                {
                    using (var zip = ZipFile.OpenRead(zipPath))
                    {
                        foreach (var entry in zip.Entries)
                        {
                            // Directory entries have an empty Name and a trailing slash; they only
                            // create folders.
                            if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith("/"))
                            {
                                Directory.CreateDirectory(Path.Combine(RuntimeDir, entry.FullName));
                                continue;
                            }
                            string entryTarget = Path.GetFullPath(Path.Combine(RuntimeDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                            // Entries whose resolved path falls outside RuntimeDir, such as ../x,
                            // are skipped.
                            if (!entryTarget.StartsWith(Path.GetFullPath(RuntimeDir), StringComparison.OrdinalIgnoreCase)) continue;
                            string parent = Path.GetDirectoryName(entryTarget);
                            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                            entry.ExtractToFile(entryTarget, true);
                        }
                    }
                }
                // A failed unpack removes index.html, so the next launch unpacks again.
                catch { try { File.Delete(extractMarker); } catch { } }
            }
        }

        /// <summary>
        /// Returns true only when the file was written; a missing resource, an existing file of
        /// equal length, or any IO error returns false. Both length checks skip the write whenever
        /// lengths match, so length alone decides that an existing file is current.
        /// </summary>
        private static bool ExtractResourceToFile(string resourceName, string targetPath, bool checkLength)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (s == null) return false;
                try
                {
                    if (File.Exists(targetPath))
                    {
                        var fi = new FileInfo(targetPath);
                        if (fi.Length == s.Length && !checkLength)
                            return false;
                        if (checkLength && fi.Length == s.Length)
                            return false;
                    }
                    using (FileStream fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        s.CopyTo(fs);
                    }
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Serves a missing assembly from an embedded resource named by its simple name plus .dll,
        /// e.g. Microsoft.Web.WebView2.Core maps to Microsoft.Web.WebView2.Core.dll; returning null
        /// lets normal resolution failure follow.
        /// </summary>
        private static Assembly OnResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            string resName = new AssemblyName(args.Name).Name + ".dll";
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
            {
                if (s == null) return null;
                byte[] data = new byte[s.Length];
                int offset = 0;
                // Read may return fewer bytes than asked, so the loop fills the buffer until it is
                // complete or the stream ends.
                while (offset < data.Length)
                {
                    int read = s.Read(data, offset, data.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                return Assembly.Load(data);
            }
        }
    }

    /// <summary>
    /// Kept apart from Bootstrap so the WebView2 types used here are loaded only when RunApp is
    /// compiled, after Main has registered the resolve handler.
    /// </summary>
    internal static class AppLauncher
    {
        public static int RunApp(string initialUri, bool selfTest, string selfTestShot)
        {
            // Must run before any WebView2 environment is created so the loader comes from the
            // copy extracted into RuntimeDir.
            Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(Bootstrap.RuntimeDir);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var mainForm = new MitarelMainForm(initialUri, selfTest, selfTestShot);
            Application.Run(mainForm);
            return mainForm.ExitCode;
        }
    }
}
