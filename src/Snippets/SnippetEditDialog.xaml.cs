/*
 * Fills the form from the given snippet, or from a blank one for a new snippet. On OK, the checks
 * run in order: name, free name, command, then delay. The first failure shows its message in
 * ErrorText and keeps the dialog open.
 */
using System.Windows;

namespace CyvaNor.Snippets;

/// <summary>
/// Adds (snippet null) or edits a snippet. Result is a new object, for Add or for
/// Update(old, new); the original is never changed. The name must be free in the library, the
/// snippet's own name aside.
/// </summary>
public partial class SnippetEditDialog : Window
{
    private readonly Snippet? _original;
    private readonly ISnippetManager _snippetManager;

    public Snippet? Result { get; private set; }

    public SnippetEditDialog(Snippet? snippet, ISnippetManager snippetManager)
    {
        InitializeComponent();
        _original = snippet;
        _snippetManager = snippetManager;

        Title = snippet == null ? "New Snippet" : "Edit Snippet";
        // A blank Snippet supplies the defaults for a new one: category "General" and a typing
        // delay of 2.
        var template = snippet ?? new Snippet();
        NameBox.Text = template.Name;
        CommandBox.Text = template.Command;
        DescriptionBox.Text = template.Description ?? string.Empty;
        CategoryBox.ItemsSource = snippetManager.Categories.ToList();
        CategoryBox.Text = template.Category;
        TagsBox.Text = string.Join(", ", template.Tags);
        AutoSubmitBox.IsChecked = template.AutoSubmit;
        AllowPopupEditingBox.IsChecked = template.AllowPopupEditing;
        SimulateTypingBox.IsChecked = template.SimulateTyping;
        TypingDelayBox.Text = template.TypingDelayMs.ToString();

        Loaded += (_, _) => NameBox.Focus();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            ErrorText.Text = "Enter a name.";
            return;
        }
        // The found snippet is compared by reference, so keeping the snippet's own name passes
        // because the lookup returns the original itself.
        if (_snippetManager.GetByName(name) is { } existing && existing != _original)
        {
            ErrorText.Text = $"A snippet named '{name}' already exists.";
            return;
        }
        if (string.IsNullOrWhiteSpace(CommandBox.Text))
        {
            ErrorText.Text = "Enter a command.";
            return;
        }
        // "5" and "0" pass, while "-1", "2.5" and "" fail.
        if (!int.TryParse(TypingDelayBox.Text.Trim(), out var typingDelayMs) || typingDelayMs < 0)
        {
            ErrorText.Text = "The typing delay must be a whole number of milliseconds, 0 or more.";
            return;
        }

        // Command is kept untrimmed. Tags "a, ,b " become ["a", "b"]. Order stays 0 for the
        // library's Add or Update to set.
        Result = new Snippet
        {
            Name = name,
            Command = CommandBox.Text,
            Description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim(),
            Category = string.IsNullOrWhiteSpace(CategoryBox.Text) ? "General" : CategoryBox.Text.Trim(),
            Tags = TagsBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            AutoSubmit = AutoSubmitBox.IsChecked == true,
            AllowPopupEditing = AllowPopupEditingBox.IsChecked == true,
            SimulateTyping = SimulateTypingBox.IsChecked == true,
            TypingDelayMs = typingDelayMs
        };
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
