/*
 * Runs clipboard sharing for one connection. Say tells the peer which kinds this side takes, and
 * OnAccepts records what the peer takes. Send routes each local copy: text is always sent, while
 * pictures and files go as file batches only when the peer takes them, falling back to text or a
 * notice. A picture or files copy made before the peer has spoken is remembered in _missed and
 * offered again through MissedCopy and TakeMissed. OnUpdate turns failed outgoing transfers into
 * notices, and OnReceived puts an incoming batch on the clipboard only while it is still current.
 */
using System.Text;

namespace QuaraTra;

/// shares the clipboard over one connection: first what each side takes, then what is in the
/// clipboard when it changes while sending is going. No consent box: that belongs to drop targets
/// waiting for a choice, not to the clipboard changing on its own.
internal sealed class ClipboardShare {
    private readonly Link _link;
    private readonly FileTransfer _files;
    private readonly object _session;
    private readonly Func<bool> _sharing;
    private readonly Func<bool> _filesGo;
    private readonly Action<Action> _fileWork;
    private readonly Action<string> _notice;
    /// <summary>
    /// When null, notices are worded for the side where the copy was made; otherwise they name the
    /// host as where it was copied.
    /// </summary>
    private readonly string _hostName;
    private readonly string _peerName;

    /// -1 until the peer says; iOS, iPadOS and Android only accept text, before and after that
    private int _peer = -1;
    /// -1 = nothing said yet: so what a listener said before is sent too
    private int _said = -1;
    /// <summary>
    /// Purpose of the last batch queued; OnUpdate uses it to word a failure about a picture or
    /// about files.
    /// </summary>
    private int _lastPurpose;

    /// -1 while there is no copy to send once the peer takes it. The clipboard may already
    /// hold one (the peer said nothing because an old build says nothing), so the change
    /// event can't tell.
    private long _missed = -1;

    /// sends that never worked: said once for the whole session, never again
    private int _toldNoFiles;

    /// a copy the peer takes once it says so, taken again over there
    public event Action? MissedCopy;

    public ClipboardShare(Link link, FileTransfer files, object session,
        Func<bool> sharing, Func<bool> filesGo, Action<string> notice,
        string hostName, string peerName, Action<Action>? fileWork = null) {
        _link = link;
        _files = files;
        _session = session;
        _sharing = sharing;
        _filesGo = filesGo;
        _notice = notice;
        // default: the file work runs right away
        _fileWork = fileWork ?? (static work => work());
        _hostName = hostName;
        _peerName = peerName;

        // OnReceived drops any batch whose stamp differs from the current generation.
        files.ClipboardStamp = () => ClipboardHub.Generation;
        files.ClipboardReceived += OnReceived;
    }

    /// none until the peer says, or when it doesn't take any (iOS, iPadOS and Android)
    public ClipboardKinds PeerTakes => (ClipboardKinds)(byte)Math.Max(0, Volatile.Read(ref _peer));

    public bool PeerSaid => Volatile.Read(ref _peer) >= 0;

    public static byte[] Payload(ClipboardKinds kinds) {
        // Only the low two bits are sent; for example, a value of 7 goes out as 3.
        return [(byte)((byte)kinds & 3)];
    }

    public bool OnAccepts(ReadOnlySpan<byte> p) {
        // An empty payload is refused, and what the peer takes stays as it was.
        if (p.Length == 0) {
            return false;
        }
        Volatile.Write(ref _peer, p[0] & 3);

        // taken only once what the peer takes is known: before, nothing is taken at all
        if (Volatile.Read(ref _missed) >= 0) {
            try {
                MissedCopy?.Invoke();
            } catch (Exception ex) {
                Log.Write("Clipboard: " + ex.Message);
            }
        }
        return true;
    }

    /// a copy that was not sent, when the peer only said what takes it afterwards: the copy is
    /// still there. Gone with the session: the clipboard didn't come with it.
    public long? TakeMissed() {
        // The exchange makes this one-shot: a second call returns null. It is also null when the
        // clipboard has changed since the copy or the peer takes nothing.
        var stamp = Interlocked.Exchange(ref _missed, -1);
        if (stamp < 0 || stamp != ClipboardHub.Generation || PeerTakes == 0) {
            return null;
        }
        return stamp;
    }

    public void Say(ClipboardKinds kinds, bool always = false) {
        // sharing switched off in settings: a send already queued is dropped
        if (!_sharing()) {
            _files.CancelClipboard();
            ClipboardHub.SharingOff();
        }
        var value = (byte)kinds & 3;
        // _said starts at -1, so the first call always sends; calling twice with Images sends once
        // unless always is set.
        if (Interlocked.Exchange(ref _said, value) == value && !always) {
            return;
        }
        _link.Send(Msg.ClipboardAccepts, Payload(kinds));
    }

    public void Send(ClipboardContent content) {
        // sharing switched off since the peer said it takes these: a queued copy is dropped
        if (!_sharing()) {
            _files.CancelClipboard();
            ClipboardHub.SharingOff();
            return;
        }
        var take = PeerTakes;

        // the peer's answer may not be here yet: offered once it is, rather than dropped because
        // it hasn't said (iOS, iPadOS and Android) or said nothing because an old build doesn't
        if (content is ClipboardImage or ClipboardFiles && !PeerSaid) {
            // The switch still runs with take = 0: a picture falls to default, and files fall back
            // to text or to NoFiles, which stays silent until the peer has spoken.
            Interlocked.Exchange(ref _missed, ClipboardHub.Generation);
        }

        switch (content) {
            case ClipboardText text:
                // Any queued picture or files send is cancelled before the text is queued.
                _files.CancelClipboard();
                _files.SendAfterClipboard(Msg.Clipboard, Encoding.UTF8.GetBytes(text.Text));
                break;
            case ClipboardImage image when take.HasFlag(ClipboardKinds.Images):
                Batch([image.PngPath], FilePurpose.ClipboardImage);
                break;
            case ClipboardFiles files:
                // Files need both the peer's Files flag and file sharing on this side; otherwise
                // their text form goes, if there is one.
                if (take.HasFlag(ClipboardKinds.Files) && _filesGo()) {
                    Batch(files.Paths, FilePurpose.ClipboardFiles);
                } else if (files.Text is not null) {
                    Send(new ClipboardText(files.Text));
                } else {
                    _files.CancelClipboard();
                    NoFiles();
                }
                break;
            // The notice is given only when the peer takes pictures at all.
            case ClipboardTooLarge when take.HasFlag(ClipboardKinds.Images):
                _files.CancelClipboard();
                Log.Write($"A copied picture did not go to {_peerName}" +
                    ": The copy is too large for the clipboard.");
                _notice(TooLargeNotice(true));
                break;
            default:
                _files.CancelClipboard();
                break;
        }
    }

    private void NoFiles() {
        // Told at most once per connection, and only after the peer has said what it takes.
        if (!PeerSaid || Interlocked.Exchange(ref _toldNoFiles, 1) != 0) {
            return;
        }
        _notice(_hostName is null ? $"Copied files don't go to {_peerName}: it does not take " +
            "files from the clipboard now."
            : _filesGo()
                ? $"Files copied on {_hostName} don't go to the clipboard here: this viewer takes " +
                "only copied text (iPhone, iPad and Android), or Share the clipboard is off in " +
                "its settings."
                : $"Files copied on {_hostName} don't go to the clipboard here: {_hostName} " +
                "does not share files (switched off in its settings).");
    }

    private void Batch(string[] paths, FilePurpose purpose) {
        // Recorded before queuing, so a failure report uses the matching wording.
        Volatile.Write(ref _lastPurpose, (int)purpose);

        _fileWork(() => _files.SendClipboard(paths, purpose));
    }

    public void OnUpdate(TransferUpdate u) {
        if (u.State != TransferState.Failed) {
            return;
        }
        // Incoming failures are only logged; the notice is for copies that were sent from here.
        if (!u.Outgoing) {
            Log.Write($"A copy from {_peerName} did not arrive: {u.Message}");
            return;
        }
        var why = u.Message ?? "";

        // cancelled or disconnected: nothing to tell
        if (why is "Transfer cancelled." or "The connection was lost." or "The connection was closed."
            || _link.IsClosed) {
            return;
        }
        // This follows the last batch queued, so if a newer batch has started, the wording matches
        // the newer one.
        var picture = Volatile.Read(ref _lastPurpose) == (int)FilePurpose.ClipboardImage;
        Log.Write($"A copy did not go to {_peerName}: {why}");

        // says why; leaves the copy on the clipboard
        if (why == ClipboardLimits.TooLarge) {
            _notice(TooLargeNotice(picture));
            return;
        }
        _notice(_hostName is null ? $"What you copied did not get to {_peerName}: {why}"
            : $"What was copied on {_hostName} did not get here: {why}");
    }

    /// the notice for a copy over the clipboard's size cap
    private string TooLargeNotice(bool picture) {
        if (_hostName is null) {
            return picture ? "The copied picture is too large for the clipboard."
                : "The copied files are more than 100 MB, too much for the clipboard. " +
                "Send them with Files instead.";
        }
        return picture ? $"The picture copied on {_hostName} is too large for the clipboard."
            : $"The files copied on {_hostName} are more than 100 MB, too much for the " +
                "clipboard. Use Get files instead.";
    }

    private void OnReceived(ClipboardBatch b) {
        // A newer local copy has taken the clipboard since this batch was stamped, so the batch's
        // folder is removed.
        if (ClipboardHub.Generation != b.Stamp) {
            Log.Write($"A copy from {_peerName} arrived after a newer one: not put on the " +
                "clipboard");
            ClipboardFolders.Delete(b.Folder);
            return;
        }
        // A files batch needs at least one item and a picture exactly one; any other batch gets
        // null and its folder is deleted.
        ClipboardContent? content = b.Purpose switch {
            FilePurpose.ClipboardFiles when b.Items.Length > 0 =>
                new ClipboardFiles(b.Items, null) { Folder = b.Folder },
            FilePurpose.ClipboardImage when b.Items.Length == 1 =>
                new ClipboardImage(b.Items[0]) { Folder = b.Folder },
            _ => null
        };
        // Sharing may have been turned off while the batch was arriving.
        if (content is null || !_sharing()) {
            ClipboardFolders.Delete(b.Folder);
            return;
        }
        ClipboardHub.ApplyRemote(content, _session);
    }
}
