/*
 * Drives HakoImportReceiver through its web-message side and, by reflection, through the private
 * Prepare and Offer steps the pipe handler runs for an authenticated client, so no pipe or
 * packaged peer is needed. Every outgoing message lands in the sent list as JSON text. The trusted
 * and unlocked fields are read through lambdas at call time, so a test can flip them between
 * steps. A request finishes when its Completion task carries a result code, and the tests check
 * which incoming messages complete it and which are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

public class HakoImportReceiverTests : IDisposable {
    private readonly List<string> sent = new List<string>();
    private readonly HakoImportReceiver receiver;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh GUID binding, a shape
    /// HakoImportPolicy.Binding accepts.
    /// </summary>
    private readonly string binding = Guid.NewGuid().ToString("D");
    private bool trusted = true, unlocked = true;

    /// <summary>
    /// The receiver gets null as its first argument, a trust check, sent.Add as the channel it
    /// posts through, and a lock check. The reflection below fails at run time, not at build time,
    /// if the private Prepare, Offer or Completion names change.
    /// </summary>
    public HakoImportReceiverTests() { receiver = new HakoImportReceiver(null, () => trusted, sent.Add, () => unlocked); }
    public void Dispose() { receiver.Dispose(); }

    private static Dictionary<string, object> State(string binding, object ready) {
        return new Dictionary<string, object> { { "type", "hako.import.state" }, { "version", 1 }, { "ready", ready }, { "binding", binding } };
    }
    private static Dictionary<string, object> Result(string id, string binding, string code) {
        return new Dictionary<string, object> { { "type", "hako.import.result" }, { "version", 1 }, { "requestId", id }, { "binding", binding }, { "code", code } };
    }
    // The pipe handler's own steps for an authenticated client, private to the receiver.
    private object Prepare(string id, out string code) {
        var args = new object[] { id, null };
        // The args array is how reflection returns the out parameter: Invoke writes the code back
        // into args[1].
        object request = typeof(HakoImportReceiver).GetMethod("Prepare", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(receiver, args);
        code = (string)args[1];
        return request;
    }
    private string Offer(object request, string text) {
        return (string)typeof(HakoImportReceiver).GetMethod("Offer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(receiver, new[] { request, text });
    }
    private static Task<string> Completion(object request) {
        return ((TaskCompletionSource<string>)request.GetType().GetField("Completion", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(request)).Task;
    }
    private object Offered(string id) {
        string code;
        object request = Prepare(id, out code);
        Assert.Equal("READY", code);
        // Offer returns null on success and posts the text, which LastSent then reads back.
        Assert.Null(Offer(request, "가상 문장"));
        return request;
    }
    private Dictionary<string, object> LastSent() { return HakoImportPolicy.Parse(sent.Last()); }

    [Fact]
    public void OnlyHakoMessagesAreClaimedAndAnUntrustedPageCannotOpenTheTarget() {
        Assert.False(receiver.OnWebMessage(new Dictionary<string, object> { { "type", "login" }, { "url", "https://app.vendor.example/native-login" } }));
        Assert.False(receiver.OnWebMessage(null));
        trusted = false;
        // A hako message from an untrusted page is still claimed, but the state it carries is
        // dropped, so the next Prepare finds the target closed.
        Assert.True(receiver.OnWebMessage(State(binding, true)));
        trusted = true;
        string code;
        Assert.Null(Prepare("first", out code));
        Assert.Equal("TARGET_NOT_READY", code);
    }

    [Fact]
    public void AnOfferIsPostedAndOnlyItsOwnResultCompletesIt() {
        Assert.True(receiver.OnWebMessage(State(binding, true)));
        object request = Offered("first");
        Assert.Equal("hako.import.offer", LastSent()["type"]);
        Assert.Equal("가상 문장", LastSent()["text"]);
        // Results with another request id or another binding are claimed but leave the request
        // pending.
        Assert.True(receiver.OnWebMessage(Result("other", binding, "APPLIED")));
        Assert.True(receiver.OnWebMessage(Result("first", Guid.NewGuid().ToString("D"), "APPLIED")));
        Assert.False(Completion(request).IsCompleted);
        Assert.True(receiver.OnWebMessage(Result("first", binding, "APPLIED")));
        Assert.Equal("APPLIED", Completion(request).Result);
    }

    [Fact]
    public void AResultAfterTheDesktopLockedIsUnconfirmed() {
        receiver.OnWebMessage(State(binding, true));
        object request = Offered("first");
        unlocked = false;
        receiver.OnWebMessage(Result("first", binding, "APPLIED"));
        // An APPLIED result that arrives while the lock check reports false is turned into
        // APPLY_UNCONFIRMED.
        Assert.Equal("APPLY_UNCONFIRMED", Completion(request).Result);
    }

    [Fact]
    public void ANewBindingCancelsTheOfferAndAMalformedStateClosesTheTarget() {
        receiver.OnWebMessage(State(binding, true));
        object request = Offered("first");
        string next = Guid.NewGuid().ToString("D"), code;
        receiver.OnWebMessage(State(next, true));
        Assert.Equal("TARGET_CHANGED", Completion(request).Result);
        Assert.Equal("hako.import.cancel", LastSent()["type"]);
        Assert.Equal(binding, LastSent()["binding"]);
        request = Prepare("second", out code);
        // A ready value that is not a boolean counts as malformed: it completes the prepared
        // request and closes the target until a valid state arrives.
        receiver.OnWebMessage(State(next, "yes"));
        Assert.Equal("TARGET_NOT_READY", Completion(request).Result);
        Assert.Null(Prepare("third", out code));
        Assert.Equal("TARGET_NOT_READY", code);
    }

    [Fact]
    public void InvalidateCancelsThePendingRequestAndWithdrawsOnlyAnOfferedOne() {
        receiver.OnWebMessage(State(binding, true));
        string code;
        object prepared = Prepare("prepared", out code);
        receiver.Invalidate("TARGET_CHANGED");
        Assert.Equal("TARGET_CHANGED", Completion(prepared).Result);
        // A request that was only prepared was never posted, so cancelling it sends nothing.
        Assert.Empty(sent);
        receiver.OnWebMessage(State(binding, true));
        object offered = Offered("offered");
        receiver.Invalidate("CANCELLED");
        Assert.Equal("CANCELLED", Completion(offered).Result);
        Assert.Equal("hako.import.cancel", LastSent()["type"]);
        Assert.Equal("offered", LastSent()["requestId"]);
        Assert.Null(Prepare("after", out code));
        Assert.Equal("TARGET_NOT_READY", code);
    }

    [Fact]
    public void RefreshAsksOnlyATrustedPage() {
        receiver.Refresh();
        Assert.Equal("hako.import.refresh", LastSent()["type"]);
        trusted = false;
        receiver.Refresh();
        Assert.Single(sent);
    }
}
