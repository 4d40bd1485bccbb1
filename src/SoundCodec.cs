/*
 * Wraps one Concentus Opus encoder and one decoder for a stream of fixed 20 ms frames: 960 samples
 * per channel at 48 kHz and two channels, so 1920 interleaved floats per frame. SoundEncoder turns
 * a frame into one packet at the bitrate given when it was built. SoundDecoder turns a packet back
 * into a frame and clears whatever it did not decode. Each class owns its codec and disposes of it
 * once, whichever call to Dispose comes first.
 */
namespace QuaraTra;

/// <summary>
/// The encoder half of the sound stream's codec: Opus through the managed codec (OpusManaged.cs). One 20 ms frame of interleaved stereo at 48 kHz becomes one packet, at a
/// fixed bitrate.
/// </summary>
internal sealed class SoundEncoder : IDisposable
{
  /// <summary>The floats in one frame: 960 samples per channel, interleaved stereo.</summary>
  private const int Samples = 1920;

  private readonly Concentus.IOpusEncoder _encoder;
  private int _disposed;

  /// <summary>A fresh encoder at <paramref name="bitrate"/>.</summary>
  public SoundEncoder(int bitrate)
  {
    _encoder = OpusManaged.Encoder();
    _encoder.Bitrate = bitrate;
    _encoder.UseDTX = false; // No discontinuous transmission: a packet for every frame.
  }

  /// <summary>Encodes one frame into <paramref name="packet"/>. Exactly <see cref="Samples"/> floats must be given, and the packet must hold 1275 bytes. Returns the packet's
  /// length, or a negative value where the encoder refused.</summary>
  public int Encode(ReadOnlySpan<float> interleaved, Span<byte> packet)
  {
    if (interleaved.Length != Samples)
      throw new ArgumentException($"Expected {Samples} samples, got {interleaved.Length}.", nameof(interleaved));
    // 1275 bytes is the largest packet a single Opus frame can produce, so a buffer of that size
    // is never too small.
    if (packet.Length < SoundWire.MaxPacketBytes)
      throw new ArgumentException("The packet buffer must hold 1275 bytes.", nameof(packet));

    // The frame size Concentus takes is per channel, 960, not the 1920 floats.
    return _encoder.Encode(interleaved, SoundWire.FrameSamples, packet, packet.Length);
  }

  /// <summary>Frees the encoder; safe more than once.</summary>
  public void Dispose()
  {
    // Interlocked.Exchange lets only the first call see 0, so a second or concurrent Dispose does
    // nothing.
    if (Interlocked.Exchange(ref _disposed, 1) == 0)
      _encoder?.Dispose();
  }
}

/// <summary>One packet of the sound stream back into interleaved stereo floats - the far end's half of the codec. What a packet does not fill, and a packet that will not decode,
/// is left silent.</summary>
internal sealed class SoundDecoder : IDisposable
{
  /// <summary>The floats in one frame: 960 samples per channel, interleaved stereo.</summary>
  private const int Samples = 1920;

  private readonly Concentus.IOpusDecoder _decoder;
  private int _disposed;

  /// <summary>
  /// A fresh decoder: 48 kHz, two channels (OpusManaged.Decoder).
  /// </summary>
  public SoundDecoder() => _decoder = OpusManaged.Decoder();

  /// <summary>Decodes one packet into <paramref name="interleaved"/>, which must hold at least <see cref="Samples"/> floats. A bad packet decodes to silence, without
  /// throwing.</summary>
  public void Decode(ReadOnlySpan<byte> packet, Span<float> interleaved)
  {
    if (interleaved.Length < Samples)
      throw new ArgumentException($"The output must hold {Samples} samples.", nameof(interleaved));

    // Only the first 1920 floats are written or cleared; any beyond that in a larger buffer keep
    // their values.
    var output = interleaved[..Samples];
    int samples;
    try
    {
      samples = _decoder.Decode(packet, output, SoundWire.FrameSamples, false);
    }
    catch (Exception) // A packet that will not decode gives nothing.
    {
      samples = 0;
    }

    // A count outside the frame is taken as nothing decoded; whatever the packet did not fill is cleared.
    if (samples < 0 || samples > SoundWire.FrameSamples)
      samples = 0;

    // The decoder counts samples per channel, so twice that many floats were filled: 480 decoded
    // clears floats 960 to 1919, and 0 clears the whole frame.
    output[(samples * 2)..].Clear();
  }

  /// <summary>Frees the decoder; safe more than once.</summary>
  public void Dispose()
  {
    if (Interlocked.Exchange(ref _disposed, 1) == 0)
      _decoder?.Dispose();
  }
}
