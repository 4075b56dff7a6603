/*
 * Binds a MainWindowViewModel as DataContext, forwards button clicks to its async methods, and
 * opens the administration and workbook windows only when their selections exist. Pastes into
 * DirectiveBox are checked twice. Ctrl+V first tries HammerClipboard in PreviewKeyDown, and the
 * DataObject pasting handler catches any bitmap that still reaches a normal paste. Either path
 * saves the image as a PNG and hands it to the view model, which also receives any errors and is
 * disposed on close.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MessageBox = System.Windows.MessageBox;

namespace Forge.Hammer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Virtual-key codes for the left Windows key and H, plus the keybd_event flag that marks a
    /// release instead of a press.
    /// </summary>
    private const byte VkLwin = 0x5B;
    private const byte VkH = 0x48;
    private const uint KeyUpFlag = 0x0002;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, nuint extraInfo);

    private readonly MainWindowViewModel _viewModel = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        DataObject.AddPastingHandler(DirectiveBox, DirectiveBox_OnPaste);
        DirectiveBox.PreviewKeyDown += DirectiveBox_OnPreviewKeyDown;
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.EnsureReadyAsync();
    }

    private async void Pair_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.PairAsync();
    }

    private async void ConnectTrusted_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.ConnectTrustedAsync();
    }

    private void OpenAnvilAdministration_Click(object sender, RoutedEventArgs e)
    {
        var connection = _viewModel.SelectedConnection;
        // Using != true also returns early when the connection, its session or the flag is null.
        if (connection?.Session?.IsAdministrator != true)
        {
            return;
        }

        var window = new AnvilAdministrationWindow(connection)
        {
            Owner = this
        };
        window.Show();
    }

    private void OpenProjectWorkbook_Click(object sender, RoutedEventArgs e)
    {
        var connection = _viewModel.SelectedConnection;
        var project = _viewModel.SelectedCheckoutProject;
        if (connection is null || project is null)
        {
            return;
        }

        var window = new ProjectWorkbookWindow(connection, project)
        {
            Owner = this
        };
        window.Show();
    }

    private void OperationalRecord_OnClick(object sender, RoutedEventArgs e)
    {
        // CommandParameter is preferred, with DataContext as the fallback when it is null.
        if (sender is Button { CommandParameter: var parameter, DataContext: var context })
        {
            _viewModel.OpenRecordDetails(parameter ?? context);
        }
    }

    private void Dictate_Click(object sender, RoutedEventArgs e)
    {
        // The caret goes to the end of DirectiveBox first, so input from the shortcut follows
        // existing text. Keys are pressed Windows then H and released in reverse order.
        DirectiveBox.Focus();
        DirectiveBox.CaretIndex = DirectiveBox.Text.Length;
        keybd_event(VkLwin, 0, 0, nuint.Zero);
        keybd_event(VkH, 0, 0, nuint.Zero);
        keybd_event(VkH, 0, KeyUpFlag, nuint.Zero);
        keybd_event(VkLwin, 0, KeyUpFlag, nuint.Zero);
    }

    private void DirectiveBox_OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Only bitmap data is taken over, and text pastes proceed normally.
        if (!e.DataObject.GetDataPresent(System.Windows.DataFormats.Bitmap, true) ||
            e.DataObject.GetData(System.Windows.DataFormats.Bitmap, true) is not BitmapSource bitmap)
        {
            return;
        }

        AttachClipboardBitmap(bitmap);
        // Without cancelling, the default paste would also run.
        e.CancelCommand();
    }

    private void DirectiveBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.V || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            return;
        }

        // Handling the key suppresses the normal paste. With no image and an empty failure, the
        // key passes through, so the regular paste and DirectiveBox_OnPaste still run.
        if (HammerClipboard.TryGetImage(out var bitmap, out var failure) && bitmap is not null)
        {
            AttachClipboardBitmap(bitmap);
            e.Handled = true;
        }
        else if (!string.IsNullOrWhiteSpace(failure))
        {
            // A non-empty failure swallows the keystroke, so nothing is pasted.
            _viewModel.ReportClipboardAttachmentFailure(
                "Windows kept the clipboard busy after several retries. " + failure);
            e.Handled = true;
        }
    }

    private void AttachClipboardBitmap(BitmapSource bitmap)
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Forge",
                "Hammer",
                "Clipboard");
            Directory.CreateDirectory(directory);
            // The timestamp has one-second resolution, so the GUID suffix keeps two pastes in the
            // same second from sharing a file name.
            var fileName = $"Screenshot-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.png";
            var path = Path.Combine(directory, fileName);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // The stream is closed before attaching, so the PNG is complete.
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }

            _viewModel.AttachClipboardImage(path, fileName);
        }
        catch (Exception ex)
        {
            // Failures from folder creation, encoding or writing are reported rather than escaping
            // the handler.
            _viewModel.ReportClipboardAttachmentFailure(ex.Message);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _viewModel.Dispose();
        base.OnClosed(e);
    }
}
