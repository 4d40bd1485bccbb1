/*
 * Proves that a client knows a shared password by answering a per-connection challenge. The answer
 * is an HMAC over a hash of the challenge and hello bytes, keyed with a PBKDF2 key. ECDSA identity
 * signatures and fingerprints let peers check who they are talking to. SessionKeys runs a P-256
 * ECDH exchange and expands the shared secret with HKDF into one key per direction, salted with
 * the same transcript the proof uses. CleanStart builds the cmd.exe line that relaunches the
 * program with runtime profiler, hook and host variables cleared.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace QuaraTra;

/// <summary>The channel's authentication: a shared password proven with
/// PBKDF2 + HMAC over a per-connection challenge, so nothing secret
/// crosses the wire.</summary>
internal static class Auth
{
    /// <summary>PBKDF2-SHA256, 120k iterations, 32-byte key.</summary>
    public static byte[] DeriveKey(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 120_000, HashAlgorithmName.SHA256, 32);

    /// <summary>Proof = HMAC(key, transcript || client id). The transcript
    /// binds the proof to this connection's attempt; the client id names
    /// the side.</summary>
    public static byte[] Proof(byte[] key, byte[] transcript, string clientId)
    {
        // The HMAC input is the transcript bytes followed by the UTF-8 client id, with no
        // separator between them.
        var data = new byte[transcript.Length + Encoding.UTF8.GetByteCount(clientId)];
        transcript.CopyTo(data, 0);
        Encoding.UTF8.GetBytes(clientId, data.AsSpan(transcript.Length));
        return HMACSHA256.HashData(key, data);
    }

    /// <summary>
    /// A null key or a proof that is not 32 bytes, the HMAC-SHA256 length, fails without computing
    /// anything; otherwise the comparison runs in fixed time.
    /// </summary>
    public static bool Verify(byte[]? key, byte[] transcript, string clientId, byte[] proof)
        => key is not null && proof.Length is 32 && CryptographicOperations.FixedTimeEquals(Proof(key, transcript, clientId), proof);

    /// <summary>SHA-256 over the challenge and hello bytes exactly as sent,
    /// so both sides agree without re-encoding.</summary>
    public static byte[] Transcript(ReadOnlySpan<byte> challenge, ReadOnlySpan<byte> hello)
    {
        // Challenge goes in first, then hello; both sides must hash in this order or their
        // transcripts, and so their proofs and session keys, differ.
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h.AppendData(challenge);
        h.AppendData(hello);
        return h.GetHashAndReset();
    }

    /// <summary>ECDSA signature over the data with SHA-256.</summary>
    public static byte[] Sign(ECDsa identity, ReadOnlySpan<byte> data)
        => identity.SignData(data, HashAlgorithmName.SHA256);

    /// <summary>
    /// Verifies an ECDSA SHA-256 signature against a SubjectPublicKeyInfo public key; malformed
    /// keys or unsupported formats return false instead of throwing.
    /// </summary>
    public static bool VerifySignature(byte[] identityPublic, ReadOnlySpan<byte> data, byte[] signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(identityPublic, out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (IsBadKey(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// The exception types treated as "the key bytes were unusable"; any other exception propagates
    /// to the caller.
    /// </summary>
    internal static bool IsBadKey(Exception ex) => ex is CryptographicException or PlatformNotSupportedException or ArgumentException;

    /// <summary>Ten bytes (80 bits) of SHA-256: what two people compare
    /// out of band to be sure who answers.</summary>
    public static string Fingerprint(byte[] identityPublic)
    {
        var d = SHA256.HashData(identityPublic);
        // Formats the first ten hash bytes as five dash-separated groups of four uppercase hex
        // digits.
        return $"{d[0]:X2}{d[1]:X2}-{d[2]:X2}{d[3]:X2}-{d[4]:X2}{d[5]:X2}-{d[6]:X2}{d[7]:X2}-{d[8]:X2}{d[9]:X2}";
    }
}

/// <summary>One connection's ECDH secret over P-256, from both sides' halves of the
/// handshake. The channel keys die with the session.</summary>
internal sealed class SessionKeys : IDisposable
{
    public byte[] PublicKey { get; } // SubjectPublicKeyInfo: what crosses the wire
    /// <summary>
    /// A fresh key pair per instance, so each connection gets its own ephemeral secret.
    /// </summary>
    private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public SessionKeys() { PublicKey = _ecdh.PublicKey.ExportSubjectPublicKeyInfo(); }

    /// <summary>Two directional 32-byte keys from the raw secret via
    /// HKDF-SHA256, salted with the transcript.</summary>
    public (byte[] server, byte[] client) Derive(byte[] peerPublicKey, byte[] transcript)
    {
        // Import failures of the other listed types are rethrown as CryptographicException, so
        // callers handle one exception type for a bad peer key.
        using var peer = ECDiffieHellman.Create();
        try
        {
            peer.ImportSubjectPublicKeyInfo(peerPublicKey, out _);
        }
        catch (Exception ex) when (Auth.IsBadKey(ex) && ex is not CryptographicException)
        {
            throw new CryptographicException("Not a valid key", ex);
        }
        // P-256 only.
        if (peer.ExportParameters(false).Curve.Oid?.Value is not "1.2.840.10045.3.1.7") throw new CryptographicException("Not a P-256 key");
        // The raw shared secret is fed straight into HKDF below; both sides get the same value
        // only if each used the other's public key.
        var raw = _ecdh.DeriveRawSecretAgreement(peer.PublicKey);
        // Derives 64 bytes with the transcript as salt and a fixed label as info, so keys from
        // another handshake or another label never match.
        var okm = HKDF.DeriveKey(HashAlgorithmName.SHA256, raw, 64, transcript, "QuaraTra session v2"u8.ToArray());
        // The raw secret is wiped once the keys exist; only the two derived keys leave this
        // method.
        CryptographicOperations.ZeroMemory(raw);
        return (okm[..32], okm[32..]);               // first key the server sends with, second the client's
    }

    public void Dispose() => _ecdh.Dispose();
}

/// <summary>Relaunch through cmd with the runtime's profiler, startup-hook
/// and host variables cleared, passing the marker and the original
/// arguments (quaratra-host --started-clean ARGS...).</summary>
internal static class CleanStart
{
    /// <summary>The argument that marks a relaunched, cleaned process.</summary>
    public const string Marker = "--started-clean";
    /// <summary>
    /// Argument lines longer than this are refused with null.
    /// </summary>
    private const int MaxLength = 8000;
    /// <summary>
    /// Present variables starting with any of these prefixes, compared case-insensitively, are
    /// cleared in addition to the fixed list.
    /// </summary>
    public static readonly string[] Prefixes = ["CORECLR_", "COR_", "DOTNET_", "COMPLUS_", "COREHOST_"];
    public static readonly string[] Always =
    [
        "CORECLR_ENABLE_PROFILING", "CORECLR_PROFILER",
        "CORECLR_PROFILER_PATH", "CORECLR_PROFILER_PATH_32", "CORECLR_PROFILER_PATH_64",
        "CORECLR_PROFILER_PATH_ARM32", "CORECLR_PROFILER_PATH_ARM64",
        "CORECLR_ENABLE_NOTIFICATION_PROFILERS", "CORECLR_NOTIFICATION_PROFILERS",
        "CORECLR_NOTIFICATION_PROFILERS_32", "CORECLR_NOTIFICATION_PROFILERS_64",
        "CORECLR_NOTIFICATION_PROFILERS_ARM32", "CORECLR_NOTIFICATION_PROFILERS_ARM64",
        "COR_ENABLE_PROFILING", "COR_PROFILER", "COR_PROFILER_PATH",
        "COR_PROFILER_PATH_32", "COR_PROFILER_PATH_64",
        "DOTNET_STARTUP_HOOKS", "DOTNET_ROOT", "DOTNET_ROOT(x86)",
        "DOTNET_ROOT_X64", "DOTNET_ROOT_X86", "DOTNET_ROOT_ARM64",
        "DOTNET_ADDITIONAL_DEPS", "DOTNET_SHARED_STORE", "DOTNET_BUNDLE_EXTRACT_BASE_DIR",
        "DOTNET_HOST_TRACE", "DOTNET_HOST_TRACEFILE", "COREHOST_TRACE", "COREHOST_TRACEFILE",
        "DOTNET_DbgEnableMiniDump", "DOTNET_DbgMiniDumpName",
        "COMPlus_DbgEnableMiniDump", "COMPlus_DbgMiniDumpName",
    ];

    /// <summary>Always-list plus every present name that starts with a
    /// watched prefix (case-insensitive, and a name with '=' is skipped),
    /// deduplicated.</summary>
    public static IReadOnlyList<string> NamesToClear(IEnumerable<string> present)
    {
        // Names that cmd could not carry safely are skipped.
        var names = new List<string>(Always);
        // Seeding the set with the fixed list keeps a present name such as "dotnet_root" from
        // being added twice, since matching ignores case.
        var seen = new HashSet<string>(Always, StringComparer.OrdinalIgnoreCase);
        // For example "DOTNET_gcServer" is added and "PATH" is ignored; names with quotes, percent
        // signs, control characters or '=' are dropped.
        foreach (var name in present)
            if (Prefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) && Safe(name) && !name.Contains('=') && seen.Add(name))
                names.Add(name);
        return names;
    }

    /// <summary>cmd.exe's argument line for the relaunch, null when the
    /// parts carry shapes this line cannot carry. cmd understands no escaped
    /// double quote inside a quoted string, so a quote would end the quoted
    /// region and expose the rest to cmd's parsing; percent signs are refused
    /// since cmd expands %var% before the arguments are split. A line longer
    /// than cmd accepts is refused too.</summary>
    public static string? Arguments(string exe, IReadOnlyList<string> args, IReadOnlyList<string> clear)
    {
        if (!Safe(exe) || args.Any(a => !Safe(a)) || clear.Any(n => n.Length is 0 || n.Contains('=') || !Safe(n))) return null;
        // /d skips AutoRun commands, /v:off stops ! expansion, /e:on enables extensions for "set",
        // and /s with /c makes cmd strip only the outermost quotes around the command that
        // follows.
        var line = new System.Text.StringBuilder("/d /v:off /e:on /s /c \"");
        // Each 'set "NAME="' with nothing after '=' removes that variable from cmd's environment
        // before the program starts.
        foreach (var n in clear) line.Append("set \"").Append(n).Append("=\" & ");
        // The marker always comes first, so the relaunched process can spot it before the caller's
        // own arguments.
        line.Append(Quote(exe)).Append(' ').Append(Quote(Marker));
        foreach (var a in args) line.Append(' ').Append(Quote(a));
        line.Append('"');
        // The length limit is checked after building, so a long argument list or many cleared
        // names can still make the result null.
        return line.Length > MaxLength ? null : line.ToString();
    }

    /// <summary>cmd cannot round-trip a double quote at all and expands a percent; control characters are refused as well.</summary>
    private static bool Safe(string s) => !s.Any(c => c == '"' || c == '%' || char.IsControl(c));

    /// <summary>One argument quoted for CommandLineToArgvW: trailing
    /// backslashes double so the closing quote stays a quote.</summary>
    private static string Quote(string arg)
    {
        // Counts trailing backslashes: for "C:\dir\" one is added, giving "C:\dir\\", so
        // CommandLineToArgvW reads one backslash and a closing quote.
        var trail = arg.Length - arg.TrimEnd('\\').Length;
        return "\"" + arg + new string('\\', trail) + "\"";
    }
}
