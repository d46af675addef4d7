// Sign-in return for the desktop app: there the Google sign-in opens in the system browser and
// the app is told when it returns. A browser page has no desktop host, so nothing opens outside
// the page (the sign-in navigates the page itself) and no return is bound.
export function bindReturn(lease, receiver) {
    return false;
}

export function openGoogle(url) {
    return false;
}

export function unbindReturn(lease) {
}
