/*
 * Connects the host to PulseAudio, libjpeg-turbo and logind's command-line tools. PulseSimple
 * opens PulseAudio simple-API streams that move 20 ms float blocks. PulseSoundSource runs one
 * capture thread per Start, which reads those blocks from the default output's monitor and hands
 * them to a callback. A static PulseGate, shared by every capture run, keeps repeated failures to
 * one log line. SessionLock picks a logind session through LockTarget, asks it to lock and polls
 * for confirmation, while TurboJpeg and TurboJpegDecoder each keep a static pool of native handles
 * that later calls reuse.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using QuaraTra.Host;

namespace QuaraTra.Linux;

/// The PulseAudio simple API, loaded at run time from its soname, libpulse-simple.so.0. Capture records
/// the default output's monitor and delivers it as blocks, and playback writes blocks back out; the
/// whole client is pa_simple_new, pa_simple_read and pa_simple_write.
internal static class PulseSimple
{
    /// <summary>
    /// The stream calls come from this library, but pa_strerror comes from libpulse itself, so
    /// Installed checks that both load.
    /// </summary>
    const string Simple = "libpulse-simple.so.0";
    const string Pulse = "libpulse.so.0";

    //pulse/def.h: PA_STREAM_PLAYBACK, PA_STREAM_RECORD and PA_SAMPLE_FLOAT32LE (little-endian float32).
    const int PA_STREAM_PLAYBACK = 1;
    const int PA_STREAM_RECORD = 2;
    /// <summary>
    /// Open always asks for this format at 48000 Hz with two channels, so every block holds
    /// interleaved left and right floats.
    /// </summary>
    const int PA_SAMPLE_FLOAT32LE = 5;

    /// 48 kHz stereo float blocks of 20 ms.
    public const int BlockFloats = 1920;
    /// <summary>
    /// 1920 floats are 960 stereo frames, which is 20 ms at 48000 frames a second; at four bytes a
    /// float, a block is 7680 bytes, and that is the length every Read and Write passes to the
    /// server.
    /// </summary>
    public const int BlockBytes = BlockFloats * sizeof(float);

    /// <summary>
    /// Sequential layout matches pa_sample_spec, whose fields are format, rate and channel count in
    /// that order; a pointer to it goes straight to pa_simple_new.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SampleSpec
    {
        public int Format;
        public uint Rate;
        public byte Channels;
    }

    /// pa_buffer_attr of pulse/def.h: maxlength, tlength, prebuf, minreq, fragsize, all in bytes.
    /// uint.MaxValue leaves a field to the server.
    [StructLayout(LayoutKind.Sequential)]
    private struct BufferAttr
    {
        public uint MaxLength;
        public uint TLength;
        public uint PreBuf;
        public uint MinReq;
        public uint FragSize;
    }

    /// <summary>
    /// Returns 0 on failure and fills error; a null server or device selects the default, and a
    /// zero channel map keeps the default mapping.
    /// </summary>
    [DllImport(Simple)]
    private static extern unsafe nint pa_simple_new([MarshalAs(UnmanagedType.LPUTF8Str)] string server,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int direction,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string device, [MarshalAs(UnmanagedType.LPUTF8Str)] string stream,
        SampleSpec* spec, nint channelMap, BufferAttr* attr, int* error);

    /// <summary>
    /// Blocks until the full byte count has been read; a negative result means the stream failed,
    /// and error then holds the code.
    /// </summary>
    [DllImport(Simple)]
    private static extern unsafe int pa_simple_read(nint stream, byte* data, nuint bytes, int* error);

    [DllImport(Simple)]
    private static extern unsafe int pa_simple_write(nint stream, byte* data, nuint bytes, int* error);

    [DllImport(Simple)]
    private static extern void pa_simple_free(nint stream);

    [DllImport(Pulse)]
    private static extern nint pa_strerror(int error);

    //A library proven absent keeps proving it for the rest of the run.
    private static readonly Lazy<bool> InstalledOnce = new(() =>
    {
        try
        {
            if (!NativeLibrary.TryLoad(Simple, typeof(PulseSimple).Assembly, DllImportSearchPath.SafeDirectories, out nint handle)) return false;
            NativeLibrary.Free(handle);
            // Calling pa_strerror forces libpulse itself to load and its entry point to resolve; a
            // failure is caught below, and Lazy keeps the false result for the whole run.
            pa_strerror(0);
            return true;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return false; }
    });

    /// True when libpulse-simple and libpulse can be loaded.
    public static bool Installed => InstalledOnce.Value;

    private static string Describe(int error)
    {
        string? text = null;
        // If pa_strerror is missing or gives no text, the message falls back to "error", so code 6
        // reads as the server's text followed by "(6)", or as "error (6)".
        try { text = Marshal.PtrToStringUTF8(pa_strerror(error)); }
        catch { }
        return $"{text ?? "error"} ({error})";
    }

    /// Opens a recording of what comes out of this computer's speakers: "@DEFAULT_MONITOR@" names the
    /// monitor source of whatever the default sink is. fragsize is one block, so blocks leave as they
    /// are recorded; the rest is left to the server.
    public static nint OpenRecord(string streamName, out string failure)
    {
        // Only FragSize is set: one 7680-byte fragment makes the server deliver data in 20 ms
        // pieces, which matches what each Read asks for.
        var attr = new BufferAttr
        {
            MaxLength = uint.MaxValue,
            TLength = uint.MaxValue,
            PreBuf = uint.MaxValue,
            MinReq = uint.MaxValue,
            FragSize = BlockBytes,
        };
        return Open(PA_STREAM_RECORD, "@DEFAULT_MONITOR@", streamName, attr, out failure);
    }

    /// Opens a playback stream on the default sink with a target length of four blocks (80 ms);
    /// the rest is left to the server.
    public static nint OpenPlayback(string streamName, out string failure)
    {
        // A TLength of 4 x 7680 = 30720 bytes keeps about 80 ms queued at the server.
        var attr = new BufferAttr
        {
            MaxLength = uint.MaxValue,
            TLength = 4 * BlockBytes,
            PreBuf = uint.MaxValue,
            MinReq = uint.MaxValue,
            FragSize = uint.MaxValue,
        };
        return Open(PA_STREAM_PLAYBACK, null, streamName, attr, out failure);
    }

    private static unsafe nint Open(int direction, string? device, string streamName, BufferAttr attr, out string failure)
    {
        // failure only means something when 0 is returned; on success it stays null.
        failure = null!;
        // Checking this first turns a missing library into a readable message instead of a load
        // exception on every call.
        if (!Installed)
        {
            failure = $"{Simple} is not installed (Ubuntu and Debian: libpulse0)";
            return 0;
        }
        try
        {
            // spec and attr live in this stack frame, so their addresses stay valid for the whole
            // synchronous pa_simple_new call.
            var spec = new SampleSpec { Format = PA_SAMPLE_FLOAT32LE, Rate = 48000, Channels = 2 };
            int error = 0;
            nint handle = pa_simple_new(null, "QuaraTra", direction, device, streamName, &spec, 0, &attr, &error);
            // Error code 6 gets the no-sound-server wording, with the server's own text kept in
            // parentheses; any other code is reported as Describe words it.
            if (handle == 0) failure = error is 6 ? $"no sound server to connect to ({Describe(error)})" : Describe(error);
            return handle;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            failure = $"{Simple} can't be used: {e.Message}";
            return 0;
        }
    }

    /// Reads one block; false when the stream died, with the server's reason in failure.
    public static unsafe bool Read(nint stream, float[] block, out string? failure)
    {
        int error = 0;
        int result;
        // The array is pinned only for the read, and it must hold at least BlockFloats floats
        // because exactly BlockBytes are written into it.
        fixed (float* samples = block)
        {
            result = pa_simple_read(stream, (byte*)samples, BlockBytes, &error);
        }
        failure = result < 0 ? Describe(error) : null;
        return result >= 0;
    }

    /// Writes one block; false when the stream died.
    public static unsafe bool Write(nint stream, float[] block, out string? failure)
    {
        int error = 0;
        int result;
        fixed (float* samples = block)
        {
            // Exactly BlockBytes are sent whatever the array's length, so block must hold at least
            // BlockFloats floats.
            result = pa_simple_write(stream, (byte*)samples, BlockBytes, &error);
        }
        failure = result < 0 ? Describe(error) : null;
        return result >= 0;
    }

    public static void Free(nint stream)
    {
        // A zero handle, as a failed open returns, is ignored, so callers can free without
        // checking.
        if (stream != 0) pa_simple_free(stream);
    }
}

/// A one-line log per failure, one per recovery, for a source that draws from an audio server.
internal sealed class PulseGate(string name)
{
    /// <summary>
    /// _lastFailure and _lastWorking suppress repeats of the same message; _failing records that
    /// the latest event was a failure, so the next success is logged as a recovery.
    /// </summary>
    private string? _lastFailure;
    private string _lastWorking;
    private bool _failing;
    private readonly object _lock = new();

    /// <summary>
    /// Every call sets _failing, but only a reason that differs from the last one is logged; two
    /// identical read errors in a row give one line.
    /// </summary>
    public void Fail(string reason)
    {
        lock (_lock)
        {
            _failing = true;
            if (reason == _lastFailure) return;
            _lastFailure = reason;
        }
        // Logging happens outside the lock so a slow log can't hold up another thread's Fail or
        // Works.
        Log.Write(reason);
    }

    /// what is one short phrase: the format the source ended up with, or what it is reading.
    public void Works(string what)
    {
        string note = null;
        lock (_lock)
        {
            // After any failure the next success is always logged as a recovery; while things
            // work, only a changed phrase is logged, so reopening with the same format stays
            // quiet.
            if (_failing)
                note = $"{name} works again: {what}";
            else if (what != _lastWorking)
                note = $"{name}: {what}";
            _failing = false;
            // With the last failure cleared, the same reason is logged again if it comes back
            // after this recovery.
            _lastFailure = null;
            _lastWorking = what;
        }
        if (note != null) Log.Write(note);
    }
}

/// ISoundSource over PulseAudio's simple API: a thread that reads 48 kHz stereo float blocks of the
/// default output's monitor at their own pace and hands each block straight to the caller.
internal sealed class PulseSoundSource : ISoundSource
{
    /// <summary>
    /// How long Start waits for the capture thread to report how its first open went.
    /// </summary>
    private const int OpenWaitMs = 5000;
    private const int JoinMs = 1000;
    /// <summary>
    /// Static, so every source and every run shares one repeat filter.
    /// </summary>
    private static readonly PulseGate Gate = new("Sound capture");

    //One capture thread per Start. Stop signals a thread through its own stop flag; a run whose open
    //never answered is remembered as stuck until it does.
    private sealed class Run
    {
        public Thread Thread;
        /// <summary>
        /// Volatile because Start and Stop set these flags on the caller's thread while the capture
        /// thread checks them between blocks.
        /// </summary>
        public volatile bool Stopped;
        public volatile bool OpenedOk;
        /// <summary>
        /// Set to 1 through Interlocked.Exchange, so Failed fires at most once per run.
        /// </summary>
        public int FailedRaised;
        public Action<float[]> Block;
        public Action Failed;
        /// <summary>
        /// StopSignal is set on every stop path; the thread sets Opened after its first open
        /// attempt and again when it exits, so a waiter is released once the thread ends.
        /// </summary>
        public readonly ManualResetEventSlim StopSignal = new(false);
        public readonly ManualResetEventSlim Opened = new(false);
    }

    private readonly object _lock = new();
    /// <summary>
    /// _run is the current run, and _stuck is a run whose open didn't answer within OpenWaitMs; new
    /// starts are refused until that thread sets Opened.
    /// </summary>
    private Run? _run;
    private Run? _stuck;

    public bool Start(Action<float[]> block, Action failed)
    {
        bool stuck;
        lock (_lock)
        {
            // Once the stuck thread finally sets Opened, whether its open worked or failed, it is
            // forgotten and starting is allowed again.
            if (_stuck is { Opened.IsSet: true }) _stuck = null;
            stuck = _stuck != null;
        }
        // Refusing here keeps threads from piling up while the server still hangs on an earlier
        // open.
        if (stuck)
        {
            Gate.Fail("Sound capture: the sound server still hasn't answered an earlier try");
            return false;
        }

        Run run;
        lock (_lock)
        {
            // The previous run is signalled but not joined, because joining under the lock could
            // block; its thread exits when it next checks Stopped.
            if (_run != null) StopLocked();
            run = new Run { Block = block, Failed = failed };
            // A background thread keeps a capture that is blocked in the server from holding the
            // process open.
            run.Thread = new Thread(() => CaptureThread(run)) { IsBackground = true, Name = "Sound capture" };
            _run = run;
            run.Thread.Start();
        }
        // The wait happens outside the lock, so Stop can run while the open is pending.
        bool opened = run.Opened.Wait(OpenWaitMs);
        // OpenedOk is false when the open failed or a Stop raced it, so true here means the stream
        // is open and reading has begun.
        if (opened && run.OpenedOk) return true;
        if (!opened) Gate.Fail("Sound capture: the sound server took too long to answer");
        // The run is cleared only if it is still current, since Stop or another Start may have
        // replaced it during the wait.
        lock (_lock)
        {
            run.Stopped = true;
            run.StopSignal.Set();
            if (ReferenceEquals(_run, run)) _run = null;
            // A run that timed out is kept as stuck: a server that takes 6 s makes this Start
            // return false and makes the next Start refuse until the open answers.
            if (!opened) _stuck = run;
        }
        return false;
    }

    public void Stop()
    {
        Run run;
        lock (_lock)
        {
            run = _run;
            _run = null;
            if (run != null)
            {
                run.Stopped = true;
                run.StopSignal.Set();
            }
        }
        // Stop called on the capture thread itself, for example from inside the Block or Failed
        // callback, can't join its own thread, so it returns after signalling.
        if (run == null || ReferenceEquals(run.Thread, Thread.CurrentThread)) return;
        // A thread still blocked in a read is left behind after a second and frees its stream when
        // the read returns.
        if (!run.Thread.Join(JoinMs)) Log.Write("Sound capture did not stop within a second");
    }

    /// <summary>
    /// The caller holds _lock and has already checked that _run is not null; unlike Stop, this
    /// doesn't wait for the thread.
    /// </summary>
    private void StopLocked()
    {
        Run run = _run;
        _run = null;
        run.Stopped = true;
        run.StopSignal.Set();
    }

    /// Opens a recording of the default output's monitor, logging through the gate.
    static nint Open(Run run)
    {
        // A failed open comes back as 0 with a reason that goes to the shared gate; a success also
        // reaches the gate, which logs a recovery if earlier opens failed.
        nint handle = PulseSimple.OpenRecord("Sound from this computer for viewers", out string failure);
        if (handle == 0)
        {
            Gate.Fail($"Sound capture: {failure}");
            return 0;
        }
        Gate.Works("48000 Hz stereo float from the default output's monitor");
        return handle;
    }

    /// One reader, started by this source's Start. Reads block by block and hands each to the caller;
    /// when the stream dies it reopens once, and when that doesn't help it raises Failed once.
    static void CaptureThread(Run run)
    {
        nint handle = 0;
        bool failed = false;
        try
        {
            handle = Open(run);
            // A Stop that arrives during the open wins: the stream counts as not opened and is
            // freed in finally.
            run.OpenedOk = handle != 0 && !run.Stopped;
            // Set before any reading, so Start's wait ends as soon as the first open settles.
            run.Opened.Set();
            if (!run.OpenedOk) return;
            int deaths = 0;
            while (!run.Stopped)
            {
                // Each block gets a new array, because the callback receives it and may keep it.
                var block = new float[PulseSimple.BlockFloats];
                if (!PulseSimple.Read(handle, block, out string failure))
                {
                    // A read that fails after Stop was requested ends quietly, with no log line
                    // and no Failed.
                    if (run.Stopped) break;
                    Gate.Fail($"Sound capture: reading failed: {failure}");
                    PulseSimple.Free(handle);
                    handle = 0;
                    //One quick reopen for a stream that died; a second death in a row gives up.
                    if (++deaths > 1)
                    {
                        failed = true;
                        break;
                    }
                    // The reopen logs through the gate, and on success the loop resumes with
                    // deaths at 1, so a second failed read in a row makes deaths 2 and ends the
                    // run.
                    handle = Open(run);
                    if (handle != 0) continue;
                    //Never opened again: leave the rest to the caller.
                    failed = true;
                    break;
                }
                // A good read resets the count, so the sequence death, reopen, good read, death
                // reopens again instead of giving up.
                deaths = 0;
                if (run.Stopped) break;
                //Trouble in the callback stays in the callback.
                try { run.Block(block); }
                catch (Exception e) { Log.Write($"Sound capture: block callback threw: {e.Message}"); }
            }
        }
        catch (Exception e)
        {
            // An exception from Read or Open ends the run as a failure; exceptions from the
            // callback are caught above and never reach here.
            Gate.Fail($"Sound capture failed: {e.Message}");
            failed = true;
        }
        finally
        {
            // Frees whatever stream is still open; after a death whose reopen failed, handle is 0
            // and Free ignores it.
            PulseSimple.Free(handle);
            // Setting Opened again covers an exception thrown before the first Set, so Start's
            // wait and the stuck check both see the thread as finished.
            run.Opened.Set();
        }
        // Failed fires only for a run that had opened, wasn't stopped by its owner and hasn't
        // fired before; a failed first open is reported through Start returning false.
        if (failed && run.OpenedOk && !run.Stopped && Interlocked.Exchange(ref run.FailedRaised, 1) == 0)
        {
            try { run.Failed(); }
            catch (Exception e) { Log.Write($"Sound capture: failed callback threw: {e.Message}"); }
        }
    }
}

/// <summary>
/// Runs loginctl, xdg-screensaver and gdbus, and leaves parsing and choosing to LockTarget; every
/// command goes through Run, so a missing or failing tool shows up as null rather than as an
/// exception.
/// </summary>
internal static class SessionLock
{
    /// <summary>
    /// The time budget for each confirmation; the message prints it as 2 s.
    /// </summary>
    const int ConfirmMs = 2000;

    /// Locks the session the shared desktop is in: over logind first, then through xdg-screensaver,
    /// and after each the session is asked whether it shows locked. Where nothing confirms the lock,
    /// the outcome says so and a warning is logged.
    public static LockTarget.Outcome Lock(string display, bool xwayland)
    {
        // graphical is filled even when the choice falls back, so the confirmation step can tell
        // whether the chosen session is the graphical one.
        LockTarget.Choice choice = Choose(display, xwayland, out string graphical);
        if (choice.Way == LockTarget.Way.None)
        {
            Log.Write("Not locked: no logind session shows the shared desktop ("
                + (display != null ? $"X display {display}" : "the portal's")
                + "), and this user's graphical session is another desktop");
            return LockTarget.Outcome.NotLocked;
        }
        string id = choice.SessionId;
        bool acted = false;
        bool? locked = null;
        // The logind route needs the Session way, a session id and a loginctl that exits 0;
        // otherwise control goes straight to xdg-screensaver.
        if (choice.Way == LockTarget.Way.Session && id != null && Run(null, "loginctl", "lock-session", id) != null)
        {
            acted = true;
            locked = WaitUntilLocked(id, graphical);
            // Only a confirmed lock returns here; a lock that logind took but didn't confirm still
            // falls through to xdg-screensaver.
            if (locked == true) return LockTarget.Outcome.Locked;
            Log.Write($"logind took the lock, but session {id} didn't show locked within {ConfirmMs / 1000} s"
                + " (no screen locker listening to logind?): trying xdg-screensaver");
        }
        // When a display is shared, DISPLAY is set to it, so the screen saver of that X display is
        // the one asked.
        if (Run(display, "xdg-screensaver", "lock") != null)
        {
            acted = true;
            // This second check overwrites locked, so the outcome reflects the last attempt;
            // without a session id it stays null.
            locked = WaitUntilLocked(id, graphical);
        }
        // LockTarget combines whether any command ran with the last confirmation; only Unconfirmed
        // adds a warning.
        LockTarget.Outcome outcome = LockTarget.Result(acted, locked);
        if (outcome == LockTarget.Outcome.Unconfirmed)
            Log.Write("The lock was taken, but the screen didn't show locked: it may not be locked");
        return outcome;
    }

    /// null when there is no session to ask; otherwise whether the session showed locked within
    /// ConfirmMs, by logind's LockedHint or, for the graphical session, by an active screen saver.
    static bool? WaitUntilLocked(string id, string graphical)
    {
        // With no session there is nothing to poll, and null tells the caller the result is
        // unknown rather than not locked.
        if (id == null) return null;
        // The screen saver is consulted only when the chosen session is the user's graphical one.
        bool saver = id == graphical;
        // The probes, clock and sleep are passed in, so LockTarget owns the timing: here each
        // pause is 200 ms and the budget is ConfirmMs, and saverUp reports whether the saver was
        // seen active.
        bool confirmed = LockTarget.WaitUntilLocked(
            () => Run(null, "loginctl", "show-session", id, "--property=LockedHint") is { } text
                ? LockTarget.Properties(text).GetValueOrDefault("LockedHint") : null,
            //The screen saver is only asked about the graphical session.
            () => saver ? ScreenSaverActive() : null,
            ConfirmMs, () => Environment.TickCount64, () => Thread.Sleep(200),
            out bool saverUp);
        // A saver that came up without a confirmed lock is logged as a possible dark screen, but
        // it doesn't count as locked.
        if (!confirmed && saverUp)
            Log.Write($"The screen saver came up, but logind says session {id} isn't locked: the screen may only have gone dark");
        return confirmed;
    }

    /// Whether a screen saver reports itself active over D-Bus: GNOME's interface first, then the
    /// freedesktop one.
    static bool ScreenSaverActive()
    {
        // The first interface that answers decides; a missing one makes gdbus fail, Run quietly
        // returns null, and the next one is tried.
        foreach ((string name, string path) in new (string, string)[]
                 {
                     ("org.gnome.ScreenSaver", "/org/gnome/ScreenSaver"),
                     ("org.freedesktop.ScreenSaver", "/org/freedesktop/ScreenSaver"),
                 })
        {
            // --timeout 1 limits each call to a second, and quiet keeps a missing interface from
            // logging on every poll.
            string asked = Run(null, "gdbus", quiet: true, "call", "--session", "--timeout", "1",
                "--dest", name, "--object-path", path, "--method", name + ".GetActive");
            // gdbus prints the reply as a tuple such as (true,), so a plain substring test reads
            // the boolean.
            if (asked != null) return asked.Contains("true", StringComparison.Ordinal);
        }
        return false;
    }

    /// The session to lock, chosen by LockTarget from this user's logind sessions; graphical is the
    /// user's graphical session as logind names it, empty when there is none.
    static LockTarget.Choice Choose(string display, bool xwayland, out string graphical)
    {
        // Set before any early return, so the out value is defined on every path.
        graphical = "";
        string user = Run(null, "loginctl", "show-user", Environment.UserName,
            "--property=Display", "--property=Sessions");
        // If loginctl can't describe the user, no session can be picked, so only the screen-saver
        // way remains, with no id to confirm against.
        if (user == null) return new LockTarget.Choice(LockTarget.Way.ScreenSaver, null);
        Dictionary<string, string> asked = LockTarget.Properties(user);
        // A logind user's Display property names that user's graphical session.
        graphical = asked.GetValueOrDefault("Display", "");
        var sessions = new List<LockTarget.Session>();
        // Sessions is a space-separated list of ids, and RemoveEmptyEntries makes an empty list
        // yield no sessions.
        foreach (string id in asked.GetValueOrDefault("Sessions", "")
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string text = Run(null, "loginctl", "show-session", id,
                "--property=Type", "--property=Display", "--property=State");
            // A session that can't be queried, such as one that just ended, is skipped rather than
            // failing the whole choice.
            if (text == null) continue;
            Dictionary<string, string> session = LockTarget.Properties(text);
            sessions.Add(new LockTarget.Session(id,
                session.GetValueOrDefault("Type", ""),
                session.GetValueOrDefault("Display", ""),
                session.GetValueOrDefault("State", "")));
        }
        LockTarget.Choice choice = LockTarget.Choose(display, xwayland, graphical, sessions);
        Log.Write($"Lock: {choice.Way} {choice.SessionId}"
            + $" (display {display ?? "shared through the portal"}, graphical session {(graphical.Length > 0 ? graphical : "none")})");
        return choice;
    }

    /// Output when the command ran and succeeded, null when it couldn't be found or spawned, failed,
    /// or took longer than five seconds. quiet logs none of that, for probes.
    static string Run(string display, string program, params string[] args) =>
        Run(display, program, false, args);

    static string Run(string display, string program, bool quiet, params string[] args)
    {
        // A null path from SystemProgram counts as not installed.
        string path = SystemProgram.Find(program);
        if (path == null)
        {
            if (!quiet) Log.Write($"{program} is not installed");
            return null;
        }
        try
        {
            var info = new ProcessStartInfo(path)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // ArgumentList passes each argument as it is, so session ids and D-Bus names need no
            // quoting.
            foreach (string argument in args) info.ArgumentList.Add(argument);
            // Only DISPLAY is overridden; the rest of the environment is inherited.
            if (display != null) info.Environment["DISPLAY"] = display;
            using var process = Process.Start(info);
            if (process == null) return null;

            // Both pipes are drained asynchronously before the wait, so a child that fills one
            // pipe can't block and run into the five-second timeout.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            // After five seconds the child is killed and null is returned; a failing Kill, such as
            // when the process has just exited, is ignored.
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(); } catch { }
                return null;
            }
            if (process.ExitCode != 0)
            {
                if (!quiet) Log.Write($"{program} {string.Join(' ', args)}: {error.Result.Trim()}");
                return null;
            }
            return output.Result;
        }
        catch (Exception e)
        {
            if (!quiet) Log.Write($"{program} failed: {e.Message}");
            return null;
        }
    }
}

/// A JPEG encoder over libjpeg-turbo's TurboJPEG API, loaded from its soname libturbojpeg.so.0.
internal sealed class TurboJpeg : IJpegEncoder
{
    const string Lib = "libturbojpeg.so.0";
    /// <summary>
    /// Input pixels are four bytes each, blue first, with the fourth byte ignored; 4:2:0 halves the
    /// chroma resolution in both directions.
    /// </summary>
    const int TJPF_BGRX = 3;
    const int TJSAMP_420 = 2;

    //NOREALLOC keeps tjCompress2 writing into the buffer handed to it instead of allocating its own;
    //FASTDCT is libjpeg-turbo's fast integer DCT.
    const int TJFLAG_NOREALLOC = 1024;
    const int TJFLAG_FASTDCT = 2048;

    [DllImport(Lib)] private static extern nint tjInitCompress();
    [DllImport(Lib)] private static extern int tjDestroy(nint handle);
    [DllImport(Lib)] private static extern nuint tjBufSize(int width, int height, int subsamp);

    [DllImport(Lib)]
    private static extern unsafe int tjCompress2(nint handle, byte* source, int width, int pitch, int height,
        int pixelFormat, byte** jpegBuffer, nuint* jpegSize, int subsamp, int quality, int flags);

    [DllImport(Lib)] private static extern unsafe byte* tjGetErrorStr2(nint handle);

    /// <summary>
    /// Private, so instances only come from TryCreate once the library has proved usable.
    /// </summary>
    private TurboJpeg() { }

    /// The encoder when the library can be loaded and initialized, otherwise null.
    public static TurboJpeg? TryCreate()
    {
        try
        {
            // A throwaway handle proves the library loads and initializes; it is destroyed at
            // once, and Encode makes its own.
            nint handle = tjInitCompress();
            if (handle == 0) return null;
            tjDestroy(handle);
            return new TurboJpeg();
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return null;
        }
    }

    /// One compressor handle plus the output buffer it writes into, pooled so concurrent Encode
    /// calls each get their own and later calls reuse them.
    private sealed class Compressor
    {
        public nint Handle;
        public unsafe byte* Buffer;
        public nuint Size;
    }

    /// <summary>
    /// Shared by all instances, it ends up holding as many compressors as the most Encode calls
    /// that ran at once.
    /// </summary>
    private static readonly Stack<Compressor> Pool = new();

    public unsafe void Encode(byte* pixels, int stride, int width, int height, int quality, Stream output)
    {
        Compressor compressor;
        // Stack isn't thread-safe, so both the pop and the push happen under its lock.
        lock (Pool) Pool.TryPop(out compressor);
        if (compressor == null)
        {
            nint handle = tjInitCompress();
            // Throwing here loses nothing, because no compressor was taken from the pool.
            if (handle == 0) throw new InvalidOperationException("tjInitCompress failed");
            compressor = new Compressor { Handle = handle };
        }
        try
        {
            // tjBufSize gives the worst-case JPEG size for these dimensions with 4:2:0;
            // nuint.MaxValue means the dimensions are invalid.
            nuint bound = tjBufSize(width, height, TJSAMP_420);
            if (bound == nuint.MaxValue) throw new InvalidOperationException($"JPEG encoding failed: bad size {width}x{height}");
            //With NOREALLOC the buffer must hold the worst case for this image, so it grows when a
            //larger image shows up.
            if (compressor.Buffer == null || compressor.Size < bound)
            {
                if (compressor.Buffer != null) NativeMemory.Free(compressor.Buffer);
                // Clearing the pointer first means a throwing Alloc can't leave freed memory in a
                // compressor that goes back to the pool.
                compressor.Buffer = null;
                // A 1280x720 frame sizes the buffer for that image; a later 1920x1080 frame
                // replaces it, and smaller frames after that reuse the larger buffer.
                compressor.Buffer = (byte*)NativeMemory.Alloc(bound);
                compressor.Size = bound;
            }
            byte* buffer = compressor.Buffer;
            // produced goes in as the buffer's capacity and comes back as the number of bytes
            // written.
            nuint produced = compressor.Size;
            // Quality is clamped to 1..100, so 0 becomes 1 and 120 becomes 100.
            if (tjCompress2(compressor.Handle, pixels, width, stride, height, TJPF_BGRX, &buffer, &produced,
                    TJSAMP_420, Math.Clamp(quality, 1, 100), TJFLAG_NOREALLOC | TJFLAG_FASTDCT) != 0)
                throw new InvalidOperationException($"JPEG encoding failed: {ErrorText(compressor.Handle)}");
            // The bytes are copied out before the compressor returns to the pool, where another
            // call would overwrite the buffer.
            output.Write(new ReadOnlySpan<byte>(buffer, (int)produced));
        }
        finally { lock (Pool) Pool.Push(compressor); }
    }

    /// <summary>
    /// Shared with the decoder; tjGetErrorStr2 takes the handle, so the text is that handle's last
    /// error, and a library without the function yields "unknown error".
    /// </summary>
    internal static unsafe string ErrorText(nint handle)
    {
        try { return Marshal.PtrToStringUTF8((nint)tjGetErrorStr2(handle)) ?? "unknown error"; }
        catch (EntryPointNotFoundException) { return "unknown error"; }
    }
}

/// A JPEG decoder over libjpeg-turbo's TurboJPEG API that decodes straight into a caller's buffer.
internal sealed class TurboJpegDecoder
{
    const string Lib = "libturbojpeg.so.0";
    /// <summary>
    /// Output is four bytes per pixel, blue first; dst needs dstStride bytes per row for every row
    /// of the decoded image.
    /// </summary>
    const int TJPF_BGRA = 8;
    const int TJERR_WARNING = 0;

    [DllImport(Lib)] private static extern nint tjInitDecompress();
    [DllImport(Lib)] private static extern int tjDestroy(nint handle);

    [DllImport(Lib)]
    private static extern unsafe int tjDecompressHeader3(nint handle, byte* jpegBuffer, nuint jpegSize,
        int* width, int* height, int* subsamp, int* colorspace);

    [DllImport(Lib)]
    private static extern unsafe int tjDecompress2(nint handle, byte* jpegBuffer, nuint jpegSize, byte* dst,
        int width, int pitch, int height, int pixelFormat, int flags);

    [DllImport(Lib)] private static extern int tjGetErrorCode(nint handle);

    private TurboJpegDecoder()
    {
    }

    /// The decoder when the library can be loaded and initialized, otherwise null.
    public static TurboJpegDecoder? TryCreate()
    {
        try
        {
            nint handle = tjInitDecompress();
            if (handle == 0) return null;
            // Calling tjGetErrorCode once makes a library that lacks it fail here, where the
            // exception is caught, instead of inside TryDecode.
            tjGetErrorCode(handle);
            tjDestroy(handle);
            return new TurboJpegDecoder();
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Handles are popped before use and pushed back afterwards, so each handle is in only one call
    /// at a time.
    /// </summary>
    private static readonly Stack<nint> Pool = new();

    //Decodes into dst when the image fits within width x height; false, with dst untouched, when it
    //doesn't. Warnings from the decoder are tolerated, errors throw.
    public unsafe bool TryDecode(byte* jpeg, int length, byte* dst, int dstStride, int width, int height)
    {
        nint handle;
        lock (Pool) Pool.TryPop(out handle);
        // An empty pool pops 0, which creates a new handle; if creation fails, the exception comes
        // before anything is pushed.
        if (handle == 0 && (handle = tjInitDecompress()) == 0) throw new InvalidOperationException("tjInitDecompress failed");
        try
        {
            int w, h, subsamp, colorspace;
            // The header is read first to get the size without decoding any pixels; data that
            // isn't JPEG throws rather than returning false.
            if (tjDecompressHeader3(handle, jpeg, (nuint)length, &w, &h, &subsamp, &colorspace) != 0)
                throw new InvalidDataException("Not a JPEG image: " + TurboJpeg.ErrorText(handle));
            // An image larger than the caller's bounds returns false before any pixel is written;
            // a 1920x1080 image into 1280x720 bounds is one example.
            if (w <= 0 || h <= 0 || w > width || h > height) return false;
            // Decoding uses the image's own w and h, not the caller's bounds; a nonzero result
            // that tjGetErrorCode reports as 0, a warning, still counts as success.
            if (tjDecompress2(handle, jpeg, (nuint)length, dst, w, dstStride, h, TJPF_BGRA, 0) != 0
                && tjGetErrorCode(handle) != TJERR_WARNING)
                throw new InvalidDataException("JPEG decoding failed: " + TurboJpeg.ErrorText(handle));
            return true;
        }
        finally { lock (Pool) Pool.Push(handle); }
    }
}
