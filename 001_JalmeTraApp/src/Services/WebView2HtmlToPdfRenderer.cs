using System.IO;
using System.Windows;
using JalmeTra.Core.Conversion;
using Microsoft.Web.WebView2.Core;

namespace JalmeTra.App.Services;

/// <summary>
/// JalmeTra.Core's HTML-to-PDF step in the app: the HTML is loaded into an off-screen WebView2 and
/// printed with its PrintToPdf. Runs on the UI thread, whichever thread asks.
/// </summary>
public sealed class WebView2HtmlToPdfRenderer : IHtmlToPdfRenderer
{
    public bool IsAvailable
    {
        get
        {
            try
            {
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (WebView2RuntimeNotFoundException)
            {
                return false;
            }
        }
    }

    public Task<bool> RenderAsync(string html, string outputPath, PdfPageSetup pageSetup, CancellationToken cancellationToken = default) =>
        Application.Current.Dispatcher.InvokeAsync(() => RenderOnUiThreadAsync(html, outputPath, cancellationToken)).Task.Unwrap();

    private static async Task<bool> RenderOnUiThreadAsync(string html, string outputPath, CancellationToken cancellationToken)
    {
        // The page is read from a file, since NavigateToString stops at 2 MB.
        var page = Path.Combine(Path.GetTempPath(), $"jalmetra-pdf-{Guid.NewGuid():N}.html");
        await File.WriteAllTextAsync(page, html, cancellationToken);
        var host = new Window
        {
            Width = 800, Height = 600, Left = -20000, Top = -20000,
            WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false,
        };
        var view = new Microsoft.Web.WebView2.Wpf.WebView2();
        host.Content = view;
        host.Show();
        try
        {
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalmeTra", "WebView2", "Pdf");
            await view.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, userData));
            var loaded = new TaskCompletionSource<bool>();
            view.CoreWebView2.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            view.CoreWebView2.Navigate(new Uri(page).AbsoluteUri);
            if (!await loaded.Task.WaitAsync(cancellationToken))
                return false;
            return await view.CoreWebView2.PrintToPdfAsync(outputPath, null);
        }
        finally
        {
            view.Dispose();
            host.Close();
            try { File.Delete(page); } catch { }
        }
    }
}
