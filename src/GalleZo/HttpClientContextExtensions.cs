using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using norveRio;

namespace GalleZo;

/// <summary>
/// The request of a wHttpClientContext(path, content) over App's domains, and its failure message.
/// </summary>
public static class HttpClientContextExtensions
{
    public static Task run(this wHttpClientContext context, object? admin)
    {
        return context.run(admin, App.domainSet, App.httpSuccessStatus);
    }

    public static void showAndLogErrorMessage(this wHttpClientContext context, Window owner)
    {
        string message = $"요청을 실패하였습니다. ({context.responseStatusCode})";
        Trace.WriteLine($"{context.path}: {message} {context.resultString}");
        wMessageBox.show(owner, message, "요청 실패", icon: MessageBoxImage.Error);
    }
}
