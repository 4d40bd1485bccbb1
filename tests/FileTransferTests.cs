/*
 * FileTransfer between a host link and a viewer link joined over loopback TCP; the viewer's side
 * of the file messages is written out here.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace QuaraTra.Tests;

public class FileTransferTests
{
    /// The host's FileTransfer, fed by a read loop as HostSession feeds it, and the viewer's link.
    sealed class Pair : IDisposable
    {
        /// <summary>
        /// Each pair gets its own temporary folder. Files are received into its "in" subfolder,
        /// which is only created when a file is saved there, as the refused case checks.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("quaratra-ft-").FullName;
        public string Folder => Path.Combine(Root, "in");
        public readonly Link Host, Viewer;
        public readonly FileTransfer Files;
        readonly BlockingCollection<TransferUpdate> _updates = new();

        /// <summary>
        /// refuse maps a batch number to a reason for refusing it; the default returns null for
        /// every batch.
        /// </summary>
        public Pair(Func<uint, string>? refuse = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            // Accepting gives the host end of the one loopback connection, after which the
            // listener is no longer needed.
            Host = new Link(listener.AcceptTcpClient(), 5000);
            listener.Stop();
            Viewer = new Link(client, 5000);
            // The folder is passed as a function, so FileTransfer gets it only when it asks.
            Files = new FileTransfer(Host, () => Folder, refuse ?? (_ => null!));
            Files.Update += _updates.Add;
            // Each message read from the host end goes to Files.Handle, and the pooled buffer is
            // returned afterwards even if Handle throws. A read failure, such as when Dispose
            // closes the links, ends the loop quietly.
            new Thread(() =>
            {
                try
                {
                    while (Host.Read(out var type, out var buffer, out int length, 4 << 20))
                        try { Files.Handle(type, buffer.AsSpan(0, length)); } finally { Link.Return(buffer); }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Writes a FileStart in the viewer's layout: batch, purpose, index of the file in the
        /// batch, file count, total bytes of the batch, name and this file's length.
        /// </summary>
        public void Start(uint batch, int index, int count, long total, string name, long length) =>
            Viewer.Send(Msg.FileStart, w =>
            {
                w.Write(batch); w.Write((byte)FilePurpose.Files); w.Write(index); w.Write(count);
                w.Write(total); w.Write(name); w.Write(length);
            });

        /// <summary>
        /// A FileData body is the batch number followed by the raw bytes.
        /// </summary>
        public void Data(uint batch, byte[] bytes) => Viewer.Send(Msg.FileData, w => { w.Write(batch); w.Write(bytes); });

        /// <summary>
        /// The body is copied before the buffer goes back to the pool, so a later read cannot
        /// overwrite it.
        /// </summary>
        public (Msg Type, BinaryReader Body) Read()
        {
            Assert.True(Viewer.Read(out var type, out var buffer, out int length, 4 << 20));
            var copy = buffer[..length];
            Link.Return(buffer);
            return (type, Link.Reader(copy, length));
        }

        /// <summary>
        /// Skips progress updates and returns the first update in any other state, waiting up to 5
        /// s for each one.
        /// </summary>
        public TransferUpdate Ended()
        {
            while (_updates.TryTake(out var u, 5000))
                if (u.State != TransferState.Progress) return u;
            throw new TimeoutException("No transfer ended.");
        }

        /// <summary>
        /// The transfer is disposed before the links close, and the temporary folder is deleted
        /// last with everything in it.
        /// </summary>
        public void Dispose()
        {
            Files.Dispose();
            Viewer.Close();
            Host.Close();
            Directory.Delete(Root, true);
        }
    }

    /// Two files of one batch are saved whole, and "../b.txt" lands in the receive folder too.
    [Fact]
    public void ViewerFilesArriveWholeInsideTheFolder()
    {
        using var pair = new Pair();
        // Batch 7 holds two files of 5 and 3 bytes, 8 in all.
        pair.Start(7, 0, 2, 8, "a.txt", 5);
        var (type, body) = pair.Read();
        // Only the batch's first file is answered with FileAccept; the second file is sent without
        // waiting.
        Assert.Equal((Msg.FileAccept, 7u), (type, body.ReadUInt32()));
        pair.Data(7, "hello"u8.ToArray());
        pair.Viewer.Send(Msg.FileEnd, w => w.Write(7u));
        // The "../" is dropped, so the file lands in the receive folder, not in Root.
        pair.Start(7, 1, 2, 8, "../b.txt", 3);
        pair.Data(7, "abc"u8.ToArray());
        pair.Viewer.Send(Msg.FileEnd, w => w.Write(7u));

        (type, body) = pair.Read();
        // An empty reason in FileDone means the whole batch was saved.
        Assert.Equal((Msg.FileDone, 7u, ""), (type, body.ReadUInt32(), body.ReadString()));
        var done = pair.Ended();
        Assert.Equal((TransferState.Done, 2, pair.Folder), (done.State, done.Count, done.Folder));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(pair.Folder, "a.txt")));
        Assert.Equal("abc", File.ReadAllText(Path.Combine(pair.Folder, "b.txt")));
        Assert.Equal(2, Directory.GetFileSystemEntries(pair.Folder).Length);
        // Root holds only the receive folder, so nothing was written above it.
        Assert.Equal([pair.Folder], Directory.GetFileSystemEntries(pair.Root));
    }

    /// A batch the viewer cancels, one that overruns its length and one that is refused leave no file.
    [Fact]
    public void CancelledFailedOrRefusedBatchesLeaveNothing()
    {
        using (var pair = new Pair())
        {
            pair.Start(1, 0, 1, 10, "c.txt", 10);
            Assert.Equal(Msg.FileAccept, pair.Read().Type);
            // Four of the ten declared bytes arrive before the cancel.
            pair.Data(1, new byte[4]);
            pair.Viewer.Send(Msg.FileCancel, w => w.Write(1u));
            Assert.Equal((TransferState.Failed, "Transfer cancelled."), (pair.Ended() is var u ? (u.State, u.Message) : default));

            pair.Start(2, 0, 1, 3, "d.txt", 3);
            Assert.Equal(Msg.FileAccept, pair.Read().Type);
            // Four bytes against a declared three overrun the file, so the host answers FileDone
            // with a reason and leaves no partial file.
            pair.Data(2, new byte[4]);
            var (type, body) = pair.Read();
            Assert.Equal((Msg.FileDone, 2u), (type, body.ReadUInt32()));
            Assert.NotEqual("", body.ReadString());
            Assert.Equal(TransferState.Failed, pair.Ended().State);
            Assert.Empty(Directory.GetFileSystemEntries(pair.Folder));
        }
        using (var pair = new Pair(_ => "No files here."))
        {
            pair.Start(3, 0, 1, 3, "e.txt", 3);
            var (type, body) = pair.Read();
            Assert.Equal((Msg.FileDone, 3u, "No files here."), (type, body.ReadUInt32(), body.ReadString()));
            // A refused batch never creates the receive folder.
            Assert.False(Directory.Exists(pair.Folder));
        }
    }

    /// A file the host sends comes to the viewer whole, and the viewer's FileDone ends it as done.
    [Fact]
    public void HostSendReachesTheViewer()
    {
        using var pair = new Pair();
        var bytes = new byte[200_000];
        Random.Shared.NextBytes(bytes);
        var path = Path.Combine(pair.Root, "x.bin");
        File.WriteAllBytes(path, bytes);

        // The first Send starts a batch and the second is refused while it is still running.
        Assert.True(pair.Files.Send([path]));
        Assert.False(pair.Files.Send([path]));
        var (type, body) = pair.Read();
        Assert.Equal(Msg.FileStart, type);
        uint batch = body.ReadUInt32();
        Assert.Equal(((byte)FilePurpose.Files, 0, 1, 200_000L, "x.bin", 200_000L),
            (body.ReadByte(), body.ReadInt32(), body.ReadInt32(), body.ReadInt64(), body.ReadString(), body.ReadInt64()));
        pair.Viewer.Send(Msg.FileAccept, w => w.Write(batch));
        var got = new MemoryStream();
        // Each FileData is checked for the batch number and the rest of its body is appended,
        // until a FileEnd arrives.
        while (((type, body) = pair.Read()).type == Msg.FileData)
        {
            Assert.Equal(batch, body.ReadUInt32());
            body.BaseStream.CopyTo(got);
        }
        Assert.Equal(Msg.FileEnd, type);
        pair.Viewer.Send(Msg.FileDone, w => { w.Write(batch); w.Write(""); });
        // The outgoing transfer ends as done only after the viewer's FileDone with an empty
        // reason.
        Assert.Equal((true, TransferState.Done), pair.Ended() is var u ? (u.Outgoing, u.State) : default);
        Assert.Equal(bytes, got.ToArray());
    }
}
