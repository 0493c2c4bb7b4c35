/*
 * Decodes an ANSI byte stream into an AnsiScreen with a four-state machine. Ground prints CP437
 * characters and handles control bytes, Escape waits for '[', Csi collects numeric parameters
 * until a final byte is dispatched, and AnsiMusic swallows bytes until an end marker. Cursor
 * position, a pending-wrap flag and the current SGR attributes are fields shared by every handler,
 * and MakeCell builds each written cell from them. Decoding stops once the screen refuses a row at
 * its cap.
 */
using System;

namespace NfoViewer.Ansi;

/// <summary>
/// ECMA-48 / DEC ANSI decoder targeting the BBS dialect:
/// CP437 input, cursor addressing, SGR 16/256/truecolor.
/// </summary>
public sealed class AnsiParser
{
    /// <summary>
    /// Parameters past the sixteenth are neither stored nor counted, though their digits are still
    /// consumed.
    /// </summary>
    private const int MaxParams = 16;

    private readonly AnsiScreen _screen;

    private enum State
    {
        Ground,
        Escape,
        Csi,
        AnsiMusic,
    }

    private State _state;
    private int _paramCount;
    private bool _paramPending;
    private bool _privateSequence;
    private readonly int[] _params = new int[MaxParams];

    private int _row;
    private int _col;
    private int _savedRow;
    private int _savedCol;
    /// <summary>
    /// Set after writing in the last column. The cursor stays there until the next printable
    /// character, which first moves to column 0 of the next row.
    /// </summary>
    private bool _pendingWrap;

    // SGR state
    private int _fgIndex = 7;
    /// <summary>
    /// An index of -1 in _fgIndex or _bgIndex means the matching RGB field holds a truecolour
    /// value. Other values are looked up through VgaPalette.Indexed, with 7 and 0 as the defaults.
    /// </summary>
    private int _bgIndex;
    private uint _fgRgb;
    private uint _bgRgb;
    private bool _bold;
    private bool _blink;
    private bool _underline;
    private bool _reverse;
    private bool _conceal;

    public AnsiParser(AnsiScreen screen)
    {
        _screen = screen;
    }

    public void Parse(ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            switch (_state)
            {
                case State.Ground:
                    // A false result means the screen hit its row cap, so the rest of the data is
                    // skipped.
                    if (!Ground(b)) return;
                    break;

                case State.Escape:
                    Escape(b);
                    break;

                case State.Csi:
                    Csi(b);
                    break;

                case State.AnsiMusic:
                    if (b is 0x0E or 0x1B)
                    {
                        // An escape that ends the music also starts the next sequence.
                        _state = b == 0x1B ? State.Escape : State.Ground;
                    }
                    break;
            }
        }
    }

    private bool Ground(byte b)
    {
        switch (b)
        {
            case 0x1B:
                _state = State.Escape;
                return true;

            // Line feed moves down one row but keeps the column, so a CR LF pair is needed to
            // start the next line at column 0.
            case 0x0A:
                LineFeed();
                return true;

            case 0x0D:
                _col = 0;
                _pendingWrap = false;
                return true;

            case 0x09:
                return Tab();

            case 0x08:
                if (_col > 0) _col--;
                _pendingWrap = false;
                return true;

            default:
                return Put(Cp437.ToUnicode(b));
        }
    }

    private bool Tab()
    {
        // Advances to the next multiple of 8 by writing spaces in the current attributes, but
        // never past the last column. At column 5 it writes 3 spaces; at column 78 of 80 it writes
        // only one.
        var target = Math.Min((_col / 8 + 1) * 8, _screen.Width - 1);
        while (_col < target)
        {
            if (!Put(' '))
            {
                return false;
            }
        }

        return true;
    }

    private bool Put(ushort ch)
    {
        // Deferred wrap: a character written in column 79 of an 80-wide screen sets the flag, and
        // only this next character moves to row+1, column 0.
        if (_pendingWrap)
        {
            _col = 0;
            _row++;
            _pendingWrap = false;
        }

        if (!_screen.EnsureRow(_row))
        {
            return false;
        }
        _screen[_row][_col] = MakeCell(ch);

        if (_col + 1 >= _screen.Width)
        {
            _pendingWrap = true;
        }
        else
        {
            _col++;
        }
        return true;
    }

    private void LineFeed()
    {
        _row++;
        _pendingWrap = false;
        _screen.EnsureRow(_row);
    }

    private Cell MakeCell(ushort ch)
    {
        // A negative index selects the stored RGB. Bold brightens only the first eight palette
        // colours, so bold red (1) is drawn with slot 9 while higher indices stay as given.
        var fg = _fgIndex < 0
            ? _fgRgb
            // "bold" on ANSI-16 colours selects the bright half of the palette
            : _bold && _fgIndex < 8
                ? VgaPalette.Ansi16[_fgIndex + 8]
                : VgaPalette.Indexed(_fgIndex);

        var bg = _bgIndex < 0 ? _bgRgb : VgaPalette.Indexed(_bgIndex);
        var bgIndex = _bgIndex;
        if (_reverse)
        {
            (fg, bg) = (bg, fg);
            // After the swap, the background slot follows the foreground colour, including the
            // bold promotion, so the palette tracking describes what is actually painted.
            bgIndex = _fgIndex < 0 ? -1 : (_bold && _fgIndex < 8 ? _fgIndex + 8 : _fgIndex);
        }

        if (_conceal)
        {
            fg = bg;
        }

        var flags = CellFlags.None;
        if (_blink) flags |= CellFlags.Blink;
        if (_underline) flags |= CellFlags.Underline;
        // Only backgrounds within VgaPalette.Ansi16 are marked as palette colours. Truecolour and
        // higher palette indices store slot 0 without the flag.
        if (bgIndex >= 0 && bgIndex < VgaPalette.Ansi16.Length) flags |= CellFlags.BgIsPalette;

        return new()
        {
            Ch = ch,
            Fg = fg,
            Bg = bg,
            Flags = flags,
            BgIndex = bgIndex >= 0 && bgIndex < VgaPalette.Ansi16.Length ? (byte)bgIndex : (byte)0,
        };
    }

    private void Escape(byte b)
    {
        switch (b)
        {
            case (byte)'[':
                _state = State.Csi;
                _paramCount = 0;
                _paramPending = false;
                _privateSequence = false;
                Array.Clear(_params);
                break;

            // Any other byte after ESC is consumed and decoding returns to Ground, so that byte is
            // never printed.
            default:
                _state = State.Ground;
                break;
        }
    }

    private void Csi(byte b)
    {
        switch (b)
        {
            case >= (byte)'0' and <= (byte)'9':
                if (_paramCount < MaxParams)
                {
                    // Example: digits 2, 0, 8 build 208. Values cap at 65535, so long digit runs
                    // cannot overflow.
                    _params[_paramCount] = Math.Min(_params[_paramCount] * 10 + (b - (byte)'0'), 0xFFFF);
                    _paramPending = true;
                }
                return;

            // Colon and semicolon both separate parameters. An empty leading parameter, as in ;5H,
            // stays 0 and later reads as its default.
            case (byte)':' or (byte)';':
                if (_paramCount < MaxParams) _paramCount++;
                _paramPending = false;
                return;

            // The private marker is checked only by the M case, where it keeps the sequence from
            // entering ANSI music; other commands run as normal.
            case (byte)'<' or (byte)'=' or (byte)'>' or (byte)'?':
                _privateSequence = true;
                return;

            case >= 0x20 and <= 0x2F:
                return; // intermediate bytes: ignore

            default:
                // The last parameter is counted only if digits were read for it, so CSI m has zero
                // parameters while CSI 1m has one.
                if (_paramPending && _paramCount < MaxParams) _paramCount++;
                Dispatch(b);
                // Dispatch may have switched to AnsiMusic, which must survive; every other outcome
                // returns to Ground.
                _state = _state == State.AnsiMusic ? State.AnsiMusic : State.Ground;
                return;
        }
    }

    /// <summary>
    /// Missing and zero parameters both give the fallback, so CSI 0A moves up one row just like CSI
    /// A.
    /// </summary>
    private int Param(int index, int fallback = 1)
    {
        if (index >= _paramCount)
        {
            return fallback;
        }
        var value = _params[index];
        return value == 0 ? fallback : value;
    }

    private void Dispatch(byte final)
    {
        switch (final)
        {
            case (byte)'A': // CUU
                MoveTo(_row - Param(0), _col);
                break;
            case (byte)'B': // CUD
                MoveTo(_row + Param(0), _col);
                break;
            case (byte)'C': // CUF
                MoveTo(_row, _col + Param(0));
                break;
            case (byte)'D': // CUB
                MoveTo(_row, _col - Param(0));
                break;
            case (byte)'E': // CNL
                MoveTo(_row + Param(0), 0);
                break;
            case (byte)'F': // CPL
                MoveTo(_row - Param(0), 0);
                break;
            case (byte)'G': // CHA
                MoveTo(_row, Param(0) - 1);
                break;
            case (byte)'d': // VPA
                MoveTo(Param(0) - 1, _col);
                break;
            case (byte)'H' or (byte)'f': // CUP / HVP
                // Positions are 1-based, so subtracting 1 and then clamping in MoveTo turns CSI H
                // with no parameters into the top-left cell.
                MoveTo(Param(0) - 1, Param(1) - 1);
                break;
            case (byte)'J': // ED
                EraseInDisplay(Param(0, 0));
                break;
            case (byte)'K': // EL
                EraseInLine(Param(0, 0));
                break;
            case (byte)'@': // ICH
                InsertBlanks(Param(0));
                break;
            case (byte)'X': // ECH
                EraseChars(Param(0));
                break;
            case (byte)'M': // CSI M with no params = ANSI music
                if (_paramCount == 0 && !_privateSequence)
                {
                    _state = State.AnsiMusic;
                }
                break;
            case (byte)'s': // SCP: save cursor position
                _savedRow = _row; _savedCol = _col;
                break;
            case (byte)'u': // RCP: restore cursor position
                MoveTo(_savedRow, _savedCol);
                break;
            case (byte)'m': // SGR
                SelectGraphicRendition();
                break;
        }
    }

    private void MoveTo(int row, int col)
    {
        // Rows clamp to the screen's row cap, not its height, so moving down grows the screen and
        // EnsureRow succeeds here. Columns clamp to the fixed width.
        _row = Math.Clamp(row, 0, AnsiScreen.MaxRows - 1);
        _col = Math.Clamp(col, 0, _screen.Width - 1);
        _pendingWrap = false;
        _screen.EnsureRow(_row);
    }

    private void EraseInDisplay(int mode)
    {
        switch (mode)
        {
            case 0: // cursor to end
                EraseInLine(0);
                // rows below the cursor are dropped entirely
                if (_row + 1 < _screen.Height)
                {
                    _screen.Truncate(_row + 1);
                }
                break;

            case 1: // start to cursor
                for (var row = 0; row < _row && row < _screen.Height; row++)
                {
                    Array.Fill(_screen[row], MakeCell(' '));
                }
                EraseInLine(1);
                break;

            default: // whole display
                // Mode 2 and any higher mode clear by dropping every row and homing the cursor,
                // leaving one fresh default row.
                _screen.Truncate(0);
                _row = 0;
                _col = 0;
                _pendingWrap = false;
                _screen.EnsureRow(0);
                break;
        }
    }

    private void EraseInLine(int mode)
    {
        if (_row >= _screen.Height)
        {
            return;
        }

        var row = _screen[_row];
        // Mode 1 includes the cursor column. Any mode other than 1 or 2 erases from the cursor to
        // the end of the line.
        var (from, to) = mode switch
        {
            1 => (0, _col + 1),
            2 => (0, _screen.Width),
            _ => (_col, _screen.Width),
        };

        for (var col = from; col < to && col < _screen.Width; col++)
        {
            row[col] = MakeCell(' ');
        }
    }

    private void EraseChars(int count)
    {
        if (_row >= _screen.Height)
        {
            return;
        }

        var row = _screen[_row];
        // Example: ECH 5 at column 77 of 80 blanks only columns 77 to 79, and the cursor does not
        // move.
        for (var col = _col; col < Math.Min(_col + count, _screen.Width); col++)
        {
            row[col] = MakeCell(' ');
        }
    }

    private void InsertBlanks(int count)
    {
        if (_row >= _screen.Height)
        {
            return;
        }

        var row = _screen[_row];
        // Example on an 80-wide row at column 10 with count 5: cells 10 to 74 shift to 15 to 79,
        // the last five are discarded, and cells 10 to 14 become blanks.
        count = Math.Min(count, _screen.Width - _col);
        Array.Copy(row, _col, row, _col + count, _screen.Width - _col - count);
        for (var col = _col; col < _col + count; col++)
        {
            row[col] = MakeCell(' ');
        }
    }

    private void SelectGraphicRendition()
    {
        if (_paramCount == 0)
        {
            ResetAttributes();
            return;
        }

        for (var i = 0; i < _paramCount; i++)
        {
            switch (_params[i])
            {
                case 0: ResetAttributes(); break;
                case 1: _bold = true; break;
                case 2: _bold = false; break;
                case 3: break; // italic: ignored
                case 4: _underline = true; break;
                case 5 or 6: _blink = true; break;
                case 7: _reverse = true; break;
                case 8: _conceal = true; break;
                case 21 or 22: _bold = false; break;
                case 24: _underline = false; break;
                case 25: _blink = false; break;
                case 27: _reverse = false; break;
                case 28: _conceal = false; break;
                case >= 30 and <= 37: _fgIndex = _params[i] - 30; break;
                // ExtendedColour returns the index of the last parameter it consumed, and the
                // loop's increment then moves past it.
                case 38: i = ExtendedColour(i, isForeground: true); break;
                case 39: _fgIndex = 7; break;
                case >= 40 and <= 47: _bgIndex = _params[i] - 40; break;
                case 48: i = ExtendedColour(i, isForeground: false); break;
                case 49: _bgIndex = 0; break;
                case >= 90 and <= 97: _fgIndex = _params[i] - 90 + 8; break;
                case >= 100 and <= 107: _bgIndex = _params[i] - 100 + 8; break;
            }
        }
    }

    private int ExtendedColour(int i, bool isForeground)
    {
        if (i + 1 >= _paramCount)
        {
            return i;
        }

        // Example: 38;2;255;128;0 sets a truecolour foreground and returns index 4, while 48;5;208
        // selects palette entry 208 for the background and returns 2. An incomplete or unknown
        // form consumes only the mode parameter.
        switch (_params[i + 1])
        {
            case 2: // truecolor
                if (i + 4 < _paramCount)
                {
                    var rgb = VgaPalette.Rgb(_params[i + 2], _params[i + 3], _params[i + 4]);
                    if (isForeground) { _fgIndex = -1; _fgRgb = rgb; }
                    else { _bgIndex = -1; _bgRgb = rgb; }
                    return i + 4;
                }
                break;

            case 5: // 256-colour palette
                if (i + 2 < _paramCount)
                {
                    var index = _params[i + 2] & 0xFF;
                    // Clearing bold stops an earlier bold from promoting 256-colour indices 0 to 7
                    // to bright slots.
                    if (isForeground) { _fgIndex = index; _bold = false; }
                    else { _bgIndex = index; }
                    return i + 2;
                }
                break;
        }

        return i + 1;
    }

    private void ResetAttributes()
    {
        // RGB values are left as they are; they are read only while an index is -1, which this
        // reset rules out.
        _fgIndex = 7;
        _bgIndex = 0;
        _bold = _blink = _underline = _reverse = _conceal = false;
    }
}
