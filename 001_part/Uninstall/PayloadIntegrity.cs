// The uninstaller embeds no payload, so ReadPayload stops before any hash is compared.
internal static class PayloadIntegrity
{
    internal const string Sha256 = "";
}
