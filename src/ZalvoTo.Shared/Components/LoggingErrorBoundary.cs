/*
 * Adds error logging to the standard Blazor error boundary for any exception it catches from the
 * child content it wraps.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace ZalvoTo.Shared.Components;

public class LoggingErrorBoundary : ErrorBoundary
{
    [Inject]
    private ILogger<LoggingErrorBoundary> Logger { get; set; } = default!;

    protected override Task OnErrorAsync(Exception exception)
    {
        Logger.LogError(exception, "Unhandled exception captured by LoggingErrorBoundary.");
        // The exception is logged first, then the base handling runs.
        return base.OnErrorAsync(exception);
    }
}
