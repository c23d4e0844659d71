/*
 * Shows one terminal tab inside a split-pane layout, with a header that can be clicked, renamed by
 * double-click and dragged. Assigning a PaneNode to Pane attaches its tab to TerminalView, applies
 * a style from the ShellStyleManager that all instances share through a static field, and follows
 * the tab's title and the pane's active state. A header drag starts a WPF drag that carries this
 * control under the "TerminalPane" format. When another pane or a "TabViewModel" drag hovers here,
 * a left, right, top, bottom or center zone is worked out from the pointer and highlighted, and a
 * drop raises PaneDropped or TabDropped for the owner to act on. Most other public methods forward
 * to TerminalView.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyvaNor.Settings;
using CyvaNor.Utilities;
using CyvaNor.ViewModels;

namespace CyvaNor.Terminal;

public partial class TerminalPane : UserControl
{
    /// <summary>
    /// The PaneNode on display; the Pane setter moves the title and PropertyChanged subscriptions
    /// whenever it is replaced.
    /// </summary>
    private PaneNode? _pane;
    /// <summary>
    /// Position of the last header press relative to the root element, used as the origin for the
    /// drag-distance threshold in Header_MouseMove.
    /// </summary>
    private Point _dragStartPoint;
    /// <summary>
    /// Set while DoDragDrop runs, so further MouseMove events during the drag cannot start a second
    /// one.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// While true, the title TextBox is shown and OnTabTitleChanged leaves TitleText alone.
    /// </summary>
    private bool _isEditing;
    /// <summary>
    /// Time of the previous header click; MinValue means no pending first click, so the next click
    /// can never complete a double-click.
    /// </summary>
    private DateTime _lastHeaderClick = DateTime.MinValue;
    /// <summary>
    /// Static, so one manager serves every pane and one StyleChanged subscription feeds
    /// GlobalStyleChanged.
    /// </summary>
    private static ShellStyleManager? _shellStyleManager;
    /// <summary>
    /// Upper limits, in device-independent units, for the edge strips in GetDropZone; each is
    /// further capped at 25% of its dimension.
    /// </summary>
    private const double EdgeZoneWidth = 60;
    private const double EdgeZoneHeight = 50;

    /// <summary>
    /// Moves the static handler from the old manager to the new one, so only the current manager's
    /// StyleChanged reaches GlobalStyleChanged; passing null leaves no manager, and ApplyShellStyle
    /// then does nothing.
    /// </summary>
    public static void SetShellStyleManager(ShellStyleManager manager)
    {
        DebugLog.LogMethodEntry("TerminalPane", "SetShellStyleManager", $"manager={manager != null}");

        // Unsubscribe from old manager
        if (_shellStyleManager != null)
        {
            _shellStyleManager.StyleChanged -= OnGlobalStyleChanged;
        }

        _shellStyleManager = manager;

        // Subscribe to new manager
        if (_shellStyleManager != null)
        {
            _shellStyleManager.StyleChanged += OnGlobalStyleChanged;
        }

        DebugLog.LogMethodExit("TerminalPane", "SetShellStyleManager", "");
    }

    /// <summary>
    /// Raised with the shell id, unchanged, for each StyleChanged of the current manager.
    /// </summary>
    public static event Action<string>? GlobalStyleChanged;

    private static void OnGlobalStyleChanged(string shellId)
    {
        DebugLog.LogEvent("TerminalPane", "GlobalStyleChanged", "shellId=" + shellId);
        GlobalStyleChanged?.Invoke(shellId);
    }

    public PaneNode? Pane
    {
        get => _pane;
        // Both handlers come off the old pane before the switch, so a replaced pane or tab can no
        // longer update this control; a new pane without a tab gets DataContext only, with nothing
        // attached or subscribed.
        set
        {
            // Unsubscribe from old pane's tab events
            if (_pane?.Tab != null)
            {
                _pane.Tab.TitleChanged -= OnTabTitleChanged;
            }
            if (_pane != null)
            {
                _pane.PropertyChanged -= OnPanePropertyChanged;
            }

            _pane = value;
            // Lets XAML bindings follow the new pane.
            DataContext = value;

            if (value?.Tab != null)
            {
                TerminalView.AttachTab(value.Tab);
                UpdateActiveState();

                // Apply initial shell style
                ApplyShellStyle(value.Tab.Shell);

                // Subscribe to tab title changes
                value.Tab.TitleChanged += OnTabTitleChanged;

                // Subscribe to pane active state changes
                value.PropertyChanged += OnPanePropertyChanged;
            }
        }
    }

    /// <summary>
    /// PropertyChanged may arrive off the UI thread; Dispatcher.Invoke runs UpdateActiveState on
    /// the UI thread and waits for it.
    /// </summary>
    private void OnPanePropertyChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PaneNode.IsActive))
        {
            Dispatcher.Invoke(UpdateActiveState);
        }
    }

    /// <summary>
    /// Without a manager it returns early and keeps the style already applied; a null shellId is
    /// passed straight to GetStyleForShell.
    /// </summary>
    private void ApplyShellStyle(string? shellId)
    {
        DebugLog.LogMethodEntry("TerminalPane", "ApplyShellStyle", $"shellId={shellId ?? "null"}");

        if (_shellStyleManager == null)
        {
            DebugLog.LogWarning("TerminalPane", "ApplyShellStyle: ShellStyleManager not set");
            return;
        }

        var style = _shellStyleManager.GetStyleForShell(shellId);
        TerminalView.ApplyShellStyle(style);

        DebugLog.LogMethodExit("TerminalPane", "ApplyShellStyle", $"applied {style.ShellId}");
    }

    /// <summary>
    /// Called when a shell style changes, to refresh this pane if it uses that shell.
    /// </summary>
    public void OnStyleChanged(string changedShellId)
    {
        // Convert to filename format for comparison (changedShellId is already filename, e.g., "pwsh.exe")
        if (_pane?.Tab == null) return;

        // Shells are compared by lower-case file name: a tab shell of C:\Tools\pwsh.exe gives
        // "pwsh.exe", which matches a changed id of "PWSH.EXE". A tab with no shell counts as
        // "default", and a change to "default" refreshes every pane.
        var currentShell = _pane.Tab.Shell ?? "default";

        // Get just the filename from the tab's shell path
        var currentShellFile = System.IO.Path.GetFileName(currentShell)?.ToLowerInvariant() ?? "default";
        var changedShellFile = changedShellId.ToLowerInvariant();

        // If styles match (by filename) or the changed shell is "default", refresh
        if (changedShellFile == currentShellFile || changedShellFile == "default")
        {
            DebugLog.LogEvent("TerminalPane", "OnStyleChanged", $"Refreshing style for shell {currentShell}");
            ApplyShellStyle(currentShell);
        }
    }

    /// <summary>
    /// TitleChanged may be raised off the UI thread, so the update is marshalled through the
    /// Dispatcher.
    /// </summary>
    private void OnTabTitleChanged()
    {
        // Need to update on UI thread
        Dispatcher.Invoke(() =>
        {
            if (_pane?.Tab != null && !_isEditing)
            {
                TitleText.Text = _pane.Tab.Title;
            }
        });
    }

    public event Action<TerminalPane>? ExtractRequested;
    public event Action<TerminalPane>? CloseRequested;
    public event Action<TerminalPane>? Activated;
    /// <summary>
    /// Arguments are the dragged pane, this target pane and the zone under the pointer at drop
    /// time.
    /// </summary>
    public event Action<TerminalPane, TerminalPane, DropZone>? PaneDropped;
    /// <summary>
    /// A tab dragged from the tab bar was dropped on this pane, in the given zone.
    /// </summary>
    public event Action<TerminalPane, TerminalTab, DropZone>? TabDropped;
    public event Action<string>? HistoryItemAdded;
    public event Action<TerminalPane>? DragStarted;
    public event Action<TerminalPane>? DragEnded;

    /// <summary>
    /// PreviewMouseDown tunnels, so Activated fires before TerminalView's own handlers can mark the
    /// click handled; a left click on the header raises Activated twice, here and in
    /// Header_MouseLeftButtonDown.
    /// </summary>
    public TerminalPane()
    {
        InitializeComponent();

        // Forward history items to subscribers
        TerminalView.HistoryItemAdded += (text) => HistoryItemAdded?.Invoke(text);

        // Subscribe to activation events BEFORE the terminal consumes them
        // PreviewMouseDown ensures we catch clicks even if terminal handles them
        TerminalView.PreviewMouseDown += (s, e) =>
        {
            DebugLog.Log("TerminalPane", $"TerminalView.PreviewMouseDown - PaneId={_pane?.Id}, TabTitle={_pane?.Tab?.Title}");
            Activated?.Invoke(this);
        };
        PaneHeader.PreviewMouseDown += (s, e) =>
        {
            DebugLog.Log("TerminalPane", $"PaneHeader.PreviewMouseDown - PaneId={_pane?.Id}, TabTitle={_pane?.Tab?.Title}");
            Activated?.Invoke(this);
        };
    }

    public void FocusTerminal()
    {
        DebugLog.Log("TerminalPane", $"FocusTerminal called - PaneId={_pane?.Id}, TabTitle={_pane?.Tab?.Title}");
        TerminalView.FocusTerminal();
    }

    /// <summary>
    /// Drops the title subscription and detaches the view, but keeps _pane and its PropertyChanged
    /// handler, so ReattachTab can restore the tab later.
    /// </summary>
    public void DetachTab()
    {
        if (_pane?.Tab != null)
        {
            _pane.Tab.TitleChanged -= OnTabTitleChanged;
        }
        TerminalView.DetachTab();
    }

    /// <summary>
    /// Three cases: a different PaneNode goes through the Pane setter; the same node with a tab
    /// rewires the title handler and re-attaches, detaching first only when the tab object differs;
    /// a null tab does nothing.
    /// </summary>
    public void ReattachTab(PaneNode pane)
    {
        DebugLog.Log("TerminalPane", $"ReattachTab called:");
        DebugLog.Log("TerminalPane", $"  _pane.Id={_pane?.Id}, _pane.HashCode={_pane?.GetHashCode()}");
        DebugLog.Log("TerminalPane", $"  pane.Id={pane?.Id}, pane.HashCode={pane?.GetHashCode()}");
        DebugLog.Log("TerminalPane", $"  pane.Tab.Title={pane?.Tab?.Title}, pane.Tab.HashCode={pane?.Tab?.GetHashCode()}");
        DebugLog.Log("TerminalPane", $"  TerminalView.Tab.Title={TerminalView.Tab?.Title}, TerminalView.Tab.HashCode={TerminalView.Tab?.GetHashCode()}");

        // Same PaneNode object, but the panes list may have been rebuilt with new tab objects.
        // Compare with _pane.Tab first (what we're currently displaying) - only detach if truly different tab object.
        // Using _pane.Tab is more robust than TerminalView.Tab because TerminalView.Tab might become null
        // due to Unloaded event handling.

        if (!ReferenceEquals(_pane, pane))
        {
            DebugLog.Log("TerminalPane", $"ReattachTab: _pane != pane (different PaneNode), setting Pane property");
            Pane = pane;
        }
        else if (pane?.Tab != null)
        {
            // Same TerminalPane control, same PaneNode, but panes list may have new tab objects.
            // Need to detach old tab and attach new tab if they differ.
            var currentTab = TerminalView.Tab;
            DebugLog.Log("TerminalPane", $"ReattachTab: Same PaneNode, checking tab change...");
            DebugLog.Log("TerminalPane", $"  currentTab (TerminalView.Tab) = {currentTab?.Title}, HashCode={currentTab?.GetHashCode()}");
            DebugLog.Log("TerminalPane", $"  pane.Tab = {pane.Tab.Title}, HashCode={pane.Tab.GetHashCode()}");
            DebugLog.Log("TerminalPane", $"  currentTab == pane.Tab ? {ReferenceEquals(currentTab, pane.Tab)}");

            // Unsubscribe from current tab's events
            if (currentTab != null)
            {
                currentTab.TitleChanged -= OnTabTitleChanged;
            }

            // Check if we need to detach and reattach (tab changed)
            if (!ReferenceEquals(currentTab, pane.Tab))
            {
                DebugLog.Log("TerminalPane", $"ReattachTab: *** TAB CHANGED! *** Detaching old tab and attaching new one");
                TerminalView.DetachTab();
                DebugLog.Log("TerminalPane", $"ReattachTab: DetachTab done, now attaching pane.Tab={pane.Tab.Title}");
            }
            else
            {
                DebugLog.Log("TerminalPane", $"ReattachTab: Same tab object, just refreshing");
            }

            // Subscribe to new tab's events
            pane.Tab.TitleChanged -= OnTabTitleChanged;
            // Removing before adding leaves exactly one subscription even if the handler was
            // already attached.
            pane.Tab.TitleChanged += OnTabTitleChanged;

            DebugLog.Log("TerminalPane", $"ReattachTab: Calling AttachTab for {pane.Tab.Title}");
            // Called even when the tab object is unchanged, as a refresh; TitleText is then synced
            // directly because no TitleChanged event fires.
            TerminalView.AttachTab(pane.Tab);
            TitleText.Text = pane.Tab.Title;
            DebugLog.Log("TerminalPane", $"ReattachTab: Complete. TitleText={TitleText.Text}");
        }
        else
        {
            DebugLog.Log("TerminalPane", $"ReattachTab: pane.Tab is null, no action taken");
        }
    }

    public void SuppressUnloadDetach(bool suppress)
    {
        TerminalView.SuppressUnloadDetach(suppress);
    }

    public void ShowSearch()
    {
        TerminalView.ShowSearch();
    }

    public void HandleUpArrowKey()
    {
        TerminalView.HandleUpArrowKey();
    }

    /// <summary>
    /// All arguments pass through unchanged to TerminalView.InsertSnippet.
    /// </summary>
    public void InsertSnippet(string command, bool autoSubmit = false, bool simulateTyping = false, int typingDelayMs = 2)
    {
        TerminalView.InsertSnippet(command, autoSubmit, simulateTyping, typingDelayMs);
    }

    private void UpdateActiveState()
    {
        if (_pane?.IsActive == true)
        {
            ActiveIndicator.Visibility = Visibility.Visible;
        }
        else
        {
            ActiveIndicator.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Two presses less than 400 ms apart start editing. For example, clicks at 0 ms and 300 ms
    /// open the editor, and the timestamp resets to MinValue so a third click at 500 ms starts a
    /// new pair. Only the second click is marked handled.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStartPoint = e.GetPosition(null);
        Activated?.Invoke(this);

        // Check for double-click
        var now = DateTime.Now;
        if ((now - _lastHeaderClick).TotalMilliseconds < 400)
        {
            StartEditing();
            _lastHeaderClick = DateTime.MinValue;
            e.Handled = true;
        }
        else
        {
            _lastHeaderClick = now;
        }
    }

    private void StartEditing()
    {
        // Guards against reopening while already editing and against a pane without a tab.
        if (_isEditing || _pane?.Tab == null) return;

        _isEditing = true;
        TitleText.Visibility = Visibility.Collapsed;
        TitleEditor.Text = _pane.Tab.Title;
        TitleEditor.Visibility = Visibility.Visible;
        TitleEditor.Focus();
        TitleEditor.SelectAll();
    }

    /// <summary>
    /// Clearing _isEditing first matters: FocusTerminal at the end takes focus from TitleEditor,
    /// its LostFocus calls FinishEditing(true) again, and that call must return at once. Blank or
    /// whitespace text discards the edit even when save is true.
    /// </summary>
    private void FinishEditing(bool save)
    {
        if (!_isEditing) return;

        _isEditing = false;

        if (save && _pane?.Tab != null && !string.IsNullOrWhiteSpace(TitleEditor.Text))
        {
            _pane.Tab.Title = TitleEditor.Text;
            _pane.Tab.IsManuallyNamed = true;  // Prevent auto-rename from overwriting
            TitleText.Text = TitleEditor.Text;
        }

        TitleEditor.Visibility = Visibility.Collapsed;
        TitleText.Visibility = Visibility.Visible;

        // Return focus to terminal
        TerminalView.FocusTerminal();
    }

    /// <summary>
    /// Enter commits and Escape cancels; both mark the key handled.
    /// </summary>
    private void TitleEditor_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            FinishEditing(true);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            FinishEditing(false);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clicking away from the editor commits the new title, the same as Enter.
    /// </summary>
    private void TitleEditor_LostFocus(object sender, RoutedEventArgs e)
    {
        FinishEditing(true);
    }

    /// <summary>
    /// DoDragDrop blocks until the drop or cancel completes, so resetting _isDragging and raising
    /// DragEnded come after the drag has finished.
    /// </summary>
    private void Header_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && !_isDragging)
        {
            var diff = _dragStartPoint - e.GetPosition(null);
            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                _isDragging = true;
                DragStarted?.Invoke(this);
                var data = new DataObject("TerminalPane", this);
                DragDrop.DoDragDrop(PaneHeader, data, DragDropEffects.Move);
                _isDragging = false;
                DragEnded?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// DropZone.None matches no zone, so the overlay shows with every zone unhighlighted.
    /// </summary>
    public void ShowDropZoneIndicators()
    {
        // Show zone underlays immediately when drag starts
        ShowDropZones(DropZone.None);
    }

    public void HideDropZoneIndicators()
    {
        HideDropZones();
    }

    /// <summary>
    /// Left and right strips are min(60, 25% of width) and top and bottom strips are min(50, 25% of
    /// height). For a 400×300 pane they are 60 and 50 wide, so (30, 20) lies in both the left and
    /// top strips; the order of the checks returns Left. The point (200, 280) has y &gt; 250 and
    /// returns Bottom. Points on a strip boundary count as Center.
    /// </summary>
    private DropZone GetDropZone(Point pos, Size size)
    {
        double x = pos.X;
        double y = pos.Y;
        double w = size.Width;
        double h = size.Height;

        // Edge zones are 25% of the smaller dimension, capped at max values
        double edgeWidth = Math.Min(EdgeZoneWidth, w * 0.25);
        double edgeHeight = Math.Min(EdgeZoneHeight, h * 0.25);

        double edgeLeft = edgeWidth;
        double edgeRight = w - edgeWidth;
        double edgeTop = edgeHeight;
        double edgeBottom = h - edgeHeight;

        // If in center region (not in any edge zone), return Center immediately
        if (x >= edgeLeft && x <= edgeRight && y >= edgeTop && y <= edgeBottom)
        {
            return DropZone.Center;
        }

        // Check edges - closest edge wins
        if (x < edgeWidth) return DropZone.Left;
        if (x > w - edgeWidth) return DropZone.Right;
        if (y < edgeHeight) return DropZone.Top;
        if (y > h - edgeHeight) return DropZone.Bottom;

        return DropZone.Center;
    }

    private void ShowDropZones(DropZone activeZone)
    {
        DropZoneOverlay.Visibility = Visibility.Visible;

        // Highlight the active zone
        SetZoneStyle(DropZoneLeft, activeZone == DropZone.Left);
        SetZoneStyle(DropZoneRight, activeZone == DropZone.Right);
        SetZoneStyle(DropZoneTop, activeZone == DropZone.Top);
        SetZoneStyle(DropZoneBottom, activeZone == DropZone.Bottom);
        SetZoneStyle(DropZoneCenter, activeZone == DropZone.Center);
    }

    /// <summary>
    /// Builds new brushes on each call. Only TextBlocks that sit directly inside StackPanel
    /// children of the zone Border are recoloured: white when active and grey otherwise.
    /// </summary>
    private void SetZoneStyle(Border zone, bool isActive)
    {
        if (isActive)
        {
            zone.Background = new SolidColorBrush(Color.FromArgb(180, 0, 122, 204));
            zone.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 0, 122, 204));
            // Change text colors for active zone
            foreach (var child in LogicalTreeHelper.GetChildren(zone))
            {
                if (child is StackPanel sp)
                {
                    foreach (var spChild in sp.Children)
                    {
                        if (spChild is TextBlock tb)
                            tb.Foreground = Brushes.White;
                    }
                }
            }
        }
        else
        {
            zone.Background = new SolidColorBrush(Color.FromArgb(64, 51, 51, 51));
            zone.BorderBrush = new SolidColorBrush(Color.FromArgb(96, 128, 128, 128));
            // Restore normal text colors
            foreach (var child in LogicalTreeHelper.GetChildren(zone))
            {
                if (child is StackPanel sp)
                {
                    foreach (var spChild in sp.Children)
                    {
                        if (spChild is TextBlock tb)
                            tb.Foreground = new SolidColorBrush(Color.FromRgb(153, 153, 153)); // #999999
                    }
                }
            }
        }
    }

    private void HideDropZones()
    {
        DropZoneOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A pane dragged over itself gets no effect; hideOnSamePane lets the pane-level handler hide
    /// the overlay while the overlay's own handler leaves it visible. Marking the event handled
    /// keeps it from bubbling to enclosing elements.
    /// </summary>
    private void HandleDragOver(DragEventArgs e, bool hideOnSamePane)
    {
        if (e.Data.GetDataPresent("TerminalPane"))
        {
            var dragged = e.Data.GetData("TerminalPane") as TerminalPane;
            if (dragged != this)
            {
                var zone = GetDropZone(e.GetPosition(this), new Size(ActualWidth, ActualHeight));
                ShowDropZones(zone);
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                if (hideOnSamePane)
                    HideDropZones();
            }
        }
        else if (e.Data.GetDataPresent("TabViewModel"))
        {
            // External tab from another window
            var zone = GetDropZone(e.GetPosition(this), new Size(ActualWidth, ActualHeight));
            ShowDropZones(zone);
            e.Effects = DragDropEffects.Move;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    /// <summary>
    /// The zone is recomputed from the drop position rather than from the last highlight. A pane
    /// dropped on itself raises nothing, and a "TabViewModel" drop passes its Tab to TabDropped.
    /// </summary>
    private void HandleDrop(DragEventArgs e, bool hideZonesAfter)
    {
        // Handle internal pane drag
        if (e.Data.GetDataPresent("TerminalPane"))
        {
            var dragged = e.Data.GetData("TerminalPane") as TerminalPane;
            if (dragged != null && dragged != this)
            {
                // Determine which zone the drop occurred in based on actual drop position
                var dropZone = GetDropZone(e.GetPosition(this), new Size(ActualWidth, ActualHeight));
                PaneDropped?.Invoke(dragged, this, dropZone);
            }
        }
        else if (e.Data.GetData("TabViewModel") is TabViewModel tabItem)
        {
            TabDropped?.Invoke(this, tabItem.Tab, GetDropZone(e.GetPosition(this), new Size(ActualWidth, ActualHeight)));
        }
        if (hideZonesAfter)
            HideDropZones();
        e.Handled = true;
    }

    private void Pane_DragOver(object sender, DragEventArgs e)
    {
        HandleDragOver(e, hideOnSamePane: true);
    }

    private void Pane_DragLeave(object sender, DragEventArgs e)
    {
        HideDropZones();
    }

    /// <summary>
    /// The overlay is hidden before the drop is handled, so HandleDrop does not need to hide it
    /// again.
    /// </summary>
    private void Pane_Drop(object sender, DragEventArgs e)
    {
        HideDropZones();
        HandleDrop(e, hideZonesAfter: false);
    }

    /// <summary>
    /// Same logic as Pane_DragOver, but the overlay stays visible when the pane is dragged over
    /// itself.
    /// </summary>
    private void Overlay_DragOver(object sender, DragEventArgs e)
    {
        HandleDragOver(e, hideOnSamePane: false);
    }

    private void Overlay_DragLeave(object sender, DragEventArgs e)
    {
        // Don't hide on leave - the pane's DragLeave handles that
        e.Handled = true;
    }

    /// <summary>
    /// Drops on the overlay hide it afterwards through HandleDrop.
    /// </summary>
    private void Overlay_Drop(object sender, DragEventArgs e)
    {
        HandleDrop(e, hideZonesAfter: true);
    }

    /// <summary>
    /// The close button and the close menu item both raise CloseRequested; the owner decides what
    /// closing does.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this);
    }

    /// <summary>
    /// Raises ExtractRequested with this pane for the owner to handle.
    /// </summary>
    private void ExtractMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ExtractRequested?.Invoke(this);
    }

    private void CloseMenuItem_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this);
    }
}
