/*
 * Holds the timeouts, poll interval, browser wait and retry backoff that the session coordinator
 * uses; each one can be overridden through init.
 */
namespace ZalvoTo.Web.Services;
public sealed record AuthRecoveryTiming {public TimeSpan RequestTimeout {get;init;}=TimeSpan.FromSeconds(8);
 public TimeSpan VisibleWait {get;init;}=TimeSpan.FromSeconds(8);public TimeSpan PollInterval {get;init;}=TimeSpan.FromSeconds(1.5);
 public TimeSpan BrowserWait {get;init;}=TimeSpan.FromMinutes(10);public TimeSpan[] RetryDelays {get;init;}=[TimeSpan.FromSeconds(2),TimeSpan.FromSeconds(5),TimeSpan.FromSeconds(15)];
}
