/*
 * Loads the bundled pixel fonts as glyph typefaces, derives whole-pixel cell sizes from their
 * metrics and maps characters to glyph indices through a per-font cache. Available builds the font
 * list on first access and reuses it afterwards. Default and ForLetterSpacing pick from that list,
 * with ForLetterSpacing falling back to the first entry when a family is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Platform;
using NfoViewer.Ansi;

namespace NfoViewer.Controls;

/// <summary>
/// A bundled monospace font with its cell metrics and a glyph cache.
/// </summary>
public sealed class CharacterFont
{
    private CharacterFont(string displayName, FontFamily family, GlyphTypeface glyphs)
    {
        DisplayName = displayName;
        Family = family;
        Glyphs = glyphs;

        var metrics = glyphs.Metrics;
        var design = metrics.DesignEmHeight;
        // Font size is the em height divided by 100, so metrics scale by one hundredth. An em of
        // 1600 units gives size 16, and a line spacing of 1600 with an advance of 900 gives a cell
        // 16 pixels high and 9 wide.
        FontSize = design / UnitsPerPixel;
        var scale = FontSize / design;

        CellHeight = Math.Max(1, (int)Math.Round(metrics.LineSpacing * scale));
        CellWidth = Math.Max(1, (int)Math.Round(AdvanceUnits(glyphs) * scale));
        // Ascent is taken as an absolute value, so the baseline offset from the cell top is
        // positive whichever sign the metrics use.
        Baseline = Math.Abs(metrics.Ascent) * scale;
    }

    public string DisplayName { get; }
    public FontFamily Family { get; }
    public GlyphTypeface Glyphs { get; }
    public double FontSize { get; }
    public int CellWidth { get; }
    public int CellHeight { get; }
    public double Baseline { get; }

    public ushort GlyphFor(ushort character)
    {
        if (_glyphCache.TryGetValue(character, out var glyph))
        {
            return glyph;
        }

        glyph = Glyphs.CharacterToGlyphMap.GetGlyph(character);
        // Glyph 0 means the font has no mapping, so any character but space shows '?'. The result,
        // fallback included, is cached so each character is looked up only once.
        if (glyph == 0 && character != 0x0020)
        {
            glyph = Glyphs.CharacterToGlyphMap.GetGlyph('?');
        }

        _glyphCache[character] = glyph;
        return glyph;
    }

    private const double UnitsPerPixel = 100;

    private const string FontRoot = "avares://NfoViewer/Assets/Fonts#";

    // font file basename (after '#') is also the canonical family name
    private static readonly (string DisplayName, string File)[] Bundled =
    [
        ("IBM VGA 9×16 (80×25)", "Px437 IBM VGA 9x16"),
        ("IBM VGA 8×16 (narrow)", "Px437 IBM VGA 8x16"),
        ("IBM VGA 9×8 (80×50)", "Px437 IBM VGA 9x8"),
    ];

    private readonly Dictionary<ushort, ushort> _glyphCache = new(256);
    private static IReadOnlyList<CharacterFont>? _available;

    private static double AdvanceUnits(GlyphTypeface glyphs)
    {
        // all bundled fonts are monospaced: use the advance of 'M'
        var glyph = glyphs.CharacterToGlyphMap.GetGlyph('M');
        // Falls back to half the em height when 'M' has no glyph or no positive advance.
        return glyph != 0 && glyphs.TryGetHorizontalGlyphAdvance(glyph, out var advance) && advance > 0
            ? advance
            : glyphs.Metrics.DesignEmHeight * 0.5;
    }

    public static IReadOnlyList<CharacterFont> Available => _available ??= LoadBundled();

    public static CharacterFont Default => Available[0];

    /// <summary>
    /// SAUCE letter-spacing flag selects the 8- or 9-pixel wide font.
    /// </summary>
    public static CharacterFont ForLetterSpacing(SauceLetterSpacing spacing) => spacing switch
    {
        SauceLetterSpacing.EightPixel => Find("Px437 IBM VGA 8x16") ?? Default,
        SauceLetterSpacing.NinePixel => Find("Px437 IBM VGA 9x16") ?? Default,
        _ => Default,
    };

    private static CharacterFont? Find(string family) =>
        Available.FirstOrDefault(f => f.Family.Name == family);

    private static List<CharacterFont> LoadBundled()
    {
        var fonts = new List<CharacterFont>();
        var manager = FontManager.Current;

        foreach (var (displayName, file) in Bundled)
        {
            var family = new FontFamily(FontRoot + file);
            var typeface = new Typeface(family, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);

            // Requiring the loaded family name to equal the file name rejects any other typeface
            // the font manager returns in place of the bundled one.
            if (manager.TryGetGlyphTypeface(typeface, out var glyphs) && glyphs.FamilyName == file)
            {
                fonts.Add(new(displayName, family, glyphs));
            }
        }

        if (fonts.Count == 0)
        {
            // last resort so the app stays usable
            var family = FontFamily.Parse("monospace");
            if (manager.TryGetGlyphTypeface(
                new(family, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), out var glyphs))
            {
                fonts.Add(new("Monospace (fallback)", family, glyphs));
            }
        }

        return fonts;
    }
}
