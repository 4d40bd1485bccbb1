/*
 * Declares a sound source that delivers float blocks and reports failure.
 */
namespace QuaraTra.Host;

/// Where captured desktop audio comes from.
public interface ISoundSource
{
    bool Start(Action<float[]> block, Action failed);
    void Stop();
}
