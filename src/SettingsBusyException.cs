/*
 * Reports that another QuaraTra held the settings file past the wait. Being an IOException, it is
 * also caught by handlers for IOException.
 */
namespace QuaraTra;

/// <summary>The settings file is held by another QuaraTra and could not be edited within the
/// wait.</summary>
public sealed class SettingsBusyException : IOException {
    public SettingsBusyException()
        : base("Another QuaraTra is saving the settings: try again in a moment.") {
    }
}
