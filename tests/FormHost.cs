using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CylaVik.Reader.Tests {
    /// <summary>
    /// Posts back to the form. Mono's own WinForms context posts through one control made on the
    /// first UI thread of the process, so later forms on new threads would never resume.
    /// </summary>
    sealed class FormContext : SynchronizationContext {
        readonly Control form; internal FormContext(Control form) { this.form = form; }
        public override void Post(SendOrPostCallback d, object state) { if (!form.IsDisposed) form.BeginInvoke(d, state); }
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>
    /// Runs a ReaderForm the way Entry does, on a UI thread of its own with a message loop.
    /// </summary>
    class FormHost : IDisposable {
        internal ReaderForm Form;
        readonly Thread ui;

        internal FormHost(string profile, Action<byte[], int, string, CancellationToken> output) {
            var shown = new ManualResetEventSlim();
            ui = new Thread(() => {
                Form = new ReaderForm(profile, outputToDevice: output);
                // Mono puts its context back whenever a control is made; point the control it posts
                // through at this thread too.
                var marshal = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
                if (marshal != null) { var control = new Control(); control.CreateControl(); marshal.SetValue(null, control); }
                Form.Load += (s, e) => SynchronizationContext.SetSynchronizationContext(new FormContext(Form));
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA); ui.Start();
            Assert.True(shown.Wait(20000), "the window did not open");
        }

        internal T Run<T>(Func<T> action) => (T)Form.Invoke(action);
        internal void Run(Action action) => Form.Invoke(action);
        internal object Get(string name) => typeof(ReaderForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        internal void Set(string name, object value) => typeof(ReaderForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, value);
        internal object Call(string name, params object[] args) => typeof(ReaderForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(Form, args);

        /// <summary>Waits until the condition holds on the UI thread.</summary>
        internal void Until(Func<bool> condition, int seconds = 20) {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Run(condition)) { Assert.True(DateTime.UtcNow < end, "timed out: " + Run(() => ((Label)Get("activity")).Text)); Thread.Sleep(50); }
        }

        public virtual void Dispose() { if (!Form.IsDisposed) Run(() => Form.Close()); ui.Join(10000); }
    }
}
