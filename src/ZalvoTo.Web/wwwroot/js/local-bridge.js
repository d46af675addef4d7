// window.VelleLinLocalBridge: the page-owned opt-in that HostedOptInBridgeService asks before it
// lets a hosted page reach the local bridge. The choice is the browser storage entry
// "VelleLin.AllowHostedLocalBridge" ("true" allows); anything else, or blocked storage, is off.
window.VelleLinLocalBridge = {
    isHostedAccessEnabled() {
        try {
            return localStorage.getItem("VelleLin.AllowHostedLocalBridge") === "true";
        } catch {
            return false;
        }
    }
};
