// Theme / density / accent preferences (kept in localStorage and on <html>), small DOM helpers,
// and the OAuth popup used by plugin connect buttons.
window.gfUi = {
    get: key => { try { return localStorage.getItem(key); } catch { return null; } },
    set: (key, value) => { try { localStorage.setItem(key, value); } catch { /* storage blocked */ } },
    setTheme(theme) { document.documentElement.dataset.theme = theme; window.gfUi.set('gf-theme', theme); },
    setDensity(density) { document.documentElement.dataset.density = density; window.gfUi.set('gf-density', density); },
    setAccentHue(hue) { document.documentElement.style.setProperty('--accent-h', hue); window.gfUi.set('gf-accent-h', String(hue)); },
    setIndeterminate(el, value) { if (el) el.indeterminate = !!value; }
};

// Opens the OAuth start URL in a popup; the callback page posts
// { type: 'oauth-callback', status, message } back, which is handed to dotNetRef.OnOAuthCallback.
window.valravanOAuth = {
    openPopup(url, dotNetRef) {
        const onMessage = e => {
            if (e.origin !== window.location.origin || !e.data || e.data.type !== 'oauth-callback') return;
            window.removeEventListener('message', onMessage);
            dotNetRef.invokeMethodAsync('OnOAuthCallback', e.data.status, e.data.message || null);
        };
        window.addEventListener('message', onMessage);
        const popup = window.open(url, 'valravan-oauth', 'width=600,height=700');
        if (!popup) {
            window.removeEventListener('message', onMessage);
            dotNetRef.invokeMethodAsync('OnOAuthCallback', 'error', 'The sign-in popup was blocked.');
        }
    }
};
