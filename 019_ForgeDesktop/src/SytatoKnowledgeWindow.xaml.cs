/*
 * Code-behind for a window that sends the typed question to SytatoKnowledgeService and shows the
 * answer, its source label and a status line, with an article button shown only when a link came
 * back.
 */
using System.Windows;
using System.Diagnostics;

namespace Forge.Desktop;

public partial class SytatoKnowledgeWindow : Window
{
    private readonly SytatoKnowledgeService _service;
    private string? _articleUrl;
    /// <summary>
    /// The window takes ownership of the service and disposes it when closed, so the same instance
    /// must not be used after the window closes.
    /// </summary>
    public SytatoKnowledgeWindow(SytatoKnowledgeService service)
    {
        InitializeComponent();
        _service = service;
        Closed += (_, _) => _service.Dispose();
    }

    /// <summary>
    /// As an async void handler, it catches every exception from the request and shows the message
    /// as the status, leaving the previous answer fields unchanged.
    /// </summary>
    private async void Ask_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Status.Text = "Sytato is checking published knowledge...";
            SytatoAnswer answer = await _service.AskAsync(Question.Text);
            Answer.Text = answer.Answer;
            Source.Text = answer.SourceLabel;
            _articleUrl = answer.ArticleUrl;
            OpenArticle.Visibility = string.IsNullOrWhiteSpace(_articleUrl) ? Visibility.Collapsed : Visibility.Visible;
            Status.Text = answer.Escalated ? "No verified article matched. Vellalio Support has been notified; retain the case ID above." : "Answer grounded in a published Sytato article.";
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    private void OpenArticle_Click(object sender, RoutedEventArgs e)
    {
        // Shell execution hands the URL to the default browser; a blank or non-web URL is ignored.
        if (Uri.TryCreate(_articleUrl, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)) Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
