/*
 * Contract for opening the administration dialog asynchronously.
 */
namespace Forge.Desktop;

public interface IAdministrationDialogService
{
    Task ShowAsync();
}
