/*
 * Hosts the administration view model and handles two button clicks: one opens record details, the
 * other opens a knowledge window owned by this one.
 */
using System.Windows;
using System.Windows.Controls;

namespace Forge.Desktop
{
public partial class MainWindow : Window
{
    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        Title = "TelraZo - Administration";
        ViewModel = viewModel;
        DataContext = viewModel;
    }
    public MainWindowViewModel ViewModel { get; }
    private void OperationalRecord_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // CommandParameter takes priority; without one, the button's DataContext item is passed
        // instead.
        ViewModel.OpenRecordDetails(button.CommandParameter ?? button.DataContext);
    }

    private void AskSytato_Click(object sender, RoutedEventArgs e)
    {
        var window = new SytatoKnowledgeWindow(new SytatoKnowledgeService())
        {
            Owner = this,
        };
        window.Show();
    }
}
}
