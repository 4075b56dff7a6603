using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace Forge.Desktop;

public sealed class AdministrationDialogService : IAdministrationDialogService
{
    private readonly IServiceProvider _services;

    public AdministrationDialogService(IServiceProvider services) => _services = services;

    public async Task ShowAsync()
    {
        // A view model is resolved on every call, so each opening starts from the stored records.
        var viewModel = _services.GetRequiredService<OrganizationAdministrationViewModel>();
        await viewModel.InitializeAsync();
        new OrganizationAdministrationWindow(viewModel) { Owner = Application.Current.MainWindow }.ShowDialog();
    }
}
