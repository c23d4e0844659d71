/*
 * Lets one process in a session act as the primary instance. A named mutex decides which process
 * is first, and that process runs a named-pipe server on a thread-pool task. The server receives
 * InstanceCommand objects as JSON and raises CommandReceived. Later processes pass their command
 * with SendCommandToFirstInstance. The first instance calls TryAcquire, then StartPipeServer, and
 * at shutdown Dispose, which stops the server and releases the mutex. IsOtherInstanceRunning looks
 * for the mutex without creating it, so it can run before TryAcquire.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using CyvaNor.Utilities;

namespace CyvaNor.Settings;

/// <summary>
/// Represents a command to be passed from subsequent instances to the first instance.
/// </summary>
public class InstanceCommand
{
    /// <summary>
    /// Both ends serialize with System.Text.Json default options, so property names are matched
    /// case-sensitively and an unset property arrives as null.
    /// </summary>
    public string? CommandName { get; set; }
    public string? WorkingDirectory { get; set; }
    public string? DirectExec { get; set; }
    public string? Shell { get; set; }
}

/// <summary>
/// Manages single instance behavior using a mutex and named pipe.
/// First instance: owns the window, receives commands via pipe.
/// Subsequent instances: send command via pipe and exit.
/// </summary>
public class SingleInstanceManager : IDisposable
{
    /// <summary>
    /// Without a "Global\" prefix the mutex name is scoped to the current Windows session, so each
    /// session can have its own first instance.
    /// </summary>
    private const string MutexName = "CyvaNor_SingleInstance_Mutex";
    /// <summary>
    /// Server and client share this fixed name, and both pass CurrentUserOnly, so only processes of
    /// the same user can connect.
    /// </summary>
    private const string PipeName = "CyvaNor_CommandPipe";
    
    private Mutex? _mutex;
    private CancellationTokenSource? _pipeServerCts;
    private Task? _pipeServerTask;
    /// <summary>
    /// Set by the Mutex constructor in TryAcquire. StartPipeServer and Dispose decide on this
    /// field, not on TryAcquire's return value.
    /// </summary>
    private bool _isFirstInstance;
    private bool _disposed;

    public event EventHandler<InstanceCommand>? CommandReceived;

    /// <summary>
    /// Attempts to acquire the mutex. Returns true if this is the first instance.
    /// </summary>
    public bool TryAcquire()
    {
        DebugLog.LogMethodEntry("SingleInstanceManager", "TryAcquire");
        try
        {
            DebugLog.LogState("SingleInstanceManager", "Creating mutex with name: " + MutexName);
            // initiallyOwned is true, but ownership is granted only when the mutex is newly
            // created, which the out flag reports. The owning thread is the one calling here, and
            // only that thread can release it later.
            _mutex = new Mutex(true, MutexName, out _isFirstInstance);
            DebugLog.LogState("SingleInstanceManager", $"Mutex created. IsFirstInstance={_isFirstInstance}");
            DebugLog.LogMethodExit("SingleInstanceManager", "TryAcquire", _isFirstInstance.ToString());
            return _isFirstInstance;
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "SingleInstanceManager.TryAcquire");
            DebugLog.LogException(ex, "TryAcquire");
            DebugLog.LogMethodExit("SingleInstanceManager", "TryAcquire", "true (fallback due to exception)");
            return true; // Fallback: assume first instance if mutex fails
        }
    }

    /// <summary>
    /// Checks if mutex exists WITHOUT creating it. Returns true if another instance is running.
    /// This is safe to use before any window or command processing.
    /// </summary>
    public static bool IsOtherInstanceRunning()
    {
        DebugLog.LogMethodEntry("SingleInstanceManager", "IsOtherInstanceRunning");
        try
        {
            // Try to open existing mutex without creating it
            if (Mutex.TryOpenExisting(MutexName, out var existingMutex))
            {
                // Only whether the mutex exists matters, so the handle is closed at once. Opening
                // it takes no ownership, and the running instance keeps its claim.
                existingMutex.Dispose();
                DebugLog.LogMethodExit("SingleInstanceManager", "IsOtherInstanceRunning", "true (mutex exists)");
                return true;
            }
            DebugLog.LogMethodExit("SingleInstanceManager", "IsOtherInstanceRunning", "false (no mutex found)");
            return false;
        }
        catch (Exception ex)
        {
            // On any error, assume fresh launch (return false)
            DebugLog.LogException(ex, "SingleInstanceManager.IsOtherInstanceRunning");
            DebugLog.LogMethodExit("SingleInstanceManager", "IsOtherInstanceRunning", "false (exception, assuming fresh launch)");
            return false;
        }
    }

    /// <summary>
    /// Starts the named pipe server to listen for commands from other instances.
    /// Only call this on the first instance before showing the window.
    /// </summary>
    public void StartPipeServer()
    {
        DebugLog.LogMethodEntry("SingleInstanceManager", "StartPipeServer");
        // A second instance returns here, so calling this after TryAcquire returned false has no
        // effect.
        if (!_isFirstInstance)
        {
            DebugLog.LogState("SingleInstanceManager", "Not first instance, skipping pipe server start");
            DebugLog.LogMethodExit("SingleInstanceManager", "StartPipeServer", "skipped (not first instance)");
            return;
        }

        DebugLog.LogState("SingleInstanceManager", "Creating pipe server with name: " + PipeName);
        _pipeServerCts = new CancellationTokenSource();
        // The loop runs on a thread-pool thread, so CommandReceived handlers run off the caller's
        // thread and must marshal to a UI thread themselves.
        _pipeServerTask = Task.Run(() => PipeServerLoop(_pipeServerCts.Token));
        DebugLog.LogState("SingleInstanceManager", "Pipe server task started");
        DebugLog.LogMethodExit("SingleInstanceManager", "StartPipeServer");
    }

    /// <summary>
    /// Serves one client per iteration: it creates the pipe, waits for a client, reads everything
    /// the client writes, parses it and raises the event, then disposes the pipe and creates a
    /// fresh one for the next client.
    /// </summary>
    private async Task PipeServerLoop(CancellationToken cancellationToken)
    {
        DebugLog.LogMethodEntry("SingleInstanceManager", "PipeServerLoop");
        DebugLog.LogState("SingleInstanceManager", "Entering pipe server loop");
        
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                DebugLog.LogState("SingleInstanceManager", "Creating new NamedPipeServerStream");
                using var server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    1, // Only one connection at a time
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

                DebugLog.LogState("SingleInstanceManager", "Waiting for client connection...");
                // Wait for a client to connect
                await server.WaitForConnectionAsync(cancellationToken);
                DebugLog.LogEvent("SingleInstanceManager", "ClientConnected", "A client connected to the pipe server");

                // Read the command
                using var reader = new StreamReader(server);
                // Completes only when the client closes its end, which SendCommandToFirstInstance
                // does by disposing its writer and stream. A client that connects but never closes
                // keeps the loop here until cancellation.
                var json = await reader.ReadToEndAsync(cancellationToken);
                DebugLog.LogState("SingleInstanceManager", $"Received data from client. Length={json?.Length ?? 0} chars");

                if (!string.IsNullOrEmpty(json))
                {
                    DebugLog.LogState("SingleInstanceManager", $"Received JSON: {json}");
                    try
                    {
                        // With default options, a payload whose property names differ in case
                        // leaves those properties null instead of failing.
                        var command = JsonSerializer.Deserialize<InstanceCommand>(json);
                        if (command != null)
                        {
                            DebugLog.LogEvent("SingleInstanceManager", "CommandReceived", $"CommandName={command.CommandName}, WorkingDirectory={command.WorkingDirectory}, DirectExec={command.DirectExec}, Shell={command.Shell}");
                            // Handlers run synchronously on this pool thread before the next
                            // client is accepted. An exception from a handler is not a
                            // JsonException, so it reaches the outer catch, which logs it and
                            // pauses 100 ms before listening again.
                            CommandReceived?.Invoke(this, command);
                            DebugLog.LogState("SingleInstanceManager", "CommandReceived event invoked");
                        }
                        else
                        {
                            DebugLog.LogWarning("SingleInstanceManager", "Deserialized command was null");
                        }
                    }
                    catch (JsonException ex)
                    {
                        DebugLog.LogException(ex, "SingleInstanceManager.PipeServerLoop (JSON deserialization)");
                        DebugLog.LogException(ex, "ProcessClientConnection");
                    }
                }
                else
                {
                    DebugLog.LogWarning("SingleInstanceManager", "Received empty or null data from client");
                }
            }
            catch (OperationCanceledException)
            {
                DebugLog.LogState("SingleInstanceManager", "Pipe server loop cancelled");
                // Cancellation from Stop arrives here from WaitForConnectionAsync or
                // ReadToEndAsync and ends the loop.
                break;
            }
            catch (Exception ex)
            {
                // Log but continue listening
                DebugLog.LogException(ex, "SingleInstanceManager.PipeServerLoop");
                DebugLog.LogException(ex, "ListenForClients");
                DebugLog.LogState("SingleInstanceManager", "Waiting 100ms before retry...");
                // The pause keeps a repeating failure, such as pipe creation failing, from
                // spinning the loop at full speed. It takes the token so Stop does not have to
                // wait out the delay.
                await Task.Delay(100, cancellationToken); // Brief pause before retry
            }
        }
        DebugLog.LogMethodExit("SingleInstanceManager", "PipeServerLoop");
    }

    /// <summary>
    /// Sends a command to the first instance via the named pipe.
    /// Returns true if successful, false if connection failed (first instance might be shutting down).
    /// </summary>
    public static bool SendCommandToFirstInstance(InstanceCommand command, int timeoutMs = 3000)
    {
        DebugLog.LogMethodEntry("SingleInstanceManager", "SendCommandToFirstInstance", $"CommandName={command.CommandName}, WorkingDirectory={command.WorkingDirectory}, DirectExec={command.DirectExec}, Shell={command.Shell}, timeoutMs={timeoutMs}");
        try
        {
            DebugLog.LogState("SingleInstanceManager", "Creating NamedPipeClientStream to connect to pipe: " + PipeName);
            // An out-only client fits a server that only reads. Nothing comes back, so a true
            // result means only that the bytes were written, not that the first instance acted on
            // them.
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            DebugLog.LogState("SingleInstanceManager", $"Connecting to pipe server with timeout={timeoutMs}ms...");
            // Throws TimeoutException when no server accepts within timeoutMs, by default 3000 ms,
            // and the catch below turns that into false.
            client.Connect(timeoutMs);
            DebugLog.LogEvent("SingleInstanceManager", "PipeConnected", "Successfully connected to first instance");

            // AutoFlush pushes the JSON into the pipe on Write. When the method ends, disposing
            // the writer and then the client closes the pipe, which lets the server's
            // ReadToEndAsync finish.
            using var writer = new StreamWriter(client) { AutoFlush = true };
            var json = JsonSerializer.Serialize(command);
            DebugLog.LogState("SingleInstanceManager", $"Sending JSON (length={json.Length}): {json}");
            writer.Write(json);
            DebugLog.LogState("SingleInstanceManager", "Command sent successfully");
            DebugLog.LogMethodExit("SingleInstanceManager", "SendCommandToFirstInstance", "true");
            return true;
        }
        catch (TimeoutException ex)
        {
            DebugLog.LogException(ex, "SingleInstanceManager.SendCommandToFirstInstance (timeout)");
            DebugLog.LogWarning("SingleInstanceManager", "Timeout connecting to first instance");
            DebugLog.LogMethodExit("SingleInstanceManager", "SendCommandToFirstInstance", "false (timeout)");
            return false;
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "SingleInstanceManager.SendCommandToFirstInstance");
            DebugLog.LogException(ex, "SendCommandToFirstInstance");
            DebugLog.LogMethodExit("SingleInstanceManager", "SendCommandToFirstInstance", "false (exception)");
            return false;
        }
    }

    public void Stop()
    {
        DebugLog.LogMethodEntry("SingleInstanceManager", "Stop");
        DebugLog.LogState("SingleInstanceManager", "Cancelling pipe server...");
        // The null-conditional calls make Stop a no-op when the server never started. Wait(1000)
        // blocks the calling thread for at most one second, and Stop returns whether or not the
        // loop has ended.
        _pipeServerCts?.Cancel();
        DebugLog.LogState("SingleInstanceManager", "Waiting for pipe server task to complete (timeout=1000ms)...");
        _pipeServerTask?.Wait(1000); // Wait briefly for task to finish
        DebugLog.LogState("SingleInstanceManager", "Pipe server stopped");
        DebugLog.LogMethodExit("SingleInstanceManager", "Stop");
    }

    public void Dispose()
    {
        DebugLog.LogMethodEntry("SingleInstanceManager", "Dispose");
        // The flag makes repeated calls return early, so Stop and ReleaseMutex run at most once.
        if (_disposed)
        {
            DebugLog.LogState("SingleInstanceManager", "Already disposed, skipping");
            DebugLog.LogMethodExit("SingleInstanceManager", "Dispose", "skipped (already disposed)");
            return;
        }
        _disposed = true;

        DebugLog.LogState("SingleInstanceManager", "Stopping pipe server...");
        Stop();
        DebugLog.LogState("SingleInstanceManager", "Disposing cancellation token source...");
        // Disposed only after Stop has cancelled the loop and waited for it.
        _pipeServerCts?.Dispose();

        // Only the process that created the mutex owns it. A later instance holds a handle without
        // ownership, and releasing that would throw.
        if (_isFirstInstance && _mutex != null)
        {
            DebugLog.LogState("SingleInstanceManager", "Releasing mutex (first instance)...");
            try
            {
                // Calling ReleaseMutex from a thread that does not own the mutex throws ApplicationException.
                _mutex.ReleaseMutex();
                DebugLog.LogState("SingleInstanceManager", "Mutex released successfully");
            }
            catch (ApplicationException ex)
            {
                // "Object synchronization method was called from an unsynchronized block of code."
                // Safe to ignore — the mutex will be released when the process exits.
                DebugLog.LogWarning("SingleInstanceManager", "Could not release mutex (different thread): " + ex.Message);
            }
        }
        else
        {
            DebugLog.LogState("SingleInstanceManager", "Skipping mutex release (not first instance or mutex is null)");
        }

        DebugLog.LogState("SingleInstanceManager", "Disposing mutex...");
        // Closes this process's handle. Once every handle to the named mutex is closed the name is
        // free again, and the next launch's TryAcquire creates it anew and becomes the first
        // instance.
        _mutex?.Dispose();
        DebugLog.LogMethodExit("SingleInstanceManager", "Dispose");
    }
}
