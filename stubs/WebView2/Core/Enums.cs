// Stand-in for the WebView2 control (a renderer, not rebuilt) used by the build on non-Windows systems.
// Only the members the program names are declared (plus Unknown, which a successful navigation
// reports); values follow the WebView2 SDK.
using System;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2HostResourceAccessKind { Allow = 1, DenyCors = 2 }
    public enum CoreWebView2PermissionState { Deny = 2 }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1 }
    public enum CoreWebView2WebErrorStatus { Unknown = 0, OperationCanceled = 14 }
    public enum CoreWebView2WebResourceContext { All = 0, Image = 3, Media = 4 }
    [Flags] public enum CoreWebView2WebResourceRequestSourceKinds { All = -1 }
}
