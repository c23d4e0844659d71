using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyvaNor.Models;
using CyvaNor.Terminal;
using CyvaNor.Utilities;

namespace CyvaNor.History;

/// <summary>
/// The sidebar's History tab: the pinned items of the history manager, then the output history
/// of the tab shown. A click on an item asks the host to insert its text; pinned items offer
/// label, move, unpin and remove in their context menu, output items a Pin button.
/// </summary>
public partial class HistoryPanel : UserControl
{
    private static readonly Brush ItemBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));

    private IHistoryManager _historyManager = null!;
    private AppSettings _settings = null!;
    private Action _saveSettings = null!;
    private TerminalTab? _tab;

    /// <summary>Fires with the text of the item clicked.</summary>
    public event Action<string>? InsertRequested;

    public HistoryPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sets the manager whose pinned items are shown and the settings that keep the PINNED
    /// section's expanded state; <paramref name="saveSettings"/> writes them to disk.
    /// </summary>
    public void Initialize(IHistoryManager historyManager, AppSettings settings, Action saveSettings)
    {
        _historyManager = historyManager;
        _settings = settings;
        _saveSettings = saveSettings;
        PinnedExpander.IsExpanded = settings.HistoryPinnedExpanded;
        _historyManager.PinnedItemsChanged += Render;
        Render();
    }

    /// <summary>
    /// Shows the output history of the given tab (none for null) and redraws.
    /// </summary>
    public void ShowTab(TerminalTab? tab)
    {
        _tab = tab;
        Render();
    }

    private void Render()
    {
        if (_historyManager == null) return;

        PinnedList.Children.Clear();
        foreach (var item in _historyManager.PinnedItems)
        {
            var button = ItemButton(item);
            button.ContextMenu = PinnedMenu(item);
            PinnedList.Children.Add(button);
        }

        OutputList.Children.Clear();
        if (_tab == null) return;
        // The tab keeps every add, newest first; a text added again shows once, at its newest
        // place (TerminalTab.AddToOutputHistory leaves this move-to-top to the panel).
        foreach (var item in _tab.OutputHistory.DistinctBy(i => i.Text).ToList())
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            // A text already pinned offers no Pin.
            if (!_historyManager.PinnedItems.Any(p => p.Text == item.Text))
            {
                var pin = new Button { Content = "Pin", Style = FindResource("SmallButton") as Style, Margin = new Thickness(4, 0, 0, 0) };
                // A copy is pinned, so the tab's item is left as it is whatever becomes of the pin.
                pin.Click += (_, _) => _historyManager.Pin(item.Clone());
                DockPanel.SetDock(pin, Dock.Right);
                row.Children.Add(pin);
            }
            row.Children.Add(ItemButton(item));
            OutputList.Children.Add(row);
        }
    }

    private Button ItemButton(HistoryItem item)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = item.DisplayText, TextTrimming = TextTrimming.CharacterEllipsis },
            ToolTip = $"{item.Text}\n{item.TabTitle} · {item.TimeAgo}",
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            Foreground = ItemBrush,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 2, 4, 2)
        };
        button.Click += (_, _) => InsertRequested?.Invoke(item.Text);
        return button;
    }

    private ContextMenu PinnedMenu(HistoryItem item)
    {
        var menu = new ContextMenu();
        AddMenuItem(menu, "Label...", () => EditLabel(item));
        AddMenuItem(menu, "Move Up", () => _historyManager.MovePinnedUp(item));
        AddMenuItem(menu, "Move Down", () => _historyManager.MovePinnedDown(item));
        menu.Items.Add(new Separator());
        AddMenuItem(menu, "Unpin", () => _historyManager.Unpin(item));
        AddMenuItem(menu, "Remove", () => _historyManager.Remove(item));
        return menu;
    }

    private static void AddMenuItem(ContextMenu menu, string header, Action action)
    {
        var menuItem = new MenuItem { Header = header };
        menuItem.Click += (_, _) => action();
        menu.Items.Add(menuItem);
    }

    /// <summary>
    /// Asks for the item's label; an empty one shows the text again.
    /// </summary>
    private void EditLabel(HistoryItem item)
    {
        var dialog = new InputDialog("Label", "Label for this pinned item (empty shows its text):", item.Label ?? "")
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true)
            _historyManager.UpdateLabel(item, dialog.Result.Trim());
    }

    private void PinnedExpander_Changed(object sender, RoutedEventArgs e)
    {
        // Initialize's own setting of IsExpanded raises this too; it changes nothing.
        if (_settings == null || _settings.HistoryPinnedExpanded == PinnedExpander.IsExpanded) return;
        _settings.HistoryPinnedExpanded = PinnedExpander.IsExpanded;
        DebugLog.LogEvent("HistoryPanel", "PinnedExpanded", PinnedExpander.IsExpanded.ToString());
        _saveSettings();
    }
}
