/*
 * Ask, Stop, Tick and Attach record what changed and then call Review, which lets one thread at a
 * time run Evaluate until nothing is marked dirty. Evaluate works out the viewer's answer (Ready,
 * Unavailable or TurnedOff) from the sound setting and the shared hub's state. Unless the answer
 * is Ready, it withdraws the channel and ticket. It sends the answer when it differs from the last
 * one told or the viewer has asked again. A Ready answer carries a freshly issued ticket; Attach
 * later takes the viewer's sound connection and registers its channel with the shared hub. Tick
 * feeds the slow-link watch, and when the watch reports struggling, the next evaluation may turn
 * sound off as too slow.
 */
using System.Net.Sockets;
using System.Threading;

namespace QuaraTra.Host;

// Keeps one viewer's sound working: the ask, the answer, the telling, the capture channel, the reply
// ticket, and the check on whether their connection can carry both picture and sound. Its state is
// touched from several threads, so every evaluation runs through Review, one pass at a time.
internal sealed class SessionSound
{
    /// <summary>
    /// -1 matches no answer code, so the first evaluation that gets as far as comparing always
    /// tells.
    /// </summary>
    private const int None = -1;                // nobody has been told this since the session began

    private readonly HostServer _server;
    private readonly HostSession _owner;       // identifies this session's ticket
    private readonly Settings _settings;
    private readonly Func<Link?> _link;        // the current lifetime's link, null while it is down
    private readonly Func<bool> _live;         // whether this session is the one serving the viewer
    private readonly Func<int> _bitrate;
    private readonly Func<string> _name;

    // Barriered: a settling pass to store is no guarantee it is seen. A viewer that asked while this
    // was false would otherwise be left waiting for an answer that never comes.
    private volatile bool _wants;
    private HostSoundChannel? _channel;
    /// <summary>
    /// Review's pump: _pumping admits one evaluating thread, and _dirty marks that something
    /// changed since the last Evaluate.
    /// </summary>
    private int _pumping, _dirty;
    private readonly SlowLinkWatch _watch = new();
    private int _asked;                        // the viewer has asked since the last telling, whatever it was
    private int _told = None;
    /// <summary>
    /// Set by Tick when the watch reports struggling; consumed by the next Evaluate.
    /// </summary>
    private int _checkSlow;
    private readonly object _gate = new();
    // Whether the setting has been seen by an evaluation. Volatile because it is written by an
    // evaluation while other threads read it.
    private volatile bool _allowSeen = true;

    public SessionSound(HostServer server, HostSession owner, Settings settings,
        Func<Link?> link, Func<bool> live, Func<int> bitrate, Func<string> name)
    {
        _server = server; _owner = owner; _settings = settings;
        _link = link; _live = live; _bitrate = bitrate; _name = name;
    }

    public bool Wants => _wants;
    public bool HasChannel => Channel() != null;

    private HostSoundChannel? Channel() { lock (_gate) return _channel; }

    public void Ask(long now)
    {
        // A fresh estimate: the one made for laggy video has made its judgement on this connection.
        _watch.Reset(now);
        // Setting _asked makes the next Evaluate tell again even if the answer is unchanged.
        lock (_gate) { _wants = true; Volatile.Write(ref _asked, 1); }
        // Cuts a grown retry wait on the hub short while its capture is down.
        _server.SoundHub.ViewerAsked();
        Review();
    }

    public void Stop()
    {
        HostSoundChannel? withdrawn;
        lock (_gate) { _wants = false; withdrawn = _channel; _channel = null; }
        // Taking the channel down does not take back a ticket the viewer was handed: left standing, it
        // would let the same viewer walk back in with sound still running, and for a guest that is the
        // whole grant of capture.
        _server.SoundTickets.Forget(_owner);
        // Closed outside _gate, since Close calls OnChannelClosed, which takes _gate.
        withdrawn?.Close();
    }

    // These only feed the slow-link watch; they don't go through Review.
    public void Uploading(long nowMs) => _watch.Uploading(nowMs);
    public void FrameAcked(long sentMs, long nowMs) => _watch.FrameAcked(sentMs, nowMs);

    public void Review()
    {
        // Marked before trying to pump: a thread already evaluating sees the mark and runs
        // Evaluate again, so this change is not lost.
        Volatile.Write(ref _dirty, 1);
        // The outer loop checks again after the flag is released, which catches a mark made just
        // as the previous pump was finishing.
        while (Volatile.Read(ref _dirty) != 0 && Interlocked.Exchange(ref _pumping, 1) == 0)
        {
            // An exception ends this round; it is logged, and the loop goes on only if something
            // was marked since.
            try { while (Interlocked.Exchange(ref _dirty, 0) != 0) Evaluate(); }
            catch (Exception e) { Log.Write("Telling a viewer about sound failed: " + e.Message); }
            finally { Volatile.Write(ref _pumping, 0); }
        }
    }

    private void Evaluate()
    {
        // A fresh ask clears what was told, so the same answer is sent again.
        if (Interlocked.Exchange(ref _asked, 0) != 0) _told = None;
        // Consumed even when this evaluation returns early below; Tick sets it again while the
        // watch still reports struggling.
        var checkSlow = Interlocked.Exchange(ref _checkSlow, 0) != 0;
        var allowed = _settings.AllowSound;
        // Recorded before the wants check, so Tick compares against the setting the latest
        // evaluation saw.
        _allowSeen = allowed;
        if (!_wants || !_live()) return;

        // A connection too slow for both changes what the viewer asked for behind their back.
        var now = Environment.TickCount64;
        // Checked only when Tick has flagged it and a channel exists; if TooSlow returns false,
        // the normal answer goes out.
        if (checkSlow && HasChannel && _watch.Struggling(now) && TooSlow()) return;

        // What the viewer is to hear; unless it is ready the channel is withdrawn, and closed once
        // the answer is sent.
        var code = !allowed ? SoundCode.TurnedOff
            : _server.Sound == null || _server.SoundHub.CaptureDown ? SoundCode.Unavailable
            : SoundCode.Ready;
        // Example: sound is allowed but the hub is down, giving Unavailable, so the channel and
        // ticket are withdrawn here. The channel closes in the finally: after Tell, or at once if
        // the answer is unchanged.
        var stale = code != SoundCode.Ready ? Withdraw() : null;

        try
        {
            // If the same answer was already told and the viewer has not asked again, nothing is
            // sent, and a Ready answer keeps its earlier ticket.
            if ((byte)code == _told) return;

            // Only a ready answer carries a reply ticket.
            byte[]? ticket = null;
            if (code == SoundCode.Ready)
            {
                ticket = _server.SoundTickets.Issue(_owner, now);
                // Stop, or the session ceasing to be live, may have happened meanwhile; the new
                // ticket is taken back and nothing is told.
                if (!_wants || !_live()) { _server.SoundTickets.Forget(_owner); return; }
            }
            _told = (byte)code;
            Tell(code, ticket);
        }
        finally { stale?.Close(); }
    }

    private void Tell(SoundCode code, byte[]? ticket, bool turningOff = false)
    {
        // Only the turning-off notice may say the connection is too slow, and it says nothing else.
        if (turningOff != (code == SoundCode.TooSlow)) return;

        // Once the viewer no longer wants sound, only the turning-off notice goes out.
        if (!turningOff && !_wants) return;
        // Nothing is sent while the link is down.
        _link()?.Send(Msg.SoundState, SoundWire.State(code, ticket));
    }

    // The channel goes where the viewer can no longer reach it, even though the session stays: the
    // caller closes it after the answer has gone out, and the viewer's ticket is taken back.
    private HostSoundChannel? Withdraw()
    {
        HostSoundChannel? channel;
        lock (_gate) { channel = _channel; _channel = null; }
        _server.SoundTickets.Forget(_owner);
        return channel;
    }

    // Too slow for both: sound is turned off and the channel withdrawn.
    // True only when it has been resolved: the turning-off notice was actually sent.
    private bool TooSlow()
    {
        HostSoundChannel? channel;
        lock (_gate)
        {
            // A viewer who has just asked again is answered first, and without a channel there is
            // nothing to turn off.
            if (Volatile.Read(ref _asked) != 0 || _channel == null) return false;
            _wants = false; channel = _channel; _channel = null;
        }
        _server.SoundTickets.Forget(_owner);
        // Recorded as told so a later evaluation does not repeat it; with _wants cleared,
        // evaluations stop early until the viewer asks again.
        _told = (int)SoundCode.TooSlow;
        Tell(SoundCode.TooSlow, null, turningOff: true);
        channel.Close();
        Log.Write($"Sound for {_name()} turned off: the connection is too slow for picture and sound");
        return true;
    }

    // From the priority lane: capture itself may send to the viewer while it starts, and that
    // wait stalls the receive loop.
    public bool Attach(Link link, TcpClient tcp)
    {
        // Refused when the viewer no longer wants sound, the session is not live, or sound is off.
        if (!_wants || !_live() || !_settings.AllowSound) return false;
        var chosen = new HostSoundChannel(link, tcp, _bitrate(), _watch.SoundDropped);
        chosen.Closed += OnChannelClosed;
        HostSoundChannel? replaced;
        lock (_gate)
        {
            // Checked again under the lock, since Stop may have run after the first check; the
            // channel was never started, so Abandon ends it without touching the link.
            if (!_wants || !_live()) { chosen.Abandon(); return false; }
            replaced = _channel; _channel = chosen;
        }
        // The hub closes the channel at once if its capture is down.
        _server.SoundHub.Attach(chosen);
        chosen.Start();
        // Picks up a bitrate change made since the channel was built; SetBitrate ignores an
        // unchanged bitrate.
        chosen.SetBitrate(_bitrate());
        // The replaced channel's OnChannelClosed finds it is no longer current and leaves the new
        // one in place.
        replaced?.Close();
        // Starting can take a few seconds, and if the setting was switched off meanwhile that is
        // noticed long after the moment passed. Some setting's change can miss every evaluation, so
        // this watches for it itself rather than trusting the switch to be heard quickly.
        if (!_settings.AllowSound) Review();
        return true;
    }

    private void OnChannelClosed(HostSoundChannel channel)
    {
        // Only the current channel is cleared, so closing a replaced one keeps its successor.
        lock (_gate) { if (_channel == channel) _channel = null; }
    }

    public void BitrateChanged() => Channel()?.SetBitrate(_bitrate());

    public void Tick(long nowMs, long? oldestUnackedMs)
    {
        // Nothing is watched for a viewer who does not want sound.
        if (!_wants) return;
        try
        {
            _watch.Unacknowledged(oldestUnackedMs, nowMs);
            _settings.ReloadIfChanged();
            // A setting that changed since the last evaluation is reported to the server, in case
            // no evaluation noticed it.
            if (_settings.AllowSound != _allowSeen) _server.SoundSettingsChanged();
            // A struggling connection is checked on the next evaluation.
            if (HasChannel && _watch.Struggling(nowMs)) { Volatile.Write(ref _checkSlow, 1); Review(); }
        }
        catch (Exception e) { Log.Write("Looking at a viewer's sound failed: " + e.Message); }
    }
}
