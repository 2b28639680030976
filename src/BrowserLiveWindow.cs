/*
 * Entry points around BrowserLiveSession. Listen runs a live page session with the loader folder
 * prepared here, ShowAssetPage shows one bundled page through OpenAssetDialog, and PrepareLibraries
 * picks the folder holding WebView2Loader.dll and hands it to SetLoader. IsHttps and IsRoom are the
 * address checks the sessions and platforms share, and Embedded reads a bundled resource.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CylaVik.Reader {
    internal static class BrowserLiveWindow {
        /// <summary>
        /// Matches ReaderForm.BrowserListener: runs the session until its window closes, a browser
        /// process exits or token is cancelled, passing every decoded comment to receive.
        /// </summary>
        internal static Task Listen(Form owner, Uri live, string profileDir, Action<string> state,
            Action<Comment> receive, CancellationToken token) {
            return BrowserLiveSession.Run(owner, live, profileDir, PrepareLibraries(profileDir), state, receive, token);
        }

        /// <summary>
        /// Shows directory/relativePath in dialog under the asset host, with its browser data kept
        /// under profileDir; messages from the page reach onMessage with a reply callback.
        /// </summary>
        internal static Task ShowAssetPage(Form dialog, string directory, string relativePath, string profileDir,
            string preload, Action<string, Action<string>> onMessage) {
            return BrowserLiveSession.OpenAssetDialog(dialog, directory, relativePath, profileDir, preload, onMessage,
                PrepareLibraries(profileDir));
        }

        /// <summary>
        /// Creates profileDir and returns the folder holding WebView2Loader.dll, which is passed to
        /// SetLoader (it takes effect only the first time in a process). The loader beside the
        /// executable wins; otherwise the package's runtimes\win-*\native folder for this process's
        /// architecture is used.
        /// </summary>
        internal static string PrepareLibraries(string profileDir) {
            Directory.CreateDirectory(profileDir);
            string root = AppDomain.CurrentDomain.BaseDirectory, loader = root;
            if (!File.Exists(Path.Combine(root, "WebView2Loader.dll"))) {
                string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64"
                    : Environment.Is64BitProcess ? "x64" : "x86";
                string native = Path.Combine(root, "runtimes", "win-" + arch, "native");
                if (File.Exists(Path.Combine(native, "WebView2Loader.dll"))) loader = native;
            }
            BrowserLiveSession.SetLoader(loader);
            return loader;
        }

        /// <summary>
        /// True only for an absolute https address on the default port with no user info.
        /// </summary>
        internal static bool IsHttps(Uri uri) {
            return uri != null && uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
                && uri.UserInfo.Length == 0;
        }

        /// <summary>
        /// Whether address is the room page itself: https on live's host, with the same path once a
        /// trailing slash is removed and case is ignored, as the injected script checks it. Query
        /// and fragment do not matter; a null or unparsable address is not the room.
        /// </summary>
        internal static bool IsRoom(Uri live, string address) {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri) && IsHttps(uri)
                && string.Equals(uri.Host, live.Host, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.AbsolutePath.TrimEnd('/'), live.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The bytes of the manifest resource with exactly this name; a missing one throws
        /// FileNotFoundException naming it.
        /// </summary>
        internal static byte[] Embedded(string name) {
            using (Stream source = typeof(BrowserLiveWindow).Assembly.GetManifestResourceStream(name)) {
                if (source == null) throw new FileNotFoundException("組み込みの資材 " + name + " が見つかりません。", name);
                using (MemoryStream copy = new MemoryStream()) {
                    source.CopyTo(copy);
                    return copy.ToArray();
                }
            }
        }
    }
}
