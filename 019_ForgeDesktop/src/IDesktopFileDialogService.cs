/*
 * Contract for desktop pickers; every result is nullable, and only the rules-of-engagement picker
 * is asynchronous.
 */
using Forge.Onboarding.Abstractions;

namespace Forge.Desktop;

public interface IDesktopFileDialogService
{
    Task<RulesOfEngagementInput?> PickRulesOfEngagementAsync();
    string? PickAvatar();
    string? PickOrganizationLogo();
    string? PickEngineerPackage();
}
