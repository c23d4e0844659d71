/*
 * Shows one terminal tab at a time. It draws the tab's buffer through CanvasRenderer and turns
 * keyboard, mouse, clipboard and menu actions into text and escape sequences written to the tab.
 * Handlers mostly just set flags such as _needsRedraw, and a 16 ms dispatcher timer folds them
 * into one redraw per tick; after repeated render exceptions that timer slows down, and it speeds
 * up again as the failures clear. AttachTab must run before input does anything, because it starts
 * the timers, subscribes to the tab's events and starts or resizes the tab. Cleanup runs on Unload
 * and stops the timers and detaches the tab, unless a caller has suppressed it. The control also
 * has a case-insensitive search panel, a history popup opened by Up, and replacement of selected
 * input by sending cursor moves and backspaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CyvaNor.Settings;
using CyvaNor.Utilities;

namespace CyvaNor.Terminal
{
    public partial class TerminalControl : UserControl
    {
        /// <summary>
        /// The tab on display. It is null before the first AttachTab and after DetachTab, and most
        /// handlers return early while it is null.
        /// </summary>
        private TerminalTab? _tab;
        /// <summary>
        /// Set by nearly every handler and cleared only by the redraw tick, so any number of
        /// changes between two ticks costs a single Render call.
        /// </summary>
        private bool _needsRedraw;
        /// <summary>
        /// True when the tab's buffer changed since the last redraw. The tick uses it to drop
        /// redraws that would only repaint an unchanged selection.
        /// </summary>
        private bool _contentChanged;
        private readonly DispatcherTimer _redrawTimer;
        private readonly DispatcherTimer _cursorBlinkTimer;
        private readonly DispatcherTimer _resizeDebounceTimer;
        /// <summary>
        /// Holds characters typed while a selection replacement is being sent, so they reach the
        /// shell after the deleting keystrokes instead of between them.
        /// </summary>
        private readonly StringBuilder _pendingInputBuffer = new();
        /// <summary>
        /// True while an async selection replacement started from text input is running.
        /// HiddenInput_PreviewTextInput diverts text into _pendingInputBuffer while it is set, and
        /// the helper's finally block clears it.
        /// </summary>
        private bool _isProcessingSelectionDelete;
        /// <summary>
        /// Raw mode chosen by the user with Ctrl+Shift+R, SetRawMode or ToggleRawMode. DetachTab
        /// resets it. IsRawMode is also true while the buffer is on the alternate screen.
        /// </summary>
        private bool _isRawModeManual;
        private bool _isSelecting;
        /// <summary>
        /// Set when the user scrolls away from the bottom or jumps to a search match. While it is
        /// set, RedrawBuffer no longer pins the view to the end. Any key press clears it.
        /// </summary>
        private bool _userScrolledUp;
        private bool _cursorVisible = true;
        /// <summary>
        /// The size last computed by OnSizeChanged. The resize debounce timer applies it once no
        /// size change has arrived for 100 ms.
        /// </summary>
        private int _pendingResizeCols;
        private int _pendingResizeRows;
        private bool _suppressUnloadDetach;
        /// <summary>
        /// Counts buffer updates since the last redraw. Above 5, the tick may defer a redraw that
        /// would land within ThrottleThresholdMs of the previous one.
        /// </summary>
        private int _pendingUpdateCount;
        private const int ThrottleThresholdMs = 8;

        /// <summary>
        /// Render exceptions in a row. Each failing tick raises it, a successful redraw resets it
        /// to zero, and in backoff mode it also drops by one every 2 seconds.
        /// </summary>
        private int _consecutiveRenderFailures;
        /// <summary>
        /// With a threshold of 3: 0 to 2 failures keep the 16 ms interval, 3 to 5 give 100 ms, and
        /// 6 or more give 500 ms (see AdjustRenderInterval).
        /// </summary>
        private const int MaxRenderFailuresBeforeBackoff = 3;
        private const int NormalIntervalMs = 16;
        private const int SlowIntervalMs = 100;
        private const int VerySlowIntervalMs = 500;
        private bool _isInBackoffMode;

        /// <summary>
        /// Raised with true when the control enters backoff and with false when it leaves it. It is
        /// raised only when that state changes, not on every failure.
        /// </summary>
        public event Action<bool>? RenderHealthChanged;

        public TerminalTab? Tab => _tab;
        public TerminalCanvasRenderer Renderer => CanvasRenderer;
        /// <summary>
        /// A program that switches the buffer to the alternate screen gets Up passed to it as an
        /// escape sequence, and the history popup stays closed, without the user toggling anything.
        /// </summary>
        private bool IsRawMode => _isRawModeManual || (_tab?.Buffer?.IsAltBuffer == true);

        /// <summary>
        /// Only restyles the renderer and marks a redraw; the new look appears on the next timer
        /// tick.
        /// </summary>
        public void ApplyShellStyle(ShellStyle style)
        {
            DebugLog.LogMethodEntry(nameof(TerminalControl), nameof(ApplyShellStyle), $"shellId={style?.ShellId}");
            CanvasRenderer.ApplyStyle(style);
            _needsRedraw = true;
            DebugLog.LogMethodExit(nameof(TerminalControl), nameof(ApplyShellStyle));
        }
        private bool _isSearchVisible;
        /// <summary>
        /// Volatile because OnBufferUpdated tests and sets it off the UI thread, while the queued
        /// dispatcher callback clears it on the UI thread. Together they keep at most one search
        /// pending.
        /// </summary>
        private volatile bool _searchQueued;
        private List<SearchMatch> _searchMatches = new();
        /// <summary>
        /// -1 means there is no current match. Otherwise it indexes _searchMatches and is shown to
        /// the user as index + 1.
        /// </summary>
        private int _currentMatchIndex = -1;
        private string _lastSearchText = "";
        /// <summary>
        /// Fixed pixel height used only by ScrollToCurrentMatch to turn a line index into a scroll
        /// offset. Other geometry in this file reads CanvasRenderer.LineHeight.
        /// </summary>
        private const double LineHeight = 18;
        /// <summary>
        /// MinValue makes the first throttle check see a very large gap, so the first redraw is not
        /// deferred.
        /// </summary>
        private DateTime _lastRedrawTime = DateTime.MinValue;
        private DateTime _lastRenderRecoveryCheck = DateTime.MinValue;
        /// <summary>
        /// Keeps AttachTab from starting the timers twice. Cleanup resets it, so the next attach
        /// after an unload starts them again.
        /// </summary>
        private bool _timersStarted;

        /// <summary>
        /// Creates all three timers but starts none of them. AttachTab starts the redraw and blink
        /// timers, and OnSizeChanged starts the resize timer. The history popup's events are wired
        /// here once for the life of the control.
        /// </summary>
        public TerminalControl()
        {
            InitializeComponent();

            _redrawTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(NormalIntervalMs) };
            _redrawTimer.Tick += (_, _) =>
            {
                try
                {
                    // While backing off, one failure is forgiven every 2 seconds of ticks. This
                    // matters when there is nothing to redraw, since any successful redraw already
                    // resets the count. Example: at 6 failures, four checks bring it to 5, 4, 3
                    // and then 2, and at 2 the control leaves backoff.
                    if (_isInBackoffMode)
                    {
                        var now = DateTime.UtcNow;
                        if ((now - _lastRenderRecoveryCheck).TotalMilliseconds >= 2000)
                        {
                            _lastRenderRecoveryCheck = now;
                            if (_consecutiveRenderFailures > 0)
                            {
                                _consecutiveRenderFailures--;
                                AdjustRenderInterval();
                            }
                        }
                    }

                    if (_needsRedraw)
                    {
                        // With a selection on screen and no new output, the redraw is dropped
                        // rather than deferred, so blink ticks do not repaint an idle selection. A
                        // drag in progress or new content still redraws.
                        if (CanvasRenderer.HasSelection && !_contentChanged && !_isSelecting)
                        {
                            _needsRedraw = false;
                            return;
                        }

                        var now = DateTime.UtcNow;
                        var timeSinceLastRedraw = (now - _lastRedrawTime).TotalMilliseconds;

                        // Under heavy output (more than 5 updates pending) with less than 8 ms
                        // since the last redraw, _needsRedraw stays set and the next tick tries
                        // again. Selection drags are not throttled.
                        if (!_isSelecting && _pendingUpdateCount > 5 && timeSinceLastRedraw < ThrottleThresholdMs)
                        {
                            return;
                        }

                        // The flags are cleared before RedrawBuffer. Updates that arrive during
                        // the render set them again and get drawn on the next tick instead of
                        // being lost.
                        _needsRedraw = false;
                        _contentChanged = false;
                        _pendingUpdateCount = 0;
                        _lastRedrawTime = now;
                        RedrawBuffer();

                        // Any successful redraw clears the failure count at once and restores the
                        // normal interval.
                        if (_consecutiveRenderFailures > 0)
                        {
                            _consecutiveRenderFailures = 0;
                            AdjustRenderInterval();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // _needsRedraw is cleared so that a render that keeps throwing is not retried
                    // on every tick. The next buffer update or blink tick retries it, and the
                    // failure count decides the new interval.
                    DebugLog.LogException(ex, "RenderTick");
                    _needsRedraw = false;
                    _consecutiveRenderFailures++;
                    AdjustRenderInterval();
                }
            };

            // Toggles the cursor every 500 ms. Focus, typing and buffer updates force it visible,
            // so the cursor shows straight after any activity.
            _cursorBlinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _cursorBlinkTimer.Tick += (_, _) =>
            {
                _cursorVisible = !_cursorVisible;
                _needsRedraw = true;
            };

            // A one-shot timer: stopping it on entry means it fires once per burst of size
            // changes. The size check skips zero values, although CalculateTerminalSize does not
            // return less than 80x24.
            _resizeDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _resizeDebounceTimer.Tick += (_, _) =>
            {
                _resizeDebounceTimer.Stop();
                if (_tab != null && _pendingResizeCols > 0 && _pendingResizeRows > 0)
                {
                    _tab.Resize(_pendingResizeCols, _pendingResizeRows);
                    _needsRedraw = true;
                }
            };

            // Unloaded runs Cleanup, which detaches the tab. A caller that moves this control in
            // the visual tree can call SuppressUnloadDetach(true) first to keep the tab and timers
            // alive.
            Loaded += (_, _) => FocusTerminal();
            Unloaded += (_, _) => Cleanup();

            HistoryPopupControl.CommandSelected += OnHistoryCommandSelected;
            HistoryPopupControl.CloseRequested += OnHistoryPopupCloseRequested;
        }

        /// <summary>
        /// Writes the chosen command without a line ending, so the user can edit it before pressing
        /// Enter. Empty selections are ignored.
        /// </summary>
        private void OnHistoryCommandSelected(string command)
        {
            DebugLog.LogMethodEntry(nameof(TerminalControl), nameof(OnHistoryCommandSelected), $"command={command}");
            if (_tab == null || string.IsNullOrEmpty(command))
            {
                return;
            }

            _tab.Write(command);
            FocusTerminal();

            DebugLog.LogMethodExit(nameof(TerminalControl), nameof(OnHistoryCommandSelected));
        }

        private void OnHistoryPopupCloseRequested()
        {
            DebugLog.Log(nameof(TerminalControl), "History popup close requested");
            FocusTerminal();
        }

        /// <summary>
        /// Puts the popup just above the cursor, in viewport coordinates. Example: column 10,
        /// charWidth 8, row 5, lineHeight 18 give x = 84 and y = 94. y is lifted by 10 to 84 and
        /// then reduced by the scroll offset. x is clamped so a 320 px wide popup stays inside the
        /// control.
        /// </summary>
        private void ShowHistoryPopup()
        {
            if (_tab == null)
            {
                DebugLog.LogWarning(nameof(TerminalControl), "ShowHistoryPopup: _tab is null, cannot show popup");
                return;
            }

            DebugLog.LogMethodEntry(nameof(TerminalControl), nameof(ShowHistoryPopup), $"tabId={_tab.Id}, tabTitle={_tab.Title}");
            
            var buffer = _tab.Buffer;
            var charWidth = CanvasRenderer.CharWidth;
            var lineHeight = CanvasRenderer.LineHeight;
            
            // In the main buffer the absolute row counts scrollback lines, which matches positions
            // on the scrolled canvas. The alternate buffer uses the on-screen row.
            var cursorRow = buffer.IsAltBuffer ? buffer.CursorRow : buffer.AbsoluteCursorRow;
            var cursorCol = buffer.CursorCol;
            
            var x = 4 + cursorCol * charWidth;
            var y = 4 + cursorRow * lineHeight;
            
            y = Math.Max(0, y - 10);
            
            // Converts the position from canvas coordinates to the visible part of the scroller. y
            // is then clamped at 0 so a cursor scrolled off the top does not push the popup out of
            // view.
            y -= OutputScroller.VerticalOffset;
            
            x = Math.Max(0, Math.Min(x, ActualWidth - 320));
            y = Math.Max(0, y);

            DebugLog.Log(nameof(TerminalControl), $"ShowHistoryPopup: Position calculated - x={x}, y={y}, ActualWidth={ActualWidth}, ActualHeight={ActualHeight}");
            HistoryPopupControl.Margin = new Thickness(x, y, 0, 0);
            HistoryPopupControl.Show(_tab.Id, _tab.Title);
            
            DebugLog.LogMethodExit(nameof(TerminalControl), nameof(ShowHistoryPopup));
        }

        private void Cleanup()
        {
            // While a caller has suppressed detaching, an Unloaded event leaves the timers running
            // and the tab attached.
            if (_suppressUnloadDetach)
            {
                DebugLog.Log(nameof(TerminalControl), "Cleanup: Suppressed - layout rebuild in progress");
                return;
            }
            DebugLog.Log(nameof(TerminalControl), "Cleanup: Stopping timers and detaching tab");
            _redrawTimer.Stop();
            _cursorBlinkTimer.Stop();
            _resizeDebounceTimer.Stop();
            _timersStarted = false;
            DetachTab();
        }

        /// <summary>
        /// The caller must set it back to false afterwards. While it is true, a real unload leaves
        /// the timers running and the tab subscribed.
        /// </summary>
        public void SuppressUnloadDetach(bool suppress)
        {
            _suppressUnloadDetach = suppress;
            DebugLog.Log(nameof(TerminalControl), $"SuppressUnloadDetach set to {suppress}");
        }

        /// <summary>
        /// Maps the failure count onto a timer interval and a backoff flag. Counts of 1 and 2 keep
        /// the normal speed, so isolated failures do not slow rendering. The interval is rewritten,
        /// and the warning logged, only when it actually changes. The tab receives the inverse of
        /// the backoff flag (healthy = not backing off), while RenderHealthChanged receives the
        /// flag itself.
        /// </summary>
        private void AdjustRenderInterval()
        {
            var wasInBackoff = _isInBackoffMode;
            int newInterval;
            if (_consecutiveRenderFailures == 0)
            {
                newInterval = NormalIntervalMs;
                _isInBackoffMode = false;
            }
            else if (_consecutiveRenderFailures < MaxRenderFailuresBeforeBackoff)
            {
                newInterval = NormalIntervalMs;
                _isInBackoffMode = false;
            }
            else if (_consecutiveRenderFailures < MaxRenderFailuresBeforeBackoff * 2)
            {
                newInterval = SlowIntervalMs;
                _isInBackoffMode = true;
            }
            else
            {
                newInterval = VerySlowIntervalMs;
                _isInBackoffMode = true;
            }

            if ((int)_redrawTimer.Interval.TotalMilliseconds != newInterval)
            {
                _redrawTimer.Interval = TimeSpan.FromMilliseconds(newInterval);
                DebugLog.LogWarning(nameof(TerminalControl), $"Render interval adjusted to {newInterval}ms (failures: {_consecutiveRenderFailures})");
            }

            if (wasInBackoff != _isInBackoffMode)
            {
                _tab?.SetRenderHealth(!_isInBackoffMode);
                RenderHealthChanged?.Invoke(_isInBackoffMode);
            }
        }

        /// <summary>
        /// Keys reach the shell only through HiddenInput's handlers, so giving it both logical and
        /// keyboard focus is what makes the terminal accept typing. It also shows the cursor at
        /// once and requests a redraw.
        /// </summary>
        public void FocusTerminal()
        {
            DebugLog.Log(nameof(TerminalControl), $"FocusTerminal called - Tab={_tab?.Title}, HiddenInput.IsFocused={HiddenInput.IsFocused}");
            HiddenInput.Focus();
            Keyboard.Focus(HiddenInput);
            DebugLog.Log(nameof(TerminalControl), $"FocusTerminal after focus - HiddenInput.IsFocused={HiddenInput.IsFocused}, Keyboard.FocusedElement={Keyboard.FocusedElement?.GetType().Name}");
            _cursorVisible = true;
            _needsRedraw = true;
        }

        public void AttachTab(TerminalTab tab)
        {
            DebugLog.Log(nameof(TerminalControl), $"AttachTab called:");
            DebugLog.Log(nameof(TerminalControl), $"  current _tab={_tab?.Title}, _tab.HashCode={_tab?.GetHashCode()}");
            DebugLog.Log(nameof(TerminalControl), $"  new tab={tab?.Title}, tab.HashCode={tab?.GetHashCode()}");
            DebugLog.Log(nameof(TerminalControl), $"  _tab == tab ? {_tab == tab}");
            // The popup shows entries for one tab by id, so it is closed before the control
            // switches tabs or re-enters the same one.
            if (HistoryPopupControl.IsOpen)
            {
                HistoryPopupControl.Hide();
            }

            // The timers start on the first attach, and again on the first attach after Cleanup.
            if (!_timersStarted)
            {
                _redrawTimer.Start();
                _cursorBlinkTimer.Start();
                _timersStarted = true;
                DebugLog.Log(nameof(TerminalControl), "AttachTab: Started timers");
            }

            // Re-attaching the tab already shown only requests a redraw. Going through the full
            // path would subscribe the handlers a second time and double every update.
            if (_tab == tab)
            {
                DebugLog.Log(nameof(TerminalControl), "AttachTab: Same tab object - early return with _needsRedraw=true");
                _needsRedraw = true;
                return;
            }

            DebugLog.Log(nameof(TerminalControl), "AttachTab: Different tab - proceeding with full attach");

            // The old tab's handlers are removed before the swap, so its output and exit no longer
            // reach this control.
            if (_tab != null)
            {
                DebugLog.Log(nameof(TerminalControl), "AttachTab: Unsubscribing from old tab events");
                _tab.BufferUpdated -= OnBufferUpdated;
                _tab.ProcessExited -= OnProcessExited;
            }

            _tab = tab;
            DebugLog.Log(nameof(TerminalControl), "AttachTab: _tab now set to " + _tab?.Title);
            
            // Cached links and the selection refer to the previous buffer's text and positions, so
            // they are dropped before the new buffer is shown.
            CanvasRenderer.ClearLinkCache();
            CanvasRenderer.ClearSelection();
            _pendingUpdateCount = 0;

            if (_tab != null)
            {
                _tab.BufferUpdated += OnBufferUpdated;
                _tab.ProcessExited += OnProcessExited;

                DebugLog.Log(nameof(TerminalControl), $"AttachTab: Setting buffer for tab={_tab.Title}, Buffer.HashCode={_tab.Buffer?.GetHashCode()}");
                CanvasRenderer.SetBuffer(_tab.Buffer);
                DebugLog.Log(nameof(TerminalControl), "AttachTab: SetBuffer complete");

                // The size comes from the current ActualWidth and ActualHeight. Before layout
                // these are small or zero, and the minimums in CalculateTerminalSize give 80x24.
                var (cols, rows) = CalculateTerminalSize();
                // A tab that is not yet running is started at this size, and a running one is
                // resized to it, so the shell always sees this control's dimensions after an
                // attach.
                if (!_tab.IsRunning)
                {
                    DebugLog.Log(nameof(TerminalControl), $"AttachTab: Starting tab with {cols}x{rows}");
                    _tab.Start(cols, rows);
                }
                else
                {
                    DebugLog.Log(nameof(TerminalControl), $"AttachTab: Tab already running, resizing to {cols}x{rows}");
                    _tab.Resize(cols, rows);
                }

                _needsRedraw = true;
                DebugLog.Log(nameof(TerminalControl), "AttachTab: _needsRedraw set to true");
            }

            DebugLog.Log(nameof(TerminalControl), "AttachTab: Calling FocusTerminal");
            FocusTerminal();
            DebugLog.Log(nameof(TerminalControl), "AttachTab: Complete");
        }

        /// <summary>
        /// Drops only the event subscriptions, the tab reference and manual raw mode. The renderer
        /// keeps its current buffer and the timers keep running, but RedrawBuffer does nothing
        /// while _tab is null.
        /// </summary>
        public void DetachTab()
        {
            DebugLog.Log(nameof(TerminalControl), "DetachTab called - current _tab=" + _tab?.Title);
            if (_tab != null)
            {
                _tab.BufferUpdated -= OnBufferUpdated;
                _tab.ProcessExited -= OnProcessExited;
                _tab = null;
                _isRawModeManual = false;
                DebugLog.Log(nameof(TerminalControl), "DetachTab: Tab detached, _tab is now null");
            }
        }

        public event Action<string>? HistoryItemAdded;

        public void ClearOutput()
        {
            // Clears the tab's buffer and every piece of state that points into it: search
            // matches, the match counter, cached links and the selection.
            _tab?.Buffer.Clear();
            _searchMatches.Clear();
            _currentMatchIndex = -1;
            UpdateSearchCount();
            CanvasRenderer.ClearLinkCache();
            CanvasRenderer.ClearSelection();
            _needsRedraw = true;
        }

        /// <summary>
        /// Three paths: simulated typing with the given per-character delay, a full line with a
        /// line ending, or plain text left for the user to edit. The simulated write's result is
        /// not awaited here, so focus returns before the typing finishes.
        /// </summary>
        public void InsertSnippet(string command, bool autoSubmit = false, bool simulateTyping = false, int typingDelayMs = 2)
        {
            if (simulateTyping)
            {
                _tab?.WriteSimulatedAsync(command, autoSubmit, typingDelayMs);
            }
            else if (autoSubmit)
            {
                _tab?.WriteLine(command);
            }
            else
            {
                _tab?.Write(command);
            }
            FocusTerminal();
        }

        /// <summary>
        /// Selecting all of the previous query lets new typing replace it. The search itself runs
        /// from SearchBox_TextChanged.
        /// </summary>
        public void ShowSearch()
        {
            _isSearchVisible = true;
            SearchPanel.Visibility = Visibility.Visible;
            SearchBox.Focus();
            SearchBox.SelectAll();
        }

        /// <summary>
        /// Clears the matches but keeps _lastSearchText. Because OnBufferUpdated checks
        /// _isSearchVisible, new output does not trigger searches while the panel is hidden.
        /// </summary>
        public void HideSearch()
        {
            _isSearchVisible = false;
            SearchPanel.Visibility = Visibility.Collapsed;
            _searchMatches.Clear();
            _currentMatchIndex = -1;
            CanvasRenderer.SetSearchState(_searchMatches, _currentMatchIndex);
            _needsRedraw = true;
            FocusTerminal();
        }

        /// <summary>
        /// Marks the buffer as changed and counts the update for the throttle in the redraw tick.
        /// When the search panel is open, it also re-runs the search so the highlights follow new
        /// output.
        /// </summary>
        private void OnBufferUpdated()
        {
            _needsRedraw = true;
            _contentChanged = true;
            _pendingUpdateCount++;

            // Updates arrive on the console's reader thread, and the search touches controls, so
            // it runs on the UI thread, at most one queued at a time.
            if (_isSearchVisible && !string.IsNullOrEmpty(_lastSearchText) && !_searchQueued)
            {
                _searchQueued = true;
                Dispatcher.BeginInvoke(() =>
                {
                    _searchQueued = false;
                    if (_isSearchVisible) PerformSearch(_lastSearchText);
                });
            }
            _cursorVisible = true;
        }

        /// <summary>
        /// The notice is written into the buffer like any other output. HiddenInput_PreviewKeyDown
        /// restarts a stopped tab when Enter is pressed.
        /// </summary>
        private void OnProcessExited()
        {
            _tab?.Buffer.ProcessOutput("\r\n[Process exited - press Enter to restart]\r\n");
            _needsRedraw = true;
        }

        /// <summary>
        /// Pushes the cursor, scroll offset and search state into the renderer, then sizes and
        /// renders it. The canvas is at least as tall as the viewport, so short output still fills
        /// the area. Its width is ActualWidth minus 20, with a minimum of 400.
        /// </summary>
        private void RedrawBuffer()
        {
            if (_tab?.Buffer == null) return;

            CanvasRenderer.SetCursorVisible(_cursorVisible);
            CanvasRenderer.SetScrollOffset(OutputScroller.VerticalOffset);
            CanvasRenderer.SetSearchState(_searchMatches, _currentMatchIndex);

            var desiredHeight = CanvasRenderer.GetTotalHeight();
            if (desiredHeight < OutputScroller.ViewportHeight)
            {
                desiredHeight = OutputScroller.ViewportHeight;
            }

            CanvasRenderer.Width = Math.Max(ActualWidth - 20, 400);
            CanvasRenderer.Height = desiredHeight;
            CanvasRenderer.Render();

            // Auto-follow: the view jumps to the newest output unless the user is selecting or has
            // scrolled away (including to a search match).
            if (!_isSelecting && !_userScrolledUp)
            {
                OutputScroller.ScrollToEnd();
            }
        }

        /// <summary>
        /// Converts the control's pixel size into a character grid, with minimums of 80 columns and
        /// 24 rows. Example: a 1000x600 control with charWidth 8 and lineHeight 18 gives
        /// (1000-20-10)/8 = 121 columns and (600-20)/18 = 32 rows. At 300 px wide the width is
        /// raised to 400, which gives 50 columns, and that is raised to 80.
        /// </summary>
        private (int cols, int rows) CalculateTerminalSize()
        {
            var charWidth = CanvasRenderer.CharWidth;
            var lineHeight = CanvasRenderer.LineHeight;
            var rightPadding = 10;
            var availableWidth = Math.Max(ActualWidth - 20 - rightPadding, 400);
            var availableHeight = Math.Max(ActualHeight - 20, 200);
            
            var cols = Math.Max((int)(availableWidth / charWidth), 80);
            var rows = Math.Max((int)(availableHeight / lineHeight), 24);
            return (cols, rows);
        }

        /// <summary>
        /// Restarting the timer on every event means a drag-resize sends only the final size, 100
        /// ms after the last change. The redraw happens right away, so the canvas width follows the
        /// window before the shell resizes.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_tab == null) return;
            var (cols, rows) = CalculateTerminalSize();

            _pendingResizeCols = cols;
            _pendingResizeRows = rows;

            _resizeDebounceTimer.Stop();
            _resizeDebounceTimer.Start();
            _needsRedraw = true;
        }

        private void OutputScroller_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click outside the popup's bounds closes it and returns focus to typing. The same
            // press then goes on to start a selection.
            if (HistoryPopupControl.IsOpen)
            {
                var pos = e.GetPosition(HistoryPopupControl);
                var hitBounds = new Rect(0, 0, HistoryPopupControl.ActualWidth, HistoryPopupControl.ActualHeight);
                if (!hitBounds.Contains(pos))
                {
                    HistoryPopupControl.Hide();
                    FocusTerminal();
                }
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _isSelecting = true;
                // The current scroll offset is pushed first so the renderer maps the mouse point
                // onto the right buffer line.
                CanvasRenderer.SetScrollOffset(OutputScroller.VerticalOffset);
                var position = e.GetPosition(CanvasRenderer);
                CanvasRenderer.StartSelection(position);
                _needsRedraw = true;
            }
        }

        private void OutputScroller_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_isSelecting && e.LeftButton == MouseButtonState.Pressed)
            {
                CanvasRenderer.SetScrollOffset(OutputScroller.VerticalOffset);
                var position = e.GetPosition(CanvasRenderer);
                CanvasRenderer.UpdateSelection(position);
                _needsRedraw = true;
            }
        }

        /// <summary>
        /// A click without a drag leaves no selection. In that case focus returns to the hidden
        /// input so typing continues. With a selection, focus is left as it is.
        /// </summary>
        private void OutputScroller_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isSelecting)
            {
                _isSelecting = false;
                CanvasRenderer.EndSelection();
                _needsRedraw = true;
                if (!CanvasRenderer.HasSelection)
                {
                    FocusTerminal();
                }
            }
        }

        private void CanvasRenderer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ctrl+click opens the link under the pointer. The event is marked handled only when a
            // link is found.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                CanvasRenderer.SetScrollOffset(OutputScroller.VerticalOffset);
                var position = e.GetPosition(CanvasRenderer);
                var link = CanvasRenderer.GetLinkAtPoint(position);
                if (link != null)
                {
                    OpenLink(link.Url);
                    e.Handled = true;
                }
            }
        }

        private void OutputScroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The bottom check allows 5 px of slack. With an unchanged extent, the scroll came
            // from the user or from ScrollToVerticalOffset and decides _userScrolledUp directly.
            // When the content grew, reaching the bottom clears the flag, but growth alone never
            // sets it.
            var isAtBottom = OutputScroller.VerticalOffset >= OutputScroller.ScrollableHeight - 5;
            
            CanvasRenderer.SetScrollOffset(OutputScroller.VerticalOffset);
            
            if (e.ExtentHeightChange == 0)
            {
                _userScrolledUp = !isAtBottom;
                _needsRedraw = true;
            }
            else
            {
                if (isAtBottom)
                {
                    _userScrolledUp = false;
                }
            }
        }

        /// <summary>
        /// Web URLs go to the shell's default handler. An existing file opens in Explorer with that
        /// file selected, and an existing folder opens directly. Otherwise the parent folder opens
        /// if it exists, and if it does not, nothing happens. Failures are logged and swallowed so
        /// a bad link cannot break the click.
        /// </summary>
        private void OpenLink(string url)
        {
            try
            {
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                else if (File.Exists(url))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/select,\"{url}\"",
                        UseShellExecute = true
                    });
                }
                else if (Directory.Exists(url))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"\"{url}\"",
                        UseShellExecute = true
                    });
                }
                else
                {
                    var dir = Path.GetDirectoryName(url);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = $"\"{dir}\"",
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "TryOpenLink");
            }
        }

        private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (CanvasRenderer.HasSelection)
            {
                var selectedText = CanvasRenderer.GetSelectedText();
                if (!string.IsNullOrEmpty(selectedText))
                {
                    // Empty selected text is not copied, so the clipboard keeps its earlier
                    // contents.
                    Clipboard.SetText(selectedText);
                }
            }
            FocusTerminal();
        }

        private void PasteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (Clipboard.ContainsText())
            {
                // The clipboard text is written unchanged, including any line breaks it contains.
                _tab?.Write(Clipboard.GetText());
            }
            FocusTerminal();
        }

        private void SelectAllMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CanvasRenderer.SelectAll();
            _needsRedraw = true;
        }

        private void FindMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowSearch();
        }

        private void ClearMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ClearOutput();
            FocusTerminal();
        }

        /// <summary>
        /// Puts the selected text into the tab's output history and raises HistoryItemAdded with
        /// the same text. Nothing happens without a non-empty selection.
        /// </summary>
        private void AddToHistoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (CanvasRenderer.HasSelection)
            {
                var selectedText = CanvasRenderer.GetSelectedText();
                if (!string.IsNullOrEmpty(selectedText))
                {
                    _tab?.AddToOutputHistory(selectedText);
                    HistoryItemAdded?.Invoke(selectedText);
                }
            }
            FocusTerminal();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke in the box re-runs a full search over the buffer.
            PerformSearch(SearchBox.Text);
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves to the next match, Shift+Enter to the previous one, and Escape closes
            // the panel. Each of these is marked handled so the box does not act on the key
            // itself.
            if (e.Key == Key.Enter)
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    NavigateToPrevMatch();
                }
                else
                {
                    NavigateToNextMatch();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                HideSearch();
                e.Handled = true;
            }
        }

        private void SearchPrev_Click(object sender, RoutedEventArgs e)
        {
            NavigateToPrevMatch();
            // Focus goes back to the search box so repeated Enter presses keep working after a
            // button click.
            SearchBox.Focus();
        }

        private void SearchNext_Click(object sender, RoutedEventArgs e)
        {
            NavigateToNextMatch();
            SearchBox.Focus();
        }

        private void SearchClose_Click(object sender, RoutedEventArgs e)
        {
            HideSearch();
        }

        /// <summary>
        /// Case-insensitive, non-overlapping search of every buffer line, scrollback included.
        /// Matching compares invariant lowercase text. After a match, the scan resumes past it, so
        /// "aa" in "aaaa" matches at 0 and 2. The current index survives re-runs, so live updates
        /// do not reset the user's place.
        /// </summary>
        private void PerformSearch(string searchText)
        {
            _searchMatches.Clear();
            _lastSearchText = searchText;

            if (string.IsNullOrEmpty(searchText) || _tab?.Buffer == null)
            {
                _currentMatchIndex = -1;
                UpdateSearchCount();
                CanvasRenderer.SetSearchState(_searchMatches, _currentMatchIndex);
                _needsRedraw = true;
                return;
            }

            var buffer = _tab.Buffer;
            var searchLower = searchText.ToLowerInvariant();

            for (int lineIdx = 0; lineIdx < buffer.Lines.Count; lineIdx++)
            {
                var lineText = buffer.Lines[lineIdx].GetText().ToLowerInvariant();
                var startIdx = 0;

                while ((startIdx = lineText.IndexOf(searchLower, startIdx)) != -1)
                {
                    _searchMatches.Add(new SearchMatch
                    {
                        LineIndex = lineIdx,
                        StartCol = startIdx,
                        Length = searchText.Length
                    });
                    startIdx += searchText.Length;
                }
            }

            // The view scrolls only when a search first finds something. Later re-runs from
            // OnBufferUpdated keep the current index without moving the view. If fewer matches
            // remain, the index is clamped to the last one, or to -1 when none are left.
            if (_searchMatches.Count > 0 && _currentMatchIndex < 0)
            {
                _currentMatchIndex = 0;
                ScrollToCurrentMatch();
            }
            else if (_currentMatchIndex >= _searchMatches.Count)
            {
                _currentMatchIndex = _searchMatches.Count - 1;
            }

            UpdateSearchCount();
            CanvasRenderer.SetSearchState(_searchMatches, _currentMatchIndex);
            _needsRedraw = true;
        }

        /// <summary>
        /// The counter is 1-based, e.g. index 0 of 3 matches shows "1/3". With no matches it shows
        /// "0/0".
        /// </summary>
        private void UpdateSearchCount()
        {
            if (_searchMatches.Count == 0)
            {
                SearchCount.Text = "0/0";
            }
            else
            {
                SearchCount.Text = $"{_currentMatchIndex + 1}/{_searchMatches.Count}";
            }
        }

        private void ScrollToCurrentMatch()
        {
            if (_currentMatchIndex < 0 || _currentMatchIndex >= _searchMatches.Count)
                return;

            var match = _searchMatches[_currentMatchIndex];
            var scrollPosition = match.LineIndex * LineHeight;
            var viewportHeight = OutputScroller.ViewportHeight;
            scrollPosition = Math.Max(0, scrollPosition - viewportHeight / 2);
            OutputScroller.ScrollToVerticalOffset(scrollPosition);
            _userScrolledUp = true;
        }

        private void NavigateToNextMatch()
        {
            if (_searchMatches.Count == 0) return;
            // Wraps at both ends. With 3 matches, next from index 2 goes to 0, and previous from 0
            // gives (0-1+3)%3 = 2.
            _currentMatchIndex = (_currentMatchIndex + 1) % _searchMatches.Count;
            UpdateSearchCount();
            ScrollToCurrentMatch();
            CanvasRenderer.SetSearchState(_searchMatches, _currentMatchIndex);
            _needsRedraw = true;
        }

        private void NavigateToPrevMatch()
        {
            if (_searchMatches.Count == 0) return;
            _currentMatchIndex = (_currentMatchIndex - 1 + _searchMatches.Count) % _searchMatches.Count;
            UpdateSearchCount();
            ScrollToCurrentMatch();
            CanvasRenderer.SetSearchState(_searchMatches, _currentMatchIndex);
            _needsRedraw = true;
        }

        /// <summary>
        /// A preview handler on the control runs before the one on HiddenInput, so Up is caught
        /// here first. It opens the history popup, or forwards the key to the popup when it is
        /// open. Shift and raw mode let the key continue to HiddenInput_PreviewKeyDown, which sends
        /// the cursor sequence.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Up) return;
            
            var withShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            DebugLog.Log(nameof(TerminalControl), $"UserControl_PreviewKeyDown: Up arrow detected - IsRawMode={IsRawMode}, withShift={withShift}, _tab={_tab?.Title}");
            
            if (_tab == null || !_tab.IsRunning)
            {
                DebugLog.Log(nameof(TerminalControl), "UserControl_PreviewKeyDown: Tab not available or not running");
                return;
            }
            
            if (IsRawMode || withShift)
            {
                DebugLog.Log(nameof(TerminalControl), "UserControl_PreviewKeyDown: Raw mode or shift - letting event propagate");
                return;
            }
            
            if (HistoryPopupControl.IsOpen)
            {
                DebugLog.Log(nameof(TerminalControl), "UserControl_PreviewKeyDown: History popup open - delegating to popup");
                // A key the popup does not consume is left unhandled and continues to the next
                // handler.
                if (HistoryPopupControl.HandleKeyDown(e.Key))
                {
                    e.Handled = true;
                }
                return;
            }
            
            DebugLog.Log(nameof(TerminalControl), "UserControl_PreviewKeyDown: Showing history popup");
            ShowHistoryPopup();
            e.Handled = true;
        }

        /// <summary>
        /// Translates non-text keys into bytes for the shell. Printable characters arrive
        /// separately through HiddenInput_PreviewTextInput. The order matters: popup first, then
        /// Ctrl+F, the restart on Enter, swallowing keys while stopped, the raw-mode toggle, Ctrl
        /// combinations, and finally named keys.
        /// </summary>
        private void HiddenInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (HiddenInput.Text.Length > 0)
            {
                HiddenInput.Clear();
            }

            if (_tab == null) return;

            if (HistoryPopupControl.IsOpen)
            {
                if (HistoryPopupControl.HandleKeyDown(e.Key))
                {
                    e.Handled = true;
                    return;
                }
                // Any key the popup does not consume closes it, and the key is then handled as
                // normal input.
                HistoryPopupControl.Hide();
            }

            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ShowSearch();
                e.Handled = true;
                return;
            }

            _cursorVisible = true;
            _userScrolledUp = false;

            // Enter on a stopped tab clears the old output, including the exit notice, and starts
            // the tab again at the current size.
            if (!_tab.IsRunning && e.Key == Key.Enter)
            {
                var (cols, rows) = CalculateTerminalSize();
                _tab.Buffer.Clear();
                _tab.Start(cols, rows);
                e.Handled = true;
                return;
            }

            // Every other key is swallowed while the process is stopped, so nothing is written to
            // a closed tab.
            if (!_tab.IsRunning)
            {
                e.Handled = true;
                return;
            }

            var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            var alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

            if (ctrl && shift && e.Key == Key.R)
            {
                _isRawModeManual = !_isRawModeManual;
                e.Handled = true;
                return;
            }

            // Ctrl+T, Ctrl+W, Ctrl+Tab and Ctrl+Shift+N return without being marked handled, so
            // they continue routing to other handlers instead of reaching the shell.
            if (ctrl && !alt)
            {
                if (e.Key == Key.T || e.Key == Key.W || e.Key == Key.Tab)
                {
                    return;
                }

                if (e.Key == Key.N && shift)
                {
                    return;
                }

                // Ctrl plus a letter sends the ASCII control byte equal to the letter's place in
                // the alphabet, e.g. Ctrl+D sends 4 and Ctrl+Z sends 26. Keys not listed set
                // handled to false and fall through to the named-key switch.
                var handled = true;
                switch (e.Key)
                {
                    // With a selection, Ctrl+C copies and clears it instead of interrupting.
                    // Without one it sends byte 3 to the shell.
                    case Key.C:
                        if (CanvasRenderer.HasSelection)
                        {
                            var selectedText = CanvasRenderer.GetSelectedText();
                            if (!string.IsNullOrEmpty(selectedText))
                            {
                                Clipboard.SetText(selectedText);
                                CanvasRenderer.ClearSelection();
                                _needsRedraw = true;
                            }
                        }
                        else
                        {
                            _tab.Write("\x03");
                        }
                        break;
                    // Ctrl+V pastes as text instead of sending its control byte.
                    case Key.V:
                        if (Clipboard.ContainsText())
                        {
                            _tab.Write(Clipboard.GetText());
                        }
                        break;
                    case Key.A:
                        _tab.Write("\x01");
                        break;
                    case Key.B:
                        _tab.Write("\x02");
                        break;
                    case Key.D:
                        _tab.Write("\x04");
                        break;
                    case Key.E:
                        _tab.Write("\x05");
                        break;
                    case Key.G:
                        _tab.Write("\x07");
                        break;
                    case Key.H:
                        _tab.Write("\x08");
                        break;
                    case Key.I:
                        _tab.Write("\t");
                        break;
                    case Key.J:
                        _tab.Write("\n");
                        break;
                    case Key.K:
                        _tab.Write("\x0B");
                        break;
                    case Key.L:
                        _tab.Write("\x0C");
                        break;
                    case Key.M:
                        _tab.Write("\r");
                        break;
                    case Key.N:
                        _tab.Write("\x0E");
                        break;
                    case Key.O:
                        _tab.Write("\x0F");
                        break;
                    case Key.P:
                        _tab.Write("\x10");
                        break;
                    case Key.Q:
                        _tab.Write("\x11");
                        break;
                    case Key.R:
                        _tab.Write("\x12");
                        break;
                    case Key.S:
                        _tab.Write("\x13");
                        break;
                    case Key.U:
                        _tab.Write("\x15");
                        break;
                    case Key.X:
                        _tab.Write("\x18");
                        break;
                    case Key.Y:
                        _tab.Write("\x19");
                        break;
                    case Key.Z:
                        _tab.Write("\x1A");
                        break;
                    default:
                        handled = false;
                        break;
                }

                // Ctrl combinations not mapped above fall through, so for example Ctrl+Enter still
                // sends a carriage return below.
                if (handled)
                {
                    e.Handled = true;
                    return;
                }
            }

            switch (e.Key)
            {
                // Enter sends a carriage return alone, as a terminal key would.
                case Key.Enter:
                    _tab.Write("\r");
                    e.Handled = true;
                    break;
                // With a selection, Backspace deletes the selected input instead of one character,
                // using an async helper whose task is not awaited. If the renderer reports no
                // deletable range, the selection is dropped and a single backspace (byte 8) is
                // sent.
                case Key.Back:
                    if (CanvasRenderer.HasSelection)
                    {
                        if (IsRawMode)
                        {
                            var rawInfo = CanvasRenderer.GetSelectionDeleteInfoRawMode();
                            if (rawInfo.HasValue)
                            {
                                var (selectionLength, leftArrowsFromEnd) = rawInfo.Value;
                                CanvasRenderer.ClearSelection();
                                e.Handled = true;
                                _ = SendSelectionDeleteRawModeAsync(leftArrowsFromEnd, selectionLength);
                                break;
                            }
                        }
                        else
                        {
                            var deleteInfo = CanvasRenderer.GetSelectionDeleteInfo();
                            if (deleteInfo.HasValue)
                            {
                                var (selectionLength, selectionOffset) = deleteInfo.Value;
                                CanvasRenderer.ClearSelection();
                                e.Handled = true;
                                _ = SendSelectionDeleteAsync(selectionOffset, selectionLength);
                                break;
                            }
                        }
                        CanvasRenderer.ClearSelection();
                    }
                    _tab.Write("\x08");
                    e.Handled = true;
                    break;
                case Key.Tab:
                    _tab.Write("\t");
                    e.Handled = true;
                    break;
                case Key.Escape:
                    _tab.Write("\x1B");
                    e.Handled = true;
                    break;
                case Key.Space:
                    _tab.Write(" ");
                    e.Handled = true;
                    break;
                // Reached only when the control-level handler let Up through, for example with
                // Shift or in raw mode. Shift uses the xterm modifier form, where parameter 2
                // means Shift.
                case Key.Up:
                    DebugLog.Log(nameof(TerminalControl), $"Key.Up pressed - IsRawMode={IsRawMode}, withShift={shift}, _tab={_tab?.Title}");
                    if (IsRawMode || shift)
                    {
                        DebugLog.Log(nameof(TerminalControl), "Key.Up: Passing through to shell (raw mode or shift)");
                        _tab.Write(shift ? "\x1B[1;2A" : "\x1B[A");
                    }
                    else
                    {
                        DebugLog.Log(nameof(TerminalControl), "Key.Up: Calling ShowHistoryPopup()");
                        ShowHistoryPopup();
                    }
                    e.Handled = true;
                    break;
                case Key.Down:
                    // The plain arrow keys send ESC [ A to D, and Shift inserts ";2" in the same
                    // way as for Up.
                    _tab.Write(shift ? "\x1B[1;2B" : "\x1B[B");
                    e.Handled = true;
                    break;
                case Key.Right:
                    _tab.Write(shift ? "\x1B[1;2C" : "\x1B[C");
                    e.Handled = true;
                    break;
                case Key.Left:
                    _tab.Write(shift ? "\x1B[1;2D" : "\x1B[D");
                    e.Handled = true;
                    break;
                case Key.Home:
                    _tab.Write("\x1B[H");
                    e.Handled = true;
                    break;
                case Key.End:
                    _tab.Write("\x1B[F");
                    e.Handled = true;
                    break;
                case Key.Insert:
                    _tab.Write("\x1B[2~");
                    e.Handled = true;
                    break;
                // Delete with a selection moves left by the offset in one sequence and then
                // backspaces over the selection, all in one write. Example: offset 3 and length 5
                // give ESC[3D followed by five backspaces. Without a selection it sends the VT
                // delete key sequence.
                case Key.Delete:
                    if (CanvasRenderer.HasSelection)
                    {
                        var deleteInfo = CanvasRenderer.GetSelectionDeleteInfo();
                        if (deleteInfo.HasValue)
                        {
                            var (selectionLength, selectionOffset) = deleteInfo.Value;
                            var deleteSeq = new StringBuilder();
                            if (selectionOffset > 0)
                            {
                                deleteSeq.Append($"\x1B[{selectionOffset}D");
                            }
                            deleteSeq.Append(new string('\b', selectionLength));
                            _tab.Write(deleteSeq.ToString());
                            CanvasRenderer.ClearSelection();
                            e.Handled = true;
                            break;
                        }
                        CanvasRenderer.ClearSelection();
                    }
                    _tab.Write("\x1B[3~");
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    _tab.Write("\x1B[5~");
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    _tab.Write("\x1B[6~");
                    e.Handled = true;
                    break;
                // F1 to F4 use the ESC O forms, and F5 to F12 use the VT tilde codes, which skip
                // 16 and 22.
                case Key.F1:
                    _tab.Write("\x1BOP");
                    e.Handled = true;
                    break;
                case Key.F2:
                    _tab.Write("\x1BOQ");
                    e.Handled = true;
                    break;
                case Key.F3:
                    _tab.Write("\x1BOR");
                    e.Handled = true;
                    break;
                case Key.F4:
                    _tab.Write("\x1BOS");
                    e.Handled = true;
                    break;
                case Key.F5:
                    _tab.Write("\x1B[15~");
                    e.Handled = true;
                    break;
                case Key.F6:
                    _tab.Write("\x1B[17~");
                    e.Handled = true;
                    break;
                case Key.F7:
                    _tab.Write("\x1B[18~");
                    e.Handled = true;
                    break;
                case Key.F8:
                    _tab.Write("\x1B[19~");
                    e.Handled = true;
                    break;
                case Key.F9:
                    _tab.Write("\x1B[20~");
                    e.Handled = true;
                    break;
                case Key.F10:
                    _tab.Write("\x1B[21~");
                    e.Handled = true;
                    break;
                case Key.F11:
                    _tab.Write("\x1B[23~");
                    e.Handled = true;
                    break;
                case Key.F12:
                    _tab.Write("\x1B[24~");
                    e.Handled = true;
                    break;
                default:
                    // Lone modifier, lock and system keys are swallowed so they produce no input.
                    // Other keys not listed stay unhandled and may still arrive as text through
                    // PreviewTextInput.
                    if (e.Key == Key.LeftShift || e.Key == Key.RightShift ||
                        e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl ||
                        e.Key == Key.LeftAlt || e.Key == Key.RightAlt ||
                        e.Key == Key.LWin || e.Key == Key.RWin ||
                        e.Key == Key.System ||
                        e.Key == Key.Apps ||
                        e.Key == Key.CapsLock ||
                        e.Key == Key.NumLock ||
                        e.Key == Key.Scroll ||
                        e.Key == Key.PrintScreen ||
                        e.Key == Key.Pause)
                    {
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Moves the shell cursor by offset and then backspaces over the selection. A positive
        /// offset moves left and a negative one moves right. Arrows go out in writes of at most 50
        /// with a 2 ms pause between them. Example: offset 120 sends 50, 50 and 20 arrows with two
        /// pauses. The builder capacity of chunk*3 fits the 3-character arrow sequence.
        /// </summary>
        private async Task SendSelectionDeleteAsync(int offset, int backspaceCount)
        {
            var arrowKey = offset >= 0 ? "\x1B[D" : "\x1B[C";
            var numArrows = Math.Abs(offset);
            const int maxPerChunk = 50;

            var remaining = numArrows;
            while (remaining > 0)
            {
                var chunk = Math.Min(remaining, maxPerChunk);
                var arrowSeq = new StringBuilder(chunk * 3);
                for (int i = 0; i < chunk; i++)
                {
                    arrowSeq.Append(arrowKey);
                }
                _tab!.Write(arrowSeq.ToString());
                remaining -= chunk;
                if (remaining > 0)
                {
                    await Task.Delay(2);
                }
            }

            _tab!.Write(new string('\b', backspaceCount));
            await Task.Delay(1);
        }

        /// <summary>
        /// Same delete, then writes textToType as a single string when it is not empty.
        /// </summary>
        private async Task SendSelectionDeleteAsync(int offset, int backspaceCount, string textToType)
        {
            await SendSelectionDeleteAsync(offset, backspaceCount);
            if (!string.IsNullOrEmpty(textToType))
            {
                _tab!.Write(textToType);
            }
        }

        /// <summary>
        /// Used when typing replaces a selection. Characters typed during the delete are replayed
        /// in one write afterwards. The finally block clears the buffer and the flag even if a
        /// write throws, so input is not left diverted.
        /// </summary>
        private async Task SendSelectionDeleteWithBufferAsync(int offset, int backspaceCount)
        {
            try
            {
                await SendSelectionDeleteAsync(offset, backspaceCount);
                if (_pendingInputBuffer.Length > 0)
                {
                    _tab!.Write(_pendingInputBuffer.ToString());
                }
            }
            finally
            {
                _pendingInputBuffer.Clear();
                _isProcessingSelectionDelete = false;
            }
        }

        /// <summary>
        /// Slower, paced variant for raw mode. It sends control byte 5 and waits 30 ms. It then
        /// sends one fewer left arrows than leftArrowsFromEnd (never negative) and one backspace
        /// per selected character, each 10 ms apart. Example: leftArrowsFromEnd 4 and length 3 give
        /// 3 arrows and 3 backspaces over about 120 ms.
        /// </summary>
        private async Task SendSelectionDeleteRawModeAsync(int leftArrowsFromEnd, int backspaceCount)
        {
            _tab!.Write("\x05");
            await Task.Delay(30);

            var arrowCount = Math.Max(0, leftArrowsFromEnd - 1);
            for (int i = 0; i < arrowCount; i++)
            {
                _tab.Write("\x1B[D");
                await Task.Delay(10);
            }

            await Task.Delay(30);
            for (int i = 0; i < backspaceCount; i++)
            {
                _tab.Write("\b");
                await Task.Delay(10);
            }
        }

        /// <summary>
        /// After the raw delete it waits another 50 ms, then replays buffered characters one at a
        /// time, 30 ms apart. The finally block restores normal input even if a write fails.
        /// </summary>
        private async Task SendSelectionDeleteWithBufferRawModeAsync(int leftArrowsFromEnd, int backspaceCount)
        {
            try
            {
                await SendSelectionDeleteRawModeAsync(leftArrowsFromEnd, backspaceCount);
                await Task.Delay(50);
                if (_pendingInputBuffer.Length > 0)
                {
                    var bufferedInput = _pendingInputBuffer.ToString();
                    foreach (var c in bufferedInput)
                    {
                        _tab!.Write(c.ToString());
                        await Task.Delay(30);
                    }
                }
            }
            finally
            {
                _pendingInputBuffer.Clear();
                _isProcessingSelectionDelete = false;
            }
        }

        public void SetRawMode(bool enabled)
        {
            _isRawModeManual = enabled;
        }

        /// <summary>
        /// Returns the effective mode, which stays true while the buffer is on the alternate screen
        /// even after manual raw mode is turned off.
        /// </summary>
        public bool ToggleRawMode()
        {
            _isRawModeManual = !_isRawModeManual;
            return IsRawMode;
        }

        /// <summary>
        /// Public entry for Up that does not look at Shift. In raw mode it sends the plain
        /// cursor-up sequence, and otherwise it opens the history popup.
        /// </summary>
        public void HandleUpArrowKey()
        {
            DebugLog.Log(nameof(TerminalControl), $"HandleUpArrowKey called - IsRawMode={IsRawMode}, _tab={_tab?.Title}");
            if (_tab == null || !_tab.IsRunning)
            {
                DebugLog.Log(nameof(TerminalControl), "HandleUpArrowKey: Tab not available or not running");
                return;
            }
            if (IsRawMode)
            {
                DebugLog.Log(nameof(TerminalControl), "HandleUpArrowKey: Raw mode - passing to shell");
                _tab.Write("\x1B[A");
                return;
            }
            DebugLog.Log(nameof(TerminalControl), "HandleUpArrowKey: Showing history popup");
            ShowHistoryPopup();
        }

        /// <summary>
        /// Receives all printable input. Marking the event handled first keeps the TextBox from
        /// inserting the text, and the text goes to the shell instead.
        /// </summary>
        private void HiddenInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = true;
            if (_tab == null || !_tab.IsRunning)
            {
                HiddenInput.Clear();
                return;
            }

            _cursorVisible = true;

            if (!string.IsNullOrEmpty(e.Text))
            {
                // While a selection replacement is still sending, new text is queued so it follows
                // the deleting keystrokes.
                if (_isProcessingSelectionDelete)
                {
                    _pendingInputBuffer.Append(e.Text);
                    HiddenInput.Clear();
                    return;
                }

                // Typing over a selection replaces it: the first character is queued and the
                // delete starts. If the renderer reports no deletable range, the selection is
                // dropped and the text is written normally.
                if (CanvasRenderer.HasSelection)
                {
                    if (IsRawMode)
                    {
                        var rawInfo = CanvasRenderer.GetSelectionDeleteInfoRawMode();
                        if (rawInfo.HasValue)
                        {
                            var (selectionLength, leftArrowsFromEnd) = rawInfo.Value;
                            CanvasRenderer.ClearSelection();
                            _isProcessingSelectionDelete = true;
                            _pendingInputBuffer.Clear();
                            _pendingInputBuffer.Append(e.Text);
                            _ = SendSelectionDeleteWithBufferRawModeAsync(leftArrowsFromEnd, selectionLength);
                            HiddenInput.Clear();
                            return;
                        }
                    }
                    else
                    {
                        var deleteInfo = CanvasRenderer.GetSelectionDeleteInfo();
                        if (deleteInfo.HasValue)
                        {
                            var (selectionLength, selectionOffset) = deleteInfo.Value;
                            CanvasRenderer.ClearSelection();
                            _isProcessingSelectionDelete = true;
                            _pendingInputBuffer.Clear();
                            _pendingInputBuffer.Append(e.Text);
                            _ = SendSelectionDeleteWithBufferAsync(selectionOffset, selectionLength);
                            HiddenInput.Clear();
                            return;
                        }
                    }
                    CanvasRenderer.ClearSelection();
                }

                _tab.Write(e.Text);
            }

            HiddenInput.Clear();
        }

        /// <summary>
        /// Discards any text that reaches the box despite the preview handlers, keeping it empty so
        /// no stray text builds up there.
        /// </summary>
        private void HiddenInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (HiddenInput.Text.Length > 0)
            {
                HiddenInput.Clear();
            }
        }
    }
}
