// Stand-in for the WebView2 control (a renderer, not rebuilt) used by the build on non-Windows systems.
// A plain Control that stays blank; initialization always succeeds at once.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>Forwards CoreWebView2.NavigationCompleted, with this control as sender.</summary>
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) => EnsureCoreWebView2Async(environment, null);

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions) {
            if (CoreWebView2 == null) {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.NavigationCompleted += (sender, e) => NavigationCompleted?.Invoke(this, e);
            }
            return Task.CompletedTask;
        }
    }
}
