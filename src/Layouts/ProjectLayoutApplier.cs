/*
 * Turns a ProjectLayout tree of pane and split nodes into terminal tabs, and separately into a
 * list of startup commands for those tabs. BuildExecutionPlan walks the panes that the layout
 * manager reports and resolves each startup entry against the snippet and custom-command managers,
 * gathering warnings in one shared list. ApplyLayout creates the tabs. A single-pane root becomes
 * one tab on the tab bar, while a split root is rebuilt recursively into a BranchNode tree inside
 * a new SplitContainer, and each layout pane id is mapped to its tab. Callers use that map with
 * FindPaneLayoutById and ExecutePaneCommandsAsync, which looks each command up again by name at
 * run time.
 */
using CyvaNor.Settings;
using CyvaNor.Snippets;
using CyvaNor.Terminal;
using CyvaNor.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyvaNor.Layouts
{
    /// <summary>
    /// Applies a project layout to the terminal system.
    /// </summary>
    public class ProjectLayoutApplier
    {
        /// <summary>
        /// Tag passed to the DebugLog entry, exit, state, event and warning calls in this class;
        /// the exception logs use their own "ProjectLayoutApplier.Method" strings instead.
        /// </summary>
        private const string ClassName = "ProjectLayoutApplier";

        /// <summary>
        /// Builds an execution plan from a layout (pane → tab/shell, commands).
        /// </summary>
        public LayoutExecutionPlan BuildExecutionPlan(
            ProjectLayout layout,
            string baseDirectory,
            ISnippetManager snippetManager,
            ICustomCommandManager commandManager)
        {
            // Nothing here creates tabs or writes to a terminal; the result only describes the
            // panes and the commands that a later run would send.
            DebugLog.LogMethodEntry(ClassName, nameof(BuildExecutionPlan),
                $"layout={layout.Name}, baseDirectory={baseDirectory}");
            try
            {
                // Warnings is one list shared by all panes. ResolveCommand appends to it with the
                // pane label as a prefix, so a single plan-level list covers the whole layout.
                var plan = new LayoutExecutionPlan
                {
                    LayoutName = layout.Name,
                    Panes = new List<PaneExecutionPlan>(),
                    Warnings = new List<string>()
                };

                // Pane enumeration is left to ProjectLayoutManager.GetAllPanes, and the plan keeps
                // the panes in whatever order that call returns them.
                var manager = new ProjectLayoutManager();
                var panes = manager.GetAllPanes(layout);
                DebugLog.LogState(ClassName, $"Found {panes.Count} panes in layout");

                foreach (var pane in panes)
                {
                    var panePlan = BuildPaneExecutionPlan(pane, baseDirectory, snippetManager, commandManager, plan.Warnings);
                    plan.Panes.Add(panePlan);
                    // TotalCommands counts every entry that ResolveCommand returned, including
                    // unresolved snippet or explorer references; only entries with no command type
                    // are left out. Example: three startup entries, where one names a missing
                    // snippet and one sets no field, add 2.
                    plan.TotalCommands += panePlan.Commands.Count;
                }

                DebugLog.LogMethodExit(ClassName, nameof(BuildExecutionPlan),
                    $"totalPanes={plan.Panes.Count}, totalCommands={plan.TotalCommands}, warnings={plan.Warnings.Count}");
                return plan;
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown with throw;, so callers still see the
                // original exception and stack trace.
                DebugLog.LogException(ex, "ProjectLayoutApplier.BuildExecutionPlan");
                throw;
            }
        }

        private PaneExecutionPlan BuildPaneExecutionPlan(
            PaneLayoutNode pane,
            string baseDirectory,
            ISnippetManager snippetManager,
            ICustomCommandManager commandManager,
            List<string> warnings)
        {
            DebugLog.LogMethodEntry(ClassName, nameof(BuildPaneExecutionPlan), $"paneId={pane.Id}, label={pane.Label}");

            // BuildExecutionPlan uses the same ResolveWorkingDirectory call with the same
            // arguments as CreateTabFromPane, so the plan shows the directory that ApplyLayout
            // opens the tab in.
            var resolvedDir = ProjectLayoutManager.ResolveWorkingDirectory(pane.WorkingDirectory, baseDirectory);
            DebugLog.LogState(ClassName, $"Resolved working directory: {pane.WorkingDirectory} -> {resolvedDir}");

            // Null label and shell fall back to the literal texts "Terminal" and "default", but an
            // empty string is kept because ?? only replaces null. The "default" shell is only a
            // display value here; ApplyLayout falls back to its own defaultShell argument instead.
            var panePlan = new PaneExecutionPlan
            {
                Id = pane.Id,
                Label = pane.Label ?? "Terminal",
                Shell = pane.Shell ?? "default",
                WorkingDirectory = resolvedDir,
                Commands = new List<ResolvedCommand>()
            };

            // A null Startup list and an empty one are treated alike. The pane still appears in
            // the plan with no commands, and the early return skips the exit log below.
            if (pane.Startup == null || pane.Startup.Count == 0)
            {
                DebugLog.LogState(ClassName, $"Pane {pane.Id} has no startup commands");
                return panePlan;
            }

            DebugLog.LogState(ClassName, $"Processing {pane.Startup.Count} startup commands for pane {pane.Id}");
            foreach (var cmd in pane.Startup)
            {
                // The label passed here is the one after the "Terminal" fallback, so warnings name
                // the pane by the label the plan shows.
                var resolved = ResolveCommand(cmd, snippetManager, commandManager, warnings, panePlan.Label);
                // Null means the entry set none of Command, Snippet or ExplorerCommand. Such
                // entries are dropped from the plan without adding a warning.
                if (resolved != null)
                {
                    panePlan.Commands.Add(resolved);
                }
            }

            DebugLog.LogMethodExit(ClassName, nameof(BuildPaneExecutionPlan),
                $"commandsResolved={panePlan.Commands.Count}");
            return panePlan;
        }

        /// <summary>
        /// Classifies one startup entry by checking its fields in a fixed order: Command, then
        /// Snippet, then ExplorerCommand. The first non-empty field wins, so an entry with both
        /// Command and Snippet set becomes a raw command and its snippet is ignored. A failed
        /// lookup still returns an entry, marked IsResolved false with a Warning. It also appends a
        /// message prefixed with the pane label to the shared warnings list.
        /// </summary>
        private ResolvedCommand? ResolveCommand(
            LayoutStartupCommand cmd,
            ISnippetManager snippetManager,
            ICustomCommandManager commandManager,
            List<string> warnings,
            string paneLabel)
        {
            // Raw command
            if (!string.IsNullOrEmpty(cmd.Command))
            {
                DebugLog.LogState(ClassName, $"Resolved raw command: {cmd.Command}, waitMs={cmd.WaitMs}, sendEnter={cmd.SendEnter}");
                // Raw commands need no lookup, so they are always marked resolved, and the
                // displayed text is the text that will be sent.
                return new ResolvedCommand
                {
                    DisplayText = cmd.Command,
                    ActualCommand = cmd.Command,
                    SourceType = "command",
                    IsResolved = true,
                    WaitMs = cmd.WaitMs,
                    SendEnter = cmd.SendEnter
                };
            }

            // Snippet reference
            if (!string.IsNullOrEmpty(cmd.Snippet))
            {
                DebugLog.LogState(ClassName, $"Resolving snippet reference: {cmd.Snippet}, waitMs={cmd.WaitMs}, sendEnter={cmd.SendEnter}");
                var snippet = snippetManager.GetByName(cmd.Snippet);
                if (snippet != null)
                {
                    DebugLog.LogState(ClassName, $"Snippet '{cmd.Snippet}' resolved to: {snippet.Command}");
                    // ActualCommand holds the snippet text found at plan time.
                    // ExecuteSingleCommandAsync looks the snippet up again, so a snippet changed
                    // between planning and running sends the newer text.
                    return new ResolvedCommand
                    {
                        DisplayText = $"Snippet: {cmd.Snippet}",
                        ActualCommand = snippet.Command,
                        SourceType = "snippet",
                        ReferenceName = cmd.Snippet,
                        IsResolved = true,
                        WaitMs = cmd.WaitMs,
                        SendEnter = cmd.SendEnter
                    };
                }
                else
                {
                    DebugLog.LogWarning(ClassName, $"Snippet '{cmd.Snippet}' not found");
                    warnings.Add($"[{paneLabel}] Snippet '{cmd.Snippet}' not found");
                    // The unresolved entry has no ActualCommand. It is still returned so the
                    // missing reference appears in order among the pane's other commands.
                    return new ResolvedCommand
                    {
                        DisplayText = $"Snippet: {cmd.Snippet}",
                        SourceType = "snippet",
                        ReferenceName = cmd.Snippet,
                        IsResolved = false,
                        Warning = $"Snippet '{cmd.Snippet}' not found",
                        WaitMs = cmd.WaitMs,
                        SendEnter = cmd.SendEnter
                    };
                }
            }

            // Explorer command reference
            if (!string.IsNullOrEmpty(cmd.ExplorerCommand))
            {
                DebugLog.LogState(ClassName, $"Resolving explorer command reference: {cmd.ExplorerCommand}, waitMs={cmd.WaitMs}");
                var explorerCmd = commandManager.GetByName(cmd.ExplorerCommand);
                if (explorerCmd != null)
                {
                    // GetEffectiveSteps supplies the ordered steps. Only each step's Text is
                    // copied into the plan; per-step SendEnter and DelayAfterMs are not recorded
                    // here, though ExecuteSingleCommandAsync uses them.
                    var steps = explorerCmd.GetEffectiveSteps();
                    DebugLog.LogState(ClassName, $"Explorer command '{cmd.ExplorerCommand}' resolved with {steps.Count} steps");
                    return new ResolvedCommand
                    {
                        DisplayText = $"Explorer Command: {cmd.ExplorerCommand}",
                        SourceType = "explorerCommand",
                        ReferenceName = cmd.ExplorerCommand,
                        IsResolved = true,
                        ExplorerCommandSteps = steps.Select(s => s.Text).ToList(),
                        WaitMs = cmd.WaitMs,
                        SendEnter = true  // Explorer commands are typically executed with Enter
                    };
                }
                else
                {
                    DebugLog.LogWarning(ClassName, $"Explorer command '{cmd.ExplorerCommand}' not found");
                    warnings.Add($"[{paneLabel}] Explorer command '{cmd.ExplorerCommand}' not found");
                    // Whether the explorer command is found or missing, the entry's own SendEnter
                    // is not copied, and the plan records true.
                    return new ResolvedCommand
                    {
                        DisplayText = $"Explorer Command: {cmd.ExplorerCommand}",
                        SourceType = "explorerCommand",
                        ReferenceName = cmd.ExplorerCommand,
                        IsResolved = false,
                        Warning = $"Explorer command '{cmd.ExplorerCommand}' not found",
                        WaitMs = cmd.WaitMs,
                        SendEnter = true
                    };
                }
            }

            // Reached only when Command, Snippet and ExplorerCommand are all null or empty.
            DebugLog.LogWarning(ClassName, "Command could not be resolved - no valid type found");
            return null;
        }

        /// <summary>
        /// Applies the layout by creating tabs and split containers.
        /// </summary>
        public (SplitContainer? splitContainer, TerminalTab? firstTab, Dictionary<string, TerminalTab> paneIdToTabMap) ApplyLayout(
            ProjectLayout layout,
            string baseDirectory,
            TabManager tabManager,
            string? defaultShell = null)
        {
            // Creates tabs through tabManager and returns at most one of a split container or a
            // single tab, together with the map from layout pane id to tab. The map is returned on
            // every path, and it is empty on the null-returning paths, so callers can always
            // iterate it. No startup commands run here; the map is what lets a caller pair each
            // tab with its pane's Startup list.
            DebugLog.LogMethodEntry(ClassName, nameof(ApplyLayout),
                $"layout={layout.Name}, baseDirectory={baseDirectory}, defaultShell={defaultShell ?? "null"}");
            DebugLog.LogEvent(ClassName, "LayoutApplicationStart", $"Applying layout '{layout.Name}'");

            try
            {
                var paneIdToTab = new Dictionary<string, TerminalTab>();

                // A layout with no root yields (null, null, empty map) and creates no tabs.
                if (layout.Root == null)
                {
                    DebugLog.LogWarning(ClassName, "Layout has no root node");
                    DebugLog.LogMethodExit(ClassName, nameof(ApplyLayout), "null - no root");
                    return (null, null, paneIdToTab);
                }

                if (layout.Root is PaneLayoutNode singlePane)
                {
                    DebugLog.LogState(ClassName, $"Layout root is single pane: {singlePane.Id}");
                    // Only a single-pane root adds its tab to the tab bar. Panes inside a split
                    // are created with addToTabBar false and placed into the SplitContainer
                    // instead.
                    var tab = CreateTabFromPane(singlePane, baseDirectory, tabManager, defaultShell, addToTabBar: true);
                    paneIdToTab[singlePane.Id] = tab;

                    DebugLog.LogEvent(ClassName, "LayoutApplicationEnd", "Single pane layout applied successfully");
                    DebugLog.LogMethodExit(ClassName, nameof(ApplyLayout), "single tab created");
                    return (null, tab, paneIdToTab);
                }

                if (layout.Root is SplitLayoutNode splitLayout)
                {
                    DebugLog.LogState(ClassName, $"Layout root is split node with direction={splitLayout.Direction}, children={splitLayout.Children?.Count ?? 0}");

                    // BuildSplitTree fills paneIdToTab as it creates each pane's tab, so the map
                    // is complete once the call returns.
                    var rootNode = BuildSplitTree(splitLayout, baseDirectory, tabManager, defaultShell, paneIdToTab);
                    // Null means no child under the root produced a node. Any direct pane child
                    // would have added one, so no tab was created and the map is still empty.
                    if (rootNode == null)
                    {
                        DebugLog.LogWarning(ClassName, "BuildSplitTree returned null");
                        DebugLog.LogMethodExit(ClassName, nameof(ApplyLayout), "null - failed to build tree");
                        return (null, null, paneIdToTab);
                    }

                    DebugLog.LogEvent(ClassName, "SplitCreation", "Creating SplitContainer from tree");
                    var container = new SplitContainer();

                    // Set root via reflection
                    SetSplitRoot(container, rootNode);

                    // The layout name becomes the container's CustomTitle only when it is
                    // non-empty; otherwise the property is left as the new container set it.
                    if (!string.IsNullOrEmpty(layout.Name))
                    {
                        container.CustomTitle = layout.Name;
                        DebugLog.LogState(ClassName, $"Set split custom title: {layout.Name}");
                    }

                    // AllPanes is read after SetSplitRoot, and its first entry becomes the active
                    // pane. If it yields nothing, ActivePaneId is left untouched.
                    var firstPane = container.AllPanes.FirstOrDefault();
                    if (firstPane != null)
                    {
                        container.ActivePaneId = firstPane.Id;
                        DebugLog.LogState(ClassName, $"Set active pane: {firstPane.Id}");
                    }

                    DebugLog.LogEvent(ClassName, "LayoutApplicationEnd", $"Split layout applied successfully with {paneIdToTab.Count} panes");
                    DebugLog.LogMethodExit(ClassName, nameof(ApplyLayout), $"split with {paneIdToTab.Count} panes");
                    return (container, null, paneIdToTab);
                }

                // Any other LayoutNode subtype returns (null, null, empty map) without creating
                // tabs.
                DebugLog.LogWarning(ClassName, "Layout root is neither PaneLayoutNode nor SplitLayoutNode");
                DebugLog.LogMethodExit(ClassName, nameof(ApplyLayout), "null - unknown root type");
                return (null, null, paneIdToTab);
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "ProjectLayoutApplier.ApplyLayout");
                throw;
            }
        }

        /// <summary>
        /// Shared by the single-pane and split paths. A pane's own non-empty Shell wins over
        /// defaultShell, and when both are missing null is passed to CreateTab. Example: Shell ""
        /// with defaultShell "A" opens "A"; Shell null with defaultShell null passes null.
        /// </summary>
        private TerminalTab CreateTabFromPane(PaneLayoutNode pane, string baseDirectory, TabManager tabManager, string? defaultShell, bool addToTabBar)
        {
            DebugLog.LogMethodEntry(ClassName, nameof(CreateTabFromPane), $"paneId={pane.Id}, label={pane.Label}, addToTabBar={addToTabBar}");

            var workDir = ProjectLayoutManager.ResolveWorkingDirectory(pane.WorkingDirectory, baseDirectory);
            var shell = !string.IsNullOrEmpty(pane.Shell) ? pane.Shell : defaultShell;
            var title = pane.Label ?? "Terminal";

            DebugLog.LogState(ClassName, $"Creating tab: workDir={workDir}, shell={shell ?? "default"}, title={title}");
            DebugLog.LogEvent(ClassName, "PaneCreation", $"Creating pane '{pane.Id}' with working directory '{workDir}'");

            var tab = tabManager.CreateTab(workDir, title, addToTabBar, shell);

            // IsManuallyNamed is set only for a non-empty label. A tab titled with the "Terminal"
            // fallback, or with an empty label, stays unmarked.
            if (!string.IsNullOrEmpty(pane.Label))
            {
                tab.IsManuallyNamed = true;
                DebugLog.LogState(ClassName, $"Tab marked as manually named: {pane.Label}");
            }

            DebugLog.LogMethodExit(ClassName, nameof(CreateTabFromPane), $"tabId={tab.Id}");
            return tab;
        }

        /// <summary>
        /// Recursively converts one SplitLayoutNode into a BranchNode, creating a tab for each pane
        /// child and recording it in paneIdToTab. A duplicate pane id overwrites the earlier map
        /// entry, though both tabs remain in the tree. Children that are neither pane nor split are
        /// skipped, as are nested splits that produce nothing. Returns null for a split with no
        /// children, or one where no child produced a node.
        /// </summary>
        private SplitNode? BuildSplitTree(
            SplitLayoutNode splitLayout,
            string baseDirectory,
            TabManager tabManager,
            string? defaultShell,
            Dictionary<string, TerminalTab> paneIdToTab)
        {
            DebugLog.LogMethodEntry(ClassName, nameof(BuildSplitTree), $"direction={splitLayout.Direction}, children={splitLayout.Children?.Count ?? 0}");

            if (splitLayout.Children == null || splitLayout.Children.Count == 0)
            {
                DebugLog.LogWarning(ClassName, "Split layout has no children");
                DebugLog.LogMethodExit(ClassName, nameof(BuildSplitTree), "null - no children");
                return null;
            }

            // Only the exact lowercase string "vertical" selects Vertical. Every other value,
            // including null or "Vertical", gives Horizontal.
            var direction = splitLayout.Direction == "vertical" ? SplitDirection.Vertical : SplitDirection.Horizontal;
            DebugLog.LogEvent(ClassName, "SplitCreation", $"Creating branch node with direction {direction}");

            var branch = new BranchNode
            {
                Direction = direction
            };

            foreach (var child in splitLayout.Children)
            {
                SplitNode? childNode = null;

                if (child is PaneLayoutNode pane)
                {
                    DebugLog.LogState(ClassName, $"Processing child pane: {pane.Id}");
                    var tab = CreateTabFromPane(pane, baseDirectory, tabManager, defaultShell, addToTabBar: false);
                    paneIdToTab[pane.Id] = tab;
                    childNode = new PaneNode { Tab = tab };
                    DebugLog.LogEvent(ClassName, "PaneCreation", $"Created PaneNode for '{pane.Id}'");
                }
                else if (child is SplitLayoutNode nestedSplit)
                {
                    DebugLog.LogState(ClassName, $"Processing nested split: direction={nestedSplit.Direction}");
                    childNode = BuildSplitTree(nestedSplit, baseDirectory, tabManager, defaultShell, paneIdToTab);
                }

                if (childNode != null)
                {
                    branch.AddChild(childNode);
                }
            }

            // Custom ratios are copied only when their count matches the children actually added,
            // not the children declared. Example: a split declares three children and three
            // ratios, but one child is an empty nested split, so two children are added. The three
            // ratios are then ignored, and the branch keeps the ratios it had after AddChild. The
            // ratio values themselves are not checked.
            if (splitLayout.Ratios != null && splitLayout.Ratios.Count == branch.Children.Count)
            {
                DebugLog.LogState(ClassName, $"Applying custom ratios: [{string.Join(", ", splitLayout.Ratios)}]");
                // Clearing first makes the layout's ratios replace, rather than append to, those
                // the branch already holds.
                branch.Ratios.Clear();
                branch.Ratios.AddRange(splitLayout.Ratios);
            }

            DebugLog.LogMethodExit(ClassName, nameof(BuildSplitTree), $"branch with {branch.Children.Count} children");
            return branch.Children.Count > 0 ? branch : null;
        }

        /// <summary>
        /// GetProperty without binding flags finds only a public Root property. GetSetMethod(true)
        /// then returns its setter even when that setter is non-public. If the property has no
        /// setter, the ?. skips the call without a warning. If the property is missing, only a
        /// warning is logged and the container is left without the tree. An exception thrown by the
        /// setter arrives wrapped by reflection and is logged and rethrown.
        /// </summary>
        private void SetSplitRoot(SplitContainer container, SplitNode root)
        {
            DebugLog.LogMethodEntry(ClassName, nameof(SetSplitRoot), "");
            try
            {
                var prop = typeof(SplitContainer).GetProperty("Root");
                if (prop != null)
                {
                    prop.GetSetMethod(true)?.Invoke(container, new object[] { root });
                    DebugLog.LogState(ClassName, "Successfully set SplitContainer root via reflection");
                }
                else
                {
                    DebugLog.LogWarning(ClassName, "Could not find Root property on SplitContainer");
                }
                DebugLog.LogMethodExit(ClassName, nameof(SetSplitRoot), "");
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "ProjectLayoutApplier.SetSplitRoot");
                throw;
            }
        }

        /// <summary>
        /// Executes startup commands for a single pane.
        /// </summary>
        public async Task ExecutePaneCommandsAsync(
            TerminalTab tab,
            List<LayoutStartupCommand> commands,
            ISnippetManager snippetManager,
            ICustomCommandManager commandManager)
        {
            // Runs a pane's startup entries one after another, awaiting each entry and its waits
            // before starting the next, so the order and delays are kept. The tab must be
            // non-null, because its Id and Title are read before the try. A missing reference does
            // not throw, but any exception stops the remaining commands and is rethrown.
            DebugLog.LogMethodEntry(ClassName, nameof(ExecutePaneCommandsAsync), $"tabId={tab.Id}, commandCount={commands?.Count ?? 0}");
            DebugLog.LogEvent(ClassName, "CommandExecutionStart", $"Starting command execution for tab '{tab.Title}'");

            try
            {
                // A null list and an empty list both return without touching the tab.
                if (commands == null || commands.Count == 0)
                {
                    DebugLog.LogState(ClassName, "No commands to execute");
                    DebugLog.LogMethodExit(ClassName, nameof(ExecutePaneCommandsAsync), "no commands");
                    return;
                }

                int commandIndex = 0;
                foreach (var cmd in commands)
                {
                    commandIndex++;
                    DebugLog.LogState(ClassName, $"Executing command {commandIndex}/{commands.Count}");
                    await ExecuteSingleCommandAsync(tab, cmd, snippetManager, commandManager);
                }

                DebugLog.LogEvent(ClassName, "CommandExecutionEnd", $"Completed {commands.Count} commands for tab '{tab.Title}'");
                DebugLog.LogMethodExit(ClassName, nameof(ExecutePaneCommandsAsync), $"executed {commands.Count} commands");
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "ProjectLayoutApplier.ExecutePaneCommandsAsync");
                throw;
            }
        }

        /// <summary>
        /// Resolves the entry again at execution time, in the same order as ResolveCommand:
        /// Command, then Snippet, then ExplorerCommand. Unlike ResolveCommand, a missing snippet or
        /// explorer command is only logged. Nothing is sent and no exception is raised, so the
        /// pane's remaining commands still run.
        /// </summary>
        private async Task ExecuteSingleCommandAsync(
            TerminalTab tab,
            LayoutStartupCommand cmd,
            ISnippetManager snippetManager,
            ICustomCommandManager commandManager)
        {
            try
            {
                // Apply wait before command
                if (cmd.WaitMs > 0)
                {
                    DebugLog.LogEvent(ClassName, "CommandExecution", $"Applying wait before command: {cmd.WaitMs}ms");
                    // WaitMs is awaited before the type is checked, so even an entry that turns
                    // out empty or unresolvable still delays the commands after it. Zero or
                    // negative values skip the wait.
                    await Task.Delay(cmd.WaitMs);
                }

                // Raw command
                if (!string.IsNullOrEmpty(cmd.Command))
                {
                    DebugLog.LogEvent(ClassName, "CommandExecution", $"Executing raw command: {cmd.Command}, sendEnter={cmd.SendEnter}");
                    // The entry's own SendEnter decides whether Enter follows the raw text.
                    await SendCommandToTab(tab, cmd.Command, cmd.SendEnter);
                    return;
                }

                // Snippet reference
                if (!string.IsNullOrEmpty(cmd.Snippet))
                {
                    DebugLog.LogState(ClassName, $"Looking up snippet: {cmd.Snippet}");
                    var snippet = snippetManager.GetByName(cmd.Snippet);
                    if (snippet != null)
                    {
                        DebugLog.LogEvent(ClassName, "CommandExecution", $"Executing snippet '{cmd.Snippet}': {snippet.Command}, sendEnter={cmd.SendEnter}");
                        await SendCommandToTab(tab, snippet.Command, cmd.SendEnter);
                        return;
                    }
                    else
                    {
                        DebugLog.LogWarning(ClassName, $"Snippet '{cmd.Snippet}' not found during execution");
                        return;
                    }
                }

                // Explorer command reference
                if (!string.IsNullOrEmpty(cmd.ExplorerCommand))
                {
                    DebugLog.LogState(ClassName, $"Looking up explorer command: {cmd.ExplorerCommand}");
                    var explorerCmd = commandManager.GetByName(cmd.ExplorerCommand);
                    if (explorerCmd != null)
                    {
                        var steps = explorerCmd.GetEffectiveSteps();
                        DebugLog.LogEvent(ClassName, "CommandExecution", $"Executing explorer command '{cmd.ExplorerCommand}' with {steps.Count} steps");
                        int stepIndex = 0;
                        // Steps are sent in the order GetEffectiveSteps returns them, and each
                        // step's own SendEnter is used instead of the entry's. Example: WaitMs 500
                        // and two steps with DelayAfterMs 200 and 0, both with SendEnter true,
                        // give 500 ms before step one. Step one then takes about 50 ms for its
                        // Enter and waits 200 ms, and step two takes another 50 ms.
                        foreach (var step in steps)
                        {
                            stepIndex++;
                            DebugLog.LogState(ClassName, $"Executing step {stepIndex}/{steps.Count}: {step.Text}");
                            // Each step's DelayAfterMs is awaited after that step's text is
                            // written, so the next step waits for it. The entry's WaitMs runs
                            // once, before all steps.
                            await SendCommandToTab(tab, step.Text, step.SendEnter);
                            if (step.DelayAfterMs > 0)
                            {
                                DebugLog.LogState(ClassName, $"Applying step delay: {step.DelayAfterMs}ms");
                                await Task.Delay(step.DelayAfterMs);
                            }
                        }
                        return;
                    }
                    else
                    {
                        // Control falls through to the end of the method, so a missing explorer
                        // command is skipped like a missing snippet.
                        DebugLog.LogWarning(ClassName, $"Explorer command '{cmd.ExplorerCommand}' not found during execution");
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "ProjectLayoutApplier.ExecuteSingleCommandAsync");
                throw;
            }
        }

        /// <summary>
        /// Writes the text as given, without adding a newline. With sendEnter true, the tab
        /// receives the text, then "\r", then a second "\r" after a 50 ms pause, so each Enter adds
        /// about 50 ms. With sendEnter false, only the text is written and nothing is awaited.
        /// </summary>
        private async Task SendCommandToTab(TerminalTab tab, string command, bool sendEnter)
        {
            DebugLog.LogMethodEntry(ClassName, nameof(SendCommandToTab), $"command={command}, sendEnter={sendEnter}");
            try
            {
                tab.Write(command);
                if (sendEnter)
                {
                    tab.Write("\r");
                    // Small delay then send second Enter
                    await Task.Delay(50);
                    tab.Write("\r");
                }
                DebugLog.LogMethodExit(ClassName, nameof(SendCommandToTab), "command sent");
            }
            catch (Exception ex)
            {
                DebugLog.LogException(ex, "ProjectLayoutApplier.SendCommandToTab");
                throw;
            }
        }

        /// <summary>
        /// Finds a pane layout node by ID.
        /// </summary>
        public PaneLayoutNode? FindPaneLayoutById(ProjectLayout layout, string paneLayoutId)
        {
            // Searches the whole layout tree for a pane whose Id equals paneLayoutId, using
            // ordinal, case-sensitive string equality. Returns null when the layout has no root or
            // no pane matches.
            DebugLog.LogMethodEntry(ClassName, nameof(FindPaneLayoutById), $"paneLayoutId={paneLayoutId}");
            if (layout.Root == null)
            {
                DebugLog.LogWarning(ClassName, "Layout has no root - cannot find pane");
                DebugLog.LogMethodExit(ClassName, nameof(FindPaneLayoutById), "null - no root");
                return null;
            }
            var result = FindPaneLayoutInNode(layout.Root, paneLayoutId);
            DebugLog.LogMethodExit(ClassName, nameof(FindPaneLayoutById), result != null ? $"found pane {result.Id}" : "not found");
            return result;
        }

        /// <summary>
        /// Depth-first search in child order, where the first match wins. With duplicate ids this
        /// returns the earliest pane in the tree, which can differ from the tab ApplyLayout kept
        /// for that id, since its map keeps the last one. Split nodes with null Children and nodes
        /// of other types yield null.
        /// </summary>
        private PaneLayoutNode? FindPaneLayoutInNode(LayoutNode node, string id)
        {
            if (node is PaneLayoutNode pane)
            {
                return pane.Id == id ? pane : null;
            }
            if (node is SplitLayoutNode split && split.Children != null)
            {
                foreach (var child in split.Children)
                {
                    var found = FindPaneLayoutInNode(child, id);
                    if (found != null) return found;
                }
            }
            return null;
        }
    }
}
