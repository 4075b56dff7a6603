/*
 * Starts the desktop app in one of two modes: a machine-wide administration mode tied to a
 * provisioned organization, or a per-user mode with local data. When the executable runs from
 * under the Program Files administration folder, it relaunches itself elevated unless it is
 * already an administrator, and it stays closed without a readable provisioning state file. The
 * organization id and certificate thumbprint read from that file, along with the chosen data
 * directory and database path, feed service registration. After the host starts, the organization
 * must exist in the registry before data is prepared and the main window shown, and OnExit stops
 * the host and flushes the log.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Forge.AI.Abstractions;
using Forge.AI.Anthropic;
using Forge.AI.OpenAI;
using Forge.CustomerPortal.Abstractions;
using Forge.EngineerRegistry.Abstractions;
using Forge.EngineeringIntelligence.Abstractions;
using Forge.Memory.Abstractions;
using Forge.Messaging.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.NodeRegistry.Sqlite;
using Forge.Onboarding.Abstractions;
using Forge.Operations;
using Forge.Operations.Abstractions;
using Forge.Operations.Sqlite;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Presence.Abstractions;
using Forge.Registries.Sqlite;
using Forge.Workspace.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Forge.Desktop;

public partial class App : Application
{
    private IHost? _host;

    /// <summary>
    /// Each failure path below shows a message box, calls Shutdown and returns at once, so no later
    /// step such as building the host or opening the window runs.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string anvilDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Forge");
        string provisioningStatePath = Path.Combine(anvilDataDirectory, "provisioning-state.json");
        string installedAdministrationDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Forge", "Anvil", "Administration");
        // Both paths are made absolute and compared as a case-insensitive prefix, so running from
        // any subfolder of the installed administration directory also counts as the installed
        // copy.
        bool isInstalledAdministration = Path.GetFullPath(AppContext.BaseDirectory)
            .StartsWith(Path.GetFullPath(installedAdministrationDirectory), StringComparison.OrdinalIgnoreCase);

        // The runas verb asks the shell for elevation, which needs UseShellExecute. This instance
        // shuts down whether the elevated copy was started or the request failed or was declined.
        if (isInstalledAdministration && !IsAdministrator())
        {
            try
            {
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppContext.BaseDirectory
                });
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "TelraZo Administration requires local administrator approval to read this server's protected Anvil identity.\n\n" + exception.Message,
                    "TelraZo — Administrator Approval Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            Shutdown();
            return;
        }

        // These defaults select per-user mode when no provisioning file exists.
        Guid? owningOrganizationId = null;
        string anvilCertificateThumbprint = string.Empty;
        // A file that cannot be parsed, lacks either property, or has a non-GUID organizationId
        // closes the app with exit code -1 instead of falling back to per-user mode. GetProperty
        // throws when a property is missing.
        if (File.Exists(provisioningStatePath))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(provisioningStatePath));
                if (!Guid.TryParse(document.RootElement.GetProperty("organizationId").GetString(), out Guid organizationId))
                    throw new InvalidDataException("The Anvil organization identity is invalid.");
                owningOrganizationId = organizationId;
                // A null thumbprint becomes an empty string and does not block startup. Only the
                // organization id decides the mode.
                anvilCertificateThumbprint = document.RootElement.GetProperty("anvilCertificateThumbprint").GetString() ?? string.Empty;
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "TelraZo Administration cannot verify this server's organization identity and will remain closed.\n\n" + exception.Message,
                    "TelraZo — Identity Required", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(-1);
                return;
            }
        }

        // The installed copy with no provisioning file refuses to run rather than opening local
        // data.
        if (isInstalledAdministration && !owningOrganizationId.HasValue)
        {
            MessageBox.Show(
                "TelraZo Administration cannot find this server's protected provisioning identity and will remain closed. Restore provisioning-state.json from a validated TelraZo backup or contact Forge support. Do not establish a new organization. No demonstration or local fallback data will be opened.",
                "TelraZo — Identity Required", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
            return;
        }

        // The mode depends only on whether an organization id was read. A copy outside Program
        // Files that finds a provisioning file also uses the shared directory and telrazo.db.
        bool isAnvilAdministration = owningOrganizationId.HasValue;
        string dataDirectory = isAnvilAdministration
            ? anvilDataDirectory
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vellalio Forge");
        // This must run before the logger and database use the directory. CreateDirectory does
        // nothing if the folder already exists.
        Directory.CreateDirectory(dataDirectory);
        string databasePath = Path.Combine(dataDirectory, isAnvilAdministration ? "telrazo.db" : "forge.db");

        // The static logger is built before the host so UseSerilog can route host logging to it.
        // Files roll over daily, and the 31 most recent are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(dataDirectory, "logs", "forge-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31)
            .CreateLogger();

        // Singletons share one main window and one view model across the app. The onboarding and
        // administration view models are transient, so each resolution gets a fresh instance.
        _host = Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices(services =>
            {
                DesktopServices.Add(services, dataDirectory, databasePath, isAnvilAdministration, owningOrganizationId, anvilCertificateThumbprint);
                services.AddSingleton<IDesktopFileDialogService, DesktopFileDialogService>();
                services.AddSingleton<IAdministrationDialogService, AdministrationDialogService>();
                services.AddSingleton<IOnboardingDialogService, OnboardingDialogService>();
                services.AddTransient<EngineerOnboardingViewModel>();
                services.AddTransient<OrganizationAdministrationViewModel>();
                services.AddSingleton<MainWindowViewModel>();
                services.AddSingleton<MainWindow>();
            })
            .Build();

        await _host.StartAsync(CancellationToken.None);

        // The registry is queried only after hosted services have started. A missing organization
        // stops the host within three seconds and exits with -1 before any seed data is prepared.
        if (isAnvilAdministration
            && await _host.Services.GetRequiredService<IOrganizationRegistry>()
                .GetOrganizationAsync(owningOrganizationId!.Value, CancellationToken.None) is null)
        {
            MessageBox.Show(
                "TelraZo Administration cannot find its owning organization in the Anvil database and will remain closed. Restore a validated backup or contact Forge support.",
                "TelraZo — Organization Identity Mismatch", MessageBoxButton.OK, MessageBoxImage.Error);
            await _host.StopAsync(TimeSpan.FromSeconds(3));
            Shutdown(-1);
            return;
        }

        // Seed data is read from a SeedData folder beside the executable.
        await DesktopServices.PrepareAsync(_host.Services, isAnvilAdministration, dataDirectory, Path.Combine(AppContext.BaseDirectory, "SeedData"));

        // The view model is a singleton, so the mode set here is on the same instance the window
        // receives. The window is shown before InitializeAsync so it appears while loading.
        _host.Services.GetRequiredService<MainWindowViewModel>().ConfigureForAnvilAdministration(isAnvilAdministration, owningOrganizationId);
        MainWindow window = _host.Services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();
        await window.ViewModel.InitializeAsync();
    }

    /// <summary>
    /// Under UAC, an unelevated token for an administrator account is not in the Administrators
    /// role, which triggers the relaunch above.
    /// </summary>
    private static bool IsAdministrator()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The host is null when startup ended before it was built, as in the relaunch and
    /// identity-failure paths. The log is flushed last so messages from host shutdown are still
    /// written.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            await _host.StopAsync(TimeSpan.FromSeconds(3));
            _host.Dispose();
        }
        await Log.CloseAndFlushAsync();
        base.OnExit(e);
    }
}
