using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;
using CyvaNor.History;
using CyvaNor.Utilities;

namespace CyvaNor.Terminal;

/// <summary>
/// Owns one shell session: the pseudo console, the screen buffer, and the typed-input tracking used
/// for shared history and auto-naming. Only Id, Title, IsManuallyNamed, WorkingDirectory and Shell
/// are serialized; console, buffer and per-tab history are rebuilt at runtime.
/// </summary>
public class TerminalTab : IDisposable
{
    private const string LogClass = "TerminalTab";

    private PseudoConsole? _console;
    private bool _disposed;
    private bool _hasAutoNamed;
    /// <summary>
    /// Kept across Write calls, so an escape sequence split between two writes is still skipped.
    /// </summary>
    private bool _inEscapeSequence;
    private bool _hasRenderIssues;

    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    [JsonPropertyName("title")]
    public string Title { get; set; } = "Terminal";

    /// <summary>
    /// Indicates whether the tab title was manually renamed by the user.
    /// When true, automatic title updates (e.g. from command input) will not override the title.
    /// </summary>
    [JsonPropertyName("isManuallyNamed")]
    public bool IsManuallyNamed { get; set; }

    [JsonPropertyName("workingDirectory")]
    public string WorkingDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Shell to use for this tab. Null uses the default TerminalSettings.Shell.
    /// Examples: "pwsh.exe", "cmd.exe", "wsl.exe -d Ubuntu"
    /// </summary>
    [JsonPropertyName("shell")]
    public string? Shell { get; set; }

    /// <summary>
    /// Per-tab output history for the History panel.
    /// This is a UI-only feature and is NOT saved or restored.
    /// </summary>
    [JsonIgnore]
    public ObservableCollection<HistoryItem> OutputHistory { get; } = new();

    [JsonIgnore]
    public PseudoConsole? Console => _console;

    [JsonIgnore]
    public bool IsRunning => _console?.IsRunning ?? false;

    [JsonIgnore]
    public TerminalBuffer Buffer { get; private set; }

    /// <summary>
    /// Indicates whether the terminal has render issues triggered by the render health watchdog.
    /// Used for UI indicators.
    /// </summary>
    [JsonIgnore]
    public bool HasRenderIssues => _hasRenderIssues;

    public event Action? BufferUpdated;
    public event Action? ProcessExited;

    /// <summary>
    /// Raised when the tab title changes automatically (e.g. from the first entered command).
    /// The UI layer handles this by updating the VM's Title property.
    /// </summary>
    public event Action? TitleChanged;

    /// <summary>
    /// Raised when the render health state changes (healthy ↔ issues detected).
    /// Parameter is true when issues are detected.
    /// </summary>
    public event Action<bool>? RenderHealthChanged;

    /// <summary>
    /// Holds the characters typed since the last Enter; cleared on Enter and on Ctrl+U.
    /// </summary>
    private readonly StringBuilder _currentInput = new();
    /// <summary>
    /// These defaults match the Start parameter defaults, so the buffer built in the constructor
    /// already has the size Start would use.
    /// </summary>
    private int _columns = 120;
    private int _rows = 30;
    /// <summary>
    /// The size the console was last started or resized with; Resize measures a change from it.
    /// </summary>
    private int _consoleColumns = 120;
    private int _consoleRows = 30;

    public TerminalTab()
    {
        Buffer = new TerminalBuffer(_columns, _rows);
        DebugLog.LogEvent(LogClass, "TabCreated", $"Id={Id}, Title={Title}");
    }

    public TerminalTab(string title, string workingDirectory, string? shell = null) : this()
    {
        Title = title;
        WorkingDirectory = workingDirectory;
        Shell = shell;
        DebugLog.LogState(LogClass, $"Tab configured: Title={title}, WorkingDirectory={workingDirectory}, Shell={shell ?? "default"}");
    }

    public void Start(int columns = 120, int rows = 30)
    {
        DebugLog.LogMethodEntry(LogClass, "Start", $"columns={columns}, rows={rows}, Id={Id}");
        try
        {
            // Start does nothing while the shell runs. A stopped console is unhooked before
            // disposal so that late events from it cannot reach this tab.
            if (_console != null && _console.IsRunning)
            {
                DebugLog.LogState(LogClass, "Start aborted - console already running");
                DebugLog.LogMethodExit(LogClass, "Start", "already running");
                return;
            }

            if (_console != null)
            {
                DebugLog.LogState(LogClass, "Cleaning up existing non-running console");
                _console.OutputReceived -= OnOutputReceived;
                _console.ProcessExited -= OnProcessExited;
                _console.Dispose();
                _console = null;
            }

            // The buffer is sized before the console starts, so the first output lands at the
            // requested size.
            _columns = columns;
            _rows = rows;
            _consoleColumns = columns;
            _consoleRows = rows;
            Buffer.Resize(columns, rows);

            _console = new PseudoConsole();
            // Handlers are attached before Start so that early output or an immediate exit is not
            // missed.
            _console.OutputReceived += OnOutputReceived;
            _console.ProcessExited += OnProcessExited;

            DebugLog.LogState(LogClass, $"Starting PseudoConsole: WorkingDirectory={WorkingDirectory}, Shell={Shell ?? "default"}");
            _console.Start(columns, rows, WorkingDirectory, Shell);
            DebugLog.LogEvent(LogClass, "TabStarted", $"Id={Id}, Title={Title}");
            DebugLog.LogMethodExit(LogClass, "Start", "success");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, $"TerminalTab.Start (Id={Id})");
            throw;
        }
    }

    private void OnOutputReceived(string text)
    {
        // Feed all output to the buffer
        Buffer.ProcessOutput(text);
        DebugLog.LogEvent(LogClass, "BufferUpdated", $"Id={Id}, OutputLength={text.Length}");
        BufferUpdated?.Invoke();
    }

    private void OnProcessExited()
    {
        DebugLog.LogEvent(LogClass, "ProcessExited", $"Id={Id}, Title={Title}");
        ProcessExited?.Invoke();
    }

    /// <summary>
    /// Write text to the terminal's PTY.
    /// Tracks command input for history recording and auto-names the tab from the first command.
    /// </summary>
    public void Write(string text)
    {
        DebugLog.LogMethodEntry(LogClass, "Write", $"Id={Id}, TextLength={text?.Length ?? 0}");
        try
        {
            // Input goes to the shell first. Tracking still runs when no console exists.
            _console?.Write(text);

            // Track command input for history recording
            foreach (var ch in text)
            {
                // Handle escape sequences
                if (ch == (char)27)
                {
                    _inEscapeSequence = true;
                    continue;
                }
                if (_inEscapeSequence)
                {
                    // End of escape sequence: letter, or the tilde of keys such as Delete and Home
                    if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || ch == '~')
                    {
                        _inEscapeSequence = false;
                    }
                    continue;
                }

                // Handle Enter - record command
                if (ch == '\r' || ch == '\n')
                {
                    var command = _currentInput.ToString().Trim();
                    if (!string.IsNullOrEmpty(command))
                    {
                        // The command is recorded under the current title before auto-naming. The
                        // first command therefore carries the previous title.
                        SharedHistoryManager.Instance.RecordCommand(Id, Title, command);

                        // Auto-name: first non-empty command becomes the tab title (once per tab)
                        if (!IsManuallyNamed && !_hasAutoNamed)
                        {
                            AutoNameFromCommand(command);
                        }
                    }
                    _currentInput.Clear();
                    continue;
                }

                // Handle backspace
                if (ch == (char)8)
                {
                    if (_currentInput.Length > 0)
                        _currentInput.Length--;
                    continue;
                }

                // Handle Ctrl+U (clear line)
                if (ch == (char)21)
                {
                    _currentInput.Clear();
                    continue;
                }

                // Regular printable character — append to command accumulator
                if (ch >= ' ')
                    _currentInput.Append(ch);
            }
            DebugLog.LogMethodExit(LogClass, "Write", "");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, $"TerminalTab.Write (Id={Id})");
            throw;
        }
    }

    /// <summary>
    /// Sets the tab title from the first meaningful command (once per tab).
    /// </summary>
    private void AutoNameFromCommand(string command)
    {
        // Parse first token, stripping any argument or flag
        var parts = command.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return;

        // Only the first token counts. For example, "git status" gives "git" and then "Git".
        var exeName = parts[0].ToLowerInvariant();

        // Strip path and common extensions
        if (exeName.EndsWith(".exe") || exeName.EndsWith(".bat") || exeName.EndsWith(".cmd"))
            exeName = Path.GetFileNameWithoutExtension(exeName);

        // Capitalize first letter
        if (exeName.Length > 0)
            exeName = char.ToUpper(exeName[0]) + exeName[1..];

        var oldTitle = Title;
        Title = exeName;
        // This is never reset, not even by Start, so a tab auto-names at most once in its
        // lifetime.
        _hasAutoNamed = true;
        DebugLog.LogEvent(LogClass, "TitleChanged", $"Id={Id}, OldTitle={oldTitle}, NewTitle={Title}, Source=AutoName");
        TitleChanged?.Invoke();
    }

    /// <summary>
    /// Write text to the terminal's PTY followed by a line ending. Used by the QuickPanel to execute commands.
    /// Does not auto-name tabs.
    /// </summary>
    public void WriteLine(string command)
    {
        DebugLog.LogMethodEntry(LogClass, "WriteLine", $"Id={Id}, Command={command}");
        try
        {
            // This bypasses Write's tracking, so QuickPanel commands are neither recorded nor used
            // for naming.
            if (string.IsNullOrEmpty(command))
            {
                DebugLog.LogMethodExit(LogClass, "WriteLine", "empty command");
                return;
            }

            _console?.WriteLine(command);
            DebugLog.LogMethodExit(LogClass, "WriteLine", "success");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, $"TerminalTab.WriteLine (Id={Id})");
            throw;
        }
    }

    /// <summary>
    /// Simulates typing text into the terminal as if from a keyboard.
    /// Supports optional auto-submit via a single CR at the end.
    /// </summary>
    /// <param name="text">Text to type</param>
    /// <param name="autoSubmit">If true, append Enter at the end</param>
    /// <param name="delayMs">Delay between characters in milliseconds (default 2ms)</param>
    public async Task WriteSimulatedAsync(string text, bool autoSubmit = false, int delayMs = 2)
    {
        // Kept in a local, so closing the tab during a delay below leaves writes to the closed
        // console, which drops them.
        var console = _console;
        if (string.IsNullOrEmpty(text) || console == null)
            return;

        // Normalize CRLF to LF - prevents double Enter on multi-line commands
        text = text.Replace("\r\n", "\n").Replace("\r", "\n");

        // Type each character with delay
        foreach (var ch in text)
        {
            // Each character is written and then delayed on its own. The total time is at least
            // the length times delayMs; for example, 500 characters at 2 ms take at least 1 s.
            // This path also skips Write's history tracking.
            if (ch == '\n')
            {
                // Send Enter as LF (0x0A) for PowerShell PSReadLine
                console.Write("\n");
                await Task.Delay(delayMs);
            }
            else
            {
                console.Write(ch.ToString());
                await Task.Delay(delayMs);
            }
        }

        // Auto-submit: single CR only if requested (no LF)
        if (autoSubmit)
        {
            await Task.Delay(50); // Small pause before Enter
            console.Write("\r");  // CR only, not LF
        }
    }

    /// <summary>
    /// Send a special key to the terminal.
    /// </summary>
    public void SendKey(ConsoleKey key)
    {
        _console?.SendKey(key);
    }

    /// <summary>
    /// Resize the terminal buffer. The PseudoConsole is only notified of significant resizes,
    /// because reflow on small resizes garbles TUI content.
    /// </summary>
    public void Resize(int columns, int rows)
    {
        DebugLog.LogMethodEntry(LogClass, "Resize", $"Id={Id}, columns={columns}, rows={rows}");
        try
        {
            // An unchanged size returns before the buffer is touched.
            if (columns == _columns && rows == _rows)
            {
                DebugLog.LogMethodExit(LogClass, "Resize", "no change");
                return;
            }

            var oldColumns = _columns;
            var oldRows = _rows;
            _columns = columns;
            _rows = rows;
            Buffer.Resize(columns, rows);
            DebugLog.LogState(LogClass, $"Buffer resized: {oldColumns}x{oldRows} -> {columns}x{rows}");

            // Significant resize (double-click full screen / restore): notify ConPTY.
            // Minor resize (column drag): skip — ConPTY clears on resize during drag.
            bool isSignificantResize = Math.Abs(columns - _consoleColumns) >= 2 || Math.Abs(rows - _consoleRows) >= 2;
            if (isSignificantResize)
            {
                // With no console yet, only the buffer changes. Start later passes the stored
                // size.
                _console?.Resize(columns, rows);
                _consoleColumns = columns;
                _consoleRows = rows;
                DebugLog.LogState(LogClass, "Console notified of significant resize");
            }
            else
            {
                DebugLog.LogState(LogClass, "Console not notified (minor resize)");
            }
            DebugLog.LogMethodExit(LogClass, "Resize", "success");
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, $"TerminalTab.Resize (Id={Id})");
            throw;
        }
    }

    public void Close()
    {
        DebugLog.LogMethodEntry(LogClass, "Close", $"Id={Id}, Title={Title}");
        Dispose();
        DebugLog.LogMethodExit(LogClass, "Close", "");
    }

    /// <summary>
    /// Adds a command to this tab's output history (UI-only, not persisted).
    /// Duplicates are handled by HistoryPanel (move-to-top promotion).
    /// </summary>
    public void AddToOutputHistory(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Id and Title are captured now; a later rename does not update existing items.
        var item = new HistoryItem(text.Trim(), Id, Title);
        // Insert at start - HistoryPanel UI handles duplicate promotion (move to top)
        OutputHistory.Insert(0, item);

        // Only the 100 newest entries are kept, and the oldest are dropped from the end.
        while (OutputHistory.Count > 100)
        {
            OutputHistory.RemoveAt(OutputHistory.Count - 1);
        }
    }

    /// <summary>
    /// Updates the render health state and raises the RenderHealthChanged event
    /// when the state changes. Called by the watchdog system.
    /// </summary>
    public void SetRenderHealth(bool isHealthy)
    {
        // The flag is the inverse of the argument. The event fires only on a change, so repeating
        // the same state raises nothing.
        var newState = !isHealthy;
        if (_hasRenderIssues != newState)
        {
            _hasRenderIssues = newState;
            DebugLog.LogEvent(LogClass, "RenderHealthChanged", $"Id={Id}, HasIssues={newState}");
            RenderHealthChanged?.Invoke(newState);
        }
    }

    public void Dispose()
    {
        DebugLog.LogMethodEntry(LogClass, "Dispose", $"Id={Id}, Title={Title}");
        try
        {
            // Dispose is idempotent: Close, explicit calls and the finalizer all end up here.
            if (_disposed)
            {
                DebugLog.LogState(LogClass, "Already disposed, skipping");
                DebugLog.LogMethodExit(LogClass, "Dispose", "already disposed");
                return;
            }

            // The flag is set before cleanup, so a failure partway through is not retried by a
            // later call.
            _disposed = true;

            if (_console != null)
            {
                DebugLog.LogState(LogClass, "Disposing PseudoConsole");
                _console.OutputReceived -= OnOutputReceived;
                _console.ProcessExited -= OnProcessExited;
                _console.Dispose();
                _console = null;
            }

            DebugLog.LogEvent(LogClass, "TabStopped", $"Id={Id}, Title={Title}");
            GC.SuppressFinalize(this);
            DebugLog.LogMethodExit(LogClass, "Dispose", "success");
        }
        catch (Exception ex)
        {
            // Unlike the other methods, this logs and does not rethrow, so Dispose never throws,
            // including from the finalizer.
            DebugLog.LogException(ex, $"TerminalTab.Dispose (Id={Id})");
        }
    }

    /// <summary>
    /// This runs only when Dispose was never called, because Dispose suppresses finalization.
    /// </summary>
    ~TerminalTab()
    {
        DebugLog.Log(LogClass, $"Finalizer called for tab Id={Id}");
        Dispose();
    }
}
