/*
 * The host platform on an X11 display: monitors from RandR (else the root window), capture with
 * XGetImage, input through XTest, the pointer's shape from XFixes as hotspot plus PNG, and while a
 * viewer watches, X11KeepAwake and SystemdInhibit held once for all viewers. Each piece opens its
 * own connection to the display, since Xlib connections are not shared between threads.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.IO.Compression;
using System.Runtime.InteropServices;
using QuaraTra.Host;

namespace QuaraTra.Linux;

/// <summary>
/// Each Create method opens a fresh display connection and hands it to the object it returns, which
/// closes it on Dispose; GetMonitors opens and closes its own connection on every call, so
/// VirtualScreen does too.
/// </summary>
internal sealed unsafe class LinuxPlatform : IHostPlatform
{
    const string LibX11 = "libX11.so.6", LibXtst = "libXtst.so.6", LibXfixes = "libXfixes.so.3", LibXrandr = "libXrandr.so.2";

    [DllImport(LibX11)] static extern nint XDefaultRootWindow(nint display);
    [DllImport(LibX11)] static extern int XDisplayWidth(nint display, int screen);
    [DllImport(LibX11)] static extern int XDisplayHeight(nint display, int screen);
    [DllImport(LibX11)] static extern nint XGetImage(nint display, nint drawable, int x, int y, uint width, uint height, nuint planes, int format);
    [DllImport(LibX11)] static extern int XDestroyImage(nint image);
    [DllImport(LibX11)] static extern nint XGetAtomName(nint display, nint atom);
    [DllImport(LibX11)] static extern int XFree(nint data);
    [DllImport(LibX11)] static extern int XQueryPointer(nint display, nint window, out nint root, out nint child, out int rootX, out int rootY, out int x, out int y, out uint mask);
    [DllImport(LibX11)] static extern int XkbGetIndicatorState(nint display, uint device, out uint state);
    [DllImport(LibXtst)] static extern int XTestFakeMotionEvent(nint display, int screen, int x, int y, nuint delay);
    [DllImport(LibXtst)] static extern int XTestFakeButtonEvent(nint display, uint button, int press, nuint delay);
    [DllImport(LibXtst)] static extern int XTestFakeKeyEvent(nint display, uint keycode, int press, nuint delay);
    [DllImport(LibXfixes)] static extern int XFixesQueryVersion(nint display, out int major, out int minor);
    [DllImport(LibXfixes)] static extern nint XFixesGetCursorImage(nint display);
    [DllImport(LibXrandr)] static extern nint XRRGetMonitors(nint display, nint window, int active, out int count);
    [DllImport(LibXrandr)] static extern void XRRFreeMonitors(nint monitors);

    readonly string _display;
    readonly SharedHold _awake;

    public LinuxPlatform(string display)
    {
        _display = display;
        // The factory gets the display name, not a connection, so X11KeepAwake connects by itself;
        // Holds accepts null entries and skips them on Dispose, so a missing inhibitor leaves only
        // the keep-awake.
        _awake = new SharedHold(() => new Holds(new X11KeepAwake(display), SystemdInhibit.TryStart("A viewer is watching this screen")));
    }

    sealed class Holds(params IDisposable?[] holds) : IDisposable
    {
        /// <summary>
        /// Disposes the entries in the order they were given.
        /// </summary>
        public void Dispose() { foreach (var hold in holds) hold?.Dispose(); }
    }

    public List<MonitorDesc> GetMonitors()
    {
        var d = X11.OpenDisplay(_display);
        try
        {
            var root = XDefaultRootWindow(d);
            var list = new List<MonitorDesc>();
            nint monitors = 0;
            int count = 0;
            // Passing 1 asks RandR for active monitors only; if libXrandr is not installed, count
            // stays 0 and the loop below is skipped.
            try { monitors = XRRGetMonitors(d, root, 1, out count); }
            catch (DllNotFoundException) { }
            // XRRMonitorInfo: name atom, primary, automatic, outputs, x, y, width, height, ... (56 bytes).
            for (int i = 0; i < count; i++)
            {
                // Records are 56 bytes apart, so monitor i=2 starts at byte 112 and its x is read
                // at 132.
                var m = (byte*)monitors + i * 56;
                var atomName = XGetAtomName(d, *(nint*)m);
                // A zero atom pointer gives null, so the third monitor (i=2) would be named
                // "Monitor 3".
                var name = Marshal.PtrToStringAnsi(atomName) ?? $"Monitor {i + 1}";
                XFree(atomName);
                var bounds = new Rectangle(*(int*)(m + 20), *(int*)(m + 24), *(int*)(m + 28), *(int*)(m + 32));
                list.Add(new MonitorDesc(name, bounds, *(int*)(m + 8) != 0));
            }
            // Freed only after the loop, since every m points into this block.
            if (monitors != 0) XRRFreeMonitors(monitors);
            // No RandR or no monitors reported: one rectangle the size of screen 0.
            if (list.Count == 0) list.Add(new MonitorDesc("Screen", new Rectangle(0, 0, XDisplayWidth(d, 0), XDisplayHeight(d, 0)), true));
            // Ensures at least one monitor is primary by making a copy of the first entry with
            // Primary set; several primaries reported by RandR are left as they are.
            if (!list.Any(m => m.Primary)) list[0] = list[0] with { Primary = true };
            return list;
        }
        finally { X11.CloseDisplay(d); }
    }

    /// <summary>
    /// The union of all monitor bounds, e.g. 1920x1080 at (0,0) with 1280x1024 at (1920,0) gives
    /// (0,0,3200,1080); GetMonitors never returns an empty list, so Aggregate has a seed.
    /// </summary>
    public Rectangle VirtualScreen => GetMonitors().Select(m => m.Bounds).Aggregate(Rectangle.Union);

    /// <summary>
    /// Every call throws, so X11 has only the basic capturer.
    /// </summary>
    public ICapturer CreateFastCapturer(MonitorDesc monitor, IReadOnlySet<string> failed) => throw new NotSupportedException("No faster capture on X11");

    public ICapturer CreateBasicCapturer(Rectangle bounds) => new Capturer(X11.OpenDisplay(_display), bounds);

    public IInputInjector CreateInputInjector() => new Injector(X11.OpenDisplay(_display));

    public ICursorSource CreateCursorSource() => new Cursor(X11.OpenDisplay(_display));

    public IDisposable BeginCapture() => _awake.Use();

    public string BlockedInputNotice(string hostName) => hostName + " did not take the keyboard and mouse input.";

    public bool LockScreen() => SessionLock.Lock(_display, false) == LockTarget.Outcome.Locked;

    /// <summary>Reads the bounds of the root window as 32-bit BGRX on each acquire.</summary>
    sealed class Capturer(nint display, Rectangle bounds) : ICapturer
    {
        /// <summary>
        /// The XImage of the frame last acquired, or 0; it is destroyed before the next one is
        /// read.
        /// </summary>
        nint _image;

        public int Width => bounds.Width;
        public int Height => bounds.Height;
        public string Method => "XGetImage";
        public bool WaitsForChanges => false;
        public IReadOnlyList<Rectangle> DirtyRegions => [];

        /// <summary>
        /// timeoutMs is not used: each call reads the screen at once and returns true or throws.
        /// The data pointer points inside _image and stays valid only until the next TryAcquire,
        /// ReleaseFrame or Dispose.
        /// </summary>
        public bool TryAcquire(int timeoutMs, out nint data, out int stride)
        {
            ReleaseFrame();
            // ZPixmap (2) of every plane; a 24-bit display gives 32 bits a pixel in BGRX order.
            _image = XGetImage(display, XDefaultRootWindow(display), bounds.X, bounds.Y, (uint)bounds.Width, (uint)bounds.Height, nuint.MaxValue, 2);
            if (_image == 0) throw new CaptureResetException("XGetImage failed");
            // XImage: the data pointer at 16, bytes_per_line at 44.
            data = *(nint*)((byte*)_image + 16);
            // Rows are stride bytes apart, which may be more than Width * 4.
            stride = *(int*)((byte*)_image + 44);
            return true;
        }

        public void ReleaseFrame()
        {
            // Zeroing after the destroy makes repeat calls do nothing.
            if (_image != 0) XDestroyImage(_image);
            _image = 0;
        }

        public void Dispose()
        {
            ReleaseFrame();
            X11.CloseDisplay(display);
        }
    }

    /// <summary>XTest input; keys and buttons held are remembered so ReleaseAll lets go of them.</summary>
    sealed class Injector(nint display) : IInputInjector
    {
        /// <summary>
        /// X keycodes and X button numbers currently held down, recorded before each event is sent.
        /// </summary>
        readonly HashSet<uint> _keys = [], _buttons = [];
        int _blocked;

        public int BlockedCount => _blocked;

        /// <summary>
        /// XTest calls return 0 when the server refused the event; each event is flushed at once
        /// rather than left in Xlib's buffer.
        /// </summary>
        void Done(int ok)
        {
            if (ok == 0) _blocked++;
            X11.XFlush(display);
        }

        /// <summary>
        /// nx and ny run from 0 to 65536 across the area: X=1920, Width=1280, nx=32768 gives
        /// 1920+640=2560. The long product keeps a large coordinate times the width from
        /// overflowing an int.
        /// </summary>
        public void Move(Rectangle area, int nx, int ny) => Done(XTestFakeMotionEvent(display, -1,
            area.X + (int)((long)nx * area.Width / 65536), area.Y + (int)((long)ny * area.Height / 65536), 0));

        public void Button(Rectangle area, int button, bool down, int nx, int ny)
        {
            // 0 left, 1 middle, 2 right, 3 back, 4 forward.
            uint xButton = button switch { 0 => 1, 1 => 2, 2 => 3, 3 => 8, 4 => 9, _ => 0 };
            // Unknown buttons are dropped without moving the pointer.
            if (xButton == 0) return;
            Move(area, nx, ny);
            if (down) _buttons.Add(xButton); else _buttons.Remove(xButton);
            Done(XTestFakeButtonEvent(display, xButton, down ? 1 : 0, 0));
        }

        public void Wheel(Rectangle area, int delta, bool horizontal, int nx, int ny)
        {
            Move(area, nx, ny);
            // 120 a notch; X has a button a direction: 4 up, 5 down, 6 left, 7 right.
            uint xButton = horizontal ? (delta > 0 ? 7u : 6u) : (delta > 0 ? 4u : 5u);
            // One click per 120 of delta, at least one: 360 gives 3 clicks, 60 gives 1, -240 gives
            // 2 clicks of button 5. Only the release result counts toward BlockedCount.
            for (int n = Math.Max(1, Math.Abs(delta) / 120); n > 0; n--)
            {
                XTestFakeButtonEvent(display, xButton, 1, 0);
                Done(XTestFakeButtonEvent(display, xButton, 0, 0));
            }
        }

        public void Key(ushort vk, ushort scan, bool up, bool extended)
        {
            int evdev = KeyMap.ToEvdev(vk, scan, extended);
            // Zero or negative means the key has no mapping and is dropped; X keycodes are evdev
            // codes plus 8.
            if (evdev <= 0) return;
            Press((uint)evdev + 8, !up);
        }

        void Press(uint keycode, bool down)
        {
            if (down) _keys.Add(keycode); else _keys.Remove(keycode);
            Done(XTestFakeKeyEvent(display, keycode, down ? 1 : 0, 0));
        }

        /// <summary>
        /// 0x100 selects the core keyboard. A lock is tapped only when the viewer's bit and the lit
        /// LED disagree: flags=1 with only Num lit taps Caps on and Num off and leaves Scroll. Each
        /// tap is a press and a release, so nothing stays in _keys.
        /// </summary>
        public void SyncLocks(byte flags)
        {
            // Viewer bits 1 Caps, 2 Num, 4 Scroll; indicators 0 Caps, 1 Num, 2 Scroll; evdev 58, 69, 70.
            XkbGetIndicatorState(display, 0x100, out uint lit);
            foreach (var (bit, led, evdev) in new[] { (1, 1u, 58u), (2, 2u, 69u), (4, 4u, 70u) })
            {
                if (((flags & bit) != 0) == ((lit & led) != 0)) continue;
                Press(evdev + 8, true);
                Press(evdev + 8, false);
            }
        }

        public void ReleaseAll()
        {
            // Copied with ToArray because Press removes entries from _keys while it runs.
            foreach (var key in _keys.ToArray()) Press(key, false);
            foreach (var button in _buttons.ToArray()) Done(XTestFakeButtonEvent(display, button, 0, 0));
            _buttons.Clear();
        }

        public void Dispose() => X11.CloseDisplay(display);
    }

    /// <summary>The pointer's shape when it changed: two 16-bit hotspot values, then a PNG.</summary>
    sealed class Cursor : ICursorSource
    {
        readonly nint _display;
        /// <summary>
        /// The XFixes serial of the shape last returned; Reset sets it to 0, so the next Poll
        /// compares against 0 instead.
        /// </summary>
        ulong _serial;

        public Cursor(nint display)
        {
            _display = display;
            // XFixes expects a client to query its version before making other XFixes requests.
            XFixesQueryVersion(display, out _, out _);
        }

        /// <summary>
        /// Returns null when there is no image or the serial is unchanged; otherwise two hotspot
        /// shorts in BitConverter's byte order, then the PNG.
        /// </summary>
        public byte[] Poll()
        {
            var image = (byte*)XFixesGetCursorImage(_display);
            if (image == null) return null;
            try
            {
                // XFixesCursorImage: x, y, width, height, xhot, yhot as shorts, serial at 16, pixels at 24.
                ulong serial = *(ulong*)(image + 16);
                if (serial == _serial) return null;
                _serial = serial;
                int width = *(ushort*)(image + 4), height = *(ushort*)(image + 6);
                // Pixels are C longs, 8 bytes each on 64-bit Linux, hence nuint.
                var pixels = *(nuint**)(image + 24);
                var rgba = new byte[width * height * 4];
                for (int i = 0; i < width * height; i++)
                {
                    // Premultiplied ARGB in the low 32 bits of each long; PNG wants straight RGBA.
                    uint p = (uint)pixels[i], a = p >> 24;
                    if (a == 0) continue;
                    // Undoes premultiplication: p=0x80402010 has a=128, so red 64 becomes 127,
                    // green 32 becomes 63, blue 16 becomes 31; Min clamps a channel larger than
                    // alpha. Pixels with a=0 stay all zero.
                    rgba[i * 4] = (byte)Math.Min(255, ((p >> 16) & 255) * 255 / a);
                    rgba[i * 4 + 1] = (byte)Math.Min(255, ((p >> 8) & 255) * 255 / a);
                    rgba[i * 4 + 2] = (byte)Math.Min(255, (p & 255) * 255 / a);
                    rgba[i * 4 + 3] = (byte)a;
                }
                var shape = new MemoryStream();
                shape.Write(BitConverter.GetBytes(*(short*)(image + 8)));
                shape.Write(BitConverter.GetBytes(*(short*)(image + 10)));
                Png(shape, width, height, rgba);
                return shape.ToArray();
            }
            finally { XFree((nint)image); }
        }

        public void Reset() => _serial = 0;

        public Point? Position()
        {
            // The return value is ignored; x and y are root-window coordinates.
            XQueryPointer(_display, XDefaultRootWindow(_display), out _, out _, out int x, out int y, out _, out _, out _);
            return new Point(x, y);
        }

        public void Dispose() => X11.CloseDisplay(_display);
    }

    /// <summary>
    /// Writes an 8-bit RGBA PNG without filtering or interlacing; bytes 10 to 12 of IHDR stay 0
    /// (compression, filter, interlace).
    /// </summary>
    static void Png(Stream output, int width, int height, byte[] rgba)
    {
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // 8 bits a sample
        header[9] = 6; // RGBA
        Chunk(output, "IHDR", header);
        var packed = new MemoryStream();
        // leaveOpen keeps packed usable after z is disposed, and the dispose writes the last
        // compressed block before ToArray reads it.
        using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true))
        {
            for (int row = 0; row < height; row++)
            {
                z.WriteByte(0); // no filter
                // Each row is a 0 filter byte plus width*4 bytes, so a 32x32 cursor gives 32*129 =
                // 4128 bytes before compression.
                z.Write(rgba, row * width * 4, width * 4);
            }
        }
        Chunk(output, "IDAT", packed.ToArray());
        Chunk(output, "IEND", []);
    }

    /// <summary>
    /// The length counts only the data, while the CRC covers the type and the data.
    /// </summary>
    static void Chunk(Stream output, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        output.Write(word);
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        output.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (var b in body)
        {
            crc ^= b;
            // Bitwise CRC-32 with the reflected polynomial, starting from all ones and inverted at
            // the end; 0 - (crc & 1) is all ones when the low bit is set, so the polynomial is
            // XORed in only then.
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
        }
        BinaryPrimitives.WriteUInt32BigEndian(word, ~crc);
        output.Write(word);
    }
}
