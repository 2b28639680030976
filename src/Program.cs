/*
 * Starts the program in one of three modes chosen from the command-line arguments, and shows the
 * comment log page inside a log window. Update mode runs ReaderSwap and exits with its result
 * code. The other two modes share a named mutex, so only one copy runs at a time: either the
 * linked speech form or the main reader form with updates enabled. ShowLogPage loads a local HTML
 * page into the view's window and passes each page request to LogRequest.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CylaVik.Reader
{
    internal sealed partial class ReaderForm : Form
    {
        internal delegate Task BrowserListener(Form owner, Uri live, string profileDir, Action<string> state, Action<Comment> receive, System.Threading.CancellationToken token);
        internal delegate Task YouTubeListener(System.Net.Http.HttpClient http, string video, string access, string slotId, Action<string> state, Action<Comment> receive, System.Threading.CancellationToken token);

        /// <summary>
        /// The method is async void, so every failure is caught here and shown as a label, but only
        /// while the window still exists.
        /// </summary>
        private async void ShowLogPage(LogView view)
        {
            try
            {
                ApplyLogOptions(view);
                var path = PrepareLogAssets();
                // The lambda forwards each request from the page, together with its reply
                // callback, to LogRequest for this view.
                await BrowserLiveWindow.ShowAssetPage(view.Window, path, "desktop/comment-log.html", Path.Combine(toolDir, "SuikaViewer"), logBridge, (input, reply) => {
                    LogRequest(view, input, reply);
                });
            }
            catch (Exception exc) { if (!view.Window.IsDisposed) view.Window.Controls.Add(LabelAt("コメントログを開けませんでした。 " + exc.Message, null)); }
        }
    }

    internal static class Entry
    {
        private const string AppMutex = @"Local\CylaVikCommentReaderLite";
        private static Action<string> ShowMessage;
        private const string ProfileName = "CylaVik Comment Reader";

        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Mono keeps named mutexes inside one process, so there a lock on a file in the profile
        /// folder also holds later launches out; null when another process holds it.
        /// </summary>
        private static FileStream HoldAcrossProcesses()
        {
            if (!OnMono) return null;
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProfileName);
            Directory.CreateDirectory(folder);
            var file = new FileStream(Path.Combine(folder, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try { file.Lock(0, 1); return file; }
            catch (IOException) { file.Dispose(); return null; }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // This check runs before the mutex is created, so update mode never takes the
            // single-instance lock.
            if (args.Length > 0 && args[0] == "--apply-reader-update") {
                Environment.ExitCode = ReaderSwap.Run(args, msg =>
                    System.Windows.Forms.MessageBox.Show(msg, "コメントリーダー更新"));
                return;
            }
            // Speech mode applies only when this is the sole argument.
            var desktopSpeech = args.Length == 1 && args[0] == "--desktop-speech";
            bool newInstance;
            // The using block holds the mutex until the form closes, which keeps later launches
            // out for the whole run.
            using (var mutex = new System.Threading.Mutex(true, AppMutex, out newInstance))
            using (var held = newInstance ? HoldAcrossProcesses() : null)
            {
                if (!newInstance || (OnMono && held == null))
                {
                    // A second copy in speech mode reports itself only through exit code 23, with
                    // no message box.
                    if (desktopSpeech) Environment.ExitCode = 23;
                    else System.Windows.Forms.MessageBox.Show("コメントリーダーは起動済みです。");
                    return;
                }
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProfileName);
                if (desktopSpeech)
                {
                    using (var speech = new LinkedSpeechForm(root, null, Environment.GetEnvironmentVariable("CYLAVIK_LINKED_VOICE_ROOT"), null))
                        System.Windows.Forms.Application.Run(speech);
                    return;
                }
                using (var form = new ReaderForm(root, null, null, null, null, null, null, null))
                {
                    if (args.Length == 2 && args[0] == "--reader-updated")
                        form.Shown += (s, e) => { ReaderSwap.Acknowledge(args[1]); };
                    form.EnableUpdates(ReaderRelease.Client());
                    System.Windows.Forms.Application.Run(form);
                }
            }
        }
    }
}
