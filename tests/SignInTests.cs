/*
 * Starts real hosts on loopback and signs test viewers in against them. The checks are that a
 * password or an earlier trust token is accepted, a wrong password is refused, and a host with
 * incoming turned off refuses even the right password. Each host gets its own settings file under
 * a fresh temp folder, so tests share no saved state.
 */
using System.Net;
using QuaraTra.Host;
using Xunit;

namespace QuaraTra.Tests;

public class SignInTests
{
    /// <summary>A host with a password and any more setting words on a loopback port; without a platform the screen is never reached.</summary>
    internal static HostServer Host(string password, bool incoming = true, IHostPlatform platform = null, params string[] words)
    {
        var settings = Settings.Load(Path.Combine(Path.GetTempPath(), "qt-" + Guid.NewGuid().ToString("N"), "settings.json"));
        // The words are applied as one command line: incoming first, then any extra words, then
        // set-password, which takes its password from the supplier. A nonzero exit code fails the
        // test before the host starts.
        Assert.Equal(0, HostSettingsCommand.Apply(settings, ["incoming", incoming ? "on" : "off", .. words, "set-password"], () => password, false).ExitCode);
        HostServer.TestListenAddress = IPAddress.Loopback;
        var server = new HostServer(settings, platform!, 0);
        server.Start(true);
        Assert.Null(server.StartError);
        return server;
    }

    [Fact]
    public void PasswordSignsInAndAWrongOneIsRefused()
    {
        using var server = Host("secret");
        using (var wrong = Viewer.SignIn(server.Port, "guess"))
            Assert.Equal((AuthCode.WrongPassword, 3), (wrong.Code, (int)wrong.Flags));
        using var right = Viewer.SignIn(server.Port, "secret", remember: true);
        Assert.Equal(AuthCode.Ok, right.Code);
        Assert.NotEmpty(right.Token);
    }

    [Fact]
    public void TrustTokenSignsInWithoutThePasswordAndIncomingOffRefusesAll()
    {
        using var server = Host("secret");
        byte[] token;
        using (var first = Viewer.SignIn(server.Port, "secret", remember: true)) token = first.Token;
        using (var again = Viewer.SignIn(server.Port, token: token)) Assert.Equal(AuthCode.Ok, again.Code);
        using var off = Host("secret", incoming: false);
        using var refused = Viewer.SignIn(off.Port, "secret");
        Assert.Equal(AuthCode.Disabled, refused.Code);
    }
}
