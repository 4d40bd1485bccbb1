/*
 * Turns command-line words into changes on a Settings object and saves it, returning an exit code
 * and message instead of throwing. TakeCentre strips an optional leading --centre X,Y pair, of the
 * kind CentreOption builds from a rectangle, so a caller can put a screen position ahead of the
 * setting words. Apply checks every word first and queues each change as a closure. Only when all
 * words have passed does it call ReloadIfChanged, run the queued changes in order and call Save.
 */
using System.Drawing;

namespace QuaraTra;

/// <summary>
/// The host settings command: changes this machine's saved settings - its name, who may connect, the password, the computers it remembers.
/// </summary>
internal static class HostSettingsCommand
{
  public const string Usage = "Usage: QuaraTra.exe --host-settings name <text> | incoming on|off | ask on|off | files on|off | sound on|off | set-password | clear-password | forget <id> …";

  /// <summary>
  /// What the command did: its exit code, a message, and whether there is more to see in the log.
  /// </summary>
  /// <param name="ExitCode">0 if it worked.</param>
  /// <param name="Message">What to say to the user, or null.</param>
  /// <param name="SeeLog">True if the message only points at the log.</param>
  public sealed record Result(int ExitCode, string? Message, bool SeeLog = false);

  /// <summary>
  /// Takes a <c>--centre X,Y</c> off the front of the arguments. Without it the arguments are returned as they were.
  /// </summary>
  public static IReadOnlyList<string> TakeCentre(IReadOnlyList<string> args, out Point? centre)
  {
    // A --centre whose value is not two integers still uses up both arguments and leaves centre
    // null; the arguments --centre 100,200 name Den give centre (100,200) and the list name Den.
    centre = null;
    if (args.Count < 2 || args[0] != "--centre")
      return args;
    var p = args[1].Split(',');
    if (p.Length == 2 && int.TryParse(p[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var x) &&
        int.TryParse(p[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var y))
      centre = new Point(x, y);
    return args.Skip(2).ToArray();
  }

  /// <summary>
  /// The <c>--centre X,Y</c> option naming the middle of <paramref name="bounds"/>.
  /// </summary>
  public static string[] CentreOption(Rectangle bounds) =>
    ["--centre", string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bounds.X + bounds.Width / 2},{bounds.Y + bounds.Height / 2}")];

  /// <summary>
  /// Applies the host settings given in <paramref name="args"/> to <paramref name="machine"/> and saves them: its name as seen on other computers, whether others may connect,
  /// whether they need to be accepted, whether they can send files or sound, the password, and the computers it remembers.
  /// </summary>
  /// <param name="machine">The settings to change.</param>
  /// <param name="args">The settings to write, each of {name|incoming|ask|files|sound|set-password|clear-password|forget} followed by its argument where it takes one.</param>
  /// <param name="askNewPassword">Asks for the password to set, returning null when none was given.</param>
  /// <param name="serviceInstalled">Whether the lock-screen service is installed; while it is, the password cannot be cleared.</param>
  public static Result Apply(Settings machine, IReadOnlyList<string> args, Func<string?> askNewPassword, bool serviceInstalled)
  {
    // Exit code 2 marks bad usage, 1 a refusal or a failed save, and 3 a password prompt that
    // returned nothing.
    if (args.Count == 0)
      return new Result(2, Usage);

    // Changes are queued rather than made at once, so a bad word later in the list returns before
    // anything is touched or saved.
    var changes = new List<Action>();
    for (var i = 0; i < args.Count; i++)
    {
      // Value advances the shared loop counter when it reads, so the argument it returns is not
      // read again as a setting word; at the end of the list it returns null and leaves i alone,
      // and the cases below turn that into a usage error.
      string? Value() => i + 1 < args.Count ? args[++i] : null;

      var setting = args[i];
      switch (setting)
      {
        case "name":
          var name = Value()?.Trim();
          if (string.IsNullOrEmpty(name))
            return new Result(2, "name needs the new name.");
          // A longer name is cut to its first 64 characters rather than refused.
          if (name.Length > 64)
            name = name.Substring(0, 64);
          changes.Add(() => machine.DisplayName = name);
          break;
        case "incoming":
        case "ask":
        case "files":
        case "sound":
          var value = Value();
          if (value is not ("on" or "off"))
            return new Result(2, $"{setting} needs on or off.");
          var on = value == "on";
          changes.Add(setting switch
          {
            "incoming" => () => machine.AllowIncoming = on,
            "ask" => () => machine.AskPermission = on,
            "files" => () => machine.AllowFileTransfer = on,
            _ => () => machine.AllowSound = on,
          });
          break;
        case "set-password":
          // The prompt runs while the words are still being checked, so a bad word after
          // set-password discards what was entered.
          var password = askNewPassword();
          if (password is null)
            return new Result(3, null);
          changes.Add(() => machine.SetPassword(password));
          break;
        case "clear-password":
          if (serviceInstalled)
            return new Result(1, "Remove the lock-screen access first.");
          changes.Add(() => machine.SetPassword(null));
          break;
        case "forget":
          var id = Value();
          // A forget at the end of the list passes null here, and IsValidDeviceId decides whether
          // that is refused.
          if (!Settings.IsValidDeviceId(id))
            return new Result(2, "forget needs the id of a remembered computer.");
          changes.Add(() => machine.RemoveTrusted(id!));
          break;
        default:
          return new Result(2, "Unknown host setting: " + args[i] + "\n" + Usage);
      }
    }

    // ReloadIfChanged runs before the queued changes, so they are applied on top of whatever it
    // leaves in the object, and Save writes the result.
    machine.ReloadIfChanged();
    foreach (var change in changes)
      change();
    return machine.Save() ? new Result(0, null) : new Result(1, "The host settings could not be saved.", SeeLog: true);
  }
}
