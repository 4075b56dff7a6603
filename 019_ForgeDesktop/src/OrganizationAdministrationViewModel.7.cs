/*
 * Runs the commands behind the organization administration screen: SMTP settings and test mail,
 * user invitations, Anvil user accounts, license refresh, activation and recovery, organizations,
 * customers and projects, Spark key registration, Hammer pairing and trust, and backups. Almost
 * every command follows the same path: it checks the bound input fields, calls one or more methods
 * on the shared desktopState, copies the returned values back into properties, and then sets
 * ActionResultTitle and ActionResult. It then names the touched properties through Changed.
 * Commands that change records save first, then reload the affected lists, then find the saved
 * item again by its id. Reloading a list replaces its selection, so the reselect has to come after
 * the reload.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Win32;
using MimeKit;
using Forge.AI.Abstractions;
using Forge.AI.Anthropic;
using Forge.AI.OpenAI;
using Forge.Licensing.Contracts;
using Forge.Desktop.Security;
using Forge.EngineerRegistry.Abstractions;
using Forge.NodeRegistry.Abstractions;
using Forge.OrganizationRegistry.Abstractions;
using Forge.Presence.Abstractions;
using Forge.Registries.Sqlite;
using Forge.Workspace.Abstractions;

namespace Forge.Desktop;

public sealed partial class OrganizationAdministrationViewModel : ObservableObject
{
    /// <summary>
    /// Hands every SMTP field to desktopState in one call, with the port taken from ParsedSmtpPort
    /// rather than the raw text.
    /// </summary>
    [RelayCommand]
    private async Task SaveSmtpAsync()
    {
        await desktopState.SaveSmtpConfigurationAsync(
            SmtpHost,
            ParsedSmtpPort,
            SmtpUseAuthentication,
            SmtpAuthenticationMethod,
            SmtpEncryptionMode,
            SmtpUsername,
            NewSmtpPassword,
            SmtpFromAddress,
            SmtpFromDisplayName,
            SmtpHammerAlertsEnabled,
            CancellationToken.None);
        // Clears the entered password once the save call returns, so the view model keeps no copy
        // of it. If the save throws, this line is not reached and the field keeps its value.
        NewSmtpPassword = "";
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Sends one test message through the saved SMTP settings to SmtpTestRecipient and shows what
    /// the state layer reports.
    /// </summary>
    [RelayCommand]
    private async Task TestSmtpAsync()
    {
        // Guards against a blank or whitespace-only recipient before any network work. The command
        // shows a prompt and returns without calling desktopState.
        if (string.IsNullOrWhiteSpace(SmtpTestRecipient))
        {
            ActionResultTitle = "SMTP test";
            ActionResult = "Enter a recipient email address before sending the SMTP test message.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        var response = await desktopState.SendSmtpTestEmailAsync(SmtpTestRecipient, CancellationToken.None);
        ActionResultTitle = "SMTP test";
        // Notes, when present, win over the success flag and are joined one per line. For example,
        // notes "Connected" and "Sent" give two lines. Only with no notes does the text fall back
        // to "Processed." on success or "The test failed." on failure.
        ActionResult = response.Notes.Count == 0 ? response.Success ? "Processed." : "The test failed." : string.Join(Environment.NewLine, response.Notes);
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Builds an invitation without sending it and shows the result as a preview.
    /// SendUserInvitationAsync below takes the same inputs but queues the message instead.
    /// </summary>
    [RelayCommand]
    private async Task SaveUserInvitationAsync()
    {
        // An empty recipient stops the command before the state layer is called. The same check is
        // repeated in the send command.
        if (string.IsNullOrWhiteSpace(InvitedUserEmail))
        {
            ActionResultTitle = "User invitation";
            ActionResult = "Enter the recipient email address for the invitation.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        // A blank display name falls back to the email exactly as typed, untrimmed. A given name
        // is trimmed, so "  Ops Lead  " becomes "Ops Lead".
        var displayName = string.IsNullOrWhiteSpace(InvitedUserDisplayName)
            ? InvitedUserEmail
            : InvitedUserDisplayName.Trim();
        var invitation = await desktopState.PrepareUserInvitationAsync(
            InvitedUserEmail,
            displayName,
            SelectedInvitationMembershipRole,
            InvitationFrom,
            InvitationBody,
            CancellationToken.None);

        // The preview shows the body the state layer returned, which may differ from the
        // InvitationBody the operator typed.
        InvitationPreview = invitation.Body;
        ActionResultTitle = "User invitation";
        ActionResult = $"Prepared a {invitation.MembershipRole} invitation for {invitation.RecipientAddress}.";
        Changed(nameof(InvitationPreview));
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Queues the invitation rather than delivering it. The result text tells the operator that a
    /// separate Deliver Email action sends pending queue items.
    /// </summary>
    [RelayCommand]
    private async Task SendUserInvitationAsync()
    {
        if (string.IsNullOrWhiteSpace(InvitedUserEmail))
        {
            ActionResultTitle = "User invitation";
            ActionResult = "Enter the recipient email address for the invitation.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        var displayName = string.IsNullOrWhiteSpace(InvitedUserDisplayName)
            ? InvitedUserEmail
            : InvitedUserDisplayName.Trim();
        var ending = await desktopState.SendUserInvitationAsync(
            InvitedUserEmail,
            displayName,
            SelectedInvitationMembershipRole,
            InvitationFrom,
            InvitationBody,
            CancellationToken.None);

        // Shows the queued message body in the same preview field the prepare command uses.
        InvitationPreview = ending.Body;
        ActionResultTitle = "User invitation";
        ActionResult = $"Queued a {ending.MembershipRole} invitation for {ending.RecipientAddress}. Press Deliver Email to send pending queue items.";
        Changed(nameof(InvitationPreview));
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Reloads the organization's Anvil users, selects the first one and loads that user's access
    /// selections. Any earlier selection is replaced, so a caller that wants another user must
    /// select it after this runs.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAnvilUsersAsync()
    {
        var users = await desktopState.ListAnvilUsersAsync(CancellationToken.None);
        AnvilUsers = new ObservableCollection<AnvilUserAccount>(users);
        SelectedAnvilUser = AnvilUsers.FirstOrDefault();

        // An empty list leaves SelectedAnvilUser null, and then no access selections are loaded.
        if (SelectedAnvilUser is not null)
        {
            await PopulateEngineerAccessSelectionsAsync(SelectedAnvilUser.UserAccountId);
        }

        ActionResultTitle = "Anvil users";
        // The count is read after the collection is replaced, so it describes the fresh list. For
        // example, three users give "Loaded 3 Anvil user(s).".
        ActionResult = AnvilUsers.Count == 0 ? "No Anvil users were found for this organization." : $"Loaded {AnvilUsers.Count} Anvil user(s).";
        Changed(nameof(AnvilUsers));
        Changed(nameof(SelectedAnvilUser));
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Loads customers for the business section. If that load throws, the message goes into
    /// ActionResult and the backup refresh still runs afterward.
    /// </summary>
    private async Task LoadCustomerPortalAdministrationAsync()
    {
        try
        {
            Customers = new ObservableCollection<Forge.CustomerPortal.Abstractions.CustomerAccount>(
                await desktopState.ListCustomersAsync(CancellationToken.None));
            // ??= keeps a customer that is already selected and picks the first one only when
            // nothing is selected.
            SelectedCustomer ??= Customers.FirstOrDefault();
            Changed(nameof(Customers));
            Changed(nameof(StatusText));
        }
        catch (Exception exception)
        {
            // This path sets ActionResult without a Changed call, so the text is shown when a
            // later notification covers it.
            ActionResult = $"Business records unavailable: {exception.Message}";
        }

        // Sits outside the try, so it runs whether or not the customer load failed. Any exception
        // it throws reaches the caller.
        await RefreshBackupsAsync();
    }

    /// <summary>
    /// Reads the license checkpoint and then refreshes the approved license. If either call throws,
    /// the assignments and notifications after it in the block are skipped, and only the failure
    /// text is recorded.
    /// </summary>
    private async Task LoadLicenseAdministrationAsync()
    {
        try
        {
            LicenseCheckpoint = await desktopState.GetLicenseCheckpointDisplayAsync(CancellationToken.None);
            var refresh = await desktopState.RefreshApprovedLicenseAsync(CancellationToken.None);
            AppliedLicenseProductCode = refresh.ApprovedProductCode;
            BillingReference = refresh.BillingReference;
            Changed(nameof(LicenseCheckpoint));
            Changed(nameof(AppliedLicenseProductCode));
            Changed(nameof(BillingReference));
            Changed(nameof(StatusText));
        }
        catch (Exception exception)
        {
            // A checkpoint already assigned before a later failure stays in place, although it has
            // not been notified.
            ActionResult = $"License unavailable: {exception.Message}";
        }
    }

    /// <summary>
    /// Sets fixed informational text only and makes no state call. The following five commands work
    /// the same way with their own titles.
    /// </summary>
    [RelayCommand]
    private void OpenAbout()
    {
        ActionResultTitle = "About";
        ActionResult = "Forge Desktop v3.4.0. Local node runner, portal workspace, Hermes user context, Anvil user access, engineering intelligence, and explicit AI jobs. No background work runs without an operator request.";
        Changed(nameof(ActionResult));
    }

    [RelayCommand]
    private void OpenLicenseAgreement()
    {
        ActionResultTitle = "License Agreement";
        ActionResult = "Forge v4.0.8. License agreement, privacy policy, GDPR, CCPA, email disclosures, and account requests are available from the portal at /legal. Contact support@vendor.example for corrections or unsubscribe requests.";
        Changed(nameof(ActionResult));
    }

    [RelayCommand]
    private void OpenTermsOfService()
    {
        ActionResultTitle = "Terms of Service";
        ActionResult = "TelraZo Terms: the hosted portal and Desktop application must be used for lawful engineering and operations management. Organization data remains under the workspace owner's control. Contact support@vendor.example for account or legal questions.";
        Changed(nameof(ActionResult));
    }

    [RelayCommand]
    private void ContactSupport()
    {
        ActionResultTitle = "Contact Support";
        ActionResult = "Forge v4.0.8. Contact support@vendor.example for support, account, licensing, and legal questions.";
        Changed(nameof(ActionResult));
    }

    [RelayCommand]
    private void ContactBilling()
    {
        ActionResultTitle = "Contact Billing";
        ActionResult = "Forge v4.0.8. Contact support@vendor.example for licensing, refunds, and billing questions.";
        Changed(nameof(ActionResult));
    }

    /// <summary>
    /// Shows fixed pricing and checkout text. Nothing here is computed from the catalog or from the
    /// applied license.
    /// </summary>
    [RelayCommand]
    private void OpenProviderBilling()
    {
        ActionResultTitle = "Billing Provider";
        ActionResult = "Hosted billing starts in prepaid month or annual year units. MONTHLY_BUSINESS starts at $10.80 per month, MONTHLY_INDIVIDUAL at $6.40 per month, ANNUAL_BUSINESS or ANNUAL_INDIVIDUAL at $90, and Anvil starts at $0.05 per month per paid Anvil user. Checkout completes pending until the hosted processor confirms payment; confirmation then delivers a signed signing bundle and 15-minute activation code. Apply that fresh code in Desktop. Text email confirmations and renewal reminders send only while email is enabled and a recipient is configured.";
        Changed(nameof(ActionResult));
    }

    /// <summary>
    /// Refreshes first and only then reads the checkpoint, so the displayed checkpoint reflects the
    /// refreshed license. The load path above reads it in the opposite order.
    /// </summary>
    [RelayCommand]
    private async Task RefreshLicenseAsync()
    {
        var refresh = await desktopState.RefreshApprovedLicenseAsync(CancellationToken.None);
        AppliedLicenseProductCode = refresh.ApprovedProductCode;
        BillingReference = refresh.BillingReference;
        ActionResultTitle = "License";
        // Shows the refresh's own message instead of a composed summary.
        ActionResult = refresh.Message;
        LicenseCheckpoint = await desktopState.GetLicenseCheckpointDisplayAsync(CancellationToken.None);
        Changed(nameof(AppliedLicenseProductCode));
        Changed(nameof(BillingReference));
        Changed(nameof(ActionResult));
        Changed(nameof(LicenseCheckpoint));
        Changed(nameof(StatusText));
    }


    /// <summary>
    /// Redeems CouponCode. The code is cleared only after the call returns, so if the call throws,
    /// the typed coupon stays in the field.
    /// </summary>
    [RelayCommand]
    private async Task RedeemLicenseCouponAsync()
    {
        var response = await desktopState.RedeemLicenseCouponAsync(CouponCode, CancellationToken.None);
        ActionResultTitle = "License Access";
        ActionResult = string.Join(Environment.NewLine, response.Notes);
        CouponCode = string.Empty;
        // Takes the product code from the approved product in the response, the same shape that
        // the activation and recovery commands use.
        AppliedLicenseProductCode = response.ApprovedProduct.ProductCode;
        BillingReference = response.BillingReference;
        // Re-reads the checkpoint after the license fields change, so the display matches the
        // redeemed license.
        LicenseCheckpoint = await desktopState.GetLicenseCheckpointDisplayAsync(CancellationToken.None);
        Changed(nameof(CouponCode));
        Changed(nameof(AppliedLicenseProductCode));
        Changed(nameof(BillingReference));
        Changed(nameof(ActionResult));
        Changed(nameof(LicenseCheckpoint));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Thin wrapper that pairs the selected monthly product with the catalog's monthly unit. The
    /// annual command below differs only in its product code property and its unit.
    /// </summary>
    [RelayCommand]
    private async Task ActivateMonthlyAsync()
    {
        await ActivateLicenseUnitAsync(SelectedMonthlyProductCode, Forge.Licensing.Contracts.ForgeCommercialCatalog.MonthlyUnit);
    }

    [RelayCommand]
    private async Task ActivateAnnualAsync()
    {
        await ActivateLicenseUnitAsync(SelectedAnnualProductCode, Forge.Licensing.Contracts.ForgeCommercialCatalog.AnnualUnit);
    }

    /// <summary>
    /// Shared activation path that sends the product, unit and typed ActivationCode together. It
    /// clears the code only after a response arrives, then re-reads the checkpoint last.
    /// </summary>
    private async Task ActivateLicenseUnitAsync(string productCode, Forge.Licensing.Contracts.PrepaidLicenseUnit unit)
    {
        var response = await desktopState.ActivateLicenseUnitAsync(
            productCode,
            unit,
            ActivationCode,
            CancellationToken.None);

        ActionResultTitle = "License Activation";
        ActionResult = string.Join(Environment.NewLine, response.Notes);
        AppliedLicenseProductCode = response.ApprovedProduct.ProductCode;
        BillingReference = response.BillingReference;
        ActivationCode = string.Empty;
        LicenseCheckpoint = await desktopState.GetLicenseCheckpointDisplayAsync(CancellationToken.None);
        Changed(nameof(ActivationCode));
        Changed(nameof(AppliedLicenseProductCode));
        Changed(nameof(BillingReference));
        Changed(nameof(ActionResult));
        Changed(nameof(LicenseCheckpoint));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Starts recovery for RecoveryEmail and only reports the notes. No license fields change until
    /// CompleteLicenseRecoveryAsync runs with the code.
    /// </summary>
    [RelayCommand]
    private async Task RequestLicenseRecoveryAsync()
    {
        var response = await desktopState.RequestLicenseRecoveryAsync(RecoveryEmail, CancellationToken.None);
        ActionResultTitle = "License Recovery";
        ActionResult = string.Join(Environment.NewLine, response.Notes);
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Finishes recovery with RecoveryCode, applies the returned product and billing reference,
    /// clears the code, and then re-reads the checkpoint.
    /// </summary>
    [RelayCommand]
    private async Task CompleteLicenseRecoveryAsync()
    {
        var response = await desktopState.CompleteLicenseRecoveryAsync(RecoveryCode, CancellationToken.None);
        ActionResultTitle = "License Recovery";
        ActionResult = string.Join(Environment.NewLine, response.Notes);
        AppliedLicenseProductCode = response.ApprovedProduct.ProductCode;
        BillingReference = response.BillingReference;
        RecoveryCode = string.Empty;
        LicenseCheckpoint = await desktopState.GetLicenseCheckpointDisplayAsync(CancellationToken.None);
        Changed(nameof(RecoveryCode));
        Changed(nameof(AppliedLicenseProductCode));
        Changed(nameof(BillingReference));
        Changed(nameof(ActionResult));
        Changed(nameof(LicenseCheckpoint));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Resets the organization form to a blank entry. RestoreBackupAsync also calls this to clear
    /// the form after a restore, and then replaces this method's result text.
    /// </summary>
    [RelayCommand]
    private void NewOrganization()
    {
        SelectedOrganization = null;
        OrgName = string.Empty;
        OrgDescription = string.Empty;
        AvatarPath = string.Empty;
        ActionResultTitle = "New organization";
        ActionResult = "Enter the organization name and optional profile image, then save to create an organization in this workspace.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private void SelectLogo()
    {
        // The dialog only accepts a path to an existing file. The filter offers PNG, PNG or JPEG,
        // or any file.
        var dialog = new OpenFileDialog
        {
            Title = "Select organization logo",
            Filter = "PNG images (*.png)|*.png|Portable images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*",
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool, so both false and null count as a cancel and leave
        // every field unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Only the local path is stored here. The file is passed on when SaveOrganizationAsync
        // sends AvatarPath.
        AvatarPath = dialog.FileName;
        ActionResultTitle = "Organization logo";
        ActionResult = "Logo will be uploaded when the organization is saved.";
        Changed(nameof(AvatarPath));
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private void RemoveLogo()
    {
        // An empty AvatarPath is what the save sends to mark the logo for removal.
        AvatarPath = string.Empty;
        ActionResultTitle = "Organization logo";
        ActionResult = "The organization logo is marked for removal when saved.";
        Changed(nameof(AvatarPath));
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Saves the organization form. It then reloads the organizations and selects the saved one
    /// again by id.
    /// </summary>
    [RelayCommand]
    private async Task SaveOrganizationAsync()
    {
        // Whitespace-only names are rejected before anything is sent.
        if (string.IsNullOrWhiteSpace(OrgName))
        {
            ActionResultTitle = "Organization validation";
            ActionResult = "Enter an organization name before saving.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        // Passes deleteOrganization as false, so this command only creates or updates.
        var organization = await desktopState.SaveOrganizationAsync(
            OrgId,
            OrgName,
            OrgDescription,
            AvatarPath,
            deleteOrganization: false,
            CancellationToken.None);

        // Reloads the lists before the selection is made. Otherwise the lookup below would search
        // the old Organizations collection.
        await RefreshAsync();
        OrganizationName = organization.DisplayName;
        // Prefers the instance from the reloaded list. If the id is not found there, it falls back
        // to the object the save returned.
        SelectedOrganization = Organizations.FirstOrDefault(item => item.OrganizationId == organization.OrganizationId) ?? organization;
        ActionResultTitle = 
            organization.StatusLabel;
        Changed(nameof(OrganizationName));
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Sets explanatory text only and makes no state call.
    /// </summary>
    [RelayCommand]
    private async Task RemoveCredentialAsync()
    {
        ActionResultTitle = "Hammer connection retirement";
        ActionResult = "Hammer connection retirement is governed by Hammer routing, webhook, and Forge inventory controls. Identity Connections and Authentication Mappings are no longer part of the Organization credential workflow.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private void SelectEngineerAvatar()
    {
        // A blank account type is set to the first entry of EngineerAccountTypes before the dialog
        // opens. This default stays even if the dialog is cancelled.
        if (string.IsNullOrWhiteSpace(EngineerAccountType))
        {
            EngineerAccountType = EngineerAccountTypes[0];
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select Anvil user avatar",
            Filter = "PNG images (*.png)|*.png|Portable images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Marks the avatar as changed so the save command can choose its title. The file itself is
        // stored only when the user is saved.
        EngineerAvatarPath = dialog.FileName;
        EngineerAvatarChanged = true;
        ActionResultTitle = "Anvil user avatar";
        // Shows the file extension without its dot and in upper case, so "face.jpeg" shows as
        // "JPEG".
        ActionResult = $"Avatar selected as {Path.GetExtension(dialog.FileName).TrimStart('.').ToUpperInvariant()}. Avatar will be stored when the user is saved.";
        Changed(nameof(EngineerAvatarPath));
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private void RemoveEngineerAvatar()
    {
        // An empty path together with the changed flag means the save removes the avatar.
        EngineerAvatarPath = string.Empty;
        EngineerAvatarChanged = true;
        ActionResultTitle = "Anvil user avatar";
        ActionResult = "Avatar will be removed when the user is saved.";
        Changed(nameof(EngineerAvatarPath));
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Validates the form, saves the Anvil user, saves that user's access selections, and then
    /// reloads the lists and reselects the saved user.
    /// </summary>
    [RelayCommand]
    private async Task SaveEngineerAsync()
    {
        if (string.IsNullOrWhiteSpace(EngineerDisplayName))
        {
            ActionResultTitle = "Anvil user validation";
            ActionResult = "Enter the user display name before saving.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        // Validation runs in a fixed order: display name, then the Microsoft account fields, then
        // price. Only the first failure is shown.
        var validationError = ValidateEngineerMicrosoftAccountFields();
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            ActionResultTitle = "Anvil user validation";
            ActionResult = validationError;
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        // A blank price is allowed. Text that decimal.TryParse rejects stops the save. The later
        // decimal.Parse uses the same current culture, so a value that passed here parses the same
        // way there.
        if (!string.IsNullOrWhiteSpace(EngineerBilledAmountMonthlyPrice)
            && !decimal.TryParse(EngineerBilledAmountMonthlyPrice, out _))
        {
            ActionResultTitle = "Anvil user validation";
            ActionResult = "Enter a valid monthly price before saving.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        // Read before saving, because the refreshes below replace SelectedAnvilUser. After them
        // this check could no longer tell a new user from an existing one.
        var createsUser = SelectedAnvilUser is null && string.IsNullOrWhiteSpace(EngineerId);
        var engineer = await desktopState.SaveAnvilUserAsync(
            EngineerId,
            EngineerDisplayName,
            EngineerPositionTitle.Trim(),
            EngineerOnboardingStatus,
            EngineerEmployeeNumber.Trim(),
            EngineerDepartment.Trim(),
            EngineerEmailAddress.Trim(),
            EngineerMicrosoftAccountEmail.Trim(),
            ParsedEngineerMicrosoftAccountObjectId,
            EngineerMicrosoftAccountUserPrincipalName.Trim(),
            ParsedEngineerMicrosoftAccountDirectoryUserId,
            string.IsNullOrWhiteSpace(EngineerBilledAmountMonthlyPrice)
                ? Forge.Licensing.Contracts.ForgeCommercialCatalog.AnvilMonthlyPrice
                : decimal.Parse(EngineerBilledAmountMonthlyPrice),
            EngineerBillingReferenceNumber.Trim(),
            ParsedEngineerLastLoginAt,
            EngineerAvatarPath,
            false,
            CancellationToken.None);

        // Access selections are saved before the refresh, against the id the save returned, and
        // their outcome becomes the result text.
        var accessResult = await SaveEngineerAccessSelectionsAsync(engineer.EngineerId);
        await RefreshAsync();
        // This selects the first user and loads that user's access, so the saved user is looked up
        // again right after.
        await RefreshAnvilUsersAsync();
        // Becomes null if the saved id is not in the reloaded list. The access selections are then
        // not loaded again.
        SelectedAnvilUser = AnvilUsers.FirstOrDefault(item => item.UserAccountId == engineer.EngineerId);
        if (SelectedAnvilUser is not null)
        {
            await PopulateEngineerAccessSelectionsAsync(SelectedAnvilUser.UserAccountId);
        }
        // Title choice: a new user gives "queued". An existing user whose avatar changed and whose
        // ParsedEngineerAvatar is not null gives "avatar updated". Anything else, including an
        // avatar removal that leaves ParsedEngineerAvatar null, gives "details updated".
        ActionResultTitle = createsUser
            ? "Anvil user queued"
            : EngineerAvatarChanged && ParsedEngineerAvatar is not null
                ? "Anvil user avatar updated"
                : "Anvil user details updated";
        ActionResult = accessResult;
        // Resets the flag so the next save does not report an avatar change again.
        EngineerAvatarChanged = false;
        Changed(nameof(SelectedAnvilUser));
        Changed(nameof(EngineerAvatarChanged));
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Follows the same path as SaveEngineerAsync but calls the onboarding method, and its titles
    /// read "onboarded" or "updated".
    /// </summary>
    [RelayCommand]
    private async Task OnboardProductEngineerAsync()
    {
        if (string.IsNullOrWhiteSpace(EngineerDisplayName))
        {
            ActionResultTitle = "Anvil user onboarding";
            ActionResult = "Enter the user display name and optional official title before onboarding.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        var validationError = ValidateEngineerMicrosoftAccountFields();
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            ActionResultTitle = "Anvil user onboarding";
            ActionResult = validationError;
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        var createsUser = SelectedAnvilUser is null && string.IsNullOrWhiteSpace(EngineerId);
        var engineer = await desktopState.OnboardAnvilUserAsync(
            EngineerId,
            EngineerDisplayName,
            EngineerPositionTitle.Trim(),
            EngineerOnboardingStatus,
            EngineerEmployeeNumber.Trim(),
            EngineerDepartment.Trim(),
            EngineerEmailAddress.Trim(),
            EngineerMicrosoftAccountEmail.Trim(),
            ParsedEngineerMicrosoftAccountObjectId,
            EngineerMicrosoftAccountUserPrincipalName.Trim(),
            ParsedEngineerMicrosoftAccountDirectoryUserId,
            string.IsNullOrWhiteSpace(EngineerBilledAmountMonthlyPrice)
                ? Forge.Licensing.Contracts.ForgeCommercialCatalog.AnvilMonthlyPrice
                : decimal.Parse(EngineerBilledAmountMonthlyPrice),
            EngineerBillingReferenceNumber.Trim(),
            ParsedEngineerLastLoginAt,
            EngineerAvatarPath,
            deleteEngineer: false,
            CancellationToken.None);

        // As in the save command, access selections are stored against the returned id before the
        // lists are reloaded.
        var accessResult = await SaveEngineerAccessSelectionsAsync(engineer.EngineerId);
        await RefreshAsync();
        await RefreshAnvilUsersAsync();
        SelectedAnvilUser = AnvilUsers.FirstOrDefault(item => item.UserAccountId == engineer.EngineerId);
        if (SelectedAnvilUser is not null)
        {
            await PopulateEngineerAccessSelectionsAsync(SelectedAnvilUser.UserAccountId);
        }
        ActionResultTitle = createsUser ? "Anvil user onboarded" : "Anvil user updated";
        ActionResult = accessResult;
        EngineerAvatarChanged = false;
        Changed(nameof(SelectedAnvilUser));
        Changed(nameof(EngineerAvatarChanged));
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Moves the selected Anvil user to TargetOrganizationId. Both a user and a target id must be
    /// present.
    /// </summary>
    [RelayCommand]
    private async Task TransferProductEngineerAsync()
    {
        if (SelectedAnvilUser is null || string.IsNullOrWhiteSpace(TargetOrganizationId))
        {
            ActionResultTitle = "Anvil user transfer";
            ActionResult = "Select an Anvil user and a target organization before transferring.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        var result = await desktopState.TransferAnvilUserAsync(SelectedAnvilUser.UserAccountId, TargetOrganizationId, CancellationToken.None);
        await RefreshAsync();
        ActionResultTitle = "Anvil user transfer";
        // Reports each count from the transfer result in one line. For example, 4 paid users
        // remaining and 1 session revoked appear as those numbers.
        ActionResult = $"{result.EngineerDisplayName}: paid users remaining {result.PaidUsersRemaining}. Transfer requests {result.RequestsCreated}, revalidation hubs {result.HubsQueued}, active sessions revoked {result.SessionsRevoked}, shared jobs {result.SharedJobsRevoked}.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Registers a Spark key using the trimmed fingerprint, the loaded gem count and the sidecar
    /// flag. A Hammer must be selected first.
    /// </summary>
    [RelayCommand]
    private async Task CreateSparkKeyAsync()
    {
        if (SelectedHammer is null)
        {
            ActionResultTitle = "Spark registration";
            ActionResult = "Select a Hammer before registering a Spark key.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        var result = await desktopState.RegisterSparkKeyAsync(SparkKeySidecar, SparkKeyFingerprint.Trim(), LoadedGemCount, CancellationToken.None);
        // A null result means the key was not registered. The hint depends on the mode: sidecar
        // mode asks for a workspace, and any other mode asks for a probe and an unlocked key.
        if (result is null)
        {
            ActionResultTitle = "Spark registration";
            ActionResult = SparkKeySidecar
                ? "Set up a workspace before registering the Spark key."
                : "Probe the selected Hammer and unlock a Spark key before registering it.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        // Pending registrations are reloaded before the general refresh, so the new record appears
        // in PendingSparks.
        await RefreshSparksAsync();
        await RefreshAsync();
        ActionResultTitle = "Spark registration";
        // The success text also depends on SparkKeySidecar. Outside sidecar mode it reports the
        // key id, the loaded gem count and the number of pending records.
        ActionResult = SparkKeySidecar
            ? $"Sidecar Spark key registered for hub workspace {HubFriendlyName}."
            : $"Spark key for {result.KeyRecord.KeyId} registered with {result.KeyRecord.LoadedGemCount} loaded gem(s) across {result.PendingRecords.Count} installed gem(s). Sensitive data probes remain extracted from {result.HammerNodeDisplayName}.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private async Task RefreshSparksAsync()
    {
        // Lists pending registrations only when SelectedHammerId is set and parses as a Guid. A
        // null id or text such as "not-a-guid" gives an empty list.
        if (SelectedHammerId is { } hammerNodeId && Guid.TryParse(hammerNodeId, out var id))
        {
            PendingSparks = new ObservableCollection<SparkRegistrationRecord>(await desktopState.ListPendingSparkRegistrationsAsync(id, CancellationToken.None));
        }
        else
        {
            PendingSparks = [];
        }
        Changed(nameof(PendingSparks));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private async Task ApproveSparkAsync()
    {
        if (SelectedSpark is null)
        {
            ActionResultTitle = "Spark registration";
            ActionResult = "Select a pending Spark registration before approving it.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        // A null result means the approval did not happen, and the lists are then left as they
        // are.
        var result = await desktopState.ApproveSparkRegistrationAsync(SelectedSpark.RegistrationId, CancellationToken.None);
        if (result is null)
        {
            ActionResultTitle = "Spark registration";
            ActionResult = "The selected pending Spark registration could not be approved.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        await RefreshSparksAsync();
        await RefreshAsync();
        ActionResultTitle = "Spark registration approved";
        ActionResult = $"{result.Registration.SparkKeyFingerprint} is now a trusted Spark key. Register its loaded or configured gems through the seeded Hammer or directly in hub database workspace control.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Removes the Spark whose fingerprint is typed in SparkKeyFingerprint, trimmed. SelectedSpark
    /// is not used.
    /// </summary>
    [RelayCommand]
    private async Task RemoveSparkAsync()
    {
        if (SelectedHammer is null)
        {
            ActionResultTitle = "Spark registration";
            ActionResult = "Select a Hammer before removing its Spark.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        var sparkKey = SparkKeyFingerprint.Trim();
        var removal = await desktopState.RemoveSparkKeyAsync(sparkKey, CancellationToken.None);

        await RefreshSparksAsync();
        // Calls RefreshStateAsync here, not the RefreshAsync the other Spark commands use.
        await RefreshStateAsync();
        ActionResultTitle = "Spark registration";
        // With no purge result, revocation is only queued until that Spark next connects. With a
        // purge result, the Spark is removed and its bindings are revoked at once.
        ActionResult = removal.PurgeResult is null
            ? "Queued revocation for the selected Spark. It will be removed the next time that Spark connects."
            : $"Removed connected Spark {removal.PurgeResult.SparkKeyFingerprint} from {HubFriendlyName} and revoked all pending credential bindings for {removal.StateItemsRevoked} activation key(s) immediately.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Stores the returned one-time code and its expiry, so CopyHammerPairingToken can copy the
    /// code later.
    /// </summary>
    [RelayCommand]
    private async Task GenerateHammerPairingAsync()
    {
        var response = await desktopState.GenerateHammerPairingAsync(CancellationToken.None);
        GeneratedHammerPairingToken = response.UserCode;
        HammerPairingTokenExpiresAt = response.ExpiresAt;
        ActionResultTitle = "Hammer pairing";
        // The expiry is converted to local time and shown as year-month-day and hours:minutes.
        ActionResult = $"One-time pairing code generated. It expires {response.ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm}.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private async Task RefreshTrustedHammersAsync()
    {
        // Replaces the trusted Hammer list entirely with the response, and any earlier selection
        // in the old collection no longer matches it.
        var response = await desktopState.ListTrustedHammersAsync(CancellationToken.None);
        TrustedHammers = new ObservableCollection<ConnectedHammerSummary>(response.Hammers);
        ActionResultTitle = "Hammer connections";
        ActionResult = $"{TrustedHammers.Count} trusted Hammer identity record(s) loaded.";
        Changed(nameof(TrustedHammers));
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private async Task RevokeTrustedHammerAsync()
    {
        // Requires a selected Hammer that also has a registration, because revocation uses the
        // registration id.
        if (SelectedTrustedHammer?.HammerRegistration is null)
        {
            ActionResultTitle = "Hammer connection";
            ActionResult = "Select a trusted Hammer to revoke.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        var response = await desktopState.RevokeTrustedHammerAsync(SelectedTrustedHammer.HammerRegistration.HammerRegistrationId, CancellationToken.None);
        // The list is reloaded before the result text is set, whether or not the revocation
        // succeeded.
        await RefreshTrustedHammersAsync();
        ActionResultTitle = "Hammer connection revoked";
        // Compares with == true, so a null response or a false Revoked flag both give the failure
        // text. A missing Reason falls back to a generic label.
        ActionResult = response?.Revoked == true
            ? $"Revoked {response.Reason ?? "Hammer identity record"}. Updated egress clients: {response.HandoffClients.Count}."
            : "Hammer revocation did not complete.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private void CopyHammerConnection()
    {
        if (SelectedTrustedHammer is null)
        {
            ActionResultTitle = "Hammer connection";
            ActionResult = "Select a trusted Hammer connection before copying connection values.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        // PortalBaseUrl is joined to the path as is, with no handling of separators.
        var stewardEndpointUrl = $"{PortalBaseUrl}/api/hammers/control";
        // Copies three labelled lines: the control endpoint, the webhook URL and the selected
        // Hammer's installation id.
        var text = $"Hammer control endpoint: {stewardEndpointUrl}{Environment.NewLine}Webhook callback endpoint: {HammerLinkingWebhookUrl}{Environment.NewLine}Installation ID: {SelectedTrustedHammer.InstallationId}";
        HammerConnectionClipboard.SetText(text);
        ActionResultTitle = "Hammer connection copied";
        ActionResult = "Hammer connection values were copied to the clipboard.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private void CopyHammerPairingToken()
    {
        if (string.IsNullOrWhiteSpace(GeneratedHammerPairingToken))
        {
            // Execute starts the async command and returns before it finishes, so nothing is
            // copied here; the code can be copied once generation has reported it.
            GenerateHammerPairingCommand.Execute(null);
            return;
        }

        // Copies the stored code without checking whether HammerPairingTokenExpiresAt has passed.
        HammerConnectionClipboard.SetText(GeneratedHammerPairingToken);
        ActionResultTitle = "Hammer pairing copied";
        ActionResult = "The one-time Hammer pairing code was copied to the clipboard.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }
    /// <summary>
    /// Clears the customer form and selection so the next save sends no customer id.
    /// </summary>
    [RelayCommand]
    private void NewCustomer()
    {
        SelectedCustomer = null;
        CustomerName = string.Empty;
        CustomerAddress = string.Empty;
        CustomerContactName = string.Empty;
        CustomerContactPhone = string.Empty;
        CustomerContactEmail = string.Empty;
        ActionResultTitle = "New customer";
        ActionResult = "Enter the customer account profile, then save to create it.";
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private async Task SaveCustomerAsync()
    {
        // Sends a null id when no customer is selected.
        var customer = await desktopState.SaveCustomerAsync(
            SelectedCustomer?.CustomerAccountId,
            CustomerName,
            CustomerAddress,
            CustomerContactName,
            CustomerContactPhone,
            CustomerContactEmail,
            CancellationToken.None);

        // Customers are reloaded before projects so the project refresh sees the current customer
        // list. The saved customer is then found again by id, or the returned object is used.
        Customers = new ObservableCollection<Forge.CustomerPortal.Abstractions.CustomerAccount>(await desktopState.ListCustomersAsync(CancellationToken.None));
        await RefreshProjectsAsync();
        SelectedCustomer = Customers.FirstOrDefault(item => item.CustomerAccountId == customer.CustomerAccountId) ?? customer;
        ActionResultTitle = "Customer saved";
        ActionResult = $"{customer.DisplayName} is available with its engineering technology profiles for the selected organization.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private void NewProject()
    {
        SelectedProject = null;
        ProjectName = string.Empty;
        ProjectDescription = string.Empty;
        ProjectCustomer = null;
        ActionResultTitle = "New project";
        ActionResult = "Select a customer and enter the project profile, then save to create it.";
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Saves the project under ProjectCustomer. With no customer chosen, an empty string is sent as
    /// the customer id.
    /// </summary>
    [RelayCommand]
    private async Task SaveProjectAsync()
    {
        var project = await desktopState.SaveProjectAsync(
            SelectedProject?.ProjectAccountId,
            ProjectCustomer?.CustomerAccountId ?? string.Empty,
            ProjectName,
            ProjectDescription,
            CancellationToken.None);

        await RefreshProjectsAsync();
        SelectedProject = Projects.FirstOrDefault(item => item.ProjectAccountId == project.ProjectAccountId) ?? project;
        ActionResultTitle = "Project saved";
        // The wording follows the returned project. With no customer account it is described as
        // owned by the workspace, and otherwise as belonging to that customer.
        ActionResult = project.CustomerAccount is null
            ? $"{project.DisplayName} is workspace-owned and available across all customers in the selected organization."
            : $"{project.DisplayName} is an isolated project for {project.CustomerAccount.DisplayName}.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    /// <summary>
    /// Builds text from SelectedWorktableProject only. Nothing is opened or loaded here.
    /// </summary>
    [RelayCommand]
    private void OpenProjectWorkbook()
    {
        ActionResultTitle = "Open project worktable";
        ActionResult = SelectedWorktableProject is null
            ? "Select a project to nest its customer envelope and open its workbook."
            : $"Open project worktable selected for {SelectedWorktableProject.DisplayName}. Envelope: {SelectedWorktableProject.Customer} (engineering technology profiles).";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private async Task RefreshBusinessRecordsAsync()
    {
        try
        {
            Customers = new ObservableCollection<Forge.CustomerPortal.Abstractions.CustomerAccount>(
                await desktopState.ListCustomersAsync(CancellationToken.None));
            // The lambda reads SelectedCustomer while the search runs, before the assignment, so
            // it matches the previous selection's id in the new list. If that id is gone, or
            // nothing was selected, the first customer is chosen.
            SelectedCustomer = Customers.FirstOrDefault(item => item.CustomerAccountId == SelectedCustomer?.CustomerAccountId)
                ?? Customers.FirstOrDefault();
            await RefreshProjectsAsync();
            ActionResultTitle = "Business records refreshed";
            // Counts WorktableEnvelopes after the project refresh, so both numbers describe the
            // reloaded data.
            ActionResult = $"{Customers.Count} customer account(s) and {WorktableEnvelopes.Count} project nesting record(s) available.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
        }
        catch (Exception exception)
        {
            ActionResultTitle = "Business records";
            ActionResult = exception.Message;
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
        }
    }

    [RelayCommand]
    private async Task RefreshBackupsAsync()
    {
        // Loads the configuration before the records, because the restore target below falls back
        // to the configuration's database path.
        BackupConfiguration = await desktopState.GetBackupConfigurationAsync(CancellationToken.None);
        BackupRecords = new ObservableCollection<BackupRecord>(await desktopState.ListBackupRecordsAsync(CancellationToken.None));
        // Selects the first record from the list as returned, so any selection the operator made
        // earlier is replaced.
        SelectedBackup = BackupRecords.FirstOrDefault();
        // Targets the selected backup's database path. With no records, it targets the configured
        // database path.
        RestoreTargetDatabasePath = SelectedBackup?.DatabasePath ?? BackupConfiguration.DatabasePath;
        Changed(nameof(BackupConfiguration));
        // BackupDestinations is not assigned here but is notified together with the configuration.
        Changed(nameof(BackupDestinations));
        Changed(nameof(BackupRecords));
        Changed(nameof(SelectedBackup));
        Changed(nameof(RestoreTargetDatabasePath));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private async Task CreateBackupAsync()
    {
        // Sends every destination field, including the blob credentials and the encryption
        // passphrase, to one backup call.
        var record = await desktopState.CreateBackupAsync(
            BackupDestinationKind,
            BackupDestinationLabel,
            BackupDestinationPath,
            BackupBlobContainerUri,
            BackupBlobConnectionString,
            BackupBlobSharedAccessSignature,
            BackupEncryptionPassphrase,
            CancellationToken.None);

        // Reloading after the backup also resets SelectedBackup to the first record.
        await RefreshBackupsAsync();
        ActionResultTitle = "Backup completed";
        // Shows the status, the archive path and the SHA-256 checksum on separate lines.
        ActionResult = $"{record.Status}: {record.ArchivePath}{Environment.NewLine}Checksum: {record.ChecksumSha256}";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private async Task ValidateBackupAsync()
    {
        if (SelectedBackup is null)
        {
            ActionResultTitle = "Backup validation";
            ActionResult = "Select a backup record to validate.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        // Validation checks the selected archive with the current passphrase. The returned
        // manifest text is shown as is.
        var manifestText = await desktopState.ValidateBackupAsync(SelectedBackup.ArchivePath, BackupEncryptionPassphrase, CancellationToken.None);
        ActionResultTitle = "Backup validation";
        ActionResult = manifestText;
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private async Task SaveBackupPolicyAsync()
    {
        // Saves the schedule, the retention count and the destinations, and replaces
        // BackupConfiguration with what the state layer returns.
        BackupConfiguration = await desktopState.SaveBackupConfigurationAsync(
            EnableAutomaticBackups,
            BackupCloudProvider,
            BackupFrequencyHours,
            BackupRetentionCount,
            BackupTargetDirectory,
            BackupEncryptionPassphrase,
            BackupDestinations.Select(item => new BackupDestinationConfiguration(
                item.Kind,
                item.Label,
                string.IsNullOrWhiteSpace(item.Destination) ? BackupTargetDirectory : item.Destination,
                item.Enabled,
                item.Kind == BackupCloudProvider)).ToArray(),
            CancellationToken.None);
        ActionResultTitle = "Backup destinations updated";
        ActionResult = "Automatic validated backup destinations were saved. Local verification copies are created when enabled; Microsoft 365 SharePoint providers use an uploader configured in the Files node or an AI connection.";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        if (SelectedBackup is null)
        {
            ActionResultTitle = "Backup restore";
            ActionResult = "Select a backup record to restore.";
            Changed(nameof(ActionResult));
            Changed(nameof(StatusText));
            return;
        }

        // Restores the selected archive with the current passphrase. The result carries a status,
        // a rollback snapshot path and notes.
        var result = await desktopState.RestoreBackupAsync(
            SelectedBackup.ArchivePath,
            BackupEncryptionPassphrase,
            CancellationToken.None);

        // Clears the organization form after the restore, and then overwrites its result text with
        // the restore outcome.
        NewOrganization();
        ActionResultTitle = "Backup restored";
        // Shows the status and the rollback snapshot path, then all notes joined by "; " on one
        // line.
        ActionResult = $"{result.Status}: {result.RollbackSnapshotPath}{Environment.NewLine}Notes: {string.Join("; ", result.Notes)}";
        Changed(nameof(ActionResult));
        Changed(nameof(StatusText));
    }

}
