using System.ComponentModel;
using System.Runtime.CompilerServices;
using CyvaNor.Utilities;

namespace CyvaNor.Terminal;

/// <summary>
/// Split pane용 BranchNode
/// </summary>
public class BranchNode : SplitNode
{
    /// <summary>
    /// 분할 방향
    /// </summary>
    public SplitDirection Direction { get; set; }

    /// <summary>
    /// 자식 목록
    /// </summary>
    public List<SplitNode> Children { get; } = new();

    /// <summary>
    /// 자식 영역의 비율
    /// </summary>
    public List<double> Ratios { get; } = new();

    public override IEnumerable<PaneNode> GetAllPanes()
    {
        foreach (var child in Children)
        {
            foreach (var pane in child.GetAllPanes())
            {
                yield return pane;
            }
        }
    }

    public override PaneNode? FindPane(string paneId)
    {
        foreach (var child in Children)
        {
            var found = child.FindPane(paneId);
            // The first match in depth-first order wins.
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// 자식 추가 (특정 인덱스에 지정 가능)
    /// </summary>
    /// <param name="child">추가할 자식</param>
    /// <param name="index">추가할 인덱스 (null이면 끝에 추가)</param>
    public void AddChild(SplitNode child, int? index = null)
    {
        if (child == null) return;
        // The child's Parent is overwritten. The caller must detach it from any earlier parent
        // first.
        child.Parent = this;

        // An index outside 0..Count, or null, appends at the end.
        if (index.HasValue && index.Value >= 0 && index.Value <= Children.Count)
        {
            Children.Insert(index.Value, child);
        }
        else
        {
            Children.Add(child);
        }

        // Any ratios set earlier are discarded, and every child gets an equal share.
        RecalculateRatios();
    }

    /// <summary>
    /// 자식 제거
    /// </summary>
    /// <param name="child">제거할 자식</param>
    /// <returns>제거 성공 여부</returns>
    public bool RemoveChild(SplitNode child)
    {
        var index = Children.IndexOf(child);
        // A node that is not a direct child leaves the list and the ratios untouched.
        if (index < 0) return false;

        Children.RemoveAt(index);
        child.Parent = null;
        RecalculateRatios();
        return true;
    }

    /// <summary>
    /// 동등 비율로 재계산
    /// </summary>
    public void RecalculateRatios()
    {
        Ratios.Clear();
        if (Children.Count > 0)
        {
            // Three children give 1/3 each. With no children, Ratios stays empty.
            var equalRatio = 1.0 / Children.Count;
            for (int i = 0; i < Children.Count; i++)
            {
                Ratios.Add(equalRatio);
            }
        }
    }
}

/// <summary>
/// Split pane 컨테이너
/// </summary>
public class SplitContainer : INotifyPropertyChanged, IDisposable
{
    private SplitNode? _root;
    private string? _activePaneId;
    private string? _customTitle;
    private int _disposed;

    /// <summary>
    /// 사용자 설정 탭 제목 (null이면 Split (N) 형식 사용)
    /// </summary>
    public string? CustomTitle
    {
        get => _customTitle;
        set
        {
            if (_customTitle != value)
            {
                _customTitle = value;
                OnPropertyChanged(nameof(CustomTitle));
                // The displayed title includes the custom title, so it changes too. For example,
                // "Work" with three panes shows "Work (3)".
                OnPropertyChanged(nameof(Title));
            }
        }
    }

    /// <summary>
    /// SplitContainer 고유 ID
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// 루트 노드
    /// </summary>
    public SplitNode? Root
    {
        get => _root;
        private set
        {
            _root = value;
            OnPropertyChanged(nameof(Root));
            // Every Root assignment raises LayoutChanged, including assigning null.
            LayoutChanged?.Invoke();
        }
    }

    /// <summary>
    /// 현재 활성화된 pane ID
    /// </summary>
    public string? ActivePaneId
    {
        get => _activePaneId;
        set
        {
            DebugLog.Log("SplitContainer", $"ActivePaneId setter - current={_activePaneId}, new={value}");
            // Assigning the current value raises no events, so re-selecting the active pane is
            // silent.
            if (_activePaneId != value)
            {
                _activePaneId = value;
                // IsActive flags are updated before any notification, so handlers see consistent
                // pane states.
                UpdateActivePaneStates();
                OnPropertyChanged(nameof(ActivePaneId));
                DebugLog.Log("SplitContainer", "ActivePaneId: Invoking ActivePaneChanged event");
                ActivePaneChanged?.Invoke();
            }
            else
            {
                DebugLog.Log("SplitContainer", "ActivePaneId: Same value, not invoking event");
            }
        }
    }

    /// <summary>
    /// 현재 활성 pane
    /// </summary>
    public PaneNode? ActivePane => _activePaneId != null ? Root?.FindPane(_activePaneId) : null;

    /// <summary>
    /// 모든 pane 목록
    /// </summary>
    public IEnumerable<PaneNode> AllPanes => Root?.GetAllPanes() ?? Enumerable.Empty<PaneNode>();

    /// <summary>
    /// pane 수
    /// </summary>
    public int PaneCount => AllPanes.Count();

    /// <summary>
    /// 표시용 제목 (예: "Split (3)")
    /// </summary>
    public string Title => string.IsNullOrEmpty(CustomTitle)
        ? $"Split ({PaneCount})"
        : $"{CustomTitle} ({PaneCount})";

    /// <summary>
    /// 레이아웃 변경 이벤트
    /// </summary>
    public event Action? LayoutChanged;

    /// <summary>
    /// 활성 pane 변경 이벤트
    /// </summary>
    public event Action? ActivePaneChanged;

    // INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// 두 탭으로 SplitContainer 생성
    /// </summary>
    /// <param name="tab1">첫 번째 탭</param>
    /// <param name="tab2">두 번째 탭</param>
    /// <param name="direction">분할 방향</param>
    public static SplitContainer Create(TerminalTab tab1, TerminalTab tab2,
        SplitDirection direction = SplitDirection.Horizontal)
    {
        var container = new SplitContainer();

        var pane1 = new PaneNode { Tab = tab1 };
        var pane2 = new PaneNode { Tab = tab2 };

        var branch = new BranchNode { Direction = direction };
        branch.AddChild(pane1);
        branch.AddChild(pane2);

        container.Root = branch;
        // This is set after Root so that pane1 is found in the tree and flagged active.
        container.ActivePaneId = pane1.Id;

        return container;
    }

    /// <summary>
    /// 단일 PaneNode로 SplitContainer 생성 (드래그 취소 시 원래 상태 복구용)
    /// </summary>
    public static SplitContainer CreateSingle(TerminalTab tab)
    {
        var container = new SplitContainer();
        var pane = new PaneNode { Tab = tab };
        // The root is a bare PaneNode with no branch. A later split wraps it in a new branch.
        container.Root = pane;
        container.ActivePaneId = pane.Id;
        return container;
    }

    /// <summary>
    /// 탭 추가 (분할)
    /// </summary>
    /// <param name="tab">추가할 탭</param>
    /// <param name="targetPaneId">기준이 되는 pane ID</param>
    /// <param name="zone">드롭 영역</param>
    public PaneNode? AddPane(TerminalTab tab, string targetPaneId, DropZone zone)
    {
        // None and Center cannot split. Center is handled as a tab swap in MovePane.
        if (zone == DropZone.None || zone == DropZone.Center)
            return null;

        var targetPane = Root?.FindPane(targetPaneId);
        if (targetPane == null)
            return null;

        var newPane = new PaneNode { Tab = tab };

        var direction = zone == DropZone.Left || zone == DropZone.Right
            ? SplitDirection.Horizontal
            : SplitDirection.Vertical;

        var insertBefore = zone == DropZone.Left || zone == DropZone.Top;

        InsertPaneRelativeTo(targetPane, newPane, direction, insertBefore);

        // The new pane must already be in the tree so that UpdateActivePaneStates marks it active.
        ActivePaneId = newPane.Id;
        // This fires even when InsertPaneRelativeTo already raised LayoutChanged through the Root
        // setter.
        LayoutChanged?.Invoke();
        OnPropertyChanged(nameof(Title));

        return newPane;
    }

    /// <summary>
    /// pane 이동
    /// </summary>
    /// <param name="sourcePaneId">이동할 pane ID</param>
    /// <param name="targetPaneId">기준이 되는 pane ID</param>
    /// <param name="zone">드롭 영역</param>
    public void MovePane(string sourcePaneId, string targetPaneId, DropZone zone)
    {
        DebugLog.Log("SplitContainer", $"MovePane called - source={sourcePaneId}, target={targetPaneId}, zone={zone}");

        if (zone == DropZone.None)
            return;

        // Moving a pane onto itself would detach it and then insert it next to itself, so it is
        // ignored.
        if (sourcePaneId == targetPaneId)
            return;

        var sourcePane = Root?.FindPane(sourcePaneId);
        var targetPane = Root?.FindPane(targetPaneId);

        if (sourcePane == null || targetPane == null)
        {
            DebugLog.Log("SplitContainer", "MovePane: Source or target pane not found");
            return;
        }

        DebugLog.Log("SplitContainer", $"MovePane: Source Tab={sourcePane.Tab?.Title}, Target Tab={targetPane.Tab?.Title}");

        // Center swaps only the tabs. Pane ids stay where they are, so ActivePaneId keeps pointing
        // at the same position, now holding the other tab.
        if (zone == DropZone.Center)
        {
            // 같은 pane에 드롭: pane의 Tab만 교체 (탭 순서 유지, 터미널 인스턴스 유지)
            var sourceTab = sourcePane.Tab;
            var targetTab = targetPane.Tab;

            DebugLog.Log("SplitContainer", $"MovePane: SWAP - Before swap:");
            DebugLog.Log("SplitContainer", $"  SourcePane.Id={sourcePane.Id}, SourcePane.Tab.Title={sourceTab?.Title}, SourcePane.Tab.HashCode={sourceTab?.GetHashCode()}");
            DebugLog.Log("SplitContainer", $"  TargetPane.Id={targetPane.Id}, TargetPane.Tab.Title={targetTab?.Title}, TargetPane.Tab.HashCode={targetTab?.GetHashCode()}");

            // swap
            (sourcePane.Tab, targetPane.Tab) = (targetPane.Tab, sourcePane.Tab);

            DebugLog.Log("SplitContainer", $"MovePane: SWAP - After swap:");
            DebugLog.Log("SplitContainer", $"  SourcePane.Id={sourcePane.Id}, SourcePane.Tab.Title={sourcePane.Tab?.Title}, SourcePane.Tab.HashCode={sourcePane.Tab?.GetHashCode()}");
            DebugLog.Log("SplitContainer", $"  TargetPane.Id={targetPane.Id}, TargetPane.Tab.Title={targetPane.Tab?.Title}, TargetPane.Tab.HashCode={targetPane.Tab?.GetHashCode()}");

            DebugLog.Log("SplitContainer", "MovePane: Invoking LayoutChanged for swap");
            LayoutChanged?.Invoke();
            return;
        }

        // 방향별: pane 제거 후 타겟 기준 재배치
        RemovePaneNode(sourcePane);

        var direction = zone == DropZone.Left || zone == DropZone.Right
            ? SplitDirection.Horizontal
            : SplitDirection.Vertical;

        var insertBefore = zone == DropZone.Left || zone == DropZone.Top;

        // The source was detached above, which can collapse its old parent and move or re-root the
        // target. The target's Parent is therefore read only after that removal.
        InsertPaneRelativeTo(targetPane, sourcePane, direction, insertBefore);

        DebugLog.Log("SplitContainer", "MovePane: Invoking LayoutChanged for move");
        LayoutChanged?.Invoke();
    }

    /// <summary>
    /// pane 제거
    /// </summary>
    /// <param name="paneId">제거할 pane ID</param>
    /// <returns>제거된 탭</returns>
    public TerminalTab? RemovePane(string paneId)
    {
        var pane = Root?.FindPane(paneId);
        if (pane == null)
            return null;

        var tab = pane.Tab;

        RemovePaneNode(pane);

        // 활성 pane이 제거되면 다른 pane으로 전환
        if (ActivePaneId == paneId)
        {
            // The pane is already out of the tree, so it cannot be picked again. The first
            // remaining pane in depth-first order is chosen, or null if the tree is now empty.
            var firstPane = AllPanes.FirstOrDefault();
            ActivePaneId = firstPane?.Id;
        }

        LayoutChanged?.Invoke();
        OnPropertyChanged(nameof(Title));
        return tab;
    }

    /// <summary>
    /// 활성 pane 설정
    /// </summary>
    public void SetActivePane(string paneId)
    {
        DebugLog.Log("SplitContainer", $"SetActivePane called - paneId={paneId}, current ActivePaneId={_activePaneId}");
        var pane = Root?.FindPane(paneId);
        if (pane != null)
        {
            DebugLog.Log("SplitContainer", $"SetActivePane: Found pane, Tab={pane.Tab?.Title}, setting ActivePaneId");
            ActivePaneId = paneId;
        }
        else
        {
            DebugLog.Log("SplitContainer", $"SetActivePane: Pane not found for id={paneId}");
        }
    }

    /// <summary>
    /// 방향키 네비게이션
    /// </summary>
    /// <param name="direction">이동 방향</param>
    /// <returns>이동한 pane</returns>
    public PaneNode? NavigatePane(Direction direction)
    {
        if (ActivePane == null)
            return null;

        var allPanes = AllPanes.ToList();
        // With a single pane there is nowhere to go, so the active pane is returned unchanged.
        if (allPanes.Count <= 1)
            return ActivePane;

        var currentIndex = allPanes.FindIndex(p => p.Id == ActivePaneId);
        if (currentIndex < 0)
            return ActivePane;

        // 간단한 순환 방식: 다음/이전 pane으로 이동
        var nextIndex = direction switch
        {
            Direction.Left or Direction.Up => Math.Max(0, currentIndex - 1),
            Direction.Right or Direction.Down => Math.Min(allPanes.Count - 1, currentIndex + 1),
            _ => currentIndex
        };

        var nextPane = allPanes[nextIndex];
        ActivePaneId = nextPane.Id;
        return ActivePane;
    }

    /// <summary>
    /// target pane 주변에 newPane 삽입
    /// </summary>
    private void InsertPaneRelativeTo(PaneNode target, PaneNode newPane,
        SplitDirection direction, bool insertBefore)
    {
        var parent = target.Parent as BranchNode;

        if (parent == null)
        {
            // target이 루트인 경우: 새 BranchNode 생성
            var newBranch = new BranchNode { Direction = direction };

            if (insertBefore)
            {
                newBranch.AddChild(newPane);
                newBranch.AddChild(target);
            }
            else
            {
                newBranch.AddChild(target);
                newBranch.AddChild(newPane);
            }

            Root = newBranch;
        }
        else if (parent.Direction == direction)
        {
            // 같은 방향: 형제로 추가
            var index = parent.Children.IndexOf(target);
            // After the target means index + 1. For example, a target at index 1 with "after"
            // inserts at 2.
            var newIndex = insertBefore ? index : index + 1;
            parent.AddChild(newPane, newIndex);
        }
        else
        {
            // 다른 방향: 중첩 BranchNode 생성
            var index = parent.Children.IndexOf(target);
            // The target is swapped in place for a new branch at the same index, so its position
            // among its siblings is kept. Ratios are reset below because direct list edits bypass
            // AddChild and RemoveChild.
            parent.Children.RemoveAt(index);

            var nestedBranch = new BranchNode { Direction = direction };
            // The nested branch's Parent is set here because it is inserted with Children.Insert
            // rather than AddChild. The AddChild calls below then reparent the target to the
            // nested branch.
            nestedBranch.Parent = parent;

            if (insertBefore)
            {
                nestedBranch.AddChild(newPane);
                nestedBranch.AddChild(target);
            }
            else
            {
                nestedBranch.AddChild(target);
                nestedBranch.AddChild(newPane);
            }

            parent.Children.Insert(index, nestedBranch);
            parent.RecalculateRatios();
        }
    }

    /// <summary>
    /// pane 노드 제거 및 트리 정리
    /// </summary>
    private void RemovePaneNode(PaneNode pane)
    {
        if (pane == null)
            return;

        var parent = pane.Parent as BranchNode;

        // A pane with no branch parent is the root, so removing it leaves the tree empty.
        if (parent == null)
        {
            // 루트 pane인 경우
            Root = null;
            return;
        }

        parent.RemoveChild(pane);

        // 자식이 1개만 남으면 병합
        if (parent.Children.Count == 1)
        {
            // The remaining child may be a branch. It is promoted as is, without merging into a
            // grandparent of the same direction.
            var remainingChild = parent.Children[0];
            if (remainingChild == null)
                return;

            var grandParent = parent.Parent as BranchNode;

            if (grandParent == null)
            {
                // 부모가 루트인 경우: 자식을 루트로 승격
                remainingChild.Parent = null;
                Root = remainingChild;
            }
            else
            {
                // 조부모의 자식으로 교체
                var index = grandParent.Children.IndexOf(parent);
                if (index >= 0 && index < grandParent.Children.Count)
                {
                    // The pane is replaced in place in the grandparent, so the child count and the
                    // existing ratio slot are unchanged.
                    grandParent.Children[index] = remainingChild;
                    remainingChild.Parent = grandParent;
                }
            }
        }
        else if (parent.Children.Count == 0)
        {
            // 빈 BranchNode 제거
            var grandParent = parent.Parent as BranchNode;
            if (grandParent != null)
            {
                grandParent.RemoveChild(parent);
            }
            else if (parent == Root)
            {
                Root = null;
            }
        }
    }

    private void UpdateActivePaneStates()
    {
        foreach (var pane in AllPanes)
        {
            pane.IsActive = pane.Id == _activePaneId;
        }
    }

    /// <summary>
    /// PropertyChanged 발생
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// SplitContainer 리소스 해제
    /// </summary>
    public void Dispose()
    {
        // 이중 해제 방지를 위해 원자적 연산 사용
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
            return;

        // Handlers are cleared first, so resetting Root below notifies no layout listeners.
        // PropertyChanged is still raised.
        LayoutChanged = null;
        ActivePaneChanged = null;
        Root = null;
        // This stops the finalizer from running after an explicit Dispose.
        GC.SuppressFinalize(this);
    }

    ~SplitContainer()
    {
        // No property handler runs on the finalizer thread.
        PropertyChanged = null;
        Dispose();
    }
}
