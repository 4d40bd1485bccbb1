/*
 * Immutable records for a file transfer's progress snapshot and for a batch of clipboard-copied
 * files, and FileTransfer, which moves numbered batches of files over one link in both directions.
 * Received files are written under a temporary name in the receive folder, or in the batch's own
 * clipboard folder, checked with Confinement and then given their final name; a batch that is
 * refused, cancelled or fails leaves no partial file. Each sent batch runs on its own task, offers
 * its first file, waits to be taken, then streams the files while the link's queue stays short.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace QuaraTra;

/// <summary>
/// Omitted trailing fields default to null, null and false.
/// </summary>
sealed record TransferUpdate(bool Outgoing, TransferState State, string Name, int Index, int Count, long Done, long Total, string? Message = null, string? Folder = null, bool Clipboard = false);

sealed record ClipboardBatch(uint Batch, FilePurpose Purpose, string Folder, string[] Items, long Stamp);

/// <summary>
/// Files both ways over one link, in numbered batches; each side numbers the batches it sends.
/// Numbers are little-endian and strings as BinaryWriter writes them:
/// <list type="bullet">
/// <item>FileStart (sender): batch u32, purpose u8, index i32, count i32, batch bytes i64, name,
/// length i64. A file begins; index 0 offers the batch, and nothing follows until it is taken.</item>
/// <item>FileAccept (receiver): batch u32. The batch is taken.</item>
/// <item>FileData (sender): batch u32, then bytes of the current file.</item>
/// <item>FileEnd (sender): batch u32. The current file is whole.</item>
/// <item>FileDone (receiver): batch u32, message. "" once the whole batch is saved, otherwise why it
/// was refused, failed or cancelled there; batch 0 refuses a FileRequest.</item>
/// <item>FileCancel (sender): batch u32. The sender stopped the batch.</item>
/// </list>
/// Names are relative, with '/' between the parts of a file in a sent folder.
/// </summary>
sealed class FileTransfer : IDisposable
{
    const int Chunk = 64 * 1024;
    /// <summary>Sending pauses while more than this is queued on the link, so input and pictures keep moving.</summary>
    const long MaxQueued = 1 << 20;
    const string Cancelled = "Transfer cancelled.", Lost = "The connection was lost.", ConnectionClosed = "The connection was closed.";

    readonly Link _link;
    readonly Func<string> _receiveFolder;
    readonly Func<uint, string> _refuse;
    /// <summary>Guards the two batch tables; sends of one batch and a cancel take it too, so nothing of a cancelled batch follows its FileCancel.</summary>
    readonly object _gate = new();
    readonly Dictionary<uint, Incoming> _in = new();
    readonly Dictionary<uint, Outgoing> _out = new();
    uint _lastBatch;
    bool _disposed;

    /// <summary>A batch being received; File is open between a FileStart and its FileEnd.</summary>
    sealed class Incoming
    {
        public uint Batch;
        public FilePurpose Purpose;
        public int Count, Index;
        public long Total, Done, Length, Written, Stamp, ReportedAt;
        /// <summary>Item is the top folder of a file received in a folder, null for a file of its own.</summary>
        public string Folder, RealRoot, Name, Temp, Final, Item;
        public FileStream File;
        public readonly List<string> Items = new();
        public bool Clipboard => Purpose != FilePurpose.Files;
    }

    /// <summary>A batch being sent: Taken answers the offer, Ended holds the message that ends it ("" when saved there).</summary>
    sealed class Outgoing
    {
        public uint Batch;
        public FilePurpose Purpose;
        public (string Path, string Name, long Length)[] Files;
        public long Total;
        public readonly TaskCompletionSource<bool> Taken = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<string> Ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>Incoming batches of purpose Files go to <paramref name="receiveFolder"/> once <paramref name="refuse"/> gives null for them.</summary>
    public FileTransfer(Link link, Func<string> receiveFolder, Func<uint, string> refuse)
    {
        _link = link;
        _receiveFolder = receiveFolder;
        _refuse = refuse;
    }

    /// <summary>Why an incoming clipboard batch is refused, or null to take it.</summary>
    public Func<uint, FilePurpose, string> ClipboardRefusal { get; set; }
    /// <summary>A new folder for an incoming clipboard batch.</summary>
    public Func<uint, string> ClipboardFolder { get; set; }
    /// <summary>The clipboard's generation when a clipboard batch starts arriving.</summary>
    public Func<long> ClipboardStamp { get; set; }
    /// <summary>A clipboard batch that arrived whole.</summary>
    public event Action<ClipboardBatch> ClipboardReceived;
    public event Action<TransferUpdate> Update;
    /// <summary>An incoming batch ended, however it ended.</summary>
    public event Action<uint> BatchEnded;

    public bool IsReceivingAny { get { lock (_gate) return _in.Count > 0; } }
    /// <summary>Is a batch of files (not of the clipboard) being sent?</summary>
    public bool IsSending { get { lock (_gate) return _out.Values.Any(o => o.Purpose == FilePurpose.Files); } }

    /// <summary>The user's Downloads folder.</summary>
    public static string DownloadsFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    // ---------- Sending ----------

    /// <summary>Sends picked files and folders; false when a batch of files is being sent already.</summary>
    public bool Send(string[] paths)
    {
        if (IsSending) return false;
        Start(paths, FilePurpose.Files);
        return true;
    }

    /// <summary>Sends a copy for the peer's clipboard, in place of one still going.</summary>
    public void SendClipboard(string[] paths, FilePurpose purpose)
    {
        CancelClipboard();
        Start(paths, purpose);
    }

    /// <summary>Stops the clipboard batches being sent.</summary>
    public void CancelClipboard()
    {
        List<Outgoing> going;
        lock (_gate) going = _out.Values.Where(o => o.Purpose != FilePurpose.Files).ToList();
        foreach (var o in going) Stop(o, Cancelled);
    }

    /// <summary>Sends a message behind everything sent for a clipboard batch, and behind its cancel.</summary>
    public void SendAfterClipboard(Msg type, byte[] data)
    {
        lock (_gate) _link.Send(type, data);
    }

    void Start(string[] paths, FilePurpose purpose)
    {
        bool clipboard = purpose != FilePurpose.Files;
        var o = new Outgoing { Purpose = purpose };
        try { o.Files = List(paths); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Report(new TransferUpdate(true, TransferState.Failed, "", 0, 0, 0, 0, ex.Message, null, clipboard));
            return;
        }
        o.Total = o.Files.Sum(f => f.Length);
        string fault = o.Files.Length == 0 ? "There was nothing to send."
            : clipboard ? NotTaken(o.Files.Length, o.Total)
            : null;
        if (fault != null)
        {
            Report(new TransferUpdate(true, TransferState.Failed, "", 0, o.Files.Length, 0, o.Total, fault, null, clipboard));
            return;
        }
        lock (_gate)
        {
            if (_disposed) return;
            do o.Batch = ++_lastBatch; while (o.Batch == 0 || _out.ContainsKey(o.Batch));
            _out[o.Batch] = o;
        }
        _ = Task.Run(() => Pump(o));
    }

    /// <summary>The files to send, with a folder's files named below the folder's own name.</summary>
    static (string, string, long)[] List(string[] paths)
    {
        var files = new List<(string, string, long)>();
        var all = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 };
        foreach (var path in paths)
        {
            var top = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            if (Directory.Exists(path))
            {
                foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", all))
                    if (UnixFiles.IsSendable(f.FullName, f.Length))
                        files.Add((f.FullName, top + "/" + Path.GetRelativePath(path, f.FullName).Replace(Path.DirectorySeparatorChar, '/'), f.Length));
            }
            else if (File.Exists(path))
            {
                var f = new FileInfo(path);
                if (UnixFiles.IsSendable(path, f.Length)) files.Add((path, top, f.Length));
            }
        }
        return files.ToArray();
    }

    async Task Pump(Outgoing o)
    {
        bool clipboard = o.Purpose != FilePurpose.Files;
        long done = 0, reportedAt = 0;
        int index = 0;
        void Progress(bool always)
        {
            var now = Environment.TickCount64;
            if (!always && now - reportedAt < 250) return;
            reportedAt = now;
            Report(new TransferUpdate(true, TransferState.Progress, o.Files[index].Name, index, o.Files.Length, done, o.Total, null, null, clipboard));
        }
        try
        {
            for (; index < o.Files.Length; index++)
            {
                var (path, name, length) = o.Files[index];
                if (!Put(o, Msg.FileStart, w =>
                {
                    w.Write(o.Batch); w.Write((byte)o.Purpose); w.Write(index); w.Write(o.Files.Length);
                    w.Write(o.Total); w.Write(name); w.Write(length);
                })) break;
                Progress(true);
                if (index == 0 && !await o.Taken.Task) break;
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                for (long left = length; left > 0;)
                {
                    while (_link.QueuedBytes > MaxQueued && !_link.IsClosed && !o.Ended.Task.IsCompleted)
                        await _link.WaitForWriterAsync(100, CancellationToken.None);
                    if (_link.IsClosed) Stop(o, Lost);
                    var buffer = Link.Pool.Rent(4 + Chunk);
                    int n = file.Read(buffer, 4, (int)Math.Min(Chunk, left));
                    if (n <= 0) { Link.Return(buffer); throw new IOException(name + " got shorter while it was sent."); }
                    BinaryPrimitives.WriteUInt32LittleEndian(buffer, o.Batch);
                    lock (_gate)
                    {
                        if (o.Ended.Task.IsCompleted) { Link.Return(buffer); break; }
                        _link.Send(Msg.FileData, buffer, 4 + n, pooled: true);
                    }
                    left -= n;
                    done += n;
                    Progress(false);
                }
                if (!Put(o, Msg.FileEnd, w => w.Write(o.Batch))) break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Stop(o, ex.Message);
        }
        var message = await o.Ended.Task;
        lock (_gate) _out.Remove(o.Batch);
        index = Math.Min(index, o.Files.Length - 1);
        Report(new TransferUpdate(true, message == "" ? TransferState.Done : TransferState.Failed, o.Files[index].Name,
            index, o.Files.Length, done, o.Total, message == "" ? null : message, null, clipboard));
    }

    /// <summary>Sends a message of a batch unless the batch has ended.</summary>
    bool Put(Outgoing o, Msg type, Action<BinaryWriter> build)
    {
        lock (_gate)
        {
            if (o.Ended.Task.IsCompleted) return false;
            _link.Send(type, build);
            return true;
        }
    }

    /// <summary>Ends a batch being sent from this side, telling the receiver.</summary>
    void Stop(Outgoing o, string message)
    {
        lock (_gate)
        {
            if (!o.Ended.TrySetResult(message)) return;
            o.Taken.TrySetResult(false);
            _link.Send(Msg.FileCancel, w => w.Write(o.Batch));
        }
    }

    // ---------- Receiving ----------

    /// <summary>Handles a FileStart, FileAccept, FileData, FileEnd, FileDone or FileCancel.</summary>
    public void Handle(Msg type, ReadOnlySpan<byte> p)
    {
        if (p.Length < 4) throw Link.Malformed(new EndOfStreamException("No batch number."));
        uint batch = BinaryPrimitives.ReadUInt32LittleEndian(p);
        lock (_gate)
        {
            if (_disposed) return;
            _out.TryGetValue(batch, out var o);
            _in.TryGetValue(batch, out var b);
            switch (type)
            {
                case Msg.FileAccept:
                    o?.Taken.TrySetResult(true);
                    return;
                case Msg.FileDone:
                    if (o == null) return;
                    string message;
                    try { message = Link.Reader(p[4..].ToArray(), p.Length - 4).ReadString(); }
                    catch (EndOfStreamException ex) { throw Link.Malformed(ex); }
                    o.Ended.TrySetResult(message);
                    o.Taken.TrySetResult(false);
                    return;
                case Msg.FileStart:
                    OnStart(batch, b, p[4..].ToArray());
                    return;
                case Msg.FileData:
                    if (b?.File == null) return;
                    if (b.Written + p.Length - 4 > b.Length) { Fail(b, "More came than the size of " + b.Name + ".", true); return; }
                    try { b.File.Write(p[4..]); }
                    catch (IOException ex) { Fail(b, ex.Message, true); return; }
                    b.Written += p.Length - 4;
                    b.Done += p.Length - 4;
                    if (Environment.TickCount64 - b.ReportedAt >= 250) Progress(b);
                    return;
                case Msg.FileEnd:
                    if (b?.File != null) OnEnd(b);
                    return;
                case Msg.FileCancel:
                    if (b != null) Fail(b, Cancelled, false);
                    return;
            }
        }
    }

    void OnStart(uint batch, Incoming b, byte[] data)
    {
        FilePurpose purpose;
        int index, count;
        long total, length;
        string name;
        try
        {
            var r = Link.Reader(data, data.Length);
            purpose = (FilePurpose)r.ReadByte(); index = r.ReadInt32(); count = r.ReadInt32();
            total = r.ReadInt64(); name = r.ReadString(); length = r.ReadInt64();
        }
        catch (EndOfStreamException ex) { throw Link.Malformed(ex); }
        if (count < 1 || index < 0 || index >= count || length < 0 || total < 0)
            throw Link.Malformed(new InvalidDataException("A file outside its batch."));

        if (b == null)
        {
            // Only the first file opens a batch; the rest of one that ended here is dropped.
            if (index != 0) return;
            b = new Incoming { Batch = batch, Purpose = purpose, Count = count, Total = total };
            var refusal = b.Clipboard ? ClipboardRefusal?.Invoke(batch, purpose) ?? NotTaken(count, total) : _refuse(batch);
            if (refusal != null)
            {
                _link.Send(Msg.FileDone, w => { w.Write(batch); w.Write(refusal); });
                Report(new TransferUpdate(false, TransferState.Failed, name, 0, count, 0, total, refusal, null, b.Clipboard));
                return;
            }
            _in[batch] = b;
            try
            {
                b.Folder = b.Clipboard ? ClipboardFolder(batch) : _receiveFolder();
                Directory.CreateDirectory(b.Folder);
                b.RealRoot = Confinement.RealPath(b.Folder);
                b.Stamp = b.Clipboard ? ClipboardStamp?.Invoke() ?? 0 : 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Fail(b, ex.Message, true);
                return;
            }
            _link.Send(Msg.FileAccept, w => w.Write(batch));
        }
        else if (b.File != null || index != b.Index + 1)
        {
            Fail(b, b.Name + " did not arrive whole.", true);
            return;
        }
        else if (!b.Clipboard && _refuse(batch) is { } refusal)
        {
            Fail(b, refusal, true);
            return;
        }

        b.Index = index;
        b.Name = name;
        b.Length = length;
        b.Written = 0;
        try
        {
            var parts = Confine(name);
            Confinement.MakeFolders(b.Folder, parts.AsSpan(0, parts.Length - 1));
            var folder = Path.Combine([b.Folder, .. parts[..^1]]);
            b.Final = Path.Combine(folder, parts[^1]);
            b.Temp = Path.Combine(folder, "." + RandomNumberGenerator.GetHexString(16, true) + ".part");
            b.File = new FileStream(b.Temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            if (!Confinement.Inside(b.File.SafeFileHandle, b.RealRoot)) throw new IOException(Confinement.Linked);
            b.Item = parts.Length == 1 ? null : Path.Combine(b.Folder, parts[0]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Fail(b, ex.Message, true);
            return;
        }
        Progress(b);
    }

    /// <summary>Why a clipboard batch of this size is not taken, or null.</summary>
    static string NotTaken(int count, long total) =>
        count > ClipboardLimits.MaxFiles || total > ClipboardLimits.MaxBytes ? ClipboardLimits.TooLarge : null;

    /// <summary>
    /// The parts of a received name that stay below the folder: empty parts, "." and ".." are
    /// dropped, so "../../x" becomes "x".
    /// </summary>
    static string[] Confine(string name)
    {
        var parts = name.Split('/', '\\').Where(s => s is not ("" or "." or "..")).ToArray();
        if (parts.Length == 0 || parts.Any(s => s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new IOException("The name \"" + name + "\" can't be saved here.");
        return parts;
    }

    void OnEnd(Incoming b)
    {
        try
        {
            if (b.Written != b.Length) throw new IOException(b.Name + " did not arrive whole.");
            b.File.Flush(true);
            if (!Confinement.StillInside(b.File.SafeFileHandle, b.Temp, b.RealRoot)) throw new IOException(Confinement.Linked);
            b.File.Dispose();
            b.File = null;
            // A name already there is kept: the new file gets "name (2).ext" and so on.
            var final = b.Final;
            var stem = Path.Combine(Path.GetDirectoryName(final)!, Path.GetFileNameWithoutExtension(final));
            for (int n = 2; File.Exists(final) || Directory.Exists(final); n++) final = $"{stem} ({n}){Path.GetExtension(b.Final)}";
            File.Move(b.Temp, final);
            b.Temp = null;
            if (!b.Items.Contains(b.Item ?? final)) b.Items.Add(b.Item ?? final);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Fail(b, ex.Message, true);
            return;
        }
        if (b.Index + 1 < b.Count) return;

        _in.Remove(b.Batch);
        _link.Send(Msg.FileDone, w => { w.Write(b.Batch); w.Write(""); });
        Report(new TransferUpdate(false, TransferState.Done, b.Name, b.Index, b.Count, b.Done, b.Total, null, b.Folder, b.Clipboard));
        Ended(b.Batch);
        if (b.Clipboard) ClipboardReceived?.Invoke(new ClipboardBatch(b.Batch, b.Purpose, b.Folder, b.Items.ToArray(), b.Stamp));
    }

    void Progress(Incoming b)
    {
        b.ReportedAt = Environment.TickCount64;
        Report(new TransferUpdate(false, TransferState.Progress, b.Name, b.Index, b.Count, b.Done, b.Total, null, b.Folder, b.Clipboard));
    }

    /// <summary>Ends a batch being received and removes its partial file (for the clipboard, its whole folder).</summary>
    void Fail(Incoming b, string message, bool tell)
    {
        _in.Remove(b.Batch);
        b.File?.Dispose();
        if (b.Temp != null) ClipboardFolders.Delete(b.Temp);
        if (b.Clipboard && b.Folder != null) ClipboardFolders.Delete(b.Folder);
        if (tell) _link.Send(Msg.FileDone, w => { w.Write(b.Batch); w.Write(message); });
        Report(new TransferUpdate(false, TransferState.Failed, b.Name ?? "", b.Index, b.Count, b.Done, b.Total, message,
            b.Clipboard ? null : b.Folder, b.Clipboard));
        Ended(b.Batch);
    }

    void Ended(uint batch)
    {
        try { BatchEnded?.Invoke(batch); }
        catch (Exception ex) { Log.Write("Ending a file batch: " + ex.Message); }
    }

    void Report(TransferUpdate u)
    {
        try { Update?.Invoke(u); }
        catch (Exception ex) { Log.Write("File transfer update: " + ex.Message); }
    }

    /// <summary>Ends every batch both ways; nothing partial stays behind.</summary>
    public void Dispose()
    {
        List<Outgoing> going;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var b in _in.Values.ToList()) Fail(b, ConnectionClosed, false);
            going = _out.Values.ToList();
        }
        foreach (var o in going) { o.Ended.TrySetResult(ConnectionClosed); o.Taken.TrySetResult(false); }
    }
}
