/*
 * Keeps a granted live connection under the account check. ReaderLease.Run starts the listener and,
 * beside it, waits the delay and rechecks the entitlement, again and again. The lease ends with the
 * listener, or when a recheck refuses or fails: then the listener is cancelled, stop is called and
 * the lease ends with an error the caller shows. ReaderAccessError carries a message meant for the
 * user as it is.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace CylaVik.Reader {
    /// <summary>
    /// Its message is shown to the user unchanged.
    /// </summary>
    internal sealed class ReaderAccessError : Exception {
        internal ReaderAccessError(string message) : base(message) { }
    }

    internal static class ReaderLease {
        /// <summary>
        /// Runs listen until it ends, rechecking after each delay. The listener's own end is the
        /// lease's: its error propagates, and if cancel was requested the lease throws
        /// OperationCanceledException. A recheck answering false ends the lease with a
        /// ReaderAccessError; a recheck that throws (an unreadable reply, a network error or a
        /// timeout) is not a grant either, so it ends the lease the same way with that exception.
        /// In both cases the listener is cancelled, stop is called and the listener is awaited,
        /// its outcome ignored, before the error is thrown. Everything continues on the caller's
        /// context, so listen, recheck and stop run there.
        /// </summary>
        internal static async Task Run(CancellationToken cancel, Func<CancellationToken, Task> listen,
            Func<CancellationToken, Task<bool>> recheck, Action stop, Func<CancellationToken, Task> delay) {
            cancel.ThrowIfCancellationRequested();
            using (CancellationTokenSource life = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                Task listening = listen(life.Token);
                Task<Exception> watching = Watch(recheck, delay, life.Token);
                Task first = await Task.WhenAny(listening, watching);
                // Whichever side finished first, the other one stops now.
                life.Cancel();
                Exception revoked = first == watching ? watching.Result : null;
                if (revoked != null) {
                    stop();
                    try { await listening; } catch (Exception) { }
                    ExceptionDispatchInfo.Capture(revoked).Throw();
                }
                await watching;
                await listening;
                cancel.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Returns the reason the right has ended, or null once life is cancelled; it never throws.
        /// </summary>
        static async Task<Exception> Watch(Func<CancellationToken, Task<bool>> recheck,
            Func<CancellationToken, Task> delay, CancellationToken life) {
            try {
                while (!life.IsCancellationRequested) {
                    await delay(life);
                    life.ThrowIfCancellationRequested();
                    if (await recheck(life)) continue;
                    life.ThrowIfCancellationRequested();
                    return new ReaderAccessError("配信読み上げの利用権が終了したため、配信接続を終了しました。");
                }
            } catch (Exception x) {
                if (!life.IsCancellationRequested) return x;
            }
            return null;
        }
    }
}
