/*
 * The viewer's end of a connection, for the tests: says hello with a fresh key, switches to the
 * session keys and signs in with a password proof, a trust token or neither (approval).
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace QuaraTra.Tests;

sealed class Viewer : IDisposable
{
    public const string Id = "0123456789abcdef0123456789abcdef";

    public Link Link { get; }
    public AuthCode Code { get; private set; }
    public string Message { get; private set; } = "";
    public byte[] Token { get; private set; } = [];
    public byte Flags { get; private set; }

    Viewer(Link link) => Link = link;

    public static Viewer SignIn(int port, string? password = null, byte[]? token = null, bool remember = false)
    {
        var viewer = new Viewer(new Link(new TcpClient("127.0.0.1", port), 20000));
        viewer.Handshake(password, token, remember);
        return viewer;
    }

    /// <summary>Says hello with a fresh key and switches the link to the session keys: the host's flags, its salt and the transcript.</summary>
    internal static (byte Flags, byte[] Salt, byte[] Transcript) Hello(Link link)
    {
        using var keys = new SessionKeys();
        Assert.True(link.Read(out var type, out var buffer, out int length, 8192));
        var hostHello = buffer.AsSpan(0, length).ToArray();
        Link.Return(buffer);
        Assert.Equal(Msg.Hello, type);
        var r = new BinaryReader(new MemoryStream(hostHello), Encoding.UTF8);
        r.ReadUInt16(); r.ReadString(); r.ReadString(); r.ReadBytes(16);
        var flags = r.ReadByte();
        var salt = r.ReadBytes(16);
        var hostPublic = r.ReadBytes(r.ReadUInt16());
        var hello = new MemoryStream();
        using (var w = new BinaryWriter(hello, Encoding.UTF8, true))
        {
            w.Write((ushort)2);
            Blob(w, keys.PublicKey);
        }
        link.Send(Msg.Hello, hello.ToArray());
        var transcript = Auth.Transcript(hostHello, hello.ToArray());
        var (hostSends, viewerSends) = keys.Derive(hostPublic, transcript);
        link.EncryptSends(hostSends);
        link.DecryptReceives(viewerSends);
        return (flags, salt, transcript);
    }

    void Handshake(string? password, byte[]? token, bool remember)
    {
        (Flags, var salt, var transcript) = Hello(Link);
        Link.Send(Msg.AuthRequest, w =>
        {
            w.Write(Id);
            w.Write("Test viewer");
            w.Write("tester");
            Blob(w, password == null ? [] : Auth.Proof(Auth.DeriveKey(password, salt), transcript, Id));
            Blob(w, token == null ? [] : Auth.Proof(token, transcript, Id));
            w.Write(remember);
        });
        var (type, reply) = Next();
        Assert.Equal(Msg.AuthResult, type);
        var r = new BinaryReader(new MemoryStream(reply), Encoding.UTF8);
        Code = (AuthCode)r.ReadByte();
        Message = r.ReadString();
        Token = r.ReadBytes(r.ReadUInt16());
    }

    static void Blob(BinaryWriter w, byte[] data)
    {
        w.Write((ushort)data.Length);
        w.Write(data);
    }

    /// <summary>The next message, or (0, []) once the link has closed.</summary>
    public (Msg, byte[]) Next()
    {
        if (!Link.Read(out var type, out var buffer, out int length, 64 << 20)) return (0, []);
        var data = buffer.AsSpan(0, length).ToArray();
        Link.Return(buffer);
        return (type, data);
    }

    /// <summary>Reads until a message of this type arrives; null if the link closes first.</summary>
    public byte[]? Wait(Msg wanted)
    {
        for (var (type, data) = Next(); type != 0; (type, data) = Next())
            if (type == wanted) return data;
        return null;
    }

    public void Dispose() => Link.Close();
}
