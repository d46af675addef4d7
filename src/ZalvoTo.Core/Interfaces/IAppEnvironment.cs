/*
 * Lets shared code ask whether it runs inside a native app host.
 */
namespace ZalvoTo.Core.Interfaces;

public interface IAppEnvironment
{
    bool IsNativeApp { get; }
}
