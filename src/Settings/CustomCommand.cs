namespace CyvaNor.Settings;

/// <summary>
/// One step of a custom command: text typed into the terminal, after an optional delay, and
/// optionally followed by Enter.
/// </summary>
public class CustomCommandStep
{
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Milliseconds waited before this step's text is written (see ProjectLayoutApplier).
    /// </summary>
    public int DelayAfterMs { get; set; }

    public bool SendEnter { get; set; } = true;
}

/// <summary>
/// A named list of steps. Its Name is the word typed in the Explorer address bar once it is
/// registered; names are compared without case.
/// </summary>
public class CustomCommand
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Stored flag only; the UI shows what ExplorerCommandRegistrar reports.
    /// </summary>
    public bool IsRegistered { get; set; }

    public List<CustomCommandStep> Steps { get; set; } = new();

    /// <summary>
    /// The steps that are run: those with blank text are dropped.
    /// </summary>
    public List<CustomCommandStep> GetEffectiveSteps() =>
        Steps.Where(s => !string.IsNullOrWhiteSpace(s.Text)).ToList();

    /// <summary>
    /// The effective steps' texts, one a line, or exactly "(no steps)" when there are none.
    /// </summary>
    public string GetStepsSummary()
    {
        var steps = GetEffectiveSteps();
        return steps.Count == 0 ? "(no steps)" : string.Join("\n", steps.Select(s => s.Text));
    }
}
