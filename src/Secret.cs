/*
 * Sends secrets through whichever ISecretProvider is set in Provider and tells stored values apart
 * by their prefix. Unprotect reads the running provider's prefix, "plain:" and bare Base64.
 * IsCurrent and IsForeign tell whether a value is already in the running form or sits under a
 * prefix that this process does not read.
 */
namespace QuaraTra;

/// <summary>
/// Turns secret bytes into a string for storage in the settings file, and back,
/// through the running provider.
/// </summary>
internal static class Secret {
    public static string Protect(byte[] data) => Provider.Protect(data);

    /// <summary>Reads what Protect wrote. A value under the running provider's prefix is
    /// read by it, one under "plain:" is read as Base64, and one with no prefix at all is
    /// read as bare Base64. A value under any other prefix, and one that isn't valid Base64,
    /// gives null.</summary>
    public static byte[] Unprotect(string value) {
        if (string.IsNullOrEmpty(value)) return null;
        try {
            // Read once, so a Provider set by another thread partway through can't mix two
            // providers in one call.
            var provider = Provider;
            if (value.StartsWith(provider.Prefix, StringComparison.Ordinal))
                return provider.Unprotect(value[provider.Prefix.Length..]);
            if (value.StartsWith("plain:", StringComparison.Ordinal))
                return Convert.FromBase64String(value[6..]);
            // Base64 never holds a colon, so a colon marks some prefix: "x:AAAA" gives null, while
            // "AAAA" is decoded.
            return value.Contains(':') ? null : Convert.FromBase64String(value);
        } catch (FormatException) { return null; }
    }

    /// <summary>Stored under a prefix that is neither the running provider's nor
    /// "plain:".</summary>
    public static bool IsForeign(string value)
        => !string.IsNullOrEmpty(value) && !value.StartsWith(Provider.Prefix, StringComparison.Ordinal)
           && !value.StartsWith("plain:", StringComparison.Ordinal) && value.IndexOf(':') > 0;

    /// <summary>Empty, or stored under the running provider's prefix.</summary>
    public static bool IsCurrent(string value)
        => string.IsNullOrEmpty(value) || value.StartsWith(Provider.Prefix, StringComparison.Ordinal);

    /// <summary>The running provider: plain unless another is set.</summary>
    public static ISecretProvider Provider { get; set; } = new PlainSecretProvider();
}
