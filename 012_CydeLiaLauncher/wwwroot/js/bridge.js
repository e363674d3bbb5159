// The layout hands over its BrowserBridge once: from then on, links to other sites open in the
// user's browser instead of replacing the launcher's page.
window.registerBrowserBridge = function (bridge) {
    window.browserBridge = bridge;
    if (window.browserBridgeClicks) return;
    window.browserBridgeClicks = true;
    document.addEventListener('click', function (e) {
        var link = e.target.closest && e.target.closest('a[href]');
        if (!link || link.origin === window.location.origin || !/^https?:/.test(link.href)) return;
        e.preventDefault();
        window.browserBridge.invokeMethodAsync('OpenExternal', link.href);
    }, true);
};
