/*
 * Tracks one layout draft session along six independent axes: catalog, open, creation,
 * persistence, scene and transition. Each axis changes only through LayoutSessionState's methods.
 * BindCatalog resets every axis, BindExisting and BindNew open a layout, the Mark methods move the
 * persistence and scene axes, and BeginSwitch and EndSwitch bracket a switch. The boolean
 * properties are read-only views computed from the axes.
 */
namespace GdbSchemaParser;

/// <summary>
/// 布局草稿的打开态。
/// </summary>
internal enum LayoutOpenState
{
    None,
    /// <summary>
    /// Opening is set only by BeginSwitch when no layout is open, and EndSwitch returns it to None.
    /// </summary>
    Opening,
    Open
}

/// <summary>
/// 布局草稿的存储态。
/// </summary>
internal enum LayoutCreationState
{
    None,
    Existing,
    /// <summary>
    /// Cleared to Existing by MarkSaved, but only while a layout is open.
    /// </summary>
    NewPendingFirstCommit
}

/// <summary>
/// 布局目录的记录状态。
/// </summary>
internal enum LayoutCatalogState
{
    Empty,
    HasRecords
}

/// <summary>
/// 布局草稿的持久态。
/// </summary>
internal enum LayoutPersistenceState
{
    Clean,
    Dirty,
    Saving,
    /// <summary>
    /// HasUnsavedChanges counts SaveFailed as unsaved, but not Saving.
    /// </summary>
    SaveFailed
}

/// <summary>
/// 布局草稿的展示就绪态。
/// </summary>
internal enum LayoutSceneState
{
    Empty,
    Ready,
    Rendering,
    /// <summary>
    /// Set only by MarkSceneUnavailable. MarkSceneReady(false) gives Empty instead.
    /// </summary>
    Unavailable
}

/// <summary>
/// 布局草稿的切换态。
/// </summary>
internal enum LayoutTransitionState
{
    Idle,
    Switching
}

/// <summary>
/// 布局草稿会话状态。
/// </summary>
internal sealed class LayoutSessionState
{
    /// <summary>
    /// Before any Bind call, the id is empty and each axis holds its first member. This is the same
    /// state BindCatalog(false) produces.
    /// </summary>
    internal string LayoutId { get; private set; } = string.Empty;
    internal LayoutCatalogState Catalog { get; private set; }
    internal LayoutOpenState Open { get; private set; }
    internal LayoutCreationState Creation { get; private set; }
    internal LayoutPersistenceState Persistence { get; private set; }
    internal LayoutSceneState Scene { get; private set; }
    internal LayoutTransitionState Transition { get; private set; }
    internal bool HasOpenLayout => Open == LayoutOpenState.Open;
    internal bool IsNewPendingFirstCommit => Creation == LayoutCreationState.NewPendingFirstCommit;
    internal bool IsSwitching => Transition == LayoutTransitionState.Switching;
    /// <summary>
    /// A draft in the Saving state reports no unsaved changes, so this becomes true again only
    /// through MarkDirty or MarkSaveFailed.
    /// </summary>
    internal bool HasUnsavedChanges => Persistence == LayoutPersistenceState.Dirty || Persistence == LayoutPersistenceState.SaveFailed;

    /// <summary>
    /// Resets every axis and clears the id. Only the catalog axis takes the argument.
    /// </summary>
    internal void BindCatalog(bool hasRecords)
    {
        Catalog = hasRecords ? LayoutCatalogState.HasRecords : LayoutCatalogState.Empty;
        Open = LayoutOpenState.None;
        Creation = LayoutCreationState.None;
        LayoutId = string.Empty;
        Persistence = LayoutPersistenceState.Clean;
        Scene = LayoutSceneState.Empty;
        Transition = LayoutTransitionState.Idle;
    }

    /// <summary>
    /// Changes only the catalog axis and leaves any open layout and its other axes as they are.
    /// </summary>
    internal void UpdateCatalog(bool hasRecords)
    {
        Catalog = hasRecords ? LayoutCatalogState.HasRecords : LayoutCatalogState.Empty;
    }

    /// <summary>
    /// Opening an existing layout implies the catalog has at least one record, so the catalog axis
    /// is forced to HasRecords.
    /// </summary>
    internal void BindExisting(string layoutId, bool hasScene)
    {
        Catalog = LayoutCatalogState.HasRecords;
        Open = LayoutOpenState.Open;
        Creation = LayoutCreationState.Existing;
        LayoutId = layoutId;
        Persistence = LayoutPersistenceState.Clean;
        Scene = hasScene ? LayoutSceneState.Ready : LayoutSceneState.Empty;
        Transition = LayoutTransitionState.Idle;
    }

    /// <summary>
    /// A new layout starts Dirty, so HasUnsavedChanges is true before any edit is made.
    /// </summary>
    internal void BindNew(string layoutId, bool hasScene)
    {
        Catalog = LayoutCatalogState.HasRecords;
        Open = LayoutOpenState.Open;
        Creation = LayoutCreationState.NewPendingFirstCommit;
        LayoutId = layoutId;
        Persistence = LayoutPersistenceState.Dirty;
        Scene = hasScene ? LayoutSceneState.Ready : LayoutSceneState.Empty;
        Transition = LayoutTransitionState.Idle;
    }

    internal void MarkDirty()
    {
        Persistence = LayoutPersistenceState.Dirty;
    }

    internal void MarkSaving()
    {
        Persistence = LayoutPersistenceState.Saving;
    }

    /// <summary>
    /// With no layout open, only Persistence changes and Creation keeps its value.
    /// </summary>
    internal void MarkSaved()
    {
        Persistence = LayoutPersistenceState.Clean;
        if (HasOpenLayout)
        {
            Creation = LayoutCreationState.Existing;
        }
    }

    /// <summary>
    /// For a new layout pending its first commit, this keeps it Dirty and leaves Creation
    /// unchanged. Otherwise it behaves like MarkSaved, ending Clean and Existing.
    /// </summary>
    internal void MarkNewPendingPersisted()
    {
        if (Creation == LayoutCreationState.NewPendingFirstCommit)
        {
            Persistence = LayoutPersistenceState.Dirty;
            return;
        }

        MarkSaved();
    }

    internal void MarkSaveFailed()
    {
        Persistence = LayoutPersistenceState.SaveFailed;
    }

    internal void MarkSceneReady(bool available)
    {
        Scene = available ? LayoutSceneState.Ready : LayoutSceneState.Empty;
    }

    internal void MarkSceneRendering()
    {
        Scene = LayoutSceneState.Rendering;
    }

    internal void MarkSceneUnavailable()
    {
        Scene = LayoutSceneState.Unavailable;
    }

    /// <summary>
    /// When nothing is open, Open becomes Opening, so HasOpenLayout stays false for the whole
    /// switch.
    /// </summary>
    internal void BeginSwitch()
    {
        Transition = LayoutTransitionState.Switching;
        if (!HasOpenLayout)
        {
            Open = LayoutOpenState.Opening;
        }
    }

    /// <summary>
    /// A switch that ends without binding a layout drops Open back to None. After a Bind call, Open
    /// is already Open and is left as it is.
    /// </summary>
    internal void EndSwitch()
    {
        Transition = LayoutTransitionState.Idle;
        if (Open == LayoutOpenState.Opening)
        {
            Open = LayoutOpenState.None;
        }
    }
}
