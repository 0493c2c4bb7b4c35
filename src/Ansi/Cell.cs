using System;

namespace NfoViewer.Ansi;

/// <summary>
/// One character cell of an ANSI screen.
/// </summary>
public struct Cell
{
    public uint Fg;
    public uint Bg;
    public ushort Ch;
    public CellFlags Flags;

    /// <summary>
    /// Palette slot (0..15) of the background for iCE colour promotion.
    /// </summary>
    public byte BgIndex;

    public static Cell Blank => new()
    {
        Fg = VgaPalette.Ansi16[7],
        Bg = VgaPalette.Ansi16[0],
        Ch = ' ',
        Flags = CellFlags.BgIsPalette,
        BgIndex = 0,
    };

    /// <summary>
    /// Background to paint with iCE colours on: blinking cells with a normal
    /// background become their bright equivalent.
    /// </summary>
    public readonly uint EffectiveBg(bool iceColors)
    {
        if (iceColors && (Flags & CellFlags.Blink) != 0
            && (Flags & CellFlags.BgIsPalette) != 0 && BgIndex < 8)
        {
            return VgaPalette.Ansi16[BgIndex + 8];
        }

        return Bg;
    }
}

/// <summary>
/// Rendering attributes of a <see cref="Cell"/>.
/// </summary>
[Flags]
public enum CellFlags : byte
{
    None = 0,
    Blink = 1,
    Underline = 2,

    /// <summary>The background came from the 16-colour palette, so <see cref="Cell.BgIndex"/> holds its slot.</summary>
    BgIsPalette = 4,
}
