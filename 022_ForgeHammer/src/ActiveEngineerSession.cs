/*
 * Holds the bindable state of one engineer's working session: the checkout, the directive, live
 * work status, approval and file-change text, and the conversation, activity and attachment
 * collections. At most one unit of work runs at a time, tracked by a CancellationTokenSource.
 * BeginWork creates the source and sets IsWorking, CancelWork signals it, and EndWork clears it
 * only when handed that same source. A director timer adds each paused interval to a running
 * total, so the total survives repeated start and pause cycles. The two clock strings change only
 * when RefreshElapsed runs, which start and pause also call.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Forge.Operations.Abstractions;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace Forge.Hammer;

public sealed partial class ActiveEngineerSession(
    HammerConnection connection,
    Forge.EngineerRegistry.Abstractions.EngineerProfile engineer,
    Forge.EngineerRegistry.Abstractions.EngineerCheckout checkout,
    EngineeringSessionRecord session) : ObservableObject
{
    [ObservableProperty]
    private Forge.EngineerRegistry.Abstractions.EngineerCheckout _checkout = checkout;
    private ICollectionView? _conversationNewestFirst;
    [ObservableProperty]
    private string _directive = string.Empty;
    [ObservableProperty]
    private string _liveWorkState = "IDLE";
    [ObservableProperty]
    private string _liveWorkSummary = "No work has started in this checkout.";
    [ObservableProperty]
    private bool _approvalRequired;
    [ObservableProperty]
    private string _approvalRequest = string.Empty;
    [ObservableProperty]
    private bool _hasFileChanges;
    [ObservableProperty]
    private string _fileChangeSummary = string.Empty;
    [ObservableProperty]
    private string _fileChangeDetails = string.Empty;
    [ObservableProperty]
    private bool _isWorking;
    [ObservableProperty]
    private string _elapsed = "00:00:00";
    [ObservableProperty]
    private string _directorTimeDisplay = "00:00:00";
    [ObservableProperty]
    private bool _isDirectorTimerRunning;
    private TimeSpan _directorElapsed = TimeSpan.Zero;
    private DateTimeOffset? _directorIntervalStartedAt;
    private CancellationTokenSource? _workCancellation;

    public HammerConnection Connection { get; } = connection;
    public Forge.EngineerRegistry.Abstractions.EngineerProfile Engineer { get; } = engineer;
    public EngineeringSessionRecord Session { get; } = session;
    public ObservableCollection<WorkspaceConversationMessage> Conversation { get; } = [];
    /// <summary>
    /// Built lazily and cached, so every binding shares one view sorted newest first over the same
    /// Conversation collection.
    /// </summary>
    public ICollectionView ConversationNewestFirst => _conversationNewestFirst ??= CreateNewestFirstView();
    public ObservableCollection<WorkspaceActivityEvent> WorkActivity { get; } = [];
    public ObservableCollection<WorkspaceAttachment> Attachments { get; } = [];
    public DateTimeOffset StartedAt { get; } = session.StartedAt;
    public string OrganizationName => Connection.Organization.Name;
    public string SessionDisplay => $"{Engineer.DisplayName}  /  {LiveWorkState}";
    public bool CanAcceptDirection => !IsWorking;
    public bool CanCheckIn => !IsWorking;
    public bool CanCancelWork => IsWorking && _workCancellation is { IsCancellationRequested: false };
    /// <summary>
    /// Rounds up, so 61 seconds counts as 2 minutes and any partial minute counts as a whole one,
    /// while zero stays 0.
    /// </summary>
    public int DirectorMinutes => (int)Math.Ceiling(CurrentDirectorElapsed().TotalMinutes);

    public void RefreshElapsed()
    {
        // The hh format shows only the hours within a day, so a 25-hour session displays as
        // 01:00:00.
        Elapsed = (DateTimeOffset.UtcNow - StartedAt).ToString(@"hh\:mm\:ss");
        DirectorTimeDisplay = CurrentDirectorElapsed().ToString(@"hh\:mm\:ss");
    }

    public void StartDirectorTimer()
    {
        // Ignoring repeated starts keeps the current interval's start time from being reset, which
        // would lose the time already run.
        if (IsDirectorTimerRunning)
            return;

        _directorIntervalStartedAt = DateTimeOffset.UtcNow;
        IsDirectorTimerRunning = true;
        RefreshElapsed();
    }

    public void PauseDirectorTimer()
    {
        if (!IsDirectorTimerRunning)
            return;

        // Runs while IsDirectorTimerRunning is still true, so the open interval is added to the
        // stored total. For example, 5 stored minutes plus 3 running minutes gives 8.
        _directorElapsed = CurrentDirectorElapsed();
        _directorIntervalStartedAt = null;
        IsDirectorTimerRunning = false;
        RefreshElapsed();
    }

    /// <summary>
    /// Stopping keeps the accumulated total, and nothing here resets it to zero.
    /// </summary>
    public void StopDirectorTimer() => PauseDirectorTimer();

    private TimeSpan CurrentDirectorElapsed() =>
        _directorElapsed + (IsDirectorTimerRunning && _directorIntervalStartedAt is { } startedAt
            ? DateTimeOffset.UtcNow - startedAt
            : TimeSpan.Zero);

    public void UpdateCheckout(Forge.EngineerRegistry.Abstractions.EngineerCheckout value) => Checkout = value;

    public CancellationTokenSource BeginWork()
    {
        if (IsWorking)
            throw new InvalidOperationException($"{Engineer.DisplayName} already has active work.");

        _workCancellation = new CancellationTokenSource();
        IsWorking = true;
        OnPropertyChanged(nameof(CanCancelWork));
        return _workCancellation;
    }

    public void CancelWork()
    {
        // Only requests cancellation. IsWorking stays true until EndWork, but CanCancelWork turns
        // false once the token reports the request.
        _workCancellation?.Cancel();
        OnPropertyChanged(nameof(CanCancelWork));
    }

    public void EndWork(CancellationTokenSource cancellation)
    {
        // Ignores a source from earlier work, so a late EndWork call cannot end newer work.
        if (!ReferenceEquals(_workCancellation, cancellation))
            return;

        _workCancellation = null;
        // The source is disposed here, so callers must not use it after EndWork.
        cancellation.Dispose();
        IsWorking = false;
        OnPropertyChanged(nameof(CanCancelWork));
    }

    partial void OnDirectiveChanged(string value) => OnPropertyChanged(nameof(Directive));
    /// <summary>
    /// SessionDisplay is built from LiveWorkState, so bindings on it must be told when that value
    /// changes.
    /// </summary>
    partial void OnLiveWorkStateChanged(string value) => OnPropertyChanged(nameof(SessionDisplay));
    /// <summary>
    /// All three Can* flags are computed from IsWorking, so each one is re-raised whenever
    /// IsWorking changes.
    /// </summary>
    partial void OnIsWorkingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanAcceptDirection));
        OnPropertyChanged(nameof(CanCheckIn));
        OnPropertyChanged(nameof(CanCancelWork));
    }

    private ICollectionView CreateNewestFirstView()
    {
        var view = new ListCollectionView(Conversation);
        view.SortDescriptions.Add(new SortDescription(nameof(WorkspaceConversationMessage.OccurredAt), ListSortDirection.Descending));
        return view;
    }
}
