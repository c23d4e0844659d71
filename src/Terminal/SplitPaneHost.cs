using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CyvaNor.Utilities;

namespace CyvaNor.Terminal;

/// <summary>
/// Shows one split: each branch of its tree becomes a Grid whose cells follow the branch's
/// ratios, with a GridSplitter between them, and each pane a TerminalPane. A Horizontal branch
/// lays its children out as columns, a Vertical one as rows, so Left/Right drops land beside the
/// target. A TerminalPane is kept per pane id across rebuilds, so its terminal keeps running.
/// </summary>
public class SplitPaneHost : ContentControl
{
    private const string LogClass = "SplitPaneHost";
    private static readonly Brush SplitterBrush = new SolidColorBrush(Color.FromRgb(0x3F, 0x3F, 0x46));

    private SplitContainer? _container;
    private Dictionary<string, TerminalPane> _panes = new();

    /// <summary>
    /// Raised by a pane's close button or menu; the host closes the pane's tab.
    /// </summary>
    public event Action<TerminalPane>? CloseRequested;
    public event Action<TerminalPane>? ExtractRequested;
    public event Action<string>? HistoryItemAdded;

    /// <summary>
    /// A tab from the tab bar was dropped on a pane, in the given zone.
    /// </summary>
    public event Action<TerminalPane, TerminalTab, DropZone>? TabDropped;

    /// <summary>
    /// Setting it, even to the split already shown, rebuilds the view and attaches every pane's tab.
    /// </summary>
    public SplitContainer? Container
    {
        get => _container;
        set
        {
            DebugLog.LogMethodEntry(LogClass, "Container", $"split={value?.Id ?? "null"}");
            if (_container != value)
            {
                if (_container != null) _container.LayoutChanged -= Rebuild;
                _container = value;
                if (_container != null) _container.LayoutChanged += Rebuild;
            }
            Rebuild();
        }
    }

    public IEnumerable<TerminalPane> Panes => _panes.Values;

    public TerminalPane? ActivePane =>
        _container?.ActivePaneId is { } id && _panes.TryGetValue(id, out var pane) ? pane : null;

    /// <summary>
    /// Detaches every pane's tab, so no tab is attached to two terminals at once.
    /// </summary>
    public void DetachAllPanes()
    {
        foreach (var pane in _panes.Values)
            pane.DetachTab();
    }

    /// <summary>
    /// Focuses the active pane once layout has run.
    /// </summary>
    public void FocusActivePane()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ActivePane?.FocusTerminal());
    }

    private void Rebuild()
    {
        DebugLog.LogMethodEntry(LogClass, "Rebuild", $"split={_container?.Id ?? "null"}, panes={_panes.Count}");
        // Taking the panes out of the old grids unloads them; their terminals must not detach.
        foreach (var pane in _panes.Values)
            pane.SuppressUnloadDetach(true);

        var used = new Dictionary<string, TerminalPane>();
        Content = null;
        Content = _container?.Root == null ? null : Build(_container.Root, used);

        foreach (var (id, pane) in _panes)
        {
            if (used.ContainsKey(id)) continue;
            pane.SuppressUnloadDetach(false);
            pane.DetachTab();
        }
        _panes = used;

        // The unload of the moved panes is raised before the next render, so suppression ends after.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            foreach (var pane in used.Values)
                pane.SuppressUnloadDetach(false);
        });
        FocusActivePane();
    }

    private UIElement Build(SplitNode node, Dictionary<string, TerminalPane> used)
    {
        if (node is PaneNode paneNode)
        {
            if (_panes.TryGetValue(paneNode.Id, out var pane))
            {
                (pane.Parent as Panel)?.Children.Remove(pane);
                pane.ReattachTab(paneNode);
            }
            else
            {
                pane = CreatePane();
                pane.Pane = paneNode;
            }
            used[paneNode.Id] = pane;
            return pane;
        }

        var branch = (BranchNode)node;
        var columns = branch.Direction == SplitDirection.Horizontal;
        var grid = new Grid();
        for (int i = 0; i < branch.Children.Count; i++)
        {
            if (i > 0)
            {
                var splitter = new GridSplitter
                {
                    Background = SplitterBrush,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    ResizeDirection = columns ? GridResizeDirection.Columns : GridResizeDirection.Rows
                };
                if (columns) splitter.Width = 4; else splitter.Height = 4;
                splitter.DragCompleted += (_, _) => StoreRatios(grid, branch, columns);
                AddCell(grid, splitter, new GridLength(1, GridUnitType.Auto), columns);
            }
            var ratio = branch.Ratios.Count == branch.Children.Count ? branch.Ratios[i] : 1.0;
            AddCell(grid, Build(branch.Children[i], used), new GridLength(ratio, GridUnitType.Star), columns);
        }
        return grid;
    }

    private static void AddCell(Grid grid, UIElement child, GridLength size, bool columns)
    {
        if (columns)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = size });
            Grid.SetColumn(child, grid.ColumnDefinitions.Count - 1);
        }
        else
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = size });
            Grid.SetRow(child, grid.RowDefinitions.Count - 1);
        }
        grid.Children.Add(child);
    }

    /// <summary>
    /// Keeps the sizes the user dragged to for the next rebuild. Children sit in the even cells,
    /// splitters in the odd ones.
    /// </summary>
    private static void StoreRatios(Grid grid, BranchNode branch, bool columns)
    {
        var sizes = columns
            ? grid.ColumnDefinitions.Where((_, i) => i % 2 == 0).Select(c => c.ActualWidth).ToList()
            : grid.RowDefinitions.Where((_, i) => i % 2 == 0).Select(r => r.ActualHeight).ToList();
        var total = sizes.Sum();
        if (total <= 0 || sizes.Count != branch.Children.Count) return;
        branch.Ratios.Clear();
        branch.Ratios.AddRange(sizes.Select(s => s / total));
    }

    private TerminalPane CreatePane()
    {
        var pane = new TerminalPane();
        pane.Activated += p =>
        {
            if (p.Pane != null) _container?.SetActivePane(p.Pane.Id);
        };
        pane.PaneDropped += (dragged, target, zone) =>
        {
            if (dragged.Pane != null && target.Pane != null)
                _container?.MovePane(dragged.Pane.Id, target.Pane.Id, zone);
        };
        pane.DragStarted += dragged =>
        {
            foreach (var other in _panes.Values.Where(p => p != dragged))
                other.ShowDropZoneIndicators();
        };
        pane.DragEnded += _ =>
        {
            foreach (var other in _panes.Values)
                other.HideDropZoneIndicators();
        };
        pane.CloseRequested += p => CloseRequested?.Invoke(p);
        pane.ExtractRequested += p => ExtractRequested?.Invoke(p);
        pane.HistoryItemAdded += text => HistoryItemAdded?.Invoke(text);
        pane.TabDropped += (target, tab, zone) => TabDropped?.Invoke(target, tab, zone);
        return pane;
    }
}
