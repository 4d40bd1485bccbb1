/*
 * Converts clipboard payloads between raw layouts and usable values: file lists as packed UTF-16
 * path blocks, URI lists or GNOME's form; text from NUL-terminated buffers; and PNG or DIB images,
 * whose headers are read for dimensions before size checks or wrapping in a BMP file. Each parser
 * returns null instead of throwing on malformed or oversized input.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaraTra;

internal static class ClipboardFormats
{
  /// <summary>
  /// One more than ClipboardHub.MaxLength, so Text can tell text that is exactly at the limit from
  /// text that runs past it.
  /// </summary>
  public const int TextChars = 1000001;

  /// <summary>
  /// Writes a 20-byte header whose first int is the path-data offset and whose int at 16 is the
  /// nonzero flag ParseDropFiles requires. Each path follows with its NUL, then one final NUL; the
  /// terminators are never written because the new array is already zeroed. For ["a","bc"], chars
  /// is 6 and the block is 32 bytes.
  /// </summary>
  public static byte[] DropFiles(IReadOnlyList<string> paths)
  {
    int chars = paths.Sum(p => p.Length + 1) + 1;
    byte[] block = new byte[20 + chars * 2];
    BinaryPrimitives.WriteInt32LittleEndian(block, 20);
    BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(16), 1);
    int o = 20;
    foreach (string p in paths)
    {
      Encoding.Unicode.GetBytes(p.AsSpan(), block.AsSpan(o));
      o += (p.Length + 1) * 2;
    }
    return block;
  }

  /// <summary>
  /// With no NUL in the first 1000001 chars the text exceeds the limit and null is returned, as it
  /// is for empty text or a leading NUL.
  /// </summary>
  public static string? Text(ReadOnlySpan<char> block)
  {
    if (block.Length > TextChars)
      block = block[..TextChars];
    int nul = block.IndexOf('\0');
    if (nul < 0)
    {
      if (block.Length > ClipboardHub.MaxLength)
        return null;
      nul = block.Length;
    }
    return nul == 0 ? null : new string(block[..nul]);
  }

  /// <summary>
  /// Rejects a zero flag at 16 or an offset inside the header or past the end, and drops an odd
  /// trailing byte. It then splits paths at NULs until an empty one or the end; more than maxFiles
  /// paths yields null.
  /// </summary>
  public static string[]? ParseDropFiles(ReadOnlySpan<byte> block, int maxFiles = ClipboardHub.MaxLength)
  {
    if (block.Length < 20)
      return null;
    int off = BinaryPrimitives.ReadInt32LittleEndian(block);
    if (BinaryPrimitives.ReadInt32LittleEndian(block[16..]) == 0
        || off < 20 || off > block.Length)
      return null;
    var chars = MemoryMarshal.Cast<byte, char>(block[off..(off + (block.Length - off) / 2 * 2)]);
    var list = new List<string>();
    for (; chars.Length > 0 && chars[0] != 0;)
    {
      int nul = chars.IndexOf('\0');
      if (nul < 0)
        nul = chars.Length;
      list.Add(new string(chars[..nul]));
      if (list.Count > maxFiles)
        return null;
      chars = nul < chars.Length ? chars[(nul + 1)..] : default;
    }
    return [.. list];
  }

  public static (int Width, int Height)? PngSize(ReadOnlySpan<byte> png)
  {
    ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
    if (png.Length < 24
        || !png[..8].SequenceEqual(signature)
        || !png.Slice(12, 4).SequenceEqual("IHDR"u8))
      return null;
    // Width and height are the big-endian ints of the IHDR chunk, which must come right after the
    // signature.
    int w = BinaryPrimitives.ReadInt32BigEndian(png[16..]);
    int h = BinaryPrimitives.ReadInt32BigEndian(png[20..]);
    return w <= 0 || h <= 0 ? null : (w, h);
  }

  /// <summary>
  /// Multiplies in long so large sides cannot overflow.
  /// </summary>
  public static bool Allowed(int width, int height) =>
    width > 0 && height > 0 && (long)width * height <= ClipboardLimits.MaxPixels;

  public static bool? PictureFits(ReadOnlySpan<byte> block, bool png) =>
    (png ? PngSize(block) : DibSize(block)) is { } size
      ? Allowed(size.Width, size.Height)
        && block.Length <= (png ? ClipboardLimits.MaxBytes : 160004096L)
      : null;

  public static (int Width, int Height)? DibSize(ReadOnlySpan<byte> dib)
  {
    if (dib.Length < 40)
      return null;
    int size = BinaryPrimitives.ReadInt32LittleEndian(dib);
    if (size < 40 || size > dib.Length)
      return null;
    int w = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
    int h = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]);
    // A negative height marks top-down rows, so its magnitude is used; int.MinValue is refused
    // because Math.Abs would throw on it.
    return w <= 0 || h == 0 || h == int.MinValue ? null : (w, Math.Abs(h));
  }

  public static byte[]? BmpFile(ReadOnlySpan<byte> dib)
  {
    if (DibSize(dib) is null)
      return null;
    int size = BinaryPrimitives.ReadInt32LittleEndian(dib);
    int bits = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
    int compression = BinaryPrimitives.ReadInt32LittleEndian(dib[16..]);
    int used = BinaryPrimitives.ReadInt32LittleEndian(dib[32..]);
    int masks = size == 40 && (compression == 3 || compression == 6)
                ? (compression == 6 ? 16 : 12) : 0;
    // Without a used-colour count, 8 bits or fewer imply 2^bits palette entries of 4 bytes each;
    // an 8-bit DIB with a 40-byte header gets offset 14+40+1024=1078.
    int palette = used > 0 ? used : bits <= 8 ? 1 << bits : 0;
    long offset = 14L + size + masks + 4L * palette;
    if (offset > 14L + dib.Length || palette > 256)
      return null;
    byte[] file = new byte[14 + dib.Length];
    file[0] = (byte)'B';
    file[1] = (byte)'M';
    BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(2), file.Length);
    BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(10), (int)offset);
    dib.CopyTo(file.AsSpan(14));
    return file;
  }

  /// <summary>
  /// Height is written positive, so rows go bottom-up: source row y lands at row height-1-y,
  /// copying only width*4 bytes of each stride. The total check keeps row*height within int.
  /// </summary>
  public static byte[] Dib(int width, int height, ReadOnlySpan<byte> bgra, int stride)
  {
    int row = width * 4;
    long total = 40L + (long)row * height;
    if (total > int.MaxValue)
      throw new ArgumentException("Too large");
    byte[] dib = new byte[total];
    BinaryPrimitives.WriteInt32LittleEndian(dib, 40);
    BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(4), width);
    BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(8), height);
    BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(12), 1);
    BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(14), 32);
    BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(20), row * height);
    for (int y = 0; y < height; y++)
      bgra.Slice(y * stride, row).CopyTo(dib.AsSpan(40 + (height - 1 - y) * row));
    return dib;
  }

  /// <summary>
  /// Skips blank lines and lines starting with '#'. Any line that is not an absolute file URI, an
  /// empty result, or more than MaxLength paths returns null.
  /// </summary>
  public static string[]? LocalFiles(byte[] uriList)
  {
    var paths = new List<string>();
    foreach (string line in Encoding.UTF8.GetString(uriList).Split('\n'))
    {
      string t = line.Trim();
      if (t.Length == 0 || t[0] == '#')
        continue;
      if (!Uri.TryCreate(t, UriKind.Absolute, out Uri? u) || !u.IsFile)
        return null;
      paths.Add(u.LocalPath);
      if (paths.Count > ClipboardHub.MaxLength)
        return null;
    }
    return paths.Count > 0 ? [.. paths] : null;
  }

  /// The file list as a CRLF-terminated URI list, and in GNOME's
  /// copied-files form.
  public static (byte[] Uris, byte[] Gnome) FileLists(IReadOnlyList<string> paths)
  {
    // Escapes each path segment separately so the slashes between segments stay literal.
    var uris = paths.Select(p =>
      "file://" + string.Join('/', p.Split('/').Select(Uri.EscapeDataString))).ToList();
    return (Encoding.UTF8.GetBytes(string.Concat(uris.Select(u => u + "\r\n"))),
            Encoding.UTF8.GetBytes("copy\n" + string.Join('\n', uris)));
  }
}

/// What a clipboard holds, as far as sharing it is concerned.
internal abstract record ClipboardContent
{
  public string? Folder { get; init; }
}

internal sealed record ClipboardText(string Text) : ClipboardContent;

internal sealed record ClipboardImage(string PngPath) : ClipboardContent;

/// Content too large to be shared.
internal sealed record ClipboardTooLarge : ClipboardContent;

internal sealed record ClipboardFiles(string[] Paths, string? Text = null) : ClipboardContent;
