namespace QuaraTra;

/// <summary>
/// The Opus codec through Concentus, kept to its managed implementation.
/// </summary>
internal static class OpusManaged
{
  /// <summary>
  /// Concentus is told not to look for a native libopus, so the managed codec is what runs.
  /// </summary>
  static OpusManaged() => Concentus.OpusCodecFactory.AttemptToUseNativeLibrary = false;

  /// <summary>An encoder at 48 kHz, two channels, for music (OPUS_APPLICATION_AUDIO).</summary>
  public static Concentus.IOpusEncoder Encoder() => Concentus.OpusCodecFactory.CreateEncoder(SoundWire.SampleRate, SoundWire.Channels, Concentus.Enums.OpusApplication.OPUS_APPLICATION_AUDIO);

  /// <summary>A decoder of what an encoder made at the same rate with the same number of channels.</summary>
  public static Concentus.IOpusDecoder Decoder() => Concentus.OpusCodecFactory.CreateDecoder(SoundWire.SampleRate, SoundWire.Channels);
}
