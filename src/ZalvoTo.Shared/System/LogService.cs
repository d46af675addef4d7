using System;

namespace ZalvoTo.Shared.System;

/// <summary>
/// The app-wide log: one shared instance writes each entry to the console (the browser console in
/// the web app) as "[Level] [Category] message | details", and keeps nothing.
/// </summary>
public sealed class LogService
{
    public static LogService Instance { get; } = new();

    private LogService()
    {
    }

    /// <summary>Entries below this level are dropped.</summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Info;

    public void Debug(string category, string message, string? details = null) => Write(LogLevel.Debug, category, message, details);
    public void Info(string category, string message, string? details = null) => Write(LogLevel.Info, category, message, details);
    public void Warning(string category, string message, string? details = null) => Write(LogLevel.Warning, category, message, details);

    /// <summary>The exception's type and message are appended to the details.</summary>
    public void Error(string category, string message, Exception? exception = null, string? details = null)
    {
        var error = exception is null ? null : exception.GetType().Name + ": " + exception.Message;
        Write(LogLevel.Error, category, message, details is null ? error : error is null ? details : details + " | " + error);
    }

    private void Write(LogLevel level, string category, string message, string? details)
    {
        if (level < MinimumLevel) return;
        var line = $"[{level}] [{category}] {message}";
        if (!string.IsNullOrWhiteSpace(details)) line += " | " + details;
        if (level >= LogLevel.Error) Console.Error.WriteLine(line);
        else Console.WriteLine(line);
    }
}
