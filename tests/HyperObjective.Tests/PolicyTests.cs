/*
 * Covers the pure policy checks: which URLs NativePolicy trusts or sends out of the app, how
 * HakoImportPolicy parses, frames and validates pipe messages, and what HakoPeer accepts as the
 * Hako app. Only the last test touches the OS. It opens a real named pipe whose client is this
 * unpackaged test process.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using Xunit;

public class NativePolicyTests {
    [Theory]
    [InlineData("https://app.vendor.example/pro", true)]
    [InlineData("https://MIRROR.vendor.example/a", true)]
    [InlineData("http://app.vendor.example/pro", false)]
    [InlineData("https://app.vendor.example.evil.test/pro", false)]
    [InlineData("https://app.vendor.example:444/pro", false)]
    [InlineData("https://user@app.vendor.example/pro", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("not a url", false)]
    public void TrustsOnlyTheTwoHostsOverHttpsOnTheDefaultPort(string url, bool trusted) {
        // As the cases show, the host match ignores case, but only https on the default port with
        // no user info passes. A host that merely starts with a trusted name fails.
        Assert.Equal(trusted, NativePolicy.IsTrusted(url));
    }

    [Fact]
    public void LoginDownloadsAndTheOtherEditionLeaveTheAppButHomeStays() {
        Assert.True(NativePolicy.IsLogin("https://app.vendor.example/native-login?token=1"));
        // The login path must be exactly /native-login on a trusted host. A query is allowed, but
        // a trailing slash is not.
        Assert.False(NativePolicy.IsLogin("https://app.vendor.example/native-login/"));
        Assert.False(NativePolicy.IsLogin("https://evil.test/native-login"));
        Assert.True(NativePolicy.IsDownload("https://mirror.vendor.example/downloads/Setup.exe"));
        // A download needs a file under /downloads/, and the bare folder is not one. The bare root
        // of the app host counts as the other edition.
        Assert.False(NativePolicy.IsDownload("https://app.vendor.example/downloads"));
        Assert.True(NativePolicy.IsOtherEdition("https://app.vendor.example/"));
        Assert.True(NativePolicy.IsTrusted(NativePolicy.Home));
        Assert.False(NativePolicy.IsLogin(NativePolicy.Home) || NativePolicy.IsDownload(NativePolicy.Home) || NativePolicy.IsOtherEdition(NativePolicy.Home));
    }

    [Fact]
    public void SelfTestPoliciesPass() {
        NativePolicy.SelfTest();
        HakoImportPolicy.SelfTest();
    }
}

public class HakoImportPolicyTests {
    [Fact]
    public void ParseGivesObjectsOnlyAndThrowsOnMalformedOrOversizedJson() {
        Assert.Equal(1, HakoImportPolicy.Parse("{\"version\":1}")["version"]);
        // Valid JSON that is not an object yields null rather than throwing. Only broken syntax
        // and text past the size limit throw.
        Assert.Null(HakoImportPolicy.Parse("[1]"));
        Assert.Null(HakoImportPolicy.Parse("\"text\""));
        Assert.Throws<ArgumentException>(() => HakoImportPolicy.Parse("{\"a\":}"));
        Assert.Throws<ArgumentException>(() => HakoImportPolicy.Parse("{\"a\":\"" + new string('x', 65536) + "\"}"));
    }

    [Fact]
    public void FrameIsALittleEndianLengthBeforeStrictUtf8Json() {
        string text = new string('가', 100);
        byte[] frame = HakoImportPolicy.Frame(new Dictionary<string, object> { { "text", text } });
        int length = frame.Length - 4;
        // Each '가' takes 3 UTF-8 bytes, so the 300 bytes of text plus the 11 bytes of {"text":""}
        // give 311. That is 0x137, stored as 37 01 00 00 in little-endian order.
        Assert.Equal(311, length);
        Assert.Equal(new byte[] { 0x37, 0x01, 0, 0 }, frame.Take(4).ToArray());
        Assert.Equal((byte)'{', frame[4]);
        Assert.Equal(text, HakoImportPolicy.Parse(HakoImportPolicy.Utf8.GetString(frame, 4, length))["text"]);
        // 0xC3 needs a continuation byte and 0x28 is not one, so Utf8 throws instead of inserting
        // a replacement character.
        Assert.Throws<DecoderFallbackException>(() => HakoImportPolicy.Utf8.GetString(new byte[] { 0xC3, 0x28 }));
    }

    [Fact]
    public void FieldsFollowTheProtocolRules() {
        var message = new Dictionary<string, object> { { "version", 1 }, { "op", "prepare" } };
        // Keys holds only when the message has exactly the named keys, no more and no fewer.
        Assert.True(HakoImportPolicy.Keys(message, "op", "version"));
        Assert.False(HakoImportPolicy.Keys(message, "op"));
        Assert.False(HakoImportPolicy.Keys(message, "op", "version", "requestId"));
        Assert.True(HakoImportPolicy.Version(message));
        // The version must be the number 1, not the string "1". Text gives null for a non-string
        // value and for a null message.
        Assert.False(HakoImportPolicy.Version(new Dictionary<string, object> { { "version", "1" } }));
        Assert.Null(HakoImportPolicy.Text(message, "version"));
        Assert.Null(HakoImportPolicy.Text(null, "op"));
        Assert.True(HakoImportPolicy.Id("request_1-A") && HakoImportPolicy.Id(new string('a', 64)));
        // Ids run from 1 to 64 characters. A dot, a space or a non-ASCII letter fails them.
        Assert.False(HakoImportPolicy.Id(new string('a', 65)) || HakoImportPolicy.Id("") || HakoImportPolicy.Id(null) || HakoImportPolicy.Id("a.b") || HakoImportPolicy.Id("é"));
        Assert.True(HakoImportPolicy.Binding(Guid.NewGuid().ToString("D")) && HakoImportPolicy.Binding(new string('b', 128)));
        Assert.False(HakoImportPolicy.Binding(new string('b', 129)));
        Assert.True(HakoImportPolicy.ResultCode("APPLY_UNCONFIRMED"));
        // Result codes are case-sensitive, and TARGET_BUSY is not one of them.
        Assert.False(HakoImportPolicy.ResultCode("TARGET_BUSY") || HakoImportPolicy.ResultCode("applied"));
    }

    [Fact]
    public void PrepareAndOfferAcceptOnlyTheirExactShape() {
        Assert.True(HakoImportPolicy.Prepare(HakoImportPolicy.Parse("{\"version\":1,\"op\":\"prepare\",\"requestId\":\"r1\"}")));
        Assert.False(HakoImportPolicy.Prepare(HakoImportPolicy.Parse("{\"version\":1,\"op\":\"offer\",\"requestId\":\"r1\"}")));
        Assert.False(HakoImportPolicy.Prepare(HakoImportPolicy.Parse("{\"version\":1,\"op\":\"prepare\",\"requestId\":\"r 1\"}")));
        Assert.False(HakoImportPolicy.Prepare(HakoImportPolicy.Parse("{\"version\":1,\"op\":\"prepare\",\"requestId\":\"r1\",\"text\":\"x\"}")));
        Assert.False(HakoImportPolicy.Prepare(null));
        string offer = "{\"version\":1,\"op\":\"offer\",\"requestId\":\"r1\",\"binding\":\"b1\",\"text\":\"TEXT\"}";
        // An offer needs non-empty text, op "offer", and both the expected request id and the
        // expected binding.
        Assert.True(HakoImportPolicy.Offer(HakoImportPolicy.Parse(offer.Replace("TEXT", "가상 문장")), "r1", "b1"));
        Assert.False(HakoImportPolicy.Offer(HakoImportPolicy.Parse(offer.Replace("TEXT", "")), "r1", "b1"));
        Assert.False(HakoImportPolicy.Offer(HakoImportPolicy.Parse(offer), "r2", "b1"));
        Assert.False(HakoImportPolicy.Offer(HakoImportPolicy.Parse(offer), "r1", "b2"));
        Assert.False(HakoImportPolicy.Offer(HakoImportPolicy.Parse(offer.Replace("\"offer\"", "\"prepare\"")), "r1", "b1"));
    }
}

public class HakoPeerTests {
    [Fact]
    public void OnlyTheHakoPackageExecutableIsTheExpectedIdentity() {
        // The install location's trailing '\' is trimmed and case is ignored, so this mixed-case
        // image path still matches.
        Assert.True(HakoPeer.ExpectedIdentity("Hako_4sdaedqydyjdm", "C:\\Apps\\Hako\\", "c:\\apps\\hako\\Hako\\HAKO.EXE"));
        Assert.False(HakoPeer.ExpectedIdentity("Hako_evil", "C:\\Apps\\Hako", "C:\\Apps\\Hako\\Hako\\Hako.exe"));
        // This ".." path resolves to the right file, yet it fails because the paths are compared
        // as plain strings.
        Assert.False(HakoPeer.ExpectedIdentity("Hako_4sdaedqydyjdm", "C:\\Apps\\Hako", "C:\\Apps\\Hako\\Hako\\..\\Hako.exe"));
        Assert.False(HakoPeer.ExpectedIdentity("Hako_4sdaedqydyjdm", "C:\\Apps\\Hako", "C:\\Other\\Hako.exe"));
        Assert.False(HakoPeer.ExpectedIdentity("Hako_4sdaedqydyjdm", null, "\\Hako\\Hako.exe"));
    }

    [Fact]
    public void AnUnpackagedPipeClientIsNotAuthenticated() {
        string name = "hako-peer-test-" + Guid.NewGuid().ToString("N");
        using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut)) {
            var connected = server.WaitForConnectionAsync();
            client.Connect(2000);
            Assert.True(connected.Wait(2000));
            // The client is this test process, which has no package, so GetPackageFamilyName fails
            // and Authenticate returns null.
            Assert.Null(HakoPeer.Authenticate(server.SafePipeHandle));
        }
    }
}
