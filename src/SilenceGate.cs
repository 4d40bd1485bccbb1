/*
 * Counts consecutive silent 20 ms blocks under a lock and stops passing them once the run reaches
 * the limit, while any block with sound resets the run and passes.
 */
namespace QuaraTra;

/// <summary>Stops sending sound once it has been silent for a while. Each block is 20 ms; any block with sound in it starts the count again.</summary>
internal sealed class SilenceGate
{
    /// <summary>Ten silent blocks of 20 ms, that is 200 ms of silence, before nothing more is passed.</summary>
    private const int SilentBlocksToStop = 10;

    private const float Quietest = 1e-4f;

    private readonly object _lock = new();
    private int _silentRun;

    /// <summary>Whether the block should be sent. False once enough silent blocks have come in a row.</summary>
    public bool Pass(ReadOnlySpan<float> block20ms)
    {
        var silence = true;
        // A sample counts as sound only when its magnitude exceeds Quietest; an empty block counts
        // as silence.
        foreach (var sample in block20ms)
            if (MathF.Abs(sample) > Quietest) { silence = false; break; }
        lock (_lock)
        {
            if (!silence)
            {
                _silentRun = 0;
                return true;
            }
            // The run stops at the limit so it cannot overflow; silent blocks 1 to 9 still pass
            // and the tenth is the first held back.
            if (_silentRun < SilentBlocksToStop) _silentRun++;
            return _silentRun < SilentBlocksToStop;
        }
    }
}
