/*
 * Shows the organization administration screen, with all bindings resolving against the view model
 * passed in. The three password handlers write to that same instance.
 */
using System.Windows;
using System.Windows.Controls;

namespace Forge.Desktop;

public partial class OrganizationAdministrationWindow : Window
{
    /// <summary>
    /// Kept so the password handlers can reach the view model without casting DataContext.
    /// </summary>
    private readonly OrganizationAdministrationViewModel _viewModel;

    public OrganizationAdministrationWindow(OrganizationAdministrationViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    // PasswordBox.Password cannot be bound, so each box hands what is typed to the view model.
    private void ApiKey_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.ApiKey = ((PasswordBox)sender).Password;

    private void EngineerApiKey_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.EngineerProviderApiKey = ((PasswordBox)sender).Password;

    private void SmtpPassword_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.SmtpPassword = ((PasswordBox)sender).Password;
}
