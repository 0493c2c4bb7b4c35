using System;
using System.Collections.Generic;

namespace NfoViewer.Ansi;

/// <summary>
/// A decoded text-mode screen: column count fixed by the art, rows grow as the
/// stream is decoded and are truncated to the content at the end.
/// </summary>
public sealed class AnsiScreen
{
    /// <summary>
    /// Hard cap so malformed input (e.g. cursor-down storms) cannot exhaust memory.
    /// </summary>
    public const int MaxRows = 50_000;

    private readonly List<Cell[]> _rows = [];

    public int Width { get; }

    public int Height => _rows.Count;

    public AnsiScreen(int width)
    {
        Width = Math.Clamp(width, 1, 4096);
    }

    public Cell[] this[int row] => _rows[row];

    /// <summary>
    /// Ensures rows exist up to and including <paramref name="row"/>.
    /// </summary>
    public bool EnsureRow(int row)
    {
        if (row >= MaxRows)
        {
            return false;
        }

        while (_rows.Count <= row)
        {
            _rows.Add(NewRow());
        }

        return true;
    }

    public void Truncate(int rows)
    {
        _rows.RemoveRange(rows, _rows.Count - rows);
    }

    /// <summary>
    /// Removes rows that are entirely default blank, keeping rows with trailing
    /// spaces that carry a background colour.
    /// </summary>
    public void TrimTrailingBlankRows()
    {
        var end = _rows.Count - 1;
        while (end >= 0 && IsBlank(_rows[end]))
        {
            end--;
        }

        Truncate(end + 1);
    }

    private static bool IsBlank(Cell[] row)
    {
        foreach (var cell in row)
        {
            if (cell.Ch is 0 or ' ')
            {
                if (cell.Bg != VgaPalette.Ansi16[0] || (cell.Flags & CellFlags.Blink) != 0)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    private Cell[] NewRow()
    {
        var row = new Cell[Width];
        Array.Fill(row, Cell.Blank);
        return row;
    }
}
