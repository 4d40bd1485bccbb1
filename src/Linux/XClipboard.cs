/*
 * The clipboard of an X display, through the xclip program: what arrives from a viewer is handed to
 * xclip, which owns the CLIPBOARD selection until another program takes it, and what the
 * clipboard holds is read back with xclip by target. While anyone listens to ClipboardHub, a thread
 * with its own connection to the display waits for XFixes to report a new owner of CLIPBOARD and
 * raises the copy, unless it is the one this backend applied last (ClipboardKey).
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraTra.Linux;

/// <summary>
/// Reads and writes the X clipboard with xclip: text as UTF-8, pictures as image/png and files as
/// text/uri-list.
/// </summary>
internal sealed unsafe class XClipboard : IClipboardBackend
{
    private const string LibX11 = "libX11.so.6", LibXfixes = "libXfixes.so.3";
    /// <summary>How often the watching thread looks for events and for being told to stop.</summary>
    private const int WatchMs = 200;

    [DllImport(LibX11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport(LibX11)] private static extern IntPtr XInternAtom(IntPtr display, string name, int onlyIfExists);
    [DllImport(LibXfixes)] private static extern int XFixesQueryExtension(IntPtr display, out int eventBase, out int errorBase);
    [DllImport(LibXfixes)] private static extern void XFixesSelectSelectionInput(IntPtr display, IntPtr window, IntPtr selection, ulong mask);

    private readonly string _display;
    /// <summary>The xclip program, or null when it isn't installed.</summary>
    private readonly string? _xclip = SystemProgram.Find("xclip");
    private readonly object _gate = new();
    /// <summary>The key of the content raised last, so its echo from the display is not raised again.</summary>
    private string? _shared;
    /// <summary>Stops the watching thread; null while nobody listens.</summary>
    private CancellationTokenSource? _watch;

    public XClipboard(string display)
    {
        _display = display;
        if (_xclip == null) Log.Write("xclip is not installed: the clipboard is not shared");
        ClipboardHub.ListeningChanged += Listening;
        Listening();
    }

    public ClipboardKinds Kinds => _xclip != null ? ClipboardKinds.All : ClipboardKinds.None;

    public void ApplyRemote(ClipboardContent content, object? origin)
    {
        if (_xclip == null) return;
        // The key is recorded before xclip takes the selection, so the watcher sees the echo as known.
        string? shared = ClipboardKey.Of(content);
        bool known;
        lock (_gate) { known = shared != null && shared == _shared; _shared = shared; }
        byte[]? done = content switch
        {
            ClipboardText t => Xclip(Encoding.UTF8.GetBytes(t.Text), "-i"),
            ClipboardImage i => Xclip(null, "-t", "image/png", "-i", i.PngPath),
            ClipboardFiles f => Xclip(ClipboardFormats.FileLists(f.Paths).Uris, "-t", "text/uri-list", "-i"),
            _ => null,
        };
        // Raised once per content, so the other sessions get it and an echo is not passed on again.
        if (done != null && !known) ClipboardHub.Raise(content, origin);
    }

    public Task<ClipboardContent?> Shareable() => Task.Run(Read);

    /// <summary>A picture, else a file list, else text: what the clipboard holds now, or null.</summary>
    private ClipboardContent? Read()
    {
        if (_xclip == null || Xclip(null, "-o", "-t", "TARGETS") is not { } targets) return null;
        var offered = Encoding.UTF8.GetString(targets).Split('\n', StringSplitOptions.TrimEntries);
        if (offered.Contains("image/png") && Xclip(null, "-o", "-t", "image/png") is { } png
            && ClipboardFormats.PictureFits(png, true) is { } fits)
        {
            if (!fits) return new ClipboardTooLarge();
            string path = ClipboardFolders.NewOutgoingImage(ClipboardFolders.Root());
            File.WriteAllBytes(path, png);
            return new ClipboardImage(path);
        }
        if (offered.Contains("text/uri-list") && Xclip(null, "-o", "-t", "text/uri-list") is { } uris
            && ClipboardFormats.LocalFiles(uris) is { } paths)
            return new ClipboardFiles(paths);
        string? text = Xclip(null, "-o") is { } utf8 ? Encoding.UTF8.GetString(utf8) : null;
        return string.IsNullOrEmpty(text) ? null : new ClipboardText(text);
    }

    /// <summary>
    /// Runs xclip on the CLIPBOARD selection with input on its standard input; what it printed, or
    /// null when it failed. With -i, xclip goes on in the background holding the selection.
    /// </summary>
    private byte[]? Xclip(byte[]? input, params string[] args)
    {
        var start = new ProcessStartInfo(_xclip!)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in (string[])["-display", _display, "-selection", "clipboard", .. args]) start.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(start)!;
            if (input != null) p.StandardInput.BaseStream.Write(input);
            p.StandardInput.Close();
            var output = new MemoryStream();
            // The background copy keeps the output open, so it is read only from -o.
            if (args.Contains("-o")) p.StandardOutput.BaseStream.CopyTo(output);
            p.WaitForExit();
            return p.ExitCode == 0 ? output.ToArray() : null;
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            Log.Write("xclip failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Watches the display while ClipboardHub has listeners, and stops when it has none.</summary>
    private void Listening()
    {
        lock (_gate)
        {
            if (_xclip == null || ClipboardHub.HasListeners == (_watch != null)) return;
            if (_watch != null) { _watch.Cancel(); _watch = null; return; }
            var stop = _watch = new CancellationTokenSource();
            new Thread(() => Watch(stop.Token)) { IsBackground = true, Name = "QuaraTra clipboard" }.Start();
        }
    }

    private void Watch(CancellationToken stop)
    {
        IntPtr d;
        try { d = X11.OpenDisplay(_display); }
        catch (InvalidOperationException ex) { Log.Write("Clipboard: " + ex.Message); return; }
        try
        {
            if (XFixesQueryExtension(d, out int eventBase, out _) == 0)
            {
                Log.Write("Clipboard: the X server has no XFixes, so copies made here are not seen");
                return;
            }
            // SetSelectionOwnerNotifyMask: every new owner of CLIPBOARD, that is every copy.
            XFixesSelectSelectionInput(d, XDefaultRootWindow(d), XInternAtom(d, "CLIPBOARD", 0), 1);
            X11.XFlush(d);
            byte* ev = stackalloc byte[192]; // sizeof(XEvent)
            while (!stop.WaitHandle.WaitOne(WatchMs) && !X11.HungUp(d))
            {
                bool copied = false;
                while (X11.XPending(d) > 0)
                {
                    X11.XNextEvent(d, ev);
                    copied |= *(int*)ev == eventBase; // XFixesSelectionNotify
                }
                if (copied) Copied();
            }
        }
        finally { X11.CloseDisplay(d); }
    }

    /// <summary>A copy made on this computer goes to every session, unless this backend applied it.</summary>
    private void Copied()
    {
        if (Read() is not { } content) return;
        string? shared = ClipboardKey.Of(content);
        lock (_gate) { if (shared != null && shared == _shared) return; _shared = shared; }
        ClipboardHub.Raise(content, null);
    }
}
