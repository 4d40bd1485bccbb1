/*
 * Runs the settings command on a settings file in a fresh temp folder and reloads it to see what
 * was saved, then expects an unknown word to give exit code 2.
 */
using Xunit;

namespace QuaraTra.Tests;

public class HostSettingsCommandTests
{
    [Fact]
    public void SavesNameIncomingAndPasswordAndRefusesAnUnknownWord()
    {
        string file = Path.Combine(Path.GetTempPath(), "qt-" + Guid.NewGuid().ToString("N"), "settings.json");
        var settings = Settings.Load(file);
        var done = HostSettingsCommand.Apply(settings, ["name", "Den", "incoming", "off", "set-password"], () => "pw", false);
        Assert.Equal(0, done.ExitCode);
        var again = Settings.Load(file);
        Assert.Equal(("Den", false, true), (again.DisplayName, again.AllowIncoming, again.HasPassword));
        Assert.Equal(2, HostSettingsCommand.Apply(again, ["bogus"], () => null, false).ExitCode);
    }
}
