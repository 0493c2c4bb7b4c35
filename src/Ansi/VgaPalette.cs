using System;

namespace NfoViewer.Ansi;

/// <summary>
/// VGA text-mode colours and the xterm 256-colour palette, as opaque packed ARGB.
/// </summary>
public static class VgaPalette
{
    /// <summary>The 16 text colours in SGR order: the eight of SGR 30–37, then their bright halves.</summary>
    public static readonly uint[] Ansi16 =
    [
        0xFF000000, 0xFFAA0000, 0xFF00AA00, 0xFFAA5500, 0xFF0000AA, 0xFFAA00AA, 0xFF00AAAA, 0xFFAAAAAA,
        0xFF555555, 0xFFFF5555, 0xFF55FF55, 0xFFFFFF55, 0xFF5555FF, 0xFFFF55FF, 0xFF55FFFF, 0xFFFFFFFF,
    ];

    private static readonly int[] CubeLevels = [0, 95, 135, 175, 215, 255];

    /// <summary>
    /// Colour of SGR 38;5 / 48;5: the 16 text colours, the 6×6×6 cube, then 24 greys.
    /// </summary>
    public static uint Indexed(int index)
    {
        if (index < 16)
        {
            return Ansi16[index];
        }

        if (index < 232)
        {
            var cube = index - 16;
            return Rgb(CubeLevels[cube / 36], CubeLevels[cube / 6 % 6], CubeLevels[cube % 6]);
        }

        var grey = 8 + 10 * (index - 232);
        return Rgb(grey, grey, grey);
    }

    /// <summary>Colour of SGR 38;2 / 48;2; each component is clamped to 0–255.</summary>
    public static uint Rgb(int r, int g, int b) =>
        0xFF000000 | (uint)Math.Clamp(r, 0, 255) << 16 | (uint)Math.Clamp(g, 0, 255) << 8 | (uint)Math.Clamp(b, 0, 255);

    /// <summary>
    /// Maps a VGA attribute colour (bit 0 blue, bit 2 red) to its <see cref="Ansi16"/> index
    /// (bit 0 red, bit 2 blue) by swapping those two bits.
    /// </summary>
    public static int FromAttributeNibble(int nibble) =>
        (nibble & 0b1010) | (nibble & 1) << 2 | (nibble & 4) >> 2;
}
