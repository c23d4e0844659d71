using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Media;

namespace CyvaNor.Terminal;

/// <summary>
/// Terminal screen buffer that emulates a character grid.
/// Maintains lines of characters and processes ANSI escape sequences.
/// </summary>
public class TerminalBuffer
{
    private readonly List<TerminalLine> _lines;
    private readonly object _lock = new();
    private int _cursorRow = 0;
    private int _cursorCol = 0;
    private bool _cursorVisible = true;
    private int _scrollTop = 0;
    private int _scrollBottom;
    private CharAttributes _currentAttrs;
    private int _scrollbackStart = 0;
    private bool _useAltBuffer = false;
    private List<TerminalLine> _altLines;
    private int _savedMainCursorRow;
    private int _savedMainCursorCol;
    private bool _bracketedPasteMode = false;
    private int _savedCursorRow;
    private int _savedCursorCol;
    private CharAttributes _savedAttrs;
    /// <summary>
    /// The end of the last output when it stopped inside an escape sequence.
    /// </summary>
    private string _incompleteSequence = "";

    /// <summary>
    /// Number of columns in the terminal.
    /// </summary>
    public int Columns { get; private set; }

    /// <summary>
    /// Number of rows in the terminal.
    /// </summary>
    public int Rows { get; private set; }

    /// <summary>
    /// Current cursor row position.
    /// </summary>
    public int CursorRow => _cursorRow;

    /// <summary>
    /// Current cursor column position.
    /// </summary>
    public int CursorCol => _cursorCol;

    /// <summary>
    /// Whether the cursor is visible.
    /// </summary>
    public bool CursorVisible => _cursorVisible;

    /// <summary>
    /// Number of scrollback lines.
    /// </summary>
    public int ScrollbackLineCount => _scrollbackStart;

    /// <summary>
    /// Total lines including scrollback.
    /// </summary>
    public int TotalLineCount => _lines.Count;

    /// <summary>
    /// Absolute cursor row position including scrollback.
    /// </summary>
    public int AbsoluteCursorRow => _useAltBuffer ? _cursorRow : _scrollbackStart + _cursorRow;

    /// <summary>
    /// Whether the terminal is currently using the alternate screen buffer.
    /// </summary>
    public bool IsAltBuffer => _useAltBuffer;

    /// <summary>
    /// Whether the terminal is in bracketed paste mode.
    /// </summary>
    public bool IsBracketedPasteMode => _bracketedPasteMode;

    /// <summary>
    /// Gets the line index for a viewport row, accounting for scrollback.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private int GetLineIndex(int viewportRow)
    {
        // The main buffer's viewport starts at _scrollbackStart. The alternate buffer has no
        // scrollback, so its rows map directly. The result is clamped to the last existing line,
        // or to 0 for an empty list.
        List<TerminalLine> lines = _useAltBuffer && _altLines != null ? _altLines : _lines;
        int index = _useAltBuffer ? viewportRow : _scrollbackStart + viewportRow;
        return Math.Max(0, Math.Min(index, lines.Count > 0 ? lines.Count - 1 : 0));
    }

    /// <summary>
    /// Gets the active line collection (main or alt buffer).
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private List<TerminalLine> GetActiveLines()
    {
        return _useAltBuffer && _altLines != null ? _altLines : _lines;
    }

    /// <summary>
    /// Gets a line safely, ensuring it exists first.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private TerminalLine GetLineSafe(int viewportRow)
    {
        EnsureLineExists(viewportRow);
        return GetActiveLines()[GetLineIndex(viewportRow)];
    }

    /// <summary>
    /// Event raised when the buffer changes.
    /// </summary>
    public event Action BufferChanged;

    /// <summary>
    /// Event raised when the alternate buffer state changes.
    /// </summary>
    public event Action<bool> AltBufferChanged;

    /// <summary>
    /// Maximum scrollback lines.
    /// </summary>
    public int MaxScrollback { get; set; } = 10000;

    public TerminalBuffer(int columns = 120, int rows = 30)
    {
        Columns = columns;
        Rows = rows;
        _lines = new List<TerminalLine>();
        _currentAttrs = new CharAttributes();
        _scrollTop = 0;
        _scrollBottom = rows - 1;
        _scrollbackStart = 0;
        Clear();
    }

    /// <summary>
    /// Resizes the terminal buffer.
    /// </summary>
    public void Resize(int columns, int rows)
    {
        lock (_lock)
        {
            // Sizes are clamped to 20-500 columns and 5-200 rows, so Resize(10, 300) gives 20 by
            // 200. An unchanged size returns early and keeps the current scroll region.
            columns = Math.Max(20, Math.Min(columns, 500));
            rows = Math.Max(5, Math.Min(rows, 200));

            if (columns == Columns && rows == Rows)
                return;

            bool columnsChanged = columns != Columns;
            Columns = columns;
            Rows = rows;
            _scrollTop = 0;
            _scrollBottom = rows - 1;

            // Efficient in-place line resizing - avoid full rebuild for large buffers
            if (columnsChanged && _lines.Count > 0)
            {
                // Only viewport lines plus up to 10 below are re-widened. Scrollback lines keep
                // their old width, and the TerminalLine indexer returns the default for columns
                // past a line's end.
                int start = Math.Max(0, _scrollbackStart);
                int end = Math.Min(_lines.Count, _scrollbackStart + rows + 10);
                for (int i = start; i < end; i++)
                {
                    _lines[i].Resize(columns);
                }
            }
            // The alternate screen has no scrollback, so all of its lines are re-widened.
            if (columnsChanged && _altLines != null)
            {
                foreach (var line in _altLines)
                {
                    line.Resize(columns);
                }
            }

            // Growing the row count appends blank lines so that every viewport row has a backing
            // line.
            int requiredLines = _scrollbackStart + rows;
            while (_lines.Count < requiredLines)
            {
                _lines.Add(new TerminalLine(columns));
            }

            _cursorRow = Math.Max(0, Math.Min(_cursorRow, rows - 1));
            _cursorCol = Math.Max(0, Math.Min(_cursorCol, columns - 1));
        }
    }

    /// <summary>
    /// Clears the entire screen and scrollback buffer.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            // Clear scrollback history too
            _lines.Clear();
            // The scrollback count is reset together with the list so that _scrollbackStart never
            // points past the lines.
            _scrollbackStart = 0;
            
            // Recreate viewport lines
            for (int i = 0; i < Rows; i++)
            {
                _lines.Add(new TerminalLine(Columns));
            }
            // Only the position is reset. Current attributes, scroll region and the alternate
            // buffer are not touched.
            _cursorRow = 0;
            _cursorCol = 0;
        }
        BufferChanged?.Invoke();
    }

    /// <summary>
    /// Gets a read-only snapshot of the visible lines.
    /// </summary>
    public IReadOnlyList<TerminalLine> Lines
    {
        get
        {
            // The live list is returned, not a copy, so its contents change as further output is
            // processed.
            if (_useAltBuffer && _altLines != null)
                return _altLines;
            return _lines;
        }
    }

    /// <summary>
    /// Static ObjectPool instance (shared across all ProcessOutput calls).
    /// </summary>
    private static readonly ObjectPool<StringBuilder> StringBuilderPool =
        new ObjectPool<StringBuilder>(
            () => new StringBuilder(256),
            sb => { sb.Clear(); return true; },
            32
        );

    /// <summary>
    /// Processes terminal output text and updates the buffer.
    /// </summary>
    /// <param name="text">Text to process, may include ANSI escape sequences.</param>
    public void ProcessOutput(string text)
    {
        lock (_lock)
        {
            // A sequence that the previous output ended in the middle of is joined to this one.
            text = _incompleteSequence + text;
            _incompleteSequence = "";
            int i = 0;

            while (i < text.Length)
            {
                if (text[i] == '\x1b')
                {
                    int nextPos = ProcessEscapeSequence(text, i);
                    // An incomplete sequence is kept for the next call. When a sequence is not
                    // recognised, the position does not advance and the ESC falls through to the
                    // switch, where it is dropped as a control character. The characters after it
                    // print as text.
                    if (nextPos < 0)
                    {
                        _incompleteSequence = text.Substring(i);
                        break;
                    }
                    if (nextPos > i)
                    {
                        i = nextPos;
                        continue;
                    }
                }

                char c = text[i];

                switch (c)
                {
                    case '\r':
                        _cursorCol = 0;
                        break;
                    case '\n':
                        LineFeed();
                        break;
                    case '\b':
                        if (_cursorCol > 0)
                            _cursorCol--;
                        break;
                    case '\t':
                        // Advances to the next multiple of 8, so column 5 goes to 8 and column 8
                        // to 16, capped at the last column.
                        _cursorCol = ((_cursorCol / 8) + 1) * 8;
                        if (_cursorCol >= Columns)
                            _cursorCol = Columns - 1;
                        break;
                    case '\x07': // Bell - ignore
                        break;
                    default:
                        // Other control characters below space are dropped.
                        if (c >= ' ')
                        {
                            PutChar(c);
                        }
                        break;
                }

                i++;
            }
        }
        // Raised after the lock is released, so handlers run without holding it.
        BufferChanged?.Invoke();
    }

    /// <summary>
    /// Puts a character at the current cursor position.
    /// </summary>
    private void PutChar(char c)
    {
        // Ensure cursor is valid before writing
        _cursorRow = Math.Max(0, Math.Min(_cursorRow, Rows - 1));
        _cursorCol = Math.Max(0, _cursorCol);
        
        EnsureLineExists(_cursorRow);

        // Wrapping is deferred. Writing the last column leaves the cursor at Columns, and only the
        // next printable character moves it to column 0 of the next row. With 80 columns, a
        // character at column 79 leaves the cursor at 80.
        if (_cursorCol >= Columns)
        {
            _cursorCol = 0;
            LineFeed();
        }

        GetLineSafe(_cursorRow).SetChar(_cursorCol, c, _currentAttrs);
        _cursorCol++;
    }

    /// <summary>
    /// Handles line feed (move cursor down, potentially scroll).
    /// Always increments the row to preserve TUI app output during bursts.
    /// </summary>
    private void LineFeed()
    {
        // Always advance row first
        _cursorRow++;

        // A cursor below the region stops at the last row and scrolls nothing. From the region's
        // bottom row it is clamped there and the region scrolls.
        if (_cursorRow - 1 > _scrollBottom)
        {
            _cursorRow = Math.Min(_cursorRow, Rows - 1);
        }
        else if (_cursorRow > _scrollBottom)
        {
            _cursorRow = _scrollBottom;
            ScrollUp();
        }

        EnsureLineExists(_cursorRow);
    }

    /// <summary>
    /// Moves the cursor up one row, scrolling the region down when at its top.
    /// </summary>
    private void ReverseIndex()
    {
        // Inside the region the cursor moves up, and at the region top the region scrolls down.
        // Above the region top nothing moves.
        if (_cursorRow > _scrollTop)
        {
            _cursorRow--;
        }
        else if (_cursorRow == _scrollTop)
        {
            // Scroll down within scroll region (insert line at top, shift down)
            List<TerminalLine> lines = GetActiveLines();
            ScrollRegionDown(lines, _scrollTop, _scrollBottom);
        }
        EnsureLineExists(_cursorRow);
    }

    private void SaveCursor()
    {
        _savedCursorRow = _cursorRow;
        _savedCursorCol = _cursorCol;
        // Attributes are cloned so later SGR changes do not alter the saved copy.
        _savedAttrs = _currentAttrs.Clone();
    }

    private void RestoreCursor()
    {
        // The saved position is clamped to the current size, which may have shrunk since the save.
        // Without a prior save this goes to row 0, column 0 and keeps the current attributes.
        _cursorRow = Math.Max(0, Math.Min(_savedCursorRow, Rows - 1));
        _cursorCol = Math.Max(0, Math.Min(_savedCursorCol, Columns - 1));
        if (_savedAttrs != null)
            _currentAttrs = _savedAttrs.Clone();
        EnsureLineExists(_cursorRow);
    }

    /// <summary>
    /// Scrolls the buffer up by one line (scrolls down the content).
    /// </summary>
    private void ScrollUp()
    {
        List<TerminalLine> lines = GetActiveLines();

        // For alt buffer, scroll within the screen (no scrollback)
        if (_useAltBuffer)
        {
            ScrollRegionUp(lines, _scrollTop, _scrollBottom);
            return;
        }

        // Save the top line of scroll region to scrollback if scrolling full screen (no custom region)
        if (_scrollTop == 0 && _scrollBottom == Rows - 1)
        {
            // Full screen scroll - move top line to scrollback, add new empty line at bottom
            _scrollbackStart++;
            _lines.Add(new TerminalLine(Columns));
            
            // Trim excess scrollback if needed - must remove from beginning and adjust _scrollbackStart
            // because _scrollbackStart is an index into _lines (scrollbackCount = _scrollbackStart entries)
            if (_scrollbackStart > MaxScrollback)
            {
                int excess = _scrollbackStart - MaxScrollback;
                _lines.RemoveRange(0, excess);
                _scrollbackStart -= excess;
            }
        }
        else
        {
            // Scroll region scroll - do NOT add to scrollback, just shift lines within the region
            ScrollRegionUp(lines, _scrollTop, _scrollBottom);
        }
    }

    /// <summary>
    /// Scrolls lines within a scroll region up by one.
    /// </summary>
    private void ScrollRegionUp(List<TerminalLine> lines, int top, int bottom)
    {
        // Region rows are viewport-relative. Converting them to list indices adds the scrollback
        // offset only in the main buffer.
        int start = _useAltBuffer ? top : _scrollbackStart + top;
        int end = _useAltBuffer ? bottom : _scrollbackStart + bottom;

        // Ensure lines list is large enough
        while (lines.Count <= end)
        {
            lines.Add(new TerminalLine(Columns));
        }

        // Shift lines up within scroll region
        for (int i = start; i < end; i++)
        {
            // Line objects are shifted by reference. The top line of the region is dropped and a
            // new blank line fills the bottom.
            lines[i] = lines[i + 1];
        }
        lines[end] = new TerminalLine(Columns);
    }

    /// <summary>
    /// Scrolls lines within a scroll region down by one.
    /// </summary>
    private void ScrollRegionDown(List<TerminalLine> lines, int top, int bottom)
    {
        int start = _useAltBuffer ? top : _scrollbackStart + top;
        int end = _useAltBuffer ? bottom : _scrollbackStart + bottom;

        while (lines.Count <= end)
        {
            lines.Add(new TerminalLine(Columns));
        }

        // This mirrors ScrollRegionUp: the bottom line of the region is dropped and a blank line
        // is inserted at the top.
        for (int i = end; i > start; i--)
        {
            lines[i] = lines[i - 1];
        }
        lines[start] = new TerminalLine(Columns);
    }

    /// <summary>
    /// Ensures a line exists at the specified viewport row.
    /// </summary>
    private void EnsureLineExists(int row)
    {
        List<TerminalLine> lines = GetActiveLines();
        
        // The index is not clamped as GetLineIndex's is, so a row past the last line gets one.
        int index = _useAltBuffer ? row : _scrollbackStart + row;
        while (lines.Count <= index)
        {
            lines.Add(new TerminalLine(Columns));
        }
    }

    /// <summary>
    /// Processes an escape sequence starting at position.
    /// </summary>
    private int ProcessEscapeSequence(string text, int start)
    {
        // -1 means the text ends inside the sequence.
        if (start + 1 >= text.Length)
            return -1;

        char second = text[start + 1];

        if (second == '[')
        {
            return ProcessCsiSequence(text, start + 2);
        }
        else if (second == ']')
        {
            return ProcessOscSequence(text, start + 2);
        }
        else if (second == '(')
        {
            // Charset designation - skip
            return start + 3;
        }
        else if (second == ')')
        {
            return start + 3;
        }
        else if (second == '=')
        {
            // Keypad application mode
            return start + 2;
        }
        else if (second == '>')
        {
            // Keypad numeric mode
            return start + 2;
        }
        else if (second == 'M')
        {
            // Reverse index
            ReverseIndex();
            return start + 2;
        }
        else if (second == '7')
        {
            // Save cursor
            SaveCursor();
            return start + 2;
        }
        else if (second == '8')
        {
            // Restore cursor
            RestoreCursor();
            return start + 2;
        }
        else if (second == 'D')
        {
            // Index (move down)
            LineFeed();
            return start + 2;
        }
        else if (second == 'E')
        {
            // Next line
            _cursorCol = 0;
            LineFeed();
            return start + 2;
        }

        return start;
    }

    /// <summary>
    /// Processes a CSI (Control Sequence Introducer) sequence.
    /// </summary>
    private int ProcessCsiSequence(string text, int start)
    {
        int i = start;
        bool isPrivate = false;

        // Check for DEC private mode
        if (i < text.Length && text[i] == '?')
        {
            isPrivate = true;
            i++;
        }

        // Collect numeric parameters
        StringBuilder paramBuf = new StringBuilder();
        // Only digits and ';' are gathered as parameters.
        while (i < text.Length && (char.IsDigit(text[i]) || text[i] == ';'))
        {
            paramBuf.Append(text[i]);
            i++;
        }

        // Intermediate bytes (space to '/'), as in the cursor-style request ESC [ 2 SP q, are
        // passed over; a sequence that has them is consumed up to its final byte and not acted on.
        int intermediateStart = i;
        while (i < text.Length && text[i] >= ' ' && text[i] <= '/')
            i++;

        // An unfinished sequence returns -1, and the caller keeps it for the next output.
        if (i >= text.Length)
            return -1;

        char cmd = text[i];
        if (i > intermediateStart)
            return i + 1;
        int[] parameters = ParseParameters(paramBuf.ToString());

        if (isPrivate)
        {
            ProcessPrivateCsi(cmd, parameters);
        }
        else
        {
            ProcessStandardCsi(cmd, parameters);
        }

        return i + 1;
    }

    /// <summary>
    /// Processes standard CSI commands.
    /// </summary>
    private void ProcessStandardCsi(char cmd, int[] parameters)
    {
        // A missing parameter reads as 0, and most commands below treat 0 as 1 through Math.Max(1,
        // p0).
        int p0 = parameters.Length > 0 ? parameters[0] : 0;
        int p1 = parameters.Length > 1 ? parameters[1] : 0;
        List<TerminalLine> lines = null;
        switch (cmd)
        {
            case 'A': // Cursor up
                _cursorRow = Math.Max(0, _cursorRow - Math.Max(1, p0));
                break;
            case 'B': // Cursor down
                _cursorRow = Math.Min(Rows - 1, _cursorRow + Math.Max(1, p0));
                break;
            case 'C': // Cursor forward
                _cursorCol = Math.Min(Columns - 1, _cursorCol + Math.Max(1, p0));
                break;
            case 'D': // Cursor backward
                _cursorCol = Math.Max(0, _cursorCol - Math.Max(1, p0));
                break;
            case 'E': // Cursor next line
                _cursorRow = Math.Min(Rows - 1, _cursorRow + Math.Max(1, p0));
                _cursorCol = 0;
                break;
            case 'F': // Cursor previous line
                _cursorRow = Math.Max(0, _cursorRow - Math.Max(1, p0));
                _cursorCol = 0;
                break;
            case 'G': // Cursor horizontal absolute
                _cursorCol = Math.Max(0, Math.Min(Columns - 1, p0 - 1));
                break;
            case 'H': // Cursor position
            case 'f':
                // Positions are 1-based in the sequence. ESC[5;10H puts the cursor at row 4,
                // column 9, and a 0 or missing value means 1.
                _cursorRow = Math.Max(0, Math.Min(Rows - 1, (p0 > 0 ? p0 : 1) - 1));
                _cursorCol = Math.Max(0, Math.Min(Columns - 1, (p1 > 0 ? p1 : 1) - 1));
                break;
            case 'J': // Erase in display
                EraseDisplay(p0);
                break;
            case 'K': // Erase in line
                EraseLine(p0);
                break;
            case 'L': // Insert lines
                InsertLines(Math.Max(1, p0));
                break;
            case 'M': // Delete lines
                DeleteLines(Math.Max(1, p0));
                break;
            case 'P': // Delete characters
                DeleteChars(Math.Max(1, p0));
                break;
            case 'S': // Scroll up
                // This goes through ScrollUp, so with a full-screen region in the main buffer each
                // line scrolled off is kept as scrollback.
                for (int i = 0; i < Math.Max(1, p0); i++)
                    ScrollUp();
                break;
            case 'T': // Scroll down
                lines = GetActiveLines();
                for (int i = 0; i < Math.Max(1, p0); i++)
                    ScrollRegionDown(lines, _scrollTop, _scrollBottom);
                break;
            case 'X': // Erase characters
                EraseChars(Math.Max(1, p0));
                break;
            case 'd': // Line position absolute
                _cursorRow = Math.Max(0, Math.Min(Rows - 1, p0 - 1));
                break;
            case 'm': // SGR - Select Graphic Rendition
                ProcessSgr(parameters);
                break;
            case 'r': // Set scroll region
                // A missing bottom means the last row. With 30 rows, ESC[5;20r gives top 4 and
                // bottom 19. Top is never set below bottom, and the cursor is not moved.
                _scrollBottom = Math.Min(Rows - 1, (p1 > 0 ? p1 : Rows) - 1);
                _scrollTop = Math.Min(_scrollBottom, (p0 > 0 ? p0 : 1) - 1);
                break;
            case 's': // Save cursor position
                SaveCursor();
                break;
            case 'u': // Restore cursor position
                RestoreCursor();
                break;
            case '@': // Insert characters
                InsertChars(Math.Max(1, p0));
                break;
            case 'I':
            case 'N':
            case 'O':
            case 'Q':
            case 'R':
            case 'U':
            case 'V':
            case 't':
            case 'W':
                // Ignore these commands
                break;
        }
    }

    /// <summary>
    /// Processes DEC private CSI commands.
    /// </summary>
    private void ProcessPrivateCsi(char cmd, int[] parameters)
    {
        // Only the first parameter is used, so ESC[?1049;2004h switches to the alternate screen
        // and leaves bracketed paste unchanged.
        int p0 = parameters.Length > 0 ? parameters[0] : 0;

        switch (cmd)
        {
            case 'h': // Set mode
                switch (p0)
                {
                    case 25: // Show cursor (DECTCEM)
                        _cursorVisible = true;
                        break;
                    case 1: // DECCKM (cursor keys application mode)
                    case 12: // Cursor blinking
                        break;
                    case 47: // Alternate screen buffer (old)
                    case 1047: // Alternate screen buffer
                    case 1049: // Alternate screen buffer with cursor save
                        EnableAltBuffer(p0 == 1049);
                        break;
                    case 2004: // Bracketed paste mode
                        _bracketedPasteMode = true;
                        break;
                }
                break;
            case 'l': // Reset mode
                switch (p0)
                {
                    case 25: // Hide cursor (DECTCEM)
                        _cursorVisible = false;
                        break;
                    case 1: // DECCKM (cursor keys)
                    case 12: // Cursor blinking
                        break;
                    case 47: // Main screen buffer (old)
                    case 1047: // Main screen buffer
                    case 1049: // Main screen buffer with cursor restore
                        DisableAltBuffer(p0 == 1049);
                        break;
                    case 2004: // Bracketed paste mode
                        _bracketedPasteMode = false;
                        break;
                }
                break;
        }
    }

    private void EnableAltBuffer(bool saveCursor)
    {
        // Repeated enables are ignored, so a second 1049 cannot overwrite the saved main cursor.
        if (_useAltBuffer)
            return;

        // These slots are separate from the ESC 7 and CSI s saved cursor, so the two saves do not
        // disturb each other.
        if (saveCursor)
        {
            _savedMainCursorRow = _cursorRow;
            _savedMainCursorCol = _cursorCol;
        }

        // The alternate screen always starts blank and has no scrollback. The main lines are left
        // untouched while it is active.
        _altLines = new List<TerminalLine>();
        for (int i = 0; i < Rows; i++)
        {
            _altLines.Add(new TerminalLine(Columns));
        }

        _useAltBuffer = true;
        _cursorRow = 0;
        _cursorCol = 0;
        _scrollTop = 0;
        _scrollBottom = Rows - 1;

        AltBufferChanged?.Invoke(true);
    }

    private void DisableAltBuffer(bool restoreCursor)
    {
        if (!_useAltBuffer)
            return;

        _useAltBuffer = false;
        // Alternate screen contents are discarded on leaving, so entering again starts blank.
        _altLines = null;

        if (restoreCursor)
        {
            _cursorRow = _savedMainCursorRow;
            _cursorCol = _savedMainCursorCol;
        }

        // Reset scroll region to full screen
        _scrollTop = 0;
        _scrollBottom = Rows - 1;

        AltBufferChanged?.Invoke(false);
    }

    /// <summary>
    /// Erases part of the display.
    /// </summary>
    private void EraseDisplay(int mode)
    {
        EnsureLineExists(_cursorRow);
        
        List<TerminalLine> lines = GetActiveLines();
        int cursorIndex = GetLineIndex(_cursorRow);
        int scrollbackOffset = _useAltBuffer ? 0 : _scrollbackStart;

        // Erased cells get default attributes, not the current ones. An unknown mode does nothing.
        switch (mode)
        {
            case 0: // From cursor to end
                lines[cursorIndex].EraseFrom(_cursorCol);
                for (int i = cursorIndex + 1; i < lines.Count; i++)
                {
                    lines[i].Clear();
                }
                break;
            case 1: // From start to cursor
                // Modes 1 and 2 start at the viewport top, so scrollback is kept.
                for (int i = scrollbackOffset; i < cursorIndex; i++)
                {
                    lines[i].Clear();
                }
                lines[cursorIndex].EraseTo(_cursorCol);
                break;
            case 2: // Entire display
                for (int i = scrollbackOffset; i < lines.Count; i++)
                {
                    lines[i].Clear();
                }
                break;
            case 3: // Entire display and scrollback
                // Mode 3 blanks scrollback lines but keeps them in the list, and the scrollback
                // count is unchanged.
                foreach (TerminalLine line in lines)
                {
                    line.Clear();
                }
                break;
        }
    }

    /// <summary>
    /// Erases part of the current line.
    /// </summary>
    private void EraseLine(int mode)
    {
        EnsureLineExists(_cursorRow);
        List<TerminalLine> lines = GetActiveLines();
        int index = GetLineIndex(_cursorRow);

        switch (mode)
        {
            case 0: // From cursor to end of line
                lines[index].EraseFrom(_cursorCol);
                break;
            case 1: // From start of line to cursor
                lines[index].EraseTo(_cursorCol);
                break;
            case 2: // Entire line
                lines[index].Clear();
                break;
        }
    }

    /// <summary>
    /// Erases characters at cursor position.
    /// </summary>
    private void EraseChars(int count)
    {
        EnsureLineExists(_cursorRow);
        List<TerminalLine> lines = GetActiveLines();
        int index = GetLineIndex(_cursorRow);

        // Unlike the erase commands, erased cells take the current attributes, so a set background
        // shows. The count stops at the last column.
        for (int i = 0; i < count && (_cursorCol + i) < Columns; i++)
        {
            lines[index].SetChar(_cursorCol + i, ' ', _currentAttrs);
        }
    }

    /// <summary>
    /// Deletes characters at cursor position.
    /// </summary>
    private void DeleteChars(int count)
    {
        EnsureLineExists(_cursorRow);
        List<TerminalLine> lines = GetActiveLines();
        int index = GetLineIndex(_cursorRow);
        lines[index].DeleteChars(_cursorCol, count);
    }

    /// <summary>
    /// Inserts characters at cursor position.
    /// </summary>
    private void InsertChars(int count)
    {
        EnsureLineExists(_cursorRow);
        List<TerminalLine> lines = GetActiveLines();
        int index = GetLineIndex(_cursorRow);
        lines[index].InsertChars(_cursorCol, count);
    }

    /// <summary>
    /// Inserts blank lines at cursor position.
    /// </summary>
    private void InsertLines(int count)
    {
        // Ignored when the cursor is outside the scroll region. Lines from the cursor row to the
        // region bottom move down one per repeat, and lines pushed past the bottom are lost.
        if (_cursorRow < _scrollTop || _cursorRow > _scrollBottom)
            return;

        List<TerminalLine> lines = GetActiveLines();

        for (int i = 0; i < count; i++)
        {
            ScrollRegionDown(lines, _cursorRow, _scrollBottom);
        }
        _cursorCol = 0;
    }

    /// <summary>
    /// Deletes lines at cursor position.
    /// </summary>
    private void DeleteLines(int count)
    {
        // The same region rule as InsertLines applies, and blank lines enter at the region bottom.
        if (_cursorRow < _scrollTop || _cursorRow > _scrollBottom)
            return;

        List<TerminalLine> lines = GetActiveLines();

        for (int i = 0; i < count; i++)
        {
            ScrollRegionUp(lines, _cursorRow, _scrollBottom);
        }
        _cursorCol = 0;
    }

    /// <summary>
    /// Processes OSC (Operating System Command) sequence.
    /// </summary>
    private int ProcessOscSequence(string text, int start)
    {
        // The OSC body is skipped, not acted on. It ends at BEL or ESC \, and with neither present
        // the rest of the text is consumed.
        for (int i = start; i < text.Length; i++)
        {
            if (text[i] == '\x07') // Bell terminates OSC
                return i + 1;
            if (text[i] == '\x1b' && i + 1 < text.Length && text[i + 1] == '\\')
                return i + 2; // String terminator
        }

        return text.Length;
    }

    /// <summary>
    /// Parses parameter string (e.g., "1;2") into array of ints.
    /// </summary>
    private int[] ParseParameters(string paramStr)
    {
        if (string.IsNullOrEmpty(paramStr))
            return Array.Empty<int>();

        string[] parts = paramStr.Split(';');
        int[] result = new int[parts.Length];

        for (int i = 0; i < parts.Length; i++)
        {
            // A field that fails to parse, such as an empty one or one too large for int, leaves 0
            // there, so 5;;3 becomes [5, 0, 3].
            int.TryParse(parts[i], out result[i]);
        }

        return result;
    }

    /// <summary>
    /// Processes SGR (Select Graphic Rendition) sequences for colors.
    /// </summary>
    private void ProcessSgr(int[] parameters)
    {
        // An empty parameter list, as in ESC[m, means reset.
        if (parameters.Length == 0)
        {
            _currentAttrs = new CharAttributes();
            return;
        }

        int i = 0;
        while (i < parameters.Length)
        {
            int p = parameters[i];

            switch (p)
            {
                case 0: // Reset
                    _currentAttrs = new CharAttributes();
                    break;
                case 1: // Bold
                    _currentAttrs.Bold = true;
                    break;
                case 3: // Italic
                    _currentAttrs.Italic = true;
                    break;
                case 4: // Underline
                    _currentAttrs.Underline = true;
                    break;
                case 7: // Reverse
                    _currentAttrs.Reverse = true;
                    break;
                case 22: // Not bold
                    _currentAttrs.Bold = false;
                    break;
                case 23: // Not italic
                    _currentAttrs.Italic = false;
                    break;
                case 24: // Not underline
                    _currentAttrs.Underline = false;
                    break;
                case 27: // Not reverse
                    _currentAttrs.Reverse = false;
                    break;
                case 38: // Extended foreground
                    // ProcessExtendedColor returns the index after the colour, so the loop
                    // continues without the usual increment.
                    i = ProcessExtendedColor(parameters, i, true);
                    continue;
                case 39: // Default foreground
                    _currentAttrs.Foreground = null;
                    break;
                case 48: // Extended background
                    i = ProcessExtendedColor(parameters, i, false);
                    continue;
                case 49: // Default background
                    _currentAttrs.Background = null;
                    break;
                default:
                    if (p >= 30 && p <= 37) // Foreground colors
                    {
                        // The bright choice reads Bold as set so far, so order matters: 1;31 gives
                        // 255,85,85, while 31;1 gives 170,0,0.
                        _currentAttrs.Foreground = GetStandardColor(p - 30, _currentAttrs.Bold);
                    }
                    else if (p >= 40 && p <= 47) // Background colors
                    {
                        _currentAttrs.Background = GetStandardColor(p - 40, false);
                    }
                    else if (p >= 90 && p <= 97) // Bright foreground
                    {
                        _currentAttrs.Foreground = GetStandardColor(p - 90 + 8, true);
                    }
                    else if (p >= 100 && p <= 107) // Bright background
                    {
                        _currentAttrs.Background = GetStandardColor(p - 100 + 8, false);
                    }
                    break;
            }

            i++;
        }
    }

    /// <summary>
    /// Processes extended color sequences (38;2;R;G;B or 38;5;N).
    /// </summary>
    private int ProcessExtendedColor(int[] parameters, int index, bool isForeground)
    {
        // A lone 38 or 48 at the end of the list is skipped.
        if (index + 1 >= parameters.Length)
            return index + 1;

        int colorType = parameters[index + 1];

        // 38;5;N reads one palette index and 38;2;R;G;B reads three components. Each value is
        // clamped to 0-255, and the return skips exactly the parameters used.
        if (colorType == 5 && index + 2 < parameters.Length)
        {
            // 256 color mode
            System.Windows.Media.Color color = Get256Color(Math.Max(0, Math.Min(255, parameters[index + 2])));
            if (isForeground)
                _currentAttrs.Foreground = color;
            else
                _currentAttrs.Background = color;
            return index + 3;
        }
        else if (colorType == 2 && index + 4 < parameters.Length)
        {
            // RGB color mode
            byte r = (byte)Math.Max(0, Math.Min(255, parameters[index + 2]));
            byte g = (byte)Math.Max(0, Math.Min(255, parameters[index + 3]));
            byte b = (byte)Math.Max(0, Math.Min(255, parameters[index + 4]));
            System.Windows.Media.Color color = System.Windows.Media.Color.FromRgb(r, g, b);
            if (isForeground)
                _currentAttrs.Foreground = color;
            else
                _currentAttrs.Background = color;
            return index + 5;
        }

        // A malformed extended colour consumes only the 38 or 48. The next parameter is then read
        // as its own code, so 38;7 turns on reverse.
        return index + 1;
    }

    /// <summary>
    /// Gets a standard 8-color (optionally bright) color.
    /// </summary>
    private static System.Windows.Media.Color GetStandardColor(int index, bool bright)
    {
        // Any index outside 0-7 returns the normal white 170,170,170.
        return index switch
        {
            0 => bright ? System.Windows.Media.Color.FromRgb(85, 85, 85) : System.Windows.Media.Color.FromRgb(0, 0, 0),
            1 => bright ? System.Windows.Media.Color.FromRgb(255, 85, 85) : System.Windows.Media.Color.FromRgb(170, 0, 0),
            2 => bright ? System.Windows.Media.Color.FromRgb(85, 255, 85) : System.Windows.Media.Color.FromRgb(0, 170, 0),
            3 => bright ? System.Windows.Media.Color.FromRgb(255, 255, 85) : System.Windows.Media.Color.FromRgb(170, 85, 0),
            4 => bright ? System.Windows.Media.Color.FromRgb(85, 85, 255) : System.Windows.Media.Color.FromRgb(0, 0, 170),
            5 => bright ? System.Windows.Media.Color.FromRgb(255, 85, 255) : System.Windows.Media.Color.FromRgb(170, 0, 170),
            6 => bright ? System.Windows.Media.Color.FromRgb(85, 255, 255) : System.Windows.Media.Color.FromRgb(0, 170, 170),
            7 => bright ? System.Windows.Media.Color.FromRgb(255, 255, 255) : System.Windows.Media.Color.FromRgb(170, 170, 170),
            _ => System.Windows.Media.Color.FromRgb(170, 170, 170)
        };
    }

    /// <summary>
    /// Gets a 256-color palette color.
    /// </summary>
    private static System.Windows.Media.Color Get256Color(int index)
    {
        if (index < 16)
        {
            // Standard colors (0-7) and bright colors (8-15)
            return GetStandardColor(index % 8, index >= 8);
        }
        else if (index < 232)
        {
            // 6x6x6 color cube
            int cubeIndex = index - 16;
            // The cube index splits into base-6 digits: red, green and blue from the highest down.
            // Level 0 is 0, and levels 1 to 5 map to 95, 135, 175, 215 and 255. Index 196 gives cube
            // index 180, so red 5, green 0 and blue 0, which is 255,0,0.
            int blue = cubeIndex % 6;
            int green = (cubeIndex / 6) % 6;
            int red = cubeIndex / 36;
            
            return System.Windows.Media.Color.FromRgb(
                (byte)(red == 0 ? 0 : 55 + red * 40),
                (byte)(green == 0 ? 0 : 55 + green * 40),
                (byte)(blue == 0 ? 0 : 55 + blue * 40)
            );
        }
        else
        {
            // Grayscale (232-255)
            int gray = (index - 232) * 10 + 8;
            // Each step adds 10, so index 232 gives 8 and index 255 gives 238.
            return System.Windows.Media.Color.FromRgb((byte)gray, (byte)gray, (byte)gray);
        }
    }
}

/// <summary>
/// Represents a single line of terminal output.
/// </summary>
public class TerminalLine
{
    private TerminalChar[] _chars;

    /// <summary>
    /// Number of visible characters in this line.
    /// </summary>
    public int Length { get; private set; }

    public TerminalLine(int length)
    {
        Length = length;
        _chars = new TerminalChar[length];
        Clear();
    }

    /// <summary>
    /// Resizes the line to a new length.
    /// </summary>
    public void Resize(int newLength)
    {
        if (newLength == Length)
            return;

        // Columns up to the shorter width are kept. New columns are blank with default attributes,
        // and columns past the new width are lost.
        var newChars = new TerminalChar[newLength];
        int copyLength = Math.Min(Length, newLength);

        for (int i = 0; i < copyLength; i++)
        {
            newChars[i] = _chars[i];
        }

        for (int i = copyLength; i < newLength; i++)
        {
            newChars[i] = new TerminalChar { Char = ' ', Attributes = new CharAttributes() };
        }

        _chars = newChars;
        Length = newLength;
    }

    /// <summary>
    /// Gets the character at the specified column.
    /// </summary>
    public TerminalChar this[int index] => index < _chars.Length ? _chars[index] : default(TerminalChar);

    /// <summary>
    /// Sets a character at the specified column.
    /// </summary>
    public void SetChar(int col, char c, CharAttributes attrs)
    {
        // Columns outside the line are ignored.
        if (col >= 0 && col < _chars.Length)
        {
            _chars[col] = new TerminalChar { Char = c, Attributes = attrs.GetInterned() };
        }
    }

    /// <summary>
    /// Clears the entire line.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < _chars.Length; i++)
        {
            _chars[i] = new TerminalChar { Char = ' ', Attributes = new CharAttributes() };
        }
    }

    /// <summary>
    /// Clears from the specified column to end of line.
    /// </summary>
    public void EraseFrom(int col)
    {
        for (int i = col; i < _chars.Length; i++)
        {
            _chars[i] = new TerminalChar { Char = ' ', Attributes = new CharAttributes() };
        }
    }

    /// <summary>
    /// Clears from start of line to the specified column.
    /// </summary>
    public void EraseTo(int col)
    {
        // The given column itself is erased too, so EraseTo(3) blanks columns 0 to 3.
        for (int i = 0; i <= col && i < _chars.Length; i++)
        {
            _chars[i] = new TerminalChar { Char = ' ', Attributes = new CharAttributes() };
        }
    }

    /// <summary>
    /// Deletes characters at the specified position.
    /// </summary>
    public void DeleteChars(int col, int count)
    {
        // A column outside the line or a non-positive count leaves the line unchanged.
        if (col < 0 || col >= _chars.Length || count <= 0)
            return;

        // With width 10, DeleteChars(2, 3) moves columns 5-9 to 2-6 and blanks 7-9.
        count = Math.Min(count, _chars.Length - col);

        for (int i = col; i < _chars.Length - count; i++)
        {
            _chars[i] = _chars[i + count];
        }
        for (int i = Math.Max(0, _chars.Length - count); i < _chars.Length; i++)
        {
            _chars[i] = new TerminalChar { Char = ' ', Attributes = new CharAttributes() };
        }
    }

    /// <summary>
    /// Inserts blank characters at the specified position.
    /// </summary>
    public void InsertChars(int col, int count)
    {
        if (col < 0 || col >= _chars.Length || count <= 0)
            return;

        // Characters shifted past the end are lost. With width 10, InsertChars(2, 3) moves 2-6 to
        // 5-9 and blanks 2-4.
        for (int i = _chars.Length - 1; i >= col + count && i - count >= 0; i--)
        {
            _chars[i] = _chars[i - count];
        }
        for (int i = col; i < col + count && i < _chars.Length; i++)
        {
            _chars[i] = new TerminalChar { Char = ' ', Attributes = new CharAttributes() };
        }
    }

    /// <summary>
    /// Converts the line to a string.
    /// </summary>
    public string GetText()
    {
        // Trailing spaces are trimmed but leading ones are kept, and an all-blank line gives an
        // empty string.
        int endIndex = _chars.Length - 1;
        while (endIndex >= 0 && _chars[endIndex].Char == ' ')
            endIndex--;
        
        if (endIndex < 0)
            return string.Empty;
            
        return string.Create(endIndex + 1, _chars, (span, chars) =>
        {
            for (int i = 0; i < span.Length; i++)
                span[i] = chars[i].Char;
        });
    }

    /// <summary>
    /// Gets the width of this line.
    /// </summary>
    public int Width => _chars.Length;
}
