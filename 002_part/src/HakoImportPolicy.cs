/*
 * Checks and frames the JSON messages of a pipe-based import protocol. Parse turns text into a
 * dictionary, and Keys, Version, Text and the token checks combine into Prepare and Offer. These
 * accept a message only when it has exactly the expected keys, version 1, the right op and
 * well-formed ids. Frame writes the UTF-8 JSON after its length as a 4-byte little-endian prefix.
 * SelfTest runs fixed cases through these checks and throws at the first group whose results
 * differ from what it expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// The rules of the Hako import protocol: framing, and the shape of every message the pipe client
/// and the page may send.
/// </summary>
internal static class HakoImportPolicy {
    // Strict: no byte order mark, and invalid bytes throw instead of becoming U+FFFD.
    internal static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// ResultCode matches these ordinally, so case counts: "applied" is rejected.
    /// </summary>
    private static readonly string[] ResultCodes = { "APPLIED", "APPLY_UNCONFIRMED", "CANCELLED", "TARGET_CHANGED", "TARGET_NOT_READY" };

    /// <summary>
    /// A new serializer is built on each call. The 65536 limit applies to both Parse and Frame, and
    /// longer text throws.
    /// </summary>
    private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 65536 }; }

    /// <summary>
    /// A JSON object gives its dictionary and any other JSON value gives null. Malformed or
    /// oversized text throws ArgumentException.
    /// </summary>
    internal static Dictionary<string, object> Parse(string json) { return Serializer().DeserializeObject(json) as Dictionary<string, object>; }

    /// <summary>
    /// The UTF-8 JSON behind its byte length as 4 little-endian bytes, the format Read takes apart.
    /// </summary>
    internal static byte[] Frame(Dictionary<string, object> value) {
        byte[] body = Utf8.GetBytes(Serializer().Serialize(value));
        var frame = new byte[4 + body.Length];
        // Lowest byte first: a body of 300 bytes (0x12C) gives 2C 01 00 00.
        for (int i = 0; i < 4; i++) frame[i] = (byte)(body.Length >> (8 * i));
        Buffer.BlockCopy(body, 0, frame, 4, body.Length);
        return frame;
    }

    internal static string Text(Dictionary<string, object> message, string key) {
        object value;
        return message != null && message.TryGetValue(key, out value) ? value as string : null;
    }
    internal static bool Version(Dictionary<string, object> message) {
        object value;
        // Only a boxed int equal to 1 passes, so the string "1" fails.
        return message != null && message.TryGetValue("version", out value) && value is int && (int)value == 1;
    }
    /// <summary>
    /// The message has exactly these keys and no other.
    /// </summary>
    internal static bool Keys(Dictionary<string, object> message, params string[] names) {
        // An equal count with every name present leaves no room for extra keys.
        return message != null && message.Count == names.Length && names.All(message.ContainsKey);
    }
    private static bool Token(string text, int max) {
        // Only ASCII letters, digits, '_' and '-' are allowed, and the length must be 1 to max. A
        // GUID in "D" form (36 characters) therefore passes Binding, while non-ASCII text such as
        // "요청" fails.
        return text != null && text.Length >= 1 && text.Length <= max && text.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-');
    }
    internal static bool Id(string text) { return Token(text, 64); }
    internal static bool Binding(string text) { return Token(text, 128); }
    internal static bool ResultCode(string code) { return ResultCodes.Contains(code, StringComparer.Ordinal); }

    internal static bool Prepare(Dictionary<string, object> message) {
        return Keys(message, "version", "op", "requestId") && Version(message) && Text(message, "op") == "prepare" && Id(Text(message, "requestId"));
    }
    /// <summary>
    /// requestId and binding must equal the caller's values exactly, so an offer from another
    /// request or binding is refused. The text must be non-empty.
    /// </summary>
    internal static bool Offer(Dictionary<string, object> message, string id, string binding) {
        return Keys(message, "version", "op", "requestId", "binding", "text") && Version(message) && Text(message, "op") == "offer" &&
            Text(message, "requestId") == id && Text(message, "binding") == binding && !string.IsNullOrEmpty(Text(message, "text"));
    }

    internal static void SelfTest() {
        var prepare = Parse("{\"version\":1,\"op\":\"prepare\",\"requestId\":\"request_1\"}");
        if (!Prepare(prepare) || Prepare(Parse("{\"version\":2,\"op\":\"prepare\",\"requestId\":\"request_1\"}")) ||
            Prepare(Parse("{\"version\":1,\"op\":\"prepare\",\"requestId\":\"request_1\",\"extra\":true}")) || Prepare(null)) {
            throw new Exception("Hako prepare policy failed");
        }
        string binding = Guid.NewGuid().ToString("D");
        var offer = new Dictionary<string, object> { { "version", 1 }, { "op", "offer" }, { "requestId", "request_1" }, { "binding", binding }, { "text", "가상 문장" } };
        if (!Offer(offer, "request_1", binding) || Offer(offer, "request_2", binding) || Offer(offer, "request_1", Guid.NewGuid().ToString("D"))) {
            throw new Exception("Hako offer policy failed");
        }
        if (Id("") || Id(new string('a', 65)) || Id("요청") || Id("a b") || !Binding(new string('b', 128)) || Binding(new string('b', 129)) ||
            !ResultCode("APPLIED") || ResultCode("applied") || Parse("[1]") != null) {
            throw new Exception("Hako field policy failed");
        }
        byte[] frame = Frame(offer);
        // Rebuilds the little-endian prefix and compares it with the body size. It then
        // round-trips the body through Parse and Offer.
        if (frame.Length - 4 != (frame[0] | frame[1] << 8 | frame[2] << 16 | frame[3] << 24)
            || !Offer(Parse(Utf8.GetString(frame, 4, frame.Length - 4)), "request_1", binding)) {
            throw new Exception("Hako frame policy failed");
        }
    }
}
