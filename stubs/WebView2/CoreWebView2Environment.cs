/*
 * Stand-in for WebView2 (the Edge browser runtime, Windows only): the environment that the real
 * runtime starts a browser process for. Here it only makes sure the user data folder exists; there
 * is no loader to find and no browser process is started.
 */
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>The browser arguments have no browser process to reach, so they are not kept.</summary>
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }
}
