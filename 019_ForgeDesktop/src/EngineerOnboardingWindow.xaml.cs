/*
 * Binds the onboarding view model and, when it raises RequestClose, sets its result as
 * DialogResult and closes.
 */
using System.Windows;

namespace Forge.Desktop
{
public partial class EngineerOnboardingWindow : Window
{
    public EngineerOnboardingWindow(EngineerOnboardingViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += (_, result) =>
        {
            DialogResult = result;
            Close();
        };
    }
}
}
