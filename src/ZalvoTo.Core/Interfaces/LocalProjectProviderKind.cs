/*
 * Lists local project storage providers, with None as the default zero value.
 */
namespace ZalvoTo.Core.Interfaces
{
    public enum LocalProjectProviderKind
    {
        None,
        BridgeLocalDb,
        BrowserLocalDb,
        EmbeddedBrowserStorage,
        BrowserOpfs,
        HostPersistentDb
    }
}
