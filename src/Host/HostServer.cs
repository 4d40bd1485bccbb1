/*
 * Accepts TCP connections from allowed peers and runs each as a HostSession on its own background
 * thread, capping unauthenticated handshakes in total and per address, and evicting one when full.
 * It also rations password attempts with per-address lockouts and a global refill budget, and
 * shows one approval prompt at a time, with a cooldown for refused addresses and a lengthening
 * pause after repeated refusals. Sessions call back into it as they progress:
 * TryBeginPasswordAttempt and the Record methods around a password, RequestApproval, EndHandshake
 * to free their slot, and Register and Unregister. Stop sets _disposed under the _pending lock,
 * aborts in-flight handshakes and then closes every registered session.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QuaraTra.Host;

/// Accepts TCP connections and runs a HostSession for each. lock (_sessions): never call
/// Log.Write inside it. Start reports failure through StartError and, unless quiet, the log too.
internal sealed class HostServer : IDisposable
{
    /// <summary>
    /// Both limits count slots under LimitKey, so one IPv6 /64 shares a single per-address
    /// allowance.
    /// </summary>
    private const int MaxPendingHandshakes = 16;
    private const int MaxPendingPerAddress = 4;
    /// <summary>
    /// Upper bound on _failures; RecordPasswordFailure prunes the dictionary once it is reached.
    /// </summary>
    private const int MaxFailureEntries = 1024;
    /// <summary>
    /// Token bucket: up to 10 attempts at once, refilling by one each GlobalPasswordRefill.
    /// </summary>
    private const int GlobalPasswordBurst = 10;
    private static readonly TimeSpan GlobalPasswordRefill = TimeSpan.FromMinutes(1);
    /// <summary>
    /// After this many refusals in a row, prompts from unknown addresses pause.
    /// </summary>
    private const int PromptStrikes = 3;
    private readonly Settings _settings;
    /// <summary>
    /// Last logged AllowSound state as 1 or 0, so ReviewSound logs only real changes.
    /// </summary>
    private int _allowSoundLogged;
    /// <summary>
    /// Keeps the pause message to one log line per spell; it is cleared when an attempt is granted
    /// again.
    /// </summary>
    private bool _passwordPauseLogged;
    //Connection requests that came back "not allowed" in a row.
    private int _promptsRefused;
    /// <summary>
    /// Clock time of the latest refusal; after 30 minutes without one, the streak restarts.
    /// </summary>
    private long _lastPromptRefused;
    /// <summary>
    /// Clock time before which unknown addresses get no prompt; read and written under the
    /// _deniedUntil lock.
    /// </summary>
    private long _promptsPausedUntil;
    private TcpListener? _listener;
    private volatile bool _disposed;
    //1 while a file dialog is open, so a second one is refused.
    private int _fileDialog;

    /// <summary>
    /// Only the caller that flips 0 to 1 gets true; that caller must pair it with EndFileDialog.
    /// </summary>
    internal bool BeginFileDialog()
    {
        return Interlocked.Exchange(ref _fileDialog, 1) == 0;
    }

    internal void EndFileDialog()
    {
        Volatile.Write(ref _fileDialog, 0);
    }

    private readonly List<HostSession> _sessions = new();
    //Unauthenticated handshakes in flight, keyed by the client's address. Without this a host
    //could be flooded with connections that never send a hello, and each one occupies a thread.
    private readonly Dictionary<IPAddress, int> _pending = new();
    /// <summary>
    /// Sessions still holding a pending slot, guarded by the _pending lock; eviction picks from
    /// these.
    /// </summary>
    private readonly List<HostSession> _handshaking = new();
    // Wrong-password lockout per address, and a global cap on password attempts per minute, so a
    // person cannot dictionary a password by reconnecting, and a botnet across many addresses
    // cannot either.
    private readonly Dictionary<IPAddress, (int Count, long BlockedUntil, long LastSeen)> _failures = new();
    /// <summary>
    /// The budget starts full. The far-past timestamp makes the first refill see a huge gap without
    /// overflowing, and the result is clamped to the burst.
    /// </summary>
    private double _passwordBudget = GlobalPasswordBurst;
    private long _passwordBudgetAt = long.MinValue / 2;
    /// <summary>
    /// Keyed by LimitKey: Clock time before which an address is refused without a prompt. The lock
    /// on it also guards the prompt streak fields.
    /// </summary>
    private readonly Dictionary<IPAddress, long> _deniedUntil = new();
    private readonly SemaphoreSlim _approvalGate = new(1, 1);

    //Tests listen on this address; null listens on every address.
    internal static IPAddress TestListenAddress
    {
        get;
        set;
    }

    /// <summary>
    /// Milliseconds for lockouts, the budget and denials. The 35 s prompt deadline reads
    /// Environment.TickCount64 directly instead.
    /// </summary>
    internal Func<long> Clock
    {
        get;
        set;
    } = () => Environment.TickCount64;

    public event Action SessionsChanged;
    public event Action<HostSession> SessionStarted;

    //Without a handler every request is refused.
    public Func<ApprovalRequest, Task<ApprovalResult>> ApprovalHandler
    {
        get;
        set;
    }

    public Func<HostSession, Task<string[]>> PickFilesHandler
    {
        get;
        set;
    }

    public Func<string> NewFilesRefusal
    {
        get;
        set;
    }

    public Func<string> ReceiveFolder
    {
        get;
        set;
    } = FileTransfer.DownloadsFolder;

    public IFileRunner Files
    {
        get;
        set;
    }

    public Func<string> ClipboardFolder
    {
        get;
        set;
    } = ClipboardFolders.Root;

    public bool PromptsThroughAgent
    {
        get;
        set;
    }

    public Func<bool> KeepsScreenUnlocked
    {
        get;
        set;
    }

    public ISoundSource Sound
    {
        get;
        set;
    }

    internal SoundTickets<HostSession> SoundTickets { get; } = new();
    internal SoundHub SoundHub { get; }

    public event Action<HostSession, TransferUpdate> Transfer;

    internal void OnTransfer(HostSession session, TransferUpdate update)
    {
        Transfer?.Invoke(session, update);
    }
    /// <summary>
    /// Recently signed-in addresses under KnownKey, oldest first, capped at MaxKnownAddresses. They
    /// skip the password budget and the prompt pause.
    /// </summary>
    private readonly List<IPAddress> _known = new();
    private const int MaxKnownAddresses = 32;

    public string StartError
    {
        get;
        private set;
    }

    public bool PortInUse
    {
        get;
        private set;
    }

    public IHostPlatform Platform
    {
        get;
    }

    public int Port
    {
        get;
        private set;
    }

    public HostServer(Settings settings, IHostPlatform platform, int? port = null)
    {
        _settings = settings;
        Platform = platform;
        // Start replaces Port with the port actually bound, so port 0 ends up as whatever port the
        // system assigned.
        Port = port ?? Proto.ListenPort;
        _allowSoundLogged = settings.AllowSound ? 1 : 0;
        // The lambdas read the current Sound, sessions and setting on each call rather than values
        // captured now.
        SoundHub = new SoundHub(
            () => Sound,
            () => Sessions.Any(s => s.WantsSound),
            () => _settings.AllowSound,
            ReviewSound);

        // Seeded through KnownKey so that stored addresses compare equal to later lookups.
        foreach (var address in settings.SignedInFromSnapshot())
        {
            _known.Add(KnownKey(address));
        }
    }

    /// <param name="quiet">No logging: for callers that handle failure themselves.</param>
    public void Start(bool quiet = false)
    {
        // Cleared so that a retry after a failure reports only its own outcome.
        StartError = null;
        PortInUse = false;
        try
        {
            _listener = CreateListener(Port);
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Not awaited: the loop runs until Stop, and control returns here at its first await.
            AcceptLoop();
            Log.Write($"Listening on TCP {Port}");
            Task.Run(TileCodec.WarmUp);
        }
        catch (SocketException socket)
        {
            // Only SocketException is handled; PortInUse tells a taken port apart from other
            // socket errors.
            PortInUse = socket.SocketErrorCode == SocketError.AddressAlreadyInUse;
            StartError = PortInUse ? $"Port {Port} is already in use" : socket.Message;
            if (!quiet)
            {
                Log.Write($"Listening on TCP {Port} failed: {socket.Message}");
            }
        }
    }

    private static TcpListener CreateListener(int port)
    {
        // A test address bypasses the dual-stack and exclusive logic.
        if (TestListenAddress is { } anchored)
        {
            var listener = new TcpListener(anchored, port);
            listener.Start();
            return listener;
        }
        if (!OperatingSystem.IsWindows())
        {
            return CreateListener(port, false);
        }
        try
        {
            // On Windows, first ask for the port exclusively.
            return CreateListener(port, true);
        }
        catch (SocketException restart) when (restart.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            //Connections of an earlier listener still hold the port: share it instead.
            var retried = CreateListener(port, false);
            Log.Write($"TCP {port} is not this listener's alone: connections to an earlier host are still closing");
            return retried;
        }
    }

    private static TcpListener CreateListener(int port, bool exclusive)
    {
        // Tries a dual-stack IPv6 socket first. Any failure other than a taken port falls back to
        // IPv4, but AddressAlreadyInUse is rethrown so the caller can retry without exclusivity.
        if (Socket.OSSupportsIPv6)
        {
            var dual = new TcpListener(IPAddress.IPv6Any, port);
            try
            {
                if (exclusive)
                {
                    dual.ExclusiveAddressUse = true;
                }
                dual.Server.DualMode = true;
                dual.Start();
                return dual;
            }
            catch (SocketException family)
            {
                // The failed socket is released before falling back or rethrowing.
                dual.Server.Dispose();
                if (family.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    throw;
                }
            }
        }
        // IPv4 only: a platform that refuses IPv6 still hears its LAN.
        var v4 = new TcpListener(IPAddress.Any, port);
        try
        {
            if (exclusive)
            {
                v4.ExclusiveAddressUse = true;
            }
            v4.Start();
        }
        catch
        {
            v4.Server.Dispose();
            throw;
        }
        return v4;
    }

    /// <summary>
    /// Returns a copy, so callers iterate without holding the lock.
    /// </summary>
    public HostSession[] Sessions
    {
        get
        {
            lock (_sessions)
            {
                return _sessions.ToArray();
            }
        }
    }


    private async Task AcceptLoop()
    {
        while (!_disposed)
        {
            //The catch clause cannot hold an await: capture the failure, then retry after it.
            TcpClient client;
            Exception acceptFailure = null;
            try
            {
                // Stop calls _listener.Stop, which makes this throw; the filter below then ends
                // the loop.
                client = await _listener!.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch when (_disposed)
            {
                break;
            }
            catch (Exception acceptFail)
            {
                acceptFailure = acceptFail;
                client = null;
            }
            if (acceptFailure != null)
            {
                Log.Write("Accept failed: " + acceptFailure.Message);
                // The pause keeps a persistently failing accept from spinning.
                await Task.Delay(500);
                continue;
            }
            try
            {
                var remote = (IPEndPoint)client.Client.RemoteEndPoint;
                //A dual-stack listener reports IPv4 peers as mapped IPv6 addresses.
                var address = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
                var local = (client.Client.LocalEndPoint as IPEndPoint)?.Address;
                // A false result reserves no slot, so the client is simply dropped.
                if (!Admit(address, local))
                {
                    client.Dispose();
                    continue;
                }
                // If the constructor throws, no session exists and the slot is released by
                // address; otherwise ReleaseSlot also removes the session from _handshaking. The
                // rethrow reaches the outer catch, which logs and disposes the client.
                HostSession session = null;
                try
                {
                    session = new HostSession(this, _settings, client, address);
                    BeginHandshake(session);
                    new Thread(session.Run) { IsBackground = true, Name = "QuaraTra host session" }.Start();
                }
                catch
                {
                    if (session != null)
                    {
                        EndHandshake(session);
                    }
                    else
                    {
                        EndHandshake(address);
                    }
                    throw;
                }
            }
            catch (Exception launch)
            {
                Log.Write("Could not start session: " + launch.Message);
                client.Dispose();
            }
        }
    }

    //IPv6 peers are limited per /64 prefix, since one machine can hold many addresses of it.
    private static IPAddress LimitKey(IPAddress address)
    {
        // IPv4 and loopback keep their full address. Other IPv6 addresses keep only their first 8
        // bytes, so two addresses differing only in the last 8 bytes share one key.
        if (address.AddressFamily != AddressFamily.InterNetworkV6 || IPAddress.IsLoopback(address))
        {
            return address;
        }
        var bytes = address.GetAddressBytes();
        bytes.AsSpan(8).Clear();
        return new IPAddress(bytes);
    }

    internal bool Admit(IPAddress address, IPAddress local)
    {
        if (!NetUtil.IsAllowedPeer(address, local))
        {
            return false;
        }
        return TryBeginHandshake(address);
    }

    /// <summary>
    /// The per-address cap is checked before the total. Example: with 16 slots held 4 each by A, B,
    /// C and D, a new address E evicts the first scanned session among those whose key holds 4,
    /// then takes one slot itself.
    /// </summary>
    internal bool TryBeginHandshake(IPAddress address)
    {
        address = LimitKey(address);
        HostSession evictee = null;
        lock (_pending)
        {
            if (_disposed)
            {
                return false;
            }
            // Total is read before any eviction; evicting one and adding one keeps it at the cap.
            var total = _pending.Values.Sum();
            _pending.TryGetValue(address, out var mine);
            if (mine >= MaxPendingPerAddress)
            {
                return false;
            }
            if (total >= MaxPendingHandshakes)
            {
                //Full: evict a handshake of the address holding the most slots, sparing those
                //waiting on a password answer.
                var worst = 0;
                foreach (var s in _handshaking)
                {
                    if (s.AuthRequested && !s.AuthAnswered)
                    {
                        continue;
                    }
                    var count = _pending.GetValueOrDefault(LimitKey(s.Address));
                    // Strict greater-than keeps the earliest scanned session among ties.
                    if (count > worst)
                    {
                        worst = count;
                        evictee = s;
                    }
                }
                if (evictee == null)
                {
                    return false;
                }
                ReleaseSlot(evictee);
                // Re-read because the evicted session may share the requester's key.
                _pending.TryGetValue(address, out mine);
            }
            _pending[address] = mine + 1;
        }
        // Aborted outside the lock, after its slot is already freed.
        evictee?.AbortHandshake("Too many connections");
        return true;
    }

    /// <summary>
    /// If Stop has already taken its snapshot, this session is missing from it, so it is aborted
    /// here.
    /// </summary>
    internal void BeginHandshake(HostSession session)
    {
        var stopping = false;
        lock (_pending)
        {
            _handshaking.Add(session);
            stopping = _disposed;
        }
        if (stopping)
        {
            session.AbortHandshake(StopReason);
        }
    }
    internal void EndHandshake(HostSession session)
    {
        lock (_pending)
        {
            ReleaseSlot(session);
        }
    }

    /// <summary>
    /// SlotReleased makes this idempotent, so eviction followed by EndHandshake frees a slot only
    /// once. The caller holds _pending.
    /// </summary>
    private void ReleaseSlot(HostSession session)
    {
        if (session.SlotReleased)
        {
            return;
        }
        session.SlotReleased = true;
        _handshaking.Remove(session);
        ReleaseAddress(LimitKey(session.Address));
    }

    private void EndHandshake(IPAddress address)
    {
        lock (_pending)
        {
            ReleaseAddress(LimitKey(address));
        }
    }

    /// <summary>
    /// An unknown key is ignored, and a count of 1 removes the entry, so _pending holds only
    /// positive counts.
    /// </summary>
    private void ReleaseAddress(IPAddress key)
    {
        if (!_pending.TryGetValue(key, out var count))
        {
            return;
        }
        if (count <= 1)
        {
            _pending.Remove(key);
        }
        else
        {
            _pending[key] = count - 1;
        }
    }

    /// False while the address is locked out or the global password budget is spent.
    /// Addresses that signed in before are not held to the budget.
    internal bool TryBeginPasswordAttempt(IPAddress address)
    {
        // The lockout uses the /64 key, but IsKnown checks the full address. A known address that
        // is locked out is still refused, because the lockout check comes first.
        var key = LimitKey(address);
        lock (_failures)
        {
            var now = Clock();
            if (_failures.TryGetValue(key, out var failure) && failure.BlockedUntil > now)
            {
                return false;
            }
            if (IsKnown(address))
            {
                return true;
            }
            // Example: with the budget at 0, 30 s later it is 0.5 and the attempt is refused; at
            // 60 s it reaches 1 and the attempt is allowed, taking it back to 0.
            _passwordBudget = Math.Min(GlobalPasswordBurst, _passwordBudget + (now - _passwordBudgetAt) / GlobalPasswordRefill.TotalMilliseconds);
            _passwordBudgetAt = now;
            if (_passwordBudget < 1)
            {
                if (!_passwordPauseLogged)
                {
                    Log.Write("Too many wrong passwords from different addresses; password sign-in is paused for a while");
                }
                _passwordPauseLogged = true;
                return false;
            }
            _passwordBudget--;
            _passwordPauseLogged = false;
            return true;
        }
    }

    internal void RecordPasswordFailure(IPAddress address)
    {
        var key = LimitKey(address);
        lock (_failures)
        {
            var now = Clock();
            // Example: with 1024 entries and none stale, the 256 least recently seen are dropped,
            // leaving 768.
            if (_failures.Count >= MaxFailureEntries)
            {
                //First forget entries idle for an hour and no longer locked out, then the
                //least recently seen down to three quarters of the cap.
                var stale = now - 3600000;
                foreach (var old in _failures.Where(kv => kv.Value.LastSeen < stale && kv.Value.BlockedUntil < now).Select(kv => kv.Key).ToList())
                {
                    _failures.Remove(old);
                }
                if (_failures.Count >= MaxFailureEntries)
                {
                    foreach (var old in _failures.OrderBy(kv => kv.Value.LastSeen).Take(_failures.Count - MaxFailureEntries * 3 / 4).Select(kv => kv.Key).ToList())
                    {
                        _failures.Remove(old);
                    }
                }
            }
            // The count resets only on success or pruning.
            _failures.TryGetValue(key, out var previous);
            var count = previous.Count + 1;
            //From the fifth wrong password on: locked out for a minute, doubling up to an hour.
            var lockout = count >= 5 ? Math.Min(60, 1 << Math.Min(6, count - 5)) * 60000L : 0;
            _failures[key] = (count, now + lockout, now);
            if (count >= 5)
            {
                // Clock is a tick count, so the wall-clock time shown comes from DateTime.Now.
                Log.Write($"Too many wrong passwords from {address}; locked out until {DateTime.Now.AddMilliseconds(lockout):T}");
            }
        }
    }

    internal void RecordPasswordSuccess(IPAddress address)
    {
        lock (_failures)
        {
            _failures.Remove(LimitKey(address));
            // Refunds the token taken by TryBeginPasswordAttempt, capped at the burst.
            _passwordBudget = Math.Min(GlobalPasswordBurst, _passwordBudget + 1);
        }
    }

    /// <summary>
    /// Returns null while another prompt is showing, and a refusal when the address is in cooldown,
    /// prompts are paused for unknown addresses, no handler is set, or the visitor gives up. Known
    /// status is taken from the full address before it is narrowed to its /64 key.
    /// </summary>
    internal ApprovalResult RequestApproval(ApprovalRequest request, IPAddress address, Func<bool> stillWanted)
    {
        var known = IsKnown(address);
        address = LimitKey(address);

        lock (_deniedUntil)
        {
            var now = Clock();
            if (_deniedUntil.TryGetValue(address, out var until) && until > now)
            {
                return new ApprovalResult(false, false);
            }
            if (_promptsPausedUntil > now && !known)
            {
                return new ApprovalResult(false, false);
            }
        }
        //One prompt at a time: a request arriving while one is shown gets null.
        if (!_approvalGate.Wait(0))
        {
            return null;
        }
        // Its token becomes Withdrawn in the request, and is canceled once the visitor stops
        // wanting the prompt or the wait ends.
        var stop = new CancellationTokenSource();
        try
        {
            if (!stillWanted())
            {
                return new ApprovalResult(false, false);
            }
            var ask = ApprovalHandler?.Invoke(request with
                {
                    Withdrawn = stop.Token
                })
                ?? Task.FromResult(new ApprovalResult(false, false));
            //Wait at most 35 s, withdrawing the prompt once the visitor no longer wants it.
            var deadline = Environment.TickCount64 + 35000;
            while (!ask.IsCompleted && Environment.TickCount64 < deadline)
            {
                Task.WaitAny(new Task[] { ask }, 250);
                if (!stop.IsCancellationRequested && !stillWanted())
                {
                    stop.Cancel();
                }
            }
            // A timeout, fault, cancellation or withdrawal is treated as a refusal, even if the
            // handler later allows.
            var allowed = ask.IsCompletedSuccessfully && !stop.IsCancellationRequested ? ask.Result : new ApprovalResult(false, false);
            if (ask.IsFaulted)
            {
                Log.Write("Approval prompt failed: " + ask.Exception.GetBaseException().Message);
            }
            lock (_deniedUntil)
            {
                var now = Clock();
                if (allowed.Allowed)
                {
                    _promptsRefused = 0;
                }
                else
                {
                    // A withdrawn request gets no 20 s cooldown but still adds to the streak
                    // below.
                    if (!stop.IsCancellationRequested)
                    {
                        // Expired entries are pruned on each refusal, so the dictionary keeps only
                        // live cooldowns.
                        foreach (var old in _deniedUntil.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
                        {
                            _deniedUntil.Remove(old);
                        }
                        //A refused address may not ask again for 20 s.
                        _deniedUntil[address] = now + 20000;
                    }
                    if (now - _lastPromptRefused > 1800000)
                    {
                        _promptsRefused = 0;
                    }
                    _lastPromptRefused = now;
                    if (++_promptsRefused >= PromptStrikes)
                    {
                        //Prompts from unknown addresses pause for 30 s, doubling up to 10 minutes.
                        var pause = Math.Min(600, 30 << Math.Min(5, _promptsRefused - PromptStrikes));
                        _promptsPausedUntil = now + pause * 1000L;
                        Log.Write($"{_promptsRefused} connection requests in a row were not allowed; no more are shown for {pause} s");
                    }
                }
            }
            return allowed;
        }
        finally
        {
            try
            {
                // Cancel rethrows callback exceptions as AggregateException; these are swallowed
                // so the gate is still released.
                stop.Cancel();
            }
            catch (AggregateException)
            {
            }
            _approvalGate.Release();
        }
    }

	/// <summary>
	/// Mapped addresses become IPv4. Rebuilding an IPv6 address from its bytes drops the scope id,
	/// so the same address on different scopes compares equal.
	/// </summary>
	private static IPAddress KnownKey(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            return address.MapToIPv4();
        }
        return address.AddressFamily == AddressFamily.InterNetworkV6
            ? new IPAddress(address.GetAddressBytes())
            : address;
    }

	private bool IsKnown(IPAddress address)
    {
        var key = KnownKey(address);
        lock (_known)
        {
            return _known.Contains(key);
        }
    }

    /// <summary>
    /// Each _disposed recheck covers a Stop that ran after CloseAll took its snapshot, which would
    /// have missed this session. The first recheck removes it silently; the second, after
    /// SessionsChanged has fired, goes through Unregister so listeners see it leave. _known and the
    /// settings are updated even when false is returned.
    /// </summary>
    internal bool Register(HostSession s)
    {
        lock (_sessions)
        {
            if (_disposed)
            {
                return false;
            }
            _sessions.Add(s);
        }
        var key = KnownKey(s.Address);
        lock (_known)
        {
            // Moves the address to the end as most recent; past the cap, the oldest is dropped.
            _known.Remove(key);
            _known.Add(key);
            if (_known.Count > MaxKnownAddresses)
            {
                _known.RemoveAt(0);
            }
        }
        _settings.NoteSignedIn(key);
        if (_disposed)
        {
            lock (_sessions)
            {
                _sessions.Remove(s);
            }
            return false;
        }
        SessionsChanged?.Invoke();
        if (_disposed)
        {
            Unregister(s);
            return false;
        }
        SessionStarted?.Invoke(s);
        return true;
    }

    internal bool TryAttachSound(ReadOnlySpan<byte> ticket, Link link, TcpClient tcp)
    {
        // A closed link is refused before any ticket is redeemed.
        if (link.IsClosed)
        {
            return false;
        }
        var session = SoundTickets.Redeem(ticket, Environment.TickCount64);
        return session != null && session.AttachSound(link, tcp);
    }

    /// Called when a setting that the sound thread watches changes.
    public void SoundSettingsChanged()
    {
        // Runs on the thread pool so the caller does not wait. SoundHub also calls ReviewSound
        // directly.
        ThreadPool.QueueUserWorkItem(_ => ReviewSound());
    }

    private void ReviewSound()
    {
        var allowSound = _settings.AllowSound ? 1 : 0;
        // Logs only when the value differs from the one last logged.
        if (Interlocked.Exchange(ref _allowSoundLogged, allowSound) != allowSound)
        {
            Log.Write(allowSound == 1
                ? "Let viewers hear sound: switched on"
                : "Let viewers hear sound: switched off, sound stops for every viewer");
        }
        SoundHub.Review();
        foreach (var session in Sessions)
        {
            if (session.WantsSound)
            {
                session.ReviewSound();
            }
        }
    }

    /// <summary>
    /// SessionsChanged fires only when the session was actually removed, so repeated calls add
    /// nothing.
    /// </summary>
    internal void Unregister(HostSession s)
    {
        bool removed;
        lock (_sessions)
        {
            removed = _sessions.Remove(s);
        }
        if (removed)
        {
            SessionsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Blocks until every session's Close has returned.
    /// </summary>
    public void CloseAll(string reason, int? flushMs = null)
    {
        //In parallel, so sessions do not wait out each other's flush.
        Parallel.ForEach(Sessions, s => s.Close(reason, flushMs));
    }

    public void Dispose()
    {
        Stop(2500);
    }

    /// <summary>
    /// Setting _disposed under _pending makes Stop run once and makes TryBeginHandshake and
    /// BeginHandshake see it consistently. Listener errors are ignored, the handshake snapshot is
    /// aborted outside the lock, and sound stops before sessions close.
    /// </summary>
    public void Stop(int flushMs)
    {
        HostSession[] shaking;
        lock (_pending)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            shaking = _handshaking.ToArray();
        }
        try
        {
            _listener?.Stop();
        }
        catch
        {
        }
        foreach (var session in shaking)
        {
            session.AbortHandshake("The remote computer closed QuaraTra.");
        }
        SoundHub.Dispose();
        CloseAll("The remote computer closed QuaraTra.", flushMs);
    }

    /// <summary>
    /// The same text Stop passes, used by BeginHandshake for sessions that arrive after Stop.
    /// </summary>
    internal const string StopReason = "The remote computer closed QuaraTra.";
}
