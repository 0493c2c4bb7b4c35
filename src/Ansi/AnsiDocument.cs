/*
 * Turns the bytes of an ANSI or binary-text art file into a decoded AnsiScreen, along with its
 * SAUCE record and file details. Load reads the file and hands the bytes to Parse. Parse cuts the
 * data to its content length, chooses the column count through ResolveColumns and decodes either
 * as binary-text cell pairs or through AnsiParser. It then trims trailing blank rows, gives an
 * empty result one row, and records the iCE-colour default and whether any cell blinks.
 */
using System;
using System.IO;
using System.Linq;

namespace NfoViewer.Ansi;

/// <summary>
/// A decoded ANSI screen plus the metadata needed to render and save it.
/// </summary>
public sealed class AnsiDocument
{
    private static readonly string[] BinaryTextExtensions = [".bin"];

    public required AnsiScreen Screen { get; init; }
    public SauceRecord? Sauce { get; init; }
    public required string FilePath { get; init; }
    public required string FileName { get; init; }
    /// <summary>
    /// Size of the whole byte array, including any SAUCE block and trailing ^Z marks that Parse
    /// leaves out of the decoded content.
    /// </summary>
    public long FileSizeBytes { get; init; }

    /// <summary>
    /// iCE colours: high background-palette bit means bright background
    /// (on by default; off for SAUCE files without the flag).
    /// </summary>
    public bool IceColors { get; set; }

    public bool HasBlinkingCells { get; private init; }

    public int Columns => Screen.Width;

    public int Rows => Screen.Height;

    public static AnsiDocument Load(string path, ColumnMode columnMode)
    {
        return Parse(File.ReadAllBytes(path), path, columnMode);
    }

    public static AnsiDocument Parse(byte[] bytes, string path, ColumnMode columnMode)
    {
        var sauce = SauceRecord.TryParse(bytes);

        // clamp to what the file says it is; trailing DOS ^Z marks often remain
        var length = sauce?.MetadataOffset ?? bytes.Length;
        // Example: 100 bytes with metadata at offset 80 and a recorded FileSize of 75 decode only
        // the first 75 bytes. A FileSize of 0, or one not below the metadata offset, is ignored.
        if (sauce is not null && sauce.FileSize > 0 && sauce.FileSize < length)
        {
            length = (int)sauce.FileSize;
        }
        while (length > 0 && bytes[length - 1] == 0x1A)
        {
            length--;
        }

        var span = bytes.AsSpan(0, length);
        var isBinaryText = (sauce is not null && sauce.DataType == 5)
            || BinaryTextExtensions.Contains(
                Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

        var columns = ResolveColumns(columnMode, sauce, span, isBinaryText);
        var screen = new AnsiScreen(columns);
        if (isBinaryText)
        {
            ParseBinaryText(span, screen);
        }
        else
        {
            new AnsiParser(screen).Parse(span);
        }

        // Trimming runs before the empty check, so a file that decodes only to default blanks
        // still ends up with exactly one row rather than none.
        screen.TrimTrailingBlankRows();
        if (screen.Height == 0)
        {
            screen.EnsureRow(0);
        }

        return new()
        {
            Screen = screen,
            Sauce = sauce,
            FilePath = path,
            FileName = Path.GetFileName(path),
            FileSizeBytes = bytes.Length,
            IceColors = sauce?.IceColors ?? true,
            HasBlinkingCells = ContainsBlink(screen),
        };
    }

    private static int ResolveColumns(ColumnMode mode, SauceRecord? sauce, ReadOnlySpan<byte> content, bool isBinaryText)
    {
        if (isBinaryText)
        {
            // Binary text ignores the requested mode. The SAUCE column value wins, then FileType
            // doubled when positive, else 80; for example, FileType 80 with no column value gives
            // 160.
            return sauce?.Columns
                ?? (sauce is { FileType: > 0 } ? sauce.FileType * 2 : 80);
        }

        // Fixed modes ignore SAUCE. Sauce and Auto prefer its column value, Auto then falls back
        // to measuring plain text, and unknown modes give 80.
        return mode switch
        {
            ColumnMode.Standard80 => 80,
            ColumnMode.Wide132 => 132,
            ColumnMode.Narrow40 => 40,
            ColumnMode.Sauce => sauce?.Columns ?? 80,
            ColumnMode.Auto => sauce?.Columns ?? DetectWidth(content),
            _ => 80,
        };
    }

    private static int DetectWidth(ReadOnlySpan<byte> content)
    {
        var longest = 0;
        var line = 0;

        // Measures the longest line by bytes. Carriage returns count for nothing, line feeds close
        // a line, tabs jump to the next multiple of 8 and every other byte adds one column.
        foreach (var raw in content)
        {
            switch (raw)
            {
                case 0x0D:
                    continue;

                case 0x0A:
                    longest = Math.Max(longest, line);
                    line = 0;
                    continue;

                case 0x09: // treat tab as 8-col
                    line = (line / 8 + 1) * 8;
                    continue;

                case 0x1B: // escape sequences: width cannot be measured
                    return 80;

                default:
                    line++;
                    continue;
            }
        }

        longest = Math.Max(longest, line);

        // Example: abc, tab, X, line feed counts 3, then 8 after the tab and 9 after X, so longest
        // is 9 and is raised to 40. Content with no counted bytes gives 80, and widths past 512
        // are capped.
        return longest > 0 ? Math.Clamp(longest, 40, 512) : 80;
    }

    private static void ParseBinaryText(ReadOnlySpan<byte> content, AnsiScreen screen)
    {
        var row = 0;
        var col = 0;

        // Each cell takes two bytes, character then attribute. A trailing odd byte is never read,
        // and decoding stops once the screen refuses another row.
        for (var i = 0; i + 1 < content.Length; i += 2)
        {
            if (!screen.EnsureRow(row))
            {
                return;
            }

            // The low nibble is the foreground including its bright bit and bits 4 to 6 are the
            // background. Bit 7 becomes Blink, which EffectiveBg can later turn into a bright
            // background when iCE colours are on.
            var attribute = content[i + 1];
            var fgIndex = VgaPalette.FromAttributeNibble(attribute & 0x0F);
            var bgIndex = VgaPalette.FromAttributeNibble((attribute >> 4) & 0x07);

            screen[row][col] = new()
            {
                Ch = Cp437.ToUnicode(content[i]),
                Fg = VgaPalette.Ansi16[fgIndex],
                Bg = VgaPalette.Ansi16[bgIndex],
                Flags = CellFlags.BgIsPalette | ((attribute & 0x80) != 0 ? CellFlags.Blink : 0),
                BgIndex = (byte)bgIndex,
            };

            if (++col >= screen.Width)
            {
                col = 0;
                row++;
            }
        }
    }

    private static bool ContainsBlink(AnsiScreen screen)
    {
        for (var row = 0; row < screen.Height; row++)
        {
            var cells = screen[row];
            for (var col = 0; col < cells.Length; col++)
            {
                if ((cells[col].Flags & CellFlags.Blink) != 0)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
