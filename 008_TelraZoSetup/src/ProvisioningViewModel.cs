/*
 * Drives the setup wizard as a step number: 0 welcome, 1 company, 2 director and password, 3
 * provisioning, 4 complete, 5 existing installation. ContinueAsync validates the current page and
 * advances; from step 2 it builds a request, hands it to the service and moves to 4, or back to 2
 * on failure. UpdateAsync serves the existing-installation page instead. The page visibilities and
 * captions are computed from the observable fields, and the generated change hooks at the end
 * raise them, so a new derived property must be raised there too.
 */
using System.Security;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace TelraZo.Setup;

/// <summary>Testable first-run provisioning state and actions; SecureString avoids retaining plaintext passwords.</summary>
public sealed partial class ProvisioningViewModel : ObservableObject
{
    IAnvilProvisioningService _provisioner;

    /// <summary>
    /// The toolkit turns each of these fields into a public property with change notification and a
    /// matching On...Changed hook used below.
    /// </summary>
    [ObservableProperty] int currentStep;
    [ObservableProperty] string companyName;
    [ObservableProperty] string directorName;
    [ObservableProperty] string emailAddress;
    [ObservableProperty] string errorMessage;
    [ObservableProperty] string provisioningStatus;
    [ObservableProperty] double provisioningProgress;
    [ObservableProperty] bool isBusy;
    [ObservableProperty] bool updateCompleted;

    /// <summary>Supplies initial text and resumes an existing organization as the existing-install page.</summary>
    public ProvisioningViewModel(IAnvilProvisioningService provisioningService)
    {
        _provisioner = provisioningService;
        // The service's established flag is read only here, so an existing installation starts on
        // page 5 and never sees the wizard pages.
        CurrentStep = _provisioner.IsEstablished ? 5 : 0;
        CompanyName = string.Empty;
        DirectorName = string.Empty;
        EmailAddress = string.Empty;
        ErrorMessage = string.Empty;
        ProvisioningStatus = "Sytato is preparing your engineering headquarters...";
    }

    /// <summary>Whether page 0 is visible.</summary>
    public Visibility WelcomeVisibility =>
        CurrentStep == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether page 1 is visible.</summary>
    public Visibility CompanyVisibility =>
        CurrentStep == 1 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether page 2 is visible.</summary>
    public Visibility DirectorVisibility =>
        CurrentStep == 2 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether page 3 is visible.</summary>
    public Visibility ProvisioningVisibility =>
        CurrentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether page 4 is visible.</summary>
    public Visibility CompleteVisibility =>
        CurrentStep == 4 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether page 5 is visible.</summary>
    public Visibility ExistingVisibility =>
        CurrentStep == 5 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether the footer navigation bar is visible.</summary>
    public Visibility NavigationVisibility =>
        CurrentStep is >= 0 and <= 2 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether the Back button is visible.</summary>
    public Visibility BackVisibility =>
        CurrentStep is >= 1 and <= 2 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether an error notice is visible.</summary>
    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(ErrorMessage) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Primary footer button caption.</summary>
    public string PrimaryButtonText =>
        CurrentStep == 2 ? "Establish Organization" : "Continue";

    /// <summary>Director's first name for the personalized completion message.</summary>
    public string DirectorFirstName =>
        DirectorName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
            ?? "Engineering Director";

    /// <summary>Repair/update action is available for an established installation.</summary>
    public Visibility UpdateButtonVisibility =>
        IsBusy || UpdateCompleted ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Completion action is available only after a protected update succeeds.</summary>
    public Visibility OpenAfterUpdateVisibility =>
        UpdateCompleted ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Moves backward through pre-mutation pages; provisioning cannot be undone from the wizard.</summary>
    public void Back()
    {
        // Only the company and director pages can step back; step 0 has nowhere to go, and steps 3
        // to 5 come after the service was called.
        if (!IsBusy && CurrentStep is >= 1 and <= 2)
        {
            ErrorMessage = string.Empty;
            CurrentStep--;
        }
    }

    /// <summary>Validates visible input and transfers ownership of secure password copies into the service.</summary>
    public async Task ContinueAsync(
        SecureString? password = null,
        SecureString? confirmation = null)
    {
        ErrorMessage = string.Empty;

        if (CurrentStep == 0)
        {
            CurrentStep = 1;
            return;
        }

        if (CurrentStep == 1)
        {
            // The trimmed name needs at least two characters: "A " is rejected, "AB" passes.
            if (string.IsNullOrWhiteSpace(CompanyName) || CompanyName.Trim().Length < 2)
            {
                ErrorMessage = "Please enter your company's full name.";
                return;
            }
            CurrentStep = 2;
            return;
        }

        if (CurrentStep != 2) return;

        // At least two space-separated words are required: "Ada" is rejected, "Ada Lovelace"
        // passes; tabs do not split words.
        if (string.IsNullOrWhiteSpace(DirectorName) || DirectorName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 2)
        {
            ErrorMessage = "Please enter the Engineering Director's full name.";
            return;
        }
        if (!new EmailAddressAttribute().IsValid(EmailAddress?.Trim()))
        {
            ErrorMessage = "Please enter a valid email address.";
            return;
        }
        // SecureString length counts characters, so 11 is rejected and 12 passes; the length check
        // runs before the costlier comparison.
        if (password == null || confirmation == null || password.Length < 12)
        {
            ErrorMessage = "Choose a password with at least 12 characters.";
            return;
        }
        if (!SecureEquals(password, confirmation))
        {
            ErrorMessage = "The passwords do not match.";
            return;
        }

        // IsBusy blocks Back and hides the update button while the service runs.
        IsBusy = true;
        CurrentStep = 3;
        // Progress created here posts its callbacks to the UI thread's synchronization context, so
        // the bound status and percent are set on the UI thread.
        Progress<ProvisioningProgress> progress = new(update =>
        {
            ProvisioningStatus = update.Message;
            ProvisioningProgress = update.Percent;
        });
        try
        {
            using ProvisioningRequest request = new(
                CompanyName.Trim(),
                DirectorName.Trim(),
                (EmailAddress ?? string.Empty).Trim().ToLowerInvariant(),
                password.Copy());
            // The request holds its own copy of the password and is disposed by the using
            // declaration when this block ends; the email is trimmed and lower-cased before it is
            // sent.
            await _provisioner.ProvisionAsync(request, progress);
            // Progress is forced to 100 whatever the service last reported.
            ProvisioningProgress = 100;
            CurrentStep = 4;
        }
        catch (Exception error)
        {
            // Returning to step 2 lets the director retry, and the window keeps the password boxes
            // filled because it clears them only when the step moved on.
            CurrentStep = 2;
            ErrorMessage = $"Forge could not complete provisioning. {error.Message}";
        }
        finally
        {
            IsBusy = false;
            // Both caller copies are disposed after every provisioning attempt, whether it
            // succeeded or threw.
            password.Dispose();
            confirmation.Dispose();
        }
    }

    /// <summary>Runs a protected update of an established installation and reports its progress.</summary>
    public async Task UpdateAsync()
    {
        ErrorMessage = string.Empty;
        IsBusy = true;
        ProvisioningProgress = 0;
        ProvisioningStatus = "Sytato is preparing a protected Anvil update...";
        Progress<ProvisioningProgress> progress = new(update => { ProvisioningStatus = update.Message; ProvisioningProgress = update.Percent; });
        try
        {
            await _provisioner.UpdateAsync(progress);
            ProvisioningStatus = "TelraZo was updated successfully. Your organization and permanent engineering records were preserved.";
            ProvisioningProgress = 100;
            // On failure this stays false, so once IsBusy clears UpdateButtonVisibility shows the
            // update button again.
            UpdateCompleted = true;
        }
        catch (Exception error) { ErrorMessage = $"Forge could not complete the update. {error.Message}"; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Compares two SecureStrings by copying each into an unmanaged BSTR and reading UTF-16 code
    /// units two bytes at a time, stopping at the first difference; differing lengths return false
    /// before any copy.
    /// </summary>
    static bool SecureEquals(SecureString left, SecureString right)
    {
        if (left.Length != right.Length) return false;
        // Pointers start at zero so the finally block frees only buffers that were allocated,
        // including the first one when the second conversion throws.
        nint leftPointer = IntPtr.Zero, rightPointer = IntPtr.Zero;
        try
        {
            leftPointer = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(left);
            rightPointer = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(right);
            for (int i = 0; i < left.Length; i++)
                if (System.Runtime.InteropServices.Marshal.ReadInt16(leftPointer, i * sizeof(short)) !=
                    System.Runtime.InteropServices.Marshal.ReadInt16(rightPointer, i * sizeof(short))) return false;
            return true;
        }
        finally
        {
            // ZeroFreeBSTR wipes the plaintext copy before freeing it, on the early false return
            // as well as on success.
            if (leftPointer != IntPtr.Zero) System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(leftPointer);
            if (rightPointer != IntPtr.Zero) System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(rightPointer);
        }
    }

    /// <summary>
    /// Every property computed from CurrentStep is raised here; moving from 2 to 3 collapses the
    /// director page and navigation bar and shows the provisioning page.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(WelcomeVisibility));
        OnPropertyChanged(nameof(CompanyVisibility));
        OnPropertyChanged(nameof(DirectorVisibility));
        OnPropertyChanged(nameof(ProvisioningVisibility));
        OnPropertyChanged(nameof(CompleteVisibility));
        OnPropertyChanged(nameof(ExistingVisibility));
        OnPropertyChanged(nameof(NavigationVisibility));
        OnPropertyChanged(nameof(BackVisibility));
        OnPropertyChanged(nameof(PrimaryButtonText));
    }

    /// <summary>
    /// DirectorFirstName is the first word, so "  Ada   Lovelace" gives "Ada" and an empty name
    /// gives "Engineering Director".
    /// </summary>
    partial void OnDirectorNameChanged(string value)
    {
        OnPropertyChanged(nameof(DirectorFirstName));
    }

    partial void OnErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(ErrorVisibility));
    }

    /// <summary>
    /// The update button and completion action depend on both IsBusy and UpdateCompleted, so this
    /// hook and the next raise the same pair.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(UpdateButtonVisibility));
        OnPropertyChanged(nameof(OpenAfterUpdateVisibility));
    }

    partial void OnUpdateCompletedChanged(bool value)
    {
        OnPropertyChanged(nameof(UpdateButtonVisibility));
        OnPropertyChanged(nameof(OpenAfterUpdateVisibility));
    }
}
