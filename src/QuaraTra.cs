/*
 * Keeps a list of other instances of the program, found by exchanging UDP announcements, and makes
 * a locked-down copy of the program for elevated runs. Discovery binds one socket and sends a
 * question right away and then on each timer tick. The question goes to subnet broadcasts and to
 * single addresses from settings, Tailscale and callers. A receive loop parses the answers into a
 * concurrent peer dictionary. Ticks drop peers that stay silent past the expiry, and bursts of
 * changes are merged into one Changed event. ElevatedCopy is used in order: Make creates the copy
 * in a fresh folder, Hold pins it and checks the folder, and Remove deletes the folder afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraTra
{
    /// <summary>
    /// Owns the socket and the timer. Dispose sends a goodbye, stops the timer and closes the
    /// socket, and the receive loop then ends on the disposed socket.
    /// </summary>
    sealed class Discovery : IDisposable
    {
        /// <summary>
        /// A packet whose M field differs from this is dropped, so other traffic on the port is
        /// ignored.
        /// </summary>
        const string Magic = "QuaraTra";
        /// <summary>
        /// Caps the peer list, the LAN-move bookkeeping and the number of direct targets taken from
        /// each address list.
        /// </summary>
        const int MaxPeers = 256;
        const int MaxPeersPerAddress = 4;
        const long LanAfterMs = 2000;
        const long HwAfterMs = 10000;
        /// <summary>
        /// With the 2-second tick, a normal instance drops a peer after about 7 seconds without a
        /// packet. A quiet instance asks at random 1.3 to 2.7 second intervals and keeps peers for
        /// 30 seconds.
        /// </summary>
        static readonly TimeSpan Expiry = TimeSpan.FromSeconds(7);
        static readonly TimeSpan QuietExpiry = TimeSpan.FromSeconds(30);

        /// How long a silent peer stays listed.
        internal TimeSpan PeerExpiry => Quiet ? QuietExpiry : Expiry;

        /// Whether this computer opens incoming connections itself. A computer that only asks doesn't.
        public bool CanHost { get; }

        public event Action Changed;

        /// A computer finally said goodbye (not the timeout), with its id.
        public event Action<string> SaidGoodbye;

        /// <summary>
        /// The first call arms a 200 ms delay, and later calls return at once until it fires, so a
        /// burst of ten changes yields one Changed event. The flag is cleared before the handlers
        /// run, so a change made during a handler schedules another event instead of being lost.
        /// </summary>
        void RaiseChanged()
        {
            if (Interlocked.Exchange(ref _changePending, 1) == 1) return;
            Task.Delay(200).ContinueWith(_ =>
            {
                Volatile.Write(ref _changePending, 0);
                if (!_disposed) Changed?.Invoke();
            });
        }

        /// <summary>
        /// Listed peers by id. The receive loop writes them and ticks remove them, so they are
        /// touched only through atomic dictionary operations.
        /// </summary>
        readonly ConcurrentDictionary<string, Peer> _peers = new();
        /// <summary>
        /// For each manual host name: the last resolved IPv4 address, which is null after a failed
        /// lookup, when that lookup finished, and the count of consecutive failures. All of it is
        /// guarded by locking this dictionary.
        /// </summary>
        readonly Dictionary<string, (System.Net.IPAddress ip, DateTime at, int failures)> _manualCache = new();
        /// <summary>
        /// Host names whose lookup is in flight, guarded by the _manualCache lock, so a slow name
        /// isn't resolved twice at once.
        /// </summary>
        readonly HashSet<string> _resolving = new();
        readonly Dictionary<System.Net.IPEndPoint, long> _lastReply = new(); // whose question we answered, once a second
        /// <summary>
        /// For each id and LAN address: when a Tailscale-listed computer was first heard there in
        /// an unbroken run, and when it was last heard. MovesToLan reads and updates it.
        /// </summary>
        readonly Dictionary<(string id, System.Net.IPAddress address), (long since, long heard)> _onLan = new();
        long _sameIdSince = long.MinValue / 2; // when our own id was first heard from another computer
        readonly Settings _settings;
        readonly Func<string> _user;
        readonly Func<Announcement> _quietAs; // what a computer that only checks says at the door
        readonly Func<IEnumerable<string>> _alsoAsk; // addresses a quiet instance must still ask, the ones it found for outgoing tries
        readonly System.Net.Sockets.UdpClient _udp;
        readonly Timer _timer;
        volatile bool _disposed;
        int _ticking; // a tick runs as long as it takes, and after a standby they all arrive at once: one at a time, and one is enough
        int _changePending;
        bool _sameIdLogged;
        public bool Quiet => _quietAs != null;

        // The port that isn't the well-known discovery one: only the quiet instance asks
        internal int LocalPort => ((System.Net.IPEndPoint)_udp.Client.LocalEndPoint).Port;

        /// <summary>
        /// Passing quietAs selects quiet mode. The instance then binds a random port, answers no
        /// questions and announces what quietAs returns instead of the settings.
        /// </summary>
        public Discovery(Settings settings, bool canHost = true, Func<string> user = null,
            Func<Announcement> quietAs = null, Func<IEnumerable<string>> alsoAsk = null)
        {
            _settings = settings;
            CanHost = canHost;
            _user = user ?? (() => Environment.UserName);
            _quietAs = quietAs;
            _alsoAsk = alsoAsk;
            _udp = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork);
            // If any socket setup step throws, the socket is closed before the exception escapes,
            // so no half-configured port stays bound.
            try
            {
                if (!Quiet && OperatingSystem.IsWindows())
                    // A shared port: a leftover copy of an older version holds it, and fails without this
                    _udp.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket,
                        System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                // Port 0 lets the system pick a free port for a quiet instance, so it can run
                // beside a normal instance that holds the discovery port.
                _udp.Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any,
                    Quiet ? 0 : Proto.DiscoveryPort));
                _udp.EnableBroadcast = true;
                // The interface each message arrived on: with several network cards, the answer must
                // carry the hardware address of the one it came in on.
                try { _udp.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP,
                    System.Net.Sockets.SocketOptionName.PacketInformation, true); }
                catch (System.Net.Sockets.SocketException) { }
            }
            catch { _udp.Dispose(); throw; }
            if (OperatingSystem.IsWindows())
            {
                // Without this, a UDP port that answers nothing aborts the receive with ICMP
                // port-unreachable errors.
                try { _udp.Client.IOControl(unchecked((int)0x9800000C), new byte[4], null); }
                catch { /* not this stack */ }
            }
            // Neither task is awaited. Both run on the thread pool, so the first question goes out
            // at once instead of waiting for the first tick.
            Task.Run(ReceiveLoop);
            Task.Run(() => SendToAll("q"));
            // The period is Infinite, so the timer fires once, and Tick re-arms it in its finally
            // block. The next tick is therefore scheduled only after the current one has ended.
            _timer = new Timer(_ => Tick(), null, NextTick(), Timeout.Infinite);
        }

        /// <summary>
        /// A sorted copy, ignoring case, so callers can iterate it while the dictionary keeps
        /// changing.
        /// </summary>
        public List<Peer> Snapshot() => _peers.Values
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        public void Refresh() => Task.Run(() => SendToAll("q"));

        void Tick()
        {
            // Only one tick runs at a time. A tick that finds another running returns at once
            // without re-arming the timer, since the running tick re-arms it in its finally block.
            if (_disposed || Interlocked.Exchange(ref _ticking, 1) == 1) return;
            try
            {
                _settings.ReloadIfChanged();
                SendToAll("q");
                // A monotonic tick count, unaffected by changes to the clock. Example: with the
                // normal 7000 ms expiry, a peer last seen at 10000 is removed by the first tick
                // after 17000.
                long now = Environment.TickCount64, expiry = (long)PeerExpiry.TotalMilliseconds;
                bool removed = false;
                // Removing entries while iterating a ConcurrentDictionary is allowed. A removal
                // counts only when this tick actually took the entry out.
                foreach (Peer p in _peers.Values)
                    if (now - p.SeenTick > expiry && _peers.TryRemove(p.Id, out _))
                        removed = true;
                if (removed) RaiseChanged();
            }
            catch (Exception e) { Log.Write("Discovery tick: " + e.Message); }
            finally
            {
                Volatile.Write(ref _ticking, 0);
                // A Dispose that races between the check and Change is caught as
                // ObjectDisposedException.
                if (!_disposed) try { _timer.Change(NextTick(), Timeout.Infinite); }
                catch (ObjectDisposedException) { }
            }
        }
        int NextTick() => Quiet ? Random.Shared.Next(1300, 2700) : 2000; // quiet instances don't all ask in step

        /// <summary>
        /// The JSON wire format. No naming policy is set, so properties are written under their own
        /// names: M, V, T and so on.
        /// </summary>
        sealed class Packet
        {
            public string M { get; set; } = Magic;
            public int V { get; set; } = 2;
            public string T { get; set; } = "b"; // q: who's there, b: answer, x: going away
            // What a computer announces about itself.
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string User { get; set; } = "";
            public int Port { get; set; }
            /// <summary>
            /// Inc, Pw and Ask carry the announcement's accepts-incoming, has-password and
            /// asks-permission flags, as Build maps them.
            /// </summary>
            public bool Inc { get; set; }
            public bool Pw { get; set; }
            public bool Ask { get; set; }
            // The sender's hardware address on the receiver's network, for waking it
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string Hw { get; set; }
        }

        /// <summary>
        /// A quiet instance announces what _quietAs returns under this computer's id. Others build
        /// the announcement from settings, with the user name from _user.
        /// </summary>
        internal byte[] Build(string type, string hw = null) => _quietAs != null
            ? Build(_quietAs(), _settings.DeviceId, type, hw)
            : Build(_settings, CanHost, type, hw, _user());
        internal static byte[] Build(Settings settings, bool canHost, string type, string hw)
            => Build(settings, canHost, type, hw, Environment.UserName);
        /// <summary>
        /// Incoming connections are advertised only when this instance can host and the settings
        /// allow incoming.
        /// </summary>
        internal static byte[] Build(Settings settings, bool canHost, string type, string hw, string user)
            => Build(new Announcement(settings.DisplayName, user,
                       canHost && settings.AllowIncoming, settings.HasPassword, settings.AskPermission),
                     settings.DeviceId, type, hw);
        /// <summary>
        /// A goodbye packet never carries a hardware address. Port is always the fixed listen port.
        /// </summary>
        static byte[] Build(Announcement a, string id, string type, string hw)
            => JsonSerializer.SerializeToUtf8Bytes(new Packet
        {
            T = type, Hw = type == "x" ? null : hw, Id = id,
            Name = a.Name, User = a.User, Port = Proto.ListenPort,
            Inc = a.AcceptsIncoming, Pw = a.HasPassword, Ask = a.AsksPermission,
        });

        /// <summary>
        /// With resolve false, no new DNS lookups start, and names are sent to only when their
        /// address is already cached.
        /// </summary>
        void SendToAll(string type, bool resolve = true)
        {
            if (_disposed) return; // a queued tick won't reach the disposed socket
            byte[] own = Build(type); // the announcement without a hardware address
            // Each broadcast address gets its own packet, so the hardware address in it belongs to
            // the adapter on that subnet. An adapter without one gets the shared packet.
            foreach (System.Net.IPAddress bc in NetUtil.BroadcastAddresses())
            {
                string hw = NetUtil.HardwareAddressFor(bc); // the adapter's own address on that subnet
                SendTo(hw != null ? Build(type, hw) : own,
                       new System.Net.IPEndPoint(bc, Proto.DiscoveryPort));
            }
            // Single computers are asked directly: a goodbye stays a goodbye, anything else is a question
            string list = type == "x" ? "x" : "q";
            // Reuses the packet already built when the list type matches the type asked for, as it
            // does for "q" and "x".
            byte[] listOwn = list == type ? own : Build(list);
            // A set, so a computer named in several sources gets one packet per round.
            var targets = new HashSet<System.Net.IPAddress>(ManualAddresses(resolve));
            if (_settings.FindTailscalePeers)
                foreach (Tailscale.Device d in Tailscale.Devices())
                    targets.Add(d.Address);
            targets.UnionWith(LanTargets(_settings.KnownHostsSnapshot().Select(k => k.Address)));
            // A failure in the caller's address list is logged, and the round goes on with the
            // other targets.
            if (_alsoAsk != null)
                try { targets.UnionWith(LanTargets(_alsoAsk() ?? Enumerable.Empty<string>())); }
                catch (Exception e) { Log.Write("Discovery: the addresses to ask too: " + e.Message); }
            foreach (System.Net.IPAddress ip in targets)
            {
                string hw = NetUtil.HardwareAddressFor(ip);
                SendTo(hw != null ? Build(list, hw) : listOwn, new System.Net.IPEndPoint(ip, Proto.DiscoveryPort));
            }
        }

        // The IPv4 LAN addresses among the ones given, each once and at most MaxPeers of them
        internal static List<System.Net.IPAddress> LanTargets(IEnumerable<string> addresses)
        {
            var targets = new List<System.Net.IPAddress>();
            foreach (string s in addresses)
                if (System.Net.IPAddress.TryParse(s, out var ip)
                    && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && NetUtil.IsLan(ip) && !targets.Contains(ip))
                {
                    targets.Add(ip);
                    if (targets.Count == MaxPeers) break;
                }
            return targets;
        }

        /// <summary>
        /// Send failures are swallowed, so one bad target doesn't stop the rest of the round.
        /// </summary>
        void SendTo(byte[] data, System.Net.IPEndPoint ep)
        {
            try { _udp.Send(data, data.Length, ep); }
            catch (Exception) { /* an address or network adapter that's gone away */ }
        }

        // How long a resolved name is used before dns is asked again.
        static readonly TimeSpan ResolveRefresh = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Literal addresses are returned at once, and names return their cached address. Lookups
        /// run on other threads and feed only later rounds.
        /// </summary>
        IEnumerable<System.Net.IPAddress> ManualAddresses(bool resolve)
        {
            var peers = new List<System.Net.IPAddress>();
            foreach (string m in _settings.ManualHostsSnapshot())
            {
                string host = m;
                int colon = m.LastIndexOf(':');
                // Example: "nas:4000" becomes "nas", while "fe80::1", with several colons, is left
                // whole.
                if (colon > 0 && m.IndexOf(':') == colon) host = m[..colon]; // no IPv6 address has got only one colon
                if (System.Net.IPAddress.TryParse(host, out System.Net.IPAddress fixedIp))
                    peers.Add(fixedIp);
                else
                {
                    lock (_manualCache)
                    {
                        bool known = _manualCache.TryGetValue(host, out var cache);
                        if (known && cache.ip != null) peers.Add(cache.ip); // the last known address meanwhile
                        // dns can stall for these many seconds, so keep asking from its own thread and once at a time
                        if (!resolve || _resolving.Contains(host)) continue;
                        // A name that failed is tried again after 1, 2, 4, 8 and then every 10 minutes.
                        TimeSpan retry = cache.ip != null ? ResolveRefresh
                            : TimeSpan.FromMinutes(Math.Min(10, 1 << Math.Min(Math.Max(cache.failures - 1, 0), 4)));
                        // Example: after 3 failures the exponent is 2, so the next lookup waits 4
                        // minutes. From 5 failures on, 1<<4 = 16 is capped at 10. A name that was
                        // never looked up isn't known and is resolved right away.
                        if (known && DateTime.UtcNow - cache.at < retry) continue;
                        // Marked inside the lock, so a concurrent round skips the name. Resolve
                        // unmarks it when the lookup ends.
                        _resolving.Add(host);
                    }
                    Task.Run(() => Resolve(host));
                }
            }
            return peers;
        }

        /// <summary>
        /// Takes the first IPv4 address. A failed lookup is stored as a null address with one more
        /// failure, so ManualAddresses stops listing the name and retries it on the backoff.
        /// </summary>
        void Resolve(string host)
        {
            System.Net.IPAddress ip = null;
            try
            {
                ip = System.Net.Dns.GetHostAddresses(host)
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            }
            catch { /* no such host, or dns refused */ }
            bool moved;
            lock (_manualCache)
            {
                _resolving.Remove(host);
                _manualCache.TryGetValue(host, out var old);
                // moved is true only for a new non-null address that differs from the cached one.
                // That address is then asked at once instead of waiting for the next tick.
                moved = ip != null && !ip.Equals(old.ip);
                _manualCache[host] = (ip, DateTime.UtcNow, ip != null ? 0 : old.failures + 1);
            }
            if (moved && !_disposed) SendTo(Build("q"), new System.Net.IPEndPoint(ip, Proto.DiscoveryPort));
        }

        async Task ReceiveLoop()
        {
            // 64 KiB is enough for any UDP datagram, so none is cut short. Handle then drops
            // anything over 4096 bytes.
            byte[] buffer = new byte[65536];
            var any = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
            // Counts consecutive failures. Example: the third error in a row waits 150 ms, the
            // tenth 500 ms, and from the twentieth on the wait stays at 1 second. Any successful
            // receive resets the count.
            int errors = 0;
            while (!_disposed)
            {
                System.Net.Sockets.SocketReceiveMessageFromResult r;
                try
                {
                    r = await _udp.Client.ReceiveMessageFromAsync(buffer,
                        System.Net.Sockets.SocketFlags.None, any).ConfigureAwait(false);
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception e)
                {
                    // If the network adapter stalls, the next one throws right away, without awaiting
                    if (e is not System.Net.Sockets.SocketException) Log.Write("Discovery receive: " + e.Message);
                    if (++errors >= 3) await Task.Delay(Math.Min(50 * errors, 1000)).ConfigureAwait(false);
                    continue;
                }
                errors = 0;
                // The packet information gives the local address the datagram arrived on, used for
                // the source check, and the interface index, used for the reply's hardware
                // address. A bad packet is swallowed, so it never ends the loop.
                try { Handle(new ReadOnlySpan<byte>(buffer, 0, r.ReceivedBytes),
                             (System.Net.IPEndPoint)r.RemoteEndPoint, r.PacketInformation.Address, r.PacketInformation.Interface); }
                catch { /* malformed packet */ }
            }
        }

        /// <summary>
        /// When the local destination is known, sender and destination are checked together. When
        /// it is unknown or Any, only the sender is checked.
        /// </summary>
        static bool IsAllowed(System.Net.IPAddress from, System.Net.IPAddress to) =>
            to is not null && !to.Equals(System.Net.IPAddress.Any)
                ? NetUtil.IsAllowedPeer(from, to)
                : NetUtil.IsAllowedSource(from); // the address the datagram was handed over on isn't known: within the addresses of our own

        /// <summary>
        /// The entry point for received datagrams. Heard takes the time as a parameter, so it can
        /// also be driven with chosen ticks.
        /// </summary>
        internal void Handle(ReadOnlySpan<byte> data, System.Net.IPEndPoint from, System.Net.IPAddress to, int arrivedOn = -1)
        {
            if (data.Length > 4096 || !IsAllowed(from.Address, to)) return;
            Heard(data, from, arrivedOn, Environment.TickCount64);
        }
        internal void Heard(ReadOnlySpan<byte> data, System.Net.IPEndPoint from, int arrivedOn, long nowTick)
        {
            if (data.Length > 4096) return; // unreachable from the listening loop too, but a direct caller mustn't be able to parse MBs of json
            // Deserialize throws on malformed JSON, and the receive loop catches it.
            Packet p = JsonSerializer.Deserialize<Packet>(data);
            if (p == null || p.M != Magic || string.IsNullOrEmpty(p.Id)) return;
            // Our own echo (broadcast over each adapter) and a computer copied with the same settings
            // carry our id: it must not be listed.
            if (p.Id == _settings.DeviceId)
            {
                OwnIdFrom(from.Address.IsIPv4MappedToIPv6 ? from.Address.MapToIPv4() : from.Address, p.Name);
                return;
            }
            // Only the id format given out is accepted.
            if (!Settings.IsValidDeviceId(p.Id)) return;
            // A goodbye removes a peer only when it comes from the address the peer is listed at,
            // so a goodbye from any other address leaves it listed.
            if (p.T == "x")
            {
                // The IPv4 address, not its IPv6-mapped form.
                var nearAddress = from.Address.IsIPv4MappedToIPv6 ? from.Address.MapToIPv4() : from.Address;
                if (_peers.TryGetValue(p.Id, out var listed) && listed.Address.Equals(nearAddress)
                    && _peers.TryRemove(p.Id, out _)) { RaiseChanged(); SaidGoodbye?.Invoke(p.Id); }
                return;
            }
            // A question is answered at most once a second per sender; a quiet instance doesn't answer
            if (p.T == "q" && !Quiet)
            {
                bool first;
                lock (_lastReply)
                {
                    // Keyed by the full endpoint, port included, so a quiet instance on its own
                    // port and the normal one at the same address are answered separately.
                    // Example: questions at 0, 600 and 1200 ms get answers at 0 and 1200.
                    first = !_lastReply.TryGetValue(from, out long last) || nowTick - last > 1000;
                    if (first) _lastReply[from] = nowTick;
                    if (_lastReply.Count > 1024) _lastReply.Clear(); // a scan of many senders mustn't grow it forever
                }
                // arrivedOn is 0 or below when the interface is unknown, and is passed on as -1.
                if (first) SendTo(Build("b", NetUtil.HardwareAddressFor(from.Address, arrivedOn > 0 ? arrivedOn : -1)), from);
            }
            DateTime seen = DateTime.UtcNow;
            var address = from.Address.IsIPv4MappedToIPv6 ? from.Address.MapToIPv4() : from.Address;
            // A new id: an address keeps at most MaxPeersPerAddress ids, the longest silent ones go,
            // and a full list makes room only for a known computer.
            if (!_peers.ContainsKey(p.Id))
            {
                // Example: an address that already lists 4 ids loses its longest-silent one here,
                // so with the new id it again holds 4. With 3 or fewer, none goes.
                var atAddress = _peers.Values.Where(x => x.Address.Equals(address)).OrderBy(x => x.SeenTick).ToList();
                for (int i = 0; i <= atAddress.Count - MaxPeersPerAddress; i++) _peers.TryRemove(atAddress[i].Id, out _);
                // When the list is full and the id isn't a known computer, the packet is dropped
                // before anything is listed.
                if (_peers.Count >= MaxPeers && !MakeRoomFor(p.Id)) return;
            }
            // Name and user are cleaned with limits of 64 and 48. A port outside 1..65535 falls
            // back to 47811.
            var heard = new Peer(p.Id, NetUtil.CleanName(p.Name, 64, "Unknown"),
                NetUtil.CleanName(p.User, 48, ""), address,
                p.Port is > 0 and < 65536 ? p.Port : Proto.TcpPort,
                p.Inc, p.Pw, p.Ask, seen, seen)
                { SeenTick = nowTick, AddressTick = nowTick };
            // A listed id keeps its address while it was heard there within the last five seconds,
            // unless it moves from Tailscale to the LAN.
            if (_peers.TryGetValue(p.Id, out var prev) && !prev.Address.Equals(address)
                && nowTick - prev.AddressTick < 5000 && !MovesToLan(prev, heard)) return;
            // earlier is null for an id that isn't listed yet.
            Peer earlier = prev;
            // An address belongs to a single computer at any one time, so a hardware address said
            // at another address isn't carried over.
            Peer sameAddress = earlier is not null && earlier.Address.Equals(address) ? earlier : null;
            // Hardware addresses are taken only from LAN senders. Any other sender gets none of
            // its own.
            string hwSaid = NetUtil.IsLan(address) ? WakeOnLan.Normalize(p.Hw) : null;
            // A hardware address that wasn't said this time is the one said before at this address; a new
            // one is taken over only once it has been said for HwAfterMs.
            if (hwSaid == null) hwSaid = sameAddress?.HwSaid;
            // Example: a peer at one address uses Hw A and says B at tick 100000. since becomes
            // 100000 and Hw stays A. If B is still being said at 110000, since is kept and Hw
            // becomes B. Saying A again in between resets since.
            long since = sameAddress != null && hwSaid == sameAddress.HwSaid
                ? sameAddress.HwSaidTick : nowTick;
            string hw = hwSaid != null && (hwSaid == earlier?.Hw // already the one in use
                || nowTick - since >= HwAfterMs) // said for long enough
                    ? hwSaid : sameAddress?.Hw;
            var n = heard with { Hw = hw, HwSaid = hwSaid, HwSaidTick = since };
            _peers[p.Id] = n;
            // earlier gets this packet's timestamps before the record comparison, so a packet that
            // only refreshes the times raises no Changed.
            if (earlier is null || earlier with { LastSeen = seen, AddressSeen = seen, SeenTick = nowTick, AddressTick = nowTick } != n)
                RaiseChanged();
        }

        // A full list makes room only for a known computer, by dropping the longest silent unknown one.
        bool MakeRoomFor(string id)
        {
            // Only a computer that the settings know may take another's place. The result is false
            // when no unknown peer is left to drop.
            if (!_settings.KnowsComputer(id)) return false;
            Peer oldest = _peers.Values
                .Where(x => !_settings.KnowsComputer(x.Id)).MinBy(x => x.SeenTick);
            return oldest is not null && _peers.TryRemove(oldest.Id, out _);
        }

        // A computer listed over Tailscale that is heard on the LAN with all the rest the same moves
        // to the LAN address once it has been heard there for LanAfterMs.
        bool MovesToLan(Peer listed, Peer heard)
        {
            // Qualifies only a peer listed at a Tailscale address that is now heard at a LAN
            // address outside that range.
            if (!NetUtil.IsTailscaleRange(listed.Address) || NetUtil.IsTailscaleRange(heard.Address)
                || !NetUtil.IsLan(heard.Address)) return false;
            var key = (heard.Id, heard.Address);
            lock (_onLan)
            {
                // Any difference in the announced details ends the run and forgets it.
                if (!(heard.Name == listed.Name && heard.User == listed.User && heard.Port == listed.Port
                      && heard.AcceptsIncoming == listed.AcceptsIncoming && heard.HasPassword == listed.HasPassword
                      && heard.AsksPermission == listed.AsksPermission))
                { _onLan.Remove(key); return false; }
                // A run continues while each LAN packet follows the last one within 5 seconds.
                // Example: LAN packets at 0 and 2000 ms; at 2000 the run began at 0, and 2000
                // minus 0 reaches LanAfterMs, so the move is allowed.
                long since = _onLan.TryGetValue(key, out var s) && heard.SeenTick - s.heard <= 5000
                    ? s.since : heard.SeenTick;
                if (heard.SeenTick - since >= LanAfterMs) { _onLan.Remove(key); return true; }
                if (_onLan.Count >= MaxPeers) _onLan.Clear(); // a bare scan of the subnet would keep it forever
                _onLan[key] = (since, heard.SeenTick);
                return false;
            }
        }

        // An own id on two computers: a settings folder copied by hand, or a disk image. It is logged once.
        void OwnIdFrom(System.Net.IPAddress sender, string name)
        {
            // Loopback and this computer's own addresses mark our own broadcast echo. Once the
            // message has been logged, nothing more is checked.
            if (_sameIdLogged || System.Net.IPAddress.IsLoopback(sender) || NetUtil.LocalIPv4().Contains(sender)) return;
            // Heard again only within twelve seconds is a reply crossing our own question; after thirty
            // seconds of silence it starts over. In between, another computer keeps using the id.
            long now = Environment.TickCount64;
            // _sameIdSince starts at long.MinValue / 2, so the first subtraction can't overflow
            // and counts as a long silence. Example: hearing the id at 0 s starts the run, at 5 s
            // it is ignored, and at 15 s it is logged. If nothing comes until 40 s, the run starts
            // over.
            if (now - _sameIdSince > 30000) { _sameIdSince = now; return; }
            if (now - _sameIdSince < 12000) return;
            _sameIdLogged = true;
            Log.Write($"The computer at {sender} (\"{NetUtil.CleanName(name ?? "", 64, "Unknown")}\") announces itself with this computer's id, so the two " +
                      "don't list each other and other computers list only one of them. That comes from a copied settings folder or a cloned disk: each computer needs QuaraTra settings of its own.");
        }

        /// <summary>
        /// The goodbye goes out before _disposed is set, because SendToAll returns at once after
        /// that. resolve is false, so no new DNS lookups start on the way out. A failure in the
        /// goodbye doesn't stop the cleanup.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            if (!Quiet) try { SendToAll("x", false); } catch { }
            _disposed = true;
            _timer.Dispose();
            _udp.Dispose();
        }
    }

    /// <summary>Places a copy of the program in a folder of its own, for running it elevated.</summary>
    static class ElevatedCopy
    {
        /// Whether a copy is to be made: only for a single-file build that isn't the installed file itself.
        public static bool Needed(string exe, string installedExe, bool singleFile)
            => singleFile && !string.Equals(Path.GetFullPath(exe), Path.GetFullPath(installedExe), StringComparison.OrdinalIgnoreCase);

        /// Copies the program into a new folder, where besides the system and the administrators only the
        /// current account and the owner may read, run and, for the current account, delete it.
        public static string Make(string exe, string parent, Func<string, Stream> open = null)
        {
            // A random 32-digit folder name gives each copy a new folder. CreateNew below throws
            // instead of reusing an existing file.
            string folder = Path.Combine(parent, "QuaraTra-" + Guid.NewGuid().ToString("N")),
                   copy = Path.Combine(folder, Path.GetFileName(exe));
            // Created outside the try block, so a failure here leaves nothing for Remove to
            // delete.
            string home = Directory.CreateDirectory(folder).FullName;
            try
            {
                // open lets a caller supply the source stream instead of the file on disk. On
                // Windows, the file gets the rules from Shut.File at the moment it is created.
                using (Stream source = open?.Invoke(exe) ?? File.OpenRead(exe))
                using (FileStream target = OperatingSystem.IsWindows()
                    ? new FileInfo(copy).Create(FileMode.CreateNew,
                        System.Security.AccessControl.FileSystemRights.ReadData | System.Security.AccessControl.FileSystemRights.WriteData | System.Security.AccessControl.FileSystemRights.AppendData | System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes | System.Security.AccessControl.FileSystemRights.ReadAttributes | System.Security.AccessControl.FileSystemRights.WriteAttributes | System.Security.AccessControl.FileSystemRights.ReadPermissions | System.Security.AccessControl.FileSystemRights.Synchronize,
                        FileShare.None, 80 * 1024, FileOptions.None, Shut.File())
                    : new FileStream(copy, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    source.CopyTo(target);
                    // Flush(true) writes the data through to disk before the copy is returned.
                    target.Flush(true);
                }
                if (OperatingSystem.IsWindows())
                    new DirectoryInfo(home).SetAccessControl(Shut.Folder());
                return copy;
            }
            catch { Remove(copy, 1); throw; }
        }

        /// Holds the copy open for reading while the elevated copy runs, and makes sure nothing
        /// else was put next to it.
        public static FileStream Hold(string copy)
        {
            // FileShare.Read lets others read and run the copy but refuses writing or deleting it
            // through other handles while held stays open.
            var held = new FileStream(copy, FileMode.Open, FileAccess.Read, FileShare.Read);
            string home = Path.GetDirectoryName(copy);
            // Compares full paths against the copy's path alone, so any extra file or folder, or a
            // missing copy, fails the check.
            if (!Directory.GetFileSystemEntries(home).Select(Path.GetFullPath)
                    .SequenceEqual(new[] { Path.GetFullPath(copy) }))
            { held.Dispose(); throw new IOException("Something besides the program was put into " + home); }
            return held;
        }

        /// Deletes the copy's folder with all that is in it, trying again while the elevated copy may
        /// still be holding it as it shuts down.
        public static void Remove(string copy, int tries = 20)
        {
            string folder = Path.GetDirectoryName(copy);
            // With the default 20 tries, this waits up to 19 times 100 ms before logging. Make
            // passes 1, so a failed copy is removed with a single attempt and no wait. Only IO and
            // access errors are retried; any other exception escapes.
            for (int i = 0; i < tries; i++)
                try
                {
                    // Checking Exists first makes removing a folder that is already gone count as
                    // a success.
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    break;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    if (i + 1 < tries) Thread.Sleep(100);
                    else Log.Write("The elevated copy " + copy + " could not be deleted: " + e.Message);
                }
        }

        /// The rights on the copy and its folder: full control for the system and the administrators,
        /// reading, running and deleting for the current account, reading and running for the owner.
        /// Nothing is inherited.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        static class Shut
        {
            /// <summary>
            /// Reading and running without writing. ListDirectory is the same right as reading a
            /// file's data.
            /// </summary>
            const System.Security.AccessControl.FileSystemRights Look = System.Security.AccessControl.FileSystemRights.ListDirectory
                | System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes
                | System.Security.AccessControl.FileSystemRights.ExecuteFile
                | System.Security.AccessControl.FileSystemRights.ReadAttributes
                | System.Security.AccessControl.FileSystemRights.ReadPermissions
                | System.Security.AccessControl.FileSystemRights.Synchronize;

            public static System.Security.AccessControl.FileSecurity File()
            {
                var security = new System.Security.AccessControl.FileSecurity();
                Fill(security, System.Security.AccessControl.InheritanceFlags.None);
                return security;
            }

            public static System.Security.AccessControl.DirectorySecurity Folder()
            {
                var security = new System.Security.AccessControl.DirectorySecurity();
                Fill(security, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit);
                return security;
            }

            static void Fill(System.Security.AccessControl.FileSystemSecurity security,
                System.Security.AccessControl.InheritanceFlags inherit)
            {
                // Shields the rules from inheritance and discards the inherited ones, so only the
                // rules added below apply.
                security.SetAccessRuleProtection(true, false);
                // The system and the administrators get full control. On the folder, these two
                // rules also pass to the items inside it.
                foreach (var trustee in new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid,
                                                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid })
                    security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                        new System.Security.Principal.SecurityIdentifier(trustee, null),
                        System.Security.AccessControl.FileSystemRights.FullControl, inherit,
                        System.Security.AccessControl.PropagationFlags.None,
                        System.Security.AccessControl.AccessControlType.Allow));
                // When no user id is available, the current account gets no rule of its own.
                var ours = System.Security.Principal.WindowsIdentity.GetCurrent().User;
                if (ours is not null)
                    security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                        ours, Look | System.Security.AccessControl.FileSystemRights.Delete,
                        System.Security.AccessControl.InheritanceFlags.None,
                        System.Security.AccessControl.PropagationFlags.None,
                        System.Security.AccessControl.AccessControlType.Allow));
                // Like the current account's rule, this one isn't inherited by items in the
                // folder.
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier("S-1-3-4"), Look,
                    System.Security.AccessControl.InheritanceFlags.None,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            }
        }
    }
}
