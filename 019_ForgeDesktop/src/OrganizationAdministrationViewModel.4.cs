using System.IO.Compression;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.AI.OpenAI;
using Forge.Domain;
using Forge.EngineeringIntelligence.Abstractions;
using Forge.Memory.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Workspace.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Windows;

namespace Forge.Desktop;

public sealed partial class OrganizationAdministrationViewModel : ObservableObject
{
    /// <summary>
    /// Read-only and never stored; it always reflects the default endpoint of the current profile,
    /// so there is nothing separate to keep in sync.
    /// </summary>
    public string EngineerProviderEndpoint => ForgeAiEndpointProfiles.DefaultEndpoint(EngineerProviderProfile);
}
