using CyvaNor.Terminal;

namespace CyvaNor.ViewModels;

/// <summary>
/// A standalone tab in the tab bar. It follows the tab's automatic renames; it is also the
/// payload of the "TabViewModel" drag format.
/// </summary>
public class TabViewModel : TabBarItemViewModel
{
    private TerminalTab _tab = null!;

    public override string Id => Tab.Id;

    public TerminalTab Tab
    {
        get => _tab;
        set
        {
            if (_tab != null) _tab.TitleChanged -= OnTabTitleChanged;
            _tab = value;
            _tab.TitleChanged += OnTabTitleChanged;
        }
    }

    /// <summary>
    /// Not while the title is being edited, so the edit box keeps what the user typed.
    /// </summary>
    private void OnTabTitleChanged()
    {
        if (!IsEditing) Title = Tab.Title;
    }
}
