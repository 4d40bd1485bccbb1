/*
 * Routes clipboard content between a pluggable backend and local listeners, and counts changes in
 * a shared generation number. Content from the other end goes through ApplyRemote, which drops
 * empty or oversized text, bumps the generation and hands the rest to the backend, telling
 * ClipboardFolders whether it was applied. Raise fans content out to each Changed handler and
 * bumps the generation only when origin is null; Touch and SharingOff only advance it.
 */
using System.Buffers.Binary;

namespace QuaraTra;

/// One platform's way of reading and writing the clipboard.
internal interface IClipboardBackend
{
  /// Puts content that arrived from the other end on the clipboard.
  void ApplyRemote(ClipboardContent content, object origin);

  /// Whether the backend itself reports when an applied copy has ended.
  public bool SaysHowCopiesEnd => false;

  /// What of the clipboard's current content can be shared, if anything.
  public Task<ClipboardContent?> Shareable() => Task.FromResult<ClipboardContent?>(null);

  public ClipboardKinds Kinds => ClipboardKinds.None;
}

internal static class ClipboardHub
{
  public static IClipboardBackend? Backend { get; set; }

  public const int MaxLength = 1000000;

  private static Action<ClipboardContent, object?>? _changed;
  private static long _generation;

  private static readonly object Gate = new();

  /// <summary>
  /// Fires ListeningChanged outside the lock when the first handler is added, or when no handlers
  /// remain after a removal. The tuple records whether the list was empty before combining.
  /// </summary>
  public static event Action<ClipboardContent, object?>? Changed
  {
    add
    {
      bool was;
      lock (Gate)
        (was, _changed) = (_changed is null, _changed + value);
      if (was)
        ListeningChanged?.Invoke();
    }
    remove
    {
      bool left;
      lock (Gate)
      {
        _changed -= value;
        left = _changed is null;
      }
      if (left)
        ListeningChanged?.Invoke();
    }
  }

  public static bool HasListeners => Volatile.Read(ref _changed) is not null;

  public static event Action? ListeningChanged;

  public static ClipboardKinds Kinds => Backend?.Kinds ?? ClipboardKinds.None;

  public static long Generation => Interlocked.Read(ref _generation);

  /// <summary>
  /// Markers shorter than four bytes, or whose first little-endian uint is zero, count as local.
  /// </summary>
  public static bool StaysOnThisDevice(ReadOnlySpan<byte> marker)
    => marker.Length < 4 || BinaryPrimitives.ReadUInt32LittleEndian(marker) == 0;

  public static void ApplyRemote(ClipboardContent content, object? origin)
  {
    // Text that is empty or beyond MaxLength is dropped without advancing the generation or
    // reporting to ClipboardFolders.
    if (content is ClipboardText { Text.Length: 0 or > MaxLength })
      return;
    if (content is ClipboardFiles { Paths.Length: 0 })
    {
      ClipboardFolders.Ended(content, false);
      return;
    }
    Interlocked.Increment(ref _generation);
    IClipboardBackend? backend = Backend;
    if (backend is null)
    {
      ClipboardFolders.Ended(content, false);
      return;
    }
    backend.ApplyRemote(content, origin);
    // Unless the backend says it reports when copies end, the copy is treated as ended
    // successfully once it has been applied.
    if (!backend.SaysHowCopiesEnd)
      ClipboardFolders.Ended(content, true);
  }

  public static void ApplyRemote(string text, object? origin)
    => ApplyRemote(new ClipboardText(text), origin);

  public static Task<ClipboardContent?> Shareable()
    => Backend?.Shareable() ?? Task.FromResult<ClipboardContent?>(null);

  public static void Touch()
  {
    Interlocked.Increment(ref _generation);
    Touched?.Invoke();
  }

  public static event Action? Touched;

  public static void SharingOff() => Interlocked.Increment(ref _generation);

  internal static void Raise(ClipboardContent content, object? origin)
  {
    if (origin is null)
      Interlocked.Increment(ref _generation);
    Action<ClipboardContent, object?>? changed = Volatile.Read(ref _changed);
    if (changed is null)
      return;
    // Each handler runs separately, so one that throws is logged and does not stop the rest.
    foreach (Delegate d in changed.GetInvocationList())
      try
      {
        ((Action<ClipboardContent, object?>)d)(content, origin);
      }
      catch (Exception ex)
      {
        Log.Write($"Clipboard listener failed: {ex.Message}");
      }
  }

  internal static void Raise(string text, object? origin)
    => Raise(new ClipboardText(text), origin);
}
