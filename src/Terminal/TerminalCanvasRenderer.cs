// CyvaNor — Canvas-based terminal renderer
// Renders TerminalBuffer to a single DrawingVisual via FormattedText.
// Integrated with ShellStyle for per-shell appearance customization.

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using CyvaNor.Settings;
using CyvaNor.Utilities;

namespace CyvaNor.Terminal;

/// <summary>
/// Renders a terminal buffer to a WPF Canvas element.
/// Each terminal line is rendered as a FormattedText drawing.
/// Applies ShellStyle for font, colors, background, and cursor.
/// </summary>
public class TerminalCanvasRenderer : FrameworkElement
{
    private double _fontSize = 14;
    private const double PaddingLeft = 4;
    private const double PaddingTop = 4;
    private double _lineHeight = 18;
    private ShellStyle _currentStyle;

    // Font and colors from ShellStyle
    private double _charWidth;
    private bool _charWidthMeasured;
    private Typeface _monoTypeface = null!;
    private Typeface _boldTypeface = null!;
    private Typeface _italicTypeface = null!;
    private Typeface _boldItalicTypeface = null!;
    private Color _defaultFgColor = Color.FromRgb(0xCC, 0xCC, 0xCC);
    private Color _defaultBgColor = Color.FromRgb(0x1E, 0x1E, 0x1E);
    private Color _cursorColor = Color.FromRgb(0xCC, 0xCC, 0xCC);
    /// <summary>
    /// Alpha 0xB4 makes the selection tint translucent, so text stays readable under it.
    /// </summary>
    private Color _selectionColor = Color.FromArgb(0xB4, 0x00, 0x7A, 0xCC);
    private Brush _bgBrush = null!;

    // Hyperlink detection
    private static readonly Color LinkColor = Color.FromRgb(0x56, 0x9C, 0xD6);  // Link blue
    
    // URL and file path patterns for hyperlink detection
    private static readonly Regex UrlPattern = new Regex(
        @"https?://[^\s<>""'`\]\)]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    
    /// <summary>
    /// A match starts with a drive, "\\" or "/" and must end in a dot-extension. ':' is excluded
    /// after the start, so "C:\src\app.cs:12" yields "C:\src\app.cs".
    /// </summary>
    private static readonly Regex FilePathPattern = new Regex(
        @"(?:[A-Za-z]:\\|\\\\|/)[^\s<>""'`*?|:]+\.[a-zA-Z0-9]+",
        RegexOptions.Compiled);
    
    // Unix paths: must start with / followed by word chars, dots, dashes (no spaces)
    // Matches: /tmp/test.txt, /home/user/file.cs
    // Does NOT match paths containing spaces
    private static readonly Regex UnixPathPattern = new Regex(
        @"(?:^|[\s(])(/(?:[a-zA-Z0-9._-]+/)+[a-zA-Z0-9._-]+)",
        RegexOptions.Compiled);

    private readonly DrawingVisual _visual = new DrawingVisual();
    private readonly VisualCollection _children;

    // Selection state
    private bool _isSelecting;
    private Point _selectionStart;
    private Point _selectionEnd;
    /// <summary>
    /// −1 in any of these means no selection. Start equal to end also counts as none.
    /// </summary>
    private int _selectionStartRow = -1;
    private int _selectionStartCol = -1;
    private int _selectionEndRow = -1;
    private int _selectionEndCol = -1;

    // Cursor blink state
    private bool _cursorVisible = true;

    private TerminalBuffer? _buffer;
    private double _scrollOffset;
    private double _totalHeight;
    
    // Cache for detected links per line (invalidated when line content changes)
    private readonly Dictionary<int, List<LinkInfo>> _linkCache = new();
    private readonly Dictionary<int, string> _lineTextCache = new();
    
    // Search highlights
    private List<SearchMatch> _searchMatches = new();
    private int _currentMatchIndex = -1;
    
    // Search highlight colors
    private static readonly Color SearchHighlightBg = Color.FromRgb(0x65, 0x52, 0x1D);  // Dark amber
    private static readonly Color CurrentMatchBg = Color.FromRgb(0x9C, 0x76, 0x16);     // Bright amber

    // Brush cache — prevents thousands of new SolidColorBrush allocations per frame
    private static readonly Dictionary<Color, SolidColorBrush> BrushCache = new();
    private static readonly object BrushCacheLock = new();
    
    // StringBuilder pool — reduces GC pressure during text assembly
    private static readonly ObjectPool<StringBuilder> StringBuilderPool =
        new(() => new StringBuilder(128), sb => { sb.Clear(); return true; }, maxSize: 16);

    public TerminalCanvasRenderer()
    {
        // The DrawingVisual is this element's only visual child. VisualCollection(this) parents
        // it, and the two overrides below expose it to WPF.
        var collection = new VisualCollection(this);
        collection.Add(_visual);
        _children = collection;
        ClipToBounds = true;
        Focusable = false;

        // Apply default style initially
        _currentStyle = new ShellStyle();
        ApplyStyleInternal(_currentStyle);
    }

    /// <summary>
    /// Apply a shell style to the renderer — updates font, colors, and cursor.
    /// </summary>
    public void ApplyStyle(ShellStyle style)
    {
        DebugLog.LogMethodEntry("CanvasRenderer", nameof(ApplyStyle), $"shellId={style?.ShellId}");

        // A null style is logged and ignored, and the previous style stays in effect.
        if (style == null)
        {
            DebugLog.LogWarning("CanvasRenderer", "ApplyStyle called with null style");
            return;
        }

        _currentStyle = style;
        ApplyStyleInternal(style);
        InvalidateVisual();

        DebugLog.LogMethodExit("CanvasRenderer", nameof(ApplyStyle));
    }

    /// <summary>
    /// Internal: apply fonts, colors, and recompute metrics from ShellStyle.
    /// </summary>
    private void ApplyStyleInternal(ShellStyle style)
    {
        DebugLog.LogState("CanvasRenderer", $"Applying style: font={style.FontFamily}, size={style.FontSize}, " +
            $"bg={style.BackgroundColor}, fg={style.ForegroundColor}");

        _fontSize = style.FontSize;
        // Row y is PaddingTop + row × LineHeight everywhere, including hit testing.
        _lineHeight = style.EffectiveLineHeight;

        // Resolve fonts
        var fontFamily = new FontFamily(style.FontFamily);
        _monoTypeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        _boldTypeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        _italicTypeface = new Typeface(fontFamily, FontStyles.Italic, FontWeights.Normal, FontStretches.Normal);
        _boldItalicTypeface = new Typeface(fontFamily, FontStyles.Italic, FontWeights.Bold, FontStretches.Normal);

        // Resolve colors
        _defaultFgColor = style.ForegroundColorValue;
        _defaultBgColor = style.BackgroundColorValue;
        _cursorColor = style.CursorColorValue;
        _selectionColor = style.SelectionColorValue;

        // Update background brush
        _bgBrush = GetCachedBrush(_defaultBgColor);

        // Reset char width so it gets re-measured with new font
        _charWidthMeasured = false;
        // Every reader goes through EnsureCharWidthMeasured first, so this zero is never used in a
        // column calculation.
        _charWidth = 0;
    }

    /// <summary>
    /// Measure character width lazily — called on first render.
    /// </summary>
    private void EnsureCharWidthMeasured()
    {
        if (_charWidthMeasured)
            return;

        // The width of "M" is taken as the width of every cell, which only holds for a monospaced
        // font. Every pixel/column conversion divides or multiplies by it.
        var ft = new FormattedText(
            "M",
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            _monoTypeface,
            _fontSize,
            Brushes.White,
            1.0);  // neutral DPI — actual DPI applied during rendering

        _charWidth = ft.Width;
        _charWidthMeasured = true;

        DebugLog.LogState("CanvasRenderer", $"Measured char width: {_charWidth:F2}px for font size {_fontSize}");
    }

    /// <summary>
    /// Default char width before style is applied (for window dimension calculations).
    /// </summary>
    public static double DefaultCharWidth
    {
        get
        {
            // A new FormattedText is built on every read. The comma list makes WPF fall back
            // through the named families, and size 14 matches the _fontSize field's initial value.
            var ft = new FormattedText("M",
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Cascadia Mono, Consolas, Courier New"),
                    FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                14, Brushes.White, 1.0);
            return ft.Width;
        }
    }

    protected override int VisualChildrenCount => _children.Count;
    protected override Visual GetVisualChild(int index) => _children[index];

    /// <summary>
    /// Current shell style (readonly).
    /// </summary>
    public ShellStyle CurrentStyle => _currentStyle;

    /// <summary>
    /// Font size (readonly, computed from ShellStyle).
    /// </summary>
    public double FontSize => _fontSize;

    /// <summary>
    /// Line height (readonly, computed from ShellStyle).
    /// </summary>
    public double LineHeight => _lineHeight;

    /// <summary>
    /// Character width (readonly, computed from ShellStyle).
    /// </summary>
    public double CharWidth
    {
        get { EnsureCharWidthMeasured(); return _charWidth; }
    }

    /// <summary>
    /// Set the buffer to render.
    /// </summary>
    public void SetBuffer(TerminalBuffer buffer)
    {
        DebugLog.Log("CanvasRenderer", $"SetBuffer called: old buffer hash={_buffer?.GetHashCode()}, new buffer hash={buffer?.GetHashCode()}");
        // The link cache, selection and search hits are indexed by rows of the old buffer, so they
        // are dropped when the instance changes. Setting the same instance again keeps them.
        if (!ReferenceEquals(_buffer, buffer))
        {
            DebugLog.Log("CanvasRenderer", "Buffer changed - clearing caches and invalidating");
            ClearLinkCache();
            ClearSelection();
            // Clear search highlights when buffer changes
            _searchMatches.Clear();
            _currentMatchIndex = -1;
        }
        else
        {
            DebugLog.Log("CanvasRenderer", "Same buffer - no cache clear needed");
        }
        _buffer = buffer;
        InvalidateVisual();
        DebugLog.Log("CanvasRenderer", $"SetBuffer complete, InvalidateVisual called, _buffer now={_buffer?.GetHashCode()}");
    }

    /// <summary>
    /// Set cursor visibility (for blink).
    /// </summary>
    public void SetCursorVisible(bool visible)
    {
        // This only stores the flag; no redraw is requested here.
        _cursorVisible = visible;
    }

    /// <summary>
    /// Set the scroll offset.
    /// </summary>
    public void SetScrollOffset(double offset)
    {
        // The offset is in the same units as row × LineHeight and only chooses which rows are
        // drawn; drawing is not translated by it.
        _scrollOffset = offset;
    }
    
    /// <summary>
    /// Set search state for highlighting.
    /// </summary>
    public void SetSearchState(List<SearchMatch> matches, int currentIndex)
    {
        // The caller's list is kept, not copied, so later changes to it show on the next render.
        // currentIndex indexes into matches, with −1 for none. No redraw is requested here.
        _searchMatches = matches;
        _currentMatchIndex = currentIndex;
    }

    /// <summary>
    /// Get the total content height for scroll calculations.
    /// </summary>
    public double GetTotalHeight() => _totalHeight;

    /// <summary>
    /// Check if current selection is valid (has content selected).
    /// </summary>
    public bool HasSelection => 
        _selectionStartRow >= 0 && _selectionEndRow >= 0 && 
        (_selectionStartRow != _selectionEndRow || _selectionStartCol != _selectionEndCol);

    /// <summary>
    /// Main render method — draws all lines to the DrawingVisual.
    /// </summary>
    public void Render()
    {
        if (_buffer == null)
            return;

        // Ensure char width is measured before using it
        EnsureCharWidthMeasured();
        double charWidth = _charWidth;

        // Lines are rendered at fixed positions starting from Y=0 inside the DrawingVisual.
        // The parent Canvas (MainWindow.OutputCanvas) handles vertical translation via
        // Canvas.SetTop(OutputCanvas, -_scrollOffset), so we must NOT also translate here.

        using var dc = _visual.RenderOpen();

        // Background fill — covers the entire visible canvas area
        dc.DrawRectangle(_bgBrush, null, new Rect(0, 0, ActualWidth, ActualHeight));

        var lines = _buffer.Lines;
        int cursorRow = _buffer.AbsoluteCursorRow;
        bool cursorVisible = _buffer.CursorVisible && _cursorVisible;

        // Trim excess empty trailing lines for scroll purposes
        // Only count non-empty lines plus one row for prompt
        int lastNonEmptyLine = FindLastNonEmptyLine(lines, cursorRow);
        // The cursor row always counts, even when empty, so the prompt row stays inside the
        // scrollable height.
        int visibleLineCount = Math.Max(lastNonEmptyLine + 1, cursorRow + 1);
        visibleLineCount = Math.Min(visibleLineCount, lines.Count);

        // Example: 10 rows × 18 + 4 + 4 = 188.
        _totalHeight = visibleLineCount * _lineHeight + PaddingTop + PaddingLeft;

        // Example: offset 100 gives (100 − 4) / 18 = 5.33, so drawing starts at row 5. An offset
        // inside the top padding clamps to row 0.
        int firstVisibleLine = Math.Max(0, (int)((_scrollOffset - PaddingTop) / _lineHeight));
        int lastVisibleLine = (int)((_scrollOffset + ActualHeight) / _lineHeight) + 1;

        // When visibleLineCount is 0, this becomes −1 and the loop draws nothing.
        lastVisibleLine = Math.Min(lastVisibleLine, visibleLineCount - 1);

        // Normalize selection coordinates to ensure start <= end for correct highlighting
        int normStartRow = _selectionStartRow;
        int normStartCol = _selectionStartCol;
        int normEndRow = _selectionEndRow;
        int normEndCol = _selectionEndCol;
        NormalizeSelection(ref normStartRow, ref normStartCol, ref normEndRow, ref normEndCol);

        // Get DPI scale factors ONCE outside the loop (fixes per-character DPI accuracy)
        var dpiInfo = VisualTreeHelper.GetDpi(this);
        double dpi = dpiInfo.PixelsPerDip;

        // Render each visible line
        for (int row = firstVisibleLine; row <= lastVisibleLine && row < lines.Count; row++)
        {
            var line = lines[row];
            double y = PaddingTop + row * _lineHeight;

            // Determine if this line has cursor
            bool isCursorLine = (row == cursorRow);

            RenderLine(dc, line, row, y, isCursorLine, cursorVisible,
                normStartRow, normStartCol, normEndRow, normEndCol,
                charWidth, dpi);
        }

        // Draw cursor on cursor line if visible
        if (cursorVisible && cursorRow >= firstVisibleLine && cursorRow <= lastVisibleLine)
        {
            var cursorLine = cursorRow < lines.Count ? lines[cursorRow] : null;
            string cursorText = cursorLine?.GetText() ?? "";

            // Cursor should be at end of content - for empty lines, this is col 0
            if (_buffer.CursorCol >= cursorText.Length)
            {
                // Within the text, RenderLine has already inverted the cursor cell. This solid
                // block is drawn only at or past the end of the text, where the cell holds a
                // padding space, so it hides no glyph.
                double cursorY = PaddingTop + cursorRow * _lineHeight;
                double cursorX = PaddingLeft + _buffer.CursorCol * charWidth;

                var cursorBrush = GetCachedBrush(_cursorColor);
                dc.DrawRectangle(cursorBrush, null, new Rect(cursorX, cursorY, charWidth, _lineHeight));
            }
        }

        // Request continuous redraw for cursor blink animation
        InvalidateVisual();
    }

    /// <summary>
    /// Render a single line at the given y position.
    /// </summary>
    private void RenderLine(DrawingContext dc, TerminalLine line, int row, double y,
        bool isCursorLine, bool showCursor,
        int selStartRow, int selStartCol, int selEndRow, int selEndCol,
        double charWidth, double dpi)
    {
        // Use line's Width property if available, or content length
        var contentText = line.GetText();
        // For cursor line, ensure we cover the cursor position
        int lineWidth = Math.Max(contentText.Length, isCursorLine && _buffer != null ? _buffer.CursorCol + 1 : 0);

        // Get links for this line (cached detection)
        var links = GetLinksForLine(row, contentText);
        
        // Get search highlights for this line
        var searchHighlights = GetSearchHighlightsForLine(row);

        // Build spans: group consecutive characters with same attributes AND selection state
        var sb = StringBuilderPool.Rent();
        try
        {
        // Cells run up to lineWidth, which reaches CursorCol + 1 on the cursor row, so the cursor
        // cell is drawn even past the text. Cells beyond line.Length are blank spaces with default
        // attributes.
        int i = 0;
        while (i < lineWidth)
        {
            TerminalChar ch = i < line.Length ? line[i] : new TerminalChar { Char = ' ' };
            var attrs = ch.Attributes ?? new CharAttributes();

            bool isCursorPos = showCursor && isCursorLine && _buffer != null && i == _buffer.CursorCol;
            
            // Check if this position is within a link
            var link = GetLinkAt(links, i);
            bool isLink = link != null;
            
            // Check if this position is within a search highlight
            var searchHighlight = GetSearchHighlightAt(searchHighlights, i);
            bool isSearchHighlight = searchHighlight != null;
            
            bool isSelected = IsPositionSelected(row, i, selStartRow, selStartCol, selEndRow, selEndCol);

            sb.Clear();
            int spanStart = i;

            while (i < lineWidth)
            {
                var nextCh = i < line.Length ? line[i] : new TerminalChar { Char = ' ' };
                var nextAttrs = nextCh.Attributes ?? new CharAttributes();
                bool nextIsCursor = showCursor && isCursorLine && _buffer != null && i == _buffer.CursorCol;
                var nextLink = GetLinkAt(links, i);
                var nextSearchHighlight = GetSearchHighlightAt(searchHighlights, i);
                bool nextSelected = IsPositionSelected(row, i, selStartRow, selStartCol, selEndRow, selEndCol);

                // A new span starts whenever the cursor, link, search hit, selection or attributes
                // differ from the span's first cell. The i > spanStart guard lets that first cell
                // always join, so each outer pass advances at least one column. Links and hits are
                // compared by reference, so two adjacent links still land in separate spans.
                if (i > spanStart && (nextIsCursor != isCursorPos || (nextLink != null) != isLink ||
                    nextLink != link || (nextSearchHighlight != null) != isSearchHighlight ||
                    nextSearchHighlight != searchHighlight ||
                    nextSelected != isSelected || !AttributesEqual(nextAttrs, attrs)))
                    break;

                sb.Append(nextCh.Char);
                i++;
                if (nextIsCursor && i > spanStart + 1)
                    break;
            }

            if (sb.Length == 0) continue;

            string spanText = sb.ToString();
            double spanX = PaddingLeft + spanStart * charWidth;

            // Resolve colors
            Color fg = attrs.Foreground ?? _defaultFgColor;
            Color bg = attrs.Background ?? Colors.Transparent;

            // Override fg color for links
            if (isLink)
            {
                fg = LinkColor;
            }
            
            // Override colors for search highlights
            if (isSearchHighlight && searchHighlight != null)
            {
                // A search hit sets both colours. It runs after the link override, so link text
                // inside a hit turns white but keeps its underline.
                bg = searchHighlight.IsCurrentMatch ? CurrentMatchBg : SearchHighlightBg;
                fg = Colors.White;  // White text on highlight for visibility
            }

            // Draw selection background first (behind text)
            if (isSelected)
            {
                // The selection tint is drawn before the span background. A span with an opaque
                // background (a colour attribute, search hit, cursor or reverse video) therefore
                // paints over it.
                var selBrush = GetCachedBrush(_selectionColor);
                dc.DrawRectangle(selBrush, null,
                    new Rect(spanX, y, spanText.Length * charWidth, _lineHeight));
            }

            // Apply cursor inversion: render cursor span as inverted colors
            if (isCursorPos && spanText.Length > 0)
            {
                (bg, fg) = (fg, Color.FromRgb(0x0C, 0x0C, 0x0C));
            }
            // Apply CharAttributes.Reverse: fg↔bg swap per character
            else if (attrs.Reverse)
            {
                // The cursor branch above takes precedence over Reverse: the cursor cell gets the
                // foreground as background and near-black text. For Reverse, a transparent
                // background becomes near-black before the swap, otherwise the swapped text would
                // be drawn transparent.
                var effectiveBg = bg == Colors.Transparent ? Color.FromRgb(0x0C, 0x0C, 0x0C) : bg;
                (bg, fg) = (fg, effectiveBg);
            }

            // Draw background
            if (bg != Colors.Transparent)
            {
                var bgBrush = GetCachedBrush(bg);
                dc.DrawRectangle(bgBrush, null,
                    new Rect(spanX, y, spanText.Length * charWidth, _lineHeight));
            }

            // Draw text
            var typeface = GetTypeface(attrs.Bold, attrs.Italic);
            var textBrush = GetCachedBrush(fg);

            var formattedText = new FormattedText(
                spanText,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                _fontSize,
                textBrush,
                dpi); // Use DPI computed once outside loop

            dc.DrawText(formattedText, new Point(spanX, y));

            // Draw underline for links or explicit underline
            if (attrs.Underline || isLink)
            {
                // A pen is built per underlined span and frozen, like the cached brushes.
                var pen = new Pen(textBrush, 1.0);
                pen.Freeze();
                dc.DrawLine(pen,
                    new Point(spanX, y + _lineHeight - 2),
                    new Point(spanX + spanText.Length * charWidth, y + _lineHeight - 2));
            }
        }
        }
        finally
        {
            StringBuilderPool.Return(sb);
        }
    }

    /// <summary>
    /// Find the last non-empty line in the buffer.
    /// </summary>
    private int FindLastNonEmptyLine(IReadOnlyList<TerminalLine> lines, int cursorRow)
    {
        // Start with cursor row, but also consider actual content
        int lastContent = cursorRow;
        
        // Only scan last 100 lines for performance
        int scanLimit = Math.Min(100, lines.Count);
        // Scanning runs bottom-up over at most the last 100 rows, so the first non-empty row found
        // is the last one. If all are empty, the cursor row is returned.
        for (int i = lines.Count - 1; i >= Math.Max(0, lines.Count - scanLimit); i--)
        {
            string content = lines[i].GetText();
            if (content.Length > 0)
            {
                lastContent = Math.Max(lastContent, i);
                break;
            }
        }
        
        return lastContent;
    }

    private Typeface GetTypeface(bool bold, bool italic)
    {
        if (bold && italic) return _boldItalicTypeface;
        if (bold) return _boldTypeface;
        if (italic) return _italicTypeface;
        return _monoTypeface;
    }

    private static bool AttributesEqual(CharAttributes a, CharAttributes b)
    {
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;
        return a.Foreground == b.Foreground && a.Background == b.Background &&
               a.Bold == b.Bold && a.Italic == b.Italic && a.Underline == b.Underline &&
               a.Reverse == b.Reverse;
    }

    /// <summary>
    /// Get a cached SolidColorBrush for the given color.
    /// Prevents thousands of new brush allocations per frame.
    /// </summary>
    private static SolidColorBrush GetCachedBrush(Color color)
    {
        // Transparent returns the shared WPF brush and is never cached.
        if (color == Colors.Transparent)
            return Brushes.Transparent;

        // The static cache is shared by all renderers, hence the lock. Brushes are frozen so one
        // instance can be reused everywhere. There is one entry per distinct colour, never
        // removed.
        lock (BrushCacheLock)
        {
            if (BrushCache.TryGetValue(color, out var brush))
                return brush;

            brush = new SolidColorBrush(color);
            brush.Freeze();
            BrushCache[color] = brush;
            return brush;
        }
    }

    /// <summary>
    /// Start a selection at the given point.
    /// </summary>
    public void StartSelection(Point point)
    {
        _isSelecting = true;
        _selectionStart = point;
        _selectionEnd = point;
        UpdateSelectionFromPoints();
    }

    /// <summary>
    /// Update the selection end point while selecting.
    /// </summary>
    public void UpdateSelection(Point point)
    {
        if (!_isSelecting) return;
        _selectionEnd = point;
        UpdateSelectionFromPoints();
    }

    /// <summary>
    /// End selection (stop updating).
    /// </summary>
    public void EndSelection()
    {
        _isSelecting = false;
    }

    /// <summary>
    /// Clear the selection.
    /// </summary>
    public void ClearSelection()
    {
        _selectionStartRow = -1;
        _selectionStartCol = -1;
        _selectionEndRow = -1;
        _selectionEndCol = -1;
    }

    /// <summary>
    /// Update selection row/col from pixel points.
    /// </summary>
    private void UpdateSelectionFromPoints()
    {
        // Ensure char width is measured
        EnsureCharWidthMeasured();
        double charWidth = _charWidth;

        // Simple calculation: account for padding only
        // The renderer is inside Canvas which the parent DPI-scales
        _selectionStartRow = (int)((_selectionStart.Y - PaddingTop) / _lineHeight);
        _selectionStartCol = (int)((_selectionStart.X - PaddingLeft) / charWidth);
        _selectionEndRow = (int)((_selectionEnd.Y - PaddingTop) / _lineHeight);
        _selectionEndCol = (int)((_selectionEnd.X - PaddingLeft) / charWidth);

        // Clamp to valid values
        _selectionStartRow = Math.Max(0, _selectionStartRow);
        _selectionStartCol = Math.Max(0, _selectionStartCol);
        _selectionEndRow = Math.Max(0, _selectionEndRow);
        _selectionEndCol = Math.Max(0, _selectionEndCol);
    }

    /// <summary>
    /// Normalize selection coordinates so start is before end.
    /// </summary>
    private void NormalizeSelection(ref int startRow, ref int startCol, ref int endRow, ref int endCol)
    {
        // Rows decide the order, and columns move with their rows. Dragging up from (5,2) to
        // (3,10) becomes (3,10)–(5,2).
        if (startRow > endRow || (startRow == endRow && startCol > endCol))
        {
            // Swap
            (startRow, endRow) = (endRow, startRow);
            (startCol, endCol) = (endCol, startCol);
        }
    }

    /// <summary>
    /// Check if a position (row, col) is within the given selection range.
    /// </summary>
    private bool IsPositionSelected(int row, int col, int selStartRow, int selStartCol, int selEndRow, int selEndCol)
    {
        // No selection
        if (selStartRow < 0 || selEndRow < 0)
            return false;

        // Empty selection (start == end) means nothing is selected
        if (selStartRow == selEndRow && selStartCol == selEndCol)
            return false;

        // Row-based check
        if (row < selStartRow || row > selEndRow)
            return false;

        // Single-row selection
        if (row == selStartRow && row == selEndRow)
            return col >= selStartCol && col < selEndCol;

        // Multi-row selection
        if (row == selStartRow)
            return col >= selStartCol;

        // The end column is exclusive in every case: a single-row selection 2..5 covers cols 2, 3
        // and 4.
        if (row == selEndRow)
            return col < selEndCol;

        // Middle rows: entire row is selected
        return true;
    }

    /// <summary>
    /// Get the currently selected text as a single string.
    /// </summary>
    public string GetSelectedText()
    {
        if (_buffer == null || !HasSelection)
            return "";

        int startRow = _selectionStartRow;
        int startCol = _selectionStartCol;
        int endRow = _selectionEndRow;
        int endCol = _selectionEndCol;
        NormalizeSelection(ref startRow, ref startCol, ref endRow, ref endCol);

        var lines = _buffer.Lines;
        var result = new StringBuilder();

        // Rows past the buffer are dropped and columns are clipped to each row's text. Rows are
        // joined with Environment.NewLine, with none after the last.
        for (int row = startRow; row <= endRow && row < lines.Count; row++)
        {
            string? text = lines[row].GetText();

            int startIdx = (row == startRow) ? Math.Min(startCol, text.Length) : 0;
            int endIdx = (row == endRow) ? Math.Min(endCol, text.Length) : text.Length;

            if (startIdx < endIdx)
                result.Append(text.Substring(startIdx, endIdx - startIdx));

            if (row < endRow)
                result.AppendLine();
        }

        return result.ToString();
    }

    /// <summary>
    /// Get info needed to delete the current selection from the terminal.
    /// Returns (charsToDelete, cursorMoves) or null if deletion isn't feasible.
    /// Only single-row selections are supported.
    /// </summary>
    public (int charsToDelete, int cursorMoves)? GetSelectionDeleteInfo()
    {
        // Returns null for no buffer, no selection, multi-row or empty text, an out-of-range row,
        // or a distance over 2000.
        if (_buffer == null || !HasSelection)
            return null;

        int startRow = _selectionStartRow;
        int startCol = _selectionStartCol;
        int endRow = _selectionEndRow;
        int endCol = _selectionEndCol;
        NormalizeSelection(ref startRow, ref startCol, ref endRow, ref endCol);

        string selectedText = GetSelectedText();
        int absCursorRow = _buffer.AbsoluteCursorRow;
        int cursorCol = _buffer.CursorCol;

        // Multi-row selections are not supported
        if (startRow != endRow)
            return null;

        if (string.IsNullOrEmpty(selectedText))
            return null;

        // No newlines (single row)
        if (selectedText.Contains('\n') || selectedText.Contains('\r'))
            return null;

        int charsToDelete = selectedText.Length;

        // Bounds check
        if (endRow < 0 || endRow >= _buffer.Lines.Count)
            return null;
        // This guards the Lines[absCursorRow] read in the below-cursor branch.
        if (absCursorRow >= _buffer.Lines.Count)
            return null;

        int cursorMoves;
        // The sign carries direction: positive means the cursor is after the selection end.
        // Example: cursor at col 20 with a selection over cols 5–10 returns (5, 10). A selection
        // ending right of the cursor on the same row gives a negative count.
        if (endRow == absCursorRow)
        {
            // Same row: distance = cursor position − selection end position
            cursorMoves = cursorCol - endCol;
        }
        else if (endRow < absCursorRow)
        {
            // Selection above cursor: cursor moves left by the positive distance
            int distance = _buffer.Lines[endRow].Width - endCol;
            // Above the cursor, the distance is the rest of the end row (Width − endCol), plus the
            // full Width of every row in between, plus cursorCol. Example: width 80, endCol 70,
            // one row between, cursorCol 3 gives 10 + 80 + 3 = 93. Line Width is used here, not
            // text length.
            for (int r = endRow + 1; r < absCursorRow; r++)
                distance += _buffer.Lines[r].Width;
            distance += cursorCol;
            cursorMoves = distance;  // caller must handle sign
        }
        else
        {
            // Selection below cursor: return negative as "need Delete keys"
            int distance = _buffer.Lines[absCursorRow].Width - cursorCol;
            // Below the cursor, the same sum runs from the cursor to the selection end and is
            // negated.
            for (int r = absCursorRow + 1; r < endRow; r++)
                distance += _buffer.Lines[r].Width;
            distance += endCol;
            cursorMoves = -distance;  // negative = Delete direction
        }

        // A distance over 2000 columns in either direction yields null.
        if (Math.Abs(cursorMoves) > 2000)
            return null;

        return (charsToDelete, cursorMoves);
    }

    /// <summary>
    /// Get selection delete info for TUI apps (raw mode / alternate screen).
    /// Unlike cooked mode, there's no prompt, so positions are relative to content end.
    /// Computes how many Backspace keys are needed to delete the selected text.
    /// </summary>
    public (int charsToDelete, int backspacesNeeded)? GetSelectionDeleteInfoRawMode()
    {
        if (_buffer == null || !HasSelection)
            return null;

        int startRow = _selectionStartRow;
        int startCol = _selectionStartCol;
        int endRow = _selectionEndRow;
        int endCol = _selectionEndCol;
        NormalizeSelection(ref startRow, ref startCol, ref endRow, ref endCol);

        if (startRow != endRow)
            return null;  // Multi-line not supported in raw mode delete

        string selectedText = GetSelectedText();
        if (string.IsNullOrEmpty(selectedText))
            return null;

        // No newlines in raw mode Delete operations
        if (selectedText.Contains('\n') || selectedText.Contains('\r'))
            return null;

        int charsToDelete = selectedText.Length;

        // Compute backspaces: distance from cursor to selection end
        int absCursorRow = _buffer.AbsoluteCursorRow;
        int cursorCol;

        // Non-empty selected text already proves endRow lies inside the buffer. Off the cursor
        // row, the trimmed text length stands in for the cursor column.
        if (endRow == absCursorRow)
        {
            // Selection is on the cursor's line
            cursorCol = _buffer.CursorCol;
        }
        else
        {
            // Selection is on a different line (above or below cursor).
            // Use the trimmed content length of the selection end line.
            string? endLineText = _buffer.Lines[endRow].GetText().TrimEnd();
            // Example: "abc def   " trims to 7, so a selection ending at col 4 needs 7 − 4 = 3
            // backspaces. The count clamps at 0 when the selection ends past that column.
            cursorCol = endLineText.Length;
        }

        // Backspaces = distance from endCol to cursorCol on the end row.
        int backspacesNeeded = Math.Max(0, cursorCol - endCol);

        return (charsToDelete, backspacesNeeded);
    }

    /// <summary>
    /// Select all text in the buffer.
    /// </summary>
    public void SelectAll()
    {
        if (_buffer == null) return;

        _selectionStartRow = 0;
        _selectionStartCol = 0;
        _selectionEndRow = _buffer.Lines.Count - 1;
        // The end column is the text length of the last row, so a buffer with one empty row
        // reports no selection after this.
        _selectionEndCol = _buffer.Lines[_selectionEndRow].GetText().Length;
    }

    /// <summary>
    /// Get hyperlinks for a specific line with caching.
    /// </summary>
    private List<LinkInfo> GetLinksForLine(int row, string lineText)
    {
        // Fast path: empty or very short lines unlikely to have links
        if (lineText.Length < 5)
            return new List<LinkInfo>();
        
        // Check if line might have links (quick heuristic)
        bool mightHaveLinks = lineText.Contains("://") || lineText.Contains("http") || 
                              lineText.Contains(":\\") || lineText.Contains("/");
        
        // Lines under 5 characters, or lacking "://", "http", ":\" and "/", skip both detection
        // and the cache.
        if (!mightHaveLinks)
            return new List<LinkInfo>();
        
        // Check cache
        if (_lineTextCache.TryGetValue(row, out var cachedText) && cachedText == lineText)
        {
            // Entries are keyed by row and validated by comparing the whole line text, so an
            // edited row is scanned again. Entries stay until ClearLinkCache.
            return _linkCache.TryGetValue(row, out var links) ? links : new List<LinkInfo>();
        }
        
        // Detect links and cache
        var detectedLinks = DetectLinks(lineText);
        _linkCache[row] = detectedLinks;
        _lineTextCache[row] = lineText;
        
        return detectedLinks;
    }
    
    /// <summary>
    /// Detect hyperlinks in a line of text.
    /// </summary>
    private List<LinkInfo> DetectLinks(string lineText)
    {
        // There are three passes in priority order: URLs, then FilePathPattern, then Unix paths. A
        // later match overlapping any earlier link is dropped, so a URL wins over the path-like
        // text inside it. Start and End are indices into GetText(), with End exclusive, and
        // RenderLine uses them as column numbers.
        var links = new List<LinkInfo>();
        
        // Detect URLs
        var urlMatches = UrlPattern.Matches(lineText);
        foreach (Match match in urlMatches)
        {
            links.Add(new LinkInfo
            {
                Start = match.Index,
                End = match.Index + match.Length,
                Url = match.Value,
                IsUrl = true
            });
        }
        
        // Detect Windows file paths
        var pathMatches = FilePathPattern.Matches(lineText);
        foreach (Match match in pathMatches)
        {
            // Skip if overlapping with URL
            bool overlaps = false;
            foreach (var link in links)
            {
                if (match.Index < link.End && match.Index + match.Length > link.Start)
                {
                    overlaps = true;
                    break;
                }
            }
            
            if (!overlaps)
            {
                links.Add(new LinkInfo
                {
                    Start = match.Index,
                    End = match.Index + match.Length,
                    Url = match.Value,
                    IsUrl = false
                });
            }
        }
        
        // Detect Unix file paths (group 1 is the path without leading whitespace/paren)
        var unixMatches = UnixPathPattern.Matches(lineText);
        foreach (Match match in unixMatches)
        {
            // Group 1 leaves out the space or '(' the pattern requires before the '/', so the link
            // starts at the slash. At least two segments are needed: "/a/b" matches, "/a" does
            // not.
            var group = match.Groups[1];
            if (group.Success)
            {
                // Skip if overlapping with existing links
                bool overlaps = false;
                foreach (var link in links)
                {
                    if (group.Index < link.End && group.Index + group.Length > link.Start)
                    {
                        overlaps = true;
                        break;
                    }
                }
                
                if (!overlaps)
                {
                    links.Add(new LinkInfo
                    {
                        Start = group.Index,
                        End = group.Index + group.Length,
                        Url = group.Value,
                        IsUrl = false
                    });
                }
            }
        }
        
        return links;
    }
    
    /// <summary>
    /// Get search highlights that apply to a specific line.
    /// </summary>
    private List<SearchHighlight> GetSearchHighlightsForLine(int row)
    {
        var highlights = new List<SearchHighlight>();
        
        // Rebuilt for every drawn row on each render by scanning all matches. End is exclusive,
        // and the current match is identified by its position in _searchMatches.
        for (int i = 0; i < _searchMatches.Count; i++)
        {
            var match = _searchMatches[i];
            if (match.LineIndex == row)
            {
                highlights.Add(new SearchHighlight
                {
                    Start = match.StartCol,
                    End = match.StartCol + match.Length,
                    IsCurrentMatch = i == _currentMatchIndex
                });
            }
        }
        
        return highlights;
    }
    
    /// <summary>
    /// Get the search highlight at a specific character position.
    /// </summary>
    private SearchHighlight? GetSearchHighlightAt(List<SearchHighlight> highlights, int col)
    {
        // If highlights overlap, the first one containing col wins.
        foreach (var highlight in highlights)
        {
            if (col >= highlight.Start && col < highlight.End)
            {
                return highlight;
            }
        }
        return null;
    }
    
    /// <summary>
    /// Get the link at a specific character position.
    /// </summary>
    private LinkInfo? GetLinkAt(List<LinkInfo> links, int col)
    {
        foreach (var link in links)
        {
            if (col >= link.Start && col < link.End)
            {
                return link;
            }
        }
        return null;
    }
    
    /// <summary>
    /// Get the link URL at a specific pixel position (for click handling).
    /// </summary>
    public LinkInfo? GetLinkAtPoint(Point point)
    {
        if (_buffer == null) return null;
        
        EnsureCharWidthMeasured();
        double charWidth = _charWidth;
        
        // The point is in this element's coordinates. No scroll offset is added, matching the
        // untranslated row positions used in Render. A column past the text finds no link and
        // returns null.
        int row = (int)((point.Y - PaddingTop) / _lineHeight);
        int col = (int)((point.X - PaddingLeft) / charWidth);
        
        if (row < 0 || row >= _buffer.Lines.Count) return null;
        if (col < 0) return null;
        
        string lineText = _buffer.Lines[row].GetText();
        var links = GetLinksForLine(row, lineText);
        
        return GetLinkAt(links, col);
    }
    
    /// <summary>
    /// Clear link cache (call when buffer content changes significantly).
    /// </summary>
    public void ClearLinkCache()
    {
        _linkCache.Clear();
        _lineTextCache.Clear();
    }

    /// <summary>
    /// Event fired when a hyperlink is clicked.
    /// </summary>
    public event Action<string>? LinkClicked;
}

/// <summary>
/// Information about a detected hyperlink.
/// </summary>
public class LinkInfo
{
    public int Start { get; set; }
    /// <summary>
    /// Exclusive.
    /// </summary>
    public int End { get; set; }
    public string Url { get; set; } = "";
    public bool IsUrl { get; set; }  // true = http/https URL, false = file path
}

/// <summary>
/// Search match result.
/// </summary>
public class SearchMatch
{
    public int LineIndex { get; set; }
    public int StartCol { get; set; }
    public int Length { get; set; }
}

/// <summary>
/// Search highlight info for rendering.
/// </summary>
public class SearchHighlight
{
    public int Start { get; set; }
    /// <summary>
    /// Exclusive.
    /// </summary>
    public int End { get; set; }
    public bool IsCurrentMatch { get; set; }
}
