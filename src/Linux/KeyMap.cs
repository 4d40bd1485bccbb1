/*
 * Converts the Windows key description a client sent into a Linux evdev key code, or -1 when
 * nothing matches. A few virtual keys are matched first whatever their scan code. After that the
 * extended flag picks a scan-code table, a zero scan code picks a virtual-key table, and any other
 * scan code is mapped directly.
 */
namespace QuaraTra.Linux;

/// <summary>Maps the keys a client sent, as Windows virtual keys and scan codes, to evdev codes.</summary>
internal static class KeyMap
{
    /// <summary>
    /// The order of the checks decides the table: an extended key never reaches the virtual-key
    /// table, and the virtual-key table applies only to non-extended keys with scan code 0. Callers
    /// must handle -1, which any unlisted combination returns.
    /// </summary>
    public static int ToEvdev(ushort vk, ushort scan, bool extended)
    {
        if (vk == 0x13) return 119;                    // VK_PAUSE
        if (vk == 0x03) return 119;                    // VK_CANCEL
        if (vk == 0x90) return 69;                     // Num Lock
        if (vk == 0x2c) return 99;                     // Print Screen
        if (extended) return scan switch
        {
            0x1c => 96, 0x1d => 97, 0x36 => 54, 0x35 => 98, 0x37 => 99, 0x38 => 100,
            0x45 => 69, 0x46 => 119, 0x47 => 102, 0x48 => 103, 0x49 => 104, 0x4b => 105,
            0x4d => 106, 0x4f => 107, 0x50 => 108, 0x51 => 109, 0x52 => 110, 0x53 => 111,
            0x5b => 125, 0x5c => 126, 0x5d => 127, 0x5e => 116, 0x5f => 142, 0x63 => 143,
            0x10 => 165, 0x19 => 163, 0x20 => 113, 0x21 => 140, 0x22 => 164, 0x24 => 166,
            0x2e => 114, 0x30 => 115, 0x32 => 172, 0x65 => 217, 0x66 => 156, 0x67 => 173,
            0x68 => 128, 0x69 => 159, 0x6a => 158, 0x6b => 157, 0x6c => 155, 0x6d => 226,
            _ => -1,
        };
        if (scan == 0) return vk switch   // media and browser keys sent with no scan code
        {
            0xad => 113, 0xae => 114, 0xaf => 115,          // mute, volume down, volume up
            0xb0 => 163, 0xb1 => 165, 0xb2 => 166, 0xb3 => 164, // next, previous, stop, play/pause
            0xa6 => 158, 0xa7 => 159,                       // browser back, browser forward
            0xa8 => 173, 0xa9 => 128, 0xaa => 217, 0xab => 156, 0xac => 172, // refresh, stop, search, favourites, home
            0xb4 => 155, 0xb5 => 226,                       // mail, media select
            0xb7 => 140,                                    // calculator
            _ => -1,
        };
        // The named special scan codes are tried before the ranges. For example, scan 105 falls in
        // 100..110 and gives 105 - 100 + 183 = 188, while scan 30 is in 1..88 and is returned
        // unchanged. Scan 89 can sit after the ranges because neither range contains it.
        return scan switch
        {
            112 => 93, // KEY_KATAKANAHIRAGANA
            113 => 123, // KEY_HANGEUL
            114 => 122, // KEY_HANJA
            115 => 89, // KEY_RO
            118 => 194, // KEY_F24
            121 => 92, // KEY_HENKAN
            123 => 94, // KEY_MUHENKAN
            125 => 124, // KEY_YEN
            126 => 121, // KEY_KPCOMMA
            >= 100 and <= 110 => scan - 100 + 183, // KEY_F13 .. KEY_F23
            >= 1 and <= 88 => scan,                // the main block: Escape .. F12
            89 => 117,                             // KEY_KPEQUAL
            _ => -1,
        };
    }
}
