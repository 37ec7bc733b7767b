/*
 * Receives text imports from another local process over a named pipe, passes them to a web page
 * hosted by the owning form, and reports the page's verdict back over the pipe. Listen accepts
 * connections in a loop and runs Handle for each one. Handle authenticates the peer, reads a
 * prepare frame, reserves the single Pending slot through Prepare on the UI thread, reads an offer
 * frame and posts it to the page through Offer. OnWebMessage feeds the page's state and result
 * messages back and completes the Pending's task, which Handle awaits against a pipe close or a
 * timeout before replying. The fields pending, ready, advertised, binding, history, pipes and
 * closed are guarded by gate, and the active counter admits one connection at a time past the
 * prepare step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class HakoImportReceiver : IDisposable {
    /// <summary>
    /// Win32 imports used only by Unlocked to read the name of the desktop currently receiving
    /// input.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder name, uint length, out uint needed);
    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(IntPtr desktop);
    /// <summary>
    /// One outstanding import. Completion takes the first result code set through TrySetResult and
    /// ignores later ones; asynchronous continuations keep Handle's awaiting code from running
    /// inline while a caller still holds gate. Offered turns true once the offer has been posted,
    /// and CancelWeb sends nothing until then.
    /// </summary>
    private sealed class Pending {
        internal string Id;
        internal string Binding;
        internal readonly TaskCompletionSource<string> Completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        internal bool Offered;
    }
    private readonly Form owner;
    /// <summary>
    /// Checked before any message is posted and before any page message is acted on.
    /// </summary>
    private readonly Func<bool> trusted;
    private readonly Func<bool> unlocked;
    private readonly Action<string> send;
    private readonly object gate = new object();
    private readonly CancellationTokenSource stopping = new CancellationTokenSource();
    /// <summary>
    /// Every request id ever prepared, never cleared, so an id can't be reused and one receiver
    /// accepts at most 128 prepares.
    /// </summary>
    private readonly HashSet<string> history = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<NamedPipeServerStream> pipes = new HashSet<NamedPipeServerStream>();
    private Pending pending;
    /// <summary>
    /// advertised turns true at the first well-formed state message; ready and binding mirror the
    /// latest one and are reset by Invalidate.
    /// </summary>
    private bool ready, advertised, closed;
    private string binding;
    /// <summary>
    /// 0 or 1, changed only through Interlocked; this is separate from the local flag of the same
    /// name in Handle.
    /// </summary>
    private int active;

    /// <summary>
    /// unlockCheck replaces the desktop check, as SelfTest does; without it Unlocked is used.
    /// </summary>
    internal HakoImportReceiver(Form owner, Func<bool> trusted, Action<string> send, Func<bool> unlockCheck = null) {
        this.owner = owner;
        this.trusted = trusted;
        this.send = send;
        this.unlocked = unlockCheck ?? Unlocked;
    }
    /// <summary>
    /// Counts the session as unlocked only when the input desktop can be opened and its name is
    /// "Default"; a failed open, a failed query or any other desktop name returns false. The handle
    /// is closed in every case.
    /// </summary>
    private static bool Unlocked() {
        IntPtr desktop = OpenInputDesktop(0, false, 1);
        if (desktop == IntPtr.Zero) return false;
        try {
            uint needed;
            var name = new StringBuilder(256);
            return GetUserObjectInformation(desktop, 2, name, 512, out needed) && string.Equals(name.ToString(), "Default", StringComparison.OrdinalIgnoreCase);
        } finally { CloseDesktop(desktop); }
    }
    /// <summary>
    /// Appends the current user's SID and session id to a fixed prefix, so other users or sessions
    /// resolve to different pipe names.
    /// </summary>
    internal static string PipeName() {
        string userId;
        using (var identity = WindowsIdentity.GetCurrent()) userId = identity.User.Value;
        int currentSessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
        return "HyperObjectivePro.Hako.v1." + userId + "." + currentSessionId;
    }
    /// <summary>
    /// Protecting the DACL drops inherited rules, so it holds only a network deny and a
    /// full-control allow for the current user, who also becomes owner. At most two instances may
    /// exist at once, so a third CreatePipe call throws until one is disposed.
    /// </summary>
    private static NamedPipeServerStream CreatePipe(string pipeName = null) {
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        // Explicit denial precedes any allow; remote principals can never match the allow rule.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        using (var identity = WindowsIdentity.GetCurrent()) {
            security.SetOwner(identity.User);
            security.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl, AccessControlType.Allow));
        }
        return new NamedPipeServerStream(
            pipeName ?? PipeName(), PipeDirection.InOut, 2, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 8192, 8192,
            security, HandleInheritability.None);
    }
    /// <summary>
    /// Reads the exception of a faulted task so it counts as observed; successful or cancelled
    /// tasks are ignored.
    /// </summary>
    private static void Forget(Task task) {
        task.ContinueWith(failed => { var ignored = failed.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
    }
    internal void Start() { Forget(Task.Run(Listen)); }
    /// <summary>
    /// Each pass creates a fresh pipe instance, waits for a client, hands the connection to Handle
    /// and loops. Cancellation exits quietly, and other failures, such as hitting the instance
    /// limit, retry after 100 ms.
    /// </summary>
    private async Task Listen() {
        while (!stopping.IsCancellationRequested) {
            NamedPipeServerStream accepted = null;
            bool retryAfterAcceptFailure = false;
            try {
                accepted = CreatePipe();
                // Registering under gate with the closed check means Dispose either finds this
                // instance in pipes and disposes it, or Listen sees closed and exits without
                // waiting.
                lock (gate) {
                    if (closed) { accepted.Dispose(); return; }
                    pipes.Add(accepted);
                }
                await accepted.WaitForConnectionAsync(stopping.Token).ConfigureAwait(false);
                // Clearing accepted moves ownership to Handle, so the finally block below disposes
                // only instances that never connected.
                var connection = accepted; accepted = null;
                Forget(Task.Run(() => Handle(connection)));
            } catch (OperationCanceledException) {
            } catch { retryAfterAcceptFailure = !stopping.IsCancellationRequested; }
            finally { if (accepted != null) { lock (gate) pipes.Remove(accepted); accepted.Dispose(); } }
            if (retryAfterAcceptFailure) await Task.Delay(100).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Runs action on the owner's thread through BeginInvoke and returns its result as a task. The
    /// task is cancelled after 10 s, on stop, when the form is disposed or has no handle, or when
    /// closed is set before the delegate runs; an exception from action becomes
    /// InvalidOperationException. A cancelled task throws into Handle, where the catch swallows it
    /// and the finally releases the request.
    /// </summary>
    private Task<T> UI<T>(Func<T> action) {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task.Delay(10000, stopping.Token).ContinueWith(t => result.TrySetCanceled(), TaskScheduler.Default);
        try {
            if (owner.IsDisposed || !owner.IsHandleCreated) { result.TrySetCanceled(); return result.Task; }
            owner.BeginInvoke((Action)(() => {
                // The IsCompleted check keeps an action that arrives after the timeout from
                // running at all.
                try { if (result.Task.IsCompleted) return; if (closed || owner.IsDisposed) result.TrySetCanceled(); else result.TrySetResult(action()); }
                catch { result.TrySetException(new InvalidOperationException("Import target unavailable")); }
            }));
        } catch { result.TrySetCanceled(); }
        return result.Task;
    }
    /// <summary>
    /// Serializes with a 65536-character JSON limit; nothing is sent once closed or while trusted()
    /// is false.
    /// </summary>
    private void Post(Dictionary<string, object> value) { if (!closed && trusted()) send(new JavaScriptSerializer { MaxJsonLength = 65536 }.Serialize(value)); }
    /// <summary>
    /// Tells the page to drop a request only if it was actually offered; posting errors are
    /// swallowed.
    /// </summary>
    private void CancelWeb(Pending request) {
        if (request == null || !request.Offered) return;
        try { Post(new Dictionary<string, object> { { "type", "hako.import.cancel" }, { "version", 1 }, { "requestId", request.Id }, { "binding", request.Binding } }); } catch { }
    }
    internal void Refresh() { try { Post(new Dictionary<string, object> { { "type", "hako.import.refresh" }, { "version", 1 } }); } catch { } }
    /// <summary>
    /// Clears readiness so Prepare answers TARGET_NOT_READY until a new state message arrives, and
    /// completes any pending request with code.
    /// </summary>
    internal void Invalidate(string code) {
        Pending cancelled;
        lock (gate) {
            ready = false; binding = null; cancelled = pending; pending = null;
            if (cancelled != null) cancelled.Completion.TrySetResult(code);
        }
        CancelWeb(cancelled);
    }

    /// <summary>
    /// Returns false only for message types this class does not own, so the caller can route them
    /// elsewhere; true means consumed, even when the message is rejected.
    /// </summary>
    internal bool OnWebMessage(Dictionary<string, object> message) {
        string type = HakoImportPolicy.Text(message, "type");
        if (type != "hako.import.state" && type != "hako.import.result") return false;
        if (!trusted() || !HakoImportPolicy.Version(message)) return true;
        if (type == "hako.import.state") {
            object value;
            string currentBinding = HakoImportPolicy.Text(message, "binding");
            // A state message must pass the key check and carry a bool ready. A true ready needs a
            // valid binding, and a false ready needs an empty or valid one; any other shape
            // invalidates with TARGET_NOT_READY.
            if (!HakoImportPolicy.Keys(message, "type", "version", "ready", "binding") || !message.TryGetValue("ready", out value) || !(value is bool) ||
                ((bool)value && !HakoImportPolicy.Binding(currentBinding)) || (!(bool)value && currentBinding != "" && !HakoImportPolicy.Binding(currentBinding))) {
                Invalidate("TARGET_NOT_READY"); return true;
            }
            // A ready page on a locked desktop still counts as unavailable.
            bool available = (bool)value && unlocked();
            Pending cancelled = null;
            lock (gate) {
                advertised = true;
                // For example, a state message with a new binding while a request waits on the old
                // one completes it with TARGET_CHANGED, and a cancel is posted outside the lock.
                if (pending != null && (!available || pending.Binding != currentBinding)) {
                    cancelled = pending;
                    pending = null;
                    cancelled.Completion.TrySetResult("TARGET_CHANGED");
                }
                ready = available; binding = available ? currentBinding : null;
            }
            CancelWeb(cancelled);
            return true;
        }
        string id = HakoImportPolicy.Text(message, "requestId"), resultBinding = HakoImportPolicy.Text(message, "binding");
        string code = HakoImportPolicy.Text(message, "code");
        if (!HakoImportPolicy.Keys(message, "type", "version", "requestId", "binding", "code") || !HakoImportPolicy.Id(id) || !HakoImportPolicy.Binding(resultBinding) || !HakoImportPolicy.ResultCode(code)) return true;
        lock (gate) {
            // Results are matched on id, binding and Offered, so stale or stray results leave the
            // pending request untouched.
            if (pending == null || !pending.Offered || pending.Id != id || pending.Binding != resultBinding) return true;
            // APPLIED is downgraded when readiness was lost, the binding moved or the desktop is
            // now locked.
            if (code == "APPLIED" && (!ready || binding != resultBinding || !unlocked())) code = "APPLY_UNCONFIRMED";
            pending.Completion.TrySetResult(code); pending = null;
        }
        return true;
    }
    /// <summary>
    /// Checks run in order, so the first failing one chooses the code. The id enters history only
    /// after every check passes, and it stays there even if the request is later cancelled.
    /// </summary>
    private Pending Prepare(string id, out string code) {
        lock (gate) {
            if (!trusted() || !unlocked()) { code = "TARGET_NOT_READY"; return null; }
            if (!advertised) { code = "TARGET_NOT_READY"; return null; }
            if (!ready || !HakoImportPolicy.Binding(binding)) { code = "TARGET_NOT_READY"; return null; }
            if (pending != null) { code = "TARGET_BUSY"; return null; }
            if (history.Count >= 128 || history.Contains(id)) { code = "LIMIT_REACHED"; return null; }
            history.Add(id); pending = new Pending { Id = id, Binding = binding }; code = "READY";
            return pending;
        }
    }
    /// <summary>
    /// Returns null once the text is posted, or a code otherwise. The re-checks catch state
    /// messages or Invalidate calls that land between Prepare and Offer.
    /// </summary>
    private string Offer(Pending request, string text) {
        lock (gate) {
            if (!ReferenceEquals(pending, request) || request.Completion.Task.IsCompleted || !ready || binding != request.Binding) return "TARGET_CHANGED";
            if (!trusted() || !unlocked()) return "TARGET_NOT_READY";
            request.Offered = true;
            Post(new Dictionary<string, object> {
                { "type", "hako.import.offer" }, { "version", 1 }, { "requestId", request.Id },
                { "binding", request.Binding }, { "target", "voice_transcript" }, { "text", text }
            });
            return null;
        }
    }

    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than asked; a zero-byte read means the peer
    /// closed and raises EndOfStreamException.
    /// </summary>
    private static async Task<byte[]> Bytes(Stream stream, int count, CancellationToken token) {
        var output = new byte[count]; int offset = 0;
        while (offset < count) {
            int n = await stream.ReadAsync(output, offset, count - offset, token).ConfigureAwait(false);
            if (n == 0) throw new EndOfStreamException(); offset += n;
        }
        return output;
    }
    private static async Task<Dictionary<string, object>> Read(Stream stream, CancellationToken token) {
        byte[] head = await Bytes(stream, 4, token).ConfigureAwait(false);
        // Little-endian length prefix; for example, head bytes 10 00 00 00 give 16.
        uint length = (uint)head[0] | ((uint)head[1] << 8) | ((uint)head[2] << 16) | ((uint)head[3] << 24);
        // A zero or over-65536 length is rejected before the body buffer is allocated.
        if (length == 0 || length > 65536) throw new InvalidDataException();
        return HakoImportPolicy.Parse(HakoImportPolicy.Utf8.GetString(await Bytes(stream, (int)length, token).ConfigureAwait(false)));
    }
    /// <summary>
    /// The binding is added only when the caller passes one, which Handle does only in a successful
    /// prepare reply.
    /// </summary>
    private static async Task Reply(Stream stream, string id, string code, string responseBinding, CancellationToken token) {
        var value = new Dictionary<string, object> { { "version", 1 }, { "requestId", id }, { "code", code } };
        if (responseBinding != null) value.Add("binding", responseBinding);
        byte[] frame = HakoImportPolicy.Frame(value);
        await stream.WriteAsync(frame, 0, frame.Length, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }
    // Authentication, protocol policy and handle disposal live together so no
    // refactor can reorder them or retain an unauthenticated pipe handle.
    private async Task Handle(NamedPipeServerStream pipe) {
        Pending request = null;
        bool active = false;
        try {
            // Authenticate returning null ends the exchange with no reply, and the finally block
            // still disposes the pipe.
            using (HakoPeer peer = HakoPeer.Authenticate(pipe.SafePipeHandle))
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token)) {
                if (peer == null) return;
                // The client gets 10 s to deliver the prepare frame.
                cancel.CancelAfter(10000);
                var prepare = await Read(pipe, cancel.Token).ConfigureAwait(false);
                if (!HakoImportPolicy.Prepare(prepare)) return;
                string id = HakoImportPolicy.Text(prepare, "requestId");
                // Only one connection at a time may hold the slot; the others get TARGET_BUSY. The
                // local flag records the acquisition so finally releases only what it took.
                active = Interlocked.CompareExchange(ref this.active, 1, 0) == 0;
                if (!active) { await Reply(pipe, id, "TARGET_BUSY", null, cancel.Token).ConfigureAwait(false); return; }
                string code = null;
                // The closure writes code from the UI thread before the task completes, so code is
                // set when the reply is sent.
                request = await UI(() => Prepare(id, out code)).ConfigureAwait(false);
                await Reply(pipe, id, code, request == null ? null : request.Binding, cancel.Token).ConfigureAwait(false);
                if (request == null) return;
                // Resets the timer, giving the offer frame its own 10 s.
                cancel.CancelAfter(10000);
                var offer = await Read(pipe, cancel.Token).ConfigureAwait(false);
                if (!HakoImportPolicy.Offer(offer, id, request.Binding)) {
                    await Reply(pipe, id, "CANCELLED", null, cancel.Token).ConfigureAwait(false);
                    return;
                }
                code = await UI(() => Offer(request, HakoImportPolicy.Text(offer, "text"))).ConfigureAwait(false);
                // Drops the dictionary's reference to the imported text once it has been posted.
                offer.Clear();
                if (code != null) {
                    await Reply(pipe, id, code, null, cancel.Token).ConfigureAwait(false);
                    return;
                }
                // The 65 s token outlasts the 60 s delay, leaving time for the final reply.
                cancel.CancelAfter(65000); // bounded completion wait
                var probe = new byte[1];
                // Any completion of this one-byte read, whether end of stream or unexpected data,
                // ends the wait without a reply.
                var pipeClosed = pipe.ReadAsync(probe, 0, 1, cancel.Token);
                var winner = await Task.WhenAny(request.Completion.Task, pipeClosed, Task.Delay(60000, cancel.Token)).ConfigureAwait(false);
                if (ReferenceEquals(winner, pipeClosed)) return;
                // If the 60 s delay wins, the result is APPLY_UNCONFIRMED and the request is
                // withdrawn on the UI thread, which also posts a cancel to the page.
                if (!ReferenceEquals(winner, request.Completion.Task)) code = "APPLY_UNCONFIRMED";
                else code = await request.Completion.Task.ConfigureAwait(false);
                if (!ReferenceEquals(winner, request.Completion.Task)) await UI(() => { CancelPending(request, "APPLY_UNCONFIRMED"); return true; }).ConfigureAwait(false);
                await Reply(pipe, id, code, null, cancel.Token).ConfigureAwait(false);
            }
        } catch { }
        finally {
            // Any early return or exception leaves the request pending; it is completed with
            // CANCELLED here and the page cancel runs on the UI thread.
            Pending cancelled;
            lock (gate) {
                if (request != null && ReferenceEquals(pending, request)) {
                    cancelled = request;
                    pending = null;
                    cancelled.Completion.TrySetResult("CANCELLED");
                } else cancelled = null;
            }
            if (cancelled != null) Forget(UI(() => { CancelWeb(cancelled); return true; }));
            lock (gate) pipes.Remove(pipe);
            pipe.Dispose();
            // Releases the slot only if this connection acquired it.
            if (active) Interlocked.Exchange(ref this.active, 0);
        }
    }
    /// <summary>
    /// Does nothing if the request has already finished or been replaced.
    /// </summary>
    private void CancelPending(Pending request, string code) {
        lock (gate) { if (!ReferenceEquals(pending, request)) return; pending = null; request.Completion.TrySetResult(code); }
        CancelWeb(request);
    }
    /// <summary>
    /// Invalidate runs before closed is set, so Post still delivers the cancel for an offered
    /// request. A second call returns at the closed check after Invalidate.
    /// </summary>
    public void Dispose() {
        Invalidate("CANCELLED");
        lock (gate) { if (closed) return; closed = true; stopping.Cancel(); foreach (var pipe in pipes) pipe.Dispose(); pipes.Clear(); }
    }
    /// <summary>
    /// Throws on the first failed check. The peer policy must accept only the first identity and
    /// reject the changed name, the outside path and the path containing "..".
    /// </summary>
    internal static void SelfTest() {
        if (HakoPeer.ExpectedIdentity("Hako_4sdaedqydyjdm", "C:\\Apps\\Hako", "C:\\Apps\\Hako\\Hako\\Hako.exe") != true ||
            HakoPeer.ExpectedIdentity("Hako_4sdaedqydyjdm", "C:\\Apps\\Hako", "C:\\Other\\Hako.exe") != false ||
            HakoPeer.ExpectedIdentity("Hako_evil", "C:\\Apps\\Hako", "C:\\Apps\\Hako\\Hako\\Hako.exe") != false ||
            HakoPeer.ExpectedIdentity("Hako_4sdaedqydyjdm", "C:\\Apps\\Hako", "C:\\Apps\\Hako\\Hako\\..\\Hako.exe") != false)
            throw new Exception("Peer package path policy failed");
        if (!PipeName().StartsWith("HyperObjectivePro.Hako.v1.S-1-", StringComparison.Ordinal)) throw new Exception("Pipe scope failed");
        // Name prefix alone is insufficient. Exercise the production DACL against
        // the current user and the network principal.
        string pipeName = PipeName() + ".verification." + Guid.NewGuid().ToString("N");
        // A GUID suffix gives the verification pipe a unique name under the production scope.
        using (var server = CreatePipe(pipeName)) {
            var security = server.GetAccessControl();
            if (!security.AreAccessRulesProtected) throw new Exception("Pipe DACL is inherited");
            bool currentAllowed = false, networkDenied = false;
            string userId;
            using (var current = WindowsIdentity.GetCurrent()) userId = current.User.Value;
            // Any rule other than the current-user allow or the S-1-5-2 deny fails the test.
            foreach (PipeAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier))) {
                if (rule.AccessControlType == AccessControlType.Allow && rule.IdentityReference.Value == userId) currentAllowed = true;
                else if (rule.AccessControlType == AccessControlType.Deny && rule.IdentityReference.Value == "S-1-5-2") networkDenied = true;
                else throw new Exception("Unexpected pipe principal");
            }
            if (!currentAllowed || !networkDenied) throw new Exception("Pipe user/network policy failed");
            var appConnect = server.WaitForConnectionAsync();
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous)) {
                client.Connect(2000);
                if (!appConnect.Wait(2000)) throw new Exception("Pipe connection test timed out");
                // The test client is this same unpackaged process, so authentication must fail.
                using (var peerUnavailable = HakoPeer.Authenticate(server.SafePipeHandle))
                    if (peerUnavailable != null) throw new Exception("Unpackaged peer was authenticated");
                byte[] frame = HakoImportPolicy.Frame(new Dictionary<string, object> {
                    { "version", 1 }, { "op", "prepare" }, { "requestId", "framing_test" }
                });
                Task<Dictionary<string, object>> reader = Read(server, CancellationToken.None);
                // Writing 2, 3 and the remaining bytes splits the length header, so Read must
                // reassemble it across reads.
                client.Write(frame, 0, 2); client.Write(frame, 2, 3); client.Write(frame, 5, frame.Length - 5); client.Flush();
                if (!reader.Wait(2000) || !HakoImportPolicy.Prepare(reader.Result)) throw new Exception("Fragmented frame read failed");
            }
        }
        var sent = new List<string>();
        bool isUnlocked = true;
        // A null owner is fine because the test calls Prepare, Offer and CancelPending directly
        // and never goes through UI.
        using (var receiver = new HakoImportReceiver(null, () => true, s => sent.Add(s), () => isUnlocked)) {
            string firstBinding = Guid.NewGuid().ToString("D"), nextBinding = Guid.NewGuid().ToString("D"), code;
            Func<string, bool, Dictionary<string, object>> state = (currentBinding, available) => new Dictionary<string, object> {
                { "type", "hako.import.state" }, { "version", 1 }, { "ready", available }, { "binding", currentBinding }
            };
            Func<string, string, string, Dictionary<string, object>> result = (id, currentBinding, resultCode) => new Dictionary<string, object> {
                { "type", "hako.import.result" }, { "version", 1 }, { "requestId", id }, { "binding", currentBinding }, { "code", resultCode }
            };
            // Before any state message advertised is false; the id is rejected before history.Add,
            // so "first" stays usable.
            if (receiver.Prepare("first", out code) != null || code != "TARGET_NOT_READY") throw new Exception("Unopened voice workspace not detected");
            receiver.OnWebMessage(state(firstBinding, true));
            var first = receiver.Prepare("first", out code);
            if (first == null || code != "READY" || first.Completion.Task.IsCompleted) throw new Exception("Prepare completed before apply");
            if (receiver.Prepare("parallel", out code) != null || code != "TARGET_BUSY") throw new Exception("Parallel request accepted");
            // Offer must post exactly one message and leave the request open until the page
            // answers.
            if (receiver.Offer(first, "가상 테스트 문장") != null || first.Completion.Task.IsCompleted || sent.Count != 1) throw new Exception("Offer did not wait for web apply");
            // A wrong id and then a wrong binding must both be ignored.
            receiver.OnWebMessage(result("wrong", firstBinding, "APPLIED"));
            receiver.OnWebMessage(result("first", nextBinding, "APPLIED"));
            if (first.Completion.Task.IsCompleted) throw new Exception("Stale result accepted");
            receiver.OnWebMessage(result("first", firstBinding, "APPLIED"));
            if (!first.Completion.Task.IsCompleted || first.Completion.Task.Result != "APPLIED") throw new Exception("Explicit web apply not acknowledged");
            // Reusing a completed id hits history.
            if (receiver.Prepare("first", out code) != null || code != "LIMIT_REACHED") throw new Exception("Duplicate request accepted");
            var changing = receiver.Prepare("changing", out code); receiver.Offer(changing, "다음 가상 문장");
            receiver.OnWebMessage(state(nextBinding, true));
            if (changing.Completion.Task.Result != "TARGET_CHANGED" || !sent[sent.Count - 1].Contains("hako.import.cancel")) throw new Exception("Changed account/workspace did not cancel");
            // Locking the desktop after the offer must downgrade a later APPLIED.
            var locked = receiver.Prepare("locked", out code); receiver.Offer(locked, "가상 문장"); isUnlocked = false;
            receiver.OnWebMessage(result("locked", nextBinding, "APPLIED"));
            if (locked.Completion.Task.Result != "APPLY_UNCONFIRMED") throw new Exception("Locked result falsely confirmed");
            isUnlocked = true;
            // After CancelPending clears the slot, the late APPLIED finds no pending request and
            // is ignored.
            var cancelled = receiver.Prepare("disconnect", out code); receiver.Offer(cancelled, "가상 문장"); receiver.CancelPending(cancelled, "CANCELLED");
            receiver.OnWebMessage(result("disconnect", nextBinding, "APPLIED"));
            if (cancelled.Completion.Task.Result != "CANCELLED") throw new Exception("Cancelled result changed");
            // Invalidate empties the slot, so Offer sees a different pending and returns
            // TARGET_CHANGED.
            var navigate = receiver.Prepare("navigation", out code); receiver.Invalidate("TARGET_CHANGED");
            if (receiver.Offer(navigate, "가상 문장") != "TARGET_CHANGED") throw new Exception("Stale prepared request applied");
            // Restores readiness so the overflow check fails only on history.
            receiver.OnWebMessage(state(nextBinding, true));
            // Fills history to 128, so the next new id gets LIMIT_REACHED.
            for (int i = receiver.history.Count; i < 128; i++) receiver.history.Add("limit_" + i);
            if (receiver.Prepare("overflow", out code) != null || code != "LIMIT_REACHED") throw new Exception("Unbounded request history");
        }
    }
}
