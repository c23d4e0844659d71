using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CyvaNor.Terminal;

/// <summary>
/// A node of a split's layout tree: a BranchNode that divides its area, or a PaneNode that shows
/// one tab.
/// </summary>
public abstract class SplitNode
{
    /// <summary>
    /// Null for the root.
    /// </summary>
    public SplitNode? Parent { get; set; }

    /// <summary>
    /// Depth-first, children in order.
    /// </summary>
    public abstract IEnumerable<PaneNode> GetAllPanes();
    public abstract PaneNode? FindPane(string paneId);
}

/// <summary>
/// A leaf of the layout tree holding one tab. Tab and IsActive raise PropertyChanged, which the
/// pane's header binds to.
/// </summary>
public class PaneNode : SplitNode, INotifyPropertyChanged
{
    private TerminalTab _tab = null!;
    private bool _isActive;

    public string Id { get; set; } = Guid.NewGuid().ToString();

    public TerminalTab Tab
    {
        get => _tab;
        set
        {
            if (_tab == value) return;
            _tab = value;
            OnPropertyChanged();
        }
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public override IEnumerable<PaneNode> GetAllPanes()
    {
        yield return this;
    }

    public override PaneNode? FindPane(string paneId) => Id == paneId ? this : null;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
