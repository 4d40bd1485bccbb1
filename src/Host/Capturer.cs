/*
 * Declares the two per-platform services the host drives besides capture: a cursor source that is
 * polled for pointer data, and an input injector that takes a viewer's moves, buttons, wheel, keys
 * and lock-light state against a given area.
 */
using System;
using System.Drawing;

namespace QuaraTra.Host;

internal interface ICursorSource : IDisposable
{
    byte[] Poll();
    void Reset();
    // null where the platform does not say where the pointer is.
    Point? Position() => null;
}

internal interface IInputInjector : IDisposable
{
    int BlockedCount { get; }       // events SendInput kept refusing; surfaced rather than left silent
    void Move(Rectangle area, int nx, int ny);
    void Button(Rectangle area, int button, bool down, int nx, int ny);
    void Wheel(Rectangle area, int delta, bool horizontal, int nx, int ny);
    void Key(ushort vk, ushort scan, bool up, bool extended);
    // Align the host's toggle-key state with the viewer's lock lights.
    void SyncLocks(byte flags);
    void ReleaseAll(); // let go of every key we currently have down
    /// <summary>
    /// A platform that does not override this reports every block as Refused.
    /// </summary>
    InputBlocked LastBlocked => InputBlocked.Refused;
}
