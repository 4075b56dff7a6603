/*
 * Opens the engineer onboarding wizard and imports engineer packages. The wizard resolves its view
 * model from the container and initializes it, with an optional default organization, before the
 * window is built. The import asks the file dialog service for a package path and passes it to the
 * onboarding service along with the configured package directory.
 */
using Forge.Domain;
using Forge.Onboarding.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace Forge.Desktop;

public sealed class OnboardingDialogService : IOnboardingDialogService
{
    private readonly IServiceProvider _services;
    private readonly IDesktopFileDialogService _fileDialogService;
    private readonly IEngineerOnboardingService _onboardingService;
    private readonly ForgeRuntimePaths _paths;

    public OnboardingDialogService(
        IServiceProvider services,
        IDesktopFileDialogService fileDialogService,
        IEngineerOnboardingService onboardingService,
        ForgeRuntimePaths paths)
    {
        _services = services;
        _fileDialogService = fileDialogService;
        _onboardingService = onboardingService;
        _paths = paths;
    }

    public async Task<bool> ShowWizardAsync(Organization? defaultOrganization = null)
    {
        var viewModel = _services.GetRequiredService<EngineerOnboardingViewModel>();
        await viewModel.InitializeAsync(defaultOrganization);
        var window = new EngineerOnboardingWindow(viewModel)
        {
            Owner = Application.Current.MainWindow
        };

        // ShowDialog blocks until the window closes. A false or null result both report false.
        return window.ShowDialog() == true;
    }

    public async Task<bool> ImportPackageAsync()
    {
        var path = _fileDialogService.PickEngineerPackage();
        // A cancelled pick returns false without importing. Failures during import propagate as
        // exceptions rather than returning false.
        if (path is null)
            return false;

        await _onboardingService.ImportAsync(path, _paths.EngineerPackageDirectory);
        return true;
    }
}
