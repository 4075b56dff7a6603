/*
 * Contract to show the onboarding wizard, optionally seeded with an organization, or to import a
 * package.
 */
using Forge.Domain;

namespace Forge.Desktop;

public interface IOnboardingDialogService
{
    Task<bool> ShowWizardAsync(Organization? defaultOrganization = null);
    Task<bool> ImportPackageAsync();
}
