// Stand-in for the WebView2 control (a renderer, not rebuilt) used by the build on non-Windows systems.
// No page loads and no page script runs: Navigate raises NavigationStarting (a cancel is honoured),
// then sets Source and reports a successful, blank NavigationCompleted. Settings, filters, mappings,
// added scripts and posts are kept; DeliverWebMessage plays the page's part by posting a message.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2 {
        readonly List<string> scripts = new List<string>(), filters = new List<string>(), posted = new List<string>();
        readonly Dictionary<string, string> mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ulong lastNavigationId;

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public bool IsMuted { get; set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting, FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>Scripts added by AddScriptToExecuteOnDocumentCreatedAsync, in order (never run).</summary>
        public IReadOnlyList<string> AddedScripts => scripts;
        /// <summary>URI patterns added by AddWebResourceRequestedFilter, in order.</summary>
        public IReadOnlyList<string> ResourceFilters => filters;
        /// <summary>Virtual host name to folder, from SetVirtualHostNameToFolderMapping.</summary>
        public IReadOnlyDictionary<string, string> HostMappings => mappings;
        /// <summary>Messages posted to the page, in order, as passed to PostWebMessageAsString or PostWebMessageAsJson.</summary>
        public IReadOnlyList<string> PostedMessages => posted;

        /// <summary>
        /// Raises NavigationStarting on the calling thread with a new NavigationId. A cancelled
        /// navigation completes unsuccessfully with OperationCanceled and leaves Source alone;
        /// otherwise Source is set (SourceChanged if it differs) and NavigationCompleted reports
        /// success for the blank page.
        /// </summary>
        public void Navigate(string uri) {
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) throw new ArgumentException("The URI is not valid.", nameof(uri));
            ulong id = ++lastNavigationId;
            var starting = new CoreWebView2NavigationStartingEventArgs(parsed.AbsoluteUri, id);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, false, 0, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            if (Source != starting.Uri) {
                Source = starting.Uri;
                SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs(true));
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, true, 200, CoreWebView2WebErrorStatus.Unknown));
        }

        /// <summary>Plays the page's part: raises WebMessageReceived with the current Source as sender and json as the message.</summary>
        public void DeliverWebMessage(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public void PostWebMessageAsString(string webMessageAsString) => posted.Add(webMessageAsString);
        public void PostWebMessageAsJson(string webMessageAsJson) => posted.Add(webMessageAsJson);

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            mappings[hostName] = folderPath;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds) =>
            filters.Add(uri);
    }

    /// <summary>Settings are kept only; defaults follow WebView2.</summary>
    public class CoreWebView2Settings {
        internal CoreWebView2Settings() { }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsReputationCheckingRequired { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }
}
