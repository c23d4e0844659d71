using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyvaNor.Models;
using CyvaNor.Utilities;
using Microsoft.Win32;

namespace CyvaNor.Snippets;

/// <summary>
/// The sidebar's Snippets tab: the library grouped by category, in the category order, each
/// category an expander whose state is kept in the settings. A click on a snippet asks the host to
/// insert it; its context menu edits or deletes it. New, Import and Export sit on top.
/// </summary>
public partial class SnippetsPanel : UserControl
{
    private static readonly Brush ItemBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
    private const string YamlFilter = "YAML files (*.yaml)|*.yaml";

    private ISnippetManager _snippetManager = null!;
    private AppSettings _settings = null!;
    private Action _saveSettings = null!;

    /// <summary>Fires with the snippet clicked.</summary>
    public event Action<Snippet>? InsertRequested;

    public SnippetsPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sets the library shown and the settings that keep the expanded categories;
    /// <paramref name="saveSettings"/> writes them to disk.
    /// </summary>
    public void Initialize(ISnippetManager snippetManager, AppSettings settings, Action saveSettings)
    {
        _snippetManager = snippetManager;
        _settings = settings;
        _saveSettings = saveSettings;
    }

    /// <summary>
    /// The library is followed only while the panel is shown, so a closed window leaves no handler
    /// on it. A repeated Loaded adds no second handler.
    /// </summary>
    private void SnippetsPanel_Loaded(object sender, RoutedEventArgs e)
    {
        _snippetManager.OnSnippetsChanged -= OnSnippetsChanged;
        _snippetManager.OnSnippetsChanged += OnSnippetsChanged;
        Render();
    }

    private void SnippetsPanel_Unloaded(object sender, RoutedEventArgs e)
    {
        _snippetManager.OnSnippetsChanged -= OnSnippetsChanged;
    }

    /// <summary>
    /// Sync raises the change off the UI thread.
    /// </summary>
    private void OnSnippetsChanged() => Dispatcher.BeginInvoke(Render);

    private void Render()
    {
        CategoryList.Children.Clear();
        foreach (var category in _snippetManager.Categories)
        {
            var snippets = _snippetManager.GetByCategory(category).ToList();
            var list = new StackPanel();
            foreach (var snippet in snippets)
                list.Children.Add(SnippetButton(snippet));

            var expander = new Expander
            {
                Header = $"{category} ({snippets.Count})",
                Foreground = ItemBrush,
                Margin = new Thickness(0, 0, 0, 4),
                Content = list,
                IsExpanded = _settings.ExpandedSnippetCategories.Contains(category, StringComparer.OrdinalIgnoreCase)
            };
            // Attached after IsExpanded is set, so drawing writes no settings.
            expander.Expanded += (_, _) => SetExpanded(category, true);
            expander.Collapsed += (_, _) => SetExpanded(category, false);
            CategoryList.Children.Add(expander);
        }
    }

    private Button SnippetButton(Snippet snippet)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = snippet.Name, TextTrimming = TextTrimming.CharacterEllipsis },
            ToolTip = string.IsNullOrWhiteSpace(snippet.Description) ? snippet.Command : $"{snippet.Description}\n{snippet.Command}",
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            Foreground = ItemBrush,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 2, 4, 2)
        };
        button.Click += (_, _) => InsertRequested?.Invoke(snippet);

        var edit = new MenuItem { Header = "Edit..." };
        edit.Click += (_, _) => EditSnippet(snippet);
        var delete = new MenuItem { Header = "Delete" };
        delete.Click += (_, _) => DeleteSnippet(snippet);
        button.ContextMenu = new ContextMenu { Items = { edit, delete } };
        return button;
    }

    private void SetExpanded(string category, bool expanded)
    {
        _settings.ExpandedSnippetCategories.RemoveAll(c => string.Equals(c, category, StringComparison.OrdinalIgnoreCase));
        if (expanded)
            _settings.ExpandedSnippetCategories.Add(category);
        _saveSettings();
    }

    private void NewButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SnippetEditDialog(null, _snippetManager) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true && dialog.Result != null)
            _snippetManager.Add(dialog.Result);
    }

    private void EditSnippet(Snippet snippet)
    {
        var dialog = new SnippetEditDialog(snippet, _snippetManager) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true && dialog.Result != null)
            _snippetManager.Update(snippet, dialog.Result);
    }

    private void DeleteSnippet(Snippet snippet)
    {
        if (MessageBox.Show($"Delete the snippet '{snippet.Name}'?", "Delete Snippet",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            _snippetManager.Remove(snippet);
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Import Snippets", Filter = YamlFilter };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            _snippetManager.Import(dialog.FileName);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "SnippetsPanel.Import");
            MessageBox.Show($"The snippets could not be imported:\n{ex.Message}", "Import Failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Title = "Export Snippets", Filter = YamlFilter, FileName = "snippets.yaml" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            _snippetManager.Export(dialog.FileName);
        }
        catch (Exception ex)
        {
            DebugLog.LogException(ex, "SnippetsPanel.Export");
            MessageBox.Show($"The snippets could not be exported:\n{ex.Message}", "Export Failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
