using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarbeLia.MITAREL.Tests
{
    public class StartTests
    {
        /// <summary>Runs MITAREL.exe alone in its folder, so the WebView2 stand-in and Jint can only come from its resources.</summary>
        private static int RunMitarel(string home, string shot, out string output)
        {
            string exe = Path.Combine(home, "app", "MITAREL.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(typeof(Bootstrap).Assembly.Location, exe, true);
            var start = new ProcessStartInfo("mono", $"\"{exe}\" --self-test \"{shot}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = home;
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void SelfTestPassesOnTheUnpackedCockpitAndFailsWithoutItsRoot()
        {
            string home = Path.Combine(Path.GetTempPath(), "mitarel-start-" + Path.GetRandomFileName());
            string shot = Path.Combine(home, "shots", "shot.png");
            string runtime = Path.Combine(home, "GarbeLia", "MITAREL", "runtime-v5.0.0");
            string index = Path.Combine(runtime, "index.html");
            string bundle = Path.Combine(runtime, "web_bundle.zip");

            Assert.Equal(0, RunMitarel(home, shot, out string output));
            Assert.Contains("SELFTEST_NAV=True", output);
            Assert.Contains("\\\"ok\\\":true", output);
            Assert.True(File.Exists(index));
            Assert.True(new FileInfo(shot).Length > 0);

            // web_bundle.zip is unchanged, so the page without #root is not unpacked over again.
            File.WriteAllText(index, "<html><head><title>No root</title></head><body><p>Nothing here.</p></body></html>");
            Assert.Equal(3, RunMitarel(home, shot, out output));
            Assert.Contains("\\\"ok\\\":null", output);

            // A web_bundle.zip that differs from the embedded one is written again and unpacked over the page.
            File.WriteAllText(bundle, "an older bundle");
            Assert.Equal(0, RunMitarel(home, shot, out output));

            // An unpack that fails part way, here on a page held open for reading, drops the page, so the next launch unpacks again.
            File.WriteAllText(index, "<html><body>No root</body></html>");
            File.WriteAllText(bundle, "an older bundle");
            Bootstrap.RuntimeDir = runtime;
            using (new FileStream(index, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                typeof(Bootstrap).GetMethod("ExtractNativeAndWebAssets", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Assert.Equal(0, RunMitarel(home, shot, out output));
        }
    }
}
