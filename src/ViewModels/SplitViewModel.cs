using CyvaNor.Terminal;

namespace CyvaNor.ViewModels;

/// <summary>
/// A split in the tab bar; its title is refreshed by TabBarController.Refresh.
/// </summary>
public class SplitViewModel : TabBarItemViewModel
{
    public override string Id => Split.Id;

    public SplitContainer Split { get; set; } = null!;
}
