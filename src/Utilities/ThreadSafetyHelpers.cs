namespace CyvaNor.Utilities;

/// <summary>
/// Raises events so that one failing subscriber neither stops the others nor reaches the raiser.
/// </summary>
public static class ThreadSafetyHelpers
{
    public static void SafeInvoke(Action? handler, string eventName)
    {
        if (handler == null) return;
        foreach (Action subscriber in handler.GetInvocationList())
        {
            try { subscriber(); }
            catch (Exception ex) { DebugLog.LogException(ex, $"Event handler for {eventName}"); }
        }
    }

    public static void SafeInvoke<T>(Action<T>? handler, T arg, string eventName)
    {
        if (handler == null) return;
        foreach (Action<T> subscriber in handler.GetInvocationList())
        {
            try { subscriber(arg); }
            catch (Exception ex) { DebugLog.LogException(ex, $"Event handler for {eventName}"); }
        }
    }
}
