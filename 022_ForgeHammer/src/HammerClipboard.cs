/*
 * Reads images from and writes text to the WPF clipboard, retrying when another process briefly
 * holds the clipboard. Both methods try up to 12 times, sleeping 40, 80, 120, then 160 ms between
 * failed attempts, and stop at once on any other exception. Image reads report failure through the
 * out error, while text writes report it through a warning dialog.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Forge.Hammer;

internal static class HammerClipboard
{
    /// <summary>
    /// Returns false with error still null when no image is present; after 12 COM failures, error
    /// holds the last message.
    /// </summary>
    public static bool TryGetImage(out BitmapSource image, out string error)
    {
        image = null;
        error = null;
        for (var attempt = 0; attempt < 12; attempt++)
        {
            try
            {
                if (!Clipboard.ContainsImage()) return false;
                var captured = Clipboard.GetImage();
                if (captured is null) return false;
                // The copy is frozen so it is immutable and can be used from other threads.
                var copy = new WriteableBitmap(captured);
                copy.Freeze();
                image = copy;
                return true;
            }
            catch (COMException exception)
            {
                error = exception.Message;
                Thread.Sleep(40 * Math.Min(attempt + 1, 4));
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        return false;
    }

    public static bool TrySetText(Window owner, string value)
    {
        Exception last = null;
        for (var attempt = 0; attempt < 12; attempt++)
        {
            try
            {
                // A null value is written as empty text; copy: true keeps the data on the
                // clipboard after the application exits.
                Clipboard.SetDataObject(value ?? string.Empty, copy: true);
                return true;
            }
            catch (ExternalException exception)
            {
                last = exception;
                Thread.Sleep(40 * Math.Min(attempt + 1, 4));
            }
            catch (Exception exception)
            {
                last = exception;
                break;
            }
        }

        MessageBox.Show(owner,
            "Forge Hammer could not copy this record to the Windows clipboard. Select the report text and copy it directly." + "\n\n" + last?.Message,
            "Copy unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }
}
