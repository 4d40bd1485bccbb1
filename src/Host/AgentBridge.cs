/*
 * Links the host server to the single agent running in the user's session. The constructor hooks
 * server events and handlers. Attach installs a connection, closes any older one, and feeds each
 * incoming message to OnMessage on a background thread. Prompts and file picks get a fresh request
 * id and wait as pending completions until the agent answers, the client withdraws, or the agent
 * goes away. Status is sent only when its JSON changes, and _shared keys the last clipboard
 * content so echoes aren't raised again.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraTra.Host;

/// <summary>
/// Connects the service to the agent running in the user's session: approval
/// prompts, file picking, status and the clipboard go through it.
/// </summary>
internal sealed class AgentBridge : IClipboardBackend, IDisposable
{
    /// <summary>
    /// Most addresses of the machine that are reported as a way to reach it.
    /// </summary>
    internal const int MaxLan = 64;

    private readonly HostServer _server;
    private readonly Settings _settings;
    private readonly IConsoleState _console;

    /// <summary>The connected agent, replaced when another one attaches.</summary>
    private volatile AgentConnection? _agent;
    private readonly object _gate = new();
    private string? _lastStatus;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<AgentAnswer>> _asks = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<string[]?>> _picks = new();
    /// <summary>
    /// Session keys already sent to the current agent. The set is cleared on Attach so a new agent
    /// hears about every session once.
    /// </summary>
    private readonly HashSet<string> _announced = new();
    /// <summary>
    /// Starts at a random value below 2^30 and is incremented for both prompts and picks, so ids
    /// don't collide across the two dictionaries.
    /// </summary>
    private int _nextRequest = Random.Shared.Next(1 << 30);

    /// <summary>Whatever this copy of the clipboard holds now; see <see cref="ApplyRemote(string, object)"/>.</summary>
    private string? _shared;

    public AgentBridge(HostServer server, Settings settings, IConsoleState console)
    {
        _server = server;
        _settings = settings;
        _console = console;

        server.PromptsThroughAgent = true;
        // AskAsync refuses while no agent can prompt, so the handler can be installed before any
        // agent attaches.
        server.ApprovalHandler = AskAsync;
        server.NewFilesRefusal = () => AgentRules.NewFilesRefusal(_settings.DisplayName, _console.User, _console.InputDesktop, _console.Locked);
        server.SessionStarted += Announce;
        server.SessionsChanged += OnSessionsChanged;
        server.Transfer += OnTransfer;
        Refresh();
    }

    /// <summary>Whether there is a conversation with a running copy.</summary>
    public bool AgentConnected { get { var a = _agent; return a != null && !a.IsClosed; } }

    /// <summary>Supplies the addresses this machine was heard at.</summary>
    public Func<IEnumerable<IPAddress>>? HeardAt { get; set; }

    /// <summary>
    /// The LAN addresses to report: IPv4 only, loopback left out, in ascending
    /// order and at most <see cref="MaxLan"/> of them.
    /// </summary>
    internal static List<string> LanAddresses(IEnumerable<IPAddress> heard) => heard
        .Select(a => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork && NetUtil.IsLan(a) && !IPAddress.IsLoopback(a))
        .Distinct()
        .OrderBy(a => a.GetAddressBytes() is var b ? BinaryPrimitives.ReadUInt32BigEndian(b) : 0)
        .Take(MaxLan)
        .Select(a => a.ToString())
        .ToList();

    public void Attach(AgentConnection agent)
    {
        AgentConnection? old;
        // The swap and the resets happen together under _gate. SendStatus and Announce therefore
        // see either the old agent or the new one with an empty announced set and no cached
        // status.
        lock (_gate)
        {
            old = _agent;
            _agent = agent;
            _announced.Clear();
            _lastStatus = null;
        }
        if (old != null) { old.Close(); Log.Write("Another agent took over"); }

        // The handler captures this connection, so OnAgentGone can ignore a close from an agent
        // that has already been replaced.
        agent.Closed += () => OnAgentGone(agent);

        // Sessions that began before the agent attached are announced now.
        foreach (var s in _server.Sessions) Announce(s);
        Refresh();

        new Thread(() => agent.ReadLoop(m => OnMessage(agent, m)))
        {
            IsBackground = true,
            Name = "QuaraTra agent pipe",
        }.Start();
    }

    /// <summary>Works out who can be asked, and passes on anything new.</summary>
    public void Refresh()
    {
        bool connected = AgentConnected;
        // NobodyToAsk follows both the connection and the console state. File picking is offered
        // only while an agent is connected.
        _settings.NobodyToAsk = !AgentRules.CanPrompt(connected, _console.InputDesktop, _console.Locked);
        _server.PickFilesHandler = connected ? PickAsync : null;
        SendStatus();
    }

    private void SendStatus()
    {
        var agent = _agent;
        if (agent == null) return;
        string fp;
        // A fingerprint that can't be read is sent as empty, so the rest of the status still goes
        // out.
        try { fp = Auth.Fingerprint(_settings.Identity().ExportSubjectPublicKeyInfo()); }
        catch (Exception ex) { Log.Write("Reading the fingerprint failed: " + ex.Message); fp = ""; }
        var status = new AgentStatus(
            _settings.HasPassword, _settings.AllowIncoming, _settings.AskPermissionSaved,
            _settings.AskPermission, _settings.AllowFileTransfer,
            _settings.DisplayName, _console.User,
            _settings.TrustedSnapshot().Select(t => new AgentTrusted(t.Id, t.Name, t.Added)).ToList(),
            fp, _console.UserIsAdministrator, _settings.AllowSound,
            HeardAt is { } heardAt ? LanAddresses(heardAt()) : null,
            // Only while incoming connections are off
            _settings.AllowIncoming ? null : _settings.SetAsideAs);
        string text = System.Text.Json.JsonSerializer.Serialize(status);
        lock (_gate)
        {
            // An unchanged JSON text is not resent, and a status built for an agent that has since
            // been replaced is dropped. For example, two Refresh calls with no setting changed in
            // between send once.
            if (text == _lastStatus || !ReferenceEquals(agent, _agent)) return;
            _lastStatus = text;
        }
        agent.Send(status);
    }

    /// <param name="agent">The agent whose connection closed.</param>
    private void OnAgentGone(AgentConnection agent)
    {
        // Only the current agent clears the slot, so a replaced one closing late changes nothing.
        lock (_gate) { if (!ReferenceEquals(_agent, agent)) return; _agent = null; }
        Log.Write("The agent disconnected");

        // Unanswered: a prompt with nobody answering it would hold off every client.
        foreach (int id in _asks.Keys)
            if (_asks.TryRemove(id, out var ask)) ask.TrySetResult(new AgentAnswer(id, false, false));
        foreach (int id in _picks.Keys)
            if (_picks.TryRemove(id, out var pick)) pick.TrySetResult(null);
        Refresh();
    }

    private void OnMessage(AgentConnection agent, AgentMessage message)
    {
        // Dropped if a newer instance has taken over.
        if (!ReferenceEquals(agent, _agent)) return;

        switch (message)
        {
            case AgentAnswer a:
                if (_asks.TryRemove(a.RequestId, out var ask)) ask.TrySetResult(a);
                break;
            case AgentPickedFiles f:
                // An empty path array becomes null, so callers get one value for nothing picked.
                if (_picks.TryRemove(f.RequestId, out var pick))
                    pick.TrySetResult(f.Paths is { Length: > 0 } ? f.Paths : null);
                break;
            case AgentDisconnect d:
                {
                    // A null SessionKey closes every session. The closes run in parallel on the
                    // thread pool so the reader thread is not held up.
                    var targets = _server.Sessions.Where(s => d.SessionKey == null || s.Key == d.SessionKey).ToArray();
                    _ = Task.Run(() => Parallel.ForEach(
                        targets,
                        s => s.Close("Disconnected by the host", null)));
                    break;
                }
            case AgentClipboardChanged fromAgent:
                // Only text gets a key in _shared. A later ApplyRemote of the same text is then
                // not raised again, while an image or files reset the key to null.
                if (AgentRules.RelaysClipboard(_console.InputDesktop, _console.Locked)
                    && AgentRules.CopiedContent(fromAgent) is { } copied)
                {
                    lock (_gate)
                        _shared = copied is ClipboardText t ? ClipboardKey.Text(t.Text) : null;
                    ClipboardHub.Raise(copied, null);
                }
                else if (fromAgent.Text == "" && fromAgent.Files == null && fromAgent.Image == null)
                {
                    // The agent's clipboard was emptied, so the local clipboard is re-read
                    ClipboardHub.Touch();
                }
                break;

            case AgentSettingsChanged sc:
                // The settings file is the record: it is reloaded, and the sound setting applied.
                _settings.ReloadIfChanged();
                _server.SoundSettingsChanged();
                // The value is saved only when it differs, so a repeated message doesn't rewrite
                // the settings file.
                if (sc.ShareClipboard is bool s && s != _settings.ShareClipboard)
                { _settings.ShareClipboard = s; _settings.Save(); }
                Refresh();
                break;
        }
    }

    // -- Prompts ----------------------------------------------------------------

    private Task<ApprovalResult> AskAsync(ApprovalRequest request)
    {
        var agent = _agent;
        // Both the live connection and the console state are checked, so a closed agent or a
        // console where nobody can answer is refused at once.
        if (agent == null || !AgentRules.CanPrompt(!agent.IsClosed, _console.InputDesktop, _console.Locked))
            // Nobody can be asked: refused
            return Task.FromResult(new ApprovalResult(false, false));

        int id = Interlocked.Increment(ref _nextRequest);
        // Continuations run asynchronously, so completing this from the reader thread or a
        // cancellation callback doesn't run the waiting code inline.
        var pending = new TaskCompletionSource<AgentAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        _asks[id] = pending;

        // On a failed send the entry is removed and the request refused. If the entry is already
        // gone, whoever removed it has completed the task, which is still returned.
        if (!agent.Send(new AgentAsk(id, request.Name, request.User, request.Address, request.ViewerId)))
            if (_asks.TryRemove(id, out _)) return Task.FromResult(new ApprovalResult(false, false));

        // The client gave up waiting
        request.Withdrawn.Register(() =>
        {
            // TryRemove decides whether the answer, the withdrawal or the agent leaving wins. Only
            // the winner completes the task, and the agent is told to withdraw only a prompt that
            // was still open.
            if (!_asks.TryRemove(id, out var _)) return;
            pending.TrySetResult(new AgentAnswer(id, false, false));
            agent.Send(new AgentWithdraw(id));
        });

        // "Always" is kept only with an allow. For example, Allow=true and Always=true from a
        // non-administrator give ApprovalResult(true, false).
        return pending.Task.ContinueWith(
            t => new ApprovalResult(t.Result.Allow, t.Result.Allow && KeepsAlways(t.Result, request)),
            TaskContinuationOptions.ExecuteSynchronously);
    }

    private Task<string[]?> PickAsync(HostSession session)
    {
        var agent = _agent;
        if (agent == null) return Task.FromResult<string[]?>(null);

        int id = Interlocked.Increment(ref _nextRequest);
        var pending = new TaskCompletionSource<string[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _picks[id] = pending;
        if (!agent.Send(new AgentPickFiles(id, session.ClientName)))
            if (_picks.TryRemove(id, out _)) return Task.FromResult<string[]?>(null);

        // The dialog is closed when its session ends rather than waited on.
        var ended = session.Ended.Register(() =>
        {
            if (!_picks.TryRemove(id, out var _)) return;
            pending.TrySetResult(null);
            agent.Send(new AgentWithdraw(id));
        });
        // The registration is released however the pick completes, so finished picks don't stay
        // hooked to a long session.
        pending.Task.ContinueWith(_ => ended.Dispose(), TaskScheduler.Default);
        return pending.Task;
    }

    /// <summary>Whether an "always allow" answer is kept.</summary>
    private bool KeepsAlways(AgentAnswer answer, ApprovalRequest request)
    {
        if (!answer.Always) return false;

        // Only an administrator's answer is remembered.
        if (_console.UserIsAdministrator) return true;

        Log.Write($"\"Always allow\" for {request.Name} at {request.Address} from {_console.User}, who isn't an administrator of this computer: allowed this once");
        return false;
    }

    // -- Announcing -------------------------------------------------------------

    private void Announce(HostSession s)
    {
        var a = _agent;
        // Adding under the lock sends each session key once per agent, even when SessionStarted
        // and Attach both announce it.
        lock (_gate) { if (a == null || !_announced.Add(s.Key)) return; }
        a.Send(new AgentConnected(s.Key, s.ClientName, s.ClientUser, s.Address.ToString(), s.Since));
    }

    private void OnSessionsChanged()
    {
        var live = _server.Sessions.Select(s => s.Key).ToHashSet();
        List<string> gone;
        // Keys the server no longer lists are removed under the lock and reported outside it, each
        // once.
        lock (_gate) { gone = _announced.Where(k => !live.Contains(k)).ToList(); foreach (var k in gone) _announced.Remove(k); }
        foreach (var k in gone) _agent?.Send(new AgentDisconnected(k));
    }

    private void OnTransfer(HostSession s, TransferUpdate u)
    {
        // The session decides whether the transfer is worth a notice.
        if (s.FilesNotice(u) is { } notice) _agent?.Send(new AgentFilesNotice(notice, u.Folder));
        if (u.State == TransferState.Failed)
            Log.Write(u.Outgoing
                ? $"Sending files to {s.ClientName} failed: {u.Message}"
                : $"Receiving files from {s.ClientName} failed: {u.Message}");
    }

    // -- Clipboard (IClipboardBackend) -----------------------------------------
    //
    // Everything goes through the agent; all kinds only if it says it takes files.

    public ClipboardKinds Kinds =>
        _agent is { IsClosed: false } a && (a.Theirs?.ClipboardFiles ?? false) ? ClipboardKinds.All : ClipboardKinds.None;

    /// <summary>
    /// Text goes to the text overload, which does its own check, send and raise. Images and files
    /// are sent here and then deduplicated by key, and any other kind is ignored.
    /// </summary>
    public void ApplyRemote(ClipboardContent content, object? origin)
    {
        // Nothing is relayed while the clipboard can't be (see AgentRules.RelaysClipboard)
        if (!AgentRules.RelaysClipboard(_console.InputDesktop, _console.Locked)) return;
        string? shared;
        switch (content)
        {
            case ClipboardText t:
                ApplyRemote(t.Text, origin);
                return;
            case ClipboardImage i:
                _agent?.Send(new AgentClipboardSet("", null, i.PngPath));
                break;
            case ClipboardFiles f:
                _agent?.Send(new AgentClipboardSet("", f.Paths, null));
                break;
            default:
                return;
        }
        // Raised once per content, so an echo of it is not passed on again
        shared = ClipboardKey.Of(content);
        // A null key never matches, so content without a key is raised each time. A matching key
        // means this content was raised last, which stops the echo.
        lock (_gate) { if (shared != null && shared == _shared) return; _shared = shared; }
        ClipboardHub.Raise(content, origin);
    }

    internal void ApplyRemote(string text, object? origin)
    {
        // Nothing is relayed while the clipboard can't be (see AgentRules.RelaysClipboard)
        if (!AgentRules.RelaysClipboard(_console.InputDesktop, _console.Locked)) return;
        // Empty text too, so that clearing the clipboard is relayed
        _agent?.Send(new AgentClipboardSet(text, null, null));

        // What this host gave the clipboard bounces back from the agent like
        // any other copy, since the hub cannot see which of them it is.
        string shared = ClipboardKey.Text(text);
        // The agent gets the text every time, but the hub is raised only on a new key. For
        // example, the same text applied twice is sent twice and raised once.
        lock (_gate) { if (shared == _shared) return; _shared = shared; }
        ClipboardHub.Raise(text, origin);
    }

    public void Dispose()
    {
        _server.SessionStarted -= Announce;
        _server.SessionsChanged -= OnSessionsChanged;
        _server.Transfer -= OnTransfer;
        _agent?.Close();
    }
}
