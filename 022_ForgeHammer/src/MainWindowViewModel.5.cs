/*
 * Holds the bindable state of the main window's view model. Each [ObservableProperty] partial
 * property gets its body from the CommunityToolkit.Mvvm source generator, which stores the value
 * and raises change notifications, so bound controls refresh when other parts of this partial
 * class assign it. These properties share no logic with one another. Most text fields start empty
 * and most selections start null until they are assigned.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.AI.Abstractions;
using Forge.AI.Anthropic;
using Forge.AI.Codex;
using Forge.AI.OpenAI;
using Forge.Domain;
using Forge.EngineerRegistry.Abstractions;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.Onboarding.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Operations.Abstractions;

namespace Forge.Hammer;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable, ICodexExecutionToolHost
{
    /// <summary>
    /// Starts with a prompt so the status area shows text before any connection is chosen.
    /// </summary>
    [ObservableProperty]
    public partial string StatusMessage { get; set; } = "Choose a connection.";

    /// <summary>
    /// Null until a connection is picked. The generated setter raises a notification only when the
    /// new value differs from the current one.
    /// </summary>
    [ObservableProperty]
    public partial HammerConnection? SelectedConnection { get; set; }

    [ObservableProperty]
    public partial EngineerFloorItem? SelectedEngineer { get; set; }

    [ObservableProperty]
    public partial EngineeringProject? SelectedCheckoutProject { get; set; }

    /// <summary>
    /// Has no initializer, so it starts as false (non-billable) until it is set.
    /// </summary>
    [ObservableProperty]
    public partial bool CheckoutBillable { get; set; }

    [ObservableProperty]
    public partial ActiveEngineerSession? SelectedActiveSession { get; set; }

    [ObservableProperty]
    public partial EngineerMission? SelectedMission { get; set; }

    /// <summary>
    /// Text inputs like this one start as string.Empty rather than null, so bound text boxes and
    /// string checks need no null handling for them.
    /// </summary>
    [ObservableProperty]
    public partial string MissionTitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string MissionObjective { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string AcceptanceCriteria { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Directive { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string EngineerResponse { get; set; } = string.Empty;

    [ObservableProperty]
    public partial SparkRegistration? SelectedSpark { get; set; }

    [ObservableProperty]
    public partial string ExecutionFileName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ExecutionArguments { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ExecutionWorkingDirectory { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ExecutionOutput { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ReviewFeedback { get; set; } = string.Empty;

    /// <summary>
    /// These nullable properties stay null until assigned, so any binding to them must handle a
    /// missing value.
    /// </summary>
    [ObservableProperty]
    public partial WorkingSessionState? WorkingState { get; set; }

    [ObservableProperty]
    public partial DailyBriefing? Briefing { get; set; }

    [ObservableProperty]
    public partial OperationalMemorySnapshot? OperationalMemory { get; set; }

    [ObservableProperty]
    public partial EngineerWorkingSession? EngineerWorkingSession { get; set; }

    [ObservableProperty]
    public partial string EngineerUpdate { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string DecisionTitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string DecisionDetails { get; set; } = string.Empty;

    [ObservableProperty]
    public partial OrganizationConfiguration? OrganizationConfiguration { get; set; }

    [ObservableProperty]
    public partial string LiveWorkState { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string LiveWorkSummary { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string UpdateStatus { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike the other text fields, so null and empty remain distinct states for this
    /// value.
    /// </summary>
    [ObservableProperty]
    public partial string? AvailableUpdateUrl { get; set; }

    [ObservableProperty]
    public partial bool IsUpdateAvailable { get; set; }

    [ObservableProperty]
    public partial EngineeringAttachmentClassification? AttachmentClassification { get; set; }

    /// <summary>
    /// Starts true, so this option is on unless it is cleared.
    /// </summary>
    [ObservableProperty]
    public partial bool PreserveAttachmentsAsProjectArtifacts { get; set; } = true;

    /// <summary>
    /// Starts with the literal "ollama" as its initial value.
    /// </summary>
    [ObservableProperty]
    public partial string ReasoningEngine { get; set; } = "ollama";
}
