// Stand-in for the WebView2 control (a renderer, not rebuilt) used by the build on non-Windows systems.
// Creating an environment always succeeds; nothing is written to the user data folder.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        internal CoreWebView2Environment() { }
        public static void SetLoaderDllFolderPath(string folderPath) { }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null) =>
            Task.FromResult(new CoreWebView2Environment());
        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new CoreWebView2ControllerOptions();
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) =>
            new CoreWebView2WebResourceResponse();
    }

    public class CoreWebView2ControllerOptions {
        internal CoreWebView2ControllerOptions() { }
        public bool IsInPrivateModeEnabled { get; set; }
    }

    public class WebView2RuntimeNotFoundException : Exception { }
}
