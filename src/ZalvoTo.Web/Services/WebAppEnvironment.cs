using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Web.Services;

/// <summary>The browser host: never the native app.</summary>
public sealed class WebAppEnvironment : IAppEnvironment
{
    public bool IsNativeApp => false;
}
