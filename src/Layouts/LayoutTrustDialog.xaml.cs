using System.Text;
using System.Windows;

namespace CyvaNor.Layouts;

/// <summary>
/// Shows what a layout file would open and run, and asks whether to trust it.
/// </summary>
public partial class LayoutTrustDialog : Window
{
    /// <summary>Deny unless the user picks one of the allow buttons.</summary>
    public TrustDecision Decision { get; private set; } = TrustDecision.Deny;

    public LayoutTrustDialog(string projectDirectory, TrustStatus status, LayoutExecutionPlan plan)
    {
        InitializeComponent();

        HeaderText.Text = status == TrustStatus.HashChanged
            ? $"The layout file in {projectDirectory} has changed since you trusted it. Review what it runs:"
            : $"{projectDirectory} has a layout file. Review what it opens and runs:";

        var text = new StringBuilder();
        text.AppendLine($"Layout: {plan.LayoutName}   ({plan.Panes.Count} panes, {plan.TotalCommands} commands)");
        foreach (var pane in plan.Panes)
        {
            text.AppendLine();
            text.AppendLine($"[{pane.Label}]  shell: {pane.Shell}  folder: {pane.WorkingDirectory}");
            foreach (var command in pane.Commands)
            {
                text.AppendLine($"  {command.DisplayText}{(command.ActualCommand != null && command.ActualCommand != command.DisplayText ? $"  =>  {command.ActualCommand}" : "")}");
                foreach (var step in command.ExplorerCommandSteps ?? new List<string>())
                    text.AppendLine($"      {step}");
            }
        }
        if (plan.Warnings.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("Warnings:");
            foreach (var warning in plan.Warnings) text.AppendLine($"  {warning}");
        }
        PlanText.Text = text.ToString();
    }

    private void DenyButton_Click(object sender, RoutedEventArgs e) => Finish(TrustDecision.Deny);

    private void AllowOnceButton_Click(object sender, RoutedEventArgs e) => Finish(TrustDecision.AllowOnce);

    private void AlwaysAllowButton_Click(object sender, RoutedEventArgs e) => Finish(TrustDecision.AlwaysAllow);

    private void Finish(TrustDecision decision)
    {
        Decision = decision;
        DialogResult = decision != TrustDecision.Deny;
        Close();
    }
}
