/*
 * Modal single-line text prompt: the constructor fills in the title and prompt, and preselects the
 * default text so typing replaces it. Clicking OK or pressing Enter copies the text into Result
 * and sets DialogResult to true. Cancel or Escape sets it to false and leaves Result empty.
 */
using System.Windows;

namespace CyvaNor;

public partial class InputDialog : Window
{
    public string Result { get; private set; } = string.Empty;

    public InputDialog(string title, string prompt, string defaultValue = "")
    {
        InitializeComponent();

        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = defaultValue;
        InputBox.SelectAll();

        // Focus is set on Loaded because the box cannot take keyboard focus before the window is
        // shown.
        Loaded += (_, _) => InputBox.Focus();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Result = InputBox.Text;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void InputBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter and Escape reuse the button handlers, so keyboard and mouse close the dialog the
        // same way.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            OkButton_Click(sender, e);
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            CancelButton_Click(sender, e);
        }
    }
}
