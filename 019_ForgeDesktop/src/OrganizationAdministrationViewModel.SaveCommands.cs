/*
 * Saves users, customers and projects for the selected organization from the form fields, and
 * defines two records used elsewhere. Each save command returns early unless
 * EnsureLicensedForOperation passes. It then checks the form and either copies the selected record
 * with the edited fields or builds a new one with a fresh Guid. Finally it upserts the record
 * through the matching store, sets StatusMessage and reloads the list, passing the saved id so the
 * refreshed selection points at it.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Forge.Operations.Abstractions;
using Forge.Registries.Sqlite;

namespace Forge.Desktop;

public sealed partial class OrganizationAdministrationViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a SaveAnvilUserCommand from this method, dropping the Async suffix,
    /// for the view to bind to.
    /// </summary>
    [RelayCommand]
    public async Task SaveAnvilUserAsync()
    {
        if (!EnsureLicensedForOperation())
        {
            return;
        }

        // Of the three save commands, only this one explains a rejected form through
        // StatusMessage; the other two return silently.
        if (SelectedOrganization is null ||
            string.IsNullOrWhiteSpace(AnvilUserName) ||
            !new EmailAddressAttribute().IsValid(AnvilUserEmail))
        {
            StatusMessage = "Enter the invited user's full name and a valid email address.";
            return;
        }

        // Editing keeps the existing user's id, organization and creation time and only replaces
        // the form fields. The rate is clamped so that -5 becomes 0, a currency of " usd " becomes
        // "USD", and a missing effective date falls back to now.
        var user = SelectedAnvilUser is { } existing
            ? existing with
            {
                DisplayName = AnvilUserName.Trim(),
                Email = AnvilUserEmail.Trim(),
                Role = AnvilUserRole,
                Enabled = AnvilUserEnabled,
                HumanCostRate = Math.Max(0m, AnvilUserHumanCostRate),
                RateCurrency = AnvilUserRateCurrency.Trim().ToUpperInvariant(),
                RateEffectiveAt = AnvilUserRateEffectiveAt ?? DateTimeOffset.UtcNow
            }
            : new AnvilUserAccount(
                Guid.NewGuid(),
                SelectedOrganization.Organization.Id,
                AnvilUserName.Trim(),
                AnvilUserEmail.Trim(),
                AnvilUserRole,
                AnvilUserEnabled,
                DateTimeOffset.UtcNow,
                Math.Max(0m, AnvilUserHumanCostRate),
                AnvilUserRateCurrency.Trim().ToUpperInvariant(),
                AnvilUserRateEffectiveAt ?? DateTimeOffset.UtcNow);

        // Only the ids of rows marked IsGranted are sent, so an empty array goes to the store when
        // nothing is granted.
        await _userAccessStore.UpsertUserAsync(user,
            UserEngineerAccess.Where(item => item.IsGranted).Select(item => item.Engineer.EngineerId).ToArray());

        StatusMessage = $"{user.DisplayName} saved. Anvil will enforce access to {UserEngineerAccess.Count(item => item.IsGranted)} Product Engineer(s).";
        // Passing the saved id lets the reloaded list reselect this user, including a newly
        // created one.
        await RefreshAnvilUsersAsync(user.UserId);
    }

    [RelayCommand]
    public async Task SaveCustomerAsync()
    {
        if (!EnsureLicensedForOperation())
        {
            return;
        }

        if (SelectedOrganization is null || string.IsNullOrWhiteSpace(CustomerName))
        {
            return;
        }

        // One timestamp is taken so a new customer's created and updated times are identical; an
        // edit changes only UpdatedAt.
        var now = DateTimeOffset.UtcNow;
        // New customers always start as CustomerStatus.Active; an edit leaves the existing status
        // untouched.
        var customer = SelectedCustomer is { } existing
            ? existing with
            {
                Name = CustomerName.Trim(),
                BillingEmail = CustomerBillingEmail.Trim(),
                CustomerPortalEnabled = CustomerPortalEnabled,
                UpdatedAt = now
            }
            : new CustomerAccount(
                Guid.NewGuid(),
                SelectedOrganization.Organization.Id,
                CustomerName.Trim(),
                CustomerBillingEmail.Trim(),
                CustomerPortalEnabled,
                CustomerStatus.Active,
                now,
                now);

        await _operationsStore.UpsertCustomerAsync(customer);
        StatusMessage = $"Customer {customer.Name} saved permanently in Anvil.";
        // The named argument makes the reload reselect the saved customer.
        await RefreshBusinessRecordsAsync(selectedCustomerId: customer.CustomerId);
    }

    [RelayCommand]
    public async Task SaveProjectAsync()
    {
        if (!EnsureLicensedForOperation())
        {
            return;
        }

        if (SelectedOrganization is null || string.IsNullOrWhiteSpace(ProjectName))
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // A null ProjectCustomer stores a null CustomerId, so a project can be saved without a
        // customer, and an edit can detach one.
        var project = SelectedProject is { } existing
            ? existing with
            {
                CustomerId = ProjectCustomer?.CustomerId,
                Name = ProjectName.Trim(),
                Description = ProjectDescription.Trim(),
                BillingModel = ProjectBillingModel,
                HourlyRate = ProjectHourlyRate,
                FixedFee = ProjectFixedFee,
                Currency = ProjectCurrency.Trim().ToUpperInvariant(),
                DevelopmentUrl = OptionalUrl(ProjectDevelopmentUrl),
                ProductionUrl = OptionalUrl(ProjectProductionUrl),
                UpdatedAt = now
            }
            : new EngineeringProject(
                Guid.NewGuid(),
                SelectedOrganization.Organization.Id,
                ProjectCustomer?.CustomerId,
                ProjectName.Trim(),
                ProjectDescription.Trim(),
                ProjectBillingModel,
                ProjectHourlyRate,
                ProjectFixedFee,
                ProjectCurrency.Trim().ToUpperInvariant(),
                true,
                now,
                now,
                OptionalUrl(ProjectDevelopmentUrl),
                OptionalUrl(ProjectProductionUrl));

        await _operationsStore.UpsertProjectAsync(project);
        StatusMessage = $"Project {project.Name} saved permanently in Anvil.";
        // The reload receives the saved project's id so the refreshed selection points at it.
        await RefreshBusinessRecordsAsync(selectedProjectId: project.ProjectId);
    }
}

/// <summary>
/// One ledger row: the raw BillingRecord plus display names for engineer, customer and project,
/// with the record's figures exposed as flat properties for binding.
/// </summary>
public sealed record BillingLedgerItem(
    BillingRecord Record,
    string Engineer,
    string Customer,
    string Project)
{
    public DateTimeOffset CreatedAt => Record.CreatedAt;
    public ProjectBillingModel BillingModel => Record.BillingModel;
    public int DurationMinutes => Record.DurationMinutes;
    /// <summary>
    /// Input and output tokens are summed, so 1200 input and 300 output show as 1500.
    /// </summary>
    public int AiTokens => Record.AiInputTokens + Record.AiOutputTokens;
    public decimal AiCost => Record.AiCost;
    public decimal HumanLaborCost => Record.HumanLaborCost;
    public decimal EngineeringCost => Record.EngineeringCost;
    public decimal BillableAmount => Record.BillableAmount;
    public string Currency => Record.Currency;
}

/// <summary>
/// Release version plus download URLs for each installer or package and a URL for the SHA-256
/// checksum data.
/// </summary>
public sealed record ForgeReleaseManifest(
    string Version,
    string AnvilInstallerUrl,
    string HammerInstallerUrl,
    string SparkWindowsInstallerUrl,
    string SparkLinuxPackageUrl,
    string Sha256Url);
