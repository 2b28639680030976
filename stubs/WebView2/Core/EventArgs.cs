// Stand-in for the WebView2 control (a renderer, not rebuilt) used by the build on non-Windows systems.
// Event arguments. The stand-in raises only the navigation, source-change and web-message
// events; the others never fire, since no page loads.
using System;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId) { Uri = uri; NavigationId = navigationId; }
        public string Uri { get; }
        public ulong NavigationId { get; }
        /// <summary>
        /// Always false in this stub, whereas WebView2 gives true when the navigation is the result
        /// of a server or script redirect.
        /// </summary>
        public bool IsRedirected => false;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus) {
            NavigationId = navigationId; IsSuccess = isSuccess; HttpStatusCode = httpStatusCode; WebErrorStatus = webErrorStatus;
        }
        public ulong NavigationId { get; }
        public bool IsSuccess { get; }
        public int HttpStatusCode { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs {
        internal CoreWebView2SourceChangedEventArgs(bool isNewDocument) { IsNewDocument = isNewDocument; }
        public bool IsNewDocument { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) { Source = source; WebMessageAsJson = webMessageAsJson; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
        /// <summary>The message as a string if it is a JSON string; otherwise ArgumentException, as in WebView2.</summary>
        public string TryGetWebMessageAsString() =>
            new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(WebMessageAsJson) is string text
                ? text : throw new ArgumentException("The web message is not a string.");
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        internal CoreWebView2NewWindowRequestedEventArgs() { }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        internal CoreWebView2DownloadStartingEventArgs() { }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        internal CoreWebView2PermissionRequestedEventArgs() { }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs {
        internal CoreWebView2LaunchingExternalUriSchemeEventArgs() { }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs {
        internal CoreWebView2ProcessFailedEventArgs() { }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        internal CoreWebView2WebResourceRequestedEventArgs() { }
        /// <summary>
        /// Stays null in this stub, whereas WebView2 always supplies the request that raised the
        /// event.
        /// </summary>
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceContext ResourceContext { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebResourceRequest {
        internal CoreWebView2WebResourceRequest() { }
        public string Uri { get; }
        public string Method { get; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2HttpRequestHeaders {
        internal CoreWebView2HttpRequestHeaders() { }
        /// <summary>
        /// Removes nothing in this stub, whereas WebView2 drops the named header from the request
        /// before it is sent.
        /// </summary>
        public void RemoveHeader(string name) { }
    }

    public class CoreWebView2WebResourceResponse {
        internal CoreWebView2WebResourceResponse() { }
    }
}
