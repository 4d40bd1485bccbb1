/*
 * Writes time-stamped diagnostic lines to one file and, when Echo is on, to the console. Init must
 * run first: it sets the static path that Write reads and leaves it null when the folder is
 * missing or anything throws, which turns file logging off. Write serializes file appends under
 * one lock and sends each one through AsProcess and then Append. AsProcess sets any Windows
 * impersonation aside, and Append rolls the file to .old once it passes about 2 MB and retries
 * sharing violations.
 */
namespace QuaraTra;

/// <summary>
/// Diagnostic logging to a file, one time-stamped line per message, and to the console as well where <see cref="Echo"/> is set. Every failure in here is swallowed: logging must
/// never take the machine down with it.
/// </summary>
internal static class Log
{
  private const long MaxBytes = 2_000_000;
  private const int ShareViolation = unchecked((int)0x80070020);

  private static string? _path;
  private static int _writes;

  /// <summary>The log file, or null when none could be opened.</summary>
  public static string? FilePath => _path;

  /// <summary>True where each line also goes to the console.</summary>
  public static bool Echo { get; set; }

  /// <summary>Opens <paramref name="fileName"/> under <see cref="Settings.Dir"/>: <see cref="FilePath"/>, or null when it could not be opened.</summary>
  public static void Init(string fileName = "quaratra.log") => Init(Settings.Dir, fileName);

  /// <summary>Opens a log file directly under <paramref name="folder"/>, creating the folder, private to the account, unless <paramref name="create"/> is false and it is not
  /// there. A file past the size limit is moved aside to <c>.old</c>.</summary>
  public static void Init(string folder, string fileName, bool create = true)
  {
    try
    {
      if (!create && !Directory.Exists(folder))
      {
        _path = null;
        return;
      }
      // Outside Windows the folder is created readable, writable and searchable by its owner only.
      if (OperatingSystem.IsWindows())
        Directory.CreateDirectory(folder);
      else
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
      _path = Path.Combine(folder, fileName);
      var info = new FileInfo(_path);
      // A rollover here replaces any existing .old file, so at most one older log is kept beside
      // the current one.
      if (info.Exists && info.Length > MaxBytes)
        File.Move(info.FullName, info.FullName + ".old", true);
    }
    catch
    {
      _path = null;
    }
  }

  /// <summary>Appends one time-stamped line; never throws.</summary>
  public static void Write(string message)
  {
    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
    if (Echo)
    {
      try
      {
        Console.Out.WriteLine(line);
      }
      catch
      {
      }
    }

    // The path is read once into a local, so a concurrent Init cannot change the file partway
    // through this write.
    var path = _path;
    if (path is null)
      return;
    // The lock also keeps the write counter in Append consistent across threads.
    lock (Gate)
    {
      try
      {
        AsProcess(() => Append(path, line));
        return;
      }
      catch
      {
        return; // Best-effort logging; never throw.
      }
    }
  }

  // Moves the file aside once it has grown past the limit, then appends the line, retrying a sharing violation a few times.
  private static void Append(string path, string line)
  {
    // Checking every write would stat the file on each line; every 200th is often enough to keep the file close to under the limit.
    if (++_writes % 200 == 0)
    {
      // Between checks the file can grow by up to 199 more lines past the limit.
      var info = new FileInfo(path);
      if (info.Length > MaxBytes)
        File.Move(info.FullName, info.FullName + ".old", true); // Replaces any previous file.
    }

    // A sharing violation is retried up to ten times.
    var tries = 0;
    while (true)
    {
      try
      {
        File.AppendAllText(path, line + Environment.NewLine);
        break;
      }
      catch (IOException e) when (e.HResult == ShareViolation && tries < 10)
      {
        // After ten retries the filter no longer matches, so the eleventh failure, like any other
        // IOException, reaches Write's catch and the line is dropped.
        Thread.Sleep(2);
      }

      tries++;
    }
  }

  // On Windows the write runs as the process itself, with any impersonation set aside; where that cannot be done before the write has begun, it is written as things stand.
  private static void AsProcess(Action write)
  {
    if (!OperatingSystem.IsWindows())
    {
      write();
      return;
    }

    // ran tells a failure to start the impersonation apart from one thrown by the write itself;
    // only the first falls back to a direct write, so a failed line is not appended a second time.
    var ran = false;
    try
    {
      global::System.Security.Principal.WindowsIdentity.RunImpersonated(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle.InvalidHandle, () =>
      {
        ran = true;
        write();
      });
    }
    catch (Exception) when (!ran)
    {
      write();
    }
  }

  private static readonly object Gate = new();
}
