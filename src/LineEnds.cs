/*
 * Both conversions return the input instance itself when there is nothing to convert.
 */
namespace QuaraTra;

/// Converts between LF and CRLF line endings.
internal static class LineEnds
{
  public static string ToLf(string text) =>
    text.Contains("\r\n", StringComparison.Ordinal)
      ? text.Replace("\r\n", "\n", StringComparison.Ordinal)
      : text;

  /// <summary>
  /// Counts bare LFs first to size the builder; "a\nb\r\nc" has one, giving "a\r\nb\r\nc".
  /// </summary>
  public static string ToCrLf(string text)
  {
    int added = 0;
    for (int i = 0; i < text.Length; i++)
      if (text[i] is '\n' && (i == 0 || text[i - 1] != '\r'))
        added++;
    if (added == 0)
      return text;
    var result = new System.Text.StringBuilder(text.Length + added);
    for (int i = 0; i < text.Length; i++)
    {
      if (text[i] is '\n' && (i == 0 || text[i - 1] != '\r'))
        result.Append('\r');
      result.Append(text[i]);
    }
    return result.ToString();
  }
}
