using System;
using System.Buffers.Binary;
using System.Linq;

namespace NfoViewer.Ansi;

/// <summary>Letter spacing asked for in the SAUCE flags.</summary>
public enum SauceLetterSpacing
{
    None,
    EightPixel,
    NinePixel,
}

/// <summary>Aspect ratio asked for in the SAUCE flags.</summary>
public enum SauceAspectRatio
{
    None,

    /// <summary>Made for a legacy device with oblong pixels, to be stretched.</summary>
    Legacy,
    Square,
}

/// <summary>
/// The SAUCE 00 record in the last 128 bytes of a file, with its optional comment block before it.
/// </summary>
public sealed class SauceRecord
{
    private const int RecordLength = 128;
    private const int CommentLineLength = 64;

    private static readonly string[] DataTypeNames =
        ["None", "Character", "Bitmap", "Vector", "Audio", "BinaryText", "XBin", "Archive", "Executable"];

    private byte _flags;
    private ushort _tInfo1;

    private SauceRecord()
    {
    }

    /// <summary>Where the metadata begins: the comment block if there is one, else the record.</summary>
    public int MetadataOffset { get; private init; }

    public uint FileSize { get; private init; }
    public byte DataType { get; private init; }
    public byte FileType { get; private init; }
    public string Title { get; private init; } = "";
    public string Author { get; private init; } = "";
    public string Group { get; private init; } = "";

    /// <summary>CCYYMMDD.</summary>
    public string Date { get; private init; } = "";

    public string? FontName { get; private init; }

    /// <summary>Width of character art; other data types keep theirs elsewhere.</summary>
    public int? Columns => DataType == 1 && _tInfo1 > 0 ? _tInfo1 : null;

    public string DataTypeName => DataType < DataTypeNames.Length ? DataTypeNames[DataType] : "Unknown";

    public bool IceColors => (_flags & 1) != 0;

    /// <summary>Flag bits 1–2; the invalid value 3 reads as no preference.</summary>
    public SauceLetterSpacing LetterSpacing => ((_flags >> 1) & 3) switch
    {
        1 => SauceLetterSpacing.EightPixel,
        2 => SauceLetterSpacing.NinePixel,
        _ => SauceLetterSpacing.None,
    };

    /// <summary>Flag bits 3–4; the invalid value 3 reads as no preference.</summary>
    public SauceAspectRatio AspectRatio => ((_flags >> 3) & 3) switch
    {
        1 => SauceAspectRatio.Legacy,
        2 => SauceAspectRatio.Square,
        _ => SauceAspectRatio.None,
    };

    /// <summary>Reads the record, or returns null when the file has none.</summary>
    public static SauceRecord? TryParse(byte[] bytes)
    {
        if (bytes.Length < RecordLength)
        {
            return null;
        }

        var start = bytes.Length - RecordLength;
        var record = bytes.AsSpan(start);
        if (!record.StartsWith("SAUCE"u8))
        {
            return null;
        }

        var comments = record[104];
        var commentStart = start - 5 - comments * CommentLineLength;
        var hasComments = comments > 0 && commentStart >= 0 && bytes.AsSpan(commentStart).StartsWith("COMNT"u8);
        var fontName = Text(record.Slice(106, 22));
        var nul = fontName.IndexOf('\0');

        return new()
        {
            MetadataOffset = hasComments ? commentStart : start,
            Title = Field(record.Slice(7, 35)),
            Author = Field(record.Slice(42, 20)),
            Group = Field(record.Slice(62, 20)),
            Date = Field(record.Slice(82, 8)),
            FileSize = BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(90)),
            DataType = record[94],
            FileType = record[95],
            _tInfo1 = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(96)),
            _flags = record[105],
            FontName = nul == 0 ? null : nul > 0 ? fontName[..nul] : fontName,
        };
    }

    /// <summary>A text field without its space or NUL padding.</summary>
    private static string Field(ReadOnlySpan<byte> field) => Text(field).TrimEnd(' ', '\0');

    private static string Text(ReadOnlySpan<byte> field) =>
        new(field.ToArray().Select(b => (char)Cp437.ToUnicode(b)).ToArray());
}
