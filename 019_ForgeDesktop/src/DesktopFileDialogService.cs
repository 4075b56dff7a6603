/*
 * Shows Win32 open-file dialogs for rules-of-engagement documents, avatar and logo images, and
 * engineer packages. Each method requires an existing file, shows the dialog modally and returns
 * null when it is cancelled or closed. Only the rules-of-engagement picker reads the file itself;
 * the other pickers return the chosen path for the caller to load.
 */
using Forge.Onboarding.Abstractions;
using Microsoft.Win32;
namespace Forge.Desktop;

public sealed class DesktopFileDialogService : IDesktopFileDialogService
{
    public async Task<RulesOfEngagementInput?> PickRulesOfEngagementAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import Rules of Engagement",
            Filter = "Supported documents (*.md;*.txt;*.json)|*.md;*.txt;*.json|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
            return null;

        var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        // The extension is lowercased first, so "Notes.MD" maps to "markdown". Any other
        // extension, including ".txt" or none at all, falls back to "text".
        var format = extension switch { ".md" => "markdown", ".json" => "json", _ => "text" };
        // The whole file is read as text, and read failures propagate to the caller.
        var content = await File.ReadAllTextAsync(dialog.FileName);

        return new RulesOfEngagementInput(
            format,
            content,
            Path.GetFileName(dialog.FileName));
    }

    public string? PickAvatar()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Engineer Avatar",
            Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*",
            CheckFileExists = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickOrganizationLogo()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Organization Logo",
            Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*",
            CheckFileExists = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// This filter offers no "All files" option, so only .forgeengineer files can be picked.
    /// </summary>
    public string? PickEngineerPackage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import Engineer Package",
            Filter = "Forge Engineer (*.forgeengineer)|*.forgeengineer",
            CheckFileExists = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
