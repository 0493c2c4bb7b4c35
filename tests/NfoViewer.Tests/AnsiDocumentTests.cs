using System.Linq;
using NfoViewer.Ansi;
using Xunit;
using static NfoViewer.Tests.TestApp;

namespace NfoViewer.Tests;

/// <summary>The decoding rules, through <see cref="AnsiDocument.Parse"/> as the window calls it.</summary>
public class AnsiDocumentTests
{
    private static AnsiDocument Parse(string ansi, ColumnMode mode = ColumnMode.Standard80) =>
        AnsiDocument.Parse(Bytes(ansi), "art.ans", mode);

    private static string Row(AnsiDocument document, int row) =>
        new string(document.Screen[row].Select(c => (char)c.Ch).ToArray()).TrimEnd();

    [Fact]
    public void Sgr_SetsColoursAndAttributes()
    {
        var row = Parse("\e[31mA\e[1mB\e[0;38;5;196mC\e[38;5;244mD\e[48;2;1;2;300mE"
            + "\e[0;7;32mF\e[0;8;33;44mG\e[0;4mH\e[0;96;104mI").Screen[0];

        Assert.Equal(0xFFAA0000, row[0].Fg);
        Assert.Equal(0xFFFF5555, row[1].Fg);
        Assert.Equal(0xFFFF0000, row[2].Fg);
        Assert.Equal(0xFF808080, row[3].Fg);
        Assert.Equal(0xFF0102FF, row[4].Bg);
        Assert.Equal(CellFlags.None, row[4].Flags & CellFlags.BgIsPalette);
        Assert.Equal((0xFF000000, 0xFF00AA00, (byte)2), (row[5].Fg, row[5].Bg, row[5].BgIndex));
        Assert.Equal((0xFF0000AA, 0xFF0000AA), (row[6].Fg, row[6].Bg));
        Assert.Equal(CellFlags.Underline | CellFlags.BgIsPalette, row[7].Flags);
        Assert.Equal((0xFF55FFFF, 0xFF5555FF), (row[8].Fg, row[8].Bg));
    }

    [Fact]
    public void IceColours_BrightenTheBackgroundOfBlinkingCells()
    {
        var document = Parse("\e[5;41mX\e[0;5;101mY");
        var cells = document.Screen[0];

        Assert.True(document.HasBlinkingCells);
        Assert.True(document.IceColors);
        Assert.Equal(0xFFFF5555, cells[0].EffectiveBg(true));
        Assert.Equal(0xFFAA0000, cells[0].EffectiveBg(false));
        Assert.Equal(0xFFFF5555, cells[1].EffectiveBg(true));
        Assert.False(Parse("\e[41mX").HasBlinkingCells);
    }

    [Fact]
    public void CursorMovesAndErases_EditTheScreen()
    {
        var document = Parse("ABCDEFGH\r\n12345678\e[1;3HX\e[2CY\e[3DZ\e[K\e[2;5H\e[1K\e[s\e[5;1H\e[uQ\e[1B\e[2GR");

        Assert.Equal("ABXZ", Row(document, 0));
        Assert.Equal("    Q678", Row(document, 1));
        Assert.Equal(" R", Row(document, 2));
        Assert.Equal(3, document.Rows);
        Assert.Equal("OK", Row(Parse("junk\r\nmore\e[2JOK"), 0));
        var erased = Parse("top\r\ngone\e[1;2H\e[J");
        Assert.Equal(("t", 1), (Row(erased, 0), erased.Rows));
    }

    [Fact]
    public void Text_WrapsAtTheWidthAndSkipsAnsiMusic()
    {
        var document = Parse(new string('x', 45) + "\tT\e[MF T120 O3 CDE\x0Eok\x01\xB0\xDB\xFE", ColumnMode.Narrow40);

        Assert.Equal(40, document.Columns);
        Assert.Equal(new string('x', 40), Row(document, 0));
        Assert.Equal("xxxxx   Tok☺░█■", Row(document, 1));
        var edges = Parse("\0\xFF").Screen[0];
        Assert.Equal((0, 0xA0), (edges[0].Ch, edges[1].Ch));
    }

    [Fact]
    public void BinaryText_ReadsCharacterAttributePairs()
    {
        var pairs = "A\x1E" + "B\x9C" + "C\u0007D\u0007";
        var document = AnsiDocument.Parse(WithSauce(pairs, dataType: 5, fileType: 1, width: 0, flags: 0), "art.xb", ColumnMode.Standard80);
        var cells = document.Screen[0];

        Assert.Equal((2, 2), (document.Columns, document.Rows));
        Assert.Equal(('A', 0xFFFFFF55, 0xFF0000AA), ((char)cells[0].Ch, cells[0].Fg, cells[0].Bg));
        Assert.Equal((0xFFFF5555, CellFlags.Blink | CellFlags.BgIsPalette), (cells[1].Fg, cells[1].Flags));
        Assert.Equal(0xFF5555FF, cells[1].EffectiveBg(true));
        Assert.Equal(80, AnsiDocument.Parse(Bytes(pairs), "art.BIN", ColumnMode.Wide132).Columns);
    }

    [Fact]
    public void Sauce_GivesMetadataAndCutsTheArt()
    {
        var document = AnsiDocument.Parse(
            WithSauce("hi\x1A", dataType: 1, fileType: 1, width: 100, flags: 0b01011, comment: true), "art.ans", ColumnMode.Sauce);
        var sauce = document.Sauce!;

        Assert.Equal(("Skyline", "Vile", "Blocktronics", "19960704"), (sauce.Title, sauce.Author, sauce.Group, sauce.Date));
        Assert.Equal(("Character", "IBM VGA"), (sauce.DataTypeName, sauce.FontName));
        Assert.Equal(3, sauce.MetadataOffset);
        Assert.Equal((100, 1), (document.Columns, document.Rows));
        Assert.Equal("hi", Row(document, 0));
        Assert.True(sauce.IceColors);
        Assert.Equal(SauceLetterSpacing.EightPixel, sauce.LetterSpacing);
        Assert.Equal(SauceAspectRatio.Legacy, sauce.AspectRatio);

        var other = AnsiDocument.Parse(
            WithSauce("hello", dataType: 42, fileType: 0, width: 0, flags: 0b10110, fileSize: 1), "art.ans", ColumnMode.Sauce);
        Assert.Equal(("h", 80, "Unknown"), (Row(other, 0), other.Columns, other.Sauce!.DataTypeName));
        Assert.False(other.IceColors);
        Assert.Equal(SauceLetterSpacing.None, other.Sauce.LetterSpacing);
        Assert.Equal(SauceAspectRatio.Square, other.Sauce.AspectRatio);
        Assert.Null(Parse("SAUCE").Sauce);
    }

    [Fact]
    public void AutoWidth_MeasuresTheLongestLine()
    {
        Assert.Equal(100, Parse("short\r\n" + new string('x', 100), ColumnMode.Auto).Columns);
        Assert.Equal(40, Parse("\t\tab", ColumnMode.Auto).Columns);
        Assert.Equal(80, Parse(new string('x', 100) + "\e[0m", ColumnMode.Auto).Columns);
        Assert.Equal(80, Parse(new string('x', 100), ColumnMode.Sauce).Columns);
    }
}
