using System.IO;
using System.Windows;
using CyvaNor.Layouts;
using CyvaNor.Terminal;
using CyvaNor.Utilities;

namespace CyvaNor;

/// <summary>
/// Opening folders and projects from the home screen and the Projects sidebar: a plain tab in the
/// folder, or the project's trusted .cyvanor layout with its startup commands.
/// </summary>
public partial class MainWindow
{
    private readonly ProjectLayoutApplier _layoutApplier = new();
    private readonly ProjectLayoutManager _layoutManager = new();

    /// <summary>Joins the project events of the home screen and of the Projects sidebar.</summary>
    private void InitializeProjects()
    {
        ProjectsPanel.SetRecentProjectsManager(_recentProjectsManager);
        HomeScreen.OpenFolderRequested += OpenFolder;
        ProjectsPanel.OpenFolderRequested += OpenFolder;
        HomeScreen.ProjectOpenRequested += (path, withLayout) => _ = OpenProjectAsync(path, withLayout);
        ProjectsPanel.ProjectOpenRequested += (path, withLayout) => _ = OpenProjectAsync(path, withLayout);
        HomeScreen.ProjectOpenInNewTabRequested += path => _ = OpenProjectAsync(path, withLayout: false);
        ProjectsPanel.ProjectOpenInNewTabRequested += path => _ = OpenProjectAsync(path, withLayout: false);
    }

    private void OpenFolder()
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Open a folder or project",
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            _ = OpenProjectAsync(dialog.SelectedPath, File.Exists(ProjectLayoutManager.GetLayoutPath(dialog.SelectedPath)));
    }

    /// <summary>
    /// Opens a project: without a layout (or with one the user denies or that cannot be read), a
    /// tab in its folder; with a trusted layout, its tabs or split, then each pane's startup
    /// commands once the pane's shell runs. The project is recorded as recently opened.
    /// </summary>
    private async Task OpenProjectAsync(string directory, bool withLayout)
    {
        DebugLog.LogEvent("MainWindow", "OpenProject", $"dir={directory}, withLayout={withLayout}");
        var layout = withLayout ? _layoutManager.LoadLayout(directory) : null;
        if (layout == null)
        {
            OpenTab(directory, Settings.DefaultShell);
            _recentProjectsManager.RecordOpen(directory);
            return;
        }

        var hash = ProjectLayoutManager.ComputeFileHash(ProjectLayoutManager.GetLayoutPath(directory));
        var status = _trustedLayoutManager.CheckTrust(directory, hash);
        if (status != TrustStatus.Trusted)
        {
            var plan = _layoutApplier.BuildExecutionPlan(layout, directory, App.SnippetManager, _customCommandManager);
            var dialog = new LayoutTrustDialog(directory, status, plan) { Owner = this };
            dialog.ShowDialog();
            if (dialog.Decision == TrustDecision.Deny) return;
            if (dialog.Decision == TrustDecision.AlwaysAllow)
                _trustedLayoutManager.AddTrust(directory, hash, layout.Name);
        }

        var (split, firstTab, paneTabs) = _layoutApplier.ApplyLayout(layout, directory, _tabManager, Settings.DefaultShell);
        if (split != null)
        {
            // ApplyLayout builds the split; the window joins it to the manager and the tab bar.
            _tabManager.Splits.Add(split);
            _tabManager.TabBarOrder.Add(split.Id);
            _tabBarController.ActivateSplit(split);
        }
        else if (firstTab != null)
        {
            _tabBarController.ActivateTab(firstTab);
        }
        _recentProjectsManager.RecordOpen(directory, layout.Name);

        foreach (var (paneId, tab) in paneTabs)
        {
            var pane = _layoutApplier.FindPaneLayoutById(layout, paneId);
            if (pane?.Startup is { Count: > 0 } startup)
                _ = RunWhenStartedAsync(tab, startup);
        }
    }

    /// <summary>
    /// Runs startup commands in a tab once its shell has been started by its view (input written
    /// before that is lost); gives up after ten seconds.
    /// </summary>
    private async Task RunWhenStartedAsync(TerminalTab tab, List<LayoutStartupCommand> startup)
    {
        for (int waited = 0; !tab.IsRunning && waited < 10000; waited += 50)
            await Task.Delay(50);
        if (!tab.IsRunning) return;
        try
        {
            await _layoutApplier.ExecutePaneCommandsAsync(tab, startup, App.SnippetManager, _customCommandManager);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "MainWindow.RunWhenStartedAsync");
        }
    }
}
