using CommunityToolkit.Mvvm.ComponentModel;
using Forge.EngineerRegistry.Abstractions;

namespace Forge.Desktop;

/// <summary>
/// One row of an Anvil user's engineer access list: the engineer and whether the user is granted it.
/// </summary>
public sealed partial class EngineerAccessSelection(EngineerProfile engineer) : ObservableObject
{
    public EngineerProfile Engineer { get; } = engineer;

    [ObservableProperty]
    private bool _isGranted;
}
