namespace ZalvoTo.Kernel;

/// <summary>
/// Timestamped trace lines on the console (the browser console under WebAssembly).
/// </summary>
public static class LoggingService
{
    public static void Log(string message)
    {
        Console.WriteLine($"[{DateTime.UtcNow:HH:mm:ss.fff}] {message}");
    }
}
