/*
 * Displays an OperationalRecordView as the window's data context and copies its text on request.
 */
using System.Windows;

namespace Forge.Hammer;

public partial class OperationalRecordWindow : Window
{
    public OperationalRecordWindow(OperationalRecordView record)
    {
        InitializeComponent();
        DataContext = record;
    }

    private void Copy_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OperationalRecordView record)
            return;

        // The copy joins title, subtitle, a blank line and body with line feeds.
        Clipboard.SetText(
            $"{record.RecordTitle}\n{record.RecordSubtitle}\n\n{record.RecordBody}");
    }
}
