/*
 * Counts key and button presses per owner so that a key shared by several owners is released only
 * when its last holder lets go. Callers pass the actual injection as a delegate. Press and Release
 * decide under one lock whether to run it, and IsHeld and IsHeldByOthers read the same table.
 */
using System.Collections.Generic;

namespace QuaraTra.Host;

// Honest input against a shared desktop. Presses are counted per owner: every press goes out, and a release
// goes out only once no other owner still holds the same key or button, so one session letting go does not
// release a hold another session still has. A release nobody is recorded as holding goes out as it is.
internal sealed class SharedPresses
{
    private readonly Dictionary<(int Kind, long Code), HashSet<object>> _held = new();

    // send() is run while our lock is held, so "press went out" and "yours was counted" are one step and
    // another owner's release cannot see a gesture that has not arrived yet.
    public void Press(object owner, int kind, long code, System.Action send)
    {
        lock (_held)
        {
            // send runs before the owner is recorded, so if it throws, nothing is counted as held.
            send();
            if (!_held.TryGetValue((kind, code), out var owners)) _held[(kind, code)] = owners = new HashSet<object>();
            owners.Add(owner);
        }
    }
    public void Release(object owner, int kind, long code, System.Action send)
    {
        lock (_held)
        {
            if (_held.TryGetValue((kind, code), out var owners))
            {
                owners.Remove(owner);
                // An owner releasing a key it was never recorded holding, while others still hold
                // it, removes nothing and sends nothing.
                if (owners.Count > 0) return;
                _held.Remove((kind, code));
            }
            send();
        }
    }
    public bool IsHeld(int kind, long code)
    { lock (_held) return _held.TryGetValue((kind, code), out var owners) && owners.Count > 0; }
    public bool IsHeldByOthers(object owner, int kind, long code)
    { lock (_held) return _held.TryGetValue((kind, code), out var owners) && owners.Count > (owners.Contains(owner) ? 1 : 0); }
}
