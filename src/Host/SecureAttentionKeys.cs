/*
 * Filters viewer key events so that Ctrl+Alt+Delete becomes a secure attention request. It tracks
 * which Control and Alt keys are down. Swallow is called for each key event before injection, and
 * Reset drops all tracked state. One lock, taken on the Control set, guards all the state.
 */
using System.Collections.Generic;

namespace QuaraTra.Host;

// Ctrl+Alt+Delete from a viewer: a DELETE press while both a Control and an Alt key are held is swallowed and
// reported once, so the caller can send the Secure Attention sequence in its place. The DELETE release and any
// key repeat that follow are swallowed too.
internal sealed class SecureAttentionKeys
{
    // One set per modifier key: left/right pairs are both tracked, and each is removed only by its own release.
    private readonly HashSet<int> _ctrl = new();
    private readonly HashSet<int> _alt = new();
    private bool _deleteHeld; // set when Ctrl+Alt+DEL is synthesized — filters the trigger's own release

    // True if the event must not be injected as-is. `send` true asks for the Secure Attention sequence.
    public bool Swallow(ushort vk, ushort scan, bool up, bool extended, out bool send)
    {
        send = false;
        lock (_ctrl)
        {
            // Each key gets its own id, including left/right and extended variants: right Control
            // as vk 0xA3, scan 0x1D, extended gives 0xA3011D. An entry is therefore cleared only
            // by the release of that same key, and a repeated press adds nothing new.
            int id = (vk << 16) | scan | (extended ? 0x100 : 0);
            // Modifier events are only recorded; they are always injected as they are.
            if (vk == 0x11 || vk == 0xA2 || vk == 0xA3) { Track(_ctrl, id, up); return false; }
            if (vk == 0x12 || vk == 0xA4 || vk == 0xA5) { Track(_alt, id, up); return false; }
            // An event with no virtual key is matched on its scan code alone, and these scan codes
            // are tracked as Control and Alt.
            if (vk == 0 && scan == 0x1D) { Track(_ctrl, id, up); return false; }
            if (vk == 0 && scan == 0x38) { Track(_alt, id, up); return false; }

            // DELETE by its virtual key (0x2E), or by its scan code (83) when no virtual key came with it.
            if (vk != 0x2E && (vk != 0 || scan != 83)) return false;

            if (up)
            {
                bool filtered = _deleteHeld;
                _deleteHeld = false;
                return filtered; // releasing DELETE that we synthesized as CAD
            }
            if (_deleteHeld) return true; // OS key-repeat while CAD already synthesized

            if (_ctrl.Count == 0 || _alt.Count == 0) return false;
            _deleteHeld = true;
            send = true;
            return true;
        }
    }

    public void Reset() { lock (_ctrl) { _ctrl.Clear(); _alt.Clear(); _deleteHeld = false; } }

    private static void Track(HashSet<int> held, int id, bool up) { if (up) held.Remove(id); else held.Add(id); }
}
