/*
 * Writes bytes as "plain:" followed by Base64 and reads the Base64 back. Secret strips the prefix
 * before it calls Unprotect.
 */
namespace QuaraTra;

/// <summary>
/// The fallback provider: bytes in the clear with a prefix, so the file never
/// claims a protection that isn't there.
/// </summary>
internal sealed class PlainSecretProvider : ISecretProvider {
    public string Prefix => "plain:";
    public string Protect(byte[] data) => Prefix + Convert.ToBase64String(data);
    public byte[] Unprotect(string payload) => Convert.FromBase64String(payload);
}
